using System.Threading.Tasks;
using BRINOFEN.Base.Messages;
using Prism.Navigation;
using Prism.Unity;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels.MasterDetailRoot
{
    /// <summary>
    /// Navigation the view models share, from whatever page is showing.
    /// </summary>
    public static partial class UserNavigationService
    {
        static INavigationService Navigation =>
            ((PrismApplication)Application.Current).Container.Resolve<INavigationService>();

        /// <summary>
        /// Opens the article in its issue's carousel (the home structure is rebuilt).
        /// </summary>
        public static async Task GoToArticle(string articleId)
        {
            await Navigation.NavigateAsync("/MXMasterDetailPage/BaseNavigationPage/MasterCarousel?goToarticleId=" + articleId);
        }

        /// <summary>
        /// Opens the article last saved with Repository.SaveTappedArticleIdAndTappedImageUri.
        /// </summary>
        public static async Task GoToArticleAsync()
        {
            var articleId = await new Repository().GetTappedArticleIdAsync();
            if (!string.IsNullOrEmpty(articleId))
                await GoToArticle(articleId);
        }

        /// <summary>
        /// Opens the home structure, where the content starts.
        /// </summary>
        public static async Task GoToContentAsync()
        {
            await Navigation.NavigateAsync("/MXMasterDetailPage/BaseNavigationPage/MasterCarousel");
        }

        /// <summary>
        /// Tells the user that the content needs a subscription, with a link to contact support.
        /// </summary>
        public static Task GoToSubscriptionPromptAsync(string message, InitialFreeContentLoadMessage loadMessage = null)
        {
            return GoToContactSupportPromptAsync("Subscription required", message, loadMessage);
        }

        /// <summary>
        /// Shows the info page with the title and message and, when the app has a
        /// "contactSupportLink" resource, an action that opens it.
        /// </summary>
        public static async Task GoToContactSupportPromptAsync(string title, string message, InitialFreeContentLoadMessage loadMessage)
        {
            var parameters = new NavigationParameters
            {
                { "key_title", title },
                { "key_message", message }
            };

            if (Application.Current.Resources.TryGetValue("contactSupportLink", out var link) && link is string supportLink)
            {
                parameters.Add("HasPrimaryAction", true);
                parameters.Add("PrimaryActionTitle", "Contact support");
                parameters.Add("PrimaryActionParameter", supportLink);
            }

            if (loadMessage != null)
            {
                parameters.Add(nameof(InitialFreeContentLoadMessage), loadMessage);
            }

            await Navigation.NavigateAsync("GenericInfoPage", parameters);
        }
    }
}
