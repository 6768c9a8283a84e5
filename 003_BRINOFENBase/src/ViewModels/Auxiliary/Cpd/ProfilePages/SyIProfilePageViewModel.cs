/*
 * A profile page view model for CPD points per year, with formal, informal and notes sections.
 * Stored user contents are JSON answer lists in which answer Id "0" holds points and Id "14" holds
 * a date. GetAllDistinctCPDYears turns those dates into a sorted year list for SwitchDates, and
 * CalculateUserOverallPoints sums the points whose date falls in the user's CPDYear. Choosing a
 * year through YearSelectedIndex, ChangeCPDYear or SwitchToActiveCPDYear saves CPDYear via the
 * repository and then calls RefreshPage. IsTheCurrentCPDYearTheActiveOne tells the view whether
 * the shown year is the active one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRINOFEN.Base.Infrastructure;
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Models.Structure;
using BRINOFEN.Base.Models.Util;
using BRINOFEN.Base.Services.Interfaces;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Navigation;
using Prism.Plugin.Popups;
using Prism.Services;
using Rebex.IO;
using Rebex.Text;
using Rebex.Zip;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels.Auxiliary.Cpd.ProfilePages
{
    public partial class SyIProfilePageViewModel : BaseProfilePageViewModel
    {
        private readonly Repository _contentRepository;
        private readonly IErrorLog _errorLog;

        /// <summary>
        /// Starts true because the constructor resets CPDYear to ActiveCPDYear.
        /// </summary>
        private bool _isTheCurrentCPDYearTheActiveOne = true;

        private ObservableCollectionFast<int> _switchDates;

        public SyIProfilePageViewModel(INavigationService navigationService,
            Repository contentRepository,
            IPageDialogService dialogService,
            IErrorLog errorLog) : base(navigationService, contentRepository, dialogService)
        {
            _contentRepository = contentRepository;
            _errorLog = errorLog;
            SelectCPDYear = new DelegateCommand(DoShowAvailableYearsSelectList);
            ChangeCPDYear = new DelegateCommand(DoChangeCPDYear);
            SwitchToActiveCPDYear = new DelegateCommand(DoSwitchToActiveCPDYear);

            // The displayed year starts as the active year on each construction. This assignment
            // is not saved to the repository here.
            User.CPDYear = User.ActiveCPDYear;
            // SwitchDates is filled from all of the user's stored contents plus the repository's
            // current CPD year.
            SwitchDates = GetAllDistinctCPDYears();

        }

        public DelegateCommand SelectCPDYear { get; set; }
        public DelegateCommand ChangeCPDYear { get; set; }
        public DelegateCommand SwitchToActiveCPDYear { get; set; }

        public ProfileSection SectionFormal
        {
            get => _sectionFormal;
            set => SetProperty(ref _sectionFormal, value);
        }

        public ProfileSection SectionInformal
        {
            get => _sectionInformal;
            set => SetProperty(ref _sectionInformal, value);
        }

        public ObservableCollectionFast<int> SwitchDates
        {
            get => _switchDates;
            set => SetProperty(ref _switchDates, value);
        }

        public bool IsTheCurrentCPDYearTheActiveOne
        {
            get => _isTheCurrentCPDYearTheActiveOne;
            set => SetProperty(ref _isTheCurrentCPDYearTheActiveOne, value);
        }

        private int yearSelectedIndex;
        public int YearSelectedIndex
        {
            get { return yearSelectedIndex; }
            set
            {
                // The index points into SwitchDates, which is sorted ascending, so index 0 is the
                // earliest year. Any exception from the lookup or the save is swallowed and the
                // page is refreshed anyway. This path leaves IsTheCurrentCPDYearTheActiveOne
                // unchanged.
                yearSelectedIndex = value;
                AppUser currentUser = _contentRepository.GetCurrentUser();

                try
                {
                    currentUser.CPDYear = SwitchDates.GetItem(yearSelectedIndex).ToString();
                    _contentRepository.SaveUserInfo(currentUser);
                }
                catch (Exception) { }

                RefreshPage();
            }
        }

        internal override void InitSections()
        {
            // The labels are assigned before the three sections are built from their form types.
            TypeToNamesMap = new Dictionary<FormType, string>
            {
                { FormType.Formal, "Formal (Min 5 points per year)" },
                { FormType.Informal, "Informal (Min 5 points per year)" },
                { FormType.NotesBookmarks, "My saved bookmarks and notes" }
            };
            SectionFormal = InitSectionOfType(FormType.Formal);
            SectionInformal = InitSectionOfType(FormType.Informal);
            SectionNotes = InitSectionOfType(FormType.NotesBookmarks);
        }
        public override void OnNavigatingTo(INavigationParameters parameters)
        {
        }

        private void DoSwitchToActiveCPDYear()
        {
            AppUser currentUser = _contentRepository.GetCurrentUser();

            try
            {
                // The flag is set and the page refreshed only after the save succeeds. A failure
                // is logged and leaves the flag unchanged, though the in-memory user already holds
                // the active year.
                currentUser.CPDYear = currentUser.ActiveCPDYear;
                _contentRepository.SaveUserInfo(currentUser);
                IsTheCurrentCPDYearTheActiveOne = true;
                RefreshPage();
            }
            catch (Exception exc)
            {
                _errorLog.PostErrorMessage(_contentRepository, "There was a prolem switching CPD year: " + exc.Message, exc.StackTrace);
            }

        }
        private void ChangeCPDYearAndReloadPage(string selectedYear)
        {
            AppUser currentUser = _contentRepository.GetCurrentUser();

            try
            {
                currentUser.CPDYear = selectedYear;
                _contentRepository.SaveUserInfo(currentUser);
                // For example, picking any year other than ActiveCPDYear sets the flag false, and
                // SwitchToActiveCPDYear later sets it back to true.
                if (currentUser.ActiveCPDYear == currentUser.CPDYear)
                {
                    IsTheCurrentCPDYearTheActiveOne = true;
                }
                else
                {
                    IsTheCurrentCPDYearTheActiveOne = false;
                }
                RefreshPage();
            }
            catch (Exception exc)
            {
                _errorLog.PostErrorMessage(_contentRepository, "There was a prolem switching CPD year: " + exc.Message, exc.StackTrace);
            }

            
        }
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            if (parameters.ContainsKey(KEY_SHOULD_UPDATE_USER) && (bool)parameters[KEY_SHOULD_UPDATE_USER])
            {
                InitUserInfo();
            }

            if (parameters.ContainsKey(KEY_SHOULD_UPDATE_SECTIONS) && (bool)parameters[KEY_SHOULD_UPDATE_SECTIONS])
            {
                InitSections();
            }

            // Points are recomputed on every arrival while a user is loaded, even when neither
            // flag is passed.
            if (User != null)
            {
                UserOvelallPoints = CalculateUserOverallPoints(); 
            }
        }

        private void DoShowAvailableYearsSelectList()
        {
        }

        private void DoChangeCPDYear()
        {
            // The year comes from SwitchDates at the current index. The YearSelectedIndex setter
            // has already saved it; this call saves it again and also updates
            // IsTheCurrentCPDYearTheActiveOne.
            ChangeCPDYearAndReloadPage(SwitchDates.GetItem(YearSelectedIndex).ToString());
        }

        public override void DoShowComponentInfo(string obj)
        {
            var parameter = new NavigationParameters
				{
					{ "helpPageType", "cpdInfoPage" }
				};
			 // The obj argument is ignored, and the navigation task is not awaited.
			 _navigationService.NavigateAsync("HelpPage", parameter);
        }

        protected float CalculateUserOverallPoints()
        {
            List<UserContent> userContents = _contentRepository.GetUserContentForUserId(User.Id);
            float pointsToBeReturned = 0;
            try
            {
                foreach (UserContent userContent in userContents)
                {
                    List<LearningQuestionAnswer> learningQuestionAnswers = JsonConvert.DeserializeObject<List<LearningQuestionAnswer>>(userContent.Content);
                    // Entries without an Id "0" answer carry no points and are skipped before
                    // their date is read.
                    string pointsString = learningQuestionAnswers.FirstOrDefault(x => x.Id == "0")?.Answer;

                    if (pointsString == null)
                        continue;

                    string cpdYearFromContent = learningQuestionAnswers.FirstOrDefault(x => x.Id == "14")?.Answer;
					DateTime cpdYearFromContentDateTime;
                    // Only entries whose Id "14" answer parses as a date in the selected CPDYear
                    // count. For example, an entry with points "2.5" dated in that year adds 2.5,
                    // while the same entry dated in another year adds nothing. User.CPDYear is
                    // parsed only after the date parses.
                    if (DateTime.TryParse(cpdYearFromContent, out cpdYearFromContentDateTime) && cpdYearFromContentDateTime.Year == int.Parse(User.CPDYear))
                    {
                        pointsToBeReturned += float.Parse(pointsString);
                    }
                }
            }
            catch (Exception exc)
            {
                // Any exception, such as content that is not an answer list or points that are not
                // a number, ends the loop, but the sum gathered so far is still returned.
                _errorLog.PostErrorMessage(_contentRepository, exc.Message, exc.StackTrace);
            }

            return pointsToBeReturned;
        }

        private ObservableCollectionFast<int> GetAllDistinctCPDYears()
        {
            List<UserContent> userContents = _contentRepository.GetUserContentForUserId(User.Id);
            List<int> distinctYears = new List<int>();

            try
            {
                foreach (UserContent userContent in userContents)
                {
                    List<LearningQuestionAnswer> learningQuestionAnswers =
                        JsonConvert.DeserializeObject<List<LearningQuestionAnswer>>(userContent.Content);

                    string cpdYearFromContent = learningQuestionAnswers.FirstOrDefault(x => x.Id == "14")?.Answer;

					if (DateTime.TryParse(cpdYearFromContent, out DateTime cpdYearDateTime) && !distinctYears.Contains(cpdYearDateTime.Year))
                    {
                        distinctYears.Add(cpdYearDateTime.Year);
                    }
                }

                // The repository's current CPD year is offered even when no content is dated in
                // it. For example, contents in two other years plus the active year give three
                // entries.
                int activeYear = int.Parse(_contentRepository.GetCurrentUserCPDYear());

                if (!distinctYears.Contains(activeYear))
                {
                    distinctYears.Add(activeYear);
                }
            }
            catch (Exception exc)
            {
                // After an exception, the years found so far are still returned, possibly without
                // the active year.
                _errorLog.PostErrorMessage(_contentRepository, exc.Message, exc.StackTrace);
            }

            // The list is sorted ascending, which is the order YearSelectedIndex indexes into.
            return new ObservableCollectionFast<int>(distinctYears.OrderBy(x => x));
        }

        /// <summary>
        /// InitUserInfo runs first, the points are then computed from whatever User holds, and only
        /// then are the sections rebuilt.
        /// </summary>
        private void RefreshPage(bool reloadPicker = false)
        {
            InitUserInfo();
            UserOvelallPoints = CalculateUserOverallPoints();
            InitSections();
        }
    }
}
