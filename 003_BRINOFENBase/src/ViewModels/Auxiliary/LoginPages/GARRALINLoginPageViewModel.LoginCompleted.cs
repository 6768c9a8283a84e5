/*
 * Handles the result of a login attempt. An empty UserId shows the generic info page with an
 * invalid-credentials message and signals failure through PushEvent(false). The page can also
 * offer primary and secondary action buttons taken from app resources. Otherwise the response and
 * the user-status permissions become an AppUser, which is saved as the current user. The method
 * then signals success and navigates back.
 */
using BRINOFEN.Base.Models.Auth;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Plugin.InAppBilling;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Linq;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels.Auxiliary.LoginPages
{
    public partial class GARRALINLoginPageViewModel : BaseLoginPageViewModel
    {
        /// <summary>
        /// The method is async void, so callers cannot await it or catch its exceptions.
        /// </summary>
        private async void OnLoginCompleted(AuthResponse authResponse, UserStatusResponse userStatus)
        {
            // A null or empty UserId is the only failure case here. Any non-empty id is saved,
            // whatever its Status.
            if (string.IsNullOrEmpty(authResponse.UserId))
            {
                var info = new NavigationParameters
                {
                    {"key_message", "We could not verify the credentials you have input. Please, try again."},
                    {"key_title", "Invalid Credentials"}
                };

                // Each action button is added only when its resource flag is true, and its title
                // and parameter come from the same resources.
                if ((bool) App.Current.Resources["HasPrimaryAction"])
                {
                    info.Add("HasPrimaryAction", true);
                    info.Add("PrimaryActionTitle", (string) App.Current.Resources["PrimaryActionTitle"]);
                    info.Add("PrimaryActionParameter", (string) App.Current.Resources["PrimaryActionParameter"]);
                }

                if ((bool) App.Current.Resources["HasSecondaryAction"])
                {
                    info.Add("HasSecondaryAction", true);
                    info.Add("SecondaryActionTitle", (string) App.Current.Resources["SecondaryActionTitle"]);
                    info.Add("SecondaryActionParameter", (string) App.Current.Resources["SecondaryActionParameter"]);
                }


                // Failure is signalled before navigating to the info page.
                this.PushEvent(false);
                await _navigationService.NavigateAsync("GenericInfoPage", info);

                return;
            }

            // IsAuthorized is true only for Status 1. Other statuses still save a user, but one
            // that AuthService rejects for non-free folders.
            var appUser = new AppUser {
                Id = authResponse.UserId,
                IsAuthorized = authResponse.Status == 1,
                IsCurrentUser = true,
                LastAuth = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff"),
                UserEmail = string.Empty,
                ValmemexMembershipId = string.Empty,
                LoginType = authResponse.LoginType,
                PermissionList = string.Join("_", userStatus.Permissions)
            };

            _contentRepository.SaveUserInfo(appUser);

            this.PushEvent(true);
            // On success the method returns to the page that opened the login.
            await _navigationService.GoBackAsync();
        }
    }
}
