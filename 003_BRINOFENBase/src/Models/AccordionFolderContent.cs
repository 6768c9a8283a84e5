using System;
using System.Linq;
using System.Threading.Tasks;
using FFImageLoading.Forms;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Infrastructure;
using BRINOFEN.Base.Messages;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.CustomRenderers;
using BRINOFEN.Base.Services.Interfaces;
using Newtonsoft.Json;

namespace BRINOFEN.Base.Models
{
    public partial class AccordionFolderContent: WidgetBase,IAuthorizableContent
    {
        /// <summary>
        /// Carries the progress subscription, the UnsubscribeEvents subscription and the tap
        /// messages, so every event this widget sends or receives goes through this one aggregator.
        /// </summary>
        private IEventAggregator _eventAggregator;
        UISettings _uiSettings;
        /// <summary>
        /// Source of every widget, folder, layout, image and node read in LoadSelf, and also the
        /// first argument passed to each error-log call.
        /// </summary>
        Repository _contentRepository;
        StringsManager _stringsManager;
        private readonly IAnalytics analytics;
        INavigationService _navigationService;
        private readonly IPageDialogService _dialogService;
        private readonly IErrorLog _errorLog;
        /// <summary>
        /// Multicast delegate for cover taps. LoadSelf adds a handler to it, wires it to the tap
        /// recognizer, and may also call it directly to start a download without any tap.
        /// </summary>
        private EventHandler ImageTappedHandler;
        /// <summary>
        /// Token from the CurrentDownloadProgressEvent subscription. Both Cleanup and
        /// UpdateDownloadProgress need it to unsubscribe this one handler.
        /// </summary>
        SubscriptionToken progressBarSubscriptionToken;
        /// <summary>
        /// NodeId of the page row that received the extra 50-unit bottom margin on iPhone. The
        /// group tap handler looks for it to know which header must get the margin back when its
        /// group collapses.
        /// </summary>
        string lastNodeId = string.Empty;
        /// <summary>
        /// Stays 0 unless the last child node on an iPhone is a folder; LoadSelf then sets it to
        /// 50. From then on it is added to the expanded height of every group this instance
        /// animates open.
        /// </summary>
        double lastItemHeightiPhoneCompensate;

        /// <summary>
        /// Stores the injected services, creates the hidden ProgressBar coloured from the
        /// baseAppColor resource, and subscribes to events at once, so progress messages published
        /// before LoadSelf runs still reach the bar.
        /// </summary>
        public AccordionFolderContent(IEventAggregator eventAggregator, Repository contentRepository,StringsManager stringsManager,INavigationService navigationService, IPageDialogService dialogService,IErrorLog errorLog)
        {
            _eventAggregator = eventAggregator;
            _contentRepository = contentRepository;
            _stringsManager = stringsManager;
            _navigationService = navigationService;
            _uiSettings = new UISettings();
            _dialogService = dialogService;
            _errorLog = errorLog;
            // The bar starts hidden. LoadSelf places this same instance under the cover image, so
            // UpdateDownloadProgress animates whatever bar is on screen.
            ProgressBar = new ProgressBar { IsVisible = false, ProgressColor = (Color)Application.Current.Resources["baseAppColor"] };

            SubscribeEvents();
        }

        /// <summary>
        /// Mirrors the folder's IsDownloaded flag, which is copied in on every LoadSelf. When it is
        /// false, LoadSelf starts a download or shows the failure message.
        /// </summary>
        public bool IsDownloaded
        {
            get;set;
        }

        public ProgressBar ProgressBar { get; set; }

        /// <summary>
        /// Must run before any download progress is published. Otherwise the bar never moves,
        /// because the aggregator only delivers to current subscribers.
        /// </summary>
        private void SubscribeEvents()
        {
            //Subscribes to the event that publishes the download progress
            progressBarSubscriptionToken = _eventAggregator.GetEvent<CurrentDownloadProgressEvent>().Subscribe(UpdateDownloadProgress);
            // Ties Cleanup to the app-wide UnsubscribeEvents event, so a single publish of that
            // event releases the progress subscription of every live instance.
            _eventAggregator.GetEvent<UnsubscribeEvents>().Subscribe(Cleanup);
        }

        /// <summary>
        /// Removes only the progress subscription; the UnsubscribeEvents subscription made in
        /// SubscribeEvents stays in place.
        /// </summary>
        public override void Cleanup()
        {
            _eventAggregator.GetEvent<CurrentDownloadProgressEvent>().Unsubscribe(progressBarSubscriptionToken);
        }

        //Updates the download progress bar
        private void UpdateDownloadProgress(double downloadProgress)
        {
            try
            {
                if (ProgressBar != null)
                {
                    // Each new message starts a fresh 3-second animation from the bar's current
                    // position. Messages that arrive quickly therefore chain smoothly instead of
                    // jumping.
                    ProgressBar.ProgressTo(downloadProgress, 3000, Easing.Linear);
                    // The comparison is exact, so the subscription is removed only when exactly
                    // 1.0 is published; a final value such as 0.999 keeps it alive until Cleanup.
                    if (downloadProgress == 1.0)
                    {
                        _eventAggregator.GetEvent<CurrentDownloadProgressEvent>().Unsubscribe(progressBarSubscriptionToken);
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Builds the whole widget tree in one pass. Any exception not caught inside the per-node
        /// loop falls through to the outer catch, is logged, and yields an empty StackLayout.
        /// </summary>
        public override View LoadSelf()
        {
            try
            {
                var widget = _contentRepository.GetWidgetById(Id);

                //Folder with content
                var contentFolder = _contentRepository.GetFolderByQuery(widget.DataQuery.Replace("[NODE_ID]", "'"+ParentNodeId+"'" ));
                if (contentFolder!=null)
                {
                    // Copied here so that the checks near the end of this method and the overlay
                    // visibility both reflect the folder as stored now.
                    IsDownloaded = contentFolder.IsDownloaded;
                    var layout = _contentRepository.GetWidgetLayoutById(contentFolder.WidgetLayoutId);
                    if (layout!=null)
                    {
                        WidgetSettings settings = null;
                        // Falls back to the hard-coded local styles when the
                        // AccordionWidgetUseLocalStyles resource is true. Otherwise it
                        // deserializes the widget's StyleProperties JSON, and the colours used
                        // below come from that object.
                        settings = InitWidgetSettings(widget.StyleProperties);
                        // Root container. The 50-unit bottom margin keeps the last rows clear of
                        // whatever sits below the widget.
                        var mainStackLayout = new StackLayout()
                        {
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Spacing = 0,
                            Margin = new Thickness(0, 0, 0, 50)
                        };

                        var image = _contentRepository.GetImageById(contentFolder.ImageId);

                        var imageStack = new StackLayout { Style = (Xamarin.Forms.Style)Application.Current.Resources["accordionCoverImageStyle"] };
                        // Hidden until LoadSelf has to report repeated download failures. The same
                        // label is also passed to ContentTappedCommand on each cover tap.
                        var downloadingMessage = new Label { Text="Downloading...", TextColor = (Color)Application.Current.Resources["accordionWidgetMessagingColor"],IsVisible=false, HorizontalTextAlignment = TextAlignment.Center,Margin= new Thickness(0,20) };
                        var coverImage = new CachedImage { DownsampleToViewSize = true, Source = ImageHandler.GetImageLocation(image.Location, 0), Aspect = Aspect.AspectFill };
                        var imgTapGestureRecognizer = new TapGestureRecognizer();
                        // Wraps ContentTappedCommand in a try/catch so that a failing download
                        // attempt is written to the error log and does not escape the async event
                        // handler.
                        ImageTappedHandler += async (s, e) =>
                        {
                            try
                            {
                                await ContentTappedCommand(imgTapGestureRecognizer, contentFolder, downloadingMessage);
                            }
                            catch (Exception ex)
                            {
                                await _errorLog.PostErrorMessage(_contentRepository, ex.Message, ex.StackTrace);
                            }
                            
                        };
                        // Cover taps reach ContentTappedCommand only through ImageTappedHandler.
                        // This is also why LoadSelf can call ImageTappedHandler directly to start
                        // a download.
                        imgTapGestureRecognizer.Tapped += ImageTappedHandler;
                        coverImage.GestureRecognizers.Add(imgTapGestureRecognizer);
                        var imageOverlay = new Image
                        {
                            Opacity = 0.5,
                            Source = "download_overlay.png",
                            Aspect = Aspect.Fill,
                            IsVisible = (bool)Application.Current.Resources["useOverlayOnAccordionTemplate"] && !contentFolder.IsDownloaded
                        };
                        // The overlay shares the cover's recognizer, so tapping the overlay runs
                        // the same download handler as tapping the image.
                        imageOverlay.GestureRecognizers.Add(imgTapGestureRecognizer);
                        var coverImageRelative = new RelativeLayout()
                        { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
                        // The cover fills the parent's width, and its height is that width times
                        // the accordionCoveImageAspect resource. For example, a width of 400 and
                        // an aspect of 0.75 give a height of 300.
                        coverImageRelative.Children.Add(coverImage,
                                                Constraint.Constant(0),
                                                Constraint.Constant(0),
                                             Constraint.RelativeToParent((parent) => { return parent.Width; }),
                                         Constraint.RelativeToParent((parent) => { return parent.Width * (double)Application.Current.Resources["accordionCoveImageAspect"]; }));
                        // Shared by the four overlay constraints below. Only the X constraint
                        // assigns it, so the Y, width and height constraints depend on the X
                        // constraint having run first.
                        double overlaySize = 0;

                        coverImageRelative.Children.Add(
                                        imageOverlay,
                                        Constraint.RelativeToView(coverImage, (parent, view) => {
                                            // The overlay is a square 28 percent of the cover's
                                            // width, placed in the bottom-right corner. For a
                                            // 400-wide, 300-high cover the side is 112, x is 288
                                            // and y is 188.
                                            overlaySize = view.Width * 0.28;
                                            return (view.Width - overlaySize);
                                        }),
                                        Constraint.RelativeToView(coverImage, (parent, view) => { return (view.Height - overlaySize); }),
                                        Constraint.RelativeToView(coverImage, (parent, view) => { return overlaySize; }),
                                        Constraint.RelativeToView(coverImage, (parent, view) => { return overlaySize; })
                                        );


                        imageStack.Children.Add(coverImageRelative);
                        // Adds the shared ProgressBar created in the constructor, so the progress
                        // events received by this instance drive the bar shown here.
                        imageStack.Children.Add(ProgressBar);
                        imageStack.Children.Add(downloadingMessage);
                        mainStackLayout.Children.Add(imageStack);
                        StackLayout titleStackLayout = new StackLayout { Style = (Xamarin.Forms.Style)Application.Current.Resources["AccordionTitleStackStyle"] };

                        var staticTitle = new Label
                        {
                            Style = (Xamarin.Forms.Style)Application.Current.Resources["AccordionStaticTitleStyle"]
                        }; 

                        var underline = new BoxView { HeightRequest = 2, Color = Color.FromHex(settings.StaticTitleUderlineColor), WidthRequest = 300 };

                        var title = new Label
                        {
                            Text = contentFolder.Name,
                            HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Start,
                            Style = (Xamarin.Forms.Style)Application.Current.Resources["AccordionParentTitleStyle"]
                        };

                        var subTitle = new Label
                        {
                            Text = contentFolder.Summary,
                            HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Start,
                            Style = (Xamarin.Forms.Style)Application.Current.Resources["AccordionParentSubTitleStyle"]
                        };

                        titleStackLayout.Children.Add(staticTitle);
                        titleStackLayout.Children.Add(title);
                        titleStackLayout.Children.Add(subTitle);
                       
                        // The title block appears only for downloaded folders. An undownloaded
                        // folder shows just the cover, the bar, the message and the child list.
                        if (contentFolder.IsDownloaded)
                            mainStackLayout.Children.Add(titleStackLayout);

                        // Returns node ids with their table names. The second pass below fills in
                        // each NodeName, which the "ad |" filter and the labels need before the
                        // build loop reads them.
                        var childMenuItems = _contentRepository.GetChildrenNodeIdAndTableName(ParentNodeId);

                        foreach (var item in childMenuItems)
                        {
                            item.NodeName = _contentRepository.GetNodeNameByIdAndTableName(item.NodeId, item.TableName);
                        }

                        var contentHolder = new StackLayout() { Spacing = 0, VerticalOptions = LayoutOptions.FillAndExpand };
                        // colorIndex chooses the group colour; nodeNumber is the 1-based position
                        // in childMenuItems, skipped nodes included, and the iPhone last-item test
                        // compares it with the total count.
                        var colorIndex = 0; var nodeNumber = 0;
                        // Set only when the last child node is a folder on an iPhone. It is later
                        // tested together with the last page of that same folder's group.
                        var hasLastStyleBeenApplied = false;
                        foreach (var node in childMenuItems)
                        {
                            nodeNumber++;
                            // Each node gets its own try/catch, so a node that fails to build is
                            // logged and the loop goes on with the next one, keeping the rest of
                            // the accordion.
                            try
                            {
                                // A node from the Folder table becomes a collapsible group with a
                                // header and a hidden page list. Any other node becomes a single
                                // tappable row added straight to contentHolder.
                                if (node.TableName == "Folder")
                                {
                                    //Content Accordion Group Item
                                    if (node.NodeName.ToLower().Contains("ad |"))
                                        continue;
                                    // Wraps the colour index so the groups cycle through
                                    // GroupingColors. With 5 colours, the sixth group uses index
                                    // 0. colorIndex advances for every item that is not skipped, including
                                    // pages that are not folders.
                                    if (colorIndex >= settings.GroupingColors.Count())
                                        colorIndex = 0;

                                    // Header colour comes from GroupingColors[colorIndex]. Height
                                    // is 100 on tablets and 60 elsewhere, while page rows are 100
                                    // or 50.
                                    var itemHeader = new StackLayout { Orientation = StackOrientation.Horizontal, BackgroundColor = Color.FromHex(settings.GroupingColors[colorIndex]), HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 100 : 60 };
                                    // Only on an iPhone, and only when this folder is the last
                                    // entry of childMenuItems, does the header get a 50-unit
                                    // bottom margin and set the compensation used by the expand
                                    // animation.
                                    if (Device.Idiom == TargetIdiom.Phone && Device.RuntimePlatform == "iOS" && nodeNumber == childMenuItems.Count)
                                    {
                                        itemHeader.Margin = new Thickness(0, 0, 0, 50);
                                        hasLastStyleBeenApplied = true;
                                        lastItemHeightiPhoneCompensate = 50;
                                    }
                                    var itemLabel = new Label
                                    {
                                        
                                        Text = (bool)Application.Current.Resources["CapitaliseTitles"] ? node.NodeName.ToUpper() : node.NodeName,
                                        TextColor = Color.FromHex(settings.GroupingTitleColor),
                                        FontAttributes = FontAttributes.Bold,
                                        HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Start,
                                        Style = (Xamarin.Forms.Style)Application.Current.Resources["AccordionGroupTitleStyle"],
                                        VerticalTextAlignment = TextAlignment.Center,
                                        HorizontalOptions = LayoutOptions.Start,
                                        VerticalOptions = LayoutOptions.FillAndExpand,
                                        Margin = new Thickness(Device.Idiom == TargetIdiom.Tablet ? 40 : 20, 0)
                                    };
                                    // Every group starts with the collapsed icon, which matches
                                    // itemCollection being hidden further down; the tap handler
                                    // switches between the two icons.
                                    var arrow = new Image
                                    {
                                        Source = MXConstants.AccordionCollapsedGroupIcon,
                                        WidthRequest = Device.Idiom == TargetIdiom.Tablet ? 32 : 32,
                                        HorizontalOptions = LayoutOptions.EndAndExpand
                                    };

                                    itemHeader.Children.Add(itemLabel);
                                    itemHeader.Children.Add(arrow);

                                    contentHolder.Children.Add(itemHeader);

                                    var itemCollection = new StackLayout { VerticalOptions = LayoutOptions.StartAndExpand, Spacing = 0 };
                                    var childItems = new System.Collections.Generic.List<BRINOFEN.Base.Models.Structure.Structure>();

                                    //get the pages for display
                                    if ((bool)Application.Current.Resources["SupportFlatPlan"])
                                    {
                                        childItems = _contentRepository.GetMenuChildItems(node.NodeId.ToLower())?.ToList();
                                    }
                                    else
                                    {
                                        childItems = _contentRepository.GetMenuChildItems(node.NodeId.ToLower())
                                                                   ?.OrderByDescending(x => x.NodePublishedDateTime)?.ToList();
                                    }
                                    var childNumber = 0;
                                    var isLastItemStyled = false;
                                    foreach (var item in childItems)
                                    {
                                        // childNumber counts every child, skipped "ad |" pages
                                        // included. If the last child is skipped, no row meets the
                                        // childNumber == childItems.Count test.
                                        childNumber++;
                                        //Menu Item for the child element
                                        if (item.NodeName.ToLower().Contains("ad |"))
                                            continue;
                                        var stackLayout = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 100 : 50 };

                                        var childItemTapGestureRecognizer = new TapGestureRecognizer();
                                        // C# gives each foreach iteration its own item variable,
                                        // so each row publishes the NodeId of its own page and not
                                        // the last one in the loop.
                                        childItemTapGestureRecognizer.Tapped += (s, e) =>
                                        {
                                            var publishingMessage = new ItemTappedMessage { NodeId = item.NodeId };
                                            _eventAggregator.GetEvent<MenuItemTappedEvent>().Publish(publishingMessage);
                                        };
                                        stackLayout.GestureRecognizers.Add(childItemTapGestureRecognizer);

                                        // Page rows inside a group are indented further, 80 on
                                        // tablets and 30 elsewhere, than top-level page rows,
                                        // which use 40 and 20.
                                        var childItemNameLabel = new ConstrainedLabel { MaxLines = 2, Text = item.NodeName, FontSize = Device.Idiom == TargetIdiom.Tablet ? 22 : 16, TextColor = Color.FromHex(settings.ChildItemTitleColor), HorizontalOptions = LayoutOptions.Start, VerticalTextAlignment = TextAlignment.Center, Margin = new Thickness(Device.Idiom == TargetIdiom.Tablet ? 80 : 30, 0, 10, 0) };
                                        var childItemArrow = new Image { Source = MXConstants.AccordionItemIcon, WidthRequest = Device.Idiom == TargetIdiom.Tablet ? 32 : 32, HorizontalOptions = LayoutOptions.EndAndExpand };

                                        // The last page of the last group on an iPhone gets the
                                        // 50-unit bottom margin, and its NodeId is recorded so the
                                        // collapse handler can find this group again.
                                        if ((Device.Idiom == TargetIdiom.Phone && Device.RuntimePlatform == "iOS" && childNumber == childItems.Count) && hasLastStyleBeenApplied)
                                        {
                                            lastNodeId = item.NodeId;
                                            stackLayout.Margin = new Thickness(0,0,0,50);
                                            isLastItemStyled = true;
                                        }
                                        stackLayout.Children.Add(childItemNameLabel);
                                        itemCollection.Children.Add(stackLayout);

                                        // isLastItemStyled is only set on the final row, so every
                                        // page except the margin-styled last one is followed by a
                                        // 1-unit separator.
                                        if (!isLastItemStyled)
                                        {
                                            var lineSeparator = new BoxView
                                              {
                                                HeightRequest = 1,
                                                Color = (Color)Application.Current.Resources["accordionItemsLineSeparatorColor"]
                                            };
                                            itemCollection.Children.Add(lineSeparator);
                                        }
                                    }
                                    // Toggles the group open or shut depending on whether
                                    // itemCollection is visible. The handler is attached to
                                    // itemHeader, so s is that header StackLayout.
                                    var itemTapGestureRecognizer = new TapGestureRecognizer();
                                    itemTapGestureRecognizer.Tapped += (s, e) =>
                                    {
                                        if (itemCollection.IsVisible)
                                        {
                                            arrow.Source = MXConstants.AccordionCollapsedGroupIcon;
                                            var groupHeader = (StackLayout)s;
                                            // When this group contains the margin-styled last
                                            // page, the 50-unit margin goes back onto the header
                                            // as the group closes, keeping the same bottom gap as
                                            // when the page was visible.
                                            if (childItems.Any(x => x.NodeId == lastNodeId))
                                            {
                                                groupHeader.Margin = new Thickness(0, 0, 0, 50);
                                            }
                                            Action<double> callback = v => { itemCollection.HeightRequest = v; };
                                            // The animation heights assume 100 per page on tablets
                                            // and 50 on phones. Skipped "ad |" pages are still
                                            // counted in childItems.Count, so the animated height
                                            // can exceed the visible rows. Both animations use the
                                            // same name on contentHolder, so a new tap replaces
                                            // one that is still running.
                                            new Animation(callback, childItems.Count * (Device.Idiom == TargetIdiom.Tablet ? 100 : 50), 0)
                                                .Commit(contentHolder, "SimpleAnimation", 16, 180, Easing.Linear, (v, c) => { itemCollection.IsVisible = false; }, () => false);
                                        }
                                        else
                                        {
                                            // Before opening, a 50-unit header margin is removed,
                                            // because the margin-styled last page will now supply
                                            // that gap.
                                            arrow.Source = MXConstants.AccordionExpandedGroupIcon;
                                            if (((StackLayout)s).Margin.Bottom == 50)
                                            {
                                                ((StackLayout)s).Margin = new Thickness(0);
                                            }
                                            // Height is reset to 0 before the list is shown, so
                                            // the expand animation grows it from nothing instead
                                            // of flashing the full list first.
                                            itemCollection.HeightRequest = 0;
                                            itemCollection.IsVisible = true;

                                            Action<double> callback = v => { itemCollection.HeightRequest = v; };
                                            // The target is the compensation plus one row height
                                            // per child. On an iPhone with 4 pages and the
                                            // compensation at 50, the list grows to 250.
                                            new Animation(callback, 0, lastItemHeightiPhoneCompensate + (childItems.Count * (Device.Idiom == TargetIdiom.Tablet ? 100 : 50)))
                                                .Commit(contentHolder, "SimpleAnimation", 16, 180, Easing.Linear, (v, c) => { itemCollection.IsVisible = true; }, () => false);
                                        }
                                    };
                                    itemHeader.GestureRecognizers.Add(itemTapGestureRecognizer);

                                    var outerCollectionLineSeparator = new BoxView
                                    {
                                        HeightRequest = 1,
                                        Color = (Color)Application.Current.Resources["accordionItemsLineSeparatorColor"],
                                        Style = (Xamarin.Forms.Style)Application.Current.Resources["AccordionOuterBoxLineSeparatorStyle"]
                                    };
                                    contentHolder.Children.Add(outerCollectionLineSeparator);

                                    // Every group starts collapsed. The first tap on its header
                                    // takes the expand branch of the handler above.
                                    itemCollection.IsVisible = false;
                                    contentHolder.Children.Add(itemCollection);
                                    colorIndex++;
                                }
                                else
                                {
                                    // The same "ad |" filter applies to top-level pages, checked
                                    // on the lowercased name, so a name such as Ad | Promo is
                                    // dropped.
                                    if (node.NodeName.ToLower().Contains("ad |"))
                                        continue;
                                    var stackLayout = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 100 : 50 };

                                    var childItemTapGestureRecognizer = new TapGestureRecognizer();
                                    childItemTapGestureRecognizer.Tapped += (s, e) =>
                                    {
                                        // Captures this iteration's node, so tapping the row
                                        // publishes that page's NodeId through
                                        // MenuItemTappedEvent.
                                        var publishingMessage = new ItemTappedMessage { NodeId = node.NodeId };
                                        _eventAggregator.GetEvent<MenuItemTappedEvent>().Publish(publishingMessage);
                                    };
                                    stackLayout.GestureRecognizers.Add(childItemTapGestureRecognizer);

                                    var childItemNameLabel = new ConstrainedLabel { MaxLines = 2, Text = node.NodeName, FontSize = Device.Idiom == TargetIdiom.Tablet ? 22 : 16, TextColor = Color.FromHex(settings.ChildItemTitleColor), HorizontalOptions = LayoutOptions.Start, VerticalTextAlignment = TextAlignment.Center, Margin = new Thickness(Device.Idiom == TargetIdiom.Tablet ? 40 : 20, 0, 10, 0) };
                                    var childItemArrow = new Image { Source = MXConstants.AccordionItemIcon, WidthRequest = Device.Idiom == TargetIdiom.Tablet ? 32 : 32, HorizontalOptions = LayoutOptions.EndAndExpand };

                                    stackLayout.Children.Add(childItemNameLabel);
                                    contentHolder.Children.Add(stackLayout);

                                    var lineSeparator = new BoxView
                                    {
                                        HeightRequest = 1,
                                        Color = (Color)Application.Current.Resources["accordionItemsLineSeparatorColor"],
                                        Style = (Xamarin.Forms.Style)Application.Current.Resources["AccordionOuterBoxLineSeparatorStyle"]
                                    };
                                    contentHolder.Children.Add(lineSeparator);
                                    colorIndex++;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Errors from a single node go to the error log, and the loop
                                // continues with the next node.
                                _errorLog.PostErrorMessage(_contentRepository, ex.Message, ex.StackTrace);
                            }

                        }

                        // Only the child list scrolls; the cover and title stay above it in
                        // mainStackLayout.
                        var scrollView = new ScrollView();
                        scrollView.Content = contentHolder;

                        mainStackLayout.Children.Add(scrollView);

                        // For an undownloaded folder, the DownloadAttemptsCount application
                        // property decides between starting a download and showing the failure
                        // text.
                        if (!IsDownloaded) 
                        {
                            var autoDownloadSetting = (int)Application.Current.Properties["DownloadAttemptsCount"];
                            if (autoDownloadSetting < 3)
                            {
                                // Passing null for the sender and the arguments runs the same
                                // handlers as a cover tap, so the download starts as soon as the
                                // view is built.
                                ImageTappedHandler(null, null);
                            }
                            else
                            {
                                // Once the counter reaches 3, the message is shown and the counter
                                // is reset to 0, so the next LoadSelf tries automatic downloads
                                // again.
                                downloadingMessage.IsVisible = true;
                                downloadingMessage.Text = "There was a problem downloading this issue. Please try again later.";
                                Application.Current.Properties["DownloadAttemptsCount"] = 0;
                            }
                        }
                        return mainStackLayout;
                    }
                }

                // Reached when the folder query or the layout lookup returns null, giving the
                // caller an empty but valid view.
                return new StackLayout();
            }
            catch (Exception ex)
            {
                _errorLog.PostErrorMessage(_contentRepository, ex.Message, ex.StackTrace);
            }
            return new StackLayout();
        }

        /// <summary>
        /// Reads the AccordionWidgetUseLocalStyles resource to choose between hard-coded defaults
        /// and the JSON in the widget's StyleProperties.
        /// </summary>
        private static WidgetSettings InitWidgetSettings(string styleProperties)
        {            
            if ((bool)Xamarin.Forms.Application.Current.Resources["AccordionWidgetUseLocalStyles"])
            {
                WidgetSettings settings = new WidgetSettings();
                settings.StaticTitleText = "Contents";
                settings.StaticTitleColor = "#ffffff";
                settings.StaticTitleUderlineColor = "#ffffff";
                settings.FolderTitleColor = "#ffffff";
                settings.GroupingTitleColor = "#ffffff";
                settings.ChildItemTitleColor = "#ffffff";
                // Five identical entries, so with local styles every group header has the same
                // colour whatever colorIndex wraps to.
                settings.GroupingColors = new string[] { "#1A1A1A", "#1A1A1A", "#1A1A1A", "#1A1A1A", "#1A1A1A" };

                return settings;
            }
            // The JSON must supply GroupingColors and the other colour strings, because LoadSelf
            // indexes the array and passes each value to Color.FromHex.
            return JsonConvert.DeserializeObject<WidgetSettings>(styleProperties);

        }

        /// <summary>
        /// A node that has a parent folder is matched by that folder's id instead. The id is
        /// compared with the five NodeId_N resources and gets the matching ColorForNode_N, falling
        /// back to baseAppColor.
        /// </summary>
        private Xamarin.Forms.Color SetBackgroundColor(string nodeId)
        {
            var folder = _contentRepository.GetParentFolderForNodeId(nodeId);
            if (folder != null)
            {
                nodeId = folder.Id;
            }
            if (nodeId == (string)Application.Current.Resources["NodeId_1"]) //1
            {
                return (Color)Application.Current.Resources["ColorForNode_1"];
            }
            else if(nodeId == (string)Application.Current.Resources["NodeId_2"]) //2
            {
                return (Color)Application.Current.Resources["ColorForNode_2"];
            }
            else if (nodeId == (string)Application.Current.Resources["NodeId_3"]) //3
            {
                return (Color)Application.Current.Resources["ColorForNode_3"];
            }
            else if (nodeId == (string)Application.Current.Resources["NodeId_4"]) //4
            {
                return (Color)Application.Current.Resources["ColorForNode_4"];
            }
            else if (nodeId == (string)Application.Current.Resources["NodeId_5"]) //5
            {
                return (Color)Application.Current.Resources["ColorForNode_5"];
            }

            return (Color)Application.Current.Resources["baseAppColor"];
        }
        /// <summary>
        /// Publishes one message with the id and title to both the content-menu and carousel
        /// navigation events, so listeners of either event receive the same navigation request.
        /// </summary>
        private void DoTemplateItemTapped(string id, string title)
        {
                var publishingMessage = new ContentNavigationMessage { NodeId = id, NodeTitle = title };
                _eventAggregator.GetEvent<ContentMenuNavigationEvent>().Publish(publishingMessage);
                _eventAggregator.GetEvent<CarouselContentNavigationEvent>().Publish(publishingMessage);
        }



        /// <summary>
        /// Resolves to true for every value of isFreeContent.
        /// </summary>
        async Task<bool> HandleAuthenticationRequiredEvent(bool isFreeContent)
        {
            return true;
        }



    }
}
