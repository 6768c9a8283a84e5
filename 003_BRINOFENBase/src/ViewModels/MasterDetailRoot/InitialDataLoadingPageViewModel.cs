/*
 * Drives the first-run wizard carousel. Its items are WizardPage entries numbered from 1 to the
 * numberOfWizardPages app resource, and Position holds the index of the slide shown. The view
 * reports position changes to HandlePositionChanged, which sets the button caption to CLOSE on the
 * last slide and NEXT elsewhere. The next command either advances Position or, on the last slide,
 * runs DoGoToRoot. Screen sizes come from the injected device info at construction, and the
 * carousel height is the screen height minus 180.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using System.Net.Http;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Models.StartupWizard;
using BRINOFEN.Base.Models;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Messages;
using BRINOFEN.Base.Models.Enums;
using Prism.Services;

namespace BRINOFEN.Base.ViewModels.MasterDetailRoot
{
    public partial class InitialDataLoadingPageViewModel : BaseViewModel
    {
        #region Private Properties
        private readonly string _inAppPurchse = "InAppPurchse";

        public readonly Repository _contentRepository;

        private readonly BRINOFEN.Base.Models.Interfaces.IDeviceInfo _deviceInfo;

        public readonly IEventAggregator _eventAggregator;
        private readonly IAnalytics _analytics;
        private readonly IPageDialogService _dialogService;
        private readonly InAppPurchaseService _inAppPurchaseService;

        private readonly IErrorLog _errorLog; 

        #endregion

        #region Constructor
        public InitialDataLoadingPageViewModel(
            INavigationService navigationService,
            Repository contentRepository,
            IEventAggregator eventAggregator,
            InAppPurchaseService inAppPurchaseService,
            IAnalytics analytics, BRINOFEN.Base.Models.Interfaces.IDeviceInfo deviceInfo,
            IPageDialogService dialogService,
            IErrorLog errorLog)
            : base(navigationService)
        {
            _contentRepository = contentRepository;
            _eventAggregator = eventAggregator;
            _inAppPurchaseService = inAppPurchaseService;
            _analytics = analytics;
            _deviceInfo = deviceInfo;
            _dialogService = dialogService;
            _errorLog = errorLog;

            GoToRoot = new DelegateCommand(DoGoToRoot);
            GoToNextSlide = new DelegateCommand(DoGoToNextSlide);

            IsDownloadingInitialContent = false;
            // Example: on an 800-unit screen the carousel gets 800 - 80 - 100 = 620.
            CarouselHeight = _deviceInfo.ScreenHeight - 80 - 100;
            ButtonText = "NEXT";
            ScreenWidth = _deviceInfo.ScreenWidth;
            ScreenHeight = _deviceInfo.ScreenHeight;
            // Built from application resources, so Application.Current must already hold
            // numberOfWizardPages when this view model is constructed.
            Items = GetWizardItems();
        } 
        #endregion

        #region Public Properties

        public const string PAGE_NAME = "InitialDataLoadingPage";

        int _position;
        public int Position
        {
            get => _position;
            set => SetProperty(ref _position, value);
        }

        string _buttonText;
        public string ButtonText
        {
            get => _buttonText;
            set => SetProperty(ref _buttonText, value);
        }

        ObservableCollection<NodeBase> _items;
        public ObservableCollection<NodeBase> Items
        {
            get => _items;
            set => SetProperty(ref _items, value);
        }

        double _carouselHeight;
        public double CarouselHeight
        {
            get => _carouselHeight;
            set => SetProperty(ref _carouselHeight, value);
        }

        double _screenWidth;
        public double ScreenWidth
        {
            get => _screenWidth;
            set => SetProperty(ref _screenWidth, value);
        }

        double _screenHeight;
        public double ScreenHeight
        {
            get => _screenHeight;
            set => SetProperty(ref _screenHeight, value);
        }

        bool _isWizardDisplayed;
        public bool IsWizardDisplayed
        {
            get
            {
                return _isWizardDisplayed;
            }
            set
            {
                SetProperty(ref _isWizardDisplayed, value);
            }
        }

        public DelegateCommand GoToRoot { get; set; }

        public DelegateCommand GoToNextSlide { get; set; }

        /// <summary>
        /// A plain auto-property, so changing it raises no change notification to bindings.
        /// </summary>
        public bool IsDownloadingInitialContent { get; set; }
        #endregion

        #region Overrides
        #endregion

        #region Navigation
        #endregion

        #region Actions
        /// <summary>
        /// The last index is Items.Count - 1, so with four pages index 3 shows CLOSE. With no items
        /// the last index is -1, no position matches, and the caption stays NEXT.
        /// </summary>
        public void HandlePositionChanged(int position)
        {
            if (position == Items.Count - 1)
            {
                ButtonText = "CLOSE";
                return;
            }
            ButtonText = "NEXT";
        }

        /// <summary>
        /// Position + 1 &gt;= Count makes the button on the last slide close instead of moving past
        /// the end; with four slides, Position 3 calls DoGoToRoot.
        /// </summary>
        void DoGoToNextSlide()
        {
            if (Position + 1 >= Items.Count)
            {
                DoGoToRoot();
                return;
            }
            Position++;
        }


        /// <summary>
        /// Turns the comma-separated SupportedContentTypes resource into enum values in the same
        /// order. Enum.Parse is case-sensitive here and throws on an unknown name, and an empty
        /// resource string yields one empty entry, which also throws.
        /// </summary>
        List<ContentPublishingType> GetCurrentAppContentTypes()
        {
            string[] supportedContentTypesArray = ((string)Xamarin.Forms.Application.Current.Resources["SupportedContentTypes"]).Split(',');

            var contentTypes = new List<ContentPublishingType>();
            for (int i = 0; i < supportedContentTypesArray.Length; i++)
            {
                contentTypes.Add((ContentPublishingType)Enum.Parse(typeof(ContentPublishingType), supportedContentTypesArray[i]));
            }

            return contentTypes;
        }

        ObservableCollection<NodeBase> GetWizardItems()
        {
            // The resource is unboxed as int, so it must be stored as an integer, not text. A
            // count of 0 or less gives an empty list.
            int wizardPageCount = (int)Xamarin.Forms.Application.Current.Resources["numberOfWizardPages"];
            ObservableCollection<NodeBase> items = new ObservableCollection<NodeBase>();
            for (int i = 1; i <= wizardPageCount; i++)
            {
                // Page numbers start at 1 while carousel positions start at 0, so Position n shows
                // PageNumber n + 1.
                items.Add(new WizardPage { PageNumber =i });
            }
            return items;
        } 
        #endregion
    }

}
