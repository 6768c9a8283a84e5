using System.Threading.Tasks;
using Plugin.Share;
using Plugin.Share.Abstractions;

namespace BRINOFEN.Base.Services
{
    public class SharingService
    {
        public async Task<bool> Share(string title, string url)
        {
            await CrossShare.Current.Share(new ShareMessage
            {
                Title = title,
                Url = url
            });

            // Always returns true, including when the user cancels the share sheet.
            return true;
        }
    }
}
