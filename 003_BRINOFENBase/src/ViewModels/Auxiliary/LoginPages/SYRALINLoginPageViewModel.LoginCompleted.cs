/*
 * Handles the result of a login attempt, rejecting both missing credentials and inactive
 * subscriptions before anything is saved. An empty UserId shows an invalid-credentials info page,
 * with action buttons taken from app resources. A Status other than 1 shows an
 * invalid-subscription page with a fixed support-contact button. Both cases signal failure through
 * PushEvent(false). A valid login is saved as the current user, gets its CPD year filled in when
 * blank, signals success and navigates back.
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
    public partial class SYRALINLoginPageViewModel : BaseLoginPageViewModel
    {
        /// <summary>
        /// The method is async void, so callers cannot await it or catch its exceptions.
        /// </summary>
        private async void OnLoginCompleted(AuthResponse authResponse, UserStatusResponse userStatus)
        {
            // A null or empty UserId is treated as wrong credentials.
            if (string.IsNullOrEmpty(authResponse.UserId))
            {
                var info = new NavigationParameters
                {
                    {"key_message", "We could not verify the credentials you have input. Please, try again."},
                    {"key_title", "Invalid Credentials"}
                };

                if ((bool)App.Current.Resources["HasPrimaryAction"])
                {
                    info.Add("HasPrimaryAction", true);
                    info.Add("PrimaryActionTitle", (string)App.Current.Resources["PrimaryActionTitle"]);
                    info.Add("PrimaryActionParameter", (string)App.Current.Resources["PrimaryActionParameter"]);
                }

                if ((bool)App.Current.Resources["HasSecondaryAction"])
                {
                    info.Add("HasSecondaryAction", true);
                    info.Add("SecondaryActionTitle", (string)App.Current.Resources["SecondaryActionTitle"]);
                    info.Add("SecondaryActionParameter", (string)App.Current.Resources["SecondaryActionParameter"]);
                }


                this.PushEvent(false);
                await _navigationService.NavigateAsync("GenericInfoPage", info);

                return;
            }

            // Unlike the plain flow, a non-1 status stops here, so every user saved below has
            // IsAuthorized true.
            if (authResponse.Status != 1)
            {
                var info = new NavigationParameters
                {
                    {"key_message", "We can't find an active subscription for these login details. Please contact: "},
                    {"key_title", "Invalid subscription"}
                };
                // The primary action is always present, and it uses the support contact as both
                // its title and its parameter. App resources are not consulted here.
                info.Add("HasPrimaryAction", true);
                info.Add("PrimaryActionTitle", "support@contact.example");
                info.Add("PrimaryActionParameter", "support@contact.example");

                // Failure is signalled before navigating to the info page.
                this.PushEvent(false);
                await _navigationService.NavigateAsync("GenericInfoPage", info);

                return;
            }

            var appUser = new AppUser
            {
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

            // The user is read back from the repository so that CPD fields, which are not set on
            // the new AppUser, can be checked.
            var testUser = _contentRepository.GetCurrentUser();
            // Only a blank CPDYear is filled. Both CPDYear and ActiveCPDYear get the current
            // four-digit UTC year, followed by a second save.
            if (string.IsNullOrWhiteSpace(testUser.CPDYear))
            {
                testUser.CPDYear = DateTime.UtcNow.ToString("yyyy");
                testUser.ActiveCPDYear = DateTime.UtcNow.ToString("yyyy");
                _contentRepository.SaveUserInfo(testUser);
            }

            // Success is signalled only after both saves, and then the login page is popped.
            this.PushEvent(true);
            await _navigationService.GoBackAsync();
        }
    }
}
