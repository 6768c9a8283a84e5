/*
 * Builds a widget view that shows the articles returned by the widget's stored query as tappable
 * cards, under a heading taken from a folder name. LoadSelf reads the widget record, deserializes
 * its style JSON into WidgetSettings, maps each article to a TemplateWidgetNode with a resolved
 * image path, and stores the result in CarouselItems before any layout is built. On phones those
 * items feed a horizontal, snapping CarouselView through data bindings. On other idioms a fixed
 * three-column grid is built directly from the first three items. Every card's tap handler is also
 * combined into the ItemTappedHandler field.
 */
namespace BRINOFEN.Base.Models
{
    #region Using Directives

    using System;
    using System.Collections.ObjectModel;
    using System.Reflection;
    using System.Threading.Tasks;
    using FFImageLoading.Forms;
    using BRINOFEN.Base.CustomRenderers;
    using BRINOFEN.Base.Infrastructure;
    using BRINOFEN.Base.Models.Templates;
    using BRINOFEN.Base.Services;
    using BRINOFEN.Base.Services.Interfaces;
    using Newtonsoft.Json;
    using Prism.Commands;
    using Prism.Events;
    using Prism.Navigation;
    using Prism.Services;
    using Xamarin.Forms;

    #endregion

    public partial class CarouselViewWidget : WidgetBase, IAuthorizableContent
    {
        #region Fields

        private IEventAggregator _eventAggregator;
        /// <summary>
        /// Supplies the widget record, the article list, the heading folder name and each image
        /// location read by LoadSelf.
        /// </summary>
        private Repository _contentRepository;
        private StringsManager _stringsManager;
        /// <summary>
        /// Used by the grid's tap handler to open the tapped article.
        /// </summary>
        private INavigationService _navigationService;
        private readonly IPageDialogService _dialogService;
        private readonly IErrorLog _errorLog;

        // Tap gesturerecognizer handler (view's event)
        private EventHandler ItemTappedHandler;

        #endregion

        #region Constructors

        /// <summary>
        /// Only stores the injected services; no view exists until LoadSelf is called.
        /// </summary>
        public CarouselViewWidget(
                IEventAggregator eventAggregator,
                Repository contentRepository,
                StringsManager stringsManager,
                INavigationService navigationService,
                IPageDialogService dialogService,
                IErrorLog errorLog)
        {
            _eventAggregator = eventAggregator;
            _contentRepository = contentRepository;
            _stringsManager = stringsManager;
            _navigationService = navigationService;
            _dialogService = dialogService;
            _errorLog = errorLog;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Must be filled before InstantiateGrid or InstantiateCarouselView runs. The carousel
        /// keeps the collection instance it was given as ItemsSource, so assigning a new collection
        /// to this property later does not change what the carousel shows.
        /// </summary>
        public ObservableCollection<TemplateWidgetNode> CarouselItems { get; set; }

        /// <summary>
        /// Deserialized from the widget's StyleProperties. LoadSelf reads CarouselParentId from it
        /// to find the heading text.
        /// </summary>
        public CarouselWidgetSettings WidgetSettings { get; set; }

        #endregion

        #region Methods

        #region Instantiates the View

        public override View LoadSelf()
        {
            var widget = _contentRepository.GetWidgetById(Id);
            // The widget's DataQuery is run as stored; no placeholder substitution happens here.
            var dataItems = _contentRepository.GetArticleHtmlsByQuery(widget.DataQuery);
            WidgetSettings = InstantiateSettings(widget.StyleProperties);
            // The heading is the name of the node in the "Folder" table whose id is held in the
            // settings. This is why the settings are deserialized on the step before.
            string parentName = _contentRepository.GetNodeNameByIdAndTableName(WidgetSettings.CarouselParentId, "Folder");
            var carouselHeaderText = new Label
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0, 0, 0, 15),
                Text = parentName,
                FontSize = 24,
                FontFamily = (string)Application.Current.Resources["BaseFontBold"],
            };

            var templateItems = new ObservableCollection<TemplateWidgetNode>();

            foreach (var item in dataItems)
            {
                // Get image for current item
                string imageUri = _contentRepository.GetImageLocationById(item.ImageId)?.Location;
                templateItems.Add(new TemplateWidgetNode
                {
                    Id = item.Id,
                    Title = item.Name,
                    SubTitle = item.Summary,
                    ImagePath = ImageHandler.GetImageLocation(imageUri)
                });
                imageUri = null;
            }
            CarouselItems = templateItems;
            View newContent;
            // Only phones get the swipeable carousel. Tablets, desktops and every other idiom get
            // the static grid, which shows at most three items.
            if (Device.Idiom == TargetIdiom.Phone)
            {
                newContent = InstantiateCarouselView();
            }
            else
            {
                newContent = InstantiateGrid();
            }


            var carouselLayout = new StackLayout();
            carouselLayout.HorizontalOptions = LayoutOptions.CenterAndExpand;
            carouselLayout.Children.Add(carouselHeaderText);
            carouselLayout.Children.Add(newContent);
            // The negative horizontal margin extends the layout 15 units past its container on
            // each side.
            carouselLayout.Margin = new Thickness(-15, 0);

            return carouselLayout;
        }

        /// <summary>
        /// Builds one 370-unit row of three equal star columns and places cards left to right. With
        /// one item, columns 1 and 2 stay empty. With five items, only the first three are placed.
        /// </summary>
        private View InstantiateGrid()
        {
            var grid = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(370, GridUnitType.Absolute) });

            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            int column = 0;
            foreach (var carouselItem in CarouselItems)
            {
                CachedImage carouselImage = new CachedImage()
                {
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.Start,
                    WidthRequest = 400,
                    HeightRequest = 200,
                    Aspect = Aspect.AspectFill,
                    CacheDuration = TimeSpan.FromDays(30),
                    DownsampleToViewSize = true,
                    RetryCount = 0,
                    RetryDelay = 250,
                    Source = carouselItem.ImagePath
                };

                var carouselItemHeader = new Label
                {
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.Start,
                    FontFamily = (string)Application.Current.Resources["BaseFontBold"],
                    FontSize = 18,
                    Margin = new Thickness(0, 15),
                    Text = carouselItem.Title
                };
                var carouselItemDescription = new Label
                {
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalTextAlignment = TextAlignment.Center,
                    FontSize = 16,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    MaxLines = 3,
                    Text = carouselItem.SubTitle,
                };

                var carouselItemLayout = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    WidthRequest = 400,
                    Padding = new Thickness(20, 0)
                };

                carouselItemLayout.Children.Add(carouselImage);
                carouselItemLayout.Children.Add(carouselItemHeader);
                carouselItemLayout.Children.Add(carouselItemDescription);

                var tapGestureRecognizer = new TapGestureRecognizer();
                // The lambda captures this iteration's carouselItem, so each card navigates to its
                // own article id. Navigation happens only when HandleUserAuthorizationAsync
                // returns true. The leading slash makes this an absolute Prism URI, which replaces
                // the navigation stack and passes the id as the goToarticleId parameter.
                EventHandler itemTappedHandler = async (object sender, EventArgs e) =>
                {
                    if (await HandleUserAuthorizationAsync(carouselItem.Id))
                        await _navigationService.NavigateAsync($"/MXMasterDetailPage/BaseNavigationPage/MasterCarousel?goToarticleId={carouselItem.Id}");
                };
                // The same handler is combined into the ItemTappedHandler delegate field, which
                // gains one entry per card built.
                this.ItemTappedHandler += itemTappedHandler;

                tapGestureRecognizer.Tapped += itemTappedHandler;

                carouselItemLayout.GestureRecognizers.Add(tapGestureRecognizer);

                grid.Children.Add(carouselItemLayout, column, 0);
                // The pre-increment advances the column before the test. After the third card,
                // column becomes 3 and the loop exits.
                if (++column >= 3)
                {
                    break;
                }
            }
            return grid;
        }

        /// <summary>
        /// MandatorySingle snapping with Center alignment makes each swipe settle on exactly one
        /// centred card. The 40-unit peek insets leave the neighbouring cards partly visible.
        /// </summary>
        private CarouselView InstantiateCarouselView()
        {
            var carouselView = new CarouselView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HeightRequest = 370,
                PeekAreaInsets = new Thickness(40),
                HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
                ItemsSource = CarouselItems,

                ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Horizontal)
                {
                    SnapPointsAlignment = SnapPointsAlignment.Center,
                    SnapPointsType = SnapPointsType.MandatorySingle
                },
            };
            // The template runs once per realised cell, so controls are created per cell and
            // filled through bindings to TemplateWidgetNode properties, rather than set directly
            // as in the grid.
            carouselView.ItemTemplate = new DataTemplate(() =>
            {
                var image = new CachedImage
                {
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.Start,
                    WidthRequest = 400,
                    HeightRequest = 200,
                    Aspect = Aspect.AspectFill,
                    CacheDuration = TimeSpan.FromDays(30),
                    DownsampleToViewSize = true,
                    RetryCount = 0,
                    RetryDelay = 250
                };
                image.SetBinding(CachedImage.SourceProperty, new Binding("ImagePath"));

                var headerLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.Start,
                    FontFamily = (string)Application.Current.Resources["BaseFontBold"],
                    FontSize = 18,
                    Margin = new Thickness(0, 15)
                };
                headerLabel.SetBinding(Label.TextProperty, new Binding("Title"));

                var descriptionLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalTextAlignment = TextAlignment.Center,
                    FontSize = 16,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    MaxLines = Device.Idiom == TargetIdiom.Tablet ? 2 : 3,
                };
                descriptionLabel.SetBinding(Label.TextProperty, new Binding("SubTitle"));

                var itemCellLayout = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    WidthRequest = 370,
                    Padding = new Thickness(20, 0)
                };

                itemCellLayout.Children.Add(image);
                itemCellLayout.Children.Add(headerLabel);
                itemCellLayout.Children.Add(descriptionLabel);

                var tapGestureRecognizer = new TapGestureRecognizer();
                // The handler ignores the sender and passes the carouselView itself to
                // OnCarouselViewTapped. It is also added to ItemTappedHandler every time a cell is
                // created.
                EventHandler itemTappedHandler = (object sender, EventArgs e) => OnCarouselViewTapped(carouselView, e);
                this.ItemTappedHandler += itemTappedHandler;
                tapGestureRecognizer.Tapped += itemTappedHandler;

                itemCellLayout.GestureRecognizers.Add(tapGestureRecognizer);
                return itemCellLayout;
            });
            return carouselView;
        }

        #endregion

        /// <summary>
        /// Empty: tap subscriptions and the ItemTappedHandler field are left as they are.
        /// </summary>
        public override void Cleanup()
        {
        }

        /// <summary>
        /// Newtonsoft fills only the properties present in the JSON; absent ones keep their
        /// defaults.
        /// </summary>
        private CarouselWidgetSettings InstantiateSettings(string styleProperties)
        {
            return JsonConvert.DeserializeObject<CarouselWidgetSettings>(styleProperties);
        }

        #region Authorization Methods

        #endregion // Authorization Methods

        #endregion
    }
}
