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
        private readonly Repository _contentRepository;
        private readonly IEventAggregator _eventAggregator;
        private readonly IAnalytics _analytics;
        private readonly INetworkService _networkService;
        private readonly IPageDialogService _dialogService;
        private readonly IErrorLog _errorLog;

        public const string PAGE_NAME = "ExportSummaryPage";

        public DelegateCommand Cancel { get; set; }
        public DelegateCommand Submit { get; set; }

        private string _secondStepTitle;
        public string SecondStepTitle
        {
            get => _secondStepTitle;
            set => SetProperty(ref _secondStepTitle, value);
        }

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

        private float _userOveralPoints;
        public float UserOvelallPoints
        {
            get => _userOveralPoints;
            set => SetProperty(ref _userOveralPoints, value);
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
            Submit = new DelegateCommand(DoSubmitExport);

            // Throws if the app resources have no "SubmitCPDPageHasOptionButton" key or if its
            // value is not a bool.
            HasOptionButton = (bool)Xamarin.Forms.Application.Current.Resources["SubmitCPDPageHasOptionButton"];
            EmailAddress = _contentRepository.GetCurrentUserEmail();
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            if (parameters != null && parameters.ContainsKey("UserOvelallPoints"))
            {
                // The value must have been boxed as a float. A boxed double or int makes this
                // unboxing cast throw.
                UserOvelallPoints = (float)parameters["UserOvelallPoints"];
            }
           
        }



        #region command actions

        /// <summary>
        /// The checks run in this order: connection, then message, then email. IsLoading is only
        /// set after the early exits, and the finally block always clears it.
        /// </summary>
        private async void DoSubmitExport()
        {
            if (_dialogService == null)
                return;

            if (!_networkService.IsInternetAccess)
            {
                await _dialogService.DisplayAlertAsync("", AppConstant.MESSAGE_INTERNET_ACCESS, "Ok");
                return;
            }

            // A message is required only when sending to oneself.
            if (SendToSelfOnly && String.IsNullOrEmpty(UserMessage))
            {
                await _dialogService.DisplayAlertAsync("", "Please enter a message", "Ok");
                return;
            }

            IsLoading = true;
            try
            {
                // Saves any edited address before reading it back, so the check below uses what
                // the user entered.
                SaveInputEmail();

                string userEmail = _contentRepository.GetCurrentUserEmail();
                if (String.IsNullOrWhiteSpace(userEmail))
                {
                    await _dialogService.DisplayAlertAsync("", "Please update email address in profile details.", "Ok");
                    return;
                }

                // Entries are matched on the end of their date string. With a CPD year ending in
                // 24, "3/1/2024" is kept and "3/1/2014" is also kept, because only the last two
                // digits are compared.
                string currentCPDYear = _contentRepository.GetLastTwoDigitsOfCurrentCPDYear();

                List<AppUser> users = await _contentRepository.GetUsersAsync().ConfigureAwait(true);

                MXRepo.Repository.GetPeerDiscussionEntries(out List<PeerDiscussionContentItem> peerPCtivityItems);
                MXRepo.Repository.GetReflectiveAccountEntries(out List<ReflectiveAccountContentItem> reflectiveAccountItems);
                MXRepo.Repository.GetEntitiesForFormId<PlannedLearningContentItem>(FormType.PlannedLearning, out List<PlannedLearningContentItem> plannedActivityItems);

                List<ExportUploadRecord> exportUploadRecords = new List<ExportUploadRecord>();

                if (peerPCtivityItems != null)
                {
                    //only current year's items
                    var filteredPeerItems = peerPCtivityItems.Where(item =>
                        item.StartDateJson.EndsWith(currentCPDYear) && !item.StartDateJson.Equals($"2 / 29 /{currentCPDYear}"));
                    foreach (var peerItem in filteredPeerItems)
                        exportUploadRecords.Add(GetRecordForPeerDiscussion(peerItem, users));
                }
                if (reflectiveAccountItems != null)
                {
                    //only current year's items
                    var filteredPeerItems = reflectiveAccountItems.Where(item =>
                        item.StartDateJson.EndsWith(currentCPDYear) && !item.StartDateJson.Equals($"2 / 29 /{currentCPDYear}"));
                    foreach (var refAccItem in filteredPeerItems)
                        exportUploadRecords.Add(GetRecordForReflectiveAccount(refAccItem, users));
                }
                if (plannedActivityItems != null)
                {
                    //only current year's items
                    var filteredPlannedItems = plannedActivityItems.Where(item =>
                        item.LengthOfActivity.EndsWith(currentCPDYear) && !item.LengthOfActivity.Equals($"2 / 29 /{currentCPDYear}"));
                    foreach (var plannedItem in filteredPlannedItems)
                        exportUploadRecords.Add(GetRecordForPlannedLearning(plannedItem, users));
                }

                string createdAfter = GetForDateBetweenCreatedAfterDate();
                string createdBefore = GetForDateBetweenCreatedBeforeDate();
                List<Article> articles = await _contentRepository.GetArticlesForDateBetweenGivenDatesAsync(createdAfter, createdBefore).ConfigureAwait(true);

                for (int i = 0; i < articles.Count; i++)
                {
                    ArticleEx articleJsonModel = new ArticleEx();
                    articleJsonModel.Json = articles[i].Json;
                    Data fullyParsedData = articleJsonModel.Data;
                    // Only articles with an earned-points code are exported. The date-range
                    // articles are parsed through ArticleEx.Data.
                    if (!IsCPDItemWithEarnedPoints(fullyParsedData.AECCQCPCode))
                        continue;                    
                    
                    exportUploadRecords.Add(GetRecordForArticle(articles[i], users));
                } // for

               string message = SendToSelfOnly
                    ? $"Email copy summary of CPD records requested. Message: {UserMessage}"
                    : "Request upload summary of CPD records to the professional body.";
                string userFullName = _contentRepository.GetCurrentUserFullName();

                ExportUploadMetaRecord metaData = new ExportUploadMetaRecord
                {
                    UserEmail = userEmail,
                    UserFullName = userFullName,
                    ExportTimestamp = DateTime.Now.ToString("R"),
                    Message = message
                };
                ExportUploadRequest request = new ExportUploadRequest
                {
                    MetaData = metaData,
                    Records = exportUploadRecords
                };

                // Upload errors are only logged. No alert is shown to the user, and the page stays
                // open.
                try
                {
                    System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource();
                    string baseUrl = _contentRepository.GetSetting(SettingsType.BaseCpdProgression.ToString());
                    string url = $"{baseUrl}/{Constants.API_METHOD_EXPORT}";
                    var response = await util.WebUtils.Post<ExportUploadRequest, ExportUploadMetaResult>(
                        url, request, Constants.APP_TOKEN, cts).ConfigureAwait(true);
                    // On success the analytics event is pushed before the alert, and the page
                    // closes only after the user dismisses the alert.
                    if (response.Success)
                    {
                        PushEvent();
                        await _dialogService.DisplayAlertAsync("", "Thank you. Your request has been successfully sent.", "OK").ConfigureAwait(true);
                        await _navigationService.GoBackAsync();
                    }
                    else
                    {
                        string errorMessage = "Unsuccessful upload. Reason: " + response.ErrorMessage;
                        _errorLog.Log(errorMessage);
                        await _dialogService.DisplayAlertAsync("", errorMessage, "OK").ConfigureAwait(true);
                    }
                }
                catch (Exception e)
                {
                    _errorLog.Log("Failed to upload. Reason: ", e);

                    System.Diagnostics.Debug.WriteLine(e.Message);
                }
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Returns all userContent filtered by year if provided. 
        /// </summary>
        private List<UserContent> GetUserContentForCurrentYear(string userId, int currentCPDYear)
        {
            var userContent = _contentRepository.GetUserContentForUserId(userId);

            DateTime startOfYear = new DateTime(currentCPDYear, 1, 1);
            DateTime endOfYear = new DateTime(currentCPDYear + 1, 1, 1);

            List<UserContent> filteredUserContent = new List<UserContent>();
            foreach (var item in userContent)
            {
                var learningQuestionsAnswers = JsonConvert.DeserializeObject<List<LearningQuestionAnswer>>(item.Content);
                var dateAnswer = learningQuestionsAnswers
                    .FirstOrDefault(x => x.Id == "14");

                var date = dateAnswer?.Answer;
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
            // Throws if EmailAddress is null. The address is written only when it differs from the
            // stored one.
            if (EmailAddress.Equals(_contentRepository.GetCurrentUserEmail()) == false)
            {
                _contentRepository.SaveCurrentUserEmail(EmailAddress);
            }
        }

        private void DoCancel()
        {
            _navigationService.GoBackAsync();
        }
        #endregion

        #region private methods
        private void PushEvent()
        {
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
