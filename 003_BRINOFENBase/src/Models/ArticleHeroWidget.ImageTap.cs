using System.Threading.Tasks;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Services.Interfaces;
#if __IOS__
using Plugin.StoreReview;
#endif
using Prism.Navigation;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BRINOFEN.Base.Models
{
    #pragma warning disable
    internal partial class ArticleHeroWidget : WidgetBase, IAuthorizableContent
    {
        private async void ImageTappedHandler(object sender, System.EventArgs e)
        {
            if (await HandleUserAuthorizationAsync(article.Id))
            {
                tapGestureRecognizer.Tapped -= this.ImageTappedHandler;
                DoTemplateItemTapped(article.Id, article.Name);
                tapGestureRecognizer.Tapped += this.ImageTappedHandler;
              
            }
        }

        async void DoTemplateItemTapped(string nodeId, string nodeName)
        {
            if (!NetworkService.CheckNetworkStatus() && !(bool)Application.Current.Resources["UseWebImages"])
            {
                await _dialogService.DisplayAlertAsync("No Connection", "Please connect to the internet in order to download this issue", "OK");
                return;
            }
            _eventAggregator.GetEvent<SetCarouselPositionByIndexEvent>().Publish(1);
           
        }

        public async Task<bool> HandleUserAuthorizationAsync(string nodeId)
        {
         
            var authService = new AuthService(_contentRepository, _eventAggregator, _navigationService, _dialogService, _errorLog);
            return await authService.HandleUserAuthorizationAsync(nodeId);
        }
    }
}
