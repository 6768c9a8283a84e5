/*
 * Sets up the Prism application: it registers pages and services in the container, resets a
 * download counter and opens the loading page on init, and on start and resume runs checks that
 * refresh the user's authorization, update content and decide whether to publish the rate-app
 * event. Only start also launches a 20-second repeating timer that syncs user data while the
 * network is up. Dependencies are resolved from the container on each call, except the user data
 * manager, which is built once on first use and cached. The rating decision reads int thresholds
 * from application resources and keeps its state in repository settings keys and
 * Application.Current.Properties.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Prism;
using Prism.Ioc;
using JALBEREX.Views;
using BRINOFEN.Base;
using Prism.Unity;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.Infrastructure;
using Prism.Events;
using BRINOFEN.Base.Events;
using Xamarin.Forms;
using BRINOFEN.Base.Services.UserData;
namespace JALBEREX
{
    public partial class App : PrismApplication
    {
        /// <summary>
        /// Stays null until UserDataManager is first read, which needs the container to be ready.
        /// </summary>
        BaseUserDataManager _userDataManager;

        /// <summary>
        /// Passes a null platform initializer to the base constructor.
        /// </summary>
        public App() : this(null) { }
        public App(IPlatformInitializer initializer) : base(initializer) { }

        /// <summary>
        /// On first access builds one BaseUserDataManager from the container's event aggregator,
        /// repository and error log, then returns that same instance on later reads, so every sync
        /// tick reuses the dependencies resolved the first time.
        /// </summary>
        public BaseUserDataManager UserDataManager
        {
            get
            {
                if (_userDataManager == null)
                {
                    var ea = Container.Resolve<IEventAggregator>();
                    var repo = Container.Resolve<Repository>();
                    var errorLog = Container.Resolve<IErrorLog>();

                    _userDataManager = new BaseUserDataManager(repo, ea, errorLog);
                }

                return _userDataManager;
            }
        }

        protected async override void OnInitialized()
        {
            try
            {
                InitializeComponent();
                // The issue widgets count their automatic download attempts here (three a start).
                Application.Current.Properties["DownloadAttemptsCount"] = 0;
                // Awaited inside the try, so a failed navigation is caught here rather than
                // escaping this async void method.
                await NavigationService.NavigateAsync("InitialDataLoadingPage");
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Only start launches the sync timer, so resuming does not add a second timer.
        /// </summary>
        protected override void OnStart()
        {            
            base.OnStart();
            DoAppSpecificOperations(true);
            StartupUserContentSyncService();
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Reruns user status, content and rating checks each time the app returns to the
            // foreground.
            DoAppSpecificOperations(false);
        }

        /// <summary>
        /// Returning true from the callback keeps the timer running, so it repeats every 20 seconds
        /// for the app's lifetime, both on offline ticks and after a sync attempt or failure.
        /// </summary>
        async void StartupUserContentSyncService()
        {
            Device.StartTimer(new TimeSpan(0, 0, 20), () =>
            {
                // An offline tick skips the sync but still returns true, so sync resumes on a
                // later tick once the network is back.
                if (!NetworkService.CheckNetworkStatus())
                {
                    return true;
                }

                try
                {
                    // The first online tick creates the cached user data manager through the lazy
                    // property.
                    UserDataManager.CheckAndSyncUserData();
                }
                catch (Exception ex)
                {
                }
                
                return true;
            });
        }

        /// <summary>
        /// Resolves fresh dependencies and runs three steps in order: user status, content update,
        /// rating tracking. CheckUserStatus and TrackAppUsability are async void, so they are only
        /// started here and may finish after this method returns; this try sees only exceptions
        /// thrown before their first await.
        /// </summary>
        private void DoAppSpecificOperations(bool isCalledFromStart)
        {
            var eventAggregator = Container.Resolve<IEventAggregator>();
            var contentRepo = Container.Resolve<Repository>();
            var analyticsService = Container.Resolve<IAnalytics>();
            var errorLog = Container.Resolve<IErrorLog>();

            var contentManager = new ContentManager(contentRepo, eventAggregator,
                                    analyticsService, errorLog);

            try
            {
                //Check if User has been locked out
                CheckUserStatus();

                //Check for any content updates
                UpdateContent(contentRepo, contentManager);

                TrackAppUsability(contentRepo, eventAggregator);
            }
            catch (Exception ex)
            {
            }
            finally
            {
                // Clearing these locals does not affect the async calls already started, which
                // hold the references passed to them as arguments.
                eventAggregator = null;
                contentRepo = null;
                analyticsService = null;
                contentManager = null;
            }
        }

        /// <summary>
        /// Publishes the rate app event if the user has opened the app often enough
        /// within the configured number of days and the rating delays have passed
        /// </summary>
        private async void TrackAppUsability(Repository contentRepo, IEventAggregator eventAggregator)
        {
            // The && short-circuits, so with no current user no rating logs are read. Openings are
            // logged only while rating is allowed, so during a success or decline delay no
            // openings accumulate.
            try
            {
                //Does user classify for an RateApp Popup ?
                var canOfferRating = contentRepo.GetCurrentUser() != null && await CanAskForRatingAsync(contentRepo);

                //If app may be offered to rate ...
                if (canOfferRating)
                {
                    // Track rate app usage
                    await contentRepo.SetSettingsKeyAndValue(MXConstants.USER_ACTION_OPEN_APP,DateTime.Now.ToString());

                    // Get all entries regarding rate app usage
                    var appRateLogDates = await contentRepo.GetAllSettingsForKeyAsync(MXConstants.USER_ACTION_OPEN_APP);

                    // Check, which entries are not older than X days
                    var logsToIncludeDate = DateTime.Now.AddDays(-(int)Application.Current.Resources["numberOfDaysInWhichApphouldBeOpened"]);

                    // Example: with 7 days and 3 openings configured, and logged openings today
                    // (just written above), 2 days ago and 10 days ago, the count is 2 and nothing
                    // happens; the next opening makes it 3 and triggers the event. A missing or
                    // non-int resource throws into the catch.
                    var numberOfRecentAppOpenings = 0;

                    foreach (var data in appRateLogDates)
                    {
                        // Parses with the current culture, matching how DateTime.Now.ToString()
                        // wrote the value; a value that fails to parse throws and ends the whole
                        // check.
                        var date = DateTime.Parse(data.Value);

                        // The cutoff is inclusive: an opening exactly at the cutoff still counts.
                        if (logsToIncludeDate <= date)
                        {
                            numberOfRecentAppOpenings++;
                        }
                    }

                    // Check if number of openings is reached which is needed to open the rate app popup
                    if (numberOfRecentAppOpenings >= (int)Application.Current.Resources["timesAppIsOpenNeededToTriggerRate"])
                    {
                        // Runs whenever the threshold is reached, before and regardless of the
                        // popup flag check.
                        contentRepo.ClearAppRateTrack();

                        // Ensure IsRateAppPopupDisplayed property will be available when managing RateApp popup later
                        if (!Application.Current.Properties.ContainsKey("IsRateAppPopupDisplayed"))
                        {
                            // Defaults the flag so the bool cast below cannot fail on a missing
                            // key.
                            Application.Current.Properties["IsRateAppPopupDisplayed"] = false;
                        }

                        // Open rate app popup if it is not currently displayed
                        if (!(bool)Application.Current.Properties["IsRateAppPopupDisplayed"])
                        {
                            // This method only reads the flag and never sets it to true.
                            eventAggregator.GetEvent<DisplayRateThisAppPageEvent>().Publish();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Both delays must be over; a key with no logged entries never blocks rating.
        /// </summary>
        private async Task<bool> CanAskForRatingAsync(Repository contentRepo)
        {
            var delayAfterSuccessfulAppRateInDays = (int)Application.Current.Resources["delayAfterSuccessfulAppRateInDays"];
            var delayAfterDeclinedAppRateInDays = (int)Application.Current.Resources["delayAfterDeclinedAppRateInDays"];

            var isAfterSuccessDelayOver = await CheckIfAppCanAskForRating(contentRepo, MXConstants.RATE_APP_SUCCESS, delayAfterSuccessfulAppRateInDays);
            var isAfterDeclineDelayOver = await CheckIfAppCanAskForRating(contentRepo, MXConstants.RATE_APP_DECLINED, delayAfterDeclinedAppRateInDays);

            return isAfterSuccessDelayOver && isAfterDeclineDelayOver;
        }

        /// <summary>
        /// Returns true when the key has no entries; otherwise sorts the stored strings in
        /// descending text order, parses the first, and compares days elapsed against
        /// DateTime.UtcNow with a strict greater-than. Example: delay 30 and an entry 31 days old
        /// gives about 31 &gt; 30, true; exactly 30.0 days gives false.
        /// </summary>
        private static async Task<bool> CheckIfAppCanAskForRating(Repository contentRepo, string key, int delayInDays)
        {
            var appRatedLogs = await contentRepo.GetAllSettingsForKeyAsync(key);

            if (appRatedLogs.Count == 0) {
                return true;
            }

            //Get latest entry
            var latestDate = DateTime.Parse(
                                appRatedLogs
                            .OrderByDescending(x => x.Value).
                                First().Value);

            var currentDate = DateTime.UtcNow;

            var days = currentDate.Subtract(latestDate).TotalDays;

            if (days > delayInDays) {
                return true;
            } else {
                return false;
            }
        }
        
        /// <summary>
        /// Skips the server check only when offline, a user exists and the last authorization is
        /// under a month old; offline with an older authorization still calls the service, and a
        /// failed request lands in the catch. With no user nothing after the offline check runs.
        /// </summary>
        private async void CheckUserStatus()
        {
            try
            {
                var repo = Container.Resolve<Repository>();
                var user = repo.GetCurrentUser();

                var errorLog = Container.Resolve<IErrorLog>();

                if (!NetworkService.CheckNetworkStatus() && user != null
                    && user.LastAuthDateTime.AddMonths(1) > DateTime.UtcNow)
                {
                    return; //CheckUserStatus will be called again with the next app load
                }

                var ea = Container.Resolve<IEventAggregator>();

                if (user != null)
                {
                    var authService = new AuthService(repo, ea, errorLog);
                    var response = await authService.CheckUserStatus(user.Id, user.UserToken);

                    // A null response leaves the user unchanged; only a response whose permissions
                    // contain "Invalid" clears IsAuthorized and saves the user.
                    if (response != null && response.Permissions.Contains("Invalid"))
                    {
                        user.IsAuthorized = false;
                        repo.SaveUserInfo(user);
                    }
                }
            }
            catch (Exception ex)
            {
                //Don't worry if the request timed out
            }        
        }

        /// <summary>
        /// A missing or blank root node id skips the update entirely.
        /// </summary>
        private async void UpdateContent(Repository contentRepo, ContentManager contentManager)
        {
            var currentRootNode = contentRepo.GetRootNodeId();

            if (!String.IsNullOrWhiteSpace(currentRootNode))
            {
                contentManager.UpdateContent(true);
            }
        }

        #region Navigation
        /// <summary>
        /// Pages are registered under their type names, and three are registered under a given name
        /// with an explicit view model; the services are registered so each Resolve creates a new
        /// instance, except BRINOFEN.Base.App.
        /// </summary>
        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            //Pages
            containerRegistry.RegisterForNavigation<NavigationPage>();
            // OnInitialized navigates to this page by its type name, so the name must stay
            // registered.
            containerRegistry.RegisterForNavigation<InitialDataLoadingPage>();
            containerRegistry.RegisterForNavigation<SearchPage>();
            containerRegistry.RegisterForNavigation<SearchResultDisplayPage>();
            containerRegistry.RegisterForNavigation<SettingsPage>();
            containerRegistry.RegisterForNavigation<HelpPage>();
            containerRegistry.RegisterForNavigation<RateAppPopupPage>();
            containerRegistry.RegisterForNavigation<MXMasterDetailPage>();
            containerRegistry.RegisterForNavigation<BaseNavigationPage>();
            containerRegistry.RegisterForNavigation<MasterCarousel>();
            // Registered under its own name with the default view model; the next registration
            // adds a second name for the same page.
            containerRegistry.RegisterForNavigation<LoginWithInAppPurchasePage>();
            // Widgets that send a reader to "LoginPage" get this app's sign-in page.
            containerRegistry.RegisterForNavigation<LoginWithInAppPurchasePage, BRINOFEN.Base.ViewModels.LoginWithInAppPurchasePageViewModel>("LoginPage");
            containerRegistry.RegisterForNavigation<GenericInfoPage>();
            containerRegistry.RegisterForNavigation<LoginErrorPage>();
            containerRegistry.RegisterForNavigation<NoConnectionPage>();
            containerRegistry.RegisterForNavigation<ManageLocalDownloads>();
            containerRegistry.RegisterForNavigation<GenericFormPage>();
            containerRegistry.RegisterForNavigation<SelectListPage>();
            containerRegistry.RegisterForNavigation<TextEditorPage>();
            containerRegistry.RegisterForNavigation<EmailEditorPage>();
            // This app's profile page (notes and bookmarks) is JALBEREX's own view model.
            containerRegistry.RegisterForNavigation<ProfilePage, BRINOFEN.Base.ViewModels.Auxiliary.Cpd.ProfilePages.JalberexProfilePageViewModel>("ProfilePage");
            containerRegistry.RegisterForNavigation<ViewReferencePopupPage>();
            containerRegistry.RegisterForNavigation<GalleryPage>();
            containerRegistry.RegisterForNavigation<ExternalWebContentPage>();
            containerRegistry.RegisterForNavigation<VideoPlayerPage>();
            containerRegistry.RegisterForNavigation<BaseMediaPlayerHomePage>();
            containerRegistry.RegisterForNavigation<BaseMediaPlayerPage>();
            containerRegistry.RegisterForNavigation<AudioPlayerPage>();
            // The CPD pages: options, MCQ test and result, the user's CPD profile, CPD year, profile details, export summary.
            containerRegistry.RegisterForNavigation<CpdOptionsPage>();
            containerRegistry.RegisterForNavigation<McqPage>();
            containerRegistry.RegisterForNavigation<McqResultPage>();
            // Registered under its own type name but with an explicitly chosen view model.
            containerRegistry.RegisterForNavigation<UserProfilePage, BRINOFEN.Base.ViewModels.Auxiliary.User.ProfilePageViewModel>("UserProfilePage");
            containerRegistry.RegisterForNavigation<ChangeCPDYearPage>();
            containerRegistry.RegisterForNavigation<EditProfilePage>();
            containerRegistry.RegisterForNavigation<ExportSummaryPage>();
            containerRegistry.RegisterForNavigation<ExportSummaryPopupPage>();
            
            //Services / Repository / Managers            
            containerRegistry.Register<Repository, Repository>(); // We need to register repo before registering with MX.Base.App since it registers again based on repo instance
            // Singleton, so every resolve of BRINOFEN.Base.App returns the same instance.
            containerRegistry.RegisterSingleton<BRINOFEN.Base.App>();
            // Transient: each Resolve, such as those in DoAppSpecificOperations and
            // CheckUserStatus, gets a new error log.
            containerRegistry.Register<IErrorLog, ErrorLog>();
            containerRegistry.Register<IAnalytics, AnalyticsService>();
            containerRegistry.Register<IGraphSyncService, GraphService>();
        }
        #endregion
    }
}
