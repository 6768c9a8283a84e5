/*
 * Backs the user profile page. It loads the current user, builds six profile sections with one
 * collapsible group each, and exposes commands that navigate to editing, record options, export
 * and info pages. The constructor runs InitUserInfo, InitCommands and InitSections in that order,
 * and OnNavigatedTo can rerun the first or the last of these when the caller sets the matching
 * flag. Each group starts empty. Tapping it runs DoExpandClicked, which clears the group and
 * refills it through GetChildItems using the group's Id, so the Id set in InitSectionOfType must
 * match the case labels in PopulateCategoryItems.
 */
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Models.Analytic;
using BRINOFEN.Base.Models.Enums;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Plugin.Popups;
using Prism.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using BRINOFEN.Base.Models.Structure;
using System.Linq;
using BRINOFEN.Base.Models.Content.Learning;

namespace BRINOFEN.Base.ViewModels.Auxiliary.User
{
	public partial class ProfilePageViewModel : ViewModels.MasterDetailRoot.BaseViewModel
    {
        private readonly Repository _contentRepository;
        private readonly IPageDialogService _dialogService;
        
        public const string PAGE_NAME = "UserProfilePage";

        /// <summary>
        /// Pages navigating back here set these keys to a boxed bool, and OnNavigatedTo refreshes
        /// the user or the sections when the value is true.
        /// </summary>
        public const string KEY_SHOULD_UPDATE_USER = "key_update_user";
        public const string KEY_SHOULD_UPDATE_SECTIONS = "key_update_sections";
        /// <summary>
        /// These are the values DoShowComponentInfo compares its command parameter against.
        /// </summary>
        private const string COMPONENT_EXPORT = "export";
        private const string COMPONENT_NEW_RECORD = "newrecord";

        private AppUser _user;
        private bool _hideForSubscribers;

        /// <summary>
        /// Maps each of the six section types to the title shown on its group. It must be filled
        /// before InitSectionOfType runs, because a missing key throws KeyNotFoundException.
        /// </summary>
        private Dictionary<FormType, string> TypeToNamesMap;

        public ProfilePageViewModel(
            INavigationService navigationService,
            IPageDialogService dialogService,
            Repository contentRepository) : base(navigationService)
        {
            _contentRepository = contentRepository;
            _dialogService = dialogService;

            // InitSections runs last, but it does not depend on the user. InitCommands must run
            // before the view binds, or the command properties are still null.
            InitUserInfo();
            InitCommands();
            InitSections();
        }

        #region public properties
        public AppUser User
        {
            get => _user;
            set => SetProperty(ref _user, value);
        }

        public bool HideForSubscribers
        {
            get => _hideForSubscribers;
            set => SetProperty(ref _hideForSubscribers, value);
        }

        /// <summary>
        /// Replaced on every InitSectionOfType call, so after InitSections it holds the single
        /// group built for the last section.
        /// </summary>
        private ItemsChangeObservableCollection<NewGrouping<LearningItemGroup, ExpandableProfileItem>> _categories;
        public ItemsChangeObservableCollection<NewGrouping<LearningItemGroup, ExpandableProfileItem>> Categories
        {
            get => _categories;
            set => SetProperty(ref _categories, value);
        }

        private ExpandableProfileItem _selectedMenuItem;
        public ExpandableProfileItem SelectedMenuItem
        {
            get => _selectedMenuItem;
            // Clears the old item's Selected flag before the swap and sets the new one's after it,
            // so at most one item stays marked. Assigning the current item again unmarks it and
            // then marks it again, ending with it selected; assigning null leaves nothing marked.
            set
            {
                if (_selectedMenuItem != null)
                    _selectedMenuItem.Selected = false;
                SetProperty(ref _selectedMenuItem, value);

                if (_selectedMenuItem != null)
                    _selectedMenuItem.Selected = true;
            }
        }

        private ProfileSection _sectionPlanned;
        public ProfileSection SectionPlanned
        {
            get => _sectionPlanned;
            set => SetProperty(ref _sectionPlanned, value);
        }

        private ProfileSection _sectionUnplanned;
        public ProfileSection SectionUnplanned
        {
            get => _sectionUnplanned;
            set
            {
                SetProperty(ref _sectionUnplanned, value);
            }
        }

        private ProfileSection _sectionMcqModules;
        public ProfileSection SectionMcqModules
        {
            get => _sectionMcqModules;
            set => SetProperty(ref _sectionMcqModules, value);
        }

        private ProfileSection _sectionPeerDiscussion;
        public ProfileSection SectionPeerDiscussion
        {
            get => _sectionPeerDiscussion;
            set => SetProperty(ref _sectionPeerDiscussion, value);
        }

        private ProfileSection _sectionReflectiveAccount;
        public ProfileSection SectionReflectiveAccount
        {
            get => _sectionReflectiveAccount;
            set => SetProperty(ref _sectionReflectiveAccount, value);
        }

        private ProfileSection _sectionNotes;
        public ProfileSection SectionNotes
        {
            get => _sectionNotes;
            set => SetProperty(ref _sectionNotes, value);
        }

        private ProfileSectionTest _dummyDataTestObj;
        public ProfileSectionTest DummyDataTestObj
        {
            get => _dummyDataTestObj;
            set => SetProperty(ref _dummyDataTestObj, value);
        }

        public DelegateCommand EditProfile { get; set;}
        public DelegateCommand ClosePage { get; set;}
        public DelegateCommand ExportSummary { get; set; }
        public DelegateCommand<string> OpenComponentInfo { get; set;}
        public DelegateCommand SimpleExpandClicked { get; set;}
        public DelegateCommand AddNewRecord { get; set;}

        #endregion

        /// <summary>
        /// The parameters must be non-null, since ContainsKey is called on them directly. Each
        /// present flag must be a boxed bool, and when both are true the user is refreshed before
        /// the sections.
        /// </summary>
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
           
        }



        #region helpers

        private void InitUserInfo()
        {            
            // Reads the user through the static accessor on BRINOFEN.Base.MXRepo.Repository rather
            // than the injected repository. The flag is computed before the null fallback: a
            // LoginType of "Subscriber" gives true, while a null user or null LoginType gives
            // false.
            User = BRINOFEN.Base.MXRepo.Repository.GetCurrentUser();
            HideForSubscribers = User?.LoginType?.ToLower() == "subscriber" ? true : false;
            // The empty AppUser stands in for a null user, so bindings and DoExportSummary can
            // dereference User without a null check.
            if (User == null)
                User = new AppUser();
         
        }

        private void InitCommands()
        {
            OpenComponentInfo = new DelegateCommand<string>(DoShowComponentInfo);
            ExportSummary = new DelegateCommand(DoExportSummary);
            ClosePage = new DelegateCommand(DoClosePageAsync);
            AddNewRecord = new DelegateCommand(DoOpenRecordOptionsAsync);
            EditProfile = new DelegateCommand(DoOpenEditProfileAsync);
            // ExpandClicked receives the tapped group and ItemClicked receives the tapped row, and
            // both handlers are async void.
            ExpandClicked = new DelegateCommand<NewGrouping<LearningItemGroup, ExpandableProfileItem>>(DoExpandClicked);
            ItemClicked = new DelegateCommand<ExpandableProfileItem>(DoItemClicked);
        }

        private void InitSections()
        {
            // Rebuilt on every call, so a refresh from OnNavigatedTo starts from the same six
            // titles.
            TypeToNamesMap = new Dictionary<FormType, string> {
                { FormType.PlannedLearning, "Planned Learning"},
                { FormType.UnplannedLearning,"Unplanned Learning"},
                { FormType.MCQ,"MCQ Modules"},
                { FormType.PeerDiscussion, "Peer Discussion"},
                { FormType.ReflectiveAccount, "Reflective Account"},
                { FormType.NotesBookmarks, "My saved bookmarks and notes"}
            };

            // Each call builds a new group instance, so expanding one section fills only that
            // section's own group.
            SectionPlanned = InitSectionOfType(FormType.PlannedLearning);
            SectionUnplanned = InitSectionOfType(FormType.UnplannedLearning);
            SectionMcqModules = InitSectionOfType(FormType.MCQ);
            SectionPeerDiscussion = InitSectionOfType(FormType.PeerDiscussion);
            SectionReflectiveAccount = InitSectionOfType(FormType.ReflectiveAccount);
            SectionNotes = InitSectionOfType(FormType.NotesBookmarks);
        }

        private ProfileSection InitSectionOfType(FormType formType)
        {

            ProfileSection section = new ProfileSection();
            // The group Id is formType.ToString(); for example, FormType.MCQ gives "MCQ", which is
            // the case label PopulateCategoryItems switches on. The group starts unselected with
            // an empty item list.
            Categories = new ItemsChangeObservableCollection<NewGrouping<LearningItemGroup, ExpandableProfileItem>>
            {
                new NewGrouping<LearningItemGroup, ExpandableProfileItem>(
                    new LearningItemGroup {
                        Category = new LearningItem{
                            Id = formType.ToString(),
                            Title = TypeToNamesMap[formType]},
                        Selected = false
                    },
                    new List<ExpandableProfileItem>()) };

            // Clears the section's list and then copies in the single group just placed in
            // Categories, so the section and Categories hold the same group object.
            section.Categories.Clear();
            foreach (var category in Categories)
            {
                section.Categories.Add(category);
            }

            return section;
        }

        #endregion

        #region commands

        private async void DoExpandClicked(NewGrouping<LearningItemGroup, ExpandableProfileItem> category)
        {
            // Selected is set before the load and again after the await, so the group ends marked
            // selected whatever happened to the flag while its items loaded.
            category.Key.Selected = true;
            await PopulateCategoryItems(category);
            category.Key.Selected = true;
        }

        private async void DoItemClicked(ExpandableProfileItem item)
        {
            // A record opens in its form, an MCQ in its result.
            await TappedRecord(item);
        }

        /// <summary>
        /// Looks the group up by Id in Categories, not by reference. Because Categories ends up
        /// holding only the last section built, any other Id finds the tapped group itself.
        /// </summary>
        private async Task PopulateCategoryItems(NewGrouping<LearningItemGroup, ExpandableProfileItem> category)
        {            
            var profileCategory = Categories
                .FirstOrDefault(c => c.Key.Category.Id == category.Key.Category.Id) ?? category;            
            // Clearing before the await empties the group while items are fetched. Each expand
            // reloads from scratch, so repeated taps do not duplicate rows.
            profileCategory.Clear();
            // Every case fetches with the same Id and appends the results. An Id outside the six
            // labels leaves the group empty.
            switch(category.Key.Category.Id)
            {
                case "PlannedLearning":
                    var plannedItems= await GetChildItems(category.Key.Category.Id);
                    foreach (var item in plannedItems)
                    {
                        profileCategory.Add(item);
                    }
                    break;

                case "UnplannedLearning":
                    var unplannedItems = await GetChildItems(category.Key.Category.Id);
                    foreach (var item in unplannedItems)
                    {
                        profileCategory.Add(item);
                    }
                    break;                

                case "MCQ":
                    var mcq = await GetChildItems(category.Key.Category.Id);
                    foreach (var item in mcq)
                    {
                        profileCategory.Add(item);
                    }
                    break;

                case "PeerDiscussion":
                    var peerDiscussionItems = await GetChildItems(category.Key.Category.Id);
                    foreach (var item in peerDiscussionItems)
                    {
                        profileCategory.Add(item);
                    }
                    break;

                case "ReflectiveAccount":
                    var reflectiveAccountItems = await GetChildItems(category.Key.Category.Id);
                    foreach (var item in reflectiveAccountItems)
                    {
                        profileCategory.Add(item);
                    }
                    break;

                case "NotesBookmarks":
                    var notesBookmarksItems = await GetChildItems(category.Key.Category.Id);
                    // This second Clear has no effect, because the group was already cleared
                    // above.
                    profileCategory.Clear();
                    foreach (var item in notesBookmarksItems)
                    {
                        profileCategory.Add(item);
                    }
                    break;
            }  
        }

        private void DoShowComponentInfo(string obj)
        {
            // An unrecognised value still opens the info page, with an empty title and message. A
            // null obj throws on Equals.
            string message = string.Empty;
            string title = string.Empty;

            if (obj.Equals(COMPONENT_EXPORT))
            {
                title = "Export Summary";
                message = "Send your CPD records by email. We recommend you send your records to your email account on a regular basis.";
            }
            else if (obj.Equals(COMPONENT_NEW_RECORD))
            {
                title = "Add new record";
                message = "Add a new record which is not linked to an article.";
            }

            //open popup
            var navigationParams = new NavigationParameters();
            navigationParams.Add("key_message", message);
            navigationParams.Add("key_title", title);
            // The navigation task is not awaited, so the method returns before the info page is
            // shown.
            _navigationService.NavigateAsync("GenericInfoPage", navigationParams);
        }

        /// <summary>
        /// Only members for whom IsValmemex() holds reach the export page. Other users get no
        /// response. NumAccruedPoints.Value throws if it holds no value.
        /// </summary>
        private async void DoExportSummary()
        {
            if (_dialogService == null)
                return;

            if (User.IsValmemex())
            {
                // The key must match the one ExportSummaryPageViewModel.OnNavigatedTo reads.
                await _navigationService.NavigateAsync("ExportSummaryPage", new NavigationParameters
                {
                    { "UserOvelallPoints", User.NumAccruedPoints.Value}
                });
            }
           
        }

        private async void DoClosePageAsync()
        {
            await _navigationService.GoBackAsync();
        }

        private async void DoOpenRecordOptionsAsync()
        {
            await _navigationService.NavigateAsync("CpdOptionsPage");
        }

        private async void DoOpenEditProfileAsync()
        {
            await _navigationService.NavigateAsync(EditProfilePageViewModel.PAGE_NAME);
        }

        #endregion


    }
}
