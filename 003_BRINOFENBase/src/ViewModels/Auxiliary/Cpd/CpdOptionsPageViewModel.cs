/*
 * Backs a popup of CPD options in which each action opens either the MCQ test page or a generic
 * form page for one form type, carrying the current ArticleId along. The two paths dismiss the
 * popup at different moments: form actions clear the popup stack before navigating, while the MCQ
 * action navigates first and clears the popup afterwards.
 */
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Navigation;
using Prism.Plugin.Popups;

namespace BRINOFEN.Base.ViewModels.Auxiliary.Cpd
{
    public class CpdOptionsPageViewModel : BaseViewModel
    {
        public CpdOptionsPageViewModel(Repository contentRepository, INavigationService navigationService)
            : base(contentRepository, navigationService)
        {
        }

        public void GoToMcqTest()
        {
            NavigateToMcqListPage();
        }

        public void AddReflection()
        {
            NavigateToNativeFormToCreateNewFormData(FormType.Reflections);
        }

        public void NewAppliedOrCriticalAppraisal()
        {
            NavigateToNativeFormToCreateNewFormData(FormType.AppliedKnowledgeOrCriticalAppraisal);
        }

        public void AddEducationActivity()
        {
            NavigateToNativeFormToCreateNewFormData(FormType.EducationActivity);
        }

        public void AddActivityOutsideWork()
        {
            NavigateToNativeFormToCreateNewFormData(FormType.TrainingOutsideOfWork);
        }

        public void AddActivityInWork()
        {
            NavigateToNativeFormToCreateNewFormData(FormType.TrainingInWork);
        }

        public async void ClosePopup()
        {
            await _navigationService.ClearPopupStackAsync();
        }

        public async void NavigateToNativeFormToCreateNewFormData(FormType formType)
        {
            // The form type travels under "key_form_type" so the form page knows which kind of
            // record to create; the article id is added only when one is set, so a form opened
            // without an article gets no id entry.
            var parameters = new NavigationParameters { { "key_form_type", formType } };
            if (ArticleId != null)
            {
                parameters.Add(KEY_ARTICLE_ID, ArticleId);
            }
            // The popup is dismissed before the form page is opened.
            await _navigationService.ClearPopupStackAsync(null, false);
            await _navigationService.NavigateAsync("GenericFormPage", parameters);
        }

        /// <summary>
        /// Unlike the form path, the id goes under "a_id" and is passed even when ArticleId is
        /// null.
        /// </summary>
        async void NavigateToMcqListPage()
        {
            var parameters = new NavigationParameters
            {
                { "a_id", ArticleId }
            };
            await _navigationService.NavigateAsync("McqPage", parameters);
            // Popup is cleared only after the navigation call has been awaited.
            await _navigationService.ClearPopupStackAsync();
        }
    }
}
