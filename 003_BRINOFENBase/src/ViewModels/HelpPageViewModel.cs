/*
 * Runs the help page. Navigation passes a helpPageType, which picks the stored settings key for a
 * JSON list of help items and sets the page title. That JSON is deserialized into HelpItems for
 * the view. The constructor binds each button command to an async action, reads the
 * SupportInAppPurchases flag from application resources and pushes an opened-page analytics event.
 * BuildSupportEmailFooter puts the app name, version and device name into an email footer.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Models.Analytic;
using BRINOFEN.Base.Models.Interfaces;
using BRINOFEN.Base.Models.Util;
using BRINOFEN.Base.Services.Interfaces;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Models.Structure;
using Newtonsoft.Json;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Common;

namespace BRINOFEN.Base.ViewModels
{
    public partial class HelpPageViewModel : BaseViewModel
    {
        public const string PAGE_NAME = "HelpPage";
        /// <summary>
        /// Holds the settings key that OnNavigatingTo picks. InitHelpItems reads whatever it holds,
        /// so this has to be set before InitHelpItems runs.
        /// </summary>
        private string HELP_DB_KEY = "";

        public DelegateCommand ClosePage { get; set; }
        public DelegateCommand OnPurchaseClicked { get; set; }
        public DelegateCommand OnSupportClicked { get; set; }
        public DelegateCommand OnRateApp { get; set; }
        public DelegateCommand OnOpenPlayer { get; set; }
        public DelegateCommand OpenMediaPlayerHome { get; set; }
        public DelegateCommand OnShowOnboardingClicked { get; set; }

        private Prism.Services.IPageDialogService _dialogService;
        private List<HelpItem> _helpItems;
        /// <summary>
        /// SetProperty raises change notification only when a new list is assigned. Adding to or
        /// removing from the List itself does not update the view.
        /// </summary>
        public List<HelpItem> HelpItems
        {
            set { SetProperty(ref _helpItems, value); }
            get { return _helpItems; }
        }

        private Repository _contentRepository;
        private readonly InAppPurchaseService _inAppPurchaseService;
        private readonly IAnalytics analytics;
        private readonly IErrorLog _errorLog;

        public bool HasInAppPurchases { get; set; }

        public HelpPageViewModel(INavigationService navigationService,
        Prism.Services.IPageDialogService dialogService,
        Repository contentRepository,
        IAnalytics analytics,
        InAppPurchaseService inAppPurchaseService,
        IErrorLog errorLog) : base(navigationService)
        {
            _dialogService = dialogService;
            _contentRepository = contentRepository;
            this.analytics = analytics;
            _inAppPurchaseService = inAppPurchaseService;
            _dialogService = dialogService;
            _errorLog = errorLog;

            // DelegateCommand takes an Action, so each async method is wrapped in an async lambda.
            // The command returns at the first await and nothing observes the task.
            OnPurchaseClicked = new DelegateCommand(async () => await PerformInAppPurchase());
            OnSupportClicked = new DelegateCommand(async () => await SendSupportEmail());
            OnShowOnboardingClicked = new DelegateCommand(async () => await LaunchIntroScreensPage());
            OnRateApp = new DelegateCommand(async () => await ShareApp());
            OnOpenPlayer = new DelegateCommand(async () => await LaunchMediaPlayerHomePage());
            OpenMediaPlayerHome = new DelegateCommand(async () => await LaunchMediaPlayerHomePage());
            ClosePage = new DelegateCommand(DoClosePage);

            // The unboxing cast requires the SupportInAppPurchases resource to exist and to hold a
            // bool.
            HasInAppPurchases = (bool)Application.Current.Resources["SupportInAppPurchases"];
            // Must come after the field assignments above, because PushEvent reads the current
            // user id through _contentRepository.
            PushEvent();
        }

        public override void OnNavigatingTo(INavigationParameters parameters)
        {
            // A navigation without helpPageType leaves HelpItems and Title as they were.
            if (parameters != null && parameters.ContainsKey("helpPageType"))
            {
                // For example, "cpdInfoPage" selects key CPDInfoJson and title "CPD toolkit
                // guide". Any other value keeps the previous key and still reloads from it.
                if ((string)parameters["helpPageType"] == "helpPage")
                {
                    HELP_DB_KEY = "HelpPageJson";
                    this.Title = "App help";

                }
                else if ((string)parameters["helpPageType"] == "cpdInfoPage")                
                {
                    HELP_DB_KEY = "CPDInfoJson";
                    this.Title = "CPD toolkit guide";
                }
                InitHelpItems();
            }
        }

        private void InitHelpItems()
        {
            Settings helpItemsJsonSetting = _contentRepository.GetSettingsForKey(HELP_DB_KEY);
            // A missing setting leaves the current HelpItems untouched rather than clearing them.
            if (helpItemsJsonSetting == null)
            {
                return;
            }

            // Malformed JSON makes JsonConvert throw, and the exception leaves OnNavigatingTo. A
            // stored JSON null yields a null HelpItems.
            this.HelpItems = JsonConvert.DeserializeObject<List<HelpItem>>(helpItemsJsonSetting.Value);
        }

        private string BuildSupportEmailFooter()
        {
            // The leading blank lines leave room for the user's message above the divider.
            // Placeholders 0, 1 and 2 take the app name, the version and the device name.
            string footerTemplate = "\n\n\n\n\n----------------------\n" +
                  "(Please leave the following information in order to help us assist you)\n" +
                  "Application: {0} Update ver: {1}\n" +
                  "Device: {2}";



            IDeviceInfoService deviceInfoService = DependencyService.Get<IDeviceInfoService>();
            IAppVersionProvider appVersionProvider = DependencyService.Get<IAppVersionProvider>();

            string deviceName = deviceInfoService.GetDeviceName();

            // For example, app name "Demo", version "2.0" and device "Phone" give "Application:
            // Demo Update ver: 2.0" and "Device: Phone".
            return string.Format(footerTemplate, (string)Application.Current.Resources["appName"],
                appVersionProvider.AppVersion,
                deviceName);
        }

        private void DoClosePage()
        {
            _navigationService.GoBackAsync();
        }

        private void PushEvent()
        {
            var userAction = new AnalyticsEvent
            {
                Key = "opened_page",
                Value = "opened_page_help",
                UserInfoKey = "user_authentication_id",
                UserInfoValue = _contentRepository.GetCurrentUserId()
            };

            analytics.PushNavigationEvent(userAction);
        }
    }
}
