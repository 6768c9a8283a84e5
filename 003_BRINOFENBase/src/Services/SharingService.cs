/*
 * Opens the platform share sheet with a title, the app's ShareText resource as the body, and a
 * link.
 */
using Plugin.Share;
using Plugin.Share.Abstractions;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BRINOFEN.Base.Services
{
    public partial class SharingService
    {
        public async Task<bool> Share(string title, string url)
        {
            // With no arguments, string.Format returns the resource with doubled braces collapsed,
            // and throws FormatException on a placeholder such as {0}.
            string text = string.Format((string)Application.Current.Resources["ShareText"]);

            ShareMessage message = new ShareMessage
            {
                Title = title,
                Text = text,
                Url = url
            };

            ShareOptions options = new ShareOptions
            {
                PopoverAnchorRectangle = new ShareRectangle(800, 0, 500, 500)
            };

            bool shared = await CrossShare.Current.Share(message, options);

            return shared;
        }
    }
}
