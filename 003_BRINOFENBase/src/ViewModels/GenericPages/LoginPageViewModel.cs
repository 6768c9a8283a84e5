/*
 * Logs a user in. The user's two credentials are trimmed and passed to AuthService, and when
 * authentication returns a response, the user's status and permissions are fetched. The resulting
 * AppUser record is then inserted or updated in the repository, user and login events are pushed,
 * and the login page is closed. Offline or empty input shows GenericInfoPage, using the key_title
 * and key_message parameters that page reads. Any failed authentication, status check or save
 * leads to LoginErrorPage.
 */
#region

using System;
using System.Threading.Tasks;
using BRINOFEN.Base.Models.Auth;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;

#endregion

namespace BRINOFEN.Base.ViewModels.GenericPages
{
    public partial class LoginPageViewModel : BaseViewModel
    {
        public async Task LoginAuthAndPushEvent()
        {
            if (!networkService.IsConnected())
            {
                ShowInfoPage("Offline", "You appear to be offline, please connect to the internet to login");
                return;
            }
            if (string.IsNullOrEmpty(CredentialOne) || string.IsNullOrEmpty(CredentialTwo))
            {
                ShowInfoPage("Empty Fields", "Please fill in both fields in order to login.");
                return;
            }

            CanLogin = false;
            var authService = new AuthService(_contentRepository, _eventAggregator, _navigationService, _dialogService, _errorLog);
            // A null response means authentication failed; anything else goes to OnSuccess for the
            // status check.
            var authResponse = await authService.AuthenticateAndAuthorizeUser(CredentialOne.Trim(), CredentialTwo.Trim());

            // CanLogin turns back on only once OnSuccess or OnError has finished.
            if (authResponse != null)
                await OnSuccess(authResponse);
            else
                await OnError(string.Empty);

            CanLogin = true;
        }

        /// <summary>
        /// Sends no action flags, so the info page shows only its message with no action buttons.
        /// </summary>
        private async Task ShowInfoPage(string title, string message)
        {
            var navParam = new NavigationParameters();
            navParam.Add("key_message", message);
            navParam.Add("key_title", title);
            await _navigationService.NavigateAsync("GenericInfoPage", navParam);
        }

        private async Task OnSuccess(AuthResponse authResponse)
        {
            try
            {
                var authService = new AuthService(_contentRepository, _eventAggregator, _navigationService, _dialogService, _errorLog);
                // The permissions returned here are what SaveNewUserData stores on the user
                // record.
                var userStatus = await authService.CheckUserStatus(authResponse.UserId, authResponse.UserToken);
                await SaveNewUserData(authResponse, userStatus);
            }
            catch (Exception)
            {
                // A status check that came back without permissions, or a failed save, shows the
                // same help page as a failed login.
                await OnError(string.Empty);
            }
        }

        /// <summary>
        /// Pushes a failed-login event before showing the error page with its fixed help text.
        /// </summary>
        private async Task OnError(string message)
        {
            PushEvent(false);

            var navParam = new NavigationParameters();
            navParam.Add("key_message", "Please visit http://help.example/information/mobile-apps for help and support");
            navParam.Add("key_title", "Problems logging in?");
            await _navigationService.NavigateAsync("LoginErrorPage", navParam);
        }

        private async Task SaveNewUserData(AuthResponse authResponse, UserStatusResponse userStatus)
        {
            // Without a UserId there is no key to store the user under, so it shows the same error
            // page as OnError.
            if (string.IsNullOrEmpty(authResponse.UserId))
            {
                PushEvent(false);

                var navParam = new NavigationParameters();
                navParam.Add("key_message", "Please visit http://help.example/information/mobile-apps for help and support");
                navParam.Add("key_title", "Problems logging in?");
                await _navigationService.NavigateAsync("LoginErrorPage", navParam);

                return;
            }

            var currentUser = _contentRepository.GetUserForUserId(authResponse.UserId);

            // LoginType is compared case-insensitively; a value that is neither "subscriber" nor
            // "member" leaves both flags false, and a null LoginType throws, which OnSuccess
            // catches and routes to OnError.
            IsSubscriber = authResponse.LoginType.ToLower() == "subscriber";
            IsValmemexMember = authResponse.LoginType.ToLower() == "member";

            if (currentUser == null)
            {
                // CredentialOne is stored as the email for subscribers, as the membership id for
                // members, and is empty otherwise. IsAuthorized is true only when Status is 1.
                // Permissions are joined with underscores, so ["read", "export"] becomes
                // "read_export".
                var newUser = new AppUser
                {
                    Id = authResponse.UserId,
                    UserToken = authResponse.UserToken,
                    IsAuthorized = (authResponse.Status == 1),
                    IsCurrentUser = true,
                    LastAuth = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff"),
                    UserEmail = IsSubscriber ? CredentialOne : string.Empty,
                    ValmemexMembershipId = IsValmemexMember ? CredentialOne : string.Empty,
                    LoginType = authResponse.LoginType,
                    PermissionList = string.Join("_", userStatus.Permissions)
                };

                _contentRepository.InsertUserInfo(newUser);
                PushUserProperty(newUser.Id, newUser.LoginType);

            }
            else
            {
                // An existing user keeps its stored email and membership id; only the token,
                // authorization, current flag, timestamp, login type and permissions are
                // refreshed.
                currentUser.UserToken = authResponse.UserToken;
                currentUser.IsAuthorized = (authResponse.Status == 1);
                currentUser.IsCurrentUser = true;
                currentUser.LastAuth = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff");
                currentUser.LoginType = authResponse.LoginType;
                currentUser.PermissionList = string.Join("_", userStatus.Permissions);
                _contentRepository.UpdateUserInfo(currentUser);

                PushUserProperty(currentUser.Id, currentUser.LoginType);
            }
            // The success events fire only after the user record is saved, and GoBackAsync then
            // leaves the login page.
            PushEvent(true);
            PushTypeEvent();
            await _navigationService.GoBackAsync();
        }
    }
}
