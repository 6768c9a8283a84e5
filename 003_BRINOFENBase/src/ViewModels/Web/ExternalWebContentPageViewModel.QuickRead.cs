using BRINOFEN.Base.Services;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Events;
using Prism.Navigation;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels.Web
{
    public partial class ExternalWebContentPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Show the requested QuickRead and its category`s carousel
        /// </summary>
        /// <param name="articleId">the quickread Id</param>
        async Task SeeActualReads(string articleId)
        {
            // The leading slash makes this an absolute path, so the navigation stack is rebuilt
            // from the master-detail root. The article id is passed to the carousel as the
            // goToarticleId query value.
            await _navigationService.NavigateAsync("/MXMasterDetailPage/BaseNavigationPage/MasterCarousel?goToarticleId=" + articleId);
        }
    }
}
