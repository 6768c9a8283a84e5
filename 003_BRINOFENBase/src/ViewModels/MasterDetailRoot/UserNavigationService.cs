using System.Threading.Tasks;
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
    }
}
