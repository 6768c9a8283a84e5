using BRINOFEN.Base.Events;
using BRINOFEN.Base.Models.Analytic;
using BRINOFEN.Base.Models.Interfaces;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Threading.Tasks;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Xamarin.Forms;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Models.Structure.JSONConfig;
using BRINOFEN.Base.Models.Auth;

namespace BRINOFEN.Base.ViewModels
{
    public class SettingsPageViewModel : BaseViewModel
    {
        public const string PAGE_NAME = "SettingsPage";

        private string _appVersion;

        private bool _isSmallSelected;
        private bool _isMediumSelected;
        private bool _isLargeSelected;
        private bool _canManageDownloads;
        private bool _isExtraLargeSelected;
        private bool _appContentIsUpdated;
        private string _contentUpdateMessage;
        private bool _isUserLoggedIn = true;
        private bool _isLoading;
        private bool _supportInAppPurchases;
        private int _dbVersion;
        private int _articlesCount;
        private string _errorMessage;

        private readonly IEventAggregator _eventAggregator;
        private readonly Repository _contentRepository;
        private readonly IAnalytics _analytics;
        private readonly IAppVersionProvider appVersionProvider;
        private readonly INetworkService networkService;
        private readonly InAppPurchaseService _inAppPurchaseService;
        private readonly IErrorLog _errorLog;
        private readonly IPageDialogService _dialogService;

        public bool IsLoading
        {
            set { SetProperty(ref _isLoading, value); }
            get { return _isLoading; }
        }
        public bool IsUserLoggedIn
        {
            set { SetProperty(ref _isUserLoggedIn, value); }
            get { return _isUserLoggedIn; }
        }
        public bool SupportInAppPurchases
        {
            set { SetProperty(ref _supportInAppPurchases, value); }
            get { return _supportInAppPurchases; }
        }
        public int DBVersion
        {
            set { SetProperty(ref _dbVersion, value); }
            get { return _dbVersion; }
        }
        public int ArticlesCount
        {
            set { SetProperty(ref _articlesCount, value); }
            get { return _articlesCount; }
        }
        public string ErrorMessage
        {
            set { SetProperty(ref _errorMessage, value); }
            get { return _errorMessage; }
        }


        public string AppVersion
        {
            set { SetProperty(ref _appVersion, value); }
            get { return _appVersion; }
        }

        public DelegateCommand CheckForUpdate { get; set; }
        public DelegateCommand ClosePage { get; set; }
        public DelegateCommand ManageDownloadsClicked { get; set; }
        public DelegateCommand Logout { get; set; }
        public DelegateCommand Login { get; set; }
        public DelegateCommand RestoreSubscription { get; set; }
        public DelegateCommand ResetApp { get; set; }
        public DelegateCommand<string> ChangeTextSize { get; set; }

        public bool IsSmallSelected
        {
            set { SetProperty(ref _isSmallSelected, value); }
            get { return _isSmallSelected; }
        }

        public bool IsMediumSelected
        {
            set { SetProperty(ref _isMediumSelected, value); }
            get { return _isMediumSelected; }
        }

        public bool IsLargeSelected
        {
            set { SetProperty(ref _isLargeSelected, value); }
            get { return _isLargeSelected; }
        }

        public bool CanManageDownloads
        {
            set { SetProperty(ref _canManageDownloads, value); }
            get { return _canManageDownloads; }
        }

        public bool IsExtraLargeSelected
        {
            set { SetProperty(ref _isExtraLargeSelected, value); }
            get { return _isExtraLargeSelected; }
        }

        public bool AppContentIsUpdated
        {
            set { SetProperty(ref _appContentIsUpdated, value); }
            get { return _appContentIsUpdated; }
        }

        public string ContentUpdateMessage
        {
            set { SetProperty(ref _contentUpdateMessage, value); }
            get { return _contentUpdateMessage; }
        }

        public SettingsPageViewModel(INavigationService navigationService,
            IEventAggregator eventAggregator, Repository contentRepository,
            IAnalytics analytics, IAppVersionProvider appVersionProvider,
            INetworkService networkService,
             InAppPurchaseService inAppPurchaseService,
             IErrorLog errorLog,
             IPageDialogService dialogService
        ) : base(navigationService)
        {
            _eventAggregator = eventAggregator;
            _inAppPurchaseService = inAppPurchaseService;
            _errorLog = errorLog;

            _contentRepository = contentRepository;
            _analytics = analytics;
            this.appVersionProvider = appVersionProvider;
            this.networkService = networkService;
            _dialogService = dialogService;

            ChangeTextSize = new DelegateCommand<string>(DoChangeTextSize);
            CheckForUpdate = new DelegateCommand(DoCheckForUpdate);
            ManageDownloadsClicked = new DelegateCommand(OpenManageDownloads);
            ClosePage = new DelegateCommand(DoClosePage);
            Logout = new DelegateCommand(DoLogout);
            Login = new DelegateCommand(DoLogin);
            RestoreSubscription = new DelegateCommand(DoRestoreSubscription);
            ResetApp = new DelegateCommand(DoResetApp);

            SetSelectedTextSizeUI((string)Application.Current.Properties["TextSize"]);
            CanManageDownloads = (bool)Application.Current.Resources["CanManageDownloads"];
            SupportInAppPurchases = (bool)Application.Current.Resources["SupportInAppPurchases"];

            AppUser thisUser = _contentRepository.GetCurrentUser();
            if (thisUser == null || thisUser.IsAuthorized == false)
            {
                IsUserLoggedIn = false;
            }

            Title = "Settings";
            PushEvent();

            GetAppInfo();
        }

        private async void OpenManageDownloads()
        {
            try
            {
                await _navigationService.NavigateAsync(new Uri("ManageDownloadsPage", UriKind.Relative));
            }
            catch (Exception e)
            {
                var ex = new Exception("MasterDetailRootViewModel " + e.Message);
                _errorLog.SendError(ex, 120086);
            }
        }

        private void GetAppInfo()
        {
            string version = appVersionProvider.AppVersion;
            AppVersion = version;
        }


        private void SetSelectedTextSizeUI(string size)
        {
            IsSmallSelected = string.Equals(size, "font-regular") ? true : false;
            IsMediumSelected = string.Equals(size, "font-medium") ? true : false;
            IsLargeSelected = string.Equals(size, "font-large") ? true : false;
            IsExtraLargeSelected = string.Equals(size, "font-extra-large") ? true : false;
        }

        private void DoChangeTextSize(string size)
        {
            SetSelectedTextSizeUI(size);

            //update property
            Application.Current.Properties["TextSize"] = size;

            //update database
            _contentRepository.SetTextSizePreset(size);


            //publish event to reload webview page content
            //need to monitor plugin updates to make sure we don't
            //lose our javascript bindings again. 
            _eventAggregator.GetEvent<ReloadCarouselContentEvent>().Publish(false);
        }

        private async void DoCheckForUpdate()
        {
            IsLoading = true;
            await _contentRepository.CheckForAppdateAsync();
            while (_contentRepository.GetDatabaseStatus() == MXDataStatus.Checking)
            {
                await Task.Delay(50);
            }

            switch (_contentRepository.GetDatabaseStatus())
            {
                case MXDataStatus.Completed:
                    AppContentIsUpdated = true;
                    DBVersion = _contentRepository.GetDatabaseVersion();
                    ArticlesCount = _contentRepository.GetAllArticlesCount();
                    ContentUpdateMessage = "";
                    break;
                case MXDataStatus.Error:
                    AppContentIsUpdated = false;
                    ContentUpdateMessage = _contentRepository.GetDatabaseStatusMessage();
                    break;
                case MXDataStatus.NotFound:
                    AppContentIsUpdated = false;
                    ContentUpdateMessage = _contentRepository.GetDatabaseStatusMessage();
                    break;

                default:
                    break;
            }

            IsLoading = false;

        }

        private async void DoLogout()
        {
            string header = "Logout";
            string title = "Are you sure you wish to logout?";
            string yesWord = "Logout";
            string noWord = "Cancel";
            var result = await ConfirmEvent(header, title, yesWord, noWord);

            if (result)
            {
                IsUserLoggedIn = false;
                await _contentRepository.LogoutCurrentUserAsync();

                _eventAggregator.GetEvent<LogoutCompletedEvent>().Publish(true);
                await _navigationService.GoBackAsync();

                //Canceling the events subscribed in carousel
                if (GlobalT.IS_ANDROID_PLATFORM == true)
                {
                    GlobalT.HAS_SUBSCRIBED_CAROUSEL_EVENT = false;
                }

            }
        }

        private async void DoLogin()
        {
            await _navigationService.NavigateAsync(nameof(SignInPage));
        }

        private async void DoRestoreSubscription()
        {

            var userId = _contentRepository.GetCurrentUserId();
            var username = _contentRepository.GetCurrentUsername();
            if (string.IsNullOrEmpty(userId))
            {
                await _dialogService.DisplayAlertAsync("Please sign into your account to use this feature.", "", "Ok");
                return;
            }

            var hasValidStore = GlobalT.IsStoreAvailable;
            if (hasValidStore)
            {
                GlobalT.IS_PURCHASE_PROCESS = true;

                IsLoading = true;
                var host = NetworkParams.MXSERVICE_URL + "v2/app/users/me/payments";

                RestoreStoreInfoRequest r = new RestoreStoreInfoRequest
                {
                    UserId = userId,
                    UserName = username,
                    Store = DependencyService.Get<IBaseStoreService>().GetName(),
                };
                var result = await networkService.SendRequestAsync(r, host, NetworkParams.REST_METHOD_POST);
                try
                {
                    if (result != null)
                    {
                        RestoreStoreInfoResponse storeInfo = result as RestoreStoreInfoResponse;


                        if (storeInfo.Status == 200 && !string.IsNullOrEmpty(storeInfo.Receipt) &&
                            !string.IsNullOrEmpty(storeInfo.Signature) && !string.IsNullOrEmpty(storeInfo.TransactionId))
                        {
                            try
                            {
                                var restoredPurchases =
                                    await _inAppPurchaseService.VerifyReceipt(storeInfo.Receipt, storeInfo.Signature);

                                if (string.Equals(restoredPurchases.Store, "GooglePlay") ||
                                                    string.Equals(restoredPurchases.Store, "GooglePlayAmazon"))
                                {
                                    restoredPurchases.Id = storeInfo.TransactionId;
                                    restoredPurchases.PurchaseToken = storeInfo.PurchaseToken;
                                }
                                _contentRepository.UpdateUserInAppPurchase(restoredPurchases);
                                _eventAggregator.GetEvent<RestoreSubscriptionCompletedEvent>().Publish(true);
                                IsLoading = false;

                                await _dialogService.DisplayAlertAsync(
                                                   "Subscription Restored",
                                                   "Thank you for being a valued customer",
                                                   "Ok");
                            }
                            catch (Exception restoreException)
                            {
                                var ex = new Exception("SettingsPageViewModel " + restoreException.Message);
                                _errorLog.SendError(ex, 1200814);
                                await _dialogService.DisplayAlertAsync(
                                              "Subscription Restore Failed",
                                              restoreException.Message,
                                              "Ok");

                                IsLoading = false;
                            }
                        }
                        else
                        {
                            await _dialogService.DisplayAlertAsync(
                                              "Subscription Restore Failed",
                                              "Unable to validate azure information. Please contact support. \nError:TransCode",
                                              "Ok");
                            IsLoading = false;
                        }

                    }

                    GlobalT.IS_PURCHASE_PROCESS = false;
                }
                catch (Exception e)
                {
                    var ex = new Exception("SettingsPageViewModel " + e.Message);
                    _errorLog.SendError(ex, 1200815);
                    IsLoading = false;
                }

            }

        }

        private void DoResetApp()
        {
            var user = _contentRepository.GetCurrentUser();
            if (user != null)
            {
                RestoreUserPurchaseAndLogin();
                return;
            }

            //Clear account
            _contentRepository.ClearUserTable();
        }

        private void RestoreUserPurchaseAndLogin()
        {
            var appuser = new AuthResponse
            {
                UserId = "inapp-purchase-user-id",
                LoginType = "InAppPurchse",
                Name = "InApp Purchase Name",
                Status = 1
            };
            PushTypeEvent(appuser.LoginType);
            OnSuccess(appuser);
        }

        private async void OnSuccess(AuthResponse result)
        {
            SaveNewUserData(result);
        }

        private async void SaveNewUserData(AuthResponse result)
        {
            if (result != null)
            {
                //migrating the notes for change of user session
                if (result.UserId != _contentRepository.GetCurrentUser().UserId)
                {
                    await _contentRepository.MigrateNotesAndPreferences(_contentRepository.GetCurrentUser().UserId, result.UserId);
                    bool isSetUpdated = await _contentRepository.UpdateUsersCarouselNoteStatus(result.UserId);
                }

                _contentRepository.InitializeCurrentUser(result);
                var host = NetworkParams.MXSERVICE_URL + "v2/app/users/basic";
                var request = new AuthBasicRequest();
                request.UserId = result.UserId;
                request.PreferedName = result.PreferedName;
                request.Device = DependencyService.Get<IBaseStoreService>().GetName();
                request.CheckoutToken = result.CheckoutToken;
                request.CheckoutUrl = result.CheckoutUrl;
                request.FirstName = result.FirstName;
                request.Surname = result.Surname;
                request.PaymentMethod = result.PaymentMethod;
                request.ProductType = result.ProductType;
                request.LoginType = result.LoginType;

                var authBasicResult = await networkService.SendRequestAsync(request, host, NetworkParams.REST_METHOD_POST);
                AuthBasicResponse authBasicResponse = (AuthBasicResponse)authBasicResult;
                if (authBasicResponse != null)
                {
                    AppUser appUser = new AppUser
                    {
                        UserId = result.UserId,
                        Name = result.Name,
                        Status = 1,
                        TermsAgreed = 0,
                        FacebookToken = authBasicResponse.FacebookToken,
                        GlobalToken = authBasicResponse.GlobalToken,
                        LoginType = result.LoginType
                    };
                    var updateAuthTokenResult = _contentRepository.SaveUserToken(appUser);

                    if ("InAppPurchse".Equals(result.LoginType))
                    {
                        GlobalT.IS_PURCHASE_PROCESS = true;
                        _contentRepository.UpdateUserInAppPurchase(new InAppPurchase
                        {
                            IsInAppPurchase = 1,
                            PurchaseToken = Helpers.Settings.InAppPurchaseToken,
                            Store = DependencyService.Get<IBaseStoreService>().GetName(),
                            Payload = TokenSettings.GooglePlayReceipt
                        });
                        //AUTH DOESN'T ALLOW FREE CLIP TO BE DECODED
                        var tempReadOnlyToken = "";
                        int checkoutExpiryPeriod = _contentRepository.GetCheckoutExpiryPeriod();
                        if (result.CheckoutToken != null && !String.IsNullOrEmpty(result.CheckoutToken.ToString()) && !result.CheckoutToken.Equals("null") && !result.CheckoutToken.Equals("[]"))
                            tempReadOnlyToken = await _contentRepository.RefreshTemporaryReadOnlyToken(result.CheckoutToken, checkoutExpiryPeriod);
                        else if (result.ReadOnlyToken != null && !String.IsNullOrEmpty(result.ReadOnlyToken.ToString()) && !result.ReadOnlyToken.Equals("null") && !result.ReadOnlyToken.Equals("[]"))
                        {
                            tempReadOnlyToken = Helpers.CSUtilities.MatticDecode(result.ReadOnlyToken, out var root, true);
                            //Set checkout expiry period
                            await _contentRepository.SetCheckoutExpiryPeriod(root);
                        }

                        if (string.IsNullOrEmpty(tempReadOnlyToken))
                        {
                            tempReadOnlyToken = result.UpdatedTemporaryReadOnlyToken;
                        }

                        if (result.PaymentMethod.Equals(PaymentMethods.PAYMENT_METHOD_CHECKOUT)) tempReadOnlyToken = string.Empty;

                        var subscriptionResult = await _contentRepository.UpgradeSubscription(tempReadOnlyToken);
                        result.SubscriptionLevel = _contentRepository.GetSubscriptionName(subscriptionResult.GroupId);

                        await _contentRepository.SetDisplayReadonlyToken(result.ReadOnlyToken);

                        _eventAggregator.GetEvent<LoginCompleteEvent>().Publish(true);
                        if (GlobalT.IS_ANDROID_PLATFORM == true)
                        {
                            GlobalT.HAS_SUBSCRIBED_CAROUSEL_EVENT = false;
                        }
                        await _navigationService.GoBackAsync();
                        IsLoading = false;
                        return;
                    }
                }
            }

            IsLoading = false;
            await _dialogService.DisplayAlertAsync(
                              "Login Failed",
                              "Unable to reach login system. \nPlease try again later. \nError:SERVERR",
                              "Ok");
        }

        private void PushTypeEvent(string loginType)
        {
            var userAction = new AnalyticsEvent
            {
                Key = "login",
                Value = loginType,
                UserInfoKey = "user_authentication_id",
                UserInfoValue = _contentRepository.GetCurrentUserId()
            };

            _analytics.PushLoginEvent(userAction);
        }

        private async void DoClosePage()
        {
            if (GlobalT.ISRESETTING)
            {
                var header = "Are you sure you wish to reset?";
                var title = "This will delete your data on this device.";
                var yesWord = "Reset";
                var noWord = "Cancel";
                var result = await ConfirmEvent(header, title, yesWord, noWord);

                if (result)
                {

                    _eventAggregator.GetEvent<ResetAppEvent>().Publish(true);
                    await _navigationService.GoBackAsync();
                    GlobalT.ISRESETTING = false;
                    return;
                }
                else
                {
                    return;
                }
            }

            await _navigationService.GoBackAsync();

        }

        private void PushEvent()
        {
            var userAction = new AnalyticsEvent
            {
                Key = "opened_page",
                Value = "opened_page_settings",
                UserInfoKey = "user_authentication_id",
                UserInfoValue = _contentRepository.GetCurrentUserId()
            };

            _analytics.PushNavigationEvent(userAction);
        }

        private async Task<bool> ConfirmEvent(string header, string title, string yesWord, string noWord)
        {
            if (_dialogService != null)
            {
                return await _dialogService.DisplayAlertAsync(header, title, yesWord, noWord);
            }
   
            throw new Exception("SettingsPageViewModel ConfirmEvent fail. DialogService is null");
        }

    }
}
