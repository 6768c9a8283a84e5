/*
 * This widget opens a web page chosen by its parent node, after an authentication check. buildURL
 * maps three fixed parent node ids to URLs stored in settings, and ShowWebContent navigates to
 * ExternalWebContentPage with the result. Here the authorization step sends the user to LoginPage
 * itself when the check fails.
 */
using System;
using System.Threading.Tasks;
using BRINOFEN.Base.Messages;
using BRINOFEN.Base.Services;
using Prism.Navigation;
using Xamarin.Forms;
using BRINOFEN.Base.Services.Interfaces;

namespace BRINOFEN.Base.Models
{
    internal partial class WebContentWidget : WidgetBase
    {
        string buildURL()
        {
            // ToUpper makes each comparison case-insensitive against the upper-case ids. A matched
            // branch returns null when its setting is missing or empty, and an unmatched parent
            // yields string.Empty.
            if (ParentNodeId.ToUpper() == "2309EB70-1819-4453-90FF-8AB8921F5715")
            {
                var pdpPlatformKey = _contentRepository.GetSettingsForKey((string)Application.Current.Resources["pdpPlatformKey"]);
                if (pdpPlatformKey != null && !string.IsNullOrEmpty(pdpPlatformKey.Value))
                    return pdpPlatformKey.Value;
                return null;
            }
            else if (ParentNodeId.ToUpper() == "61E9514B-FAD0-4401-A463-3975B0B720C9")
            {
                var pldPlatformKey = _contentRepository.GetSettingsForKey((string)Application.Current.Resources["pldPlatformKey"]);
                if (pldPlatformKey != null && !string.IsNullOrEmpty(pldPlatformKey.Value))
                    return pldPlatformKey.Value;
                return null;
            }
            else if (ParentNodeId.ToUpper() == "8BF6DD3F-EAC0-4167-9D35-5E9C7EAB56EC")
            {
                var securityinstitutePlatformKey = _contentRepository.GetSettingsForKey((string)Application.Current.Resources["securityinstitutePlatformKey"]);
                if (securityinstitutePlatformKey != null && !string.IsNullOrEmpty(securityinstitutePlatformKey.Value))
                {
                    // This branch also appends a path parameter taken from the app resources.
                    return securityinstitutePlatformKey.Value + "&path=" + (string)Application.Current.Resources["forumPlatformRedirectPath"];
                }
                return null;
            }
            return string.Empty;
        }

        async void ShowWebContent()
        {
            if (await HandleUserAuthorizationAsync(string.Empty))
            {
                string url = buildURL();
                // Only null stops here; an empty string still navigates with an empty url value.
                if (url == null)
                    return;
                // Ampersands become [amp] so that the URL's own separators are not read as extra
                // navigation parameters. For example, "a?k=1&path=p" is passed as
                // "url=a?k=1[amp]path=p".
                NavigationParameters parameters = new NavigationParameters("url=" + url.Replace("&", "[amp]"));
                await _navigationService.NavigateAsync("ExternalWebContentPage", parameters);
            }
        }

        public async Task<bool> HandleUserAuthorizationAsync(string nodeId)
        {
            BRINOFEN.Base.Services.AuthService authService = new BRINOFEN.Base.Services.AuthService(_contentRepository, _eventAggregator, _navigationService, _dialogService, _errorLog);
            if (await authService.IsUserAuthenticatedToViewContent(nodeId))
                return true;
            // A failed check navigates to LoginPage before false is returned.
            await _navigationService.NavigateAsync("LoginPage");
            return false;
        }
    }
}
