/*
 * Backs the carousel page that pages through content nodes (articles and widget-built templates)
 * and keeps the bar title, nav bar, gesture state, menu selection and analytics in step with the
 * page shown. The constructor subscribes to events that last as long as the view model. Each
 * OnNavigatingTo subscribes the link, menu and gallery events again, keeping their tokens so that
 * Destroy can drop them. A change of Position goes through HandlePositionChanged, which publishes
 * the gesture state, sets the article flags, loads the user's notes and content, and syncs the
 * menu. Sharing first passes AuthService's gate, then tries OnShareTapped and falls back to a
 * plain link share.
 */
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
using BRINOFEN.Base.Models.Structure;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Services.Interfaces;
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
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Plugin.Popups;

namespace BRINOFEN.Base.ViewModels
{
    public partial class MasterCarouselViewModel : BaseViewModel, IAuthorizableContent, IDestructible
    {

        /// <summary>
        /// Navigation key carrying an article id; its presence in OnNavigatedTo makes the current
        /// page refresh its indicators, and SetPosition sends it to InitializeAsync to open the
        /// tapped article.
        /// </summary>
        public const string KEY_GO_TO_ARTICLE_ID = "goToarticleId";

        /// <summary>
        /// Backing field for ContainsArticle; true only while the node at Position is exactly an
        /// ArticleHtml, as HandlePositionChanged sets it.
        /// </summary>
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

        /// <summary>
        /// Tokens filled by SubscribeContentEvents and handed back in UnsubscribeEvents; until the
        /// first subscription they are null.
        /// </summary>
        public SubscriptionToken loadExternalPageSubscriptionToken;
        public SubscriptionToken loadReferenceSubscriptionToken;
        public SubscriptionToken menuItemTappedEventToken;
        public SubscriptionToken loadNodeSubscriptionToken;
        public SubscriptionToken openImageGalleryEventToken;
        public SubscriptionToken displayRateThisAppPageEventToken;

        /// <summary>
        /// Prefix joined to the class names stored for widgets and widget containers, so
        /// BuildWidgetsLayout can create them by reflection.
        /// </summary>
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

            // The bar is 70 units high on iOS and 50 on every other platform; the carousel starts
            // at the full reported screen height.
            NavBarHeight = Device.RuntimePlatform == "iOS" ? 70 : 50;
            CarouselHeight = deviceInfo.ScreenHeight;
            
            Title = (string)Application.Current.Resources["AppName"];
            SubscribeEvents();
            Share = new DelegateCommand(DoShare);
            OpenNote = new DelegateCommand(async () => await ShowPopupBookmark());
            OpenLearningOptions = new DelegateCommand(async () => await ShowCPDOptions());
            _sharingService = sharingService;
            _errorLog = errorLog;
        }

        /// <summary>
        /// These subscriptions keep no tokens and are not removed in UnsubscribeEvents, so they
        /// stay for the life of the view model.
        /// </summary>
        private void SubscribeEvents()
        {
            _eventAggregator.GetEvent<SetCarouselPositionByIndexEvent>().Subscribe(SetCarouselPositionByNodeIndex);
            _eventAggregator.GetEvent<ContentFolderTappedEvent>().Subscribe(LoadCarouselItemsNoNavigation);
            // The flag tells CarouselPositionChanged whether the reload comes from a content
            // update.
            _eventAggregator.GetEvent<ReloadCarouselContentEvent>().Subscribe(isCalledFromContentUpdate => CarouselPositionChanged(isCalledFromContentUpdate));
            _eventAggregator.GetEvent<OpenExternalContentInNativeBrowserEvent>().Subscribe(OpenExternalContentInNativeBrowser);
            _eventAggregator.GetEvent<OpenVideoPlayerPageEvent>().Subscribe(videoLink => OnVideoPlayerTapped(videoLink));
            _eventAggregator.GetEvent<UpdateRootTemplateAfterDownloadFromMenu>().Subscribe(DoUpdateRootTemplate);
            _eventAggregator.GetEvent<ShouldGestureBeEnabledInsideCarousel>().Subscribe(DoShouldGestureBeEnabledInsideCarousel);
        }

        /// <summary>
        /// Runs on every OnNavigatingTo, before InitializeAsync, so links, menu taps and gallery
        /// requests are handled as soon as the carousel is built.
        /// </summary>
        public void SubscribeContentEvents()
        {
            menuItemTappedEventToken = _eventAggregator.GetEvent<MenuItemTappedEvent>().Subscribe(SetPosition);
            loadReferenceSubscriptionToken = _eventAggregator.GetEvent<LoadReferenceEvent>().Subscribe(referenceMessage => ViewReference(referenceMessage));
            loadNodeSubscriptionToken = _eventAggregator.GetEvent<GoToNodeInIssueEvent>().Subscribe(GoToNodeInIssue);
            loadExternalPageSubscriptionToken = _eventAggregator.GetEvent<LoadExternalWebContentEvent>().Subscribe(LoadExternalWebContent);
            openImageGalleryEventToken = _eventAggregator.GetEvent<OpenImageGalleryEvent>().Subscribe(message => OnSignalImageTapped(message));
            displayRateThisAppPageEventToken = _eventAggregator.GetEvent<DisplayRateThisAppPageEvent>().Subscribe(() => SendFeedback());
        }

        /// <summary>
        /// The carousel page has left for good (another page took its place): its link and menu
        /// subscriptions go with it.
        /// </summary>
        public void Destroy()
        {
            UnsubscribeEvents();
        }

        /// <summary>
        /// Drops only the six token-based subscriptions, then publishes UnsubscribeEvents so that
        /// other subscribers can drop theirs.
        /// </summary>
        public void UnsubscribeEvents()
        {
            _eventAggregator.GetEvent<MenuItemTappedEvent>().Unsubscribe(menuItemTappedEventToken);
            _eventAggregator.GetEvent<LoadReferenceEvent>().Unsubscribe(loadReferenceSubscriptionToken);
            _eventAggregator.GetEvent<GoToNodeInIssueEvent>().Unsubscribe(loadNodeSubscriptionToken);
            _eventAggregator.GetEvent<LoadExternalWebContentEvent>().Unsubscribe(loadExternalPageSubscriptionToken);
            _eventAggregator.GetEvent<OpenImageGalleryEvent>().Unsubscribe(openImageGalleryEventToken);
            _eventAggregator.GetEvent<DisplayRateThisAppPageEvent>().Unsubscribe(displayRateThisAppPageEventToken);

            _eventAggregator.GetEvent<UnsubscribeEvents>().Publish();
        }

        /// <summary>
        /// Application.Current.Properties holds a flag that blocks a second link while the first
        /// one is still being handled, for example while the alert is still open.
        /// </summary>
        async private void OpenExternalContentInNativeBrowser(string url) 
        {
            if (Application.Current.Properties.ContainsKey("IsOpenPageInExternalBrowserOpen") &&
                (bool)Application.Current.Properties["IsOpenPageInExternalBrowserOpen"])
                return;

            Application.Current.Properties["IsOpenPageInExternalBrowserOpen"] = true;

            // The alert appears only when the LinksInBrowserTitle resource is defined; the link
            // opens after the user closes it.
            if ((string)Application.Current.Resources["LinksInBrowserTitle"] != null)
            {
                await _dialogService.DisplayAlertAsync(string.Empty, (string)Application.Current.Resources["LinksInBrowserTitle"], "OK");
            }

            // A relative or malformed string opens nothing.
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
                Device.OpenUri(uri);
            // The browser has the page now: the next such link opens it again.
            Application.Current.Properties["IsOpenPageInExternalBrowserOpen"] = false;
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            // Back from a form (GenericFormPage and the MCQ pages send goToarticleId): the article
            // shown reads its notes/content indicators again.
            if (parameters.ContainsKey(KEY_GO_TO_ARTICLE_ID))
                HandlePositionChanged(Position);
        }

        public async override void OnNavigatingTo(INavigationParameters parameters)
        {
            // HasNavigationBar goes back to true on every navigation, so a page gets no bar only
            // when it passes HasNavBar set to false.
            var values = parameters.Values;
            HasNavigationBar = true;
            if(values.Count() != 0)
            {
                if (parameters.ContainsKey("HasNavBar"))
                {
                    HasNavigationBar = (bool)parameters["HasNavBar"];
                }

                if (parameters.ContainsKey("issueNameKey"))
                {
                    var issueName = (string)parameters["issueNameKey"];
                    // An issue name in the parameters is logged as an open_issue analytics event.
                    PushEvent(issueName);
                }
            }


            SubscribeContentEvents();

            // Prism's initialize step: reads nodeId / goToarticleId and builds the carousel.
            await InitializeAsync(parameters);
        }

        /// <summary>
        /// Opens or closes the master menu, then sends the current position so the gesture state
        /// matches the page under it.
        /// </summary>
        private void DoToggleMasterIsPresented()
        {
            _eventAggregator.GetEvent<ToggleMasterIsPresentedEvent>().Publish(true);
            var carouselMessage = new CarouselPositionMessage() { CarouselPosition = Position };
            _eventAggregator.GetEvent<ToggleIsGestureEnabledEvent>().Publish(carouselMessage);
        }

        /// <summary>
        /// The gesture message goes out before any check, so gestures are updated even when the
        /// carousel is empty or the position holds no node.
        /// </summary>
        public void HandlePositionChanged(int position)
        {
            var carouselMessage = new CarouselPositionMessage() { CarouselPosition = position };
            _eventAggregator.GetEvent<ToggleIsGestureEnabledEvent>().Publish(carouselMessage);

            if (Items == null || Items.Count == 0) return;

            var node = Items.GetItem(position) as NodeBase;
            if (node == null) return;

            // Only the exact ArticleHtml type counts, so a subclass of it is not treated as an
            // article. The SupportArticleNotes and SupportArticleCPD resources must be booleans.
            ContainsArticle = node.GetType() == typeof(ArticleHtml);
            ShowNotes = ContainsArticle && (bool)Application.Current.Resources["SupportArticleNotes"];
            ShowCPD = ContainsArticle && (bool)Application.Current.Resources["SupportArticleCPD"];

            if (ContainsArticle)
            {
                HandleAuthenticationRequiredEvent(node.IsFreeContent);

                // Both indicators are cleared first because GetUserContent only ever sets them to
                // true inside its loop.
                ArticleHasContent = false;
                ArticleHasNote = false;

                var articleId = node.Id;

                PushEvent(ContainsArticle, _contentRepository.GetTitleForArticleHtml(articleId));

                GetUserContent(articleId);
            }

            // The title becomes the parent folder's name for every node kind, but only when that
            // name is not blank; otherwise the earlier title stays.
            var parentsFolderName = _contentRepository.GetParentFolderNameForNodeId(node.Id);

            if (!string.IsNullOrWhiteSpace(parentsFolderName))
            {
                Title = parentsFolderName;
            }

            _eventAggregator.GetEvent<SyncSelectedMenuItemToCarouselPosEvent>().Publish(node.Id);
        }
      
        public string GetCurrentNodeId()
        {
            // Gives an empty string when Items is null, or when the item at Position is not a
            // NodeBase or has a null Id.
            return (Items?.GetItem(Position) as NodeBase)?.Id ?? string.Empty;
        }

        #region Event Handling
        
        private void DoShouldGestureBeEnabledInsideCarousel()
        {
            var carouselMessage = new CarouselPositionMessage() { CarouselPosition = Position };
            _eventAggregator.GetEvent<ToggleIsGestureEnabledEvent>().Publish(carouselMessage);
        }
        
        /// <summary>
        /// Rebuilds from the root only while the carousel holds a single item, for example the root
        /// template, after a download from the menu.
        /// </summary>
        private void DoUpdateRootTemplate()
        {
            if (Items.Count == 1)
            {
                RebuildCarousel(MXConstants.ROOT_NODE, false, "");
            }
        }
        
        async void DoShare()
        {
            try
            {
                // Reads the item at the current Position; a non-node item ends the share without
                // any message.
                object articleObject = Items?.GetItem(Position);

                if (!(articleObject is NodeBase))
                    return;

                //If the app is freemium and the application has exceeded the maximum number of unacreditted content read, lock the sharing of the content
                if (await HandleUserAuthorizationAsync(((NodeBase)articleObject).Id))
                {
                    // The link is built before the share attempt so the fallback below can send it
                    // as plain text.
                    var articleUrl = GetArticleLink(((NodeBase)articleObject).Id);
                   
                    try
                    { 
                        await OnShareTapped();
                    }
                    catch (Exception)
                    {
                        if (networkService.IsConnected())
                        {
                            var sharingOptions = new ShareOptions { ChooserTitle = (string)Application.Current.Resources["ShareThis"] };

                            var shareMessage = new ShareMessage()
                            {
                                Text = articleUrl
                            };

                            // The share sheet is started from a background task; the share
                            // analytics event is recorded only after it returns and only when a
                            // connection was present.
                            await System.Threading.Tasks.Task.Run(() => CrossShare.Current.Share(shareMessage, sharingOptions));
                            PushShareEvent((((ArticleHtml)articleObject).Name));
                        }
                        else
                        {
                            // Offline, an alert is shown only when the
                            // NoInternetConnectionMenuMessageTitle resource exists; otherwise the
                            // share fails without a message.
                            if((string)Application.Current.Resources["NoInternetConnectionMenuMessageTitle"] != null)
                                await _dialogService.DisplayAlertAsync(string.Empty, (string)Application.Current.Resources["NoInternetConnectionMenuMessageTitle"], "OK");
                        }
                    }
                }
            }
            catch(Exception e)
            {
                e.ToString();
            }
        }

        private void LoadExternalWebContent(string externalContentUrl)
        {
            // No web page is pushed while the search result page is open, as that page's flag in
            // Application.Current.Properties shows.
            if (Application.Current.Properties.ContainsKey("IsSearchResultDisplayPageOpen") &&
                (bool)Application.Current.Properties["IsSearchResultDisplayPageOpen"])
                return;
            
            // Each "&" goes as "[amp]", so the query parsing keeps the URL whole.
            NavigationParameters param = new NavigationParameters("url=" + externalContentUrl.Replace("&", "[amp]"));
            // The navigation is started without awaiting it, so this handler returns before the
            // page appears.
            _navigationService.NavigateAsync("ExternalWebContentPage", param);
        }

        private void GoToNodeInIssue(string nodeId)
        {
            // The carousel is rebuilt on the node's parent folder, and nodeId is passed so the
            // carousel stops on that node instead of the first page.
            var folder = _contentRepository.GetParentFolderForNodeId(nodeId);
            RebuildCarousel(folder.Id, false, nodeId);
        }

        private async void SetPosition(ItemTappedMessage message)
        {
            // The tapped article opens in its issue's carousel, as the goToarticleId shortcut does.
            await InitializeAsync(new NavigationParameters { { KEY_GO_TO_ARTICLE_ID, message.NodeId } });
        }

        private void LoadCarouselItemsNoNavigation(ContentNavigationMessage message)
        {
            // RebuildCarousel is not awaited; it leaves Title alone, so the title set here stays.
            RebuildCarousel(message.NodeId, false, "");
            Title = message.NodeTitle;
        }

        public bool IsCurrentNodeArticle()
        {
            // Unlike GetCurrentNodeId, this does not guard against a null Items.
            var node = Items.GetItem(Position) as NodeBase;
            if (node == null) return false;

            return node.GetType() == typeof(ArticleHtml);
        }

        /// <summary>
        /// Climbs at most two levels. If the parent is a master folder, its id is returned;
        /// otherwise the grandparent's id is returned, or an empty string when there is no parent
        /// or grandparent.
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
                return _contentRepository.GetParentFolderForNodeId(parentFolder.Id)?.Id ?? string.Empty;
            }

            return parentFolder.Id;
        }

        /// <summary>
        /// The index is taken as it comes; no bounds check is made against Items.
        /// </summary>
        void SetCarouselPositionByNodeIndex(int nodeIndex)
        {
            Position = nodeIndex;
        }

        /// <summary>
        /// First looks for nodeId among the carousel items. If it is not there, nodeId is treated
        /// as a folder: the carousel moves to that folder's first child and the title becomes the
        /// folder's name. For example, tapping folder F with first child A at index 3 moves to 3
        /// and shows F's name.
        /// </summary>
        void SetCarouselPositionByNodeId(string nodeId)
        {
            int index = Items.ToList().FindIndex(i => i.Id == nodeId);
            if (index > -1)
            {
                Position = index;
                Title = _contentRepository.GetParentFolderNameForNodeId(nodeId);
                return;
            }

            string firstChildId = _contentRepository.GetFirstChild(nodeId);

            int firstChildIndex = Items.ToList().FindIndex(i => i.Id == firstChildId);
            if (firstChildIndex > -1)
            {
                Position = firstChildIndex;
            }

            // The folder's name is applied even when its first child is not in Items, and then
            // Position keeps the value it had before.
            var folder = _contentRepository.GetFolder(nodeId);
            if (folder != null)
            {
                Title = folder.Name;
            }
        }

        /// <summary>
        /// With a single colour scheme, the appBarColor resource is used. With multiple
        /// publications, the colour comes from the node's parent folder instead of the node itself.
        /// </summary>
        private Color GetNavBarColor(string nodeId)
        {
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
            // The position goes back to the first page, and moves to nodeIdForPosition only when
            // that id is not blank.
            Position = 0;
            if (!string.IsNullOrWhiteSpace(nodeIdForPosition))
            {
                SetCarouselPositionByNodeId(nodeIdForPosition);
            }
        }

        /// <summary>
        /// Creates each widget of the layout from its stored class name, which must resolve through
        /// Type.GetType under _modelsNamespace and have a constructor taking these six services.
        /// </summary>
        NodeBase BuildWidgetsLayout(string widgetLayoutId, string nodeIdentifier, bool isGroup)
        {
            var widgets = _contentRepository.GetWidgetsForLayout(widgetLayoutId);
            var xamarinViews = new List<View>();

            foreach (Widget widget in widgets)
            {
                var theWidget = (WidgetBase)Activator.CreateInstance(Type.GetType(_modelsNamespace + "." + widget.ClassName), _eventAggregator, _contentRepository, _stringsManager, _navigationService, _dialogService, _errorLog);
                theWidget.Id = widget.Id;
                theWidget.ParentNodeId = nodeIdentifier;
                theWidget.IsGroup = isGroup;
                // A widget whose LoadSelf throws is logged and left out, so the container gets
                // only the views that loaded.
                try
                {
                    xamarinViews.Add(theWidget.LoadSelf());
                }
                catch (Exception ex)
                {
                    _errorLog.PostErrorMessage(_contentRepository,ex.Message, ex.StackTrace);
                }
            }

            var widgetContainer = _contentRepository.GetWidgetsContainerForLayout(widgetLayoutId);
            // The container class is built from the loaded views and the repository; the node it
            // returns takes the container's id.
            var nodeBase = (NodeBase)Activator.CreateInstance(Type.GetType(_modelsNamespace + "." + widgetContainer.ClassName), xamarinViews, _contentRepository);
            nodeBase.Id = widgetContainer.Id;
            return nodeBase;
        }

        /// <summary>
        /// Reads the current user's saved items for the article. A NotesBookmarks entry lights
        /// ArticleHasNote, and any other entry with a non-null type lights ArticleHasContent. For
        /// example, one note and one form answer set both to true.
        /// </summary>
        private void GetUserContent(string articleId)
        {
            UserContents = _contentRepository.GetUserContentForArticleId(articleId, _contentRepository.GetCurrentUserId());
            if (UserContents != null && UserContents.Count > 0)
            {
                foreach (var uc in UserContents)
                {
                    if (FormType.NotesBookmarks.ToString().Equals(uc.ContentType))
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

        async void HandleAuthenticationRequiredEvent(bool isFreeContent)
        {
        }

        /// <summary>
        /// Articles are logged as open_article and everything else as open_template, each tagged
        /// with the current user id.
        /// </summary>
        private void PushEvent(bool isArticle, string contentName)
        {
            var analyticsEvent = new AnalyticsEvent()
            {
                Key = isArticle ? "open_article" : "open_template",
                Value = contentName,
                UserInfoKey = "user_authentication_id",
                UserInfoValue = _contentRepository.GetCurrentUserId()
            };

            analytics.PushEvent(analyticsEvent);
        }

        private void PushEvent(string issueName)
        {
            var analyticsEvent = new AnalyticsEvent()
            {
                Key = "open_issue",
                Value = issueName,
                UserInfoKey = "user_authentication_id",
                UserInfoValue = _contentRepository.GetCurrentUserId()
            };

            analytics.PushEvent(analyticsEvent);
        }

        void PushNoUnaccreditedContentUnlockedEvent(string issueId)
        {
            var analyticsEvent = new AnalyticsEvent()
            {
                Key = "no_unaccredited_content_unlocked",
                Value = issueId,
                UserInfoKey = "user_authentication_id",
                UserInfoValue = _contentRepository.GetCurrentUserId()
            };

            analytics.PushEvent(analyticsEvent);
        }

        private void PushShareEvent(string articleTitle)
        {
            var analyticsEvent = new AnalyticsEvent()
            {
                Key = "share",
                Value = articleTitle,
                UserInfoKey = "user_authentication_id",
                UserInfoValue = _contentRepository.GetCurrentUserId()
            };

            analytics.PushEvent(analyticsEvent);
        }

        #endregion

        /// <summary>
        /// The SHARING_LINK property names a resource that holds a format string, and the node id
        /// plus "&amp;nonShared=1" fills its {0}. Node "42" with format "...?id={0}" gives
        /// "...?id=42&amp;nonShared=1". Without that property, the format is empty and so is the
        /// link.
        /// </summary>
        private string GetArticleLink(string nodeId)
        {
            var linkFormat = Application.Current.Properties.ContainsKey(MXConstants.APPLICATION_PROPERTIES_SHARING_LINK) ?
                                (string)Application.Current.Resources[Application.Current.Properties[MXConstants.APPLICATION_PROPERTIES_SHARING_LINK].ToString()]
                                : string.Empty;

            var modifiedNodeId = nodeId + "&nonShared=1";
            return string.Format(linkFormat, modifiedNodeId);
        }

        /// <summary>
        /// Returns true when the node may be opened or shared, false when AuthService's gate
        /// (CheckAuthenticationBeforeNavigation) opened a login page or showed an alert instead.
        /// </summary>
        public async Task<bool> HandleUserAuthorizationAsync(string nodeId)
        {
            // A new AuthService is created for each call, so no authorization state is carried
            // over between calls here.
            var authService = new AuthService(_contentRepository, _eventAggregator, _navigationService, _dialogService, _errorLog);
            return await authService.HandleUserAuthorizationAsync(nodeId);
        }
    }
}
