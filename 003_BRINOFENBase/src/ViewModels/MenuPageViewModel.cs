/*
 * Drives the app's slide-out navigation menu. It builds a two-level list of groups, each a
 * SelectCategoryViewModel key holding ExpandableMenuItem children, from the content repository,
 * expands and collapses them on tap, and turns taps into Prism events or navigations that move the
 * content carousel. The view model starts in Root mode, listing root folders or one combined
 * group, and TryLoadMenuItems switches it to FolderContent mode, showing one folder's children;
 * Categories is replaced whole on each switch. Events from other parts of the app (carousel
 * navigation, position sync, download progress, go-to-root, reset) are subscribed in the
 * constructor and feed back into the same loading methods. Download buttons fetch content through
 * a ContentManager and use Application.Current.Properties as a shared in-progress flag and queue,
 * and most behaviour is switched by entries in Application.Current.Resources.
 */
namespace BRINOFEN.Base.ViewModels
{
    using BRINOFEN.Base.Events;
    using BRINOFEN.Base.Infrastructure;
    using BRINOFEN.Base.Messages;
    using BRINOFEN.Base.Models.Enums;
    using BRINOFEN.Base.Models.Menu;
    using BRINOFEN.Base.Models.Profile;
    using BRINOFEN.Base.Models.Structure;
    using BRINOFEN.Base.Services;
    using BRINOFEN.Base.Services.Interfaces;
    using Prism.Commands;
    using Prism.Events;
    using Prism.Navigation;
    using Prism.Services;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading.Tasks;
    using Xamarin.Forms;

    public partial class MenuPageViewModel : BRINOFEN.Base.ViewModels.MasterDetailRoot.BaseViewModel, INotifyPropertyChanged, IAuthorizableContent
    {
        /// <summary>
        /// Reads icon names and flags from application resources, stores the injected services,
        /// builds the commands and the first root menu, then subscribes to events. Every resource
        /// lookup is a direct index and cast, so a missing or wrongly typed entry throws here and
        /// the view model is not created.
        /// </summary>
        public MenuPageViewModel(
            INavigationService navigationService,
            Repository contentRepository,
            IEventAggregator eventAggregator,
            IPageDialogService dialogService,
            StringsManager stringsManager,
            ContentManager contentManager,
            IAnalytics analytics,
            IErrorLog errorLog)
            : base(navigationService)
        {
            ArrowUpLocation = (string)Application.Current.Resources["MenuIconExpandedName"];
            DownArrowLocation = (string)Application.Current.Resources["MenuIconNotExpandedName"];

            // Starts empty, not null; it becomes RootNodeId once a folder level is opened from the
            // root by DoItemClicked or LoadCurrentMenuItemsAndChangeTitle.
            this._prevParentId = string.Empty;
            // White only until TryLoadMenuItems first assigns a colour through GetNavBarColor.
            this._publicationColor = Color.White;
            this._contentRepository = contentRepository;
            this._eventAggregator = eventAggregator;
            this._dialogService = dialogService;
            this._stringsManager = stringsManager;
            this._contentManager = contentManager;
            this._analytics = analytics;
            this._errorLog = errorLog;

            this.Title = "Menu";

            // DoItemClicked compares tapped ids with RootNodeId, and every folder view sets
            // PrevParentId to it.
            this.RootNodeId = MXConstants.ROOT_NODE;
            // Chooses how the root level looks: true builds expandable groups in
            // LoadRootMenuItems, false lists the first root folder's children through
            // TryLoadMenuItems. DoChildItemClicked and DoItemClicked also branch on it.
            this.GroupRootLevelItems = (bool)Application.Current.Resources["GroupRootLevelItems"];
            // Groups start collapsed, so the shared category icon starts as the down arrow.
            this.CategoryIcon = this.DownArrowLocation;
            // InstantiateCommands starts Categories empty, so it runs first: LoadRootMenuItems may
            // fill them before it returns, or, as it is async void and not awaited, afterwards.
            this.InstantiateCommands();
            this.LoadRootMenuItems();

            // Subscribed only after the first root load has started; Prism events published before
            // this line are not delivered to this instance.
            this.SubscribeEvents();
        }

        /// <summary>
        /// The one source of structure, folder and user data; it is also passed to the error log
        /// and to the ContentManager and AuthService objects built per call.
        /// </summary>
        private readonly Repository _contentRepository;
        private readonly IEventAggregator _eventAggregator;
        private readonly IPageDialogService _dialogService;
        private readonly StringsManager _stringsManager;
        private readonly ContentManager _contentManager;
        private readonly IAnalytics _analytics;
        private readonly IErrorLog _errorLog;

        private string _prevParentId;
        private Color _publicationColor;
        private string _selectedCategory;
        private string _categoryIcon;
        /// <summary>
        /// Backing list of the menu. A key's Selected flag means the group is expanded; a collapsed
        /// group's item list is kept empty and only filled by PopulateCategoryItems.
        /// </summary>
        private ObservableCollection<Models.Structure.Grouping<ViewModels.Menu.SelectCategoryViewModel, ExpandableMenuItem>> _categories;
        private ExpandableMenuItem _selectedMenuItem;
        private bool _canGoBack;
        private string _folderTitle;
        private string _currentPublicationTitle;
        private double _downloadProgress;
        /// <summary>
        /// Root while the top level is shown, FolderContent once TryLoadMenuItems has run;
        /// DoItemClicked and ResetMenu branch on it.
        /// </summary>
        private MenuMode _menuMode;

        /// <summary>
        /// Icon shown on an expanded section (resource "MenuIconExpandedName").
        /// </summary>
        public string ArrowUpLocation { get; set; }

        /// <summary>
        /// Icon shown on a collapsed section (resource "MenuIconNotExpandedName").
        /// </summary>
        public string DownArrowLocation { get; set; }

        public string RootNodeId { get; set; }

        public bool GroupRootLevelItems { get; set; }

        /// <summary>
        /// Set by SyncSelectedMenuItemToCarouselPos from the carousel's current node;
        /// DoExpandClicked flags the child with this id after expanding. A plain property with no
        /// change notification.
        /// </summary>
        public string SelectedArticleId { get; set; }

        public string SelectedCategory
        {
            get
            {
                return this._selectedCategory;
            }

            set
            {
                this.SetProperty(ref this._selectedCategory, value);
            }
        }

        public string CategoryIcon
        {
            get
            {
                return this._categoryIcon;
            }

            set
            {
                this.SetProperty(ref this._categoryIcon, value);
            }
        }

        public ObservableCollection<Models.Structure.Grouping<ViewModels.Menu.SelectCategoryViewModel, ExpandableMenuItem>> Categories
        {
            get
            {
                return this._categories;
            }

            set
            {
                this.SetProperty(ref this._categories, value);
            }
        }

        /// <summary>
        /// Moves the Selected flag: it is cleared on the old item, the new item is stored, then
        /// flagged. Assigning the same item again ends with it still flagged, and assigning null
        /// leaves nothing flagged.
        /// </summary>
        public ExpandableMenuItem SelectedMenuItem
        {
            get
            {
                return this._selectedMenuItem;
            }

            set
            {
                if (this._selectedMenuItem != null)
                {
                    this._selectedMenuItem.Selected = false;
                }

                this.SetProperty(ref this._selectedMenuItem, value);

                if (this._selectedMenuItem != null)
                {
                    this._selectedMenuItem.Selected = true;
                }
            }
        }

        /// <summary>
        /// True while a folder level is shown; ResetMenu sets it false and DoBackClicked flips it.
        /// </summary>
        public bool CanGoBack
        {
            get
            {
                return this._canGoBack;
            }

            set
            {
                this.SetProperty(ref this._canGoBack, value);
            }
        }

        public string PrevParentId
        {
            get
            {
                return this._prevParentId;
            }

            set
            {
                this.SetProperty(ref this._prevParentId, value);
            }
        }

        /// <summary>
        /// Set only after a successful folder load, upper-cased when the CapitaliseTitles resource
        /// is true.
        /// </summary>
        public string FolderTitle
        {
            get
            {
                return this._folderTitle;
            }

            set
            {
                this.SetProperty(ref this._folderTitle, value);
            }
        }

        public string CurrentPublicationTitle
        {
            get
            {
                return this._currentPublicationTitle;
            }

            set
            {
                this.SetProperty(ref this._currentPublicationTitle, value);
            }
        }

        /// <summary>
        /// Fed by CurrentDownloadProgressEvent; DoDownloadClicked publishes 0 before and after each
        /// download, so the bar restarts for every item.
        /// </summary>
        public double DownloadProgress
        {
            get
            {
                return this._downloadProgress;
            }

            set
            {
                this.SetProperty(ref this._downloadProgress, value);
            }
        }

        /// <summary>
        /// LoadRootMenuItems and TryLoadMenuItems write this and
        /// Application.Current.Properties["MenuMode"] together; setting the property alone does not
        /// update that entry.
        /// </summary>
        public MenuMode MenuMode
        {
            get
            {
                return this._menuMode;
            }

            set
            {
                this.SetProperty(ref this._menuMode, value);
            }
        }

        /// <summary>
        /// Bar colour for the folder level now listed, chosen by GetNavBarColor from the folder's
        /// parent.
        /// </summary>
        public Color PublicationColor
        {
            get
            {
                return this._publicationColor;
            }

            set
            {
                this.SetProperty(ref this._publicationColor, value);
            }
        }

        /// <summary>
        /// The commands are built in InstantiateCommands; each only forwards its argument to a Do*
        /// method and has no CanExecute check.
        /// </summary>
        public DelegateCommand<Models.Structure.Grouping<ViewModels.Menu.SelectCategoryViewModel, ExpandableMenuItem>> ExpandClicked { get; set; }

        /// <summary>
        /// Also run by HandleMenuItemSelected when a group row is selected in the list.
        /// </summary>
        public DelegateCommand<Models.Structure.Grouping<ViewModels.Menu.SelectCategoryViewModel, ExpandableMenuItem>> ItemClicked { get; set; }

        public DelegateCommand<ExpandableMenuItem> DownloadClicked { get; set; }

        /// <summary>
        /// Run by HandleMenuItemSelected for child rows; ChildItemClick instead goes through
        /// DoChildItemClicked, which adds the template-proxy and grouping rules before it reaches
        /// DoChildItemSelected.
        /// </summary>
        public DelegateCommand<ExpandableMenuItem> ChildItemSelected { get; set; }

        /// <summary>
        /// DoBackClicked always returns to the root list.
        /// </summary>
        public DelegateCommand<string> BackClicked { get; set; }

        public DelegateCommand<string> GoToTemplate { get; set; }

        public DelegateCommand<string> GoToRootClicked { get; set; }

        public DelegateCommand<ExpandableMenuItem> ChildItemClick { get; set; }

        public DelegateCommand OpenHelpPage { get; set; }

        public DelegateCommand OpenSearchPage { get; set; }

        public DelegateCommand OpenSettingsPage { get; set; }

        public DelegateCommand<string> OpenAuxiliaryPageAuthenticated { get; set; }

        /// <summary>
        /// Subscribe is called with no thread option, so each handler runs on the thread that
        /// publishes the event.
        /// </summary>
        private void SubscribeEvents()
        {
            // Reloads the menu at the message's node. This class also publishes this event from
            // DoItemClicked and LoadSelectedContentInCarousel, so those taps reload the list here
            // as well.
            this._eventAggregator.GetEvent<CarouselContentNavigationEvent>().Subscribe((message) =>
            {
                this.SyncMenuStateWithCarouselContent(message);
            });

            // Follows the carousel: the menu expands and selects the row of the node now shown.
            this._eventAggregator.GetEvent<SyncSelectedMenuItemToCarouselPosEvent>().Subscribe((carouselNodeId) =>
            {
                this.SyncSelectedMenuItemToCarouselPos(carouselNodeId);
            });

            this._eventAggregator.GetEvent<CurrentDownloadProgressEvent>().Subscribe((progress) =>
            {
                this.UpdateDownloadProgress(progress);
            });

            // Same effect as the GoToRootClicked command: the navigation stack is rebuilt on the
            // carousel at the given node.
            this._eventAggregator.GetEvent<GoToRootEvent>().Subscribe((rootNodeId) =>
            {
                this.DoGoToRootClicked(rootNodeId);
            });

            // A true argument marks a reset caused by a content update; ResetMenu ignores it
            // unless the menu is at Root level.
            this._eventAggregator.GetEvent<MenuResetEvent>().Subscribe((isCalledFromContentUpdate) =>
            {
                this.ResetMenu(isCalledFromContentUpdate);
            });
        }

        /// <summary>
        /// Besides building the commands, it sets Categories to a new empty collection, so bindings
        /// see a list before any load has finished.
        /// </summary>
        private void InstantiateCommands()
        {
            this.Categories = new ObservableCollection<Models.Structure.Grouping<ViewModels.Menu.SelectCategoryViewModel, ExpandableMenuItem>>();

            this.ExpandClicked = new DelegateCommand<Models.Structure.Grouping<ViewModels.Menu.SelectCategoryViewModel, ExpandableMenuItem>>(category =>
            {
                this.DoExpandClicked(category);
            });

            this.ItemClicked = new DelegateCommand<Models.Structure.Grouping<ViewModels.Menu.SelectCategoryViewModel, ExpandableMenuItem>>(category =>
            {
                this.DoItemClicked(category);
            });

            this.DownloadClicked = new DelegateCommand<ExpandableMenuItem>(menuItem =>
            {
                this.DoDownloadClicked(menuItem);
            });

            this.ChildItemSelected = new DelegateCommand<ExpandableMenuItem>(menuItem =>
            {
                this.DoChildItemSelected(menuItem);
            });

            this.BackClicked = new DelegateCommand<string>(prevParentId =>
            {
                this.DoBackClicked(prevParentId);
            });

            this.GoToTemplate = new DelegateCommand<string>(param =>
            {
                this.DoGoToTemplate(param);
            });

            this.GoToRootClicked = new DelegateCommand<string>(rootNodeId =>
            {
                this.DoGoToRootClicked(rootNodeId);
            });

            this.ChildItemClick = new DelegateCommand<ExpandableMenuItem>(node =>
            {
                this.DoChildItemClicked(node);
            });

            this.OpenHelpPage = new DelegateCommand(() =>
            {
                this.DoOpenHelpPage();
            });

            this.OpenSearchPage = new DelegateCommand(() =>
            {
                this.DoOpenSearchPage();
            });

            this.OpenSettingsPage = new DelegateCommand(() =>
            {
                this.DoOpenSettingsPage();
            });

            this.OpenAuxiliaryPageAuthenticated = new DelegateCommand<string>(pageName =>
            {
                this.DoOpenAuxiliaryPageAuthenticated(pageName);
            });
        }

        private void DoGoToTemplate(string param)
        {
            // Expand the first category that has items.
            var firstCategoryWithItems = this.Categories.FirstOrDefault(c => c.Count > 0);
            if (firstCategoryWithItems != null)
            {
                this.DoExpandClicked(firstCategoryWithItems);
            }

            // Closes the master pane, then moves the carousel to its first position.
            this._eventAggregator.GetEvent<ToggleMasterIsPresentedEvent>().Publish(false);
            this._eventAggregator.GetEvent<SetCarouselPositionByIndexEvent>().Publish(0);
        }

        /// <summary>
        /// async void: callers cannot await it, so their next lines run before children arrive.
        /// PopulateCategoryItems toggles the group; after an expand, the child whose Id equals
        /// SelectedArticleId is flagged. After a collapse the group is empty and the loop does
        /// nothing.
        /// </summary>
        private async void DoExpandClicked(Models.Structure.Grouping<ViewModels.Menu.SelectCategoryViewModel, ExpandableMenuItem> category)
        {
            await this.PopulateCategoryItems(category);

            foreach (var menuItem in category)
            {
                if (menuItem.Id.Equals(this.SelectedArticleId))
                {
                    menuItem.Selected = true;
                }
            }
        }

        /// <summary>
        /// Toggles one group. Example: a collapsed group (Selected false) becomes true, its
        /// children are fetched and appended; tapping again sets false and clears them. A null
        /// group returns with nothing changed. If fetching throws, the error is logged and nothing
        /// is added, so the group is left expanded but empty.
        /// </summary>
        private async Task PopulateCategoryItems(Models.Structure.Grouping<ViewModels.Menu.SelectCategoryViewModel, ExpandableMenuItem> category)
        {
            if (category == null)
            {
                return;
            }

            category.Key.Selected = !category.Key.Selected;

            if (category.Key.Selected)
            {
                var childItems = new List<ExpandableMenuItem>();

                try
                {
                    childItems = await this.GetChildItems(category.Key.Category);
                }
                catch (Exception ex)
                {
                    await this._errorLog.PostErrorMessage(this._contentRepository, ex.Message, ex.StackTrace);
                }

                category.AddRange(childItems);
            }
            else
            {
                category.Clear();
            }
        }

        /// <summary>
        /// Builds a group's child rows in three steps: gather structure nodes, add an optional
        /// homepage row, then one row per named node, then choose the order. Nodes come from the
        /// group name when one is set, from every root when the id is the RootParentId resource
        /// (the combined group LoadRootMenuItems can add), or else from the folder id itself.
        /// </summary>
        private async Task<List<ExpandableMenuItem>> GetChildItems(MenuCategory category)
        {
            var nodes = new List<Structure>();
            if (!string.IsNullOrWhiteSpace(category.Group))
            {
                nodes = await this._contentRepository.GetChildStructureNodesOfGroupAsync(category.Group);
            }
            else if (category.Id == (string)Application.Current.Resources["RootParentId"])
            {
                var rootIds = await this._contentRepository.GetMultipleRootNodeIdsAsync();
                foreach (var id in rootIds)
                {
                    // Children of each root are appended in the order GetMultipleRootNodeIdsAsync
                    // returns the roots.
                    nodes.AddRange(await this._contentRepository.GetChildStructureNodesAsync(id));
                }
            }
            else
            {
                nodes = await this._contentRepository.GetChildStructureNodesAsync(category.Id);
            }

            var childItems = new List<ExpandableMenuItem>();
            // With AddGoToTemplateItemInMenu, a first "View <title> homepage" row is added for
            // feed- or tag-based folders and for folders with no parent folder. It reuses the
            // category id and is marked IsTemplateProxy, so DoChildItemClicked opens the folder's
            // template rather than a node. Its date is the current time, so a newest-first sort
            // keeps it above children published earlier.
            if ((bool)Application.Current.Resources["AddGoToTemplateItemInMenu"])
            {
                var publishingType = await this._contentRepository.GetFolderPublishingType(category.Id);
                var isPublicationParentFolder = await this.IsPublicationParentFolder(category.Id);

                if (publishingType == ContentPublishingType.FeedBased || publishingType == ContentPublishingType.TagBased || isPublicationParentFolder)
                {
                    childItems.Add(new ExpandableMenuItem()
                    {
                        Id = category.Id,
                        Title = $"View {category.Title} homepage",
                        PublishedDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        IsTemplateProxy = true,
                        ShowDownloadButton = false,
                        ShowDownloadedState = false,
                    });
                }
            }

            foreach (var child in nodes)
            {
                // The row describes the child node itself (its name, date, master-folder and
                // downloaded flags), read through the repository's per-node lookups.
                var node = this._contentRepository.GetNodeNameAndPublishedDateByIdAndTableName(child.NodeId, child.TableName);
                // Master-folder state is looked up only for rows from the "Folder" table; every
                // other row gets false.
                node.NodeIsMasterFolder = child.TableName == "Folder" && this._contentRepository.GetNodeIsMasterFolderByIdAndTableName(child.NodeId, child.TableName);
                node.IsDownloaded = this._contentRepository.GetFolderIsDownloaded(child.NodeId);
                // A node whose name came back null gets no row; the one-element list only carries
                // the node into the checks below.
                List<Structure> structureNode = node.NodeName == null ? null : new List<Structure> { node };

                if (structureNode != null && structureNode.Count > 0)
                {
                    var firstNode = structureNode.FirstOrDefault();

                    // Names containing "ad |" in any letter case are kept out of the menu;
                    // TryLoadMenuItems filters names the same way.
                    if (!firstNode.NodeName.ToLower().Contains("ad |"))
                    {
                        childItems.Add(new ExpandableMenuItem
                        {
                            Id = child.NodeId,
                            Title = this._stringsManager.TruncateTitleForMenu(firstNode.NodeName, 80, 50),
                            IsDownloaded = Convert.ToBoolean(firstNode.IsDownloaded),
                            IsMasterFolder = firstNode.NodeIsMasterFolder,
                            PublishedDate = firstNode.NodePublishedDate
                        });
                    }
                }
            }

            try
            {
                // The publishing type is read again after the loop. Feed- and tag-based folders
                // are listed newest first by PublishedDateTime.
                var publishingTypeAfterCycle = await this._contentRepository.GetFolderPublishingType(category.Id);

                if (publishingTypeAfterCycle == ContentPublishingType.TagBased || publishingTypeAfterCycle == ContentPublishingType.FeedBased)
                {
                    return childItems.OrderByDescending(n => n.PublishedDateTime).ToList();
                }
                else
                {
                    // Other folders are sorted newest first only when the category is a Group, a
                    // root folder or the combined root group. Example: a subfolder two levels down
                    // keeps the repository order.
                    var rootNodes = await this._contentRepository.GetMultipleRootNodeIdsAsync();
                    return category.MenuItemType == MenuItemType.Group ||
                            rootNodes.Contains(category.Id) ||
                            category.Id == (string)Application.Current.Resources["RootParentId"] ?
                                childItems.OrderByDescending(n => n.PublishedDateTime).ToList() :
                                childItems.ToList();
                }
            }
            catch (Exception ex)
            {
                await this._errorLog.PostErrorMessage(this._contentRepository, ex.Message, ex.StackTrace);
                return childItems;
            }
        }

        /// <summary>
        /// True when the repository reports no parent folder id (null, empty or whitespace),
        /// meaning the folder sits at the top of the tree.
        /// </summary>
        private async Task<bool> IsPublicationParentFolder(string id)
        {
            return string.IsNullOrWhiteSpace(await this._contentRepository.GetParentFolderIdForNodeIdAsync(id)) ? true : false;
        }

        /// <summary>
        /// Handles a tapped child row. Homepage rows, in either branch, publish
        /// ContentMenuNavigationEvent with the folder's stored name and move the carousel to index
        /// 0. Other rows go to DoChildItemSelected when root items are grouped or the row is a
        /// master folder. Otherwise a node whose parent master folder has a group and which is
        /// listed in Categories is opened with MenuItemTapped; any other node closes the menu and
        /// publishes GoToNodeInIssueEvent.
        /// </summary>
        private void DoChildItemClicked(ExpandableMenuItem item)
        {
            if (this.GroupRootLevelItems || item.IsMasterFolder)
            {
                if (item.IsTemplateProxy)
                {
                    var message = new ContentNavigationMessage()
                    {
                        NodeId = item.Id,
                        NodeTitle = this._contentRepository.GetFolderName(item.Id)?.Name,
                    };
                    this._eventAggregator.GetEvent<ContentMenuNavigationEvent>().Publish(message);
                    this._eventAggregator.GetEvent<SetCarouselPositionByIndexEvent>().Publish(0);
                }
                else
                {
                    this.DoChildItemSelected(item);
                }
            }
            else
            {
                if (item.IsTemplateProxy)
                {
                    var message = new ContentNavigationMessage()
                    {
                        NodeId = item.Id,
                        NodeTitle = this._contentRepository.GetFolderName(item.Id)?.Name,
                    };
                    this._eventAggregator.GetEvent<ContentMenuNavigationEvent>().Publish(message);
                    this._eventAggregator.GetEvent<SetCarouselPositionByIndexEvent>().Publish(0);
                }
                else
                {
                    try
                    {
                        // Both conditions must hold: the parent master folder has a group name,
                        // and some expanded group in Categories already lists this id.
                        if (!string.IsNullOrWhiteSpace(this._contentRepository.GetParentMasterFolderForNodeId(item.Id).Group) &&
                            this.Categories.Any(x => x.Any(y => y.Id == item.Id)))
                        {
                            this.MenuItemTapped(item.Id);
                        }
                        else
                        {
                            this._eventAggregator.GetEvent<ToggleMasterIsPresentedEvent>().Publish(false);
                            this._eventAggregator.GetEvent<GoToNodeInIssueEvent>().Publish(item.Id);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors from the parent lookup end here; the menu state is left
                        // unchanged.
                        this._errorLog.PostErrorMessage(this._contentRepository, ex.Message, ex.StackTrace);
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches a tapped group on its MenuItemType, checked in order: ArticleHtml, Folder,
        /// Group, Publication, then every other type. Example: a master folder tapped in
        /// FolderContent mode with MenuGroupTapOnlyPopulatesItems true only toggles its items,
        /// while with the flag false it is also sent to the carousel. A master folder tapped in any
        /// mode other than Root or FolderContent fails the Folder test and ends in the final
        /// branch.
        /// </summary>
        private async void DoItemClicked(Models.Structure.Grouping<ViewModels.Menu.SelectCategoryViewModel, ExpandableMenuItem> category)
        {
            if (category.Key.Category.MenuItemType == MenuItemType.ArticleHtml)
            {
                this.MenuItemTapped(category.Key.Category.Id);
            }
            else if (category.Key.Category.MenuItemType == MenuItemType.Folder &&
                (!category.Key.Category.IsMasterFolder || this.MenuMode == MenuMode.Root || this.MenuMode == MenuMode.FolderContent))
            {
                if (category.Key.Category.IsMasterFolder)
                {
                    // In Root mode a master folder is always shown in the carousel as well as
                    // toggled.
                    if (this.MenuMode == MenuMode.Root)
                    {
                        this.LoadSelectedContentInCarousel(category.Key.Category.Id, category.Key.Category.Title);
                        await this.PopulateCategoryItems(category);
                    }
                    else
                    {
                        if ((bool)Application.Current.Resources["MenuGroupTapOnlyPopulatesItems"])
                        {
                            await this.PopulateCategoryItems(category);
                        }
                        else
                        {
                            this.LoadSelectedContentInCarousel(category.Key.Category.Id, category.Key.Category.Title);
                            await this.PopulateCategoryItems(category);
                        }
                    }
                }
                else
                {
                    await this.PopulateCategoryItems(category);
                }
            }
            else if (category.Key.Category.MenuItemType == MenuItemType.Group)
            {
                // Group rows carry no node id; the message passes the group name so the carousel
                // can show the grouped content.
                var message = new ContentNavigationMessage()
                {
                    NodeTitle = category.Key.Category.Title,
                    NodeGroupName = category.Key.Category.Group,
                };
                this._eventAggregator.GetEvent<ContentMenuNavigationEvent>().Publish(message);
                this._eventAggregator.GetEvent<SetCarouselPositionByIndexEvent>().Publish(0);

                await this.PopulateCategoryItems(category);
            }
            else if (category.Key.Category.MenuItemType == MenuItemType.Publication)
            {
                if ((bool)Application.Current.Resources["MenuGroupTapOnlyPopulatesItems"])
                {
                    await this.PopulateCategoryItems(category);
                }
                else
                {
                    // A publication tap rebuilds the navigation stack on the carousel at the
                    // publication's lower-cased id.
                    await this.ResetNavStackNavigateToCarouselNodeAsync(category.Key.Category.Id.ToLower());
                }
            }
            else
            {
                // Covers every other type, such as MultiplePublicationsParent on the combined root
                // group. With ShouldOpenHomeFromMenu the node is opened in the carousel, and the
                // CarouselContentNavigationEvent is also handled by this view model, which reloads
                // the list at that node.
                if ((bool)Application.Current.Resources["ShouldOpenHomeFromMenu"])
                {
                    var message = new ContentNavigationMessage()
                    {
                        NodeId = category.Key.Category.Id,
                        NodeTitle = category.Key.Category.Title
                    };
                    this._eventAggregator.GetEvent<ContentMenuNavigationEvent>().Publish(message);
                    this._eventAggregator.GetEvent<CarouselContentNavigationEvent>().Publish(message);
                    this._eventAggregator.GetEvent<SetCarouselPositionByIndexEvent>().Publish(0);
                }
                else
                {
                    // The root node itself either toggles its group, with the outer header style,
                    // or is listed as a folder level when root items are not grouped.
                    if (category.Key.Category.Id == this.RootNodeId)
                    {
                        if (this.GroupRootLevelItems)
                        {
                            // DoExpandClicked is async void, so the style change runs before the
                            // children are loaded.
                            this.DoExpandClicked(category);
                            this.ShouldMenuHeaderUseInnerStyle(false);
                        }
                        else
                        {
                            await this.TryLoadMenuItems(category.Key.Category.Id);
                        }
                    }
                    else
                    {
                        if (category.Key.Category.IsMasterFolder)
                        {
                            // Only a downloaded master folder switches the menu to its folder
                            // level; that load is started without waiting. The carousel navigation
                            // below is published whether or not the folder is downloaded.
                            if (this._contentRepository.GetFolderIsDownloaded(category.Key.Category.Id))
                            {
                                this.LoadCurrentMenuItemsAndChangeTitle(category.Key.Category.Id, category.Key.Category.Title);
                                this.ShouldMenuHeaderUseInnerStyle(true);
                                this.CanGoBack = true;
                                this.PrevParentId = this.RootNodeId;
                            }

                            var message = new ContentNavigationMessage()
                            {
                                NodeId = category.Key.Category.Id,
                                NodeTitle = category.Key.Category.Title,
                            };
                            this._eventAggregator.GetEvent<ContentMenuNavigationEvent>().Publish(message);
                            this._eventAggregator.GetEvent<SetCarouselPositionByIndexEvent>().Publish(0);
                        }
                        else
                        {
                            await this.PopulateCategoryItems(category);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens a folder in the carousel at index 0. It also publishes
        /// CarouselContentNavigationEvent, which makes this view model reload its list at that
        /// folder, when the folder has a group name or the ShouldReloadMenuItmes resource is true.
        /// </summary>
        private void LoadSelectedContentInCarousel(string nodeId, string title)
        {
            var message = new ContentNavigationMessage()
            {
                NodeId = nodeId,
                NodeTitle = title,
            };
            this._eventAggregator.GetEvent<ContentMenuNavigationEvent>().Publish(message);
            this._eventAggregator.GetEvent<SetCarouselPositionByIndexEvent>().Publish(0);

            if (!string.IsNullOrWhiteSpace(this._contentRepository.GetFolder(nodeId).Group) ||
                (bool)Application.Current.Resources["ShouldReloadMenuItmes"])
            {
                this._eventAggregator.GetEvent<CarouselContentNavigationEvent>().Publish(message);
            }
        }

        /// <summary>
        /// Closes the master pane before publishing, then sends MenuItemTappedEvent with the node
        /// id.
        /// </summary>
        private void MenuItemTapped(string id)
        {
            this._eventAggregator.GetEvent<ToggleMasterIsPresentedEvent>().Publish(false);

            var message = new ItemTappedMessage()
            {
                NodeId = id
            };

            this._eventAggregator.GetEvent<MenuItemTappedEvent>().Publish(message);
        }

        /// <summary>
        /// Lists a folder's children through TryLoadMenuItems and, only if that succeeded, sets the
        /// titles, the inner header style and the back state. On failure nothing here changes,
        /// though TryLoadMenuItems may already have gone back to the root list.
        /// </summary>
        private async Task LoadCurrentMenuItemsAndChangeTitle(string nodeId, string title)
        {
            var isLoaded = await this.TryLoadMenuItems(nodeId);

            if (!isLoaded)
            {
                return;
            }

            this.FolderTitle = title;
            if ((bool)Application.Current.Resources["CapitaliseTitles"])
            {
                this.FolderTitle = title.ToUpper();
            }

            // With UsePubNameToGoToAllIssues the header shows the parent folder's name, falling
            // back to the allContentItemsRootTitle resource when that name is blank.
            if ((bool)Application.Current.Resources["UsePubNameToGoToAllIssues"])
            {
                string pubTitle = this._contentRepository.GetParentFolderNameForNodeId(nodeId);
                if (string.IsNullOrWhiteSpace(pubTitle))
                {
                    pubTitle = (string)Application.Current.Resources["allContentItemsRootTitle"];
                }

                this.CurrentPublicationTitle = pubTitle;
            }
            else
            {
                this.CurrentPublicationTitle = (string)Application.Current.Resources["allContentItemsRootTitle"];
            }

            this.ShouldMenuHeaderUseInnerStyle(true);
            this.CanGoBack = true;
            this.PrevParentId = this.RootNodeId;
        }

        /// <summary>
        /// Records the carousel's node, finds its parent folder and the group for that folder in
        /// Categories. If none is listed and the parent is not a master folder, the grandparent's
        /// level is loaded and the search repeated. Example: article A in folder F under master M,
        /// while the menu shows another level: M's children are loaded, F's group is found and
        /// expanded, and A's row becomes SelectedMenuItem.
        /// </summary>
        private async void SyncSelectedMenuItemToCarouselPos(string carouselNodeId)
        {
            try
            {
                this.SelectedArticleId = carouselNodeId;
                var carouselItemParent = this._contentRepository.GetParentFolderForNodeId(carouselNodeId);

                if (carouselItemParent == null)
                {
                    return;
                }

                var matchingGroup = this.Categories.FirstOrDefault(g => g.Key.Category.Id == carouselItemParent.Id);

                if (matchingGroup == null)
                {
                    // A master-folder parent that is not listed leaves the menu as it is.
                    if (carouselItemParent.IsMasterFolder)
                    {
                        return;
                    }

                    var groupRootNode = this._contentRepository.GetParentFolderForNodeId(carouselItemParent.Id);
                    await this.LoadCurrentMenuItemsAndChangeTitle(groupRootNode.Id, groupRootNode.Name);

                    matchingGroup = this.Categories.FirstOrDefault(g => g.Key.Category.Id == carouselItemParent.Id);
                }

                // Expanded only if collapsed, because PopulateCategoryItems toggles and would
                // otherwise collapse an open group.
                if (!matchingGroup.Key.Selected)
                {
                    await this.PopulateCategoryItems(matchingGroup);
                }

                // No row is selected when the expanded group does not contain the node, for
                // example when it was filtered as an "ad |" item.
                var found = matchingGroup.FirstOrDefault(c => c.Id == carouselNodeId);

                if (found != null)
                {
                    this.SelectedMenuItem = found;
                }
            }
            catch (Exception ex)
            {
                // Any failure in the lookups or loads above is logged and the menu is left in
                // whatever state it had reached.
                await this._errorLog.PostErrorMessage(this._contentRepository, ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Handler for CarouselContentNavigationEvent: switches the menu to the folder level of the
        /// message's node.
        /// </summary>
        private async void SyncMenuStateWithCarouselContent(ContentNavigationMessage message)
        {
            await this.LoadCurrentMenuItemsAndChangeTitle(message.NodeId, message.NodeTitle);
        }

        /// <summary>
        /// Handler for the list's selection change: group rows run ItemClicked, child rows run
        /// ChildItemSelected, and any other selection, including null, is ignored.
        /// </summary>
        public void HandleMenuItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem is Models.Structure.Grouping<ViewModels.Menu.SelectCategoryViewModel, ExpandableMenuItem>)
            {
                var mainCategory = e.SelectedItem as Models.Structure.Grouping<ViewModels.Menu.SelectCategoryViewModel, ExpandableMenuItem>;
                this.ItemClicked.Execute(mainCategory);
            }
            else if (e.SelectedItem is ExpandableMenuItem)
            {
                var childCategory = e.SelectedItem as ExpandableMenuItem;
                this.ChildItemSelected.Execute(childCategory);
            }
        }

        /// <summary>
        /// Wraps the child in a temporary collapsed group so a folder tap can reuse DoItemClicked's
        /// Folder branch; any other node closes the menu and publishes MenuItemTappedEvent, as
        /// MenuItemTapped does. The wrapper is never added to Categories.
        /// </summary>
        private void DoChildItemSelected(ExpandableMenuItem menuItem)
        {
            try
            {
                var model = new Models.Structure.Grouping<ViewModels.Menu.SelectCategoryViewModel, ExpandableMenuItem>(
                new ViewModels.Menu.SelectCategoryViewModel()
                {
                    Category = new MenuCategory()
                    {
                        Id = menuItem.Id,
                        Title = menuItem.Title,
                        IsMasterFolder = menuItem.IsMasterFolder
                    },
                    Selected = false,
                },
                new List<ExpandableMenuItem>());

                if (this._contentRepository.IsFolder(menuItem.Id))
                {
                    // The type is set to Folder only after IsFolder confirms it, which sends the
                    // wrapper into DoItemClicked's Folder branch.
                    model.Key.Category.MenuItemType = MenuItemType.Folder;
                    this.DoItemClicked(model);
                }
                else
                {
                    this._eventAggregator.GetEvent<ToggleMasterIsPresentedEvent>().Publish(false);

                    var message = new ItemTappedMessage()
                    {
                        NodeId = menuItem.Id
                    };

                    this._eventAggregator.GetEvent<MenuItemTappedEvent>().Publish(message);
                }
            }
            catch (Exception ex)
            {
                this._errorLog.PostErrorMessage(this._contentRepository, ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Public so both the GoToRootClicked command and GoToRootEvent can use it.
        /// </summary>
        public async void DoGoToRootClicked(string rootNodeId)
        {
            await this.ResetNavStackNavigateToCarouselNodeAsync(rootNodeId);
        }

        /// <summary>
        /// The leading "/" makes Prism reset the whole navigation stack to master-detail,
        /// navigation page and carousel, with the node passed as the nodeId query parameter.
        /// </summary>
        private async Task ResetNavStackNavigateToCarouselNodeAsync(string rootNodeId)
        {
            await this._navigationService.NavigateAsync("/MXMasterDetailPage/BaseNavigationPage/MasterCarousel" + "?nodeId=" + rootNodeId);
        }

        /// <summary>
        /// Resets caused by content updates are ignored while a folder level is shown. Otherwise
        /// the outer header style is applied and the root list is reloaded; LoadRootMenuItems is
        /// async void, so CanGoBack is cleared before that load finishes.
        /// </summary>
        private void ResetMenu(bool isCalledFromContentUpdate = false)
        {
            if (isCalledFromContentUpdate && this.MenuMode != MenuMode.Root)
            {
                return;
            }

            this.ShouldMenuHeaderUseInnerStyle(false);
            this.LoadRootMenuItems();
            this.CanGoBack = false;
        }

        /// <summary>
        /// Returns true for an authorized user or for free content. For paid content without an
        /// authorized user it returns false, opening the login page (the in-app-purchase variant
        /// when SupportInAppPurchases is set) only if the IsLoginPageOpen property is not already
        /// true. This class only ever sets that property to true.
        /// </summary>
        private async Task<bool> HandleAuthenticationRequiredEvent(bool isFreeContent)
        {
            var isUserLoggedIn = true;
            AppUser appUser = this._contentRepository.GetCurrentUser();
            if (appUser == null || !appUser.IsAuthorized)
            {
                if (!isFreeContent)
                {
                    if (Application.Current.Properties.ContainsKey("IsLoginPageOpen") && (bool)Application.Current.Properties["IsLoginPageOpen"])
                    {
                        return false;
                    }

                    Application.Current.Properties["IsLoginPageOpen"] = true;

                    if ((bool)Application.Current.Resources["SupportInAppPurchases"])
                    {
                        await this._navigationService.NavigateAsync("LoginWithInAppPurchasePage");
                    }
                    else
                    {
                        await this._navigationService.NavigateAsync("LoginPage");
                    }

                    isUserLoggedIn = false;
                }
            }

            return isUserLoggedIn;
        }

        /// <summary>
        /// Downloads one menu item with a new ContentManager, after a connectivity check and
        /// HandleUserAuthorizationAsync. When the IsDonloadingInProgress property is true, the row
        /// is only marked as queued and its id added to DownloadsQueue. Otherwise the row shows a
        /// progress bar, the content is fetched, the folder is marked downloaded, and afterwards
        /// any queued ids are processed one by one.
        /// </summary>
        private async void DoDownloadClicked(ExpandableMenuItem menuItem)
        {
            ContentManager contentManagerCopy = new ContentManager(this._contentRepository, this._eventAggregator, this._analytics, this._dialogService, this._errorLog);

            try
            {
                bool isConnected = BRINOFEN.Base.Services.NetworkService.CheckNetworkStatus();

                if (!isConnected)
                {
                    await this._dialogService.DisplayAlertAsync(
                          "No Connection",
                          "Please connect to the internet in order to download this issue",
                          "OK");
                    return;
                }

                if (!await this.HandleUserAuthorizationAsync(menuItem.Id))
                {
                    return;
                }

                // Queued rows are flagged downloaded and show the queued icon with no progress
                // bar; a direct download shows the progress bar instead.
                if (Application.Current.Properties.ContainsKey("IsDonloadingInProgress") && (bool)Application.Current.Properties["IsDonloadingInProgress"])
                {
                    menuItem.ShowDownloadedState = false;
                    menuItem.ShowQueuedIcon = true;
                    menuItem.IsDownloaded = true;
                }
                else
                {
                    menuItem.IsDownloaded = true;
                    menuItem.ShowDownloadedState = false;
                    menuItem.ShowProgressBar = true;
                }

                // While another download is in progress, the id is appended to DownloadsQueue,
                // which is created on first use, and the method ends; the queue is drained by the
                // click whose download is running.
                if (Application.Current.Properties.ContainsKey("IsDonloadingInProgress") && (bool)Application.Current.Properties["IsDonloadingInProgress"])
                {
                    if (Application.Current.Properties.ContainsKey("DownloadsQueue"))
                    {
                        ((List<string>)Application.Current.Properties["DownloadsQueue"]).Add(menuItem.Id);
                    }
                    else
                    {
                        Application.Current.Properties["DownloadsQueue"] = new List<string>() { menuItem.Id };
                    }

                    return;
                }

                this._eventAggregator.GetEvent<CurrentDownloadProgressEvent>().Publish(0);
                // GetContent reports whether any data came back for the item.
                bool isThereAnyData = await contentManagerCopy.GetContent(menuItem.Id);

                if (isThereAnyData == true)
                {
                    // Single quotes in the id are doubled before it is placed inside the quoted
                    // SQL literal.
                    string sqlCommand = $"UPDATE Folder SET IsDownloaded = 1 WHERE Id = '{menuItem.Id?.Replace("'", "''")}'";
                    await this._contentRepository.ExecuteSQLCommandAsync(sqlCommand);

                    // Lets the root template refresh its downloaded state.
                    this._eventAggregator.GetEvent<UpdateRootTemplateAfterDownloadFromMenu>().Publish();

                    menuItem.IsDownloaded = true;
                }
                else
                {
                    // On failure the row's downloaded flag is reset and the user is told to try
                    // again.
                    menuItem.IsDownloaded = false;

                    await this._dialogService.DisplayAlertAsync(
                            "Download problem",
                            $"There was a problem downloading issue {menuItem.Title}. Please try again later.",
                            "OK");
                }

                // Whatever the result, the row returns to showing its downloaded state and shared
                // progress is reset to 0.
                menuItem.ShowDownloadedState = true;
                menuItem.ShowProgressBar = false;
                this._eventAggregator.GetEvent<CurrentDownloadProgressEvent>().Publish(0);

                // Each pass re-reads the queue, takes its first id and removes it at the end, so
                // ids added while the loop runs are also processed. A row is looked up only in the
                // first expanded group; the wait before downloading is 2 s when that row is found
                // and 5 s when it is not. Example: queue ["X","Y"] with only X visible: wait 2 s,
                // download X and update its row; then wait 5 s, download Y with no row to update.
                if (Application.Current.Properties.ContainsKey("DownloadsQueue"))
                {
                    while (((List<string>)Application.Current.Properties["DownloadsQueue"]).Count > 0)
                    {
                        var topItemInQueue = ((List<string>)Application.Current.Properties["DownloadsQueue"]).First();
                        var menuItemInQueue = this.Categories?.FirstOrDefault(c => c.Key.Selected)?.FirstOrDefault(m => m.Id == topItemInQueue);

                        if (menuItemInQueue == null)
                        {
                            await Task.Delay(5000);
                        }
                        else
                        {
                            await Task.Delay(2000);
                        }

                        if (menuItemInQueue != null)
                        {
                            menuItemInQueue.ShowDownloadedState = false;
                            menuItemInQueue.ShowQueuedIcon = false;
                            menuItemInQueue.ShowProgressBar = true;
                        }

                        bool isQueuedItemDownloaded = await contentManagerCopy.GetContent(topItemInQueue);

                        if (isQueuedItemDownloaded)
                        {
                            // Queued successes are recorded through SetFolderIsDownloaded rather
                            // than the SQL statement used above.
                            this._contentRepository.SetFolderIsDownloaded(topItemInQueue);
                        }

                        // Only a visible row is updated, and only then is the root template
                        // refresh published.
                        if (menuItemInQueue != null)
                        {
                            this._eventAggregator.GetEvent<UpdateRootTemplateAfterDownloadFromMenu>().Publish();

                            menuItemInQueue.ShowDownloadedState = true;
                            menuItemInQueue.ShowProgressBar = false;
                            menuItemInQueue.IsDownloaded = isQueuedItemDownloaded;
                        }

                        this._eventAggregator.GetEvent<CurrentDownloadProgressEvent>().Publish(0);

                        ((List<string>)Application.Current.Properties["DownloadsQueue"]).Remove(topItemInQueue);
                    }
                }

                // Reached only when the method did not return early or throw; the no-network,
                // unauthorized and queued exits leave this property as it was.
                Application.Current.Properties["IsDonloadingInProgress"] = false;
            }
            catch (Exception ex)
            {
                // Row flags are left as they were when the error occurred; only the log records
                // the failure.
                await this._errorLog.PostErrorMessage(this._contentRepository, $"There was a problem downloading issue from the menu: {ex.Message}", ex.StackTrace);
            }
        }

        /// <summary>
        /// Applies the outer header style, flips CanGoBack (true to false when leaving a folder)
        /// and reloads the root list.
        /// </summary>
        private void DoBackClicked(string prevParentId)
        {
            this.ShouldMenuHeaderUseInnerStyle(false);
            this.CanGoBack = !this.CanGoBack;
            this.LoadRootMenuItems();
        }

        /// <summary>
        /// async void, and the mode is set to Root before the first await. Root ids come from the
        /// repository, or from CustomOrdering's fixed list when that is enabled. With grouping,
        /// several roots become one group each, optionally led by a combined group, while a single
        /// root becomes one group titled "ALL ISSUES". Without grouping, the first root's children
        /// are listed and the mode becomes FolderContent.
        /// </summary>
        private async void LoadRootMenuItems()
        {
            Application.Current.Properties["MenuMode"] = MenuMode.Root;
            this.MenuMode = MenuMode.Root;

            var rootNodeIds = await this._contentRepository.GetMultipleRootNodeIdsAsync();
            rootNodeIds = this.CustomOrdering(rootNodeIds);

            // With no root ids, Categories is left as it was while the mode stays Root.
            if (rootNodeIds != null && rootNodeIds.Count > 0)
            {
                if (this.GroupRootLevelItems)
                {
                    var _tempCategories = new ObservableCollection<Models.Structure.Grouping<ViewModels.Menu.SelectCategoryViewModel, ExpandableMenuItem>>();

                    if (rootNodeIds.Count > 1)
                    {
                        // The combined group uses the RootParentId resource as its id, which
                        // GetChildItems recognises to gather every root's children.
                        if ((bool)Application.Current.Resources["GroupAllContentInTopMenuItem"])
                        {
                            _tempCategories.Add(new Grouping<ViewModels.Menu.SelectCategoryViewModel, ExpandableMenuItem>(
                            new ViewModels.Menu.SelectCategoryViewModel()
                            {
                                Category = new MenuCategory()
                                {
                                    Title = (string)Application.Current.Resources["GroupAllContentInTopMenuItemName"],
                                    Id = (string)Application.Current.Resources["RootParentId"],
                                    MenuItemType = MenuItemType.MultiplePublicationsParent,
                                },
                                Selected = false,
                            },
                            new List<ExpandableMenuItem>()));
                        }

                        foreach (string nodeId in rootNodeIds)
                        {
                            var folder = this._contentRepository.GetFolderNameAndIsMaster(nodeId);

                            _tempCategories.Add(new Grouping<ViewModels.Menu.SelectCategoryViewModel, ExpandableMenuItem>(
                            new ViewModels.Menu.SelectCategoryViewModel()
                            {
                                Category = new MenuCategory()
                                {
                                    Id = nodeId,
                                    Title = folder.Name,
                                    IsMasterFolder = folder.IsMasterFolder
                                },
                                Selected = false,
                            },
                            new List<ExpandableMenuItem>()));
                        }
                    }
                    else
                    {
                        _tempCategories.Add(new Grouping<ViewModels.Menu.SelectCategoryViewModel, ExpandableMenuItem>(
                        new ViewModels.Menu.SelectCategoryViewModel()
                        {
                            Category = new MenuCategory()
                            {
                                Id = rootNodeIds[0],
                                Title = "ALL ISSUES",
                            },
                            Selected = false,
                        },
                        new List<ExpandableMenuItem>()));
                    }

                    // The finished collection replaces Categories in one assignment, so the list
                    // is swapped whole rather than item by item.
                    this.Categories = _tempCategories;

                    if ((bool)Application.Current.Resources["ExpandFirstSectionInMainMenuOnGoToRoot"])
                    {
                        // Expands index 0, which is the combined group when
                        // GroupAllContentInTopMenuItem added one.
                        this.DoExpandClicked(this.Categories[0]);
                    }
                }
                else
                {
                    // Only the first root id is listed at this level.
                    await this.TryLoadMenuItems(rootNodeIds[0]);
                }
            }
        }

        /// <summary>
        /// Lists a folder's children as top-level groups and returns whether it did. It switches to
        /// FolderContent, picks the bar colour, reads each child's name and, for folders, group,
        /// master flag and date, then sorts newest first. Folders sharing a group name become one
        /// Group row per distinct name, placed before the other children, and duplicate ids keep
        /// their first row. Example: F1 and F2 in group "News" plus article A1 give the rows
        /// "News", then A1. Empty folders and errors return false.
        /// </summary>
        private async Task<bool> TryLoadMenuItems(string parentId)
        {
            try
            {
                // With root items not grouped, LoadRootMenuItems lists the root here while the mode
                // is still Root.
                var isRootList = !this.GroupRootLevelItems && this.MenuMode == MenuMode.Root;
                Application.Current.Properties["MenuMode"] = MenuMode.FolderContent;
                this.MenuMode = MenuMode.FolderContent;

                this.PublicationColor = this.GetNavBarColor(parentId);

                var folderNodes = this._contentRepository.GetChildrenNodeIdAndTableName(parentId);

                foreach (var node in folderNodes)
                {
                    // Group, master flag and date are fetched only for "Folder" rows; other rows
                    // carry just their name.
                    node.NodeName = this._contentRepository.GetNodeNameByIdAndTableName(node.NodeId, node.TableName);

                    if (node.TableName == "Folder")
                    {
                        node.Group = this._contentRepository.GetNodeGroupByIdAndTableName(node.NodeId, node.TableName);
                        node.NodeIsMasterFolder = this._contentRepository.GetNodeIsMasterFolderByIdAndTableName(node.NodeId, node.TableName);
                        node.NodePublishedDate = this._contentRepository.GetPublishedDateByIdAndTableName(node.NodeId, node.TableName);
                    }
                }

                // LINQ GroupBy keeps first-occurrence order, so after this newest-first sort each
                // group row sits where its newest member was and plain rows stay in date order.
                folderNodes = folderNodes.OrderByDescending(x => x.NodePublishedDateTime).ToList();

                // A folder with no children sends the menu back to the root level and reports
                // failure; an empty root list only reports failure, as going back would list it
                // again.
                if (folderNodes.Count == 0)
                {
                    if (!isRootList)
                        this.LoadRootMenuItems();
                    return false;
                }
                else
                {
                    // With ApplyCustomMenuItemsLogic the first node whose id equals
                    // MenuNodeIdsToIgnore is removed; when none matches, Remove is given null and
                    // the list is unchanged.
                    if ((bool)Application.Current.Resources["ApplyCustomMenuItemsLogic"])
                    {
                        string nodeIdToIgnore = (string)Application.Current.Resources["MenuNodeIdsToIgnore"];
                        var itemToExclude = folderNodes.FirstOrDefault(x => x.NodeId == nodeIdToIgnore);
                        folderNodes.Remove(itemToExclude);
                    }

                    var childrenWithTitle = folderNodes.Where(x => !x.NodeName.ToLower().Contains("ad |") && string.IsNullOrWhiteSpace(x.Group))
                        .Select(x => new ViewModels.Menu.SelectCategoryViewModel()
                        {
                            Category = new MenuCategory()
                            {
                                Id = x.NodeId,
                                Title = x.NodeName,
                                MenuItemType = (MenuItemType)Enum.Parse(typeof(MenuItemType), x.TableName),
                                IsMasterFolder = x.NodeIsMasterFolder,
                            },
                            Selected = false,
                        }).GroupBy(sc => new { sc.Category.Id }).Select(g => g.First()).ToList();

                    var groups = folderNodes.Where(x => !x.NodeName.ToLower().Contains("ad |") && !string.IsNullOrWhiteSpace(x.Group))
                        .Select(x => new ViewModels.Menu.SelectCategoryViewModel()
                        {
                            Category = new MenuCategory()
                            {
                                Id = "group1",
                                Title = x.Group,
                                Group = x.Group,
                                MenuItemType = MenuItemType.Group,
                            },
                            Selected = false,
                        }).GroupBy(sc => new { sc.Category.Group }).Select(g => g.First()).ToList();

                    // Group rows come first, followed by the plain child rows.
                    groups.AddRange(childrenWithTitle);

                    var _tempCategories = new ObservableCollection<Models.Structure.Grouping<ViewModels.Menu.SelectCategoryViewModel, ExpandableMenuItem>>();
                    groups.ForEach(sc => _tempCategories.Add(
                        new Grouping<ViewModels.Menu.SelectCategoryViewModel, ExpandableMenuItem>(sc, new List<ExpandableMenuItem>())));
                    this.Categories = _tempCategories;
                }
            }
            catch (Exception ex)
            {
                // On error the mode has already become FolderContent while Categories keeps its
                // previous rows.
                await this._errorLog.PostErrorMessage(this._contentRepository, ex.Message, ex.StackTrace);
                return false;
            }

            return true;
        }

        /// <summary>
        /// When SupportRootParentsCustomOrdering is set, a fixed list of four ids replaces the
        /// repository's list whatever it contained; otherwise the list is returned unchanged.
        /// </summary>
        private List<string> CustomOrdering(List<string> rootNodeIds)
        {
            if ((bool)Application.Current.Resources["SupportRootParentsCustomOrdering"])
            {
                return new List<string>()
                {
                    "580c985b-b280-4bb8-9290-3e1b6529e9cd",
                    "a0f85026-39b3-4f41-b372-d65873bd363f",
                    "f37cf25d-8394-4d50-b116-878c5127cea4",
                    "1f779e67-ed10-4c0a-a920-8e8a324ab051",
                };
            }

            return rootNodeIds;
        }

        /// <summary>
        /// Closes the pane and opens HelpPage with helpPageType set to "helpPage"; the navigation
        /// is started without being awaited.
        /// </summary>
        private void DoOpenHelpPage()
        {
            this._eventAggregator.GetEvent<ToggleMasterIsPresentedEvent>().Publish(false);

            NavigationParameters parameters = new NavigationParameters();
            parameters.Add("helpPageType", "helpPage");

            this._navigationService.NavigateAsync("HelpPage", parameters);
        }

        /// <summary>
        /// Closes the pane and starts navigation to SearchPage without awaiting it.
        /// </summary>
        private void DoOpenSearchPage()
        {
            this._eventAggregator.GetEvent<ToggleMasterIsPresentedEvent>().Publish(false);
            this._navigationService.NavigateAsync("SearchPage");
        }

        private async void DoOpenSettingsPage()
        {
            this._eventAggregator.GetEvent<ToggleMasterIsPresentedEvent>().Publish(false);

            await this._navigationService.NavigateAsync("SettingsPage");
        }

        /// <summary>
        /// Treats every auxiliary page as paid content, so it opens only for a signed-in authorized
        /// user; other users may be sent to the login page instead.
        /// </summary>
        private async void DoOpenAuxiliaryPageAuthenticated(string pageName)
        {
            try
            {
                if (await this.HandleAuthenticationRequiredEvent(false))
                {
                    await this._navigationService.NavigateAsync(pageName);
                }
            }
            catch (Exception ex)
            {
                await this._errorLog.PostErrorMessage(this._contentRepository, ex.Message, ex.StackTrace);
            }
        }

        #region Styling Utilities
        /// <summary>
        /// Does nothing unless SupportDifferentStylesForRootAndFolderMenuLevel is true. Otherwise
        /// it copies the Inner or Outer background colour and title font into the shared
        /// menuBackgroundColorDynamic and menuFontItemTitle entries, so views reading those keys as
        /// dynamic resources restyle.
        /// </summary>
        private void ShouldMenuHeaderUseInnerStyle(bool isInnerStyle)
        {
            if (!(bool)Application.Current.Resources["SupportDifferentStylesForRootAndFolderMenuLevel"])
            {
                return;
            }

            if (isInnerStyle)
            {
                Application.Current.Resources["menuBackgroundColorDynamic"] = Application.Current.Resources["menuBackgroundColorInner"];
                Application.Current.Resources["menuFontItemTitle"] = Application.Current.Resources["menuFontItemTitleInner"];
            }
            else
            {
                Application.Current.Resources["menuBackgroundColorDynamic"] = Application.Current.Resources["menuBackgroundColorOuter"];
                Application.Current.Resources["menuFontItemTitle"] = Application.Current.Resources["menuFontItemTitleOuter"];
            }
        }
        #endregion

        #region Events Handlers
        /// <summary>
        /// Handler for CurrentDownloadProgressEvent, including the 0 values this class publishes
        /// itself.
        /// </summary>
        private void UpdateDownloadProgress(double downloadProgress)
        {
            this.DownloadProgress = downloadProgress;
        }
        #endregion

        /// <summary>
        /// Uses the node's parent folder id when there is one, else the node id itself, and returns
        /// the colour of the first NodeId_1 to NodeId_5 resource it equals, falling back to
        /// appBarColor. Example: a folder whose parent id equals NodeId_3 gets ColorForNode_3.
        /// </summary>
        private Color GetNavBarColor(string nodeId)
        {
            var nodeFolder = this._contentRepository.GetParentFolderForNodeId(nodeId);

            if (nodeFolder != null)
            {
                nodeId = nodeFolder.Id;
            }

            if (nodeId == (string)Application.Current.Resources["NodeId_1"])
            {
                return (Color)Application.Current.Resources["ColorForNode_1"];
            }
            else if (nodeId == (string)Application.Current.Resources["NodeId_2"])
            {
                return (Color)Application.Current.Resources["ColorForNode_2"];
            }
            else if (nodeId == (string)Application.Current.Resources["NodeId_3"])
            {
                return (Color)Application.Current.Resources["ColorForNode_3"];
            }
            else if (nodeId == (string)Application.Current.Resources["NodeId_4"])
            {
                return (Color)Application.Current.Resources["ColorForNode_4"];
            }

            else if (nodeId == (string)Application.Current.Resources["NodeId_5"])
            {
                return (Color)Application.Current.Resources["ColorForNode_5"];
            }

            return (Color)Application.Current.Resources["appBarColor"];
        }

        /// <summary>
        /// Two checks through a new AuthService: an unauthenticated user is sent to the login page
        /// (the in-app-purchase variant when supported), and an authenticated user without rights
        /// sees an alert; both cases return false. Unlike HandleAuthenticationRequiredEvent, there
        /// is no IsLoginPageOpen check before navigating.
        /// </summary>
        public async Task<bool> HandleUserAuthorizationAsync(string nodeId)
        {
            AuthService authService = new AuthService(this._contentRepository, this._eventAggregator, this._navigationService, this._dialogService, this._errorLog);
            var isUserAuthenticatedToViewContent = await authService.IsUserAuthenticatedToViewContent(nodeId);

            if (!isUserAuthenticatedToViewContent)
            {
                var supportIap = (bool)Application.Current.Resources["SupportInAppPurchases"];
                if (supportIap)
                {
                    await this._navigationService.NavigateAsync("LoginWithInAppPurchasePage");
                }
                else
                {
                    await this._navigationService.NavigateAsync("LoginPage");
                }

                return false;
            }

            var isUserAuthorizedToViewContent = await authService.IsUserAuthorizedToViewContent(nodeId);

            if (!isUserAuthorizedToViewContent)
            {
                await this._dialogService.DisplayAlertAsync(
                    "Not authorized",
                    "You don't have permission to see this content",
                    "OK");

                return false;
            }

            return true;
        }
    }
}
