/*
 * Drives a full-screen image carousel for the images of one article. When navigation brings an
 * article id, the images are loaded, the carousel starts at the image whose id was passed, and the
 * title shows the position as "n of count". Swipes arrive as ImageGallerySwipedEvent messages from
 * the event aggregator. They move Position by the given step, but only while it stays inside the
 * list. The close button and the choice of navigation bar are decided once in the constructor,
 * from app properties and the platform.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using BRINOFEN.Base.Constants;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Models;
using BRINOFEN.Base.Models.Interfaces;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels
{
    public partial class GalleryPageViewModel : BaseViewModel
    {
        #region Fields

        private readonly IDeviceInfo _deviceInfo;
        private readonly Repository _contentRepository;
        private readonly IEventAggregator _eventAggregator;
        
        private bool _isSwipeEnabled;
        private bool _showCloseButton;
        private bool _useCustomNavBar;
        private bool _useNativeNavBar;

        private double _carouselHeight;
        private int _position;
        private string _title;
        private ObservableCollection<NodeBase> _items;

        #endregion

        #region Constructors

        public GalleryPageViewModel(IDeviceInfo deviceInfo, Repository contentRepository, IEventAggregator eventAggregator, INavigationService navigationService)
            : base(navigationService)
        {
            _deviceInfo = deviceInfo;
            _contentRepository = contentRepository;
            _eventAggregator = eventAggregator;
            
            // 50 is taken off the screen height, so a screen height of 800 gives a carousel height
            // of 750.
            CarouselHeight = _deviceInfo.ScreenHeight - 50; // height of the tab navigation at bottom

            // The close button is shown only when the app-wide flag exists and is true; a missing
            // key leaves it hidden.
            if (Application.Current.Properties.ContainsKey("IsSearchResultDisplayPageOpen") && (bool)Application.Current.Properties["IsSearchResultDisplayPageOpen"])
            {
                ShowCloseButton = true;
            }

            // iOS uses the native navigation bar and every other platform uses the custom one, so
            // exactly one of the two flags is true.
            if(Device.RuntimePlatform == Device.iOS)
            {
                UseCustomNavBar = false;
                UseNativeNavBar = true;
            }
            else
            {
                UseCustomNavBar = true;
                UseNativeNavBar = false;
            }

            GoBack = new DelegateCommand(DoGoBack);
            // The subscription is made in the constructor, so swipe events reach this instance
            // from the moment it is created.
            SubscribeEvents();
        }

        #endregion

        #region Commands

        public DelegateCommand GoBack { get; set; }
        #endregion

        #region Properties
        public bool IsSwipeEnabled
        {
            get => _isSwipeEnabled;
            set
            {
                SetProperty(ref _isSwipeEnabled, value);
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

        public bool UseCustomNavBar
        {
            get => _useCustomNavBar;
            set
            {
                SetProperty(ref _useCustomNavBar, value);
            }
        }

        public bool UseNativeNavBar
        {
            get => _useNativeNavBar;
            set
            {
                SetProperty(ref _useNativeNavBar, value);
            }
        }

        #endregion

        #region Methods

        public void DoGoBack()
        {
            _navigationService.GoBackAsync();
        }

        private void SubscribeEvents()
        {
            _eventAggregator.GetEvent<ImageGallerySwipedEvent>().Subscribe(OnImageGallerySwiped);
        }

        private void OnImageGallerySwiped(int incrementCarouselPosBy)
        {
            // The new position must stay within 0..Count-1. With five items at position 4, a step
            // of +1 gives 5 and is ignored. At position 0, a step of -1 gives -1 and is ignored,
            // while +1 moves to 1.
            if (Position + incrementCarouselPosBy >= 0 && Position + incrementCarouselPosBy <= Items.Count - 1)
            {
                // Changing Position here does not recompute Title; HandlePositionChanged does
                // that.
                Position += incrementCarouselPosBy;
            }
        }

        public double CarouselHeight
        {
            get => _carouselHeight;
            set
            {
                SetProperty(ref _carouselHeight, value);
            }
        }

        public int Position
        {
            get => _position;
            set
            {
                SetProperty(ref _position, value);
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                SetProperty(ref _title, value);
            }
        }

        public ObservableCollection<NodeBase> Items
        {
            get => _items;
            set
            {
                SetProperty(ref _items, value);
            }
        }

        public override async void OnNavigatingTo(INavigationParameters parameters)
        {
            // The article id is cast straight from the parameters; a null or empty id leaves the
            // gallery unchanged.
            var articleId = (string)parameters[GalleryPageNavigationParams.ARTICLE_ID];
            if (!string.IsNullOrEmpty(articleId))
            {
                Items = await GetArticleImagesAsync(articleId);

                // Starts the carousel on the image whose Id equals the "imageId" parameter.
                Position = Items.IndexOf(i => i.Id == (string) parameters["imageId"]);

                // Computed only after Items and Position are set, because GetTitle reads both.
                Title = GetTitle();
            }
        }

        /// <summary>
        /// The gallery has closed: the article's image links may open it again.
        /// </summary>
        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            Application.Current.Properties["IsImageGalerryOpen"] = false;
        }

        /// <summary>
        /// The passed position is ignored and the title is rebuilt from the Position property, so
        /// Position must already hold the new value.
        /// </summary>
        public void HandlePositionChanged(int position)
        {
            Title = GetTitle();
        }

        private string GetTitle()
        {
            // Position is zero-based, so position 2 in a list of 5 gives "3 of 5".
            return $"{Position + 1} of {Items.Count}";
        }

        #endregion

        #region Event Handlers
        #endregion
    }
}
