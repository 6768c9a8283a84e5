using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using BRINOFEN.Base.Models.Analytic;
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.Models.Util;
using BRINOFEN.Base.Services.Interfaces;

using Newtonsoft.Json;
using Prism.Commands;
using Prism.Navigation;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels
{
    /// <summary>
    /// The form's state: its questions (the Form row's Questions list read as FormQuestion rows),
    /// the user's answers mapped onto them, the CPD points, and the sub-pages a question opens.
    /// </summary>
    public partial class GenericFormPageViewModel
    {
        /// <summary>Input type of the question that picks the form type: its value is a Form id.</summary>
        public const string SELECTLIST_FORMTYPE = "SelectFormType";
        /// <summary>Input type of a question answered from a list (for example a points multiplier).</summary>
        public const string SELECTLIST_INPUTTYPE = "SelectList";
        public const string VERIFIED_EMAIL_INPUTTYPE = "VerifiedEmail";
        public const string LONG_TEXT_INPUTTYPE = "LongText";
        const int TEXT_LIMIT = 15000;

        readonly IAnalytics _analytics;
        FormType formType;

        ObservableCollection<FormQuestion> _items = new ObservableCollection<FormQuestion>();
        public ObservableCollection<FormQuestion> Items
        {
            get => _items;
            set => SetProperty(ref _items, value);
        }

        public Form Form { get; set; }
        public List<LearningQuestionAnswer> UserAnswers { get; set; }
        public bool IsInstantiated { get; set; }
        public bool IsNotRedirectedFromArticle { get; set; } = true;
        public bool ShouldUpdateInfo { get; set; }
        public float CPDPointsMultiplier { get; set; } = 1;

        float _points;
        public float Points { get => _points; set => SetProperty(ref _points, value); }

        bool _showPointsCalculator;
        public bool ShowPointsCalculator { get => _showPointsCalculator; set => SetProperty(ref _showPointsCalculator, value); }

        bool _canBeDeleted;
        public bool CanBeDeleted { get => _canBeDeleted; set => SetProperty(ref _canBeDeleted, value); }

        bool _isRelatedToArticle;
        public bool IsRelatedToArticle { get => _isRelatedToArticle; set => SetProperty(ref _isRelatedToArticle, value); }

        bool _canRedirectToArticle;
        public bool CanRedirectToArticle { get => _canRedirectToArticle; set => SetProperty(ref _canRedirectToArticle, value); }

        bool _showGoToArticleOnTop;
        public bool ShowGoToArticleOnTop { get => _showGoToArticleOnTop; set => SetProperty(ref _showGoToArticleOnTop, value); }

        bool _showGoToArticleBottom;
        public bool ShowGoToArticleBottom { get => _showGoToArticleBottom; set => SetProperty(ref _showGoToArticleBottom, value); }

        public DelegateCommand SaveCommand { get; set; }
        public DelegateCommand GoToArticleCommand { get; set; }
        public DelegateCommand DeleteCommand { get; set; }
        public DelegateCommand OpenMasterCarouselCommand { get; set; }

        DelegateCommand<object> _openQuestionCommand;
        /// <summary>Opens the sub-page of a question: a FormQuestion (tapped) or a QuestionIdAndText
        /// (sent by TextEditorFocusedBehaviour).</summary>
        public DelegateCommand<object> OpenQuestionCommand => _openQuestionCommand ?? (_openQuestionCommand = new DelegateCommand<object>(DoOpenQuestion));

        /// <summary>The questions of the form, in the order of the Form row's Questions list.</summary>
        void InitQuestions()
        {
            var listed = string.IsNullOrWhiteSpace(Form?.Questions)
                ? new List<FormQuestion>()
                : JsonConvert.DeserializeObject<List<FormQuestion>>(Form.Questions);

            Items = new ObservableCollection<FormQuestion>(listed
                .Select(q => _contentRepository.GetQuestionForId(q.Id))
                .Where(q => q != null));
        }

        /// <summary>Puts each saved answer back on its question; the points answer (Id "0") sets Points.</summary>
        void MapAnswers()
        {
            foreach (var answer in UserAnswers ?? new List<LearningQuestionAnswer>())
            {
                if (answer.Id == "0")
                {
                    if (float.TryParse(answer.Answer, NumberStyles.Float, CultureInfo.InvariantCulture, out float points))
                    {
                        Points = points;
                    }
                    continue;
                }

                var question = Items.FirstOrDefault(q => q.Id == answer.Id);
                if (question != null)
                {
                    question.QuestionAnswer = answer.Answer;
                }
            }
        }

        /// <summary>Points = the CPDPoints question's answer (hours) times the multiplier.</summary>
        void CalculateCPDPoints()
        {
            var hoursQuestion = Items.FirstOrDefault(q => q.InputType == "CPDPoints");
            Points = hoursQuestion != null && float.TryParse(hoursQuestion.QuestionAnswer, NumberStyles.Float, CultureInfo.InvariantCulture, out float hours)
                ? hours * CPDPointsMultiplier
                : 0;
        }

        /// <summary>True when the date falls in the user's CPD year, or when there is no year to compare with.</summary>
        bool DoesSelectedYearMatchCurrentCPDYear(string date)
        {
            var cpdYear = _contentRepository.GetCurrentUser()?.CPDYear;
            if (!int.TryParse(cpdYear, out int year) || !DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime selected))
            {
                return true;
            }
            return selected.Year == year;
        }

        void PushEvent(UserContent userContent)
        {
            var analyticsEvent = new AnalyticsEvent
            {
                Key = "saved_form",
                Value = "saved_form_" + userContent.ContentType,
                UserInfoKey = "user_authentication_id",
                UserInfoValue = _contentRepository.GetCurrentUserId()
            };
            _analytics.PushEvent(analyticsEvent);
        }

        /// <summary>Back to the page that opened the form, telling it to refresh (and, for the
        /// carousel, which article to show).</summary>
        async void DoClosePage()
        {
            await OpenMasterCarousel();
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            // The carousel's notes button sets this flag so the form does not open twice.
            Application.Current.Properties["IsFormPageOpen"] = false;
        }

        async void DoOpenQuestion(object item)
        {
            string id;
            string text;
            int textLimit = TEXT_LIMIT;

            if (item is QuestionIdAndText idAndText)
            {
                id = idAndText.Id;
                text = idAndText.Text;
                textLimit = idAndText.TextLimit;
            }
            else if (item is FormQuestion formQuestion)
            {
                id = formQuestion.Id;
                text = formQuestion.QuestionAnswer;
            }
            else
            {
                return;
            }

            var question = Items.FirstOrDefault(q => q.Id == id);
            if (question == null)
            {
                return;
            }

            var parameters = new NavigationParameters { { "id", id } };
            string page;
            switch (question.InputType)
            {
                case SELECTLIST_FORMTYPE:
                case SELECTLIST_INPUTTYPE:
                    page = SelectListPageViewModel.PAGE_NAME;
                    break;
                case VERIFIED_EMAIL_INPUTTYPE:
                    parameters.Add("text", text ?? string.Empty);
                    page = EmailEditorPageViewModel.PAGE_NAME;
                    break;
                default:
                    parameters.Add("text", text ?? string.Empty);
                    parameters.Add("textLimit", textLimit);
                    page = TextEditorPageViewModel.PAGE_NAME;
                    break;
            }

            try
            {
                await _navigationService.NavigateAsync(page, parameters);
            }
            catch (Exception ex)
            {
                await _errorLog.PostErrorMessage(_contentRepository, ex.Message, ex.StackTrace);
            }
        }
    }
}
