/*
 * Handles a finished login. A missing user id opens the invalid-credentials information page. A
 * non-success status opens an invalid-subscription page with a fixed contact action. On success
 * the user is saved, the current user is read back so empty CPD years can be filled in, the
 * feature links are stored, PushEvent(true) is called and the page is popped. Unlike
 * SILoginPageViewModel, this version always saves a newly built user object and never sets
 * UserToken.
 */
using BRINOFEN.Base.Enums.Auth;
using BRINOFEN.Base.Models.Content;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Plugin.InAppBilling;
using Prism.Events;
using Prism.Navigation;
using Prism.Plugin.Popups;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels.Auxiliary.LoginPages
{
    public partial class VELVIVIKLoginPageViewModel : BaseLoginPageViewModel
    {
        private async Task OnLoginCompleted(Models.Auth.AuthResponse authResponse, Models.Auth.UserStatusResponse userStatus)
        {
            // Null and empty user ids both fail here, and Status is not examined.
            if (string.IsNullOrEmpty(authResponse.UserId))
            {
                var navfailpPrms = new NavigationParameters();
                navfailpPrms.Add("key_message", "We could not verify the credentials you have input. Please, try again.");
                navfailpPrms.Add("key_title", "Invalid Credentials");

                // Each resource key must exist and hold a value of the cast type, or the lookup or
                // the cast throws.
                if ((bool)Xamarin.Forms.Application.Current.Resources["HasPrimaryAction"])
                {
                    navfailpPrms.Add("HasPrimaryAction", true);

                    navfailpPrms.Add("PrimaryActionTitle", (string)Xamarin.Forms.Application.Current.Resources["PrimaryActionTitle"]);
                    navfailpPrms.Add("PrimaryActionParameter", (string)Xamarin.Forms.Application.Current.Resources["PrimaryActionParameter"]);
                }
                if ((bool)Xamarin.Forms.Application.Current.Resources["HasSecondaryAction"])
                {
                    navfailpPrms.Add("HasSecondaryAction", true);

                    navfailpPrms.Add("SecondaryActionTitle", (string)Xamarin.Forms.Application.Current.Resources["SecondaryActionTitle"]);
                    navfailpPrms.Add("SecondaryActionParameter", (string)Xamarin.Forms.Application.Current.Resources["SecondaryActionParameter"]);
                }

                PushEvent(false);

                await _navigationService.NavigateAsync("GenericInfoPage", navfailpPrms);
            }
            else
            {
                // Any status other than AuthenticationSuccess counts as a missing subscription.
                if (authResponse.Status != (int)AuthenticationStates.AuthenticationSuccess)
                {
                    var navfailpPrms = new NavigationParameters();
                    navfailpPrms.Add("key_message", "We can't find an active subscription for these login details. Please contact: ");
                    navfailpPrms.Add("key_title", "Invalid subscription");

                    // The contact action is always present here, with fixed title and parameter
                    // values.
                    navfailpPrms.Add("HasPrimaryAction", true);
                    navfailpPrms.Add("PrimaryActionTitle", "info@members-b.example");
                    navfailpPrms.Add("PrimaryActionParameter", "info@members-b.example");

                    PushEvent(false);

                    await _navigationService.NavigateAsync("GenericInfoPage", navfailpPrms);
                }
                else
                {
                    // IsAuthorized is always true at this point. LastAuth has the form yyyy-MM-dd
                    // HH:mm:ss.fffffff in UTC, and permissions joined with underscores turn
                    // ["A","B"] into "A_B".
                    var user = new Models.Profile.AppUser()
                    {
                        Id = authResponse.UserId,
                        IsAuthorized = authResponse.Status == (int)AuthenticationStates.AuthenticationSuccess,
                        IsCurrentUser = true,
                        LastAuth = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff"),
                        UserEmail = string.Empty,
                        ValmemexMembershipId = string.Empty,
                        LoginType = authResponse.LoginType,
                        PermissionList = string.Join("_", userStatus.Permissions)
                    };

                    // The new object sets no CPD years, so the stored current user is read back
                    // next to check them.
                    _contentRepository.SaveUserInfo(user);

                    var thisuser = _contentRepository.GetCurrentUser();

                    // Null, empty and whitespace all count as unset. Both years are set to the
                    // current UTC year and saved, while an existing year is kept.
                    if (string.IsNullOrWhiteSpace(thisuser.CPDYear))
                    {
                        thisuser.CPDYear = DateTime.UtcNow.ToString("yyyy");
                        thisuser.ActiveCPDYear = DateTime.UtcNow.ToString("yyyy");
                        _contentRepository.SaveUserInfo(thisuser);
                    }

                    // Feature links are stored after both saves and before the success event.
                    StoreSSOLinks(userStatus.Features);

                    PushEvent(true);

                    // GoBackAsync returns to the page that opened the login, and no named page is
                    // opened.
                    await _navigationService.GoBackAsync();
                }
            }
        }
    }
}
