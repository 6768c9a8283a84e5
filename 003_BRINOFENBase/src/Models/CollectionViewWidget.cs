/*
 * Builds a widget that lists either subfolders or articles under a parent node in the project's
 * own CollectionView. LoadSelf reads the widget record and its settings, then checks whether the
 * widget name contains "Folder" to choose the repository query. In that query, [NODE_ID] is
 * replaced by the quoted ParentNodeId. Results are mapped first to CollectionViewNode and then to
 * TemplateWidgetNode, each tagged with currentLevel (0 for folders, 1 for articles). The view's
 * height is then fixed from the column count and per-cell height given by MXGlobalInfo, with
 * Android-specific adjustments, and selection is wired to OnSelectionChanged.
 */
namespace BRINOFEN.Base.Models
{
    #region Using Directives

    using BRINOFEN.Base.CustomRenderers;
    using CollectionView = BRINOFEN.Base.CustomRenderers.CollectionView;
    using BRINOFEN.Base.Infrastructure;
    using BRINOFEN.Base.Models.Templates;
    using BRINOFEN.Base.Services;
    using BRINOFEN.Base.Services.Interfaces;
    using Newtonsoft.Json;
    using Prism.Commands;
    using Prism.Events;
    using Prism.Navigation;
    using Prism.Services;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Xamarin.Essentials;
    using Xamarin.Forms;

    #endregion

    /// <summary>
    /// An intermediate row shape shared by the folder and article branches before conversion to
    /// TemplateWidgetNode.
    /// </summary>
    public class CollectionViewNode
    {
        #region Properties

        public string Id { get; set; }

        public string Name { get; set; }

        public string Summary { get; set; }

        public string ImageId { get; set; }

        /// <summary>
        /// Kept as text; FormatDateText parses it later and blanks it when parsing fails.
        /// </summary>
        public string PublishedDate { get; set; }

        /// <summary>
        /// Folder rows copy this from the repository row; article rows always set it to true.
        /// </summary>
        public bool IsDownloaded { get; set; }

        // Used to determine if folder or article asset
        public string ParentName { get; set; }

        #endregion
    }

    /// <summary>
    /// Deserialized from the widget's StyleProperties. InstantiateSettings replaces a zero
    /// CellHeight or ImageAspect with application resource values.
    /// </summary>
    public class CollectionWidgetSettings
    {
        #region Properties

        /// <summary>
        /// Compared with "Feed" when choosing folder cover images and with "Issue" in the Android
        /// height branch. It is also passed to MXGlobalInfo for the column and cell-height
        /// calculations.
        /// </summary>
        public string CellType { get; set; }

        public int CellHeight { get; set; }

        public float ImageAspect { get; set; }

        #endregion
    }

    internal partial class CollectionViewWidget : WidgetBase, IAuthorizableContent
    {
        #region Constants

        /// <summary>
        /// Written into currentLevel and then copied into every node's LevelIdentifier: 0 marks
        /// folder rows and 1 marks article rows.
        /// </summary>
        private const int IDENTIFIER_LEVEL_ZERO = 0;
        private const int IDENTIFIER_LEVEL_ONE = 1;

        #endregion

        #region Fields

        private IEventAggregator _eventAggregator;
        private Repository _contentRepository;
        private StringsManager _stringsManager;
        private INavigationService _navigationService;
        private readonly IPageDialogService _dialogService;
        private readonly IErrorLog _errorLog;

        // Tap gesturerecognizer handler (view's event)
        private EventHandler ImageTappedHandler;

        /// <summary>
        /// Holds -1 until LoadSelf picks a branch.
        /// </summary>
        private int currentLevel = -1;

        #endregion

        #region Constructors

        /// <summary>
        /// Only stores the injected services; the view is built later by LoadSelf.
        /// </summary>
        public CollectionViewWidget(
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

        public CollectionWidgetSettings WidgetSettings { get; set; }

        #endregion

        #region Methods

        #region Instantiates the view

        public override View LoadSelf()
        {
            var dataItems = new List<CollectionViewNode>();
            var widget = _contentRepository.GetWidgetById(Id);
            WidgetSettings = InstantiateSettings(widget.StyleProperties);

            // This is null when no folder matches ParentNodeId. Article rows then look up their
            // own parent folder instead.
            string parentName = _contentRepository.GetFolderName(ParentNodeId)?.Name;

            // A case-sensitive substring test on the widget name decides between folders and
            // articles.
            if (widget.Name.Contains("Folder"))
            {
                // The placeholder becomes the id wrapped in single quotes. For a ParentNodeId of
                // abc, [NODE_ID] in the query text becomes 'abc'.
                var items = _contentRepository.GetFoldersByQuery(
                    widget.DataQuery.Replace("[NODE_ID]", "'" + ParentNodeId + "'"));

                const int ITEMS_COUNT_BE_ALLOWED = 51;
                // Caps the list at 51 folders. A list of 60 becomes its first 51 through
                // GetRange(0, 51); a list of exactly 51 is replaced by an equal copy.
                if (items.Count >= ITEMS_COUNT_BE_ALLOWED)
                {
                    items = items.GetRange(0, ITEMS_COUNT_BE_ALLOWED);
                }

                currentLevel = IDENTIFIER_LEVEL_ZERO;
                foreach (var collectionItem in items)
                {
                    string imageId = string.Empty;
                    // Feed cells show the folder's continuous-publishing cover image. Other cell
                    // types use the folder's own ImageId.
                    if (WidgetSettings != null && WidgetSettings.CellType == "Feed")
                    {
                        imageId = _contentRepository.GetCoverImageIdForContinuousPublishing(collectionItem.Id);
                    }
                    else
                    {
                        imageId = collectionItem.ImageId;
                    }

                    // ParentName here is the folder's own name, looked up by its id.
                    dataItems.Add(new CollectionViewNode
                    {
                        Id = collectionItem.Id,
                        Name = collectionItem.Name,
                        Summary = collectionItem.Summary,
                        ImageId = imageId,
                        PublishedDate = collectionItem.PublishedDate,
                        IsDownloaded = collectionItem.IsDownloaded,
                        ParentName = _contentRepository.GetFolderName(collectionItem.Id)?.Name
                    });
                }
                items = null;
            }
            else
            {
                // Uses the same [NODE_ID] substitution as the folder branch, but the article list
                // is not capped.
                var articles = _contentRepository.GetArticleHtmlsByQuery(widget.DataQuery.Replace("[NODE_ID]", "'" + ParentNodeId + "'"));

                currentLevel = IDENTIFIER_LEVEL_ONE;
                foreach (var articleNode in articles)
                {
                    // The image falls back through GetFirstImageForParentIfImageNotSet. ParentName
                    // uses the article's parent folder only when the widget's parent folder name
                    // is null or whitespace.
                    dataItems.Add(new CollectionViewNode
                    {
                        Id = articleNode.Id,
                        Name = articleNode.Name,
                        Summary = articleNode.Summary,
                        PublishedDate = articleNode.PublishedDate,
                        ImageId = GetFirstImageForParentIfImageNotSet(articleNode),
                        ParentName = string.IsNullOrWhiteSpace(parentName) ? 
                            _contentRepository.GetParentFolderForNodeId(articleNode.Id)?.Name : parentName,
                        IsDownloaded = true
                    });
                }
            }

            // Convert to TemplateWidgetNode
            var templateItems = new List<TemplateWidgetNode>();
            foreach (var item in dataItems)
            {
                // Get image for current item
                string imageUri = _contentRepository.GetImageLocationById(item.ImageId)?.Location;
                // Every node receives the same LevelIdentifier. PublishedDate becomes formatted
                // text, or an empty string when the stored value does not parse.
                templateItems.Add(new TemplateWidgetNode
                {
                    Id = item.Id,
                    LevelIdentifier = currentLevel, //Distingush folder item and article item
                    Title = item.Name,
                    SubTitle = item.Summary,
                    ImagePath = ImageHandler.GetImageLocation(imageUri),
                    PublishedDate = FormatDateText(item.PublishedDate),
                    ParentName = item.ParentName,
                    IsDownloaded = item.IsDownloaded
                });
                imageUri = null;
            }

            // This is the project's CollectionView (see the using alias). The CellHeight taken
            // from settings here is replaced on Android further down.
            var collectionView = new CollectionView
            {
                VerticalOptions = LayoutOptions.StartAndExpand,
                CellType = WidgetSettings.CellType,
                CellHeight = WidgetSettings.CellHeight,
                ImageAspect = WidgetSettings.ImageAspect
            };

            //=========Necessary prerequisites for calculating the parent control heights======
            var columnCount = MXGlobalInfo.GetInstance().CalculateCollectionViewColumns(templateItems.Count, WidgetSettings.CellType);
            // This estimate becomes the HeightRequest on iOS (plus 100) and on Android (plus the
            // per-item adjustment).
            float collectionViewHeight = CalculateCollectionViewHeight(templateItems.Count);
            //=======================================================

            if (Device.RuntimePlatform == Device.iOS)
            {
                //It is OK both iOS Tablet and Phone
                collectionView.HeightRequest = collectionViewHeight + 100;
            }
            else if (Device.RuntimePlatform == Device.Android)
            {
                //Retrieve single item height to resize position for its child controls.
                collectionView.CellHeight = (int)Math.Round(MXGlobalInfo.GetInstance().CalculateSingleItemHeight(columnCount, WidgetSettings.CellType, WidgetSettings.ImageAspect));

                //In Android, for Parent control, just increase/decrease certain height of its each row.
                var rowHeightAdjust = (Device.Idiom == TargetIdiom.Tablet) ?
                            (int)Application.Current.Resources["CollectionViewAndroidCellHeightAdjust"] :
                            (int)Application.Current.Resources["CollectionViewAndroidCellHeightAdjustPhone"];

                // The adjustment is added once per item, not once per row, for every cell type.
                // For example, 7 items with an adjust of 10 add 70 units.
                if (WidgetSettings.CellType != "Issue")
                {
                    collectionViewHeight += templateItems.Count * rowHeightAdjust;
                }
                else
                {
                    collectionViewHeight += templateItems.Count * rowHeightAdjust;
                }

                collectionView.HeightRequest = collectionViewHeight;
            }

            // Selection events from the list go to OnSelectionChanged.
            collectionView.ItemSelected += OnSelectionChanged;
            if (templateItems != null)
            {
                collectionView.Items = templateItems;
            }

            dataItems = null;
            templateItems = null;

            return collectionView;
        }

        #endregion

        /// <summary>
        /// Parses with the current culture. A successful parse is rendered as a two-digit day, the
        /// full month name and a four-digit year; null or unparseable input gives an empty string.
        /// </summary>
        private string FormatDateText(string publishedDate)
        {
            if (DateTime.TryParse(publishedDate, out DateTime result))
            {
                return result.ToString("dd MMMM yyyy");
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// An article with no ImageId of its own falls back to the image id that
        /// GetFirstArticleImageId returns for the article's own id.
        /// </summary>
        private string GetFirstImageForParentIfImageNotSet(ArticleHtml articleNode)
        {
            if (string.IsNullOrEmpty(articleNode.ImageId))
            {
                return _contentRepository.GetFirstArticleImageId(articleNode.Id);
            }
            else
            {
                return articleNode.ImageId;
            }
        }

        /// <summary>
        /// A zero value is treated as unset and filled from the templateImageAspect and
        /// CollectionViewTextAreaHeight resources. The aspect resource is unboxed as double before
        /// narrowing to float, so it must be stored as a double.
        /// </summary>
        private CollectionWidgetSettings InstantiateSettings(string styleProperties)
        {
            var settings = JsonConvert.DeserializeObject<CollectionWidgetSettings>(styleProperties);

            if (settings.ImageAspect == 0)
            {
                settings.ImageAspect = (float)(double)Application.Current.Resources["templateImageAspect"];
            }

            if (settings.CellHeight == 0)
            {
                settings.CellHeight = (int)Application.Current.Resources["CollectionViewTextAreaHeight"];
            }

            return settings;
        }

        // Necessary prerequisites for calculating the parent control heights...
        private float CalculateCollectionViewHeight(int collectionItemsCount)
        {
            // How many columns will there be?
            int columnCount = MXGlobalInfo.GetInstance().CalculateCollectionViewColumns(collectionItemsCount, WidgetSettings.CellType);

            // How tall will each cell be? (We want all cells to be the same height)
            var singleItemHeight = MXGlobalInfo.GetInstance().CalculateSingleItemHeight(columnCount, WidgetSettings.CellType, WidgetSettings.ImageAspect);

            // How many rows in the collection view (number of items displayed)?
            int fullRowCount = collectionItemsCount / columnCount;
            // Each full row gets a 10-unit gap. For example, 7 items in 3 columns with a cell
            // height of 200 give 2 full rows: 2×200 + 2×10 = 420.
            float collectionViewHeight = fullRowCount * singleItemHeight + (fullRowCount * 10); //Little space near cell item            
            // A partial row adds one more cell height with no gap, so the example above reaches
            // 620.
            if (collectionItemsCount % columnCount > 0)
            {
                collectionViewHeight += singleItemHeight;
            }

            return collectionViewHeight;
        }

        #region Tapped Events

        /// <summary>
        /// Returns true for any argument.
        /// </summary>
        private async Task<bool> HandleAuthenticationRequiredEvent(bool isFreeContent)
        {
            return true;
        }
        #endregion

        #region Authorization Methods

        #endregion // Authorization Methods

        /// <summary>
        /// Empty: the ItemSelected subscription and ImageTappedHandler are not detached here.
        /// </summary>
        public override void Cleanup()
        {
        }

        #endregion
    }
}
