/*
 * Shows the result of a multiple-choice test for one article. Prism navigation passes an article
 * ID and an IsFromMcq flag to OnNavigatedTo. The ID drives two repository lookups: one for the
 * page title, and one for the stored MCQ answer record. That record's JSON becomes a McqResult,
 * whose values are copied into the bindable score and pass properties. ClosePage pops the
 * navigation stack, while GoBackToArticle is bound to ReturnToArticle.
 */
using Prism.Commands;
using Prism.Navigation;
using Prism.Plugin.Popups;
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using BRINOFEN.Base.Services.Interfaces;
using System;
using Xamarin.Forms;
using Xamarin.Essentials;
using FFImageLoading.Forms;

namespace BRINOFEN.Base.ViewModels.Auxiliary.Cpd
{
    public partial class McqResultPageViewModel : BaseViewModel
    {
        /// <summary>
        /// These are the navigation parameter keys read in OnNavigatedTo. The article ID must
        /// arrive as a string and IsFromMcq as a bool, since both values are cast directly.
        /// </summary>
        public const string KEY_ARTICLE_ID = "a_id";
		public const string KEY_IS_FROM_MCQ = "IsFromMcq";
		public const string PAGE_NAME = "McqResultPage";

		private readonly Repository contentRepository;

        private int _testResult;
        private bool _testPassed;
        private decimal _testResultDouble;
		public bool IsFromMcq { get; set; }

		public McqResult McqResult { get; set; }
        
        public int TestResult
        {
            get => _testResult;
            set => SetProperty(ref _testResult, value);
        }
        public decimal TestResultDouble
        {
            get => _testResultDouble;
            set => SetProperty(ref _testResultDouble, value);
        }
        public bool TestPassed
        {
            get => _testPassed;
            set => SetProperty(ref _testPassed, value);
        }
        public string ArticleId { get; private set; }
        public DelegateCommand GoBackToArticle { get; set; }
        public DelegateCommand ClosePage { get; set; }

        public McqResultPageViewModel(INavigationService navigationService, Repository contentRepository) : base(navigationService)
        {
            GoBackToArticle = new DelegateCommand(ReturnToArticle);
            ClosePage = new DelegateCommand(DoClosePage);

            // Title stays empty until an article ID arrives and GetNeededInfo replaces it.
            Title = string.Empty;
			this.contentRepository = contentRepository;
        }

		private async void DoClosePage()
		{
			await _navigationService.GoBackAsync();
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            // ArticleId is assigned before the two loaders run because both query the repository
            // by it. Without this key, the title and scores keep their previous values.
            if (parameters.ContainsKey(KEY_ARTICLE_ID))
			{
				ArticleId = (string)parameters[KEY_ARTICLE_ID];
                GetNeededInfo();
                GetTestResult();
            }
			if (parameters.ContainsKey(KEY_IS_FROM_MCQ))
			{
				IsFromMcq = (bool)parameters[KEY_IS_FROM_MCQ];				
			}
		}

        private void GetNeededInfo()
        {
            Title = contentRepository.GetTitleForArticleHtml(ArticleId);
        }
        private void GetTestResult()
        {
            UserContent userContent = contentRepository.GetUserContentOfTypeForArticleId(ArticleId, FormType.MCQ);
            // If the article has no stored MCQ record, the score properties are left untouched.
            if (userContent != null)
            {
                McqResult = Newtonsoft.Json.JsonConvert.DeserializeObject<McqResult>(userContent.Content);
                // JSON that deserializes to null also leaves the scores as they were.
                if (McqResult == null)
                    return;

                TestPassed = McqResult.TestIsPassed;
                TestResult = McqResult.TestScore;
                // Casting to decimal before dividing keeps the fraction: a score of 85 gives 0.85,
                // whereas integer division would give 0.
                TestResultDouble = (decimal)TestResult / 100; 
            }
        }
    }
}
