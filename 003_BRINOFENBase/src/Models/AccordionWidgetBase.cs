/*
 * Builds a Xamarin.Forms accordion view for one content folder. LoadSelf first looks up the widget
 * record and its folder in the repository. It then composes a cover image with a download overlay,
 * a progress bar and a status label. When the folder is downloaded, it adds a title block and a
 * scrollable menu of collapsible folder groups and plain items; otherwise it starts a download
 * through the cover-tap handler, capped by an attempt counter stored in
 * Application.Current.Properties. Download progress arrives through an event subscribed in the
 * constructor, and tapping a menu item publishes MenuItemTappedEvent with the node id. Most
 * styles, colours and feature flags are read from Application.Current.Resources keys, which must
 * exist with the expected types or the casts throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Prism.Events;
using FFImageLoading;
using FFImageLoading.Forms;
using BRINOFEN.Base.Infrastructure;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Messages;
using BRINOFEN.Base.Events;
using Prism.Navigation;
using Prism.Services;
using BRINOFEN.Base.CustomRenderers;
using BRINOFEN.Base.Services.Interfaces;
using Newtonsoft.Json;

namespace BRINOFEN.Base.Models
{
    public partial class AccordionWidgetBase : WidgetBase, IAuthorizableContent
    {
        #region Fields
        /// <summary>
        /// Used both to receive download progress and cleanup requests and to publish navigation
        /// and tap events from the menu.
        /// </summary>
        protected IEventAggregator _eventAggregator;
        private UISettings _uiSettings;
        private StringsManager _stringsManager;
        private INavigationService _navigationService;
        private readonly IPageDialogService _dialogService;
        private readonly IErrorLog _errorLog;

        /// <summary>
        /// Created hidden in InstantiateUIComponents and placed under the progress bar in the cover
        /// section; TriggerIssueDownload reveals it with an error text once the attempt limit is
        /// reached.
        /// </summary>
        protected Label downloadingMessage;

        /// <summary>
        /// Id of the child item that received the extra iPhone bottom margin in BuildContentMenu;
        /// group tap handlers compare against it to decide which group carries that margin while
        /// collapsed.
        /// </summary>
        protected string lastNodeId = string.Empty;
        /// <summary>
        /// Top-level nodes under ParentNodeId, refreshed on each BuildContentMenu call; their
        /// NodeName is filled in there before any layout is built.
        /// </summary>
        protected List<BRINOFEN.Base.Models.Structure.Structure> contentNodes;
        /// <summary>
        /// Folder resolved by TryLoadWidgetProperties; the cover, title and download decision in
        /// LoadSelf all depend on it being set first.
        /// </summary>
        protected Folder contentFolder;
        /// <summary>
        /// Deserialized from the widget's StyleProperties JSON and supplies hex colours for titles,
        /// underline and child items.
        /// </summary>
        protected WidgetSettings widgetSettings;
        protected bool isLastGroup = false;
        /// <summary>
        /// Extra bottom room, in points, for the last group on an iPhone: set to 50 when that group
        /// is built and reset to 0 when any group is expanded.
        /// </summary>
        protected double lastItemHeightiPhoneCompensate;

        private TapGestureRecognizer imgTapGestureRecognizer;

        #endregion

        /// <summary>
        /// Dependencies are stored before InstantiateUIComponents and SubscribeEvents run, so the
        /// progress bar already exists when the first progress event can arrive.
        /// </summary>
        public AccordionWidgetBase(IEventAggregator eventAggregator,
                                  Repository contentRepository,
                                  StringsManager stringsManager,
                                  INavigationService navigationService,
                                  IPageDialogService dialogService,
                                  IErrorLog errorLog)
        {
            _contentRepository = contentRepository;

            _eventAggregator = eventAggregator;
            _stringsManager = stringsManager;
            _navigationService = navigationService;
            _uiSettings = new UISettings();
            _dialogService = dialogService;
            _errorLog = errorLog;

            InstantiateUIComponents();
            SubscribeEvents();
        }

        public ProgressBar ProgressBar
        {
            get;
            set;
        }
        /// <summary>
        /// Kept so the progress subscription can be removed both by Cleanup and by
        /// UpdateDownloadProgress once progress reaches 1.
        /// </summary>
        Prism.Events.SubscriptionToken progressBarSubscriptionToken;

        /// <summary>
        /// Returns an empty StackLayout when the widget or its folder cannot be found, so callers
        /// always get a view. Otherwise the cover section is always shown; the title and menu are
        /// added only for a downloaded folder, and a folder that is not yet downloaded starts a
        /// download instead.
        /// </summary>
        public override View LoadSelf()
        {
            if (!TryLoadWidgetProperties())
            {
                return new StackLayout();
            }

            StackLayout container = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            var containerBody = BuildCoverAndProgressSection();
            container.Children.Add(containerBody);
            // The cover section is built before this check because TriggerIssueDownload relies on
            // its progress bar, label and tap handler being in place.
            if (contentFolder.IsDownloaded)
            {
                // ----------------------------------------------------------------;
                // Title Section  (Title, subtitle, underline width color, etc. ) -;
                // ----------------------------------------------------------------;
                var titleContainer = BuildTitleSection();
                container.Children.Add(titleContainer);

                // ----------------------------------------------------------------;
                // Content Menu                                                   -;
                // ----------------------------------------------------------------;
                var tableMenu = new ScrollView
                {
                    Content = BuildContentMenu()
                };

                container.Children.Add(tableMenu);
            }
            else
            {
                TriggerIssueDownload();
            }

            return container;
        }
        /// <summary>
        /// Both views start hidden; the progress bar is animated by UpdateDownloadProgress and the
        /// label is shown only on repeated download failure.
        /// </summary>
        void InstantiateUIComponents()
        {
            ProgressBar = new ProgressBar
            {
                IsVisible = false
            };

            downloadingMessage = new Label
            {
                Text = "Downloading...",
                TextColor = Color.Black,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 20),
                IsVisible = false
            };
        }
        void SubscribeEvents()
        {
            // Progress values are expected as fractions, since UpdateDownloadProgress treats
            // exactly 1 as completion.
            progressBarSubscriptionToken = _eventAggregator.GetEvent<CurrentDownloadProgressEvent>().Subscribe(UpdateDownloadProgress);

            // Lets a single app-wide UnsubscribeEvents publish detach this widget from progress
            // updates.
            _eventAggregator.GetEvent<UnsubscribeEvents>().Subscribe(Cleanup);
        }
        /// <summary>
        /// Removes only the progress subscription; the UnsubscribeEvents subscription itself stays
        /// registered.
        /// </summary>
        public override void Cleanup()
        {
            _eventAggregator.GetEvent<CurrentDownloadProgressEvent>().Unsubscribe(progressBarSubscriptionToken);
        }

        protected Repository _contentRepository;

        /// <summary>
        /// Determines if the properties of the Widget are correctly populater.
        /// </summary>
        /// <returns><c>true</c>, if widget properties was tryed to load, <c>false</c> otherwise.</returns>
        bool TryLoadWidgetProperties()
        {
            // Both lookups must succeed for LoadSelf to build anything; a missing widget or folder
            // yields false and an empty layout.
            var widget = _contentRepository.GetWidgetById(Id);

            if (widget == null)
            {
                return false;
            }

            // The widget's DataQuery holds a [NODE_ID] placeholder that is replaced with
            // ParentNodeId as a quoted SQL string, e.g. a parent id of abc becomes 'abc' in the
            // query.
            contentFolder = _contentRepository.GetFolderByQuery(widget.DataQuery.Replace("[NODE_ID]", ToSqlStringLiteral(ParentNodeId)));
            if (contentFolder == null)
            {
                return false;
            }

            // StyleProperties is parsed only after both lookups succeed, so widgetSettings is set
            // whenever this returns true.
            widgetSettings = JsonConvert.DeserializeObject<WidgetSettings>(widget.StyleProperties);
            return true;
        }

        /// <summary>
        /// Wraps the value in single quotes and doubles any embedded quote, e.g. O'Brien becomes
        /// 'O''Brien'; a null value is treated like an empty string.
        /// </summary>
        static string ToSqlStringLiteral(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }
        /// <summary>
        /// Triggers issue content download if this issue wasn't previously downloaded. </summary>
        void TriggerIssueDownload()
        {
            // The DownloadAttemptsCount property must already hold a boxed int, or this cast
            // throws. Below three attempts the cover-tap handler is called with null sender and
            // arguments, exactly as if the user had tapped the cover.
            if ((int)Application.Current.Properties["DownloadAttemptsCount"] < 3)
            {
                ImageTappedHandler(null, null);
            }
            else
            {
                // At three or more attempts no download is started; the message is shown instead
                // and the counter is reset to 0, so the next load of this widget tries again.
                downloadingMessage.IsVisible = true;
                downloadingMessage.Text = "There was a problem downloading this issue. Please try again later.";
                Application.Current.Properties["DownloadAttemptsCount"] = 0;
            }
        }
        /// <summary>
        /// Wraps the node id and title in one message and publishes it to the content-menu
        /// navigation event first and then the carousel navigation event, so both listeners receive
        /// the same instance.
        /// </summary>
        void DoTemplateItemTapped(string id, string title)
        {
            var navigationMessage = new ContentNavigationMessage
            {
                NodeId = id,
                NodeTitle = title
            };
            _eventAggregator.GetEvent<ContentMenuNavigationEvent>().Publish(navigationMessage);

            _eventAggregator.GetEvent<CarouselContentNavigationEvent>().Publish(navigationMessage);


        }
        /// <summary>
        /// Animates the bar linearly to the new value over three seconds. Only an exact value of 1
        /// counts as completion and removes the subscription, so later progress events are ignored.
        /// Any exception raised while updating is caught and discarded.
        /// </summary>
        void UpdateDownloadProgress(double downloadProgress)
        {
            try
            {
                if (ProgressBar != null)
                {
                    ProgressBar.ProgressTo(downloadProgress, 3000, Easing.Linear);

                    if (downloadProgress == 1)
                    {
                        _eventAggregator.GetEvent<CurrentDownloadProgressEvent>().Unsubscribe(progressBarSubscriptionToken);
                    }
                }

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sets the background color for each node header. e.g. "Football - Red", "Golf - Green"
        /// Background color is defined in the application resources ("NodeId_n" / "ColorForNode_n").
        /// </summary>
        /// <param name="nodeId">Node identifier.</param>
        Color SetBackgroundColor(string nodeId)
        {
            // If the node has a parent folder, the parent's id is used instead, so every child
            // shares its parent's colour. The id is then compared with the NodeId_1 to NodeId_5
            // resources in order, and the first match returns the matching ColorForNode_n; with no
            // match the header is white.
            var parentFolder = _contentRepository.GetParentFolderForNodeId(nodeId);
            if (parentFolder != null)
            {
                nodeId = parentFolder.Id;
            }

            if (nodeId == (string)Application.Current.Resources["NodeId_1"])
            {
                return (Color)Application.Current.Resources["ColorForNode_1"];
            }
            if (nodeId == (string)Application.Current.Resources["NodeId_2"])
            {
                return (Color)Application.Current.Resources["ColorForNode_2"];
            }
            if (nodeId == (string)Application.Current.Resources["NodeId_3"])
            {
                return (Color)Application.Current.Resources["ColorForNode_3"];
            }
            if (nodeId == (string)Application.Current.Resources["NodeId_4"])
            {
                return (Color)Application.Current.Resources["ColorForNode_4"];
            }
            if (nodeId == (string)Application.Current.Resources["NodeId_5"])
            {
                return (Color)Application.Current.Resources["ColorForNode_5"];
            }
            return Color.White;
        }

        // ----------------------------------------------------------------;
        // --------------------Build Cover Section-------------------------;
        // ----------------------------------------------------------------;
        StackLayout BuildCoverAndProgressSection()
        {
            // Requires contentFolder to be set and its ImageId to resolve, since
            // coverImage.Location is read without a null check.
            var coverImgContainer = new StackLayout
            {
                Style = (Style)Application.Current.Resources["accordionCoverImageStyle"]
            };

            // -------------------------------------------------------------;
            // Accordion Cover Image                                       -;
            // -------------------------------------------------------------;
            BRINOFEN.Base.Models.Structure.Image coverImage = _contentRepository.GetImageById(contentFolder.ImageId);

            CachedImage image = new CachedImage
            {
                DownsampleToViewSize = true,
                Source = ImageHandler.GetImageLocation(coverImage.Location),
                Aspect = Aspect.AspectFill
            };

            // -------------------------------------------------------------;
            // ImageTap Gesture                                            -;
            // -------------------------------------------------------------;
            imgTapGestureRecognizer = new TapGestureRecognizer();

            // One recognizer is shared by the cover image and the overlay, so tapping either runs
            // ImageTappedHandler, the same handler TriggerIssueDownload calls directly.
            imgTapGestureRecognizer.Tapped += this.ImageTappedHandler;
            image.GestureRecognizers.Add(imgTapGestureRecognizer);


            // The overlay icon is shown only when the useOverlayOnAccordionTemplate resource is
            // true and the folder is not yet downloaded.
            Image downloadOverlay = new Image
            {
                Opacity = 0.5,
                Source = (string)Application.Current.Resources["accordionCoverDownloadOverlayIcon"],
                Aspect = Aspect.AspectFit,
                IsVisible = (bool)Application.Current.Resources["useOverlayOnAccordionTemplate"] && !contentFolder.IsDownloaded
            };
            downloadOverlay.GestureRecognizers.Add(imgTapGestureRecognizer);

            var relativeLayout = new RelativeLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            // The image fills the parent's width, and its height is that width times
            // accordionCoveImageAspect; e.g. a width of 320 with an aspect of 0.5 gives a height
            // of 160.
            relativeLayout.Children.Add(image, Constraint.Constant(0), Constraint.Constant(0), Constraint.RelativeToParent((parent) => parent.Width), Constraint.RelativeToParent(
                                parent => parent.Width * (double)Application.Current.Resources["accordionCoveImageAspect"]));

            // Shared by the overlay constraints: the X constraint assigns it, and the Y, width and
            // height constraints read it, so they depend on the X lambda having run first in the
            // layout pass.
            double overlaySize = 0;
            // Places a square overlay at the image's bottom-right corner, with a side of 28% of
            // the image width. For a 320 by 160 image the side is 89.6, X is 320 - 89.6 = 230.4
            // and Y is 160 - 89.6 = 70.4.
            relativeLayout.Children.Add(downloadOverlay,
                                        Constraint.RelativeToView(image, (parent, view) => { overlaySize = view.Width * 0.28; return view.Width - overlaySize; }),
                                        Constraint.RelativeToView(image, (parent, view) => view.Height - overlaySize),
                                        Constraint.RelativeToView(image, (parent, view) => overlaySize),
                                        Constraint.RelativeToView(image, (parent, view) => overlaySize)
                                       );

            coverImgContainer.Children.Add(relativeLayout);

            // The progress bar and label sit under the cover so download feedback appears in the
            // same section the user taps.
            coverImgContainer.Children.Add(ProgressBar);
            coverImgContainer.Children.Add(downloadingMessage);

            return coverImgContainer;
        }

        // ----------------------------------------------------------------;
        // --------------------Build Title Section-------------------------;
        // ----------------------------------------------------------------;
        StackLayout BuildTitleSection()
        {
            // The header background comes from SetBackgroundColor, so a folder whose parent
            // matches one of the NodeId_n resources takes that parent's colour.
            var titleContainer = new StackLayout
            {
                Style = (Style)Application.Current.Resources["AccordionTitleStackStyle"],
                BackgroundColor = SetBackgroundColor(contentFolder.Id)
            };

            var staticTitle = new Label
            {
                Style = (Style)Application.Current.Resources["AccordionStaticTitleStyle"]

            };

            // Color.FromHex reads the hex string from widgetSettings, so that setting must hold a
            // valid colour value.
            var staticTitleUnderline = new BoxView
            {
                HeightRequest = 2,
                Color = Color.FromHex(widgetSettings.StaticTitleUderlineColor),
                WidthRequest = 300,
            };

            var parentTitle = new Label
            {
                Text = contentFolder.Name,
                Style = (Style)Application.Current.Resources["AccordionParentTitleStyle"],
                HorizontalTextAlignment = TextAlignment.Start
            };

            var parentSubTitle = new Label
            {
                Text = contentFolder.Summary,
                Style = (Style)Application.Current.Resources["AccordionParentSubTitleStyle"],
                HorizontalTextAlignment = TextAlignment.Start
            };

            // Only the static title, folder name and summary are added, in that order.
            titleContainer.Children.Add(staticTitle);
            titleContainer.Children.Add(parentTitle);
            titleContainer.Children.Add(parentSubTitle);

            return titleContainer;
        }

        // ----------------------------------------------------------------;
        // ---------------------Build Content Menu-------------------------;
        // ----------------------------------------------------------------;
        public virtual StackLayout BuildContentMenu()
        {
            // NodeName is not part of the first query, so it is fetched per node afterward; every
            // later step, including the ad filter, needs it.
            contentNodes = _contentRepository.GetChildrenNodeIdAndTableName(ParentNodeId);
            foreach (BRINOFEN.Base.Models.Structure.Structure node in contentNodes)
            {
                // Gets as well the NodeName to build the template with it.
                node.NodeName = _contentRepository.GetNodeNameByIdAndTableName(node.NodeId, node.TableName);
            }

            var contentMenu = new StackLayout
            {
                Spacing = 0,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            // groupIndex wraps back to 0 when it reaches the number of GroupingColors, e.g. with
            // three colours it runs 0, 1, 2, 0. nodeNumber counts every node, including skipped
            // ones, and lastGroupAdded records whether the final node was a group that received
            // the iPhone bottom margin.
            int groupIndex = 0;
            int nodeNumber = 0;
            bool lastGroupAdded = false;

            #region Build Child Layout
            foreach (BRINOFEN.Base.Models.Structure.Structure node in contentNodes)
            {
                nodeNumber++;

                //In Case the Child Item is a Folder
                if (node.TableName == "Folder")
                {
                    // Nodes whose name contains "ad |", in any case, are skipped. nodeNumber has
                    // already been incremented for them.
                    if (node.NodeName.ToLower().Contains("ad |"))
                    {
                        continue;
                    }

                    // Checked before use so the index stays within the GroupingColors range; with
                    // an empty GroupingColors list it stays at 0.
                    if (groupIndex >= widgetSettings.GroupingColors.Count())
                    {
                        groupIndex = 0;
                    }

                    // The group header colour comes from MXGlobalInfo by node name, not from
                    // GroupingColors.
                    var groupColor = MXGlobalInfo.GetInstance().GetHEXColorForNodeName(node.NodeName);

                    //Create external container
                    var groupContainer = new StackLayout
                    {
                        Orientation = StackOrientation.Vertical,
                        BackgroundColor = groupColor,
                        HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 100 : 60
                    };
                    // This is the child items (hidden) Stacklayout

                    var itemsContainer = new StackLayout
                    {
                        VerticalOptions = LayoutOptions.StartAndExpand,
                        Spacing = 0,
                    };

                    // On iPhone only, the last top-level node gets 50 points of bottom room.
                    // nodeNumber counts skipped ad nodes too, so this fires only when the group
                    // itself is the final node in the list.
                    if (Device.Idiom == TargetIdiom.Phone && Device.RuntimePlatform == Device.iOS)
                    {
                        // Compares against the full list count, so the margin applies only when
                        // this group is literally the last node returned, e.g. the fifth of five
                        // nodes.
                        if (nodeNumber == contentNodes.Count)
                        {
                            groupContainer.Margin = new Thickness(0, 0, 0, 50);
                            lastGroupAdded = true;
                            lastItemHeightiPhoneCompensate = 50;
                        }
                    }


                    // Titles are upper-cased when the CapitaliseTitles resource is true; otherwise
                    // the stored name is shown unchanged.
                    var groupTitle = new Label
                    {
                        Text = (bool)Application.Current.Resources["CapitaliseTitles"] ? node.NodeName.ToUpper() : node.NodeName,
                        TextColor = Color.FromHex(widgetSettings.GroupingTitleColor),
                        FontAttributes = FontAttributes.Bold,
                        HorizontalTextAlignment = TextAlignment.Start,
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalOptions = LayoutOptions.Start,
                        Margin = new Thickness(Device.Idiom == TargetIdiom.Tablet ? 40 : 20, 0),
                        Style = (Style)Application.Current.Resources["AccordionGroupTitleStyle"]
                    };

                    // Starts with the collapsed icon; the group tap handler swaps it with the
                    // expanded icon to match the items container's visibility.
                    var arrow = new Image()
                    {
                        Source = MXConstants.AccordionCollapsedGroupIcon,
                        HorizontalOptions = LayoutOptions.EndAndExpand,
                        WidthRequest = Device.Idiom == TargetIdiom.Tablet ? 32 : 32
                    };

                    groupContainer.Children.Add(groupTitle);
                    groupContainer.Children.Add(arrow);

                    contentMenu.Children.Add(groupContainer);

                    // With SupportFlatPlan the repository order is kept; otherwise children are
                    // sorted newest first by NodePublishedDateTime. The node id is lower-cased
                    // before the lookup in both cases.
                    List<BRINOFEN.Base.Models.Structure.Structure> childContentItems = new List<BRINOFEN.Base.Models.Structure.Structure>();
                    if ((bool)Application.Current.Resources["SupportFlatPlan"])
                    {
                        childContentItems = _contentRepository.GetMenuChildItems(node.NodeId.ToLower())?.ToList();
                    }
                    else
                    {
                        childContentItems = _contentRepository.GetMenuChildItems(node.NodeId.ToLower())?.OrderByDescending(x => x.NodePublishedDateTime).ToList();
                    }
                    // childNumber counts every child, including skipped ad children, so it can
                    // match the list count in the last-item check. didSetBottomBorderMark stays
                    // true once set, which suppresses the gray border for the item that got the
                    // margin.
                    int childNumber = 0;
                    bool didSetBottomBorderMark = false;
                    foreach (BRINOFEN.Base.Models.Structure.Structure child in childContentItems)
                    {
                        childNumber++;

                        // Children whose name contains "ad |", in any case, get no row, but
                        // childNumber has already been incremented for them.
                        if (child.NodeName.ToLower().Contains("ad |"))
                        {
                            continue;
                        }

                        var item = new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 100 : 50,
                        };

                        //Add on Tap listener for child items
                        TapGestureRecognizer childTapGestureRecognizer = new TapGestureRecognizer();
                        // Each row captures its own child, so a tap publishes that child's NodeId
                        // and not the loop's last value.
                        childTapGestureRecognizer.Tapped += (s, e) =>
                        {
                            ItemTappedMessage message = new ItemTappedMessage() { NodeId = child.NodeId };
                            _eventAggregator.GetEvent<MenuItemTappedEvent>().Publish(message);

                        };

                        item.GestureRecognizers.Add(childTapGestureRecognizer);

                        #region Article Title Label - Configuration to have 2 lines and Ellipsis if exceeding 2 lines
                        //Configurate Item
                        ConstrainedLabel titleLabel = new ConstrainedLabel
                        {
                            MaxLines = 2,
                            Text = child.NodeName,
                            FontSize = Device.Idiom == TargetIdiom.Tablet ? 22 : 16,
                            TextColor = Color.FromHex(widgetSettings.ChildItemTitleColor),
                            HorizontalOptions = LayoutOptions.Start,
                            VerticalTextAlignment = TextAlignment.Center,
                            Margin = new Thickness(Device.Idiom == TargetIdiom.Tablet ? 80 : 30, 0, 10, 0)
                        };
                        #endregion

                        var itemImage = new Image
                        {
                            Source = MXConstants.AccordionItemIcon,
                            HorizontalOptions = LayoutOptions.EndAndExpand,
                            WidthRequest = Device.Idiom == TargetIdiom.Tablet ? 32 : 32
                        };

                        // Only the last child of the last group on an iPhone gets the 50-point
                        // bottom margin. childNumber also counts skipped ad children, so if the last
                        // child is an ad, no item gets the margin.
                        if ((Device.Idiom == TargetIdiom.Phone && Device.RuntimePlatform == Device.iOS && childNumber == childContentItems.Count) && lastGroupAdded)
                        {
                            // We are in phone, the device is an iPhone and we just added the last item in the last group
                            // We must allow some more room 
                            lastNodeId = child.NodeId;
                            // The 50-point margin replaces the 1-point bottom border, which the
                            // check below then skips for this row.
                            item.Margin = new Thickness(0, 0, 0, 50); //Bottom
                            didSetBottomBorderMark = true;
                        }

                        item.Children.Add(titleLabel);
                        item.Children.Add(itemImage);

                        // Adding a box (height 1) just as a bottom border
                        // but not needed if we set the bottom margin to 50pt
                        itemsContainer.Children.Add(item);
                        // Every other row gets a 1-point light gray line as its separator.
                        if (!didSetBottomBorderMark)
                        {
                            BoxView bottomBorder = new BoxView() { HeightRequest = 1, Color = Color.LightGray };
                            itemsContainer.Children.Add(bottomBorder);
                        }

                    }

                    //Add on Tap Listener for Folder             
                    TapGestureRecognizer groupTapGestureRecognizer = new TapGestureRecognizer();

                    // Toggles the group's items with a 180 ms linear height animation on
                    // contentMenu, and keeps the 50-point bottom room on whichever view is
                    // visually last: the group while collapsed, the item while expanded.
                    groupTapGestureRecognizer.Tapped += (s, e) =>
                    {
                        //In Case the Child Items List Is Visible
                        if (itemsContainer.IsVisible)
                        {
                            // Collapsing switches the arrow back, animates the height down to 0,
                            // and hides the container when the animation finishes.
                            arrow.Source = MXConstants.AccordionCollapsedGroupIcon;

                            var tappedGroup = (StackLayout)s;

                            //In Case the Child Items List holds the last item, keep the bottom room on the group
                            if ((childContentItems.Any(x => x.NodeId == lastNodeId)))
                            {
                                tappedGroup.Margin = new Thickness(0, 0, 0, 50);
                            }

                            // The start height is the child count times the row height, counting
                            // skipped ads; e.g. four children on a phone animate from 200 down to
                            // 0.
                            var animate = new Animation(
                             v => itemsContainer.HeightRequest = v,
                             (childContentItems.Count * (Device.Idiom == TargetIdiom.Tablet ? 100 : 50)),
                             0
                            );

                            // All groups share this owner and animation name, so starting one
                            // group's animation ends any that is still running under the same
                            // name.
                            animate.Commit(contentMenu, "SimpleAnimation", 16, 180, Easing.Linear, (v, c) => itemsContainer.IsVisible = false, () => false);
                        }
                        else
                        {
                            arrow.Source = MXConstants.AccordionExpandedGroupIcon;

                            var tappedGroup = (StackLayout)s;
                            // When expanding, the group drops its 50-point margin, because the
                            // last item inside it carries that room instead.
                            if (tappedGroup.Margin.Bottom == 50)
                            {
                                tappedGroup.Margin = new Thickness(0, 0, 0, 0);
                            }
                            this.lastItemHeightiPhoneCompensate = 0;

                            // The height is set to 0 before the container is made visible, so it
                            // grows from nothing rather than appearing at full size first.
                            itemsContainer.HeightRequest = 0;
                            itemsContainer.IsVisible = true;

                            var itemsHeight = childContentItems.Count * (Device.Idiom == TargetIdiom.Tablet ? 100 : 50);
                            var deviceCompensate = Device.Idiom == TargetIdiom.Phone ? lastItemHeightiPhoneCompensate : 0;
                            // Rows times row height, plus the phone compensation that the earlier
                            // line has just set to 0; e.g. four children on a phone expand to 4 *
                            // 50 + 0 = 200.
                            var calcHeight = deviceCompensate + itemsHeight;

                            var animate = new Animation(
                            v => itemsContainer.HeightRequest = v,
                            0,
                            calcHeight
                            );

                            animate.Commit(contentMenu, "SimpleAnimation", 16, 180, Easing.Linear, (v, c) => itemsContainer.IsVisible = true, () => false);
                        }
                    };



                    groupContainer.GestureRecognizers.Add(groupTapGestureRecognizer);


                    BoxView outerBoxLineSeparator = new BoxView
                    {
                        HeightRequest = 1,
                        Color = (Color)Application.Current.Resources["accordionItemsLineSeparatorColor"],
                        Style = (Style)Application.Current.Resources["AccordionOuterBoxLineSeparatorStyle"]
                    };

                    // Each group header is followed by a separator and then its items container,
                    // so the layout reads header, line, items.
                    contentMenu.Children.Add(outerBoxLineSeparator);


                    // Groups start collapsed; the first tap on the header expands them.
                    itemsContainer.IsVisible = false;
                    contentMenu.Children.Add(itemsContainer);

                    groupIndex++;
                }
                // In Case the Child Item is an Item
                else
                {
                    // Top-level items are filtered by the same case-insensitive "ad |" rule as
                    // folders and children.
                    if (node.NodeName.ToLower().Contains("ad |"))
                    {
                        continue;
                    }

                    var item = new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 100 : 50
                    };

                    //Add on Tap listener for child items
                    TapGestureRecognizer childTapGestureRecognizer = new TapGestureRecognizer();
                    // A top-level item publishes its own NodeId on tap, the same event child rows
                    // use, so listeners handle both alike.
                    childTapGestureRecognizer.Tapped += (s, e) =>
                    {
                        ItemTappedMessage message = new ItemTappedMessage() { NodeId = node.NodeId };
                        _eventAggregator.GetEvent<MenuItemTappedEvent>().Publish(message);

                    };

                    item.GestureRecognizers.Add(childTapGestureRecognizer);

                    #region Article Title Label - Configuration to have 2 lines and Ellipsis if exceeding 2 lines
                    //Configurate Item
                    ConstrainedLabel titleLabel = new ConstrainedLabel
                    {
                        MaxLines = 2,
                        Text = node.NodeName,
                        FontSize = Device.Idiom == TargetIdiom.Tablet ? 22 : 16,
                        TextColor = Color.FromHex(widgetSettings.ChildItemTitleColor),
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalTextAlignment = TextAlignment.Center,
                        Margin = new Thickness(Device.Idiom == TargetIdiom.Tablet ? 40 : 20, 0, 10, 0)
                    };
                    #endregion

                    var itemImage = new Image
                    {
                        Source = MXConstants.AccordionItemIcon,
                        HorizontalOptions = LayoutOptions.EndAndExpand,
                        WidthRequest = Device.Idiom == TargetIdiom.Tablet ? 32 : 32
                    };

                    item.Children.Add(titleLabel);
                    item.Children.Add(itemImage);

                    // A top-level item is added straight to contentMenu with its separator, with
                    // no container to collapse.
                    contentMenu.Children.Add(item);

                    BoxView outerBoxLineSeparator = new BoxView
                    {
                        HeightRequest = 1,
                        Color = (Color)Application.Current.Resources["accordionItemsLineSeparatorColor"],
                        Style = (Style)Application.Current.Resources["AccordionOuterBoxLineSeparatorStyle"]
                    };

                    contentMenu.Children.Add(outerBoxLineSeparator);

                    // Top-level items also advance groupIndex, so they move the GroupingColors
                    // cycle position just as groups do.
                    groupIndex++;
                }
            }
            #endregion

            // The caller wraps the result in a ScrollView, so a long menu scrolls instead of
            // stretching the page.
            return contentMenu;
        }

    }
}
