/*
 * Keeps the login page's state: two credential strings bound to the page, whether login is
 * enabled, and whether the user signs in as a subscriber or as a VALMEMEX member. The constructor
 * stores the analytics and network services and passes the rest to BaseViewModel. The private
 * helpers turn login outcomes into analytics events and user properties, all through the analytics
 * service.
 */
using BRINOFEN.Base.Models.Analytic;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;

namespace BRINOFEN.Base.ViewModels.GenericPages
{
    public partial class LoginPageViewModel : BaseViewModel
    {
        private readonly IAnalytics _analytics;
        private readonly INetworkService networkService;

        private string _credentialOne;
        public string CredentialOne
        {
            get => _credentialOne;
            set => SetProperty(ref _credentialOne, value);
        }

        private string _credentialTwo;
        public string CredentialTwo
        {
            get => _credentialTwo;
            set => SetProperty(ref _credentialTwo, value);
        }

        private bool _canLogin;
        public bool CanLogin
        {
            get => _canLogin;
            set => SetProperty(ref _canLogin, value);
        }

        private bool _isSubscriber;
        public bool IsSubscriber
        {
            get => _isSubscriber;
            set => SetProperty(ref _isSubscriber, value);
        }

        /// <summary>
        /// Chooses which login-type event PushTypeEvent sends: true sends the member event, false
        /// the subscriber event.
        /// </summary>
        private bool _isValmemexMember;
        public bool IsValmemexMember
        {
            get => _isValmemexMember;
            set => SetProperty(ref _isValmemexMember, value);
        }

        public LoginPageViewModel(
            INavigationService navigationService,
            Repository contentRepository,
            IEventAggregator eventAggregator,
            IAnalytics analytics,
            INetworkService networkService,
            IPageDialogService dialogService,
            IErrorLog errorLog) : base(navigationService, contentRepository, eventAggregator, errorLog, dialogService)
        {
            _analytics = analytics;
            this.networkService = networkService;

            // Login is enabled from the moment the page is built.
            CanLogin = true;
        }

        /// <summary>
        /// A success flag maps to one of two event values, both sent under the same EVENT_LOGIN
        /// key.
        /// </summary>
        private void PushEvent(bool isSuccessful)
        {
            PushLoginEvent(isSuccessful ? AnalyticsEventsHelper.EVENT_SUCCESSFUL_LOGIN : AnalyticsEventsHelper.EVENT_UNSUCCESSFUL_LOGIN);
        }

        private void PushTypeEvent()
        {
            PushLoginEvent(IsValmemexMember ? AnalyticsEventsHelper.EVENT_LOGIN_MEMBER : AnalyticsEventsHelper.EVENT_LOGIN_SUBSCRIBER);
        }

        /// <summary>
        /// The user id is read from the repository when the event is pushed, so whether this runs
        /// before or after sign-in decides which id goes with the event.
        /// </summary>
        private void PushLoginEvent(string value)
        {
            _analytics.PushLoginEvent(new AnalyticsEvent
            {
                Key = AnalyticsEventsHelper.EVENT_LOGIN,
                Value = value,
                UserInfoKey = AnalyticsEventsHelper.PARAMETER_USER_ID,
                UserInfoValue = _contentRepository.GetCurrentUserId()
            });
        }

        /// <summary>
        /// Id and type are set as two separate user properties, each carrying its name as Key and
        /// its data as Value.
        /// </summary>
        private void PushUserProperty(string userId, string userType)
        {
            _analytics.SetUserProperty(new AnalyticsEvent { Key = AnalyticsEventsHelper.PARAMETER_USER_ID, Value = userId });
            _analytics.SetUserProperty(new AnalyticsEvent { Key = AnalyticsEventsHelper.PARAMETER_USER_TYPE, Value = userType });
        }
    }
}
