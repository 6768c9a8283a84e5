/*
 * Drives a page that lists podcast playlists. When the page is being navigated to, GetPlaylists
 * fills MediaPlayerItems. Picking an entry through LoadPlaylist opens BaseMediaPlayerPage with
 * that entry's id, title and image URL. ClosePage simply navigates back.
 */
using BRINOFEN.Base.Infrastructure;
using BRINOFEN.Base.Models.Util;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Commands;
using Prism.Navigation;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels
{
    public partial class BaseMediaPlayerHomePageViewModel : BaseViewModel
    {
        private readonly Repository _contentRepository;
        private readonly IErrorLog _errorLog;

        public DelegateCommand ClosePage { get; set; }

        public BaseMediaPlayerHomePageViewModel(Repository contentRepository, IErrorLog errorLog, INavigationService navigationService) : base(navigationService)
        {
            _contentRepository = contentRepository;
            _errorLog = errorLog;
            Title = "All Podcasts";
            ClosePage = new DelegateCommand(DoClosePage);
        }

        ObservableCollection<MediaPlayerItem> mediaPlayerItems;
        public ObservableCollection<MediaPlayerItem> MediaPlayerItems
        {
            get { return mediaPlayerItems; }
            set { SetProperty(ref mediaPlayerItems, value); }
        }

        /// <summary>
        /// Runs as async void, so the navigation framework does not wait for the list; the bound
        /// collection is replaced once GetPlaylists completes.
        /// </summary>
        public override async void OnNavigatingTo(INavigationParameters parameters)
        {
            MediaPlayerItems = await GetPlaylists();
        }

        public void LoadPlaylist(MediaPlayerItem playlist)
        {
            // The three values are packed into one query string that NavigationParameters splits
            // back into keys: id 42 and title Tech give "id=42&title=Tech&imageUrl=...".
            NavigationParameters navigationParameters = new NavigationParameters($"id={playlist.Id}&title={playlist.Title}&imageUrl={playlist.ImageUrl}");
            _navigationService.NavigateAsync("BaseMediaPlayerPage", navigationParameters);
        }

        private void DoClosePage()
        {
            _navigationService.GoBackAsync();
        }
    }
}
