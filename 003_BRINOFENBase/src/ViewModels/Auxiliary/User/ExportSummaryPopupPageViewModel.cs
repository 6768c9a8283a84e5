/*
 * Collects an email address for exporting the user's CPD records. EmailAddress starts as the
 * repository's stored email; Cancel navigates back and Submit runs PerformExport.
 * GetUserContentForCurrentYear picks the user's content records whose completion date falls in a
 * given calendar year. SaveInputEmail stores a changed address, and PushEvent logs an
 * export_summary analytics event for the current user. The step, loading and message properties
 * hold the popup's visible state for binding.
 */
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Models.Analytic;
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Newtonsoft.Json;
using Plugin.Share;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels.Auxiliary.User
{
    /// <summary>
    /// Two-step export popup: step one takes the address and sends the records of the CPD year to
    /// the export route, step two shows the outcome.
    /// </summary>
    public partial class ExportSummaryPopupPageViewModel : BaseViewModel
    {
        private readonly Repository _contentRepository;
        private readonly IEventAggregator _eventAggregator;
        private readonly IAnalytics _analytics;
        private readonly INetworkService _networkService;
        private readonly IErrorLog _errorLog;
        public const string PAGE_NAME = "ExportSummaryPopupPage";

        private string _secondStepTitle;


        private bool _isStepTwoVisible;
        private bool _isLoading;

        private string _emailAddress;
        private string _userMessage;

        private bool _isEmailEntryActive;
        private bool _shouldHideWhileTyping;
        private bool _isStepOneVisible = true;


        public DelegateCommand Cancel { get; set; }
        public DelegateCommand Submit { get; set; }

        public string SecondStepTitle { get => _secondStepTitle; set => SetProperty(ref _secondStepTitle, value); }

        public bool IsStepOneVisible { get => _isStepOneVisible; set => SetProperty(ref _isStepOneVisible, value); }

        public bool IsStepTwoVisible { get => _isStepTwoVisible; set => SetProperty(ref _isStepTwoVisible, value); }

        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

        public string EmailAddress { get => _emailAddress; set => SetProperty(ref _emailAddress, value); }
        public string UserMessage { get => _userMessage; set => SetProperty(ref _userMessage, value); }

        /// <summary>
        /// On a phone, ShouldHideWhileTyping is the inverse of IsEmailEntryActive; on any other
        /// idiom it is always true.
        /// </summary>
        public bool IsEmailEntryActive { get => _isEmailEntryActive; set { SetProperty(ref _isEmailEntryActive, value); ShouldHideWhileTyping = Device.Idiom == TargetIdiom.Phone ? !IsEmailEntryActive : true; } }
        public bool ShouldHideWhileTyping { get => _shouldHideWhileTyping; set => SetProperty(ref _shouldHideWhileTyping, value); }

        public ExportSummaryPopupPageViewModel(INavigationService navigationService,
                                               Repository contentRepository,
                                               IEventAggregator eventAggregator,
                                               IAnalytics analytics,
                                               INetworkService networkService,
                                               IErrorLog errorLog) : base(navigationService)
        {
            Cancel = new DelegateCommand(DoCancel);
            Submit = new DelegateCommand(async () => await PerformExport());
            _contentRepository = contentRepository;
            _eventAggregator = eventAggregator;
            _analytics = analytics;
            _networkService = networkService;
            _errorLog = errorLog;

            // Prefills the entry with the stored address, which is the same source SaveInputEmail
            // compares against.
            EmailAddress = _contentRepository.GetCurrentUserEmail();
        }

        private List<UserContent> GetUserContentForCurrentYear(string userId, int currentCPDYear)
        {
            var userContent = _contentRepository.GetUserContentForUserId(userId);

            // The range is half-open: it runs from 1 January of currentCPDYear inclusive to 1
            // January of the next year exclusive.
            DateTime startDate = new DateTime(currentCPDYear, 01, 01);
            DateTime endDate = new DateTime(currentCPDYear + 1, 01, 01);

            List<UserContent> cpdYearUserContents = new List<UserContent>();

            foreach (UserContent content in userContent)
            {
                // Each record's Content is a JSON list of question answers, and the completion
                // date is the Answer of the first item whose Id is "14".
                var deserialisedQuestionSet = JsonConvert.DeserializeObject<List<LearningQuestionAnswer>>(content.Content);
                var learningQuestionAnswer = deserialisedQuestionSet.Where(x => x.Id == "14").FirstOrDefault();
                // With no such item the text is null, TryParse fails and the record is skipped;
                // the same happens to any answer that is not a parsable date under the current
                // culture.
                var completedDateText = learningQuestionAnswer?.Answer;

                if (DateTime.TryParse(completedDateText, out DateTime completedDate))
                {
                    // For currentCPDYear 2023, a date of 31 December 2023 is kept, while 1 January
                    // 2024 is left out because the end of the range is exclusive.
                    if (startDate <= completedDate && completedDate < endDate)
                        cpdYearUserContents.Add(content);
                }
            }
            return cpdYearUserContents;
        }

        private void SaveInputEmail()
        {
            // Saves only when EmailAddress is non-null and differs from the stored email. A null
            // address gives null from ?., which is not equal to false, so nothing is written. The
            // comparison is ordinal, so a change in letter case alone still counts as different
            // and is saved.
            if (EmailAddress?.Equals(_contentRepository.GetCurrentUserEmail()) == false)
            {
                _contentRepository.SaveCurrentUserEmail(EmailAddress);
            }

        }

        private async void DoCancel()
        {
            await _navigationService.GoBackAsync();
        }

        private void PushEvent()
        {
            AnalyticsEvent analyticsEvent = new AnalyticsEvent()
            {
                Key = "export_summary",
                Value = "export_summary",
                UserInfoKey = "user_authentication_id",
                UserInfoValue = _contentRepository.GetCurrentUserId()
            };

            _analytics.PushEvent(analyticsEvent);
        }
    }
}
