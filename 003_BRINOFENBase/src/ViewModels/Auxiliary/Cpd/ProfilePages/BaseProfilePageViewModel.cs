/*
 * Base for profile page view models. In the constructor it loads the current user from the
 * repository, wires the page commands, and then has subclasses build their sections through
 * InitSections. InitSectionOfType builds each section as one collapsible category, and that
 * category's items are loaded only when it is first expanded. The SelectedMenuItem setter copies
 * the current selection onto each item's Selected flag, and the commands open the info, export,
 * record and edit-profile pages by name, passing values as navigation parameters.
 */
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Models.Structure;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading.Tasks;
using Prism.Modularity;
using Prism.Services;
using Xamarin.Forms;
using Prism.Commands;
using Prism.Navigation;

namespace BRINOFEN.Base.ViewModels.Auxiliary.Cpd.ProfilePages
{

	public abstract partial class BaseProfilePageViewModel : BaseViewModel

    {
        /// <summary>
        /// Maps each form type to the title of its section category. InitSectionOfType indexes it
        /// directly, so it needs an entry for every type passed there. It must be filled before
        /// InitSections runs, for example by a subclass field initializer or inside InitSections
        /// itself, because a subclass constructor body runs only after this base constructor.
        /// </summary>
        public Dictionary<FormType, string> TypeToNamesMap;
        public const string PAGE_NAME = "ProfilePage";
        public const string KEY_SHOULD_UPDATE_USER = "key_update_user";
        public const string KEY_SHOULD_UPDATE_SECTIONS = "key_update_sections";

        AppUser _user;
        float _userOverallPoints;
        ProfileSection _sectionPlanned;
        ProfileSection _sectionUnplanned;
        ProfileSection _sectionMcqModules;
        ProfileSection _sectionPeerDiscussion;
        ProfileSection _sectionReflectiveAccount;
        ProfileSection _sectionNotes;

        /// <summary>
        /// These are the values the view passes as the OpenComponentInfo parameter to choose which
        /// help text DoShowComponentInfo shows.
        /// </summary>
        const string COMPONENT_EXPORT = "export";
        const string COMPONENT_NEW_RECORD = "newrecord";

        Repository _contentRepository;
        IPageDialogService _dialogService;

        public DelegateCommand EditProfile { get; set; }
        public DelegateCommand ClosePage { get; set; }
        public DelegateCommand ExportSummary { get; set; }
        public DelegateCommand<string> OpenComponentInfo { get; set; }
        public DelegateCommand AddNewRecord { get; set; }

		public ProfileSection SectionPlanned
        {
			get
			{
				return _sectionPlanned;
			}
			set
			{
				SetProperty(ref _sectionPlanned, value);
			}
        }

		public ProfileSection SectionUnplanned
        {
			get
			{
				return _sectionUnplanned;
			}
			set
			{
				SetProperty(ref _sectionUnplanned, value);
			}
		}

        public ProfileSection SectionMcqModules
        {
            get
            {
                return _sectionMcqModules;
            }
            set
            {
                SetProperty(ref _sectionMcqModules, value);
            }
        }

        public ProfileSection SectionPeerDiscussion
        {
            get
            {
                return _sectionPeerDiscussion;
            }
            set
            {
                SetProperty(ref _sectionPeerDiscussion, value);
            }
        }

        public ProfileSection SectionReflectiveAccount
        {
            get
            {
                return _sectionReflectiveAccount;
            }
            set
            {
                SetProperty(ref _sectionReflectiveAccount, value);
            }
        }

        public ProfileSection SectionNotes
        {
            get
            {
                return _sectionNotes;
            }
            set
            {
                SetProperty(ref _sectionNotes, value);
            }
        }

		public AppUser User
		{
			get
			{
				return _user;
			}
			set
			{
				SetProperty(ref _user, value);
			}
		}

		public float UserOvelallPoints
		{
			get
			{
				return _userOverallPoints;
			}
			set
			{
				SetProperty(ref _userOverallPoints, value);
			}
		}

        /// <summary>
        /// Called from the base constructor, so it runs before the subclass constructor body. It
        /// can rely only on field initializers and on what InitUserInfo and InitCommands have
        /// already set.
        /// </summary>
        internal abstract void InitSections();

        public BaseProfilePageViewModel(INavigationService navigationService, Repository contentRepository, IPageDialogService dialogService) : base(navigationService)
        {
            _contentRepository = contentRepository;

			_dialogService = dialogService;
			
			// The order matters because sections may read User and the commands, so those are set
			// first. Any exception, including a missing TypeToNamesMap entry inside InitSections,
			// is swallowed. The view model is then left partly initialised instead of failing to
			// construct.
			try
			{
				InitUserInfo();
				InitCommands();
				InitSections();
			}
			catch (Exception)
			{
			}
		}

		ItemsChangeObservableCollection<NewGrouping<LearningItemGroup, ExpandableProfileItem>> _categories;
		public ItemsChangeObservableCollection<NewGrouping<LearningItemGroup, ExpandableProfileItem>> Categories
		{
			get
			{
				return _categories;
			}
			set
			{
				SetProperty(ref _categories, value);
			}
		}

		ExpandableProfileItem _selectedMenuItem;
		public ExpandableProfileItem SelectedMenuItem
		{
			get
			{
				return _selectedMenuItem;
			}
			set
			{
				// Clears Selected on the outgoing item before the swap and sets it on the incoming
				// one afterwards, so the flag follows whatever is assigned here. Assigning null
				// just deselects the previous item.
				if (_selectedMenuItem != null)
				{
					_selectedMenuItem.Selected = false;
				}

				SetProperty(ref _selectedMenuItem, value);

				if (_selectedMenuItem != null)
				{
					_selectedMenuItem.Selected = true;
				}
			}
		}

		protected void InitUserInfo()
		{
			// GetCurrentUser can return null. In that case an empty AppUser is used, so User
			// bindings and the edit-profile parameter never see null.
			User = _contentRepository.GetCurrentUser();

			if (User == null)
			{
				User = new AppUser();
			}
		}

		void InitCommands()
		{
			OpenComponentInfo = new DelegateCommand<string>(DoShowComponentInfo);

			// These async lambdas become async void delegates. The command returns at the first
			// incomplete await, and later exceptions do not reach the caller.
			ExportSummary = new DelegateCommand(async () => await SubmitForReviewAsync());

			ClosePage = new DelegateCommand(DoClosePageAsync);

			AddNewRecord = new DelegateCommand(async () => await NavigateToNewRecordAsync(null));

			EditProfile = new DelegateCommand(DoOpenEditProfileAsync);

			ExpandClicked = new DelegateCommand<NewGrouping<LearningItemGroup, ExpandableProfileItem>>(DoExpandClicked);
			ItemClicked = new DelegateCommand<ExpandableProfileItem>(DoItemClicked);
		}

		/// <summary>
		/// Each call replaces the shared Categories property with a new one-group collection. After
		/// InitSections builds several sections, Categories therefore holds only the group of the
		/// last type. The group uses the enum member's name as Id and the mapped title, starts
		/// unselected with an empty item list, and the same group object is added to the returned
		/// section.
		/// </summary>
		public ProfileSection InitSectionOfType(FormType formType)
        {
			var section = new ProfileSection();

			Categories = new ItemsChangeObservableCollection<NewGrouping<LearningItemGroup, ExpandableProfileItem>>()
			{
				new NewGrouping<LearningItemGroup, ExpandableProfileItem>(new LearningItemGroup
				{
					Category =  new LearningItem()
					{
						Id = formType.ToString(),
						Title = TypeToNamesMap[formType]
					},
					Selected = false,
				}, new List<ExpandableProfileItem>())
			};

			// Empties whatever categories a new ProfileSection starts with, so the section ends up
			// holding only this one group.
			section.Categories.Clear();
            
			foreach (var item in Categories)
			{
				section.Categories.Add(item);
			}

			return section;
        }
        
		async void DoExpandClicked(NewGrouping<LearningItemGroup, ExpandableProfileItem> category)
		{
			// Works as a toggle. An open group that already has items collapses. A closed group,
			// or an open one that is still empty, gets its items from PopulateCategoryItems and is
			// then marked open. Setting Selected after the await means the group opens only once
			// loading finishes. A null category or key does nothing.
			if (category != null && category.Key != null)
			{

				if (category.Key.Selected != false && category.IsEmpty == false)
				{
					category.Key.Selected = false;
				}
				else
				{
					await PopulateCategoryItems(category);

					category.Key.Selected = true;
				}
			}
		}

		void DoItemClicked(ExpandableProfileItem item)
		{
			OnGenericSelected(item);
        }

        /// <summary>
        /// Any value other than the two component keys sends an empty title and message to
        /// GenericInfoPage. A null argument throws on the Equals call.
        /// </summary>
        public virtual void DoShowComponentInfo (string obj)
		{
			string message = string.Empty;
			string title = string.Empty;

			if (obj.Equals(BaseProfilePageViewModel.COMPONENT_EXPORT))
			{
				title = "Export Summary";
				message = "Send your CPD records by email. We recommend you send your records to your email account on a regular basis.";
			}
			else if (obj.Equals(BaseProfilePageViewModel.COMPONENT_NEW_RECORD))
			{
				title = "Add new record";
				message = "Add a new record which is not linked to an article.";
			}

			NavigationParameters parameters = new NavigationParameters();
            parameters.Add("key_message", message);
            parameters.Add("key_title", title);
			_navigationService.NavigateAsync("GenericInfoPage", parameters);
		}

        void DoExportSummary()
        {
            _navigationService.NavigateAsync("CpdExportPage");
		}

        void DoClosePageAsync()
        {
            _navigationService.GoBackAsync();
        }
               
		void DoOpenRecordOptionsAsync()
		{
            _navigationService.NavigateAsync("CpdRecordSelectPage");
		}

        void DoOpenEditProfileAsync()
        {
            NavigationParameters parameters = new NavigationParameters();
            parameters.Add("key_user", User);
            _navigationService.NavigateAsync("EditProfilePage", parameters);
        }

    }

}
