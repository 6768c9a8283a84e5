using BRINOFEN.Base.Constants;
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
    public class LoginWithInAppPurchasePageViewModel : BaseViewModel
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

        private bool _secondFieldIsPassword = true;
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

            _currentPublicationMemberTypeName = (string)Application.Current.Resources["currentPublicationMemberTypeName"];
            LoginColor = (Color)Application.Current.Resources["baseAppColor"];

            Login = new DelegateCommand(DoLogin);
            PurchaseSubscription = new DelegateCommand(DoPurchaseSubscription);
            RestoreSubscription = new DelegateCommand(DoRestoreSubscription);
            OnSupportClicked = new DelegateCommand<string>(DoSupportClicked);
            ClosePage = new DelegateCommand(DoClosePage);

            IsMobile = true;
            IsTablet = false;

            ContactUsUrl = (string)Application.Current.Resources["contactSupportLink"];
            TermsUrl = (string)Application.Current.Resources["termsLink"];
            PrivacyPolicyUrl = (string)Application.Current.Resources["privayPolicytLink"];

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
        private void DoClosePage()
        {
            _navigationService.GoBackAsync();
            _eventAggregator.GetEvent<Events.SetCarouselPositionByIndexEvent>().Publish(0);
        }

        private async void CheckPurchase()
        {
            if (_inAppPurchaseService.HasConnectivity())
            {
                string priceString = await _inAppPurchaseService.GetProductPriceString(InAppPurchaseConstants.PURCHASE_ID);
            }
            else
            {
                await _dialogService.DisplayAlertAsync("No Connection", "This purchase cannot be processed because you do not appear to have an internet connection.", "OK");
            }
        }

        private async void DoLogin()
        {
            LoginIsEnabled = false;
            LoginButtonText = CommonStrings.WAIT_MESSAGE;

            await Task.Delay(1000);

            if (_inAppPurchaseService.HasConnectivity())
            {
                var purchased = await _inAppPurchaseService.PurchaseSubscription(InAppPurchaseConstants.PURCHASE_ID);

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

            LoginIsEnabled = true;
            LoginButtonText = "LOGIN";
        }

        private async void DoSupportClicked(string url)
        {
            try
            {
                await Xamarin.Essentials.Launcher.OpenAsync(new Uri(url));
            }
            catch (Exception)
            {
            }
        }

        private async void DoPurchaseSubscription()
        {
            if (_inAppPurchaseService.HasConnectivity())
            {
                await _inAppPurchaseService.PurchaseSubscription(InAppPurchaseConstants.PURCHASE_ID);
            }
            else
            {
                await _dialogService.DisplayAlertAsync("Purchase Error", "There was a problem with your purchase. Please ensure that you have signed into your store account and have accepted all terms and conditions required to make a purchase.", "OK");
            }
        }

        private async void DoRestoreSubscription()
        {
            if (_inAppPurchaseService.HasConnectivity())
            {
                var purchased = await _inAppPurchaseService.CheckPurchase();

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
            var authResponse = new AuthResponse()
            {
                UserId = "inapp-purchase-user-id",
                LoginType = "InAppPurchse",
                Name = "InApp Purchase Name",
                Status = (int)MemberStatus.Active
            };

            PushTypeEvent(authResponse.LoginType);
            OnSuccess(authResponse);
        }

        private async void OnSuccess(AuthResponse result)
        {
            PushEvent(true);

            if (result != null && result.Success)
            {
                _eventAggregator.GetEvent<Events.SetCarouselPositionByIndexEvent>().Publish(0);

                if (result.Status == (int)MemberStatus.ActionRequired)
                {
                    var service = new AcsLoginService();
                    var authenticated = service.EnsureAuthentication(_eventAggregator, _navigationService, result.FirstName, result.LastName, result.Email);
                }

                if (string.IsNullOrEmpty(result.Name))
                {
                    result.Name = Constants.CommonStrings.FIRST_LAST_NAME_STRING;
                }

                Settings.IsUserLoggedIn = true;

                await _dialogService.DisplayAlertAsync(Constants.CommonStrings.SUCCESS_STRING, "You have successfully logged in to this application with your " + result.Name.ToUpper() + " account.", "OK");

                RefreshContent();
                _eventAggregator.GetEvent<Events.UserLoginSuccessEvent>().Publish(true);

                if (result.Status == (int)MemberStatus.NewUser)
                {
                    SaveNewUserData(result);
                }
                else
                {
                    await _navigationService.GoBackAsync();
                }
            }
            else
            {
                OnError(result.ErrorMessage);
            }
        }

        private void OnError(string error)
        {
            PushEvent(false);

            var parameters = new NavigationParameters
            {
                { "key_message", "We could not reach the server to check your account. Please check your connection or try again later." },
                { "key_title", "" }
            };
            _navigationService.NavigateAsync("GenericInfoPage", parameters);
        }

        private async void SaveNewUserData(AuthResponse result)
        {
            var saveSuccess = await _contentRepository.SaveNewUserData(result.Email, result.FirstName, result.LastName, result.UserId);

            if (saveSuccess)
            {
                PushEvent(true);
                PushUserProperty(result.UserId, result.LoginType);

                Settings.CurrentUserEmail = result.Email;

                await _navigationService.GoBackAsync();

                var successMessage = "You have successfully logged in with";
                var serviceName = result.Name != null
                    ? " your " + result.Name.ToUpper() + " account."
                    : "";

                await _dialogService.DisplayAlertAsync("Success", successMessage + serviceName, "OK");
            }
            else
            {
                OnError("");
            }
        }

        private string BuildSupportEmailFooter()
        {
            var supportEmailFooterTemplate = "<br />----------------------<br />(Please leave the following information in order to help us assist you)<br />Application: {0} Update ver: {1}<br />Device: {2}";
            var deviceInfoService = Xamarin.Forms.DependencyService.Get<IDeviceInfoService>();
            var appVersionProvider = Xamarin.Forms.DependencyService.Get<Models.Interfaces.IAppVersionProvider>();
            var deviceName = deviceInfoService.GetDeviceName();

            return string.Format(supportEmailFooterTemplate, (string)Application.Current.Resources["appName"], appVersionProvider.AppVersion, deviceName);
        }

        private void PushEvent(bool isSuccessful)
        {
            var analyticsModel = new AnalyticsEvent();
            analyticsModel.Key = "login";
            analyticsModel.Value = isSuccessful ? "successful_login" : "unsuccessful_login";
            analyticsModel.UserInfoKey = "user_authentication_id";
            analyticsModel.UserInfoValue = _contentRepository.GetCurrentUserId();

            _analytics.PushLoginEvent(analyticsModel);
        }

        private void PushUserProperty(string userId, string userType)
        {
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
            analyticsModel.Value = loginType;
            analyticsModel.UserInfoKey = "user_authentication_id";
            analyticsModel.UserInfoValue = _contentRepository.GetCurrentUserId();

            _analytics.PushLoginEvent(analyticsModel);
        }
        #endregion
    }
}
