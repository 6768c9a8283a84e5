/*
 * Backs a page that plays one video from a link passed in navigation. It implements Prism's
 * INavigationAware itself and keeps its own navigation service, using only the navigating-to step
 * to build the video source. The player height is fixed at 200 at construction, and the close
 * button appears only when the app-wide search-result flag is set.
 */
using FormsVideoLibrary;
using BRINOFEN.Base.Models.Interfaces;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels
{
    public class VideoPlayerPageViewModel : BindableBase, INavigationAware
	{
		#region Fields
		/// <summary>
		/// Held directly because this class derives from BindableBase rather than from the app's
		/// base view model.
		/// </summary>
		private readonly INavigationService _navigationService;
		private readonly IDeviceInfo _deviceInfo;

		private string _title;
		private double _videoPlayerHeight;
		private VideoSource _videoSource;
		private bool _showCloseButton;
		#endregion

		#region Constructors
		public VideoPlayerPageViewModel(INavigationService navigationService, IDeviceInfo deviceInfo)
		{
			_navigationService = navigationService;
			_deviceInfo = deviceInfo;

			VideoPlayerHeight = 200;

			ClosePage = new DelegateCommand(DoClosePage);

            // A missing key leaves the close button hidden; when the key is present, its value is
            // cast to bool.
            if (Application.Current.Properties.ContainsKey("IsSearchResultDisplayPageOpen") && (bool)Application.Current.Properties["IsSearchResultDisplayPageOpen"])
            {
                ShowCloseButton = true;
            }
        }
		#endregion

		#region Commands
		public DelegateCommand ClosePage { get; set; }
        #endregion

        #region Properties
        public string Title
        {
            get => _title;
            set
            {
                SetProperty(ref _title, value);
            }
        }

        public double VideoPlayerHeight
        {
            get => _videoPlayerHeight;
            set
            {
                SetProperty(ref _videoPlayerHeight, value);
            }
        }

        public VideoSource VideoSource
        {
            get => _videoSource;
            set
            {
                SetProperty(ref _videoSource, value);
            }
        }

        public bool ShowCloseButton
        {
            get => _showCloseButton;
            set
            {
                SetProperty(ref _showCloseButton, value);
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Required by INavigationAware; nothing needs to happen on leaving the page or after
        /// arriving.
        /// </summary>
        public void OnNavigatedFrom(INavigationParameters parameters)
        {
            
        }

        public void OnNavigatedTo(INavigationParameters parameters)
        {
            
        }

        public void OnNavigatingTo(INavigationParameters parameters)
        {
            // Without a "videoLink" parameter, VideoSource stays null and nothing plays.
            if (parameters != null && parameters.ContainsKey("videoLink"))
            {
                // The link string becomes a URI-based source for the FormsVideoLibrary player.
                VideoSource = VideoSource.FromUri((string)parameters["videoLink"]);
            }
        }

        private void DoClosePage()
        {
            // Returns to the previous page without awaiting the navigation.
            _navigationService.GoBackAsync();
        }

        #endregion

        #region Event Handlers
        #endregion
    }
}
