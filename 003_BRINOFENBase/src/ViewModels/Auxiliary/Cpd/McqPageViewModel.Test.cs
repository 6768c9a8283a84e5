using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BRINOFEN.Base.Models.Content.Learning;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Navigation;

namespace BRINOFEN.Base.ViewModels.Auxiliary.Cpd
{
    /// <summary>
    /// The article's test: its true/false statements, the user's answers, the score (the share of
    /// right answers in percent) and the pass against the test's ScoreNeeded. The result is saved as
    /// the article's UserContent of type MCQ, which McqResultPage shows.
    /// </summary>
    public partial class McqPageViewModel
    {
        /// <summary>The article id comes as "a_id", from the CPD options page as from the result page.</summary>
        public new const string KEY_ARTICLE_ID = "a_id";
        public const string KEY_RETURN_TO_ARTICLE = "key_return_to_article";

        McqTest _test;
        public McqTest Test
        {
            get => _test;
            set => SetProperty(ref _test, value);
        }

        public ObservableCollection<TestQuestion> Questions { get; } = new ObservableCollection<TestQuestion>();

        string _message;
        /// <summary>What the page tells the user: no test for the article, or questions left unanswered.</summary>
        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        public DelegateCommand<TestQuestion> AnswerTrue => new DelegateCommand<TestQuestion>(q => Answer(q, true));
        public DelegateCommand<TestQuestion> AnswerFalse => new DelegateCommand<TestQuestion>(q => Answer(q, false));
        public DelegateCommand SubmitTest => new DelegateCommand(async () => await SubmitAsync());

        public override async void OnNavigatingTo(INavigationParameters parameters)
        {
            await OnNavigatingToAsyncImpl(parameters);
        }

        /// <summary>A new attempt starts with no answers and no message.</summary>
        void GetMethodsAsync(INavigationParameters parameters)
        {
            Questions.Clear();
            Message = string.Empty;
        }

        void SetQuestions(McqTest test)
        {
            Questions.Clear();
            if (test == null || string.IsNullOrWhiteSpace(test.Questions))
            {
                Message = "There is no test for this article.";
                return;
            }
            foreach (var question in JsonConvert.DeserializeObject<List<TestQuestion>>(test.Questions))
                Questions.Add(question);
        }

        public void Answer(TestQuestion question, bool answer)
        {
            if (question == null)
                return;
            question.UserAnswer = answer;
            question.UserHasAnswered = true;
            // The question objects do not notify, so the list is refreshed for the row to show the answer.
            var index = Questions.IndexOf(question);
            if (index >= 0)
                Questions[index] = question;
        }

        /// <summary>
        /// Scores the answers, saves the result for the article and opens the result page. With 3
        /// statements and 2 answered right the score is 66, a pass when ScoreNeeded is 60.
        /// </summary>
        public async Task SubmitAsync()
        {
            if (Test == null || Questions.Count == 0)
                return;
            if (Questions.Any(q => !q.UserHasAnswered))
            {
                Message = "Please answer every question.";
                return;
            }

            var right = Questions.Count(q => q.UserAnswer == q.CorrectAnswer);
            var result = new McqResult { TestScore = right * 100 / Questions.Count };
            result.TestIsPassed = result.TestScore >= Test.ScoreNeeded;

            var userContent = _contentRepository.GetUserContentOfTypeForArticleId(ArticleId, FormType.MCQ)
                ?? new UserContent { Id = Guid.NewGuid().ToString(), CpdGuid = Guid.NewGuid().ToString() };
            userContent.ArticleId = ArticleId;
            userContent.UserId = _contentRepository.GetCurrentUserId();
            userContent.ContentType = FormType.MCQ.ToString();
            userContent.Content = JsonConvert.SerializeObject(result);
            userContent.Name = Title;
            userContent.Deleted = false;
            userContent.UpdateDate = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff");
            _contentRepository.SaveUserContent(userContent);

            NavigateToResultScreen();
        }
    }
}
