/*
 * Handles a finished login with three outcomes. A missing user id opens the invalid-credentials
 * information page. A user id with a non-success status opens an invalid-subscription page that
 * has a fixed contact action. A success either inserts a new local user or updates the stored one,
 * then stores feature links, calls PushEvent(true) and pops the page. An exception anywhere in
 * these steps is posted to the error log with its message and stack trace and then rethrown.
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
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels.Auxiliary.LoginPages
{
    public partial class SILoginPageViewModel : BaseLoginPageViewModel
    {
        private async Task OnLoginCompleted(Models.Auth.AuthResponse authResponse, Models.Auth.UserStatusResponse userStatus)
        {
            try
            {
                // Null or empty user ids fail before Status is checked.
                if (string.IsNullOrEmpty(authResponse.UserId))
                {
                    var navfailpPrms = new NavigationParameters();
                    navfailpPrms.Add("key_message", "We could not verify the credentials you have input. Please, try again.");
                    navfailpPrms.Add("key_title", "Invalid Credentials");

                    // Each resource key must exist and hold a value of the cast type, or the
                    // lookup or the cast throws. Such an exception ends up in the catch block
                    // below.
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
                    // Any status other than AuthenticationSuccess lands here, whatever failure
                    // state it stands for.
                    if (authResponse.Status != (int)AuthenticationStates.AuthenticationSuccess)
                    {
                        var navfailpPrms = new NavigationParameters();
                        navfailpPrms.Add("key_message", "We can't find an active subscription for these login details. Please contact: ");
                        navfailpPrms.Add("key_title", "Invalid subscription");

                        // This primary action is always on and uses fixed text. It does not read
                        // the resource flags used in the invalid-credentials branch.
                        navfailpPrms.Add("HasPrimaryAction", true);
                        navfailpPrms.Add("PrimaryActionTitle", "info@members-b.example");
                        navfailpPrms.Add("PrimaryActionParameter", "info@members-b.example");

                        PushEvent(false);

                        await _navigationService.NavigateAsync("GenericInfoPage", navfailpPrms);
                    }
                    else
                    {
                        // The stored record is looked up by id, so a returning user keeps fields
                        // this method never sets. Examples are UserEmail and the CPD years.
                        var user = _contentRepository.GetUserForUserId(authResponse.UserId);

                        if (user == null)
                        {//first SSO time user logs in

                            // Only a new record gets CPDYear and ActiveCPDYear, both set to the
                            // current four-digit UTC year. IsAuthorized always ends up true here
                            // because the status check above passed.
                            user = new Models.Profile.AppUser()
                            {
                                Id = authResponse.UserId,
                                IsAuthorized = authResponse.Status == (int)AuthenticationStates.AuthenticationSuccess,
                                IsCurrentUser = true,
                                LastAuth = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff"),
                                UserEmail = string.Empty,
                                ValmemexMembershipId = string.Empty,
                                LoginType = authResponse.LoginType,
                                PermissionList = string.Join("_", userStatus.Permissions),
                                CPDYear = DateTime.UtcNow.ToString("yyyy"),
                                ActiveCPDYear = DateTime.UtcNow.ToString("yyyy"),
                            };

                            // A null lookup result leads to InsertUserInfo, and an existing record
                            // leads to UpdateUserInfo. This keeps a single row per user id.
                            _contentRepository.InsertUserInfo(user);

                            PushUserProperty(user.Id, user.LoginType);
                        }
                        else
                        {
                            //update login time
                            user.UserToken = authResponse.UserToken;
                            // This is always true on this path, since only AuthenticationSuccess
                            // reaches it.
                            user.IsAuthorized = authResponse.Status == (int)AuthenticationStates.AuthenticationSuccess;
                            user.IsCurrentUser = true;
                            user.LastAuth = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff");
                            // The stored permission list is replaced in full, not merged. For
                            // example, ["A","B"] becomes "A_B".
                            user.PermissionList = string.Join("_", userStatus.Permissions);

                            _contentRepository.UpdateUserInfo(user);

                            PushUserProperty(user.Id, user.LoginType);
                        }

                        // Both the insert branch and the update branch reach this call after the
                        // user is saved.
                        StoreSSOLinks(userStatus.Features);

                        PushEvent(true);

                        await _navigationService.GoBackAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // The repository is passed to the error logger along with the exception's message
                // and stack trace.
                await _errorLog.PostErrorMessage(_contentRepository, ex.Message, ex.StackTrace);

                // The exception is rethrown so the caller still sees the failure after it is
                // logged.
                throw ex;
            }
        }
    }
}
