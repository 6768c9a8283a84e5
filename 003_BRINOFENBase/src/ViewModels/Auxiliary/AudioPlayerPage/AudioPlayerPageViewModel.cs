/*
 * Backs a media player page. The player height comes from the device screen height, and the media
 * URI comes from a "videoLink" navigation parameter before the page appears. The close button
 * shows only when the app-wide property "IsSearchResultDisplayPageOpen" is true, and ClosePage
 * pops the page through the navigation service.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;
using BRINOFEN.Base.Models.Interfaces;
using FormsVideoLibrary;

namespace BRINOFEN.Base.ViewModels.Auxiliary.AudioPlayerPage
{
    public class AudioPlayerPageViewModel : BindableBase, INavigationAware
    {
        private readonly INavigationService _navigationService;
        private readonly IDeviceInfo _deviceInfo;

        string _title;
        public DelegateCommand ClosePage { get; set; }

        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                SetProperty(ref _title, value);
            }
        }

        double _videoPlayerHeight;
        public double VideoPlayerHeight
        {
            get
            {
                return _videoPlayerHeight;
            }
            set
            {
                SetProperty(ref _videoPlayerHeight, value);
            }
        }

        VideoSource _videoSource;
        public VideoSource VideoSource
        {
            set
            { 
                SetProperty(ref _videoSource, value);
            }
            get
            {
                return _videoSource;
            }
        }
        bool _showCloseButton;
        public bool ShowCloseButton
        {
            set
            {
                SetProperty(ref _showCloseButton, value);
            }
            get
            {
                return _showCloseButton;
            }
        }

        public AudioPlayerPageViewModel(INavigationService navigationService,IDeviceInfo deviceInfo)
        {
            _navigationService = navigationService;
            _deviceInfo = deviceInfo;
            // Takes 100 units off the screen height for the rest of the page, so a screen height
            // of 800 gives a player height of 700. The value is read once in the constructor and
            // is not recomputed on later navigation.
            VideoPlayerHeight = (_deviceInfo.ScreenHeight) - 100;
            ClosePage = new DelegateCommand(DoClosePage);

            // The key is checked first because reading an absent key from
            // Application.Current.Properties throws. The stored value must be a bool for the cast
            // to succeed. If the key is missing or its value is false, ShowCloseButton keeps its
            // default of false.
            if (Application.Current.Properties.ContainsKey("IsSearchResultDisplayPageOpen"))
            {
                if ((bool)Application.Current.Properties["IsSearchResultDisplayPageOpen"] == true)
                {
                    ShowCloseButton = true;
                }
            } 
          }

        public void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        public void OnNavigatedTo(INavigationParameters parameters)
        {
           
        }

        /// <summary>
        /// Runs before the page is shown, so the player has its source when it appears. Without the
        /// parameter, VideoSource stays null. A value that is not a string makes the cast throw.
        /// </summary>
        public void OnNavigatingTo(INavigationParameters parameters)
        {
            if(parameters !=null && parameters.ContainsKey("videoLink"))
            {
                VideoSource = FormsVideoLibrary.VideoSource.FromUri((string)parameters["videoLink"]);
            }
        }

        private void DoClosePage()
        {
            // The GoBackAsync task is started but not awaited, so the command returns at once.
            _navigationService.GoBackAsync();
        }
    }
}
