using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PCLStorage;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Infrastructure;
using BRINOFEN.Base.Messages;
using BRINOFEN.Base.Models;
using BRINOFEN.Base.Models.Interfaces;
using BRINOFEN.Base.ModelsView.CarouselItems;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.Views.Popup;
using Rg.Plugins.Popup.Events;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Rebex.Zip;
using Plugin.Share;
using Plugin.Share.Abstractions;
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.Models.Analytic;
using BRINOFEN.Base.Services.FirebaseAnalytics;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Plugin.Popups;
using BRINOFEN.Base.Models.Content.CPD;

namespace BRINOFEN.Base.ViewModels
{
    public class MasterCarouselViewModel : BaseViewModel, IAuthorizableContent
    {

        public const string KEY_GO_TO_ARTICLE_ID = "goToarticleId";

        private bool _containsArticle = false;

        private bool _articleHasContent;
        public bool ArticleHasContent
        {
            get { return _articleHasContent; }
            set { SetProperty(ref _articleHasContent, value); }
        }

        private bool _articleHasNote;
        public bool ArticleHasNote
        {
            get { return _articleHasNote; }
            set { SetProperty(ref _articleHasNote, value); }
        }

        private List<UserContent> _userContents = null;
        public List<UserContent> UserContents
        {
            get { return _userContents; }
            set { SetProperty(ref _userContents, value); }
        }

        public DelegateCommand OpenLearningOptions { get; set; }
        public DelegateCommand OpenNote { get; set; }

        private int _position;
        public int Position
        {
            get { return _position; }
            set { SetProperty(ref _position, value); }
        }

        private bool _hasNavigationBar = true;

        public bool HasNavigationBar
        {
            get { return _hasNavigationBar; }
            set { SetProperty(ref _hasNavigationBar, value); }
        }

        private double _carouselHeight;
        public double CarouselHeight
        {
            get { return _carouselHeight; }
            set { SetProperty(ref _carouselHeight, value); }
        }

        private double _navBarHeight;
        public double NavBarHeight
        {
            get { return _navBarHeight; }
            set { SetProperty(ref _navBarHeight, value); }
        }

        private Color _navBarColor;
        public Color NavBarColor
        {
            get { return _navBarColor; }
            set { SetProperty(ref _navBarColor, value); }
        }

        ObservableCollection<NodeBase> _items;
        public ObservableCollection<NodeBase> Items
        {
            get { return _items; }
            set { SetProperty(ref _items, value); }
        }

        public bool ContainsArticle
        {
            get => _containsArticle;
            set => SetProperty(ref _containsArticle, value);
        }

        private bool _showNotes = false;
        public bool ShowNotes
        {
            get => _showNotes;
            set => SetProperty(ref _showNotes, value);
        }

        private bool _showCPD = false;
        public bool ShowCPD
        {
            get => _showCPD;
            set => SetProperty(ref _showCPD, value);
        }

        public SubscriptionToken loadExternalPageSubscriptionToken;
        public SubscriptionToken loadReferenceSubscriptionToken;
        public SubscriptionToken menuItemTappedEventToken;
        public SubscriptionToken loadNodeSubscriptionToken;
        public SubscriptionToken openImageGalleryEventToken;
        public SubscriptionToken displayRateThisAppPageEventToken;

        static readonly string _modelsNamespace = "BRINOFEN.Base.Models";
        static readonly string _folder = "Folder";

        private readonly IEventAggregator _eventAggregator;
        private readonly IFileAccessService _fileAccessService;
        private readonly IDeviceInfo _deviceInfo;
        private readonly IPageDialogService _dialogService;
        private readonly Repository _contentRepository;
        private readonly StringsManager _stringsManager;
        private readonly IAnalytics analytics;
        private readonly INetworkService networkService;

        private readonly UISettings _uiSettings = new UISettings();
        private readonly SharingService _sharingService;
        private readonly IErrorLog _errorLog;

        public DelegateCommand ToggleMasterIsPresented { get; set; }
        public DelegateCommand Share { get; set; }

        public MasterCarouselViewModel(INavigationService navigationService,
                                IEventAggregator eventAggregator,
                                IFileAccessService fileAccessService,
                                IPageDialogService dialogService, 
                                IDeviceInfo deviceInfo,
                                Repository contentRepository, 
                                StringsManager stringsManager, 
                                SharingService sharingService,
                                IAnalytics analytics,
                                INetworkService networkService,
                                IErrorLog errorLog) : base(navigationService)
        {
            _eventAggregator = eventAggregator;
            _fileAccessService = fileAccessService;
            _deviceInfo = deviceInfo;
            _contentRepository = contentRepository;
            _stringsManager = stringsManager;
            this.analytics = analytics;
            this.networkService = networkService;
            _dialogService = dialogService;
            
            ToggleMasterIsPresented = new DelegateCommand(DoToggleMasterIsPresented);

            // The bar is 70 units high on iOS and 50 on every other platform.
            NavBarHeight = Device.RuntimePlatform == "iOS" ? 70 : 50;
            CarouselHeight = deviceInfo.ScreenHeight;
            
            Title = (string)Application.Current.Resources["AppName"];
            SubscribeEvents();
            Share = new DelegateCommand(DoShare);
            OpenNote = new DelegateCommand(DoOpenNoteAsync);
            OpenLearningOptions = new DelegateCommand(DoOpenLearningOptionsAsync);
            _sharingService = sharingService;
            _errorLog = errorLog;
        }

        /// <summary>
        /// These subscriptions keep no token, so UnsubscribeEvents leaves them in place for the
        /// life of this view model.
        /// </summary>
        private void SubscribeEvents()
        {
            _eventAggregator.GetEvent<SetCarouselPositionByIndexEvent>().Subscribe(SetCarouselPositionByNodeIndex);
            _eventAggregator.GetEvent<ContentFolderTappedEvent>().Subscribe(LodCarouselItemsNoNavigation);
            _eventAggregator.GetEvent<ReloadCarouselContentEvent>().Subscribe(UpdateCarouselItems);
            _eventAggregator.GetEvent<OpenExternalContentInNativeBrowserEvent>().Subscribe(OpenExternalContentInNativeBrowser);
            _eventAggregator.GetEvent<OpenVideoPlayerPageEvent>().Subscribe(OpenVideoPlayer);
            _eventAggregator.GetEvent<UpdateRootTemplateAfterDownloadFromMenu>().Subscribe(DoUpdateRootTemplate);
            _eventAggregator.GetEvent<ShouldGestureBeEnabledInsideCarousel>().Subscribe(DoShouldGestureBeEnabledInsideCarousel);
        }

        /// <summary>
        /// Content subscriptions are made on every OnNavigatingTo; the tokens keep only the latest
        /// subscription of each kind.
        /// </summary>
        public void SubscribeContentEvents()
        {
            menuItemTappedEventToken = _eventAggregator.GetEvent<MenuItemTappedEvent>().Subscribe(SetPosition);
            loadReferenceSubscriptionToken = _eventAggregator.GetEvent<LoadReferenceEvent>().Subscribe(LoadReferencePopup);
            loadNodeSubscriptionToken = _eventAggregator.GetEvent<GoToNodeInIssueEvent>().Subscribe(GoToNodeInIssue);
            loadExternalPageSubscriptionToken = _eventAggregator.GetEvent<LoadExternalWebContentEvent>().Subscribe(LoadExternalWebContent);
            openImageGalleryEventToken = _eventAggregator.GetEvent<OpenImageGalleryEvent>().Subscribe(OpenImageGallery);
            displayRateThisAppPageEventToken = _eventAggregator.GetEvent<DisplayRateThisAppPageEvent>().Subscribe(DoDisplayRateThisAppPageEvent);
        }

        public void UnsubscribeEvents()
        {
            _eventAggregator.GetEvent<MenuItemTappedEvent>().Unsubscribe(menuItemTappedEventToken);
            _eventAggregator.GetEvent<LoadReferenceEvent>().Unsubscribe(loadReferenceSubscriptionToken);
            _eventAggregator.GetEvent<GoToNodeInIssueEvent>().Unsubscribe(loadNodeSubscriptionToken);
            _eventAggregator.GetEvent<LoadExternalWebContentEvent>().Unsubscribe(loadExternalPageSubscriptionToken);
            _eventAggregator.GetEvent<OpenImageGalleryEvent>().Unsubscribe(openImageGalleryEventToken);
            _eventAggregator.GetEvent<DisplayRateThisAppPageEvent>().Unsubscribe(displayRateThisAppPageEventToken);

            // Other listeners hear this event and can drop their own subscriptions.
            _eventAggregator.GetEvent<UnsubscribeEvents>().Publish();
        }

        async private void OpenExternalContentInNativeBrowser(string url) 
        {
            // The flag is set before the alert, so a second event arriving while the alert is open
            // returns early.
            if (Application.Current.Properties.ContainsKey("IsOpenPageInExternalBrowserOpen") &&
                (bool)Application.Current.Properties["IsOpenPageInExternalBrowserOpen"])
                return;

            Application.Current.Properties["IsOpenPageInExternalBrowserOpen"] = true;

            // The alert is shown only when the resource string is present, and the browser opens
            // after it is dismissed.
            if ((string)Application.Current.Resources["LinksInBrowserTitle"] != null)
            {
                await _dialogService.DisplayAlertAsync(string.Empty, (string)Application.Current.Resources["LinksInBrowserTitle"], "OK");
            }

            Device.OpenUri(new Uri(url));
        }

        public async override void OnNavigatingTo(INavigationParameters parameters)
        {
            var values = parameters.Values;
            HasNavigationBar = true;
            // Navigation parameters are read only when any were passed; HasNavigationBar defaults
            // to true.
            if(values.Count() != 0)
            {
                if (parameters.ContainsKey("HasNavBar"))
                {
                    var hasNavBar = (bool)parameters["HasNavBar"];
                    HasNavigationBar = hasNavBar;
                }

                if (parameters.ContainsKey("issueNameKey"))
                {
                    var issueName = (string)parameters["issueNameKey"];
                    PushEvent(issueName);
                }
            }


            SubscribeContentEvents();
        }

        async void LoadCarousel(string nodeId, string nodeIdForPosition = "", bool isGroup = false)
        {
            Items = new ObservableCollection<NodeBase>();
            var parentNode = _contentRepository.GetNode(nodeId);

            // Every non-article node publishes its id as a playlist, including root and folders.
            if (parentNode.Type != SubDataType.Article && parentNode.Type != SubDataType.ArticleHtml)
                _eventAggregator.GetEvent<PublishPlaylist>().Publish(nodeId);

            if (nodeId.Equals(MXConstants.ROOT_NODE))
            {
                var returnObject = _contentRepository.GetRootLayoutWidgetsAndClassTypes();
                var rootNodeBase = _contentRepository.GetNode(returnObject.contentId);
                
                // With multiple publications, the first child of the root content replaces the
                // root node as the folder to show.
                if ((bool)Application.Current.Resources["HasMultiplePublications"])
                {
                    rootNodeBase = _contentRepository.GetAllChildNodesById(returnObject.contentId).FirstOrDefault();
                }

                var rootFolder = rootNodeBase as Folder;

                //build root home page
                var structure = new BaseStructure($"{_modelsNamespace}.{returnObject.rootContainer.ClassName}", returnObject.rootContainer.Id, rootFolder.Id, returnObject.rootLayout, isGroup);

                foreach (Widget widget in returnObject.widgets)
                {
                    // When a start page is set and equals the root folder id, the HTML viewer
                    // widget is left out; every other widget is always added.
                    if (!string.IsNullOrWhiteSpace(MXGlobalInfo.GetInstance().GetNodeStartPage))
                    {
                        if (!(widget.ClassName == MXConstants.CUSTOM_WIDGET_CLASS_NAME_HTML_VIEWER && MXGlobalInfo.GetInstance().GetNodeStartPage.Equals(rootFolder.Id)))
                            structure.Widgets.Add(BuildWidget(widget, structure).LoadSelf());
                    }
                    else
                    {
                        structure.Widgets.Add(BuildWidget(widget, structure).LoadSelf());
                    }
                }

                // The root carousel holds exactly one item, the built structure.
                // DoUpdateRootTemplate relies on a count of one to tell that root is shown.
                Items = new ObservableCollection<NodeBase> { structure };
                Title = rootFolder.Name;
                NavBarColor = (Color)Application.Current.Resources["navBarColor"];
                ReloadCarouselItems("");
            }
            else
            {
                // Non-root nodes that are not folders leave Items as the empty collection set
                // above.
                if (parentNode.Type == SubDataType.Folder)
                {
                    //find out if the parent folder it has a type of articles
                    var parentFolder = _contentRepository.GetFolder(nodeId);
                    if (parentFolder != null)
                    {
                        // Items is filled in place, after the title and reload below have not yet
                        // run, so the carousel sees children appear one by one.
                        await CollectChildNodes(nodeId,Items);
                        Title = parentFolder.Name;
                        ReloadCarouselItems("");
                    }
                }		
            }
        }

        async Task CollectChildNodes(string nodeId, ObservableCollection<NodeBase> carouselItems)
        {
            try
            {
                List<Structure> childNodes = await GetChildNodesWithIdAndTypeAsync(nodeId);

                if(childNodes == null || childNodes.Count == 0)
                    return;

                // Newest published nodes come first, which sets the carousel order.
                childNodes = childNodes.OrderByDescending(x => x.NodePublishedDateTime).ToList();

                //Gets the metaDatas for the nodes to assign later their groupname
                List<MetaData> metadatas = _contentRepository.GetMetaDatasToChildNodesOfAFolderById(nodeId);
                
                foreach (var node in childNodes)
                {
                    // With grouping on, articles and folders are replaced by the group named in
                    // their metadata, and each group is collected through
                    // CollectChildNodesGeneric.
                    if (MXGlobalInfo.GetInstance().GetUiSettings.GroupByMetaData) 
                    {
                        switch (node.ClassType)
                        {
                            case MXConstants.TYPE_NAME_ARTICLE:
                            case MXConstants.TYPE_NAME_ARTICLE_HTML:
                            case MXConstants.TYPE_NAME_FOLDER:
                                Article article = _contentRepository.GetArticle(node.NodeId);
                                MetaData mdMedia = _contentRepository.GetMetaDataForNodeIdAndName(node.NodeId, (string)Application.Current.Resources["MediaMetaData"]);
                                Media media = null;
                                
                                if (mdMedia != null && !string.IsNullOrWhiteSpace(mdMedia.Value))
                                {
                                    media = _contentRepository.GetMedia(mdMedia.Value);
                                    // The thumbnail is also kept in media so a group structure
                                    // built below can reuse it.
                                    node.Thumbnail = media != null ? media.LocalPath : String.Empty;
                                }
                                
                                // Articles of type "2" are never added to the carousel, in either
                                // collection path.
                                if (article?.Type == "2")
                                {
                                    continue;
                                }
                                
                                MetaData md = _contentRepository.GetMetaDataForNodeIdAndName(node.NodeId, (string)Application.Current.Resources["MetadataWithGroupNameTitle"]);
                                
                                if (md != null)
                                {
                                    var structure = MXGlobalInfo.GetInstance().GetStructureByGroupName(metadatas, md.Value);

                                    if (structure == null)
                                    {
                                        // A group missing from the folder metadata is looked up
                                        // under the start folder; if it is still missing, the node
                                        // is skipped.
                                        var group = MXGlobalInfo.GetInstance().GetGroupByName(MXGlobalInfo.GetInstance().GetStartFolder.Id, md.Value);

                                        if (group == null)
                                            continue;

                                        structure = new Structure()
                                        {
                                            GroupContainerId = group.GroupLayoutJson,
                                            NodeJson = group.GroupJson,
                                            NodeId = group.Id,
                                            GroupName = group.Name,
                                            Thumbnail = media?.LocalPath
                                        };
                                    }
                                    
                                    // A group already in the carousel is not collected again, so
                                    // each group appears once.
                                    if (!carouselItems.Any(x => ((Structure)x).NodeId == structure.NodeId))
                                    {
                                        await CollectChildNodesGeneric(structure.NodeId, carouselItems);
                                    }
                                }
                                break;
                        }
                    }
                    else
                    {
                        switch (node.ClassType)
                        {
                            case MXConstants.TYPE_NAME_FOLDER:
                                await CollectChildNodesGeneric(node.NodeId, carouselItems);
                                break;
                            case MXConstants.TYPE_NAME_ARTICLE:
                            case MXConstants.TYPE_NAME_ARTICLE_HTML:
                                Article article = _contentRepository.GetArticle(node.NodeId);
                                
                                if (article?.Type == "2")
                                {
                                    continue;
                                }
                                
                                carouselItems.Add(node);
                                break;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any exception ends collection; items added before it stay in the carousel.
                _errorLog.PostErrorMessage(_contentRepository,exception.Message, exception.StackTrace);
            }
        }

        /// <summary>
        /// Adds carousel items for one node. Groups become a Structure, folders recurse into their
        /// children depth first, and articles are added as the node itself. Other node types add
        /// nothing.
        /// </summary>
        async Task CollectChildNodesGeneric(string nodeId, ObservableCollection<NodeBase> carouselItems)
        {
            var node = _contentRepository.GetNode(nodeId);

            switch (node.Type)
            {
                case SubDataType.Group:
                {
                    var group = (Group) node;
                    var structure = new Structure {NodeId = nodeId, GroupName = group.Name, Thumbnail = group.LocalPath};
                    carouselItems.Add(structure);
                    break;
                }
                
                case SubDataType.Folder:
                {
                    List<Structure> childNodes = await GetChildNodesWithIdAndTypeAsync(nodeId);
                    childNodes = childNodes.OrderByDescending(x => x.NodePublishedDateTime).ToList();
                    
                    MetaData mdMedia = _contentRepository.GetMetaDataForNodeIdAndName(nodeId, (string) Application.Current.Resources["MediaMetaData"]);
                    
                    if (mdMedia != null && !string.IsNullOrWhiteSpace(mdMedia.Value))
                    {
                        Media media = _contentRepository.GetMedia(mdMedia.Value);
                        
                        string mediaPath = media != null ? media.LocalPath : String.Empty;
                    
                        if (!string.IsNullOrWhiteSpace(mediaPath))
                            node.Thumbnail = mediaPath;
                    }
                    
                    foreach (var item in childNodes)
                    {
                        await CollectChildNodesGeneric(item.NodeId, carouselItems);
                    }
                    break;
                }
                
                case SubDataType.ArticleHtml:
                case SubDataType.Article:
                {
                    Article article = _contentRepository.GetArticle(nodeId);
                    
                    if (article?.Type == "2")
                    {
                        return;
                    }
                    
                    carouselItems.Add(node);
                    break;
                }
            }
        }

        /// <summary>
        /// Builds lightweight structures for the children of a node, dropping media files. A child
        /// is kept when its main publication may be shown, or else when the parent-node check
        /// allows its id.
        /// </summary>
        async Task<List<Structure>> GetChildNodesWithIdAndTypeAsync(string nodeId)
        {
            var nodes = _contentRepository.GetAllChildNodesById(nodeId);
            var structure = new List<Structure>();

            foreach (var node in nodes)
            {
                if (MXGlobalInfo.GetInstance().CheckMainPublicationIdToShow(node.MainPublicationId))
                {
                    if (!node.Type.Equals(SubDataType.MediaFile))
                        structure.Add(new Structure() { NodeId = node.Id, ClassType = node.Type.ToString(), Thumbnail = node.Thumbnail, 
                                        NodePublishedDateTime = node.PublishedDateTime, IsFreeContent = node.IsFreeContent, MainPublicationId = node.MainPublicationId });
                }
                else
                {
                    if (MXGlobalInfo.GetInstance().CheckIfParentNodeCanBeShown(node.Id))
                    {
                        if (!node.Type.Equals(SubDataType.MediaFile))
                            structure.Add(new Structure() { NodeId = node.Id, ClassType = node.Type.ToString(), Thumbnail = node.Thumbnail, 
                                            NodePublishedDateTime = node.PublishedDateTime, IsFreeContent = node.IsFreeContent, MainPublicationId = node.MainPublicationId });
                    }
                }
            }

            return structure;
        }
        private void DoToggleMasterIsPresented()
        {
            _eventAggregator.GetEvent<ToggleMasterIsPresentedEvent>().Publish(true);
            // The gesture state depends on the carousel position, so the current position travels
            // with the event.
            var carouselMessage = new CarouselPositionMessage() { CarouselPosition = Position };
            _eventAggregator.GetEvent<ToggleIsGestureEnabledEvent>().Publish(carouselMessage);
        }

        async void UpdateCarouselItems(bool isCalledFromContentUpdate = false)
        {
            try
            {
                Stack<PageNavigationData> locationStack = (Application.Current.Properties.Keys.Contains(MXConstants.APPLICATION_PROPERTIES_NAVIGATION_STACK)) ?
                            (Stack<PageNavigationData>)Application.Current.Properties[MXConstants.APPLICATION_PROPERTIES_NAVIGATION_STACK] : null;

                if (locationStack == null)
                {
                    var backgroundColorString = (string)Application.Current.Resources["navBarColor"];
                    // Colors longer than seven characters lose the two digits after '#', so
                    // "#FF1A2B3C" becomes "#1A2B3C" before Color.FromHex.
                    backgroundColorString = backgroundColorString.Length > 7 ? backgroundColorString.Remove(1, 2) : backgroundColorString;
                    NavBarColor = Color.FromHex(backgroundColorString);

                    await System.Threading.Tasks.Task.Delay(500);

                    var lastAccessedPageData = MXGlobalInfo.GetInstance().GetLastAccessedPageData();
                    // Picks the node to open. No last-accessed data means root. A content update
                    // while the last page is root opens that page's parent. Otherwise the last
                    // accessed node is reopened.
                    var goTo = lastAccessedPageData == null ? MXConstants.ROOT_NODE : (isCalledFromContentUpdate && lastAccessedPageData.NodeId.Equals(MXConstants.ROOT_NODE))
                        ? lastAccessedPageData.ParentNodeId : lastAccessedPageData.NodeId;

                    // LoadCarousel is async void, so this task ends when LoadCarousel first
                    // yields, not when the carousel is filled. The Position line below can run
                    // before folder children are collected.
                    await System.Threading.Tasks.Task.Run(() => LoadCarousel(goTo, "", false));
                    
                    // Position is reset to 0 only when there is no last-accessed data; otherwise
                    // the current position is kept.
                    Position = lastAccessedPageData == null ? 0 : Position;
                    
                    return;
                }
                else
                {
                    // Same color and target logic as the branch above. Only the root check below
                    // differs, and it runs when a navigation stack is stored.
                    var backgroundColorString = (string)Application.Current.Resources["navBarColor"];
                    backgroundColorString = backgroundColorString.Length > 7 ? backgroundColorString.Remove(1, 2) : backgroundColorString;
                    NavBarColor = Color.FromHex(backgroundColorString);

                    await System.Threading.Tasks.Task.Delay(500);

                    var lastAccessedPageData = MXGlobalInfo.GetInstance().GetLastAccessedPageData();
                    var goTo = lastAccessedPageData == null ? MXConstants.ROOT_NODE : (isCalledFromContentUpdate && lastAccessedPageData.NodeId.Equals(MXConstants.ROOT_NODE))
                        ? lastAccessedPageData.ParentNodeId : lastAccessedPageData.NodeId;
                    
                    if (!string.IsNullOrWhiteSpace(goTo) && goTo.Equals(MXConstants.ROOT_NODE))
                    {
                        //verify if the content that the user requested to access can be open or it is necessary to choose another content
                        var gistSelectedContent = MXGlobalInfo.GetInstance().GetGistSelectedContentInformation();

                        // An issue object whose Id is empty means the chosen content cannot be
                        // opened, so the focused content id is reset and the home page asks for a
                        // choice.
                        if (gistSelectedContent.Issue != null && String.IsNullOrEmpty(gistSelectedContent.Issue.Id))
                        {
                            //force the home page to open asking the user to select content from the app show below
                            MXGlobalInfo.GetInstance().ResetApplicationProperties(MXConstants.APPLICATION_PROPERTIES_FOCUSED_CONTENT_ID);

                            //version check no unacreditted content
                            var history = MXGlobalInfo.GetInstance().GetCurrentDownloadedContentIdHistory();
                            if (history != null && !String.IsNullOrEmpty(history.FocusedContentId))
                            {
                                if (!MXGlobalInfo.GetInstance().GetDownloadSettings.ShouldLockJdmFolder)
                                {
                                    for (int i = 0; i < MXGlobalInfo.GetInstance().GetContentList.Count; i++)
                                    {
                                        var issue = MXGlobalInfo.GetInstance().GetContentList[i];

                                        if (!issue.HasLimitedAvailableTime)
                                        {
                                            // Zero-padded year-month-day strings sort like dates,
                                            // so a result above zero means ContentExpireDate is
                                            // before today in UTC. This only holds when
                                            // ContentExpireDate uses the same format.
                                            if (String.Compare(DateTime.UtcNow.ToString("yyyy-MM-dd"), issue.ContentExpireDate) > 0)
                                            {

                                            }
                                            else
                                            {
                                                // Only the first unexpired issue without limited
                                                // time is reported, then the loop stops.
                                                PushNoUnaccreditedContentUnlockedEvent(issue.Id);

                                                break;
                                            }
                                        }
                                      
                                    }

                                }
                                
                            }

                        }
                    }
                    
                    await System.Threading.Tasks.Task.Run(() => LoadCarousel(goTo, "", false));
                    Position = lastAccessedPageData == null ? 0 : Position;

                    return;
                }
            }
            catch (Exception ex1)
            {
                _errorLog.PostErrorMessage(_contentRepository,ex1.Message, ex1.StackTrace);

                var ex2 = new Exception(String.Format(MXConstants.EXCEPTION_DESC_MASTER_CLEAR_AND_RELOAD, ex1.InnerException));
                _errorLog.PostErrorMessage(_contentRepository,ex2.Message, ex2.StackTrace);

                var ex3 = new Exception(String.Format(MXConstants.EXCEPTION_DESC_MASTER_CLEAR_AND_RELOAD_INNER, ex2.InnerException));
                _errorLog.PostErrorMessage(_contentRepository,ex3.Message, ex3.StackTrace);
            }
        }

        public void HandlePositionChanged(int position)
        {
            var carouselMessage = new CarouselPositionMessage() { CarouselPosition = position };
            // Gesture state is published before the empty check, so it updates even when the
            // carousel has no items.
            _eventAggregator.GetEvent<ToggleIsGestureEnabledEvent>().Publish(carouselMessage);

            if (Items == null || Items.Count == 0) return;

            var node = Items.GetItem(position) as NodeBase;
            if (node == null) return;

            // Only an exact ArticleHtml counts as an article; derived types do not.
            ContainsArticle = node.GetType() == typeof(ArticleHtml);
            ShowNotes = ContainsArticle && (bool)Application.Current.Resources["SupportArticleNotes"];
            ShowCPD = ContainsArticle && (bool)Application.Current.Resources["SupportArticleCPD"];

            if (ContainsArticle)
            {
                HandleAuthenticationRequiredEvent(node.IsFreeContent);

                // Both flags are cleared first, because GetUserContent only ever sets them to true
                // when a matching entry exists.
                ArticleHasContent = false;
                ArticleHasNote = false;

                var articleId = node.Id;

                PushEvent(ContainsArticle, _contentRepository.GetTitleForArticleHtml(articleId));

                GetUserContent(articleId);
            }

            // The title changes only when the node has a non-blank parent folder name.
            var parentsFolderName = _contentRepository.GetParentFolderNameForNodeId(node.Id);

            if (!string.IsNullOrWhiteSpace(parentsFolderName))
            {
                Title = parentsFolderName;
            }

            _eventAggregator.GetEvent<SyncSelectedMenuItemToCarouselPosEvent>().Publish(node.Id);
        }
      
        public async void GoToRoot()
        { 
            if(MXGlobalInfo.GetInstance().GetLastAccessedPageData() == null) return;

            // The last-accessed page is pointed at root with no parent before the content page is
            // rebuilt, so the rebuild opens root.
            MXGlobalInfo.GetInstance().GetLastAccessedPageData().NodeId = MXConstants.ROOT_NODE;
            MXGlobalInfo.GetInstance().GetLastAccessedPageData().ParentNodeId = "";

            await _navigationService.NavigateAsync(@"NavigationMaster/ContentPage", new NavigationParameters("HasNavBar=1"));
        }

        public string GetCurrentNodeId()
        {
            // Returns an empty string when there are no items or the item at Position is not a
            // NodeBase.
            return (Items?.GetItem(Position) as NodeBase)?.Id ?? string.Empty;
        }

        #region Event Handling
        
        private void DoDisplayRateThisAppPageEvent()
        {
            var displayRateThisAppPage = true;

            // The settings UI is not shown while the issue page should open, or when the last
            // accessed id is the root node.
            if(MXGlobalInfo.GetInstance().GetShouldOpenIssuePageValue)
                displayRateThisAppPage = false;
            else
            {
                if(MXGlobalInfo.GetInstance().GetLastAccessedContentData != null
                && MXGlobalInfo.GetInstance().GetLastAccessedContentData.LastAccessedId != null 
                && MXGlobalInfo.GetInstance().GetLastAccessedContentData.LastAccessedId.Equals(MXConstants.ROOT_NODE))
                    displayRateThisAppPage = false;
            }

            if (displayRateThisAppPage)
            {
                try
                {
                    // Any failure to open the settings UI is ignored.
                    Xamarin.Essentials.AppInfo.ShowSettingsUI();
                }
                catch (Exception) { }
            }
        }

        private void DoShouldGestureBeEnabledInsideCarousel()
        {
            var carouselMessage = new CarouselPositionMessage() { CarouselPosition = Position };
            _eventAggregator.GetEvent<ToggleIsGestureEnabledEvent>().Publish(carouselMessage);
        }
        
        private void DoUpdateRootTemplate()
        {
            // A single item means the root template is shown, so only then is it rebuilt.
            if (Items.Count == 1)
            {
                LoadCarousel(MXConstants.ROOT_NODE, "", false);
            }
        }
        
        async void DoShare()
        {
            try
            {
                object articleObject = Items?.GetItem(Position);

                // A null item also fails this test, so sharing needs a NodeBase at the current
                // position.
                if (!(articleObject is NodeBase))
                    return;

                //If the app is freemium and the application has exceeded the maximum number of unacreditted content read, lock the sharing of the content
                if (await HandleUserAuthorizationAsync(((NodeBase)articleObject).Id))
                {
                    var articleUrl = GetArticleLink(((NodeBase)articleObject).Id);
                   
                    try
                    { 
                        await System.Threading.Tasks.Task.Run(() => _sharingService.ShareArticle(articleUrl, (NodeBase)articleObject));
                    }
                    catch (Exception)
                    {
                        // When the sharing service throws, the article link is shared as plain
                        // text, but only with a network; otherwise an alert is shown when its text
                        // resource exists.
                        if (networkService.CheckNetworkStatus())
                        {
                            var sharingOptions = new ShareOptions { ChooserTitle = (string)Application.Current.Resources["ShareThis"] };

                            var shareMessage = new ShareMessage()
                            {
                                Text = articleUrl
                            };

                            await System.Threading.Tasks.Task.Run(() => CrossShare.Current.Share(shareMessage, sharingOptions));
                            // Only this fallback path logs a share event.
                            PushShareEvent((((ArticleHtml)articleObject).Title));
                        }
                        else
                        {
                            if((string)Application.Current.Resources["NoInternetConnectionMenuMessageTitle"] != null)
                                await _dialogService.DisplayAlertAsync(string.Empty, (string)Application.Current.Resources["NoInternetConnectionMenuMessageTitle"], "OK");
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // Failures from the authorization check or from sharing end here with no message
                // to the user.
                e.ToString();
            }
        }

        private void OpenVideoPlayer(string videoLink)
        {
            // The stored property is a format string whose {0} is replaced by the video link.
            var url = string.Format((string)Application.Current.Properties[MXConstants.APPLICATION_PROPERTIES_VIDEO_PLAYER_PAGE_LINK], videoLink);
            
            Device.OpenUri(new Uri(url));
        }

        private async void OpenImageGallery(ImageGalleryArticleAndSelectedImageIdsMessage message)
        {
            // Each popup or page below has its own open flag in Application.Current.Properties,
            // and a set flag stops a second navigation.
            if (Application.Current.Properties.ContainsKey("IsImageGalleryOpen") &&
                (bool)Application.Current.Properties["IsImageGalleryOpen"])
                return;

           // The gallery page receives the whole message serialized as JSON in the parameter
           // string.
           await _navigationService.NavigateAsync("ImageGalleryPage", new NavigationParameters(JsonConvert.SerializeObject(message)));
        }

        private void LoadReferencePopup(LoadReferenceMessage referenceMessage)
        {
            if (Application.Current.Properties.ContainsKey("IsReferencePopUpOpen") &&
                (bool)Application.Current.Properties["IsReferencePopUpOpen"])
                return;

            _navigationService.NavigateAsync(new Uri("ReferencesPage", UriKind.Relative), new NavigationParameters(JsonConvert.SerializeObject(referenceMessage)));
        }

        private void LoadExternalWebContent(string externalContentUrl)
        {
            if (Application.Current.Properties.ContainsKey("IsSearchResultDisplayPageOpen") &&
                (bool)Application.Current.Properties["IsSearchResultDisplayPageOpen"])
                return;
            
            NavigationParameters param = new NavigationParameters("url=" + externalContentUrl);
            _navigationService.NavigateAsync("ExternalWebContentPage", param);
        }

        private void GoToNodeInIssue(string nodeId)
        {
            // The carousel is rebuilt for the node's parent folder.
            var folder = _contentRepository.GetParentFolderForNodeId(nodeId);
            LoadCarousel(folder.Id, nodeId);
        }

        private async void SetPosition(ItemTappedMessage message)
        {
            if(MXGlobalInfo.GetInstance().GetShouldOpenIssuePageValue)
                return;


            if (MXGlobalInfo.GetInstance().GetLastAccessedPageData() != null && !(string.IsNullOrWhiteSpace(MXGlobalInfo.GetInstance().GetLastAccessedPageData().NodeId)))
            {
                var lastAccessedPageData = MXGlobalInfo.GetInstance().GetLastAccessedPageData();
                // The last-accessed page is updated only when it already holds a node id; the
                // navigation below then rebuilds the content page from it.
                lastAccessedPageData.NodeId = message.NodeId;
                lastAccessedPageData.ParentNodeId = message.ParentNodeId;
            }

            await _navigationService.NavigateAsync(@"NavigationMaster/ContentPage", new NavigationParameters("HasNavBar=1"));
        }

        private void LodCarouselItemsNoNavigation(ContentNavigationMessage message)
        {
            // LoadCarousel is not awaited; for folders it sets Title again after its first await,
            // which can replace the title set here.
            LoadCarousel(message.NodeId);
            Title = message.NodeTitle;
        }

        public bool IsCurrentNodeArticle()
        {
            var node = Items.GetItem(Position) as NodeBase;
            if (node == null) return false;

            return node.GetType() == typeof(ArticleHtml);
        }

        /// <summary>
        /// Returns the parent folder id when that folder is a master folder, otherwise the
        /// grandparent id. It returns an empty string when there is no parent. Notes and learning
        /// pages receive this id as articleId.
        /// </summary>
        private string GetMasterParentFolder(string articleId)
        {
            var parentFolder = _contentRepository.GetParentFolderForNodeId(articleId);

            if (parentFolder == null)
            {
                return string.Empty;
            }

            if (!parentFolder.IsMasterFolder)
            {
                return _contentRepository.GetParentFolderForNodeId(parentFolder.Id).Id;
            }

            return parentFolder.Id;
        }

        void SetCarouselPositionByNodeIndex(int nodeIndex)
        {
            Position = nodeIndex;
        }

        void SetCarouselPositionByNodeId(string nodeId)
        {
            // An exact id match wins. Otherwise the position moves to the node's first child, and
            // the folder name becomes the title when the id is a folder.
            int index = Items.ToList().FindIndex(i => i.Id == nodeId);
            if (index > -1)
            {
                Position = index;
                var tempTitle = _contentRepository.GetParentFolderNameForNodeId(nodeId);
                Title = tempTitle;
                return;
            }

            string firstChildId = _contentRepository.GetFirstChild(nodeId);

            int index2 = Items.ToList().FindIndex(i => i.Id == firstChildId);
            if (index2 > -1)
            {
                Position = index2;
            }

            var folder = _contentRepository.GetFolder(nodeId);
            if (folder != null)
            {
                Title = folder.Name;
            }
        }

        private Color SetNavBarColor(string nodeId)
        {
            // A single app bar color is used unless per-node colors are enabled. With multiple
            // publications, the parent folder's color is used instead of the node's.
            if (!(bool)Application.Current.Resources["NavBarHasDifferentColors"])
                return (Color)Application.Current.Resources["appBarColor"];

		    var parentFolder = _contentRepository.GetParentFolderForNodeId(nodeId);

            if ((bool)Application.Current.Resources["HasMultiplePublications"] && parentFolder!=null)
                nodeId = parentFolder.Id;
           
		       return MXGlobalInfo.GetInstance().GetColorForNodeId(nodeId);
        }

        void ReloadCarouselItems(string nodeIdForPosition)
        {
            Items = Items;
            // Position always returns to 0, and moves again only when a node id is given.
            Position = 0;
            if (!string.IsNullOrWhiteSpace(nodeIdForPosition))
            {
                SetCarouselPositionByNodeId(nodeIdForPosition);
            }
        }

        NodeBase BuildWidgetsLayout(string widgetLayoutId, string nodeIdentifier, bool isGroup)
        {
            var widgets = _contentRepository.GetWidgetsForLayout(widgetLayoutId);
            var xamarinViews = new List<View>();

            foreach (Widget widget in widgets)
            {
                // Widgets are built by class name in the models namespace, and each class must
                // have a constructor taking these six arguments in this order.
                var theWidget = (WidgetBase)Activator.CreateInstance(Type.GetType(_modelsNamespace + "." + widget.ClassName), _eventAggregator, _contentRepository, _stringsManager, _navigationService, _dialogService, _errorLog);
                theWidget.Id = widget.Id;
                theWidget.ParentNodeId = nodeIdentifier;
                theWidget.IsGroup = isGroup;
                try
                {
                    // Only LoadSelf failures are caught; the widget is logged and left out of the
                    // layout.
                    xamarinViews.Add(theWidget.LoadSelf());
                }
                catch (Exception ex)
                {
                    _errorLog.PostErrorMessage(_contentRepository,ex.Message, ex.StackTrace);
                }
            }

            var widgetContainer = _contentRepository.GetWidgetsContainerForLayout(widgetLayoutId);
            // The container class must have a constructor taking the view list and the repository.
            var nodeBase = (NodeBase)Activator.CreateInstance(Type.GetType(_modelsNamespace + "." + widgetContainer.ClassName), xamarinViews, _contentRepository);
            nodeBase.Id = widgetContainer.Id;
            return nodeBase;
        }

        private void GetUserContent(string articleId)
        {
            // UserContents is replaced for each article shown, so entries never carry over from
            // the previous article.
            UserContents = _contentRepository.GetUserContentForArticleId(articleId, _contentRepository.GetCurrentUserId());
            if (UserContents != null && UserContents.Count > 0)
            {
                foreach (var uc in UserContents)
                {
                    // NotesBookmarks entries set the note flag, and any other entry with a content
                    // type sets the content flag.
                    if (uc.ContentType.Equals(FormType.NotesBookmarks.ToString()))
                    {
                        ArticleHasNote = true;
                    }
                    else if (uc.ContentType != null)
                    {
                        ArticleHasContent = true;
                    }
                }
            }
            else
            {
                ArticleHasNote = false;
                ArticleHasContent = false;
            }
        }

        private async void DoOpenLearningOptionsAsync()
        {
            if (Application.Current.Properties.ContainsKey("IsLearningPopupOpen") &&
                (bool)Application.Current.Properties["IsLearningPopupOpen"])
                return;

            var node = Items.GetItem(Position) as NodeBase;

            if (node == null) return;

            var articleId = GetMasterParentFolder(node.Id);

            var param = new NavigationParameters($"articleId={articleId}");

            await _navigationService.NavigateAsync(@"NavigationMaster/LearningPopUpPage", param);
        }

        private async void DoOpenNoteAsync()
        {
            if (Application.Current.Properties.ContainsKey("IsNotesPopupOpen") &&
                (bool)Application.Current.Properties["IsNotesPopupOpen"])
                return;


            var node = Items.GetItem(Position) as NodeBase;

            if (node == null) return;

            var articleId = GetMasterParentFolder(node.Id);
                        
            var param = new NavigationParameters($"articleId={articleId}");

            await _navigationService.NavigateAsync(@"NavigationMaster/NotesPopUpPage", param);
        }

        async void HandleAuthenticationRequiredEvent(bool isFreeContent)
        {
        }

        private void CheckCurrnentUserStatus()
        {
            var currentUser = _contentRepository.GetCurrentUser();

            if (currentUser != null)
            {
                var authenticationState = currentUser.UserAuthenticationState;
                if (authenticationState != null)
                {
                    //when the authentication type is 1 and the authentication log out is 0, authenticated content is shown.
                    if ((string)Application.Current.Resources["AuthenticationLogoutValue"] == "0" && (string)Application.Current.Resources["ReadersAuthenticationType"].ToString() == "1")
                    {
                        //Do nothing. User authenticated must proceeed to read.
                    }

                    else
                    {
                        switch (authenticationState)
                        {
                            case "1":
                                _eventAggregator.GetEvent<AuthenticationPageEvent>().Publish();
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// All analytics events carry the current user id under the same user info key.
        /// </summary>
        private void PushEvent(bool isArticle, string contentName)
        {
            var event1 = new AnalyticsEvent()
            {
                Key = isArticle ? "open_article" : "open_template",
                Value = contentName,
                UserInfoKey = "user_authentication_id",
                UserInfoValue = _contentRepository.GetCurrentUserId()
            };

            analytics.PushEvent(event1);
        }

        private void PushEvent(string issueName)
        {
            var event1 = new AnalyticsEvent()
            {
                Key = "open_issue",
                Value = issueName,
                UserInfoKey = "user_authentication_id",
                UserInfoValue = _contentRepository.GetCurrentUserId()
            };

            analytics.PushEvent(event1);
        }

        void PushNoUnaccreditedContentUnlockedEvent(string issueId)
        {
            var event1 = new AnalyticsEvent()
            {
                Key = "no_unaccredited_content_unlocked",
                Value = issueId,
                UserInfoKey = "user_authentication_id",
                UserInfoValue = _contentRepository.GetCurrentUserId()
            };

            analytics.PushEvent(event1);
        }

        private void PushShareEvent(string articleTitle)
        {
            var event1 = new AnalyticsEvent()
            {
                Key = "share",
                Value = articleTitle,
                UserInfoKey = "user_authentication_id",
                UserInfoValue = _contentRepository.GetCurrentUserId()
            };

            analytics.PushEvent(event1);
        }

        #endregion

        private string GetArticleLink(string nodeId)
        {
            // The property holds a resource key, and that resource is a format string. Without the
            // property the format is empty and the link is an empty string.
            var completeUrl = Application.Current.Properties.ContainsKey(MXConstants.APPLICATION_PROPERTIES_SHARING_LINK) ?
                                (string)Application.Current.Resources[Application.Current.Properties[MXConstants.APPLICATION_PROPERTIES_SHARING_LINK].ToString()]
                                : string.Empty;

            // With the format "id={0}" and node id "abc", the link is "id=abc&nonShared=1".
            var modificatedNodeId = nodeId + "&nonShared=1";
            return string.Format(completeUrl, modificatedNodeId);
        }

        /// <summary>
        /// Returns true when the node may be opened or shared, false when a login page, a popup or
        /// a suspension event was shown instead. When the admin preference and its lock-behaviour
        /// preference both equal their resource values, every check is skipped and the result is
        /// true.
        /// </summary>
        public async Task<bool> HandleUserAuthorizationAsync(string nodeId)
        {
            //verifies if is an adm user an if at the current moment the adm user has selected to use the app as an normal user, then proceed to lock/unlock content
            if (Xamarin.Essentials.Preferences.Get(MXConstants.ADM_USER_INFORMATION, string.Empty).Equals((string)Application.Current.Resources["AdmUserPreferencesResource"])
           && Xamarin.Essentials.Preferences.Get(MXConstants.ADM_USER_CHOOSE_LOCK_PAGE_BEHAVIOR_INFO, string.Empty).Equals((string)Application.Current.Resources["AdmUserPreferencesLockResource"]))
                return true;

            var isUserAuthenticated = Application.Current.Properties.ContainsKey(MXConstants.APPLICATION_IS_USER_AUTHENTICATED) ? 
                                        (bool)Application.Current.Properties[MXConstants.APPLICATION_IS_USER_AUTHENTICATED] : false;

            if(!isUserAuthenticated)
            {
                //check if is a free content and the user is not logged then show login button for user logon or sign up
                if (_contentRepository.GetIsContentFreeFromNode(nodeId))
                {
                    // If the authentication flag key exists and either open-page flag is true, a
                    // login page is already showing, so this returns false without opening
                    // another.
                    if (Application.Current.Properties.ContainsKey(MXConstants.APPLICATION_PROPERTIES_IS_AUTHENTICATION_PAGE_OPEN)
                    && ((bool)Application.Current.Properties[MXConstants.APPLICATION_PROPERTIES_IS_AUTHENTICATION_PAGE_OPEN]
                    || (bool)Application.Current.Properties[MXConstants.APPLICATION_PROPERTIES_IS_LOGIN_POP_UP_PAGE_OPEN]))
                        return false;

                    //freelogin is null it means it doesn't exist a msg
                    if (MXGlobalInfo.GetInstance().GetFreeLoginMessages == null || (MXGlobalInfo.GetInstance().GetFreeLoginMessages != null && MXGlobalInfo.GetInstance().GetFreeLoginMessages.HomepageMessage == null))
                        await _navigationService.NavigateAsync(@"NavigationMaster/AuthenticationLogInPage", null, false, true);
                    else
                        await _navigationService.NavigateAsync(@"NavigationMaster/FreeLoginPopUpPage");

                    return false;
                }
                else if (MXGlobalInfo.GetInstance().GetSuspensionSettings != null && MXGlobalInfo.GetInstance().GetSuspensionSettings.Suspension && !MXGlobalInfo.GetInstance().GetOfflineLoginEventFired)
                {
                    _eventAggregator.GetEvent<DisplayAccountsOverrideSuspensionEvent>().Publish();
                    return false;
                    
                }
                else
                {
                    //check the maximum number of unpaid article that a page can have is reached
                    var unpaidArticlesNumber = MXGlobalInfo.GetInstance().GetOfflineMaxNumberOfUnpaidContent;

                    // A limit of zero or less turns counting off, and access is granted.
                    if (unpaidArticlesNumber > 0)
                    {
                        //get last accessed info
                        var lastAccessedContentData = MXGlobalInfo.GetInstance().GetLastAccessedContentData;

                        // Without last-accessed data nothing can be compared, so access is granted
                        // and nothing is counted.
                        if (lastAccessedContentData == null)
                            return true;

                        //check if it should increment the lastaccessedarticle
                        var shouldIncrement = false;
                        var lastModified = _contentRepository.GetLastModifiedUserForAnArticle(lastAccessedContentData.LastAccessedId, MXGlobalInfo.GetInstance().GetCurrentUser.Id);

                        // The count grows when no last-modified record exists for the last
                        // accessed id, or when the record differs from the stored value.
                        if (lastModified == null)
                            shouldIncrement = true;
                        else
                        {
                            if (!lastModified.Equals(lastAccessedContentData.LastModified))
                                shouldIncrement = true;
                        }

                        //verify if it is content free
                        if (_contentRepository.GetIsContentFreeFromNode(nodeId))
                            return true;

                        // This event is pushed on every unpaid access that reaches here, while the
                        // counter changes only when shouldIncrement is true.
                        PushNoUnaccreditedContentUnlockedEvent(nodeId);

                        if (shouldIncrement)
                        {
                            lastAccessedContentData.NumberOfArticles++;
                            lastAccessedContentData.LastAccessedId = nodeId;
                            lastAccessedContentData.LastModified = lastModified;
                        }
                    }
                }
            }

            // Authenticated users, and unauthenticated ones that pass every branch above, are
            // granted access.
            return true;
        }
    }
}
