/*
 * Backs the page where the email answer to a form question is edited. Prism navigation supplies a
 * question id and the current text. OnNavigatingTo loads the question text from the repository as
 * the title and puts the passed text in the editor. An analytics page-open event is sent as soon
 * as the view model is built. ValidateEmail checks an address against a regular expression and
 * logs any failure through the error log, and both the save and close commands end by leaving the
 * page.
 */
using System;
using System.Text.RegularExpressions;
using BRINOFEN.Base.Models.Analytic;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;

namespace BRINOFEN.Base.ViewModels
{
    public partial class EmailEditorPageViewModel : BaseViewModel
    {
        #region Fields
        private IPageDialogService _dialogService;
        private Repository _contentRepository;
        private readonly IAnalytics _analytics;
        private readonly IErrorLog _errorLog;

        public const string PAGE_NAME = "EmailEditorPage";

        private string _editorText;
        private string _confirmEditorText;
        private bool _showValidationMessage;
        private string _validationMessage;
        /// <summary>
        /// The editor starts at 250 layout units high until a binding changes it.
        /// </summary>
        private double _editorHeight = 250;

        /// <summary>
        /// Holds the question id taken from navigation; it stays empty until a navigation brings
        /// both "id" and "text".
        /// </summary>
        private string TestQuestionId = string.Empty;
        private string Text = string.Empty;
        #endregion

        #region Constructors
        public EmailEditorPageViewModel(INavigationService navigationService, IPageDialogService dialogService, Repository contentRepository, IAnalytics analytics, IErrorLog errorLog) 
            : base(navigationService)
        {
            _dialogService = dialogService;
            _contentRepository = contentRepository;
            _analytics = analytics;
            _dialogService = dialogService;
            _errorLog = errorLog;

            SaveText = new DelegateCommand<string>(DoSaveText);
            ClosePage = new DelegateCommand(DoClosePage);

            // Called from the constructor, so the event is logged once per view model instance,
            // with the user id the repository holds at that moment.
            PushEvent();
        }
        #endregion

        #region Commands
        public string EditorText
        {
            get => _editorText;
            set
            {
                SetProperty(ref _editorText, value);
            }
        }

        public string ConfirmEditorText
        {
            get => _confirmEditorText;
            set
            {
                SetProperty(ref _confirmEditorText, value);
            }
        }

        public bool ShowValidationMessage
        {
            get => _showValidationMessage;
            set
            {
                SetProperty(ref _showValidationMessage, value);
            }
        }

        public string ValidationMessage
        {
            get => _validationMessage;
            set
            {
                SetProperty(ref _validationMessage, value);
            }
        }

        public double EditorHeight
        {
            get => _editorHeight;
            set
            {
                SetProperty(ref _editorHeight, value);
            }
        }

        public DelegateCommand ClosePage { get; set; }

        public DelegateCommand<string> SaveText { get; set; }
        #endregion

        #region Methods
        public override void OnNavigatingTo(INavigationParameters parameters)
        {
            // Both keys must be present; if either is missing, the title and editor text keep
            // their previous values. The values are cast straight to string, so a non-string value
            // throws InvalidCastException.
            if (parameters != null && parameters.ContainsKey("id") && parameters != null && parameters.ContainsKey("text"))
            {
                TestQuestionId = (string)parameters["id"];
                Title = _contentRepository.GetFormQuestionTextById(TestQuestionId);

                EditorText = (string)parameters["text"];
            }
        }

        public bool ValidateEmail(string email)
        {
            // Requires a first character that is a letter, digit, quote or underscore, then an @,
            // then a domain of letters and digits optionally split by dots or hyphens, and finally
            // a dot followed by at least two letters. A domain ending in a one-letter label is
            // therefore rejected.
            Regex regEx = new Regex("^[A-Za-z0-9\"_](([\\.\\-]?[a-zA-Z0-9\\+\"_]+)*)@([A-Za-z0-9]+)(([\\.\\-]?[a-zA-Z0-9]+)*)\\.([A-Za-z]{2,})$");// reg ex for valid email
            try
            {
                // Null, empty or whitespace-only input is rejected before the regex runs.
                if (string.IsNullOrWhiteSpace(email))
                {
                    return false;
                }

                return regEx.IsMatch(email);


            }
            catch (Exception ex)
            {
                // Any exception is logged together with the repository and the stack trace, and
                // the address is treated as invalid rather than rethrown.
                _errorLog.PostErrorMessage(_contentRepository, ex.Message, ex.StackTrace);
                return false;
            }
            finally
            {
                regEx = null;
            }
        }

        /// <summary>
        /// This method is async void, so callers cannot await it; the command parameter is not
        /// used.
        /// </summary>
        public async void DoSaveText(string selectedItem)
        {
            await NavigateBack();
        }

        private void DoClosePage()
        {
            // GoBackAsync is not awaited, so the command returns before the navigation completes.
            _navigationService.GoBackAsync();
        }

        private void PushEvent()
        {
            var analyticsModel = new AnalyticsEvent();
            analyticsModel.Key = "opened_page";
            analyticsModel.Value = "opened_page_emaileditor";
            analyticsModel.UserInfoKey = "user_authentication_id";
            analyticsModel.UserInfoValue = _contentRepository.GetCurrentUserId();

            _analytics.PushNavigationEvent(analyticsModel);
        }
        #endregion

        #region Event Handlers
        #endregion
    }
}
