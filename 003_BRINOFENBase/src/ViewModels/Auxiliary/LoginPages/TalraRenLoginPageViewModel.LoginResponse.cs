/*
 * Login results reach this view model by two paths. OnLoginCompleted rejects a missing user id or
 * a non-success status with information pages. On success it saves the user, reads the current
 * user back so empty CPD years can be filled in, calls PushEvent(true) and pops the page.
 * ParseSSOHTMLResponse pulls a pipe-separated value out of an HTML fragment and checks the user's
 * status through a new AuthService. If the permissions include TALRAREN, it builds a success
 * response and passes it to SaveNewUserData.
 */
using BRINOFEN.Base.Behaviours;
using BRINOFEN.Base.Enums.Auth;
using BRINOFEN.Base.Models.Content;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Plugin.InAppBilling;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Plugin.Popups;
using Rg.Plugins.Popup.Pages;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels.Auxiliary.LoginPages
{
    public partial class TalraRenLoginPageViewModel : BaseLoginPageViewModel
    {
        private async Task OnLoginCompleted(Models.Auth.AuthResponse authResponse, Models.Auth.UserStatusResponse userStatus)
        {
            // Null and empty user ids both fail here, before Status is checked.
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
                // Any status other than AuthenticationSuccess is treated as having no active
                // subscription.
                if (authResponse.Status != (int)AuthenticationStates.AuthenticationSuccess)
                {
                    var navfailpPrms = new NavigationParameters();
                    navfailpPrms.Add("key_message", "We can't find an active subscription for these login details. Please contact: ");
                    navfailpPrms.Add("key_title", "Invalid subscription");

                    // This action is always shown with fixed text and does not depend on resource
                    // flags.
                    navfailpPrms.Add("HasPrimaryAction", true);
                    navfailpPrms.Add("PrimaryActionTitle", "info@members-a.example");
                    navfailpPrms.Add("PrimaryActionParameter", "info@members-a.example");

                    PushEvent(false);

                    await _navigationService.NavigateAsync("GenericInfoPage", navfailpPrms);
                }
                else
                {
                    // UserToken is taken from the first entry of Features, or null if the list is
                    // empty. This account's user object sets no CPD years.
                    var user = new Models.Profile.AppUser()
                    {
                        Id = authResponse.UserId,
                        IsAuthorized = authResponse.Status == (int)AuthenticationStates.AuthenticationSuccess,
                        IsCurrentUser = true,
                        LastAuth = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff"),
                        UserEmail = string.Empty,
                        ValmemexMembershipId = string.Empty,
                        UserToken = userStatus.Features.FirstOrDefault(),
                        LoginType = authResponse.LoginType,
                        PermissionList = string.Join("_", userStatus.Permissions)
                    };

                    // The saved user is read back through GetCurrentUser. The object built above
                    // carries no CPD years, so only the stored record can show whether they were
                    // already set.
                    _contentRepository.SaveUserInfo(user);

                    var thisuser = _contentRepository.GetCurrentUser();

                    // Null, empty and whitespace values all count as unset. Both CPDYear and
                    // ActiveCPDYear get the current UTC year, for example a four-digit string, and
                    // the record is saved again. A non-blank year is left alone.
                    if (string.IsNullOrWhiteSpace(thisuser.CPDYear))
                    {
                        thisuser.CPDYear = DateTime.UtcNow.ToString("yyyy");
                        thisuser.ActiveCPDYear = DateTime.UtcNow.ToString("yyyy");
                        _contentRepository.SaveUserInfo(thisuser);
                    }

                    // Unlike the other login view models here, this success path does not call
                    // StoreSSOLinks.
                    PushEvent(true);

                    await _navigationService.GoBackAsync();
                }
            }
        }

        /// <summary>
        /// Because the method is async void, callers cannot await it or see its exceptions. The
        /// work after the first await finishes on its own.
        /// </summary>
        public async void ParseSSOHTMLResponse(string inputHtml)
        {
            try
            {
                // Input must be non-blank and contain "value", or nothing happens.
                if (!string.IsNullOrWhiteSpace(inputHtml) && inputHtml.Contains("value"))
                {
                    // The 7 skips the 7 characters of value=" itself. For example, <input
                    // value="u1|t9"> leaves u1|t9">.
                    string values = inputHtml.Substring(inputHtml.IndexOf("value=\"") + 7);

                    // A remainder of exactly "> means the attribute was empty, so parsing stops.
                    if (values != "\">")
                    {
                        // The last two characters are dropped because they are taken to be the
                        // closing ">. For example, u1|t9"> becomes u1|t9, and splitting on | gives
                        // ["u1","t9"]. parms[0] becomes the user id and parms[1] goes to
                        // CheckUserStatus.
                        var SSOurl = values.Substring(0, values.Length - 2);
                        string[] parms = SSOurl.Split('|');

                        // A new AuthService is built on each call, from the view model's own
                        // repository, event aggregator, navigation service, dialog service and
                        // error log.
                        var svc = new Services.AuthService(_contentRepository, _eventAggregator, _navigationService, _dialogService, _errorLog);

                        // The first argument is always empty here, and only the second part of the
                        // split value is sent.
                        var response = await svc.CheckUserStatus(string.Empty, parms[1]);

                        // Only users whose returned permissions include TALRAREN go on to be
                        // saved.
                        if (response.Permissions.Contains("TALRAREN"))
                        {
                            if (!string.IsNullOrWhiteSpace(SSOurl))
                            {
                                // The built response is always a success with login type "sso",
                                // and parms[0] is its user id.
                                var resp = new Models.Auth.AuthResponse() { UserId = parms[0], Status = (int)AuthenticationStates.AuthenticationSuccess, LoginType = "sso", };
                                var userStatusResponse = new Models.Auth.UserStatusResponse() { Features = response.Features, Permissions = response.Permissions };

                                // This path goes through SaveNewUserData, not OnLoginCompleted.
                                SaveNewUserData(resp, userStatusResponse);
                            }

                            SSOurl = null;
                            parms = null;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
