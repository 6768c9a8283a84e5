/*
 * Runs the login page for users with an in-app subscription. Logging in and purchasing both go
 * through DoLogin. DoLogin checks the network and asks the store service to make the purchase. On
 * success it builds a fixed in-app-purchase AuthResponse, which is logged to analytics and handed
 * to SaveNewUserData. Restoring checks for an existing purchase and takes the same success path.
 * Each store step is preceded by a network check that shows an alert when offline. Closing the
 * page goes back and resets the carousel to its first item.
 */
using BRINOFEN.Base.Infrastructure;
using BRINOFEN.Base.Models.Analytic;
using BRINOFEN.Base.Models.Auth;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels
{
    public partial class LoginWithInAppPurchasePageViewModel : BaseViewModel
    {
        #region Fields
        public readonly Repository _contentRepository;
        public readonly IEventAggregator _eventAggregator;
        private readonly InAppPurchaseService _inAppPurchaseService;
        private readonly IPageDialogService _dialogService;
        private readonly IErrorLog _errorLog;
        private readonly IAnalytics _analytics;
        private string _credentialOne;
        private string _credentialTwo;

        /// <summary>
        /// Starts true so the second credential field is masked.
        /// </summary>
        private bool _secondFieldIsPassword = true;
        /// <summary>
        /// Shown while the page is idle; DoLogin swaps it for "LOGGING IN..." and restores it when
        /// done.
        /// </summary>
        private string _loginButtonText = "LOGIN";
        private string _purchaseButtonText = "PURCHASE SUBSCRIPTION";
        private Color _loginColor;
        private string _currentPublicationMemberTypeName;
        #endregion

        #region Constructors
        public LoginWithInAppPurchasePageViewModel(INavigationService navigationService, Repository contentRepository, IEventAggregator eventAggregator, InAppPurchaseService inAppPurchaseService, IPageDialogService dialogService, IAnalytics analytics, IErrorLog errorLog)
            : base(navigationService)
        {
            _contentRepository = contentRepository;
            _eventAggregator = eventAggregator;
            _inAppPurchaseService = inAppPurchaseService;
            _dialogService = dialogService;
            _analytics = analytics;
            _errorLog = errorLog;

            // Read once at construction from application resources and cast straight to the
            // expected types.
            _currentPublicationMemberTypeName = (string)Application.Current.Resources["currentPublicationMemberTypeName"];
            LoginColor = (Color)Application.Current.Resources["baseAppColor"];

            Login = new DelegateCommand(() => DoLogin(true));
            PurchaseSubscription = new DelegateCommand(DoPurchaseSubscription);
            RestoreSubscription = new DelegateCommand(DoRestoreSubscription);
            OnSupportClicked = new DelegateCommand<string>(DoSupportClicked);
            ClosePage = new DelegateCommand(DoClosePage);

            // These are plain auto-properties, so later changes raise no property-changed
            // notification.
            IsMobile = true;
            IsTablet = false;

            ContactUsUrl = (string)Application.Current.Resources["contactSupportLink"];
            TermsUrl = (string)Application.Current.Resources["termsLink"];
            PrivacyPolicyUrl = (string)Application.Current.Resources["privayPolicytLink"];

            // Called without await from the constructor, so the price lookup or the no-connection
            // alert happens after construction returns.
            CheckPurchase();
        }

        #endregion

        #region Commands
        public DelegateCommand Login { get; set; }
        #endregion

        #region Commands
        public DelegateCommand PurchaseSubscription { get; set; }
        #endregion

        #region Commands
        public DelegateCommand RestoreSubscription { get; set; }
        #endregion

        #region Event Handlers

        public DelegateCommand<string> OnSupportClicked { get; set; }
        #endregion

        #region Event Handlers
        public DelegateCommand ClosePage { get; set; }
        #endregion

        #region Properties
        public bool IsMobile { get; set; }

        public bool IsTablet { get; set; }

        public string ContactUsUrl { get; set; }

        public string TermsUrl { get; set; }

        public string PrivacyPolicyUrl { get; set; }

        public bool SecondFieldIsPassword
        {
            get => _secondFieldIsPassword;
            set
            {
                SetProperty(ref _secondFieldIsPassword, value);
            }
        }

        public string CredentialOne
        {
            get => _credentialOne;
            set
            {
                SetProperty(ref _credentialOne, value);
            }
        }
        public string CredentialTwo
        {
            get => _credentialTwo;
            set
            {
                SetProperty(ref _credentialTwo, value);
            }
        }

        public string LoginButtonText
        {
            get => _loginButtonText;
            set
            {
                SetProperty(ref _loginButtonText, value);
            }
        }

        public string PurchaseButtonText
        {
            get => _purchaseButtonText;
            set
            {
                SetProperty(ref _purchaseButtonText, value);
            }
        }

        public Color LoginColor
        {
            get => _loginColor;
            set
            {
                SetProperty(ref _loginColor, value);
            }
        }

        private bool _loginIsEnabled = true;
        public bool LoginIsEnabled
        {
            get => _loginIsEnabled;
            set
            {
                SetProperty(ref _loginIsEnabled, value);
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Leaving the page clears the "IsLoginPageOpen" flag that the content checks set before
        /// opening it, so the next protected tap can open it again.
        /// </summary>
        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            Application.Current.Properties["IsLoginPageOpen"] = false;
        }

        private void DoClosePage()
        {
            _navigationService.GoBackAsync();
            // Index 0 is published right after the back navigation starts, and that navigation is
            // not awaited, so subscribers get the reset while the page is still closing.
            _eventAggregator.GetEvent<Events.SetCarouselPositionByIndexEvent>().Publish(0);
        }

        private async void CheckPurchase()
        {
            if (NetworkService.CheckNetworkStatus())
            {
                // Asks the store for the display price of the product whose id is held in
                // application resources.
                string priceString = await _inAppPurchaseService.GetProductPriceString((string)Application.Current.Resources["InAppPurchaseProductId"]);
            }
            else
            {
                await _dialogService.DisplayAlertAsync("No Connection", "This purchase cannot be processed because you do not appear to have an internet connection.", "OK");
            }
        }

        private async void DoSupportClicked(string url)
        {
            try
            {
                // Opens the URL with the platform's default handler. Any failure is swallowed by
                // the empty catch, including a null or malformed URL rejected by the Uri
                // constructor, so the tap then does nothing.
                await Xamarin.Essentials.Launcher.OpenAsync(new Uri(url));
            }
            catch (Exception)
            {
            }
        }

        private async void DoLogin()
        {
            // The button is disabled and relabelled before the one-second pause, so repeated taps
            // cannot start a second purchase while this one runs.
            LoginIsEnabled = false;
            LoginButtonText = "LOGGING IN...";

            await Task.Delay(1000);

            if (NetworkService.CheckNetworkStatus())
            {
                // The result of MakePurchase decides the path: true logs the user in as an in-app
                // purchaser, and false shows the store-account alert.
                var purchased = await _inAppPurchaseService.MakePurchase();

                if (purchased)
                {
                    RestoreUserPurchaseAndLogin();
                }
                else
                {
                    await _dialogService.DisplayAlertAsync("Purchase Error", "There was a problem with your purchase. Please ensure that you have signed into" +
                        " your store account and have accepted all terms and conditions required to make a purchase.", "OK");
                }
            }
            else
            {
                await _dialogService.DisplayAlertAsync("No Connection", "This login cannot be processed because you do not appear to have an internet connection.", "OK");
            }

            // Reached after either outcome and also when offline, so the button is re-enabled
            // whatever happened, as long as nothing above threw.
            LoginIsEnabled = true;
            LoginButtonText = "LOGIN";
        }

        private async void DoPurchaseSubscription()
        {
            // DoLogin repeats this network check. When offline, this method shows the
            // purchase-error alert instead of the no-connection alert from DoLogin.
            if (NetworkService.CheckNetworkStatus())
            {
                // DoLogin is async void and is not awaited, so this method returns as soon as
                // DoLogin reaches its first await.
                DoLogin();
            }
            else
            {
                await _dialogService.DisplayAlertAsync("Purchase Error", "There was a problem with your purchase. Please ensure that you have signed into your store account and have accepted all terms and conditions required to make a purchase.", "OK");
            }
        }

        private async void DoRestoreSubscription()
        {
            if (NetworkService.CheckNetworkStatus())
            {
                // A true result takes the same login path as a new purchase.
                var purchased = await _inAppPurchaseService.HasInAppPurchase();

                if (purchased)
                {
                    RestoreUserPurchaseAndLogin();
                }
                else
                {
                    await _dialogService.DisplayAlertAsync("Purchase Error", "No purchase found for Restoring. Please ensure that you have signed into your store account and have accepted all terms and conditions required to make a purchase.", "OK");
                }                
            }
            else
            {
                await _dialogService.DisplayAlertAsync("No Connection", "This purchase cannot be restored because you do not appear to have an internet connection.", "OK");
            }
        }

        private void RestoreUserPurchaseAndLogin()
        {
            // Every in-app login uses these fixed values, so all such users share one user id and
            // one login type, with Status set to 1.
            var authResponse = new AuthResponse()
            {
                UserId = "inapp-purchase-user-id",
                LoginType = "InAppPurchse",
                Name = "InApp Purchase Name",
                Status = 1
            };

            // The analytics event is pushed before OnSuccess, so the user id it reports is read
            // before SaveNewUserData runs.
            PushTypeEvent(authResponse.LoginType);
            OnSuccess(authResponse);
        }

        /// <summary>
        /// Async void with no await inside, so its body runs synchronously.
        /// </summary>
        private async void OnSuccess(AuthResponse result)
        {
            // The answer is judged and saved by SaveNewUserData: bad credentials, no active
            // subscription (with the support contact), or the current AppUser saved and back.
            SaveNewUserData(result);
        }

        private void OnError(string error)
        {
            // Logs a failed login before showing the message page.
            PushEvent(false);

            var parameters = new NavigationParameters
            {
                { "key_message", "We could not reach the server to check your account. Please check your connection or try again later." },
                { "key_title", "" }
            };
            // Navigates to the generic info page with the message and an empty title; the
            // navigation is not awaited.
            _navigationService.NavigateAsync("GenericInfoPage", parameters);
        }

        private string BuildSupportEmailFooter()
        {
            // The placeholders fill in order: {0} is the app name from resources, {1} the app
            // version and {2} the device name.
            var supportEmailFooterTemplate = "<br />----------------------<br />(Please leave the following information in order to help us assist you)<br />Application: {0} Update ver: {1}<br />Device: {2}";
            // Both services are resolved from the Xamarin.Forms DependencyService at call time
            // rather than injected.
            var deviceInfoService = Xamarin.Forms.DependencyService.Get<IDeviceInfoService>();
            var appVersionProvider = Xamarin.Forms.DependencyService.Get<Models.Interfaces.IAppVersionProvider>();
            var deviceName = deviceInfoService.GetDeviceName();

            return string.Format(supportEmailFooterTemplate, (string)Application.Current.Resources["appName"], appVersionProvider.AppVersion, deviceName);
        }

        private void PushEvent(bool isSuccessful)
        {
            var analyticsModel = new AnalyticsEvent();
            analyticsModel.Key = "login";
            // The outcome becomes the event value under the shared "login" key.
            analyticsModel.Value = isSuccessful ? "successful_login" : "unsuccessful_login";
            analyticsModel.UserInfoKey = "user_authentication_id";
            analyticsModel.UserInfoValue = _contentRepository.GetCurrentUserId();

            _analytics.PushLoginEvent(analyticsModel);
        }

        private void PushUserProperty(string userId, string userType)
        {
            // One event object serves both properties; its Key and Value are overwritten between
            // the two SetUserProperty calls.
            var analyticsModel = new AnalyticsEvent();
            analyticsModel.Key = "user_authentication_id";
            analyticsModel.Value = userId;
            _analytics.SetUserProperty(analyticsModel);

            analyticsModel.Key = "user_type";
            analyticsModel.Value = userType;
            _analytics.SetUserProperty(analyticsModel);
        }

        private void PushTypeEvent(string loginType)
        {
            var analyticsModel = new AnalyticsEvent();
            analyticsModel.Key = "login";
            // Unlike PushEvent, the value here carries the login type rather than success or
            // failure, under the same "login" key.
            analyticsModel.Value = loginType;
            analyticsModel.UserInfoKey = "user_authentication_id";
            analyticsModel.UserInfoValue = _contentRepository.GetCurrentUserId();

            _analytics.PushLoginEvent(analyticsModel);
        }
        #endregion
    }
}
