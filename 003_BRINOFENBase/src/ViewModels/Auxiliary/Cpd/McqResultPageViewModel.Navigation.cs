/*
 * Chooses where the result page's back action leads: after a test it rebuilds the main navigation
 * and reopens the article carousel at ArticleId; otherwise it simply goes back.
 */
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Navigation;

namespace BRINOFEN.Base.ViewModels.Auxiliary.Cpd
{
    public partial class McqResultPageViewModel : BaseViewModel
    {

        public async void GoBack()
        {
            if (IsFromMcq)
            {
                ReturnToArticle();
            }
            else
            {
                await _navigationService.GoBackAsync();
            }
        }

        public async void ReturnToArticle()
        {
            // The leading slash makes Prism reset the navigation stack to this absolute path
            // rather than push onto it.
            await _navigationService.NavigateAsync("/MXMasterDetailPage/BaseNavigationPage/MasterCarousel?goToarticleId=" + ArticleId);
        }        
    }
}
