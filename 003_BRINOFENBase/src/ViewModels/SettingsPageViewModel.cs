/*
 * Runs the settings page. The constructor wires each command to its action and restores the
 * selected text size from Application.Current.Properties. It also reads the download and in-app
 * purchase flags from application resources, marks the user as logged out when the repository has
 * no authorized user, pushes an opened-page analytics event and shows the app version. Choosing a
 * text size updates the four selection flags, the stored property and the repository preset, then
 * publishes ReloadCarouselContentEvent. RestoreUserPurchaseAndLogin builds a fixed AuthResponse,
 * logs a login event and hands the response to OnSuccess, which saves it through SaveNewUserData.
 */
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Models.Analytic;
using BRINOFEN.Base.Models.Interfaces;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Services.Interfaces;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Threading.Tasks;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Xamarin.Forms;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Models.Auth;

namespace BRINOFEN.Base.ViewModels
{
    public partial class SettingsPageViewModel : BaseViewModel
    {
        public const string PAGE_NAME = "SettingsPage";

        private string _appVersion;

        /// <summary>
        /// SetSelectedTextSizeUI writes all four size flags together and leaves at most one of them
        /// true.
        /// </summary>
        private bool _isSmallSelected;
        private bool _isMediumSelected;
        private bool _isLargeSelected;
        private bool _canManageDownloads;
        private bool _isExtraLargeSelected;
        private bool _appContentIsUpdated;
        private string _contentUpdateMessage;
        /// <summary>
        /// Starts true. The constructor only clears it when the repository has no current user or
        /// that user isn't authorized.
        /// </summary>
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
        /// <summary>
        /// Takes a preset name such as "font-medium" as its parameter.
        /// </summary>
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
            // DelegateCommand takes an Action, so each async method runs inside an async lambda.
            // The command does not observe that lambda's task.
            CheckForUpdate = new DelegateCommand(async () => await UpdateContent());
            ManageDownloadsClicked = new DelegateCommand(async () => await ManageAppStorage());
            ClosePage = new DelegateCommand(async () => await GoBack());
            Logout = new DelegateCommand(async () => await DoLogout());
            Login = new DelegateCommand(async () => await GoToLogin());
            RestoreSubscription = new DelegateCommand(async () => await ResubscribeToService());
            ResetApp = new DelegateCommand(async () => await ClearContentInformation());

            // On a first run nothing has set the TextSize property yet: no size shows as selected.
            SetSelectedTextSizeUI(Application.Current.Properties.ContainsKey("TextSize") ? (string)Application.Current.Properties["TextSize"] : null);
            // Both unboxing casts require these resources to exist and to hold bool values.
            CanManageDownloads = (bool)Application.Current.Resources["CanManageDownloads"];
            SupportInAppPurchases = (bool)Application.Current.Resources["SupportInAppPurchases"];

            // A null user and a user with IsAuthorized false both count as logged out. Otherwise
            // IsUserLoggedIn keeps its initial true.
            AppUser thisUser = _contentRepository.GetCurrentUser();
            if (thisUser == null || thisUser.IsAuthorized == false)
            {
                IsUserLoggedIn = false;
            }

            Title = "Settings";
            // Comes after the field assignments because PushEvent reads the current user id
            // through _contentRepository.
            PushEvent();

            GetAppInfo();
        }

        private void GetAppInfo()
        {
            AppVersion = appVersionProvider.AppVersion;
        }


        /// <summary>
        /// string.Equals accepts null, so a null or unknown size sets all four flags false.
        /// "font-large" sets only IsLargeSelected true.
        /// </summary>
        private void SetSelectedTextSizeUI(string size)
        {
            IsSmallSelected = string.Equals(size, "font-regular") ? true : false;
            IsMediumSelected = string.Equals(size, "font-medium") ? true : false;
            IsLargeSelected = string.Equals(size, "font-large") ? true : false;
            IsExtraLargeSelected = string.Equals(size, "font-extra-large") ? true : false;
        }

        /// <summary>
        /// The UI flags change first, then the in-memory property, then the repository preset. Only
        /// then is the reload event published with false, so its handlers can read the new size
        /// from either store.
        /// </summary>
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

        /// <summary>
        /// Signs in a fixed in-app purchase identity. The UserId, LoginType and Name are constants
        /// and Status is 1.
        /// </summary>
        private void RestoreUserPurchaseAndLogin()
        {
            // The LoginType string set here is also the value that PushTypeEvent sends as the
            // login event value.
            var appuser = new AuthResponse
            {
                UserId = "inapp-purchase-user-id",
                LoginType = "InAppPurchse",
                Name = "InApp Purchase Name",
                Status = 1
            };
            // Runs before OnSuccess, so the login event's UserInfoValue is the user id the
            // repository returns before the new data is saved.
            PushTypeEvent(appuser.LoginType);
            OnSuccess(appuser);
        }

        /// <summary>
        /// Contains no await, so SaveNewUserData runs synchronously before OnSuccess returns.
        /// </summary>
        private async void OnSuccess(AuthResponse result)
        {
            SaveNewUserData(result);
        }

        /// <summary>
        /// Records the login type as the event value, tagged with whatever user id the repository
        /// currently returns.
        /// </summary>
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

        /// <summary>
        /// Called from the constructor, so each creation of this view model records one
        /// settings-page opening.
        /// </summary>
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

    }
}
