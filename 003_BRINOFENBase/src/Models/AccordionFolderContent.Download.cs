/*
 * Handles a tap on a folder item and the authorization checks around it. If the folder is not yet
 * downloaded, the tap counts the attempt and checks the current user, sending unauthorized users
 * to a login page. Otherwise it shows progress while ContentManager fetches the content, then
 * hides it again. The item is then opened and a zero progress value is published.
 */
using System;
using System.Threading.Tasks;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Models;
using Prism.Events;
using Xamarin.Forms;
using Prism.Navigation;
using FFImageLoading.Forms;
using FFImageLoading.Transformations;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Services;


namespace BRINOFEN.Base.Models
{
    public partial class AccordionFolderContent : WidgetBase, IAuthorizableContent
    {
        private async Task ContentTappedCommand(TapGestureRecognizer imgTapGestureRecognizer, Folder contentFolder, VisualElement downloadingMessage)
        {
            // Detaching first keeps further taps from starting a second fetch while this one is
            // awaited.
            imgTapGestureRecognizer.Tapped -= ImageTappedHandler;

            if (!contentFolder.IsDownloaded)
            {
                // The key must already hold an int, or the cast throws; for example 2 becomes 3.
                Application.Current.Properties["DownloadAttemptsCount"] = (int)Application.Current.Properties["DownloadAttemptsCount"] + 1;

                var isAuthorized = await HandleUserAuthorizationAsync(contentFolder.Id);

                // Reattaching here lets the user tap again after returning from the login page.
                if (!isAuthorized)
                {
                    imgTapGestureRecognizer.Tapped += ImageTappedHandler;
                    return;
                }

                if (ProgressBar != null)
                {
                    ProgressBar.IsVisible = true;
                    downloadingMessage.IsVisible = true;
                }

                var analytics = DependencyService.Get<IAnalytics>();

                var contentManager = new ContentManager(_contentRepository, _eventAggregator, analytics, _dialogService, _errorLog);
                await contentManager.GetContent(contentFolder.Id);

                if (ProgressBar != null)
                {
                    ProgressBar.IsVisible = false;
                    downloadingMessage.IsVisible = false;
                }

                // Rechecked after the fetch, so the counter resets only when GetContent marked the
                // folder downloaded; failed attempts keep adding up.
                if (contentFolder.IsDownloaded) {
                    Application.Current.Properties["DownloadAttemptsCount"] = 0;
                }
            }

            DoTemplateItemTapped(contentFolder.Id, contentFolder.Name);

            _eventAggregator.GetEvent<CurrentDownloadProgressEvent>().Publish(0.0);
        }

        public async Task<bool> HandleUserAuthorizationAsync(string nodeId, bool isFreeContent = false)
        {
            bool result = true;
            var user = _contentRepository.GetCurrentUser();

            // && binds tighter than ||, so free content passes whatever the user is; nodeId is not
            // consulted.
            if (user != null && user.IsAuthorized || isFreeContent) return result;

            // The resource must exist and be a bool, or the cast throws.
            if ((bool)Application.Current.Resources["SupportInAppPurchases"])
            {
                await _navigationService.NavigateAsync("LoginWithInAppPurchasePage");
            }
            else
            {
                await _navigationService.NavigateAsync("LoginPage");
            }
            result = false;

            return result;
        }

        public async Task<bool> DownloadContentAsync(string nodeId)
        {
            bool result = true;

            // The result comes from AuthService's check, not from the local
            // HandleUserAuthorizationAsync; no content is fetched here.
            var authService = new AuthService(_contentRepository, _eventAggregator, _navigationService, _dialogService, _errorLog);
            result = await authService.HandleUserAuthorizationAsync(nodeId);

            return result;
        }

        public async Task<bool> DownloadIfNeedAuthorizationAsync()
        {
            bool result = true;

            return result;
        }
    }
}
