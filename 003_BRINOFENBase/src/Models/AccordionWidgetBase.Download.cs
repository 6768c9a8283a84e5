/*
 * Tapping an accordion item's image opens its content folder, first downloading it if needed. A
 * download attempt is counted, authorization is checked, and ContentManager fetches the folder
 * while the progress bar shows. Authorization goes to a new AuthService built from the widget's
 * shared services.
 */
using System;
using System.Threading.Tasks;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Messages;
using BRINOFEN.Base.Models.Structure;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Services.Interfaces;
using Prism.Events;
using Prism.Navigation;
using Xamarin.Forms;

namespace BRINOFEN.Base.Models
{
    public partial class AccordionWidgetBase : WidgetBase, IAuthorizableContent
    {
        public async Task<bool> HandleUserAuthorizationAsync(string nodeId)
        {
            // A new AuthService is built on every call, and its answer for the node is returned
            // unchanged.
            BRINOFEN.Base.Services.AuthService authService = new BRINOFEN.Base.Services.AuthService(_contentRepository, _eventAggregator, _navigationService, _dialogService, _errorLog);
            return await authService.HandleUserAuthorizationAsync(nodeId);
        }

        private async void ImageTappedHandler(object sender, EventArgs args)
        {
            // The handler is detached first so that repeated taps cannot start a second download
            // while this one awaits. It is re-attached only when authorization is refused.
            imgTapGestureRecognizer.Tapped -= ImageTappedHandler;

            if (!contentFolder.IsDownloaded)
            {
                // The stored counter is read with a direct cast, so the property must already hold
                // an int.
                Application.Current.Properties["DownloadAttemptsCount"] = (int)Application.Current.Properties["DownloadAttemptsCount"] + 1;
                if (await HandleUserAuthorizationAsync(contentFolder.Id))
                {
                    if (ProgressBar != null)
                    {
                        ProgressBar.IsVisible = true;
                        downloadingMessage.IsVisible = true;
                    }
                    IAnalytics analytics = DependencyService.Get<IAnalytics>();
                    await new ContentManager(_contentRepository, _eventAggregator, analytics, _dialogService, _errorLog).GetContent(contentFolder.Id);
                    if (ProgressBar != null)
                    {
                        ProgressBar.IsVisible = false;
                        downloadingMessage.IsVisible = false;
                    }
                    // The counter returns to zero only when the download actually left the folder
                    // downloaded.
                    if (contentFolder.IsDownloaded) Application.Current.Properties["DownloadAttemptsCount"] = 0;
                }
                else
                {
                    imgTapGestureRecognizer.Tapped += ImageTappedHandler;
                    return;
                }
            }
            // This line runs for folders that were already downloaded and after any authorized
            // download attempt. Publishing 0 resets the shared progress value.
            DoTemplateItemTapped(contentFolder.Id, contentFolder.Name);
            _eventAggregator.GetEvent<CurrentDownloadProgressEvent>().Publish(0);
        }
    }
}
