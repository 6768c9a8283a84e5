/*
 * Backs the export-summary page by holding its form state: step visibility, a loading flag, the
 * email address, a user message, a send-to-self flag and the user's points total. The constructor
 * fills the email address from the repository and reads the option-button flag from the
 * application resources. OnNavigatedTo then takes the points total that the profile page passes
 * under the key "UserOvelallPoints". Cancel navigates back, and Submit runs Export. The private
 * helpers filter the user's content records by year, store a changed email address, and push an
 * analytics event tagged with the current user id.
 */
using BRINOFEN.Base.Constants;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Models.Analytic;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BRINOFEN.Base.Models.Content.Learning;
using Newtonsoft.Json;
using BRINOFEN.Base.Models.Enums;
using BRINOFEN.Base.Models.Profile;

namespace BRINOFEN.Base.ViewModels.Auxiliary.User
{
    public partial class ExportSummaryPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Supplies the stored email address, the current user id and the user's content records
        /// used by the helpers below.
        /// </summary>
        private readonly Repository _contentRepository;
        private readonly IEventAggregator _eventAggregator;
        private readonly IAnalytics _analytics;
        private readonly INetworkService _networkService;
        private readonly IPageDialogService _dialogService;
        private readonly IErrorLog _errorLog;

        /// <summary>
        /// ProfilePageViewModel.DoExportSummary navigates to the same literal page name.
        /// </summary>
        public const string PAGE_NAME = "ExportSummaryPage";

        public DelegateCommand Cancel { get; set; }
        public DelegateCommand Submit { get; set; }

        private string _secondStepTitle;
        public string SecondStepTitle
        {
            get => _secondStepTitle;
            set => SetProperty(ref _secondStepTitle, value);
        }

        /// <summary>
        /// Step one starts visible and step two starts hidden, so the page opens on its first step.
        /// </summary>
        private bool _isStepOneVisible = true;
        public bool IsStepOneVisible
        {
            get => _isStepOneVisible;
            set => SetProperty(ref _isStepOneVisible, value);
        }

        private bool _isStepTwoVisible;
        public bool IsStepTwoVisible
        {
            get => _isStepTwoVisible;
            set => SetProperty(ref _isStepTwoVisible, value);
        }

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        private bool _hasOptionButton;
        public bool HasOptionButton
        {
            get => _hasOptionButton;
            set => SetProperty(ref _hasOptionButton, value);
        }

        private bool _sendToSelfOnly;
        public bool SendToSelfOnly
        {
            get => _sendToSelfOnly;
            set => SetProperty(ref _sendToSelfOnly, value);
        }

        private string _emailAddress;
        public string EmailAddress
        {
            get => _emailAddress;
            set => SetProperty(ref _emailAddress, value);
        }

        private string _userMessage;
        public string UserMessage
        {
            get => _userMessage;
            set => SetProperty(ref _userMessage, value);
        }

        private float _userOverallPoints;
        /// <summary>
        /// Holds the points total handed over on navigation, and stays 0 when the page is opened
        /// without that parameter.
        /// </summary>
        public float UserOvelallPoints
        {
            get => _userOverallPoints;
            set => SetProperty(ref _userOverallPoints, value);
        }


        public ExportSummaryPageViewModel(
            INavigationService navigationService,
            Repository contentRepository,
            IEventAggregator eventAggregator,
            IAnalytics analytics,
            INetworkService networkService,
            IPageDialogService dialogService,
            IErrorLog errorLog) : base(navigationService)
        {
            _contentRepository = contentRepository;
            _eventAggregator = eventAggregator;
            _analytics = analytics;
            _networkService = networkService;
            _errorLog = errorLog;
            _dialogService = dialogService;

            Cancel = new DelegateCommand(DoCancel);
            // DelegateCommand takes a plain Action, so the async lambda runs fire-and-forget:
            // Execute returns at Export's first await, and any exception Export throws is not
            // returned to the caller.
            Submit = new DelegateCommand(async () => await Export());

            // The indexer throws if the resource key is missing, and the unboxing cast throws
            // unless the resource value is a bool.
            HasOptionButton = (bool)Xamarin.Forms.Application.Current.Resources["SubmitCPDPageHasOptionButton"];
            // Prefills the field with the stored address, so SaveInputEmail writes only when the
            // user has changed it.
            EmailAddress = _contentRepository.GetCurrentUserEmail();
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            // A null parameter set or a missing key leaves the points untouched, but a present
            // value must be a boxed float, because an unboxing cast to float throws for any other
            // type.
            if (parameters != null && parameters.ContainsKey("UserOvelallPoints"))
            {
                UserOvelallPoints = (float)parameters["UserOvelallPoints"];
            }
           
        }



        #region command actions

        /// <summary>
        /// Returns all userContent filtered by year if provided. 
        /// </summary>
        private List<UserContent> GetUserContentForCurrentYear(string userId, int currentCPDYear)
        {
            // Loads every content record for the user and filters them in memory, so the cost
            // grows with the size of the whole record set.
            var userContent = _contentRepository.GetUserContentForUserId(userId);

            // For year Y the window runs from 1 January of Y to 1 January of Y+1. The DateTime
            // constructor throws if currentCPDYear is below 1 or above 9998, because Y+1 must
            // still be a valid year.
            DateTime startOfYear = new DateTime(currentCPDYear, 1, 1);
            DateTime endOfYear = new DateTime(currentCPDYear + 1, 1, 1);

            List<UserContent> filteredUserContent = new List<UserContent>();
            foreach (var item in userContent)
            {
                // Each record's Content is a JSON array of question answers, and the date is read
                // from the answer whose Id is "14". A record without that answer yields a null
                // date and is dropped.
                var learningQuestionsAnswers = JsonConvert.DeserializeObject<List<LearningQuestionAnswer>>(item.Content);
                var dateAnswer = learningQuestionsAnswers
                    .FirstOrDefault(x => x.Id == "14");

                var date = dateAnswer?.Answer;
                // TryParse uses the current culture, and both bounds are strict. For year Y, a
                // date in mid-June of Y is kept, but exactly midnight on 1 January of Y fails the
                // strict comparison and is dropped, as is any unparseable answer.
                if (DateTime.TryParse(date, out DateTime userStartDate) &&
                    startOfYear < userStartDate && userStartDate < endOfYear)
                {
                    filteredUserContent.Add(item);
                }
            }

            return filteredUserContent;
        }

        private void SaveInputEmail()
        {
            // A null EmailAddress is skipped. The address is written only when it differs from the
            // stored one.
            if (EmailAddress?.Equals(_contentRepository.GetCurrentUserEmail()) == false)
            {
                _contentRepository.SaveCurrentUserEmail(EmailAddress);
            }
        }

        private void DoCancel()
        {
            // The returned task is not awaited, so DoCancel returns before the page has been
            // popped.
            _navigationService.GoBackAsync();
        }
        #endregion

        #region private methods
        private void PushEvent()
        {
            // Key and Value carry the same label, and the user id is read from the repository when
            // the event is built.
            AnalyticsEvent exportEvent = new AnalyticsEvent();
            exportEvent.Key = "export_summary";
            exportEvent.Value = "export_summary";
            exportEvent.UserInfoKey = "user_authentication_id";
            exportEvent.UserInfoValue = _contentRepository.GetCurrentUserId();

            _analytics.PushEvent(exportEvent);
        }
        #endregion
    }
}
