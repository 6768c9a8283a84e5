/*
 * Drives the login page's sign-in paths. DoLogin checks the credentials through AuthService and
 * hands the result to OnSuccess or OnError. The monthly purchase either restores an active
 * subscription or buys one and builds a synthetic AuthResponse for OnSuccess. SaveNewUserData
 * rejects an empty UserId or an inactive status by showing GenericInfoPage. Otherwise it stores an
 * AppUser, fires the user and login-type events, and navigates back. DoPublishingSummit opens a
 * support link or composes a support email.
 */
using System;
using BRINOFEN.Base.Models;
using BRINOFEN.Base.Models.Auth;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Common;
using Prism.Events;
using Prism.Navigation;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.Threading.Tasks;
using BRINOFEN.Base.Models.Profile;

namespace BRINOFEN.Base.ViewModels
{
    public partial class LoginWithInAppPurchasePageViewModel : BaseViewModel
    {
        /// <summary>
        /// Only ever switches the text to the restore label. If no active purchase is found, the
        /// current text is kept.
        /// </summary>
        public async Task UpdateButtonTextIfHavePreviousPurchased()
        {
            bool hadPreviousPurchase = await _inAppPurchaseService.WasItemPurchasedAndStillActive();

            if (hadPreviousPurchase)
            {
                // Update button text
                PurchaseButtonText = "RESTORE SUBSCRIPTION";
            }
        }

        /// <summary>
        /// loginType is not read here, and the credentials come from CredentialOne and
        /// CredentialTwo. The button shows a busy label and pale colour while AuthService runs.
        /// Afterwards it is re-enabled, labelled LOGIN and given the normal colour, whichever
        /// branch ran.
        /// </summary>
        public async void DoLogin(bool loginType)
        {

            LoginButtonText = "LOGGING IN...";
            LoginColor = (Color)Application.Current.Resources["baseAppColorPale"];
          
			AuthResponse result = await new AuthService(_contentRepository, _eventAggregator, _navigationService, _dialogService, _errorLog).AuthenticateAndAuthorizeUser(CredentialOne, CredentialTwo);

			// A null response counts as a failed login and is reported with an empty message.
			if (result != null)
			{
                OnSuccess(result);
            }
			else
			{

                OnError(String.Empty);
			}

			LoginIsEnabled = true;
			LoginButtonText = "LOGIN";
			LoginColor = (Color)Application.Current.Resources["baseAppColor"];
        }

        public async void DoPublishingSummit(string url)
        {
            // With no network, only an alert is shown and the method stops.
            if (!NetworkService.CheckNetworkStatus())
            {
                await _dialogService.DisplayAlertAsync("Alert", (string)Application.Current.Resources["noConnectionMessage"], "OK");
                return;
            }

            // An app resource flag chooses between opening url in ExternalWebContentPage and
            // sending a support email.
            if ((bool)Application.Current.Resources["ShouldOpenSupportLink"])
            {
                var navParams = new NavigationParameters($"url={url}");
                await _navigationService.NavigateAsync($"ExternalWebContentPage", navParams);
            }
            else
            {
                string supportEmailFooter = BuildSupportEmailFooter();

                // On iOS the email is sent through the platform IEmailService, with its subject
                // and recipient taken from resources. Elsewhere, "?body=" and the footer are
                // appended to the supportEmail resource and the result is opened as a URI.
                if (Device.RuntimePlatform == "iOS")
                {
                    DependencyService.Get<IEmailService>().SendEmail(supportEmailFooter, (string)Application.Current.Resources["supportEmailSubject"], new string[] { (string)Application.Current.Resources["supportEmail"] });
                }
                else
                {
                    Device.OpenUri(new Uri(string.Format((string)Application.Current.Resources["supportEmail"] + $"?body=" + supportEmailFooter)));
                }
            }
        }

        private async Task MakeMonthlyInAppPurchase()
        {
            // First check if the item was already purchased
            bool hadPreviousPurchase = await _inAppPurchaseService.WasItemPurchasedAndStillActive();

            if (hadPreviousPurchase)
            {
                // If still not expired, user should never be able to 
                // purchase again
                RestoreUserPurchaseAndLogin();
            }
            else
            {
                // This is the first time the user purchasing this suscription

                // OK, looks good, let's purchase
                bool successPurchaseRequest = await _inAppPurchaseService.MakePurchase();

                if (successPurchaseRequest)
                {
                    // We Succeeded at purchasing for the first time.
                    // Build an authorized user and let it log in normally
                    // through OnSuccess, which expects valid AuthResponse data
                    var dataReturnedNewUserAuthorization = new AuthResponse
                    {
                        UserId = "inapp-purchase-user-" + Guid.NewGuid(),
                        LoginType = "InAppPurchse",
                        Name = "InApp Purchase Name",
                        Status = 1
                    };

                    // The login-type event is pushed before OnSuccess runs.
                    PushTypeEvent(dataReturnedNewUserAuthorization.LoginType);
                    OnSuccess(dataReturnedNewUserAuthorization);
                }
                else
                {
                    // A false purchase result is reported with an empty message, followed by
                    // PushEvent(false).
                    OnError("");
                    PushEvent(false);
                }
            }
        }

        /// <summary>
        /// Does nothing when no active purchase is found, so no message, event or navigation
        /// follows.
        /// </summary>
        public async Task RestorePreviousPurchase()
        {
            bool hadPreviousPurchase = await _inAppPurchaseService.WasItemPurchasedAndStillActive();

            if (hadPreviousPurchase)
            {
                RestoreUserPurchaseAndLogin();
            }
        }

        /// <summary>
        /// Hands result straight to SaveNewUserData without awaiting it, since that method returns
        /// void.
        /// </summary>
        private async void DoSaveUserDataAfterSubscriptionSuccess(AuthResponse result)
        {
            SaveNewUserData(result);
        }

        private async void SaveNewUserData(AuthResponse result)
        {
            // A null or empty UserId is treated as failed credentials and opens GenericInfoPage
            // with a fixed message. Optional primary and secondary buttons are added when their
            // resource flags are true, with titles and parameters read from app resources.
            if (string.IsNullOrEmpty(result.UserId))
            {
                var navParams = new NavigationParameters
                {
                    { "key_message", "We could not verify the credentials you have input. Please, try again." },
                    { "key_title", "Invalid Credentials" }
                };

                if ((bool)Application.Current.Resources["HasPrimaryAction"])
                {
                    navParams.Add("HasPrimaryAction", true);
                    navParams.Add("PrimaryActionTitle", (string)Application.Current.Resources["PrimaryActionTitle"]);
                    navParams.Add("PrimaryActionParameter", (string)Application.Current.Resources["PrimaryActionParameter"]);
                }

                if ((bool)Application.Current.Resources["HasSecondaryAction"])
                {
                    navParams.Add("HasSecondaryAction", true);
                    navParams.Add("SecondaryActionTitle", (string)Application.Current.Resources["SecondaryActionTitle"]);
                    navParams.Add("SecondaryActionParameter", (string)Application.Current.Resources["SecondaryActionParameter"]);
                }

                // Both failure paths fire PushEvent(false) before navigating, and neither saves a
                // user.
                PushEvent(false);
                await _navigationService.NavigateAsync("GenericInfoPage", navParams);
                return;
            }

            // Any status other than 1 means no active subscription. The primary button then shows
            // a fixed support address as its title and opens the contactSupportLink resource.
            if (result.Status != 1)
            {
                var navParams = new NavigationParameters
                {
                    { "key_message", "We can't find an active subscription for these login details. Please contact: " },
                    { "key_title", "Invalid subscription" }
                };

                navParams.Add("HasPrimaryAction", true);
                navParams.Add("PrimaryActionTitle", "support@publisher.example");
                navParams.Add("PrimaryActionParameter", (string)Application.Current.Resources["contactSupportLink"]);

                PushEvent(false);
                await _navigationService.NavigateAsync("GenericInfoPage", navParams);
                return;
            }

            // IsAuthorized is always true at this point, because Status was checked above.
            // LastAuth is written in UTC with seven fractional-second digits.
            var user = new AppUser
            {
                Id = result.UserId,
                IsAuthorized = result.Status == 1,
                IsCurrentUser = true,
                LastAuth = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff"),
                LoginType = result.LoginType,
                // App.CheckUserStatus sends it with the id when it asks for the user's status.
                UserToken = result.UserToken
            };

            // The user is saved before the events fire, and GoBackAsync then returns from the
            // login page.
            _contentRepository.SaveUserInfo(user);

            PushUserProperty(user.Id, user.LoginType);
            PushEvent(true);
            PushTypeEvent(result.LoginType);

            await _navigationService.GoBackAsync();
        }
    }
}
