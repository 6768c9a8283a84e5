/*
 * A profile page view model whose only section is the user's saved bookmarks and notes. It builds
 * that section through the base class's InitSectionOfType and reloads bookmarks on every
 * navigation into the page. OnNavigatedTo refreshes user info or sections only when the matching
 * boolean flags are passed. Its info action opens the help page in CPD-info mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using FFImageLoading.Forms;
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Models.Structure;
using BRINOFEN.Base.Models.Util;
using BRINOFEN.Base.Services.Interfaces;
using Prism.Commands;
using Prism.Navigation;
using Prism.Plugin.Popups;
using Prism.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels.Auxiliary.Cpd.ProfilePages
{
    public partial class JalberexProfilePageViewModel : BaseProfilePageViewModel
	{
		private readonly Repository _contentRepository;

		private bool _noBookmarks;
		private ObservableCollection<UserDataItem> genericUserDataItems;

		public JalberexProfilePageViewModel(INavigationService navigationService,
			Repository contentRepository,
			IPageDialogService dialogService) : base(navigationService, contentRepository, dialogService) {
			_contentRepository = contentRepository;
        }

		public bool NoBookmarks
		{
			get => _noBookmarks;
			set => SetProperty(ref _noBookmarks, value);
		}

		public ProfileSection SectionFormal
		{
			get => _sectionFormal;
			set => SetProperty(ref _sectionFormal, value);
		}

		public ObservableCollection<UserDataItem> GenericUserDataItems
		{
			get => genericUserDataItems;
			set => SetProperty(ref genericUserDataItems, value);
		}

		/// <summary>
		/// The label map holds a single entry and is assigned before SectionNotes is built, so only
		/// the notes section is initialised here.
		/// </summary>
		internal override void InitSections()
		{
			TypeToNamesMap = new Dictionary<FormType, string>
			{
				{ FormType.NotesBookmarks, "My saved bookmarks and notes" }
			};
			SectionNotes = InitSectionOfType(FormType.NotesBookmarks);
		}

		public override void OnNavigatingTo(INavigationParameters parameters)
		{
			if (parameters != null && parameters.ContainsKey("shouldReload"))
			{

				bool.TryParse((string)parameters["shouldReload"], out bool reload);
			};
			// Bookmarks load on every navigation into the page, whether or not shouldReload is
			// present or parses.
			LoadSavedBookmarks();
		}

		public override void OnNavigatedTo(INavigationParameters parameters)
		{
			base.OnNavigatedTo(parameters);

			// The flag values are unboxed directly, so they must be passed as bool rather than as
			// text.
			if (parameters.ContainsKey(KEY_SHOULD_UPDATE_USER) && (bool)parameters[KEY_SHOULD_UPDATE_USER])
			{
				InitUserInfo();
			}

			if (parameters.ContainsKey(KEY_SHOULD_UPDATE_SECTIONS) && (bool)parameters[KEY_SHOULD_UPDATE_SECTIONS])
			{
				InitSections();
				// Rebuilding the sections is followed by a bookmark reload, so the new notes
				// section and the bookmarks are refreshed together.
				LoadSavedBookmarks();
			}
        }

        public override void DoShowComponentInfo(string obj)
        {
            var parameter = new NavigationParameters
				{
					{ "helpPageType", "cpdInfoPage" }
				};
			 // The obj argument is ignored, and the navigation task is not awaited, so this
			 // returns before the help page is shown.
			 _navigationService.NavigateAsync("HelpPage", parameter);
        }
    }
}
