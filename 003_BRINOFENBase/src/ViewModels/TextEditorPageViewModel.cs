/*
 * Backs a text editor page for answering a form question. Navigation supplies the question id and
 * the current text; the text seeds both EditorText and PlainText, and the id looks up the page
 * title. DoSaveText strips HTML tags from the edited text into PlainText before SaveAndReturn.
 * DoMaxLimitReached warns the user when the length limit is hit. Building the view model pushes
 * one navigation analytics event.
 */
using BRINOFEN.Base.Infrastructure;
using BRINOFEN.Base.Models.Analytic;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Text.RegularExpressions;

namespace BRINOFEN.Base.ViewModels
{
    public partial class TextEditorPageViewModel : BaseViewModel
    {
        private IPageDialogService _dialogService;
        private Repository _contentRepository;

        private readonly IAnalytics _analytics;
        private readonly IErrorLog _errorLog;

        public const string PAGE_NAME = "TextEditorPage";

        private string _editorText;
        public string EditorText
        {
            get { return _editorText; }
            set { SetProperty(ref _editorText, value); }
        }

        private string _plainText;
        public string PlainText
        {
            get { return _plainText; }
            set { SetProperty(ref _plainText, value); }
        }

        /// <summary>
        /// Zero unless navigation passes "textLimit".
        /// </summary>
        private int _editorTextLimit;
        public int EditorTextLimit
        {
            get { return _editorTextLimit; }
            set { SetProperty(ref _editorTextLimit, value); }
        }

        /// <summary>
        /// Starts at 250 until a binding changes it.
        /// </summary>
        private double _editorHeight = 250;
        public double EditorHeight
        {
            get { return _editorHeight; }
            set { SetProperty(ref _editorHeight, value); }
        }       

        public DelegateCommand ClosePage { get; set; }
        public DelegateCommand<string> SaveText { get; set; }
        public DelegateCommand<string> MaxLimitReached { get; set; }
        string TestQuestionId = string.Empty;
        string Text = string.Empty;

        public TextEditorPageViewModel(INavigationService navigationService, IPageDialogService dialogService, Repository contentRepository, IAnalytics analytics, IErrorLog errorLog) : base(navigationService)
        {
            _dialogService = dialogService;
            _contentRepository = contentRepository;
            _analytics = analytics;
            _dialogService = dialogService;
            _errorLog = errorLog;
            
            SaveText = new DelegateCommand<string>(DoSaveText);
            MaxLimitReached = new DelegateCommand<string>(DoMaxLimitReached);
            ClosePage = new DelegateCommand(DoClosePage);

            PushEvent();
        }
        public override void OnNavigatingTo(INavigationParameters parameters)
        {
            // Both "id" and "text" must be present; if either is missing, nothing is set and the
            // editor stays empty.
            if(parameters != null && parameters.ContainsKey("id") && parameters !=null && parameters.ContainsKey("text"))
            {
                TestQuestionId = (string)parameters["id"];
                Title = _contentRepository.GetFormQuestionTextById(TestQuestionId);
                PlainText = (string)parameters["text"];
                EditorText = PlainText;
                // The optional "textLimit" value must be a boxed int, since it is cast directly.
                if (parameters.ContainsKey("textLimit"))
                {
                    EditorTextLimit = (int)parameters["textLimit"];
                }               
            }
        }

        /// <summary>
        /// For a maxLength of "200" the alert's title reads "Limit 200" and its message reads "Text
        /// must not exceed 200 characters".
        /// </summary>
        private async void DoMaxLimitReached(string maxLength)
        {
            await this._dialogService.DisplayAlertAsync($"Limit {maxLength}", $"Text must not exceed {maxLength} characters", "Ok");
        }
    
        public async void DoSaveText(string selectedItem)
        {         
            // Tags matching REGEX_TO_REMOVE_HTML_NOT_SELF_CLOSED are removed, then whitespace at
            // both ends is trimmed. "<p> Hi </p>" becomes "Hi" if the pattern matches both p tags.
            // EditorText itself is left as typed.
            PlainText = Regex.Replace(EditorText, MXConstants.REGEX_TO_REMOVE_HTML_NOT_SELF_CLOSED, String.Empty).TrimStart().TrimEnd();

            // SaveAndReturn checks the limit and hands the text back to the form with its
            // question id.
            await SaveAndReturn();
        }

        private void DoClosePage()
        {
            _navigationService.GoBackAsync();
        }

        /// <summary>
        /// Records the page opening with key "opened_page", value "opened_page_texteditor" and the
        /// current user's id.
        /// </summary>
        private void PushEvent()
        {
            AnalyticsEvent analyticsEvent = new AnalyticsEvent();
            analyticsEvent.Key = "opened_page";
            analyticsEvent.Value = "opened_page_texteditor";
            analyticsEvent.UserInfoKey = "user_authentication_id";
            analyticsEvent.UserInfoValue = this._contentRepository.GetCurrentUserId();

            this._analytics.PushNavigationEvent(analyticsEvent);
        }
    }
}
