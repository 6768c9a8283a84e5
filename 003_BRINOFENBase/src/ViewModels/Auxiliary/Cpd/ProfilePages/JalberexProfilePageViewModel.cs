using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using FFImageLoading.Forms;
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.Models.Content.XML;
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
    public class JalberexProfilePageViewModel : BaseProfilePageViewModel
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
			// Bookmarks reload on every navigation; the shouldReload value is parsed but does not
			// change that.
			LoadBookmarks();
		}

		private async void LoadBookmarks()
		{
			List<Bookmark> bookmarks = _contentRepository.GetBookmarks();

			if (bookmarks.Count == 0)
			{
				// An empty list only sets the flag; GenericUserDataItems keeps whatever was loaded
				// before.
				NoBookmarks = true;
				return;
			}

			NoBookmarks = false;
			// Newest first, then one entry per article and note pair, so duplicates keep only
			// their latest save.
			var uniqueBookmarks = bookmarks.OrderByDescending(x => x.Date).GroupBy(p => new { p.ArticleId, p.Note }).Select(g => g.First());

			List<UserDataItem> resultNotes = new List<UserDataItem>();

			foreach (Bookmark bookmark in uniqueBookmarks)
			{
				var specificLearningNode = _contentRepository.GetLearningNodeByArticleId(bookmark.ArticleId);

				// Bookmarks whose article no longer has a learning node are dropped from the list.
				if (specificLearningNode == null || specificLearningNode == default(XmlNode))
				{
					continue;
				}

				resultNotes.Add(new UserDataItem
				{
					Date = bookmark.Date,
					Id = bookmark.ArticleId,
					DateString = bookmark.Date.ToString("MMM dd, yyyy \t hh:mm"),
					Notes = bookmark.Note,
					Title = Rebex.Text.Unicode.Transliterate(specificLearningNode.Attributes["Title"].Value.Trim()),
					Url = specificLearningNode.Attributes["RelativePath"].Value + "/" + specificLearningNode.Attributes["RelativePath"].Value.Split('/')[1] + specificLearningNode.Attributes["index"].Value,
					Thumbnail = specificLearningNode.Attributes["RelativePath"].Value + "/thumbnail/" + specificLearningNode.Attributes["index"].Value.Replace("html", "jpg"),
					ParentName = await GetMasterParentName(bookmark.ArticleId)
				});
			}

			// Sorted again because the grouped sequence above does not guarantee the final list
			// order.
			GenericUserDataItems = new ObservableCollection<UserDataItem>(resultNotes.OrderByDescending(x => x.Date).ToList());

		}
		private async Task<string> GetMasterParentName(string articleId)
		{
			string relativePath = _contentRepository.GetRelativePathForArticleId(articleId);
			// Drops the last non-null path segment so the parent node's path remains, whose title
			// is shown as ParentName.
			var parts = relativePath.Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.None).ToList();
			parts.Remove(parts.Where(x => x != null).LastOrDefault());
			string parentRelPath = Path.Combine(parts.ToArray());
			return XmlTitleHelper.GetTitleForNode(await _contentRepository.GetNodeForRelativePath(parentRelPath));
		}

		public async void DoOpenNoteAsync(string articleId)
		{
			var specificLearningNode = _contentRepository.GetLearningNodeByArticleId(articleId);

			if (specificLearningNode != null)
			{
				await Common.ServiceLocator.Instance.NavigationService.NavigateAsync(XMLContentViewModel.PAGE_NAME, new NavigationParameters { { XMLContentViewModel.KEY_ARTICLE_ID, specificLearningNode.Attributes["ArticleID"].Value } });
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
        }

        public override void DoShowComponentInfo(string obj)
        {
            var parameter = new NavigationParameters
				{
					{ "helpPageType", "cpdInfoPage" }
				};
			 _navigationService.NavigateAsync("HelpPage", parameter);
        }
    }
}
