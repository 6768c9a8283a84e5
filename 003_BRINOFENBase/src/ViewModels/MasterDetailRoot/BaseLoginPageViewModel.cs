/*
 * Shared base for login pages. It holds two credential fields with their labels and runs a login
 * through DoLoginAsync. A non-empty access token passes to OnSuccess, which fetches the user
 * status with that token and then does one of three things. It may save the user through the
 * subclass's SaveNewUserData and open the content, send the user to a subscription or support
 * prompt, or show an alert. Each status branch pushes a login analytics event. Helpers for
 * subclasses clear stored settings, record the signed-in user, save permissions, refresh the
 * user's region and set analytics user properties. Arriving with a contactSupport parameter opens
 * an email to that address.
 */
using System;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Messages;
using BRINOFEN.Base.Models.Analytic;
using BRINOFEN.Base.Models.Auth;
using BRINOFEN.Base.Services.Interfaces;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using System.Threading.Tasks;

namespace BRINOFEN.Base.ViewModels.MasterDetailRoot
{
    public abstract partial class BaseLoginPageViewModel : BaseViewModel
    {
        internal readonly Repository _contentRepository;
        internal readonly IEventAggregator _eventAggregator;
        internal readonly IAnalytics _analytics;
        internal readonly INetworkService _networkService;
        internal readonly IPageDialogService _dialogService;
        internal readonly IErrorLog _errorLog;
        /// <summary>
        /// Set true in the constructor; nothing in this class sets it false.
        /// </summary>
        private bool _canLogin;

        /// <summary>
        /// OnSuccess calls this only for the accepted outcomes, ignored IPRs or status 200, and
        /// always before the content opens.
        /// </summary>
        public abstract void SaveNewUserData(AuthResponse authResponse, UserStatusResponse userStatus);

        public DelegateCommand<string> SelectLoginType { get; set; }

        public DelegateCommand Login { get; set; }

        public DelegateCommand ClosePage { get; set; }

        public bool CanLogin
        {
            get => _canLogin;
            set => SetProperty(ref _canLogin, value);
        }

        string _credentialOne;
        public string CredentialOne
        {
            get => _credentialOne;
            set => SetProperty(ref _credentialOne, value);
        }

        string _credentialTwo;
        public string CredentialTwo
        {
            get => _credentialTwo;
            set => SetProperty(ref _credentialTwo, value);
        }

        string _firstLoginFieldName;
        public string FirstLoginFieldName
        {
            get => _firstLoginFieldName;
            set => SetProperty(ref _firstLoginFieldName, value);
        }

        string _secondLoginFieldName;
        public string SecondLoginFieldName
        {
            get => _secondLoginFieldName;
            set => SetProperty(ref _secondLoginFieldName, value);
        }

        public BaseLoginPageViewModel(INavigationService navigationService, Repository contentRepository, IEventAggregator eventAggregator, IAnalytics analytics, INetworkService networkService, IPageDialogService dialogService, IErrorLog errorLog) : base(navigationService)
        {
            _contentRepository = contentRepository;
            _eventAggregator = eventAggregator;
            _analytics = analytics;
            _networkService = networkService;
            _errorLog = errorLog;
            _dialogService = dialogService;

            Login = new DelegateCommand(DoLogin);
            ClosePage = new DelegateCommand(DoClosePage);

            CanLogin = true;
        }

        /// <summary>
        /// Only the contactSupport key is acted on; its string value is passed to DoSendEmail as an
        /// address.
        /// </summary>
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            if (parameters != null)
            {
                if (parameters.ContainsKey("contactSupport"))
                {
                    DoSendEmail((string)parameters["contactSupport"]);
                }
            }
        }

        void DoSendEmail(string email)
        {
            if (Xamarin.Forms.Device.RuntimePlatform == "iOS")
            {
                Xamarin.Forms.DependencyService.Get<IEmailService>().SendEmail(string.Empty, string.Empty, new[] { email.Replace("mailto:", "") });

            }
            else
            {
                Device.OpenUri(new Uri(email));
            }
        }

        /// <summary>
        /// The back navigation is started but not awaited, so the carousel reset to index 0 is
        /// published while it is still in progress.
        /// </summary>
        internal virtual void DoClosePage()
        {
            _navigationService.GoBackAsync();
            _eventAggregator.GetEvent<SetCarouselPositionByIndexEvent>().Publish(0);
        }

        /// <summary>
        /// A null response or an empty Access token counts as failure and shows the alert.
        /// OnSuccess is async void, so the loading overlay closes when OnSuccess first yields at an
        /// await, not when it finishes.
        /// </summary>
        internal async void DoLogin()
        {
            using (UserDialogHelper.Instance.Loading(LocalizedTextHelper.GetLocalizedValueFromResourceText(LocalizedTextKeys.LoginPageSpinnerText)))
            {
                AuthResponse authResponse = await DoLoginAsync().ConfigureAwait(true);

                if (authResponse != null && !string.IsNullOrEmpty(authResponse.Access))
                {
                    OnSuccess(authResponse);
                }
                else
                {
                    OnError(string.Empty);
                }
            }
        }

        async void OnSuccess(AuthResponse authResponse)
        {
            // The branches below are tried in order, so ignored IPRs takes priority over any
            // status code.
            UserStatusResponse userStatus = await _contentRepository.GetUserStatus(authResponse?.Access).ConfigureAwait(true);
            
            // Example: IgnordIprs true with StatusCode 403 still takes this branch, saves the user
            // and opens the content.
            if (userStatus is { IgnordIprs: true })
            {
                await _contentRepository.UpdateSubscriptionStatusIgnoreIprs().ConfigureAwait(true);

                SaveNewUserData(authResponse, userStatus);

                PushEvent(true);
                await UserNavigationService.GoToContentAsync().ConfigureAwait(true);
            }
            else if (userStatus is { StatusCode: 200 })
            {
                SaveNewUserData(authResponse, userStatus);

                PushEvent(true);
                await UserNavigationService.GoToContentAsync().ConfigureAwait(true);
            }
            else if (userStatus is { StatusCode: 403 })
            {
                // 403 means no institutional access: the subscription status is updated and a
                // prompt with a fixed message is shown, and nothing is saved through
                // SaveNewUserData.
                await _contentRepository.UpdateSubscriptionStatusIgnoreIprs().ConfigureAwait(true);
                PushEvent(false);
                await UserNavigationService.GoToSubscriptionPromptAsync("Sorry, this feature is available to institution subscribers only.  Please provide login credentials for an institutional profile.").ConfigureAwait(true);
            }
            else if (userStatus is { StatusCode: 402 })
            {
                // 402: the failure event is pushed first. The stored auth response's Metadata.IsAo
                // flag then picks the support prompt over the subscription prompt, and only the
                // subscription-prompt path updates the subscription status.
                PushEvent(false);
                AuthResponse user = await _contentRepository.GetCurrentUserAuthResponseAsync();

                if (user.Metadata != null && user.Metadata.IsAo)
                {
                    await UserNavigationService.GoToContactSupportPromptAsync(
                        "Indivdual subscription",
                        string.Empty,
                        new InitialFreeContentLoadMessage() { HasLogin = false }).ConfigureAwait(true);
                }
                else
                {
                    await _contentRepository.UpdateSubscriptionStatusIgnoreIprs().ConfigureAwait(true);
                    await UserNavigationService.GoToSubscriptionPromptAsync(
                        string.Empty,
                        new InitialFreeContentLoadMessage() { HasLogin = false }).ConfigureAwait(true);
                }
            }
            else if (userStatus is { StatusCode: 401 })
            {
                // 401 shows the alert but leaves the stored subscription data in place, unlike the
                // fallback branch below.
                OnError(userStatus.Error);
                PushEvent(false);
            }
            else
            {
                // Any other outcome, including a null status, deletes the locally stored encrypted
                // subscription data before alerting.
                await _contentRepository.DeleteLocalEncryptedUserSubscriptionData().ConfigureAwait(true);
                OnError(userStatus?.Error);
                PushEvent(false); //need to push user status failure event to analytics
            }

        }

        /// <summary>
        /// Shows a localized alert built from the login-alert title, the decryption-alert text and
        /// the OK button label.
        /// </summary>
        async void OnError(string error)
        {
            await _dialogService.DisplayAlertAsync(LocalizedTextHelper.GetLocalizedValueFromResourceText(LocalizedTextKeys.LoginPageAlert), LocalizedTextHelper.GetLocalizedValueFromResourceText(LocalizedTextKeys.DecryptionAlertText), LocalizedTextHelper.GetLocalizedValueFromResourceText(LocalizedTextKeys.OkBtn));
        }

        /// <summary>
        /// The user id is read when the event is built, so on failure paths it is whatever the
        /// repository reports as current at that moment.
        /// </summary>
        public void PushEvent(bool isSuccessful)
        {
            var myEvent = new AnalyticsEvent()
            {
                Key = "login",
                Value = isSuccessful ? "successful_login" : "unsuccessful_login",
                UserInfoKey = "user_authentication_id",
                UserInfoValue = _contentRepository.GetCurrentUserId(),
            };
            _analytics.PushLoginEvent(myEvent);
        }

        internal IErrorLog ErrorLog => _errorLog;

        /// <summary>
        /// Resolved from the running application's container on every access. The cast throws if
        /// Application.Current is not a Prism.Unity PrismApplication.
        /// </summary>
        internal Prism.Ioc.IContainerRegistry _containerRegistry =>
            ((Prism.Unity.PrismApplication)Application.Current).Container.Resolve<Prism.Ioc.IContainerRegistry>();

        /// <summary>
        /// Forgets the values the previous sign-in kept in Application.Properties.
        /// </summary>
        internal void DeleteUserSettings()
        {
            // Removing a key that is absent does nothing, so this can run safely when no earlier
            // sign-in stored these four keys.
            foreach (var key in new[] { MagicStrings.CURRENT_USER, "UserAccessToken", "hw_url_token_email", "publisherUrl" })
            {
                Application.Current.Properties.Remove(key);
            }
        }

        /// <summary>
        /// Makes the signed-in user the app's current user, with the token and login type the
        /// server sent.
        /// </summary>
        internal async Task UpdateUserCredentials(AuthResponse authResponse)
        {
            // Reuses the stored user for this id or creates one. Name and email keep their old
            // values when the response has null, while the token and login type are always
            // overwritten.
            var user = _contentRepository.GetUserForUserId(authResponse.UserId) ?? new Models.Profile.AppUser { Id = authResponse.UserId };

            user.Name = authResponse.Name ?? user.Name;
            user.UserEmail = authResponse.Email ?? user.UserEmail;
            user.UserToken = authResponse.UserToken;
            user.LoginType = authResponse.LoginType;
            // Authorized only when the registration status is Complete; any other status clears
            // the flag on this save.
            user.IsAuthorized = authResponse.Status == RegistrationStatus.Complete;
            user.DidAuthenticate = true;
            // Stored as UTC text with seven fractional-second digits.
            user.LastAuth = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff");

            await _contentRepository.SaveCurrentUserAsync(user);
        }

        /// <summary>
        /// Keeps the permissions the status gave the current user, then opens the content.
        /// </summary>
        internal async void SendUserToDocumentListingPage(UserStatusResponse userStatus)
        {
            // Permissions are joined with underscores, so ["read", "print"] becomes read_print.
            // With no current user or no permissions nothing is saved, but the content page still
            // opens.
            var user = _contentRepository.GetCurrentUser();
            if (user != null && userStatus.Permissions != null)
            {
                user.PermissionList = string.Join("_", userStatus.Permissions);
                _contentRepository.SaveUserInfo(user);
            }

            await UserNavigationService.GoToContentAsync();
        }

        /// <summary>
        /// Sets the current user's location from the device's region when it has none, or when
        /// the last check is 30 days old.
        /// </summary>
        internal async Task DoLocationFrequencyCheck()
        {
            // With no current user there is nothing to update, so the check ends here.
            var user = _contentRepository.GetCurrentUser();
            if (user == null)
            {
                return;
            }

            var lastCheck = await _contentRepository.GetSettingsData(MagicStrings.LOCATION_CHECK);
            // Skips only when the user already has a location and the stored check time parses as
            // UTC and is less than 30 days old. A missing or unparsable setting counts as stale,
            // so a check 29 days ago skips and one 30 days ago refreshes.
            if (!string.IsNullOrWhiteSpace(user.Location)
                && DateTime.TryParse(lastCheck?.Value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var checkedAt)
                && DateTime.UtcNow - checkedAt < TimeSpan.FromDays(30))
            {
                return;
            }

            // Uses the device's current region code, such as GB, not a measured location. The new
            // check time is then stored as UTC text for the next comparison.
            user.Location = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName;
            _contentRepository.SaveUserInfo(user);
            await _contentRepository.InsertOrUpdateSettingsData(MagicStrings.LOCATION_CHECK, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// Gives analytics the signed-in user's id and type as user properties.
        /// </summary>
        internal void PushUserProperty(string userId, string userType)
        {
            // Two separate calls, one property each.
            _analytics.SetUserProperty(new AnalyticsEvent { Key = "user_authentication_id", Value = userId });
            _analytics.SetUserProperty(new AnalyticsEvent { Key = "user_type", Value = userType });
        }
    }
}
