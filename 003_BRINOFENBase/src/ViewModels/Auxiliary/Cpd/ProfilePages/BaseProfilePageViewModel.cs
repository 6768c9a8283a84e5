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

	public abstract class BaseProfilePageViewModel : BaseViewModel

    {
        public Dictionary<FormType, string> TypeToNamesMap;
        public const string PAGE_NAME = "ProfilePage";
        public const string KEY_SHOULD_UPDATE_USER = "key_update_user";
        public const string KEY_SHOULD_UPDATE_SECTIONS = "key_update_sections";

        AppUser _user;
        float _userOveralPoints;
        ProfileSection _sectionPlanned;
        ProfileSection _sectionUnplanned;
        ProfileSection _sectionMcqModules;
        ProfileSection _sectionPeerDiscussion;
        ProfileSection _sectionReflectiveAccount;
        ProfileSection _sectionNotes;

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
				return _userOveralPoints;
			}
			set
			{
				SetProperty(ref _userOveralPoints, value);
			}
		}

        internal abstract void InitSections();

        public BaseProfilePageViewModel(INavigationService navigationService, Repository contentRepository, IPageDialogService dialogService) : base(navigationService)
        {
            _contentRepository = contentRepository;

			_dialogService = dialogService;
			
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
			User = _contentRepository.GetCurrentUser();

			if (User == null)
			{
				User = new AppUser();
			}
		}

		void InitCommands()
		{
			OpenComponentInfo = new DelegateCommand<string>(DoShowComponentInfo);

			ExportSummary = new DelegateCommand(DoExportSummary);

			ClosePage = new DelegateCommand(DoClosePageAsync);

			AddNewRecord = new DelegateCommand(DoOpenRecordOptionsAsync);

			EditProfile = new DelegateCommand(DoOpenEditProfileAsync);

			ExpandClicked = new DelegateCommand<NewGrouping<LearningItemGroup, ExpandableProfileItem>>(DoExpandClicked);
			ItemClicked = new DelegateCommand<ExpandableProfileItem>(DoItemClicked);
		}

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

			section.Categories.Clear();
            
			foreach (var item in Categories)
			{
				section.Categories.Add(item);
			}

			return section;
        }
        
		async void DoExpandClicked(NewGrouping<LearningItemGroup, ExpandableProfileItem> category)
		{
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

		void DoItemClicked(ExpandableProfileItem title)
		{
			OpenRespectiveForm(title);
        }

		async Task PopulateCategoryItems(NewGrouping<LearningItemGroup, ExpandableProfileItem> category)
		{
			category.Clear();

			var list = await GetChildItems(category.Key.Category?.ParentId);

			if (list != null)
			{
				var formType = category.Key.Category.Id.ToFormTypeEnum();

                List<LearningQuestionAnswer> formAnswers = _contentRepository.GetUsersFormAnswer(formType);

				foreach (var item in list)
				{
                    switch (formType){
                    case FormType.PLAN:
                        var foundAnswerPlanned = formAnswers.FirstOrDefault(x => x.Id == "14");
                        item.AnswerSelected = foundAnswerPlanned?.AnswerSelected;
                        item.AnswerSelectedId = foundAnswerPlanned?.AnswerSelectedId;
                        break;
                    case FormType.DIS:
                        var foundAnswerMCQModules = formAnswers.FirstOrDefault(x => x.Id == "54");
                        item.AnswerSelected = foundAnswerMCQModules?.AnswerSelected;
                        item.AnswerSelectedId = foundAnswerMCQModules?.AnswerSelectedId;
                        break;
                    case FormType.UNP:
                        var foundAnswerUnplanned = formAnswers.FirstOrDefault(x => x.Id == "14");
                        item.AnswerSelected = foundAnswerUnplanned?.AnswerSelected;
                        item.AnswerSelectedId = foundAnswerUnplanned?.AnswerSelectedId;
                        break;
                    case FormType.PEER:
                        var foundAnswerPeer = formAnswers.FirstOrDefault(x => x.Id == "68");
                        item.AnswerSelected = foundAnswerPeer?.AnswerSelected;
                        item.AnswerSelectedId = foundAnswerPeer?.AnswerSelectedId;
                        break;
                    case FormType.REF:
                        var foundAnswerReflective = formAnswers.FirstOrDefault(x => x.Id == "66");
                        item.AnswerSelected = foundAnswerReflective?.AnswerSelected;
                        item.AnswerSelectedId = foundAnswerReflective?.AnswerSelectedId;
                        break;
                    }
					category.Add(item);
				}
			}
		}

        public async Task<List<ExpandableProfileItem>> GetChildItems(string id)
		{
            var childItems = new List<ExpandableProfileItem>();

			var learningPathItems = _contentRepository.GetLearningPathItemsWithParentId(id);
			var formItems = _contentRepository.GetFormItemsWithParentId(id);

			if (learningPathItems.Count > 0)
			{
				learningPathItems.ForEach(x =>
				{
					var expandableItem = new ExpandableProfileItem
					{
						Title = x.Title,
						ParentId = x.ParentId,
                        Category = x
					};

					childItems.Add(expandableItem);
				});
			}

			if(formItems.Count > 0)
			{
				formItems.ForEach(x =>
				{
					var expandableItem = new ExpandableProfileItem
					{
						Title = x.Title,
						ParentId = x.ParentId,
                        Category = x
					};

					childItems.Add(expandableItem);
				});
			}

			return childItems;
		}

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

		void OpenFormForType(FormType formType)
		{
            EditFormFormDataSource dataSource = new EditFormFormDataSource
            {
                FormType = formType
            };

			NavigationParameters parameters = new NavigationParameters();
			parameters.Add("key_data", dataSource);
            parameters.Add("key_form_type", formType);
			_navigationService.NavigateAsync("FormEditPage", parameters);
		}

        void DoOpenEditProfileAsync()
        {
            NavigationParameters parameters = new NavigationParameters();
            parameters.Add("key_user", User);
            _navigationService.NavigateAsync(CpdEditProfilePage.PAGE_NAME, parameters);
        }

        private void OpenRespectiveForm(ExpandableProfileItem title)
        {
            if (title != null)
            {
                switch (title.Category.TargetType)
                {
                    case LearningPathTargetType.FORM:
                        if (!string.IsNullOrWhiteSpace(title.Category.Id))
                        {
                            var dataSource = new EditFormFormDataSource();

                            var learningPathItemId = title.Category.Id;
                            var formType = title.ParentId.ToFormTypeEnum();

                            dataSource.ItemId = learningPathItemId;
                            dataSource.FormType = formType;

                            NavigationParameters parameters = new NavigationParameters();

                            parameters.Add("key_data", dataSource);

                            parameters.Add("key_form_type", formType);
                            _navigationService.NavigateAsync(FormEditPage.PAGE_NAME, parameters);
                        }
                        break;
                    case LearningPathTargetType.URL:
                        NavigationParameters naviParameters = new NavigationParameters();
                        /*
                         * If the the Expand Content is from "MCQ Modules"
                         * then in the "MODULES TO COMPLETE" menu parameters value should be "PLAN"
                         * the corresponding bool value should be true
                         */
                        if (title.ParentId != null && title.ParentId == LearningConstants.MCQ_LEARNING_PATH_ID)
                        {
                            naviParameters.Add("key_backpage_PLAN", true);
                        }
                        else
                        {
                            naviParameters.Add("key_backpage_PLAN", false);
                        }

                        naviParameters.Add("key_selected", title.Category); 
                        _navigationService.NavigateAsync(ContentDetailPage.PAGE_NAME, naviParameters);
                        break;
                }
            }
        }
    }

}
