/*
 * Builds the list of downloaded master folders, newest first, and deletes one folder on request. A
 * delete marks that row busy, then runs the removal. It then tells carousel and menu listeners
 * through events and rebuilds the list from the repository. SetFolders also sets the title from
 * whether any folder is downloaded.
 */
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Navigation;
using System;
using System.Runtime;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Models;
using BRINOFEN.Base.Services.Interfaces;
using Prism.Services;
using BRINOFEN.Base.Events;
using Rg.Plugins.Popup.Events;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Rg.Plugins.Popup.Services;
using FFImageLoading;

namespace BRINOFEN.Base.ViewModels
{
    public partial class ManageLocalDownloadsViewModel : BaseViewModel
    {
        async Task SetFolders()
        {
            DownloadedItems = await GetDownloadedMasterFolders();
            this.Title = DownloadedItems.Count > 0 ? "Manage Downloads" : "Nothing downloaded yet";
        }

        // get the downloaded master folder
        async Task<ObservableCollection<DeletableFolder>> GetDownloadedMasterFolders()
        {
            var downloadedItems = new ObservableCollection<DeletableFolder>();
            var masterFolders = await _contentRepository.GetDownloadedMasterFoldersAsync();

            // Sorting uses PublishedDateTime, while each copied item keeps only PublishedDate.
            foreach (var folder in masterFolders.OrderByDescending(f => f.PublishedDateTime))
            {
                var newItem = new DeletableFolder() { Id = folder.Id, Name = folder.Name, PublishedDate = folder.PublishedDate };
                downloadedItems.Add(newItem);
            }

            return downloadedItems;
        }

		async Task DeleteFolders(string folderId)
		{
			// A missing key counts as not deleting. When the app-wide flag is set, the method only
			// shows an alert and leaves the list alone.
			if (Application.Current.Properties.ContainsKey("IsDeletingInProgress") && (bool)Application.Current.Properties["IsDeletingInProgress"])
			{
				await _dialogService.DisplayAlertAsync("Delete", "Please wait for the current delete to finish", "OK");
				return;
			}
			var folder = DownloadedItems.FirstOrDefault(f => f.Id == folderId);
			if (folder != null)
			{
				folder.ShowProgress = true;
				var contentManager = new ContentManager(_contentRepository);
				// Delete errors are swallowed, so the progress flag is cleared and the list is
				// reloaded even after a failure.
				try
				{
					await contentManager.DeleteMasterFolder(folderId);
				}
				catch (Exception)
				{
				}
				folder.ShowProgress = false;
                _eventAggregator.GetEvent<ReloadCarouselContentEvent>().Publish(true);
                _eventAggregator.GetEvent<MenuResetEvent>().Publish(true);
				// Reloading from the repository, instead of removing one item, makes the list show
				// what the delete actually left.
				DownloadedItems = await GetDownloadedMasterFolders();

				}
		}
	}
}
