/*
 * View model for a form page that loads a user's saved form entry, or starts a new one, shows its
 * questions and saves, deletes or leaves the entry. OnNavigatedTo does two jobs. It applies values
 * returned from picker and editor pages to the questions, and on the first visit it reads the form
 * type, entry id and article id and calls LoadForm. LoadForm finds or creates UserContent, gets
 * the Form for formType, sets the article-related flags, and then fills Items through
 * InitQuestions and MapAnswers. SaveUserContent turns Items back into a JSON answer list and
 * passes it to BaseUserDataManager; SaveButtonClicked and GoToArticle both rely on it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

using Rg.Plugins.Popup.Services;

using BRINOFEN.Base.Models;
using BRINOFEN.Base.Models.Content;
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Services.UserData;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.CustomRenderers;

using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels
{
    public partial class GenericFormPageViewModel : ViewModels.MasterDetailRoot.BaseViewModel
    {
        #region private variables
        /// <summary>
        /// Id of the stored entry being edited, set from KEY_FORM_ID on the first visit. When it is
        /// non-empty, LoadForm loads the entry by this id instead of by article.
        /// </summary>
        string _userContentId;
        /// <summary>
        /// Cleared on every save, then filled from the answer to question "1", and stored as
        /// UserContent.Name.
        /// </summary>
        string _newTitle;
        #endregion

        #region public variables
        /// <summary>
        /// The entry being edited. LoadForm sets it or creates a new one, SaveUserContent fills and
        /// stores it, and DeleteCpd deletes by its Id.
        /// </summary>
        public UserContent UserContent { get; set; }
        #endregion

        /// <summary>
        /// Runs on every navigation to this page, including returns from child pages. It is async
        /// void, so exceptions are caught and logged here and never reach the caller.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            try
            {
                if (parameters != null)
                {
                    //Iniializing answers	

                    if (parameters.ContainsKey("selectListQuestionId") && _contentRepository.GetFormQuestionTypeById((string)parameters["selectListQuestionId"]) == SELECTLIST_FORMTYPE)
                    {
                        // This branch handles the select list whose question type is
                        // SELECTLIST_FORMTYPE. A missing value, or a value id that maps to a blank
                        // name, returns at once and skips all later handling, first-time setup
                        // included.
                        if (parameters.ContainsKey("selectListQuestionValue"))
                        {
                            // The returned value is an id, which the repository maps to a form
                            // type name.
                            string selectValue = _contentRepository.GetFormTypeById((string)parameters["selectListQuestionValue"]);
                            if (!string.IsNullOrWhiteSpace(selectValue))
                            {
                                // This TryParse overload is case-sensitive. An unknown name leaves
                                // formType and the form unchanged, and processing goes on.
                                if (Enum.TryParse(selectValue, out FormType value))
                                {
                                    formType = value;
                                    // Loads the Form for the newly chosen type and rebuilds Items.
                                    await LoadForm();

                                    // The points calculator is only switched on here, never off,
                                    // so choosing another type later leaves it visible.
                                    if (formType == FormType.Formal || formType == FormType.Informal)
                                    {
                                        ShowPointsCalculator = true;
                                    }
                                }
                            }
                            else
                            {
                                return;
                            }
                        }
                        else
                        {
                            return;
                        }

                    }

                    // Any returned select value is read as a points multiplier unless it came from
                    // question "15". float.Parse uses the current culture and throws on
                    // non-numeric text, which lands in the catch below.
                    if (parameters.ContainsKey("selectListQuestionValue") && !string.Equals((string)parameters["selectListQuestionId"], "15"))
                    {
                        float points = float.Parse((string)parameters["selectListQuestionValue"]);
                        // Only a positive value replaces the multiplier. For example "1.5" sets
                        // 1.5, while "0" keeps the previous multiplier.
                        if (points > 0)
                        {
                            CPDPointsMultiplier = points;
                        }
                    }

                    // A picked option stores both its id and its display text on the question,
                    // then CalculateCPDPoints runs so the total reflects the new selection.
                    if (parameters.ContainsKey("selectListQuestionId") && parameters.ContainsKey("selectedItemId") && parameters.ContainsKey("selectedItemName"))
                    {
                        // Ids are compared as exact strings, so the returned id must match a
                        // question in Items.
                        var question = Items.FirstOrDefault(d => d.Id == (string)parameters["selectListQuestionId"]);
                        question.SelectedOption = (string)parameters["selectedItemId"];
                        question.QuestionAnswer = (string)parameters["selectedItemName"];
                        CalculateCPDPoints();
                    }

                    // Text returned from an editor page replaces the answer of the question with
                    // that id.
                    if (parameters.ContainsKey("testQuestionId") && parameters.ContainsKey("editorText"))
                    {
                        var question = Items.FirstOrDefault(d => d.Id == (string)parameters["testQuestionId"]);
                        question.QuestionAnswer = (string)parameters["editorText"];
                    }

                    // Email text arrives under the same testQuestionId key as editor text and is
                    // handled the same way.
                    if (parameters.ContainsKey("testQuestionId") && parameters.ContainsKey("emailText"))
                    {
                        var question = Items.FirstOrDefault(d => d.Id == (string)parameters["testQuestionId"]);
                        question.QuestionAnswer = (string)parameters["emailText"];
                    }
                }

                // First-time setup runs once per view model. Later returns from child pages skip
                // it, so the loaded entry and form are not reloaded over the answers in progress.
                if (!IsInstantiated)
                {
                    // Only the presence of this key counts; its value is never read. Through
                    // CanRedirectToArticle, a form opened from an article does not offer a link
                    // back to it.
                    if (parameters.ContainsKey(KEY_IS_REDIRECTED_FROM_ARTICLE))
                    {

                        IsNotRedirectedFromArticle = false;
                    }
                    else
                    {
                        IsNotRedirectedFromArticle = true;
                    }
                    if (parameters.ContainsKey(KEY_FORM_TYPE))
                    {
                        // The value must already be a FormType, because it is cast rather than
                        // parsed.
                        formType = (FormType)parameters[KEY_FORM_TYPE];
                    }

                    if (parameters.ContainsKey(KEY_FORM_ID))
                    {
                        _userContentId = (string)parameters[KEY_FORM_ID];
                    }

                    if (parameters.ContainsKey(KEY_ARTICLE_ID))
                    {
                        // LoadForm later overwrites this Title with the form's name.
                        ArticleId = (string)parameters[KEY_ARTICLE_ID];
                        Title = _contentRepository.GetTitleForArticleHtml(ArticleId);
                    }

                    // IsInstantiated is still false at this point, so LoadForm takes formType from
                    // the stored entry's ContentType.
                    await LoadForm();
                    IsInstantiated = true;
                }
            }
            catch (Exception ex)
            {
                // The error is logged with its stack trace and not rethrown, so the page stays
                // open in whatever state it reached.
                await _errorLog.PostErrorMessage(_contentRepository, ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Each command runs an async handler. _analytics is only stored here.
        /// </summary>
        public GenericFormPageViewModel(INavigationService navigationService, Repository contentRepository, IEventAggregator eventAggregator, IErrorLog errorLog, IPageDialogService dialogService, IAnalytics analytics) : base(navigationService, contentRepository, eventAggregator, errorLog, dialogService)
        {
            _analytics = analytics;

            SaveCommand = DelegateCommand.FromAsyncHandler(SaveButtonClicked);
            GoToArticleCommand = DelegateCommand.FromAsyncHandler(GoToArticle);

            DeleteCommand = DelegateCommand.FromAsyncHandler(DeleteCpd);

            OpenMasterCarouselCommand = DelegateCommand.FromAsyncHandler(OpenMasterCarousel);
        }

        /// <summary>
        /// An entry is found by id (with retries) when _userContentId is set, otherwise by article
        /// and formType, and a new one is created if neither finds it. The flags derived afterwards
        /// depend on ArticleId, which a loaded entry may replace.
        /// </summary>
        async Task LoadForm()
        {
            if (!string.IsNullOrEmpty(_userContentId))
            {
                UserContent = await TryLoadUserContent();

                if (UserContent == null)
                {
                    // The flag in Application.Current.Properties is shared across the whole app.
                    // While one "Missing content" alert is open, other failing loads return
                    // without showing a second alert or navigating back.
                    if (!Application.Current.Properties.ContainsKey("IsFormPagePopupMessageOpen") || ((bool)(Application.Current.Properties["IsFormPagePopupMessageOpen"]) == false))
                    {
                        Application.Current.Properties["IsFormPagePopupMessageOpen"] = true;
                        await _dialogService.DisplayAlertAsync("Missing content", "There was a problem loading this item.", "Go Back");
                        Application.Current.Properties["IsFormPagePopupMessageOpen"] = false;
                        await _navigationService.GoBackAsync();
                    }
                    // Returns before Form and Items are set up.
                    return;
                }
                else
                {
                    // The stored ContentType must match a FormType name, ignoring case. An unknown
                    // name throws, and the exception goes to OnNavigatedTo's catch.
                    // Once the form is shown, a form type picked in the select list is kept instead.
                    if (!IsInstantiated)
                        formType = (FormType)Enum.Parse(typeof(FormType), UserContent.ContentType, true);
                    if (formType == FormType.Formal || formType == FormType.Informal)
                    {
                        ShowPointsCalculator = true;
                    }

                    // A loaded entry's ArticleId replaces any ArticleId taken from navigation.
                    ArticleId = UserContent.ArticleId;
                    UserAnswers = JsonConvert.DeserializeObject<List<LearningQuestionAnswer>>(UserContent.Content);
                }
            }
            else
            {

                // With no entry id, the repository may return an existing entry of this form type
                // for the article, which is then edited instead of a new one.
                if (!string.IsNullOrEmpty(ArticleId))
                {
                    UserContent = _contentRepository.GetUserContentOfTypeForArticleId(ArticleId, formType);
                }

            }

            // A new entry gets a fresh CpdGuid and empty Content. Its Id stays unset, which keeps
            // CanBeDeleted false.
            if (UserContent == null)
            {
                UserContent = new UserContent();
                UserContent.CpdGuid = Guid.NewGuid().ToString();
                UserContent.Content = string.Empty;
            }

            Form = _contentRepository.GetFormForType(formType);

            Title = Form?.Name;
            UserAnswers = JsonConvert.DeserializeObject<List<LearningQuestionAnswer>>(UserContent.Content);
            // Only an entry with an Id, meaning one that was loaded or found, can be deleted.
            CanBeDeleted = !String.IsNullOrEmpty(UserContent.Id);

            //if the ArticleId is blank it means it is not opened from within an article
            IsRelatedToArticle = !String.IsNullOrEmpty(ArticleId);

            // A non-empty ArticleId still counts only if it is a real GUID. "abc" fails to parse,
            // and 00000000-0000-0000-0000-000000000000 parses but is Guid.Empty, so both give
            // false.
            if (IsRelatedToArticle)
            {
                //if the string is an empty guid, then it will not be considered related to article
                if (Guid.TryParse(ArticleId, out Guid guid) && guid != Guid.Empty)
                {
                    IsRelatedToArticle = true;
                }
                else
                {
                    IsRelatedToArticle = false;
                }
            }

            CanRedirectToArticle = IsRelatedToArticle && IsNotRedirectedFromArticle;

            // The app resource GoToArticleButtonIsOnTop must exist and be a bool. It decides which
            // of the two buttons is shown, so at most one is true.
            ShowGoToArticleOnTop = ((bool)Application.Current.Resources["GoToArticleButtonIsOnTop"] && CanRedirectToArticle);
            ShowGoToArticleBottom = (!(bool)Application.Current.Resources["GoToArticleButtonIsOnTop"] && CanRedirectToArticle);

            //Initialize the list of questions and then map the UserAnswers
            InitQuestions();
            MapAnswers();
        }

        /// <summary>
        /// Goes back and passes whether data changed, together with the article id, so the previous
        /// page can refresh and open that article.
        /// </summary>
        async Task OpenMasterCarousel()
        {

            NavigationParameters navParams = new NavigationParameters();
            navParams.Add("key_update_sections", ShouldUpdateInfo);
            navParams.Add("goToarticleId", ArticleId);

            await _navigationService.GoBackAsync(navParams);
        }

        /// <summary>
        /// Works only when the repository finds a master parent folder for the article; otherwise
        /// it shows an alert and saves nothing.
        /// </summary>
        public async Task GoToArticle()
        {
            if (!string.IsNullOrWhiteSpace(_contentRepository.GetMasterParentFolderId(ArticleId)))
            {
                try
                {
                    // The entry is saved before leaving the page so answers are kept. A save
                    // failure is logged but does not block the navigation, which starts only once
                    // the save, and any date prompt, is done.
                    await SaveUserContent();
                }
                catch (Exception ex)
                {
                    await _errorLog.PostErrorMessage(_contentRepository, ex.Message, ex.StackTrace);
                }

                // The leading "/" makes this an absolute navigation, which rebuilds the stack from
                // the master-detail root with the carousel and passes the article id in the query.
                await _navigationService.NavigateAsync($"/MXMasterDetailPage/BaseNavigationPage/MasterCarousel?goToarticleId={ArticleId}");

            }
            else
            {
                await _dialogService.DisplayAlertAsync(
                (string)Application.Current.Resources["GoToArticleMissingTitle"],
                (string)Application.Current.Resources["GoToArticleMissingMessage"],
                "OK");
            }
        }

        /// <summary>
        /// Saves, then publishes the entry and closes the page. If the user cancels the date
        /// warning, nothing is stored and the page stays open.
        /// </summary>
        public async Task SaveButtonClicked()
        {
            try
            {
                bool wasCancelled = await SaveUserContent();

                if (!wasCancelled)
                {
                    // Later read by OpenMasterCarousel and passed back so the previous page knows
                    // to refresh.
                    ShouldUpdateInfo = true;
                    PushEvent(UserContent);

                    DoClosePage();
                }
            }
            catch (Exception ex)
            {
                await _errorLog.PostErrorMessage(_contentRepository, ex.Message, ex.StackTrace);
            }

        }

        /// <summary>
        /// Asks for confirmation and then, whatever the root node id, marks the entry deleted by
        /// Id, starts an upload, flags the change and closes the page.
        /// </summary>
        public async Task DeleteCpd()
        {
            if (await ConfirmEvent("Delete",
            "Are you sure you want to permanently delete this?",
            "Delete",
            "Cancel"))
            {
                if (_contentRepository.GetRootNodeId() == "2958B82C-F178-4975-924A-D7E4572DF252")
                {
                    var userDataManager = new BaseUserDataManager(_contentRepository, _eventAggregator, _errorLog);
                    userDataManager.MarkDeletedUserContent(UserContent.Id);
                    userDataManager.UploadUserContentToServer();
                }
                else
                {
                    var userDataManager = new BaseUserDataManager(_contentRepository, _eventAggregator, _errorLog);
                    userDataManager.MarkDeletedUserContent(UserContent.Id);
                    userDataManager.UploadUserContentToServer();
                }

                ShouldUpdateInfo = true;
                DoClosePage();
            }
        }

        /// <summary>
        /// Returns the user's choice. If the dialog throws, it logs the error and returns false, so
        /// a failed prompt counts as "no".
        /// </summary>
        private async Task<bool> ConfirmEvent(string header, string message, string yesWord, string noWord)
        {
            try
            {
                return await _dialogService.DisplayAlertAsync(
               header,
               message,
               yesWord,
               noWord
               );
            }
            catch (Exception ex)
            {
                await _errorLog.PostErrorMessage(_contentRepository, ex.Message, ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the answer list from Items in their order and stores the entry. Returns true
        /// only when the user cancels the CPD date warning, and in that case returns before
        /// UserContent is changed.
        /// </summary>
        private async Task<bool> SaveUserContent()
        {
            bool wasCancelled = false;

            // A form with no question "1" is saved with an empty Name.
            _newTitle = string.Empty;

            if (UserContent == null)
            {
                UserContent = new UserContent();
                UserContent.CpdGuid = Guid.NewGuid().ToString();
            }
            // Replaces the answers from LoadForm, so only what Items currently holds is saved.
            UserAnswers = new List<LearningQuestionAnswer>();
            foreach (var formQuestion in Items)
            {
                // Question ids "1" (title) and "14" (CPD date) are fixed ids that trigger special
                // handling.
                if (string.Equals(formQuestion.Id, "1")) // getting title
                {
                    _newTitle = formQuestion.QuestionAnswer;
                }

                if (string.Equals(formQuestion.Id, "14")) // checking cpd date input
                {
                    if (string.IsNullOrWhiteSpace(formQuestion.QuestionAnswer))
                    {
                        // An empty date is filled with today's UTC date in yyyy-MM-dd form and
                        // written back to the question, so it stays filled even if the save is
                        // cancelled.
                        formQuestion.QuestionAnswer = DateTime.UtcNow.ToString("yyyy-MM-dd");
                    }

                    // if cpd date selected is different from current year, we are asking the user is want to set another cpd year
                    if (!DoesSelectedYearMatchCurrentCPDYear(formQuestion.QuestionAnswer))
                    {
                        var response = await _dialogService.DisplayAlertAsync("CPD date warning", "Selected date is different from current CPD year", "Continue", "Cancel");
                        // On cancel, UserAnswers holds only the answers collected so far, and
                        // UserContent is left untouched.
                        if (!response)
                        {
                            return wasCancelled = true;
                        }
                    }
                }



                var userAnswer = new LearningQuestionAnswer()
                {
                    Id = formQuestion.Id,
                    QuestionText = formQuestion.QuestionText,
                    Answer = formQuestion.QuestionAnswer
                };
                UserAnswers.Add(userAnswer);

                // Right after a CPDPoints question, an extra answer with Id "0" and text "Points"
                // stores the current Points total as text. For example, Points 2.5 becomes "2.5"
                // in the current culture.
                if (formQuestion.InputType == "CPDPoints")
                {
                    var cpdpointsAnswer = new LearningQuestionAnswer()
                    {
                        Id = "0",
                        QuestionText = "Points",
                        Answer = string.Format("{0}", Points)
                    };
                    UserAnswers.Add(cpdpointsAnswer);
                }
            }

            UserContent.UserId = _contentRepository.GetCurrentUserId();
            // Answers are stored as one JSON array string, which LoadForm deserializes back into
            // UserAnswers.
            UserContent.Content = JsonConvert.SerializeObject(UserAnswers);
            UserContent.ArticleId = ArticleId;
            UserContent.ContentType = formType.ToString();
            // UTC time with seven fractional-second digits.
            UserContent.UpdateDate = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff");
            UserContent.Name = _newTitle;
            UserContent.Deleted = false;

            // Whatever the RootParentId resource holds, a new BaseUserDataManager stores the
            // entry.
            if ((string)Application.Current.Resources["RootParentId"] == "2958B82C-F178-4975-924A-D7E4572DF252")
            {
                var userDataManager = new BaseUserDataManager(_contentRepository, _eventAggregator, _errorLog);
                userDataManager.SaveUserContent(UserContent);
            }
            else
            {
                var userDataManager = new BaseUserDataManager(_contentRepository, _eventAggregator, _errorLog);
                userDataManager.SaveUserContent(UserContent);
            }
            return wasCancelled;
        }

        /// <summary>
        /// Makes one lookup, then loops while the result is null and counter is 0 through 10, which
        /// is up to 11 more lookups with a 500 ms pause after each miss. In total that is at most
        /// 12 lookups and about 5.5 seconds before it returns null.
        /// </summary>
        async Task<UserContent> TryLoadUserContent()
        {
            UserContent result = null;

            int counter = 0;
            result = _contentRepository.GetUserContentForId(_userContentId);
            while (result == null && counter <= 10)
            {
                result = _contentRepository.GetUserContentForId(_userContentId);
                ++counter;
                if (result == null)
                {
                    await Task.Delay(500);
                }
            }

            return result;
        }
    }
}
