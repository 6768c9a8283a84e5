/*
 * Routes a tap that carries a redirect string. The string is first checked for authorization as if
 * it were a node id. Then "cpd" opens the profile page modally, and any other value opens an
 * external web page whose address is built from a platform setting.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Messages;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Models.Structure;
using BRINOFEN.Base.Models.Templates;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Services.Interfaces;
using Plugin.StoreReview;
using Prism.Events;
using Prism.Navigation;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Connectivity = Xamarin.Essentials.Connectivity;

namespace BRINOFEN.Base.Models
{
    internal partial class ControlsWidget : WidgetBase, IAuthorizableContent
    {
        /// <summary>
        /// NavigationAction - from its XML template
        /// </summary>
        public String NavigationAction
        {
            set { System.Diagnostics.Debug.WriteLine("NavigationAction is {0}", value); }
        }

        /// <summary>
        /// Navigate to view based on 'redirectUrl'
        /// </summary>
        async void OnTappedWithEvent(string redirectUrl)
        {
            //Collect content authorization for node
            var isAuthorized = await HandleUserAuthorizationAsync(redirectUrl);
            if (!isAuthorized)
                return;

            if (redirectUrl == "cpd")
            {
                await _navigationService.NavigateAsync("ProfilePage", useModalNavigation: true, animated: true);
            }
            else
            {
                // The base address comes from the setting stored under the key named by the
                // securityinstitutePlatformKey resource; with no setting or an empty value, the
                // tap does nothing.
                Settings settings = _contentRepository.GetSettingsForKey((string)Application.Current.Resources["securityinstitutePlatformKey"]);
                if (settings != null && !string.IsNullOrEmpty(settings.Value))
                {
                    string url = settings.Value + "&path=" + redirectUrl;
                    // Ampersands are written as [amp] so Prism does not split the embedded address
                    // into separate parameters; for example, value "base?a=1" with path "home"
                    // becomes url=base?a=1[amp]path=home.
                    var navParams = new NavigationParameters("url=" + url.Replace("&", "[amp]"));

                    await _navigationService.NavigateAsync("ExternalWebContentPage", navParams);
                }
            }
        }

        async Task<bool> HandleUserAuthorizationAsync(string nodeId)
        {
            // A new AuthService per call, built from the widget's services, decides whether the
            // tap may continue.
            var authService = new AuthService(_contentRepository, _eventAggregator, _navigationService, _dialogService, _errorLog);
            return await authService.HandleUserAuthorizationAsync(nodeId);
        }
    }
}
