/*
 * Prepares the MCQ test page from navigation parameters. When the parameters carry both a
 * return-to-article flag and an article id, a true flag sends the user straight back with the id
 * under "goToarticleId" and nothing is loaded. Otherwise, any article id present loads that
 * article's title and test from the repository and builds the questions. The result page is then
 * opened with the same id and an IsFromMcq flag.
 */
using System;
using System.Threading.Tasks;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Navigation;

namespace BRINOFEN.Base.ViewModels.Auxiliary.Cpd
{
    public partial class McqPageViewModel : BaseViewModel
    {
        public McqPageViewModel(Repository contentRepository, INavigationService navigationService)
            : base(contentRepository, navigationService)
        {
        }

        public async Task OnNavigatingToAsyncImpl(INavigationParameters parameters)
        {
            GetMethodsAsync(parameters);

            if (parameters.ContainsKey(KEY_RETURN_TO_ARTICLE) && parameters.ContainsKey(KEY_ARTICLE_ID))
            {
                ArticleId = (string)parameters[KEY_ARTICLE_ID];
                // The cast throws if the flag was passed as anything other than a bool.
                if ((bool)parameters[KEY_RETURN_TO_ARTICLE])
                {
                    var parametersGoBack = new NavigationParameters { { "goToarticleId", ArticleId } };
                    await _navigationService.GoBackAsync(parametersGoBack);
                    return;
                }
            }

            // Also reached when the return flag is present but false, so the test still loads in
            // that case.
            if (parameters.ContainsKey(KEY_ARTICLE_ID))
            {
                ArticleId = (string)parameters[KEY_ARTICLE_ID];

                Title = _contentRepository.GetTitleForArticleHtml(ArticleId);

                Test = _contentRepository.GetTestForArticleId(ArticleId);

                // Title and Test are set before the questions are built from Test.
                SetQuestions(Test);
            }
        }

        public async void NavigateToResultScreen()
        {
            NavigationParameters nParameters = new NavigationParameters();
            nParameters.Add(KEY_ARTICLE_ID, ArticleId);
            // Tells the result page this visit came from the test, which changes where its back
            // action goes.
            nParameters.Add("IsFromMcq", true);
            try
            {
                await _navigationService.NavigateAsync("McqResultPage", nParameters);

            }
            catch (Exception ex)
            {
                string message = ex.Message;
            }
        }
    }
}
