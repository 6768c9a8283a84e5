/*
 * Backs the podcast player screen. It holds the track list, the stream loaded into the video
 * element, its cover art and title, and the connection state. Play is the central step: it marks
 * one item as current, builds the stream URL from the PodcastApiUrl resource, swaps in the source
 * and logs an analytics event. DoUpdateConnectionState re-runs Play for the id kept in application
 * properties once the network is back. OnNavigatingTo hands its parameters to
 * InitializeSoundCloudMediaPlayer.
 */
using FormsVideoLibrary;
using BRINOFEN.Base.Infrastructure;
using BRINOFEN.Base.Models;
using BRINOFEN.Base.Models.Analytic;
using BRINOFEN.Base.Models.Structure;
using BRINOFEN.Base.Models.Util;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Commands;
using Prism.Navigation;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels
{
    public partial class BaseMediaPlayerPageViewModel : BaseViewModel
    {
        private readonly INetworkService _networkService; 
        private readonly Repository _contentRepository;
        private readonly IAnalytics _analytics;
        private readonly IErrorLog _errorLog;
        public bool isLoading = false;

        public string NextPlaylistHref { get; set; }
        public DelegateCommand ClosePage { get; set; }

        public DelegateCommand UpdateConnectionState { get; set; }

        ObservableCollectionFast<MediaPlayerItem> mediaPlayerItems;
        public ObservableCollectionFast<MediaPlayerItem> MediaPlayerItems
        {
            get { return mediaPlayerItems; }
            set { SetProperty(ref mediaPlayerItems, value); }
        }

        private FormsVideoLibrary.VideoSource _videoSource;
        public FormsVideoLibrary.VideoSource VideoSource
        {
            get { return _videoSource; }
            set { SetProperty(ref _videoSource, value); }
        }

        private string _coverArtwork = "";
        public string CoverArtwork
        {
            get { return _coverArtwork; }
            set { SetProperty(ref _coverArtwork, value); }
        }

        private bool _areTransportControlsEnabled;
        public bool AreTransportControlsEnabled
        {
            get { return _areTransportControlsEnabled; }
            set { SetProperty(ref _areTransportControlsEnabled, value); }
        }

        private bool _isAndroid;
        public bool IsAndroid
        {
            get { return _isAndroid; }
            set { SetProperty(ref _isAndroid, value); }
        }

        private double _playerHeight;
        public double PlayerHeight
        {
            get { return _playerHeight; }
            set { SetProperty(ref _playerHeight, value); }
        }

        /// <summary>
        /// Starts from the network service's state at construction and is refreshed only by
        /// UpdateConnectionState.
        /// </summary>
        private bool _hasConnection;
        public bool HasConnection
        {
            get { return _hasConnection; }
            set { SetProperty(ref _hasConnection, value); }
        }

        public BaseMediaPlayerPageViewModel(INavigationService navigationService, INetworkService networkService, Repository contentRepository, IAnalytics analytics, IErrorLog errorLog) : base(navigationService)
        {
            _networkService = networkService;
            _analytics = analytics;
            _contentRepository = contentRepository;
            _errorLog = errorLog;
            HasConnection = _networkService.IsConnected();

            Title = "The JALBEREX Podcast";
            PlayerHeight = MXConstants.MEDIAPLAYER_HEIGHT;
            MediaPlayerItems = new ObservableCollectionFast<MediaPlayerItem>();
            ClosePage = new DelegateCommand(DoClosePage);
            UpdateConnectionState = new DelegateCommand(DoUpdateConnectionState);
            // Only on Android are IsAndroid and the transport controls on from the start;
            // elsewhere both stay false until Play enables the controls.
            if (Device.RuntimePlatform == "Android")
            {
                IsAndroid = true;
                AreTransportControlsEnabled = true;
            }
        }

        /// <summary>
        /// Returns without playing while offline. When connected, it reads a string under
        /// "PodcastIdToBePlayed" in Application.Current.Properties, and a missing key throws.
        /// </summary>
        private async void DoUpdateConnectionState()
        {
            HasConnection = _networkService.IsConnected();
            if(! HasConnection) return;

            Play((string)Application.Current.Properties["PodcastIdToBePlayed"]);
        }

        public override async void OnNavigatingTo(INavigationParameters parameters)
        {
            try
            {
                // Any exception from the initialisation goes to the error log and is not rethrown,
                // since an async void method has no caller to receive it.
                await InitializeSoundCloudMediaPlayer(parameters as NavigationParameters);
            }
            catch (Exception ex)
            {
                _errorLog.LogError(ex);
            }
        }

        public void Play(string id)
        {
            // For id "123" the URL is the PodcastApiUrl resource followed by "/tracks/123/stream".
            string url = (string)Application.Current.Resources["PodcastApiUrl"] + $"/tracks/{id}/stream"; //Assemble your url

            // Clearing every flag first leaves only the matching item marked as current.
            foreach (var item in this.MediaPlayerItems)
            {
                item.IsCurrent = false;
            }
            // The id is expected to match an item already in MediaPlayerItems.
            var currentItem = MediaPlayerItems.FirstOrDefault(x => x.Id == id);
            currentItem.IsCurrent = true;
            // Every "large" in the image URL becomes "t500x500", so ".../abc-large.jpg" turns into
            // ".../abc-t500x500.jpg".
            CoverArtwork = currentItem.ImageUrl.Replace("large", "t500x500");
            Title = currentItem.Title;
            VideoSource = VideoSource.FromUri(url); 
            AreTransportControlsEnabled = true;
            // Title was set just above, so the event records the track's title.
            LogCustomEvent(Title);
        }

        private void DoClosePage()
        {
            _navigationService.GoBackAsync();
        }

        #region Analytics
        /// <summary>
        /// Sends a "podcasts_opened" event carrying the podcast name and the current user's id from
        /// the repository.
        /// </summary>
        private void LogCustomEvent(string podcastName)
        {
            AnalyticsEvent analyticsEvent = new AnalyticsEvent();
            analyticsEvent.EventName = "podcasts_opened";
            analyticsEvent.Key = "podcast_name";
            analyticsEvent.Value = podcastName;
            analyticsEvent.UserInfoKey = "user_authentication_id";
            analyticsEvent.UserInfoValue = this._contentRepository.GetCurrentUserId();

            _analytics.LogCustomEvent(analyticsEvent);
        }
        #endregion
    }
}
