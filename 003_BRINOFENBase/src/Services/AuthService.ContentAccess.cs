/*
 * Decides whether the current user may open a content node, and if not, either opens a login page
 * or shows an alert. CheckAuthenticationBeforeNavigation runs two checks in order: authentication
 * first (the node's folder is free, or the stored user is flagged authorized), then authorization
 * (the user's permission string against the parent folder's publication name, only when an app
 * resource enables it). The "IsLoginPageOpen" application property is set here to stop a second
 * login page being pushed, but it is never cleared in this file. GetFullUserStatus sends the user
 * id, token and local content DB version to the status endpoint.
 */
using System;
using System.Threading.Tasks;
using BRINOFEN.Base.Models;
using BRINOFEN.Base.Models.Auth;
using BRINOFEN.Base.Services.Interfaces;
using Newtonsoft.Json;
using Prism.Services;
using Xamarin.Forms;

namespace BRINOFEN.Base.Services
{
	public partial class AuthService : IAuthService
    {
        private async Task<UserStatusResponse> GetFullUserStatus(string id, string userToken)
        {
            // The request sends the local content DB version along with the credentials,
            // serialized to JSON.
            var request = JsonConvert.SerializeObject(new UserStatusRequest { UserId = id, UserToken = userToken, Version = _contentRepository.GetCurrentDBVersion() });

            // A new HttpService is built on every call, sharing this service's error log and
            // content repository.
            var httpService = new HttpService(_errorLog, _contentRepository);
            var result = await httpService.CheckUserStatus(API_AUTH_USER_STATUS_URL, request);

            return result;
        }
        
        public async Task<bool> CheckAuthenticationBeforeNavigation(string nodeId)
        {
            var isUserAuthenticatedToViewContent = await IsUserAuthenticatedToViewContent(nodeId);
            if (!isUserAuthenticatedToViewContent)
            {
                // If a login page is already flagged open, the method returns false without
                // navigating, so repeated taps do not stack login pages.
                if (Application.Current.Properties.ContainsKey("IsLoginPageOpen") &&
                    (bool)Application.Current.Properties["IsLoginPageOpen"])
                {
                    return false;
                }

                Application.Current.Properties["IsLoginPageOpen"] = true;

                // The SupportInAppPurchases resource chooses which login page is shown.
                if ((bool)App.Current.Resources["SupportInAppPurchases"])
                {
                    await _navigationService.NavigateAsync("LoginWithInAppPurchasePage");
                }
                else
                {
                    await _navigationService.NavigateAsync("LoginPage");
                }

                // The method returns false even after opening the login page, so the caller must
                // not continue navigating.
                return false;
            }

            var isUserAuthorizedToViewContent = await IsUserAuthorizedToViewContent(nodeId);
            if (!isUserAuthorizedToViewContent)
            {
                // The user is authenticated but lacks permission, so only an alert is shown and
                // there is no redirect to login.
                await _dialogService.DisplayAlertAsync("Not authorized", "You don't have permission to see this content", "OK");
                return false;
            }

            return true;
        }

        public async Task<bool> IsUserAuthenticatedToViewContent(string nodeId)
        {
            // Free folders pass before any user lookup, so they open even when no user is saved.
            var isFolderFree = await _contentRepository.GetFolderIsFreeAsync(nodeId);
            if (isFolderFree)
            {
                return true;
            }

            var currentUser = _contentRepository.GetCurrentUser();
            if (currentUser == null)
            {
                return false;
            }

            return currentUser.IsAuthorized;
        }

        public async Task<bool> IsUserAuthorizedToViewContent(string nodeId)
        {
            // When permission-list authorization is turned off, every authenticated user is
            // allowed.
            if (!(bool)App.Current.Resources["SupportPermissionListBasedAuthorization"])
            {
                return true;
            }

            var currentUser = _contentRepository.GetCurrentUser();
            if (currentUser == null)
            {
                return false;
            }

            var parentFolderId = await _contentRepository.GetParentFolderIdForNodeIdAsync(nodeId);

            // PermissionList is one string with permissions joined by "_" at login, so this is a
            // substring test. For example, "basic_member" passes and grants everything.
            if (currentUser.PermissionList.Contains("member"))
            {
                return true;
            }

            // Access is granted if the parent folder's publication name contains "JAR", or if that
            // name appears anywhere in the user's joined permission string.
            if (GetPermissionListPublicationNameForId(parentFolderId).Contains("JAR") ||
                currentUser.PermissionList.Contains(GetPermissionListPublicationNameForId(parentFolderId)))
            {
                return true;
            }

            return false;
        }
    }
}
