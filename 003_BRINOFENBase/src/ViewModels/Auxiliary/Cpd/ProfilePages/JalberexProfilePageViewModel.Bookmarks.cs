/*
 * Builds the profile's list of saved notes and bookmarks from the user's "NotesBookmarks" form
 * records. Each record becomes a UserDataItem holding its parsed update date and the name of the
 * master folder its article sits in. The list is sorted newest first and replaces
 * GenericUserDataItems, and NoBookmarks is set from whether any items were found. Opening an entry
 * navigates to the generic form page in notes/bookmarks mode for that article.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Models.Util;
using Prism.Navigation;

namespace BRINOFEN.Base.ViewModels.Auxiliary.Cpd.ProfilePages
{
    public partial class JalberexProfilePageViewModel : BaseProfilePageViewModel
    {
        ProfileSection _sectionFormal;

        public async void LoadSavedBookmarks()
        {
            var userContents = await _contentRepository.GetUserFormRecordsAsync("NotesBookmarks", User.Id);

            var userDataItems = new ObservableCollection<UserDataItem>();
            // Folder-name lookups are awaited one record at a time, so load time grows with the
            // number of bookmarks.
            foreach (UserContent content in userContents)
            {
                // DateTime.Parse throws on an unparseable UpdateDate, which stops the whole load.
                var dataItem = new UserDataItem
                {
                    Id = content.Id,
                    ArticleId = content.ArticleId,
                    Name = content.Name,
                    Date = DateTime.Parse(content.UpdateDate),
                    ParentName = await GetMasterParentName(content.ArticleId)
                };
                userDataItems.Add(dataItem);
            }

            // A new collection is assigned instead of filling the old one, so bindings see a
            // single replacement.
            GenericUserDataItems = new ObservableCollection<UserDataItem>(userDataItems.OrderByDescending(x => x.Date));
            // True only when no records came back.
            NoBookmarks = GenericUserDataItems.Count > 0 ? false : true;
        }

        public async Task<string> GetMasterParentName(string articleId)
        {
            // Two lookups: first the article's master folder, then that folder's name from its id;
            // an article with no master folder gets an empty parent name.
            var folder = await _contentRepository.GetParentMasterFolderForNodeIdAsync(articleId);

            if (folder != null)
            {
                return _contentRepository.GetParentFolderNameForNodeId(folder.Id);
            }
            else
            {
                return string.Empty;
            }
        }

        public async void OpenNoteBookmarkForm(string articleId)
        {
            var parameters = new NavigationParameters();

            parameters.Add(KEY_ARTICLE_ID, articleId);

            parameters.Add("key_form_type", FormType.NotesBookmarks);

            try
            {
                await _navigationService.NavigateAsync("GenericFormPage", parameters);
            }
            catch (Exception ex)
            {
                string message = ex.Message;
            }
        }
    }
}
