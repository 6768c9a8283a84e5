/*
 * Builds an accordion menu from the children of ParentNodeId: folders become collapsible groups
 * with a colored separator, and other nodes become single tappable rows. Any node or child whose
 * lowercased name contains "ad |" gets no row. Each tappable row publishes a MenuItemTappedEvent
 * with its node id through the event aggregator, and whatever subscribes to that event handles it.
 * On an iPhone the 50-point bottom margin of the final folder moves between its header and its
 * last child row as the group opens and closes. The inherited lastNodeId and
 * lastItemHeightiPhoneCompensate fields carry that margin state between the build pass and the tap
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRINOFEN.Base.CustomRenderers;
using BRINOFEN.Base.Messages;
using BRINOFEN.Base.Services;
using Prism.Events;
using Xamarin.Forms;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms.Xaml;

using Plugin.Share;
using Plugin.Share.Abstractions;
using BRINOFEN.Base.ViewModels;
using BRINOFEN.Base;
using BRINOFEN.Base.Events;
using Prism.Navigation;
using Prism.Services;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.Infrastructure;

namespace BRINOFEN.Base.Models
{
    /// <summary>
    /// Accordion widget whose folder groups get a separator color looked up from each folder's
    /// name.
    /// </summary>
    public class AccordionFolderMultipleColors : AccordionWidgetBase
    {
        public AccordionFolderMultipleColors(IEventAggregator eventAggregator,
                                             Repository contentRepository,
                                             StringsManager stringsManager,
                                             INavigationService navigationService,
                                             IPageDialogService dialogService, IErrorLog errorLog) : base(eventAggregator,
                                                     contentRepository,
                                                     stringsManager,
                                                     navigationService,
                                                     dialogService,
                                                     errorLog)
        {
        }

        /// <summary>
        /// Returns one vertical stack in repository order. Each shown folder adds a 5-point colored
        /// separator, a header row and a hidden child container. Each other shown node adds a row
        /// and a 1-point divider. The 50-point bottom padding leaves room under the final entry.
        /// </summary>
        public override StackLayout BuildContentMenu()
        {
            // The first query returns no names, so each node's name is fetched by id and table
            // name before the ad filter and the labels use it.
            contentNodes = _contentRepository.GetChildrenNodeIdAndTableName(ParentNodeId);

            foreach (var node in contentNodes)
            {
                node.NodeName = _contentRepository.GetNodeNameByIdAndTableName(node.NodeId, node.TableName);
            }

            var contentMenu = new StackLayout()
            {
                Spacing = 0,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(0, 0, 0, 50)
            };

            // Wraps back to 0 when it reaches the number of grouping colors; the separator color
            // itself is chosen from the node name further down.
            var colorsCount = 0;
            var nodeNumber = 0;
            // Set only when the final node is a folder shown on an iPhone; child rows read it to
            // decide whether the last one takes the bottom margin.
            bool lastGroupHasMargin = false;

            // nodeNumber counts every node, hidden ones included, so the last-item check below matches
            // only when the final node is itself a visible folder.
            foreach (var node in contentNodes)
            {
                nodeNumber++;

                // Only nodes whose table is exactly "Folder" become groups; an ad-named folder
                // produces nothing, and the else-if below is never reached for it.
                if (node.TableName == "Folder")
                {
                    if (!node.NodeName.ToLower().Contains("ad |"))
                    {
                        if (colorsCount >= widgetSettings.GroupingColors.Count())
                        {
                            colorsCount = 0;
                        }

                        // The separator color is looked up from the folder's name alone, not from
                        // colorsCount or the folder's position.
                        var accordionGroupingHEXColor = MXGlobalInfo.GetInstance().GetHEXColorForNodeName(node.NodeName);

                        // Header row, 100 high on a tablet and 60 on a phone; the tap recognizer
                        // attached to it below toggles the group.
                        var rootStackLayout = new StackLayout()
                        {
                            Orientation = StackOrientation.Horizontal,
                            BackgroundColor = Color.White,
                            HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 100 : 60,
                        };

                        // Holds a divider and a row for each shown child; it starts hidden and the
                        // tap animations drive its HeightRequest.
                        var itemsContainer = new StackLayout()
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.StartAndExpand,
                            Spacing = 0
                        };

                        // On an iPhone the last folder header gets a 50-point bottom margin;
                        // lastGroupHasMargin lets its last child carry that margin too.
                        if (Device.Idiom == TargetIdiom.Phone && Device.RuntimePlatform == "iOS" && nodeNumber == contentNodes.Count)
                        {
                            rootStackLayout.Margin = new Thickness(0, 0, 0, 50);
                            lastGroupHasMargin = true;
                            lastItemHeightiPhoneCompensate = 50;
                        }

                        // Uppercased only when the CapitaliseTitles resource is true; the cast
                        // needs that resource to hold a bool.
                        var innerItem = new Label()
                        {
                            Text = (bool)Application.Current.Resources["CapitaliseTitles"] == true ? node.NodeName.ToUpper() : node.NodeName,
                            TextColor = Color.Black,
                            HorizontalTextAlignment = TextAlignment.Start,
                            VerticalTextAlignment = TextAlignment.Center,
                            HorizontalOptions = LayoutOptions.Start,
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            Margin = new Thickness(Device.Idiom == TargetIdiom.Tablet ? 40 : 10, 0),
                            LineBreakMode = LineBreakMode.TailTruncation,
                            Style = (Style)(Application.Current.Resources["AccordionGroupTitleStyle"])
                        };

                        // Starts with the collapsed icon; the tap handler switches it to the
                        // expanded icon and back.
                        var arrow = new Image()
                        {
                            Source = MXConstants.AccordionCollapsedGroupIcon,
                            HorizontalOptions = LayoutOptions.EndAndExpand,
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            Margin = new Thickness(0, 0, 20, 0),
                        };

                        rootStackLayout.Children.Add(innerItem);
                        rootStackLayout.Children.Add(arrow);

                        List<Structure.Structure> childItems = new List<Structure.Structure>();

                        // With SupportFlatPlan the children keep the repository's order; otherwise
                        // they are sorted newest first by NodePublishedDateTime.
                        if ((bool)Application.Current.Resources["SupportFlatPlan"] == true)
                        {
                            childItems = _contentRepository.GetMenuChildItems(node.NodeId.ToLower())?
                                .ToList();
                        }
                        else
                        {
                            childItems = _contentRepository.GetMenuChildItems(node.NodeId.ToLower())?
                                 .OrderByDescending(x => x.NodePublishedDateTime)
                                .ToList();
                        }

                        // Counts every child, ad-named ones included, so the last-row check
                        // matches only when the final child is itself shown.
                        var childItemsCount = 0;
                        foreach (var child in childItems)
                        {
                            childItemsCount++;
                            if (!child.NodeName.ToLower().Contains("ad |"))
                            {
                                var childStackLayout = new StackLayout()
                                {
                                    Orientation = StackOrientation.Horizontal,
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    VerticalOptions = LayoutOptions.FillAndExpand,
                                    HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 100 : 60,
                                };

                                TapGestureRecognizer tgrChild = new TapGestureRecognizer();
                                // The lambda captures this iteration's child, so each row
                                // publishes its own NodeId.
                                tgrChild.Tapped += (s, e) =>
                                {
                                    ItemTappedMessage message = new ItemTappedMessage()
                                    {
                                        NodeId = child.NodeId
                                    };
                                    _eventAggregator.GetEvent<MenuItemTappedEvent>().Publish(message);
                                };
                                childStackLayout.GestureRecognizers.Add(tgrChild);

                                var innerChildItem = new ConstrainedLabel()
                                {
                                    MaxLines = 2,
                                    Text = child.NodeName,
                                    FontSize = Device.Idiom == TargetIdiom.Tablet ? 22 : 16,
                                    TextColor = Color.Black,
                                    HorizontalOptions = LayoutOptions.Start,
                                    VerticalTextAlignment = TextAlignment.Center,
                                    Margin = new Thickness(Device.Idiom == TargetIdiom.Tablet ? 80 : 30, 0, 10, 0),
                                };

                                // Only the last child of the iPhone's final folder takes the
                                // 50-point margin. Its id goes into lastNodeId so the collapse
                                // handler can give the margin back to the header.
                                if (Device.Idiom == TargetIdiom.Phone && Device.RuntimePlatform == "iOS" && childItemsCount == childItems.Count && lastGroupHasMargin)
                                {
                                    lastNodeId = child.NodeId;
                                    childStackLayout.Margin = new Thickness(0, 0, 0, 50);
                                }

                                childStackLayout.Children.Add(innerChildItem);

                                // The divider sits above each row, so a child takes its row height
                                // plus 1, which the animation heights assume.
                                BoxView boxView = new BoxView
                                {
                                    HeightRequest = 1,
                                    Color = Color.LightGray
                                };
                                itemsContainer.Children.Add(boxView);
                                itemsContainer.Children.Add(childStackLayout);

                            }
                        }

                        TapGestureRecognizer tgr = new TapGestureRecognizer();

                        // The sender s is the header row, because the recognizer is attached to
                        // rootStackLayout.
                        tgr.Tapped += (s, e) =>
                        {
                            // Collapse: animates the container height from the full size down to 0
                            // over 180 ms in 16 ms steps, then hides it. Example: 4 children on a
                            // phone start from 4 × (60 + 1) = 244, each row with its divider.
                            if (itemsContainer.IsVisible)
                            {
                                arrow.Source = MXConstants.AccordionCollapsedGroupIcon;
                                var stack = (StackLayout)s;
                                // When this group holds the margin-carrying last child, the header
                                // takes the 50-point margin back while the rows are hidden.
                                if ( childItems.Any(x => x.NodeId ==lastNodeId))
                                stack.Margin = new Thickness(0, 0, 0, 50);

                                // The repeat callback returns false, so the animation runs once.
                                // IsVisible is cleared only in the finished callback, after the
                                // height has reached 0.
                                new Animation(x =>
                                {
                                    itemsContainer.HeightRequest = x;
                                }, (double)childItems.Count * ((Device.Idiom == TargetIdiom.Tablet ? 100 : 60) + 1), 0)
                                .Commit(contentMenu, "SimpleAnimation", 16, 180, Easing.Linear,
                                (v, c) => { itemsContainer.IsVisible = false; }, () => false);
                            }
                            else
                            {
                                arrow.Source = MXConstants.AccordionExpandedGroupIcon;
                                // Expanding removes the header's 50-point margin; the last child
                                // row kept its own margin from build time and now carries it.
                                if (((StackLayout)s).Margin.Bottom == 50)
                                {
                                    ((StackLayout)s).Margin = new Thickness(0);
                                }

                                // The compensation is reset before it is used, so the expanded
                                // height is always children × 61 on a phone or × 101 on a tablet.
                                lastItemHeightiPhoneCompensate = 0; 
                                // The height is zeroed before the container becomes visible, so it
                                // grows from 0 instead of first showing at full size.
                                itemsContainer.HeightRequest = 0;
                                itemsContainer.IsVisible = true;

                                // Example: 3 children on a tablet grow from 0 to 0 + 3 × (100 + 1)
                                // = 303.
                                new Animation(x =>
                                {
                                    itemsContainer.HeightRequest = x;
                                }, 0, lastItemHeightiPhoneCompensate + childItems.Count * ((Device.Idiom == TargetIdiom.Tablet ? 100 : 60) + 1))
                                .Commit(contentMenu, "SimpleAnimation", 16, 180, Easing.Linear,
                                (v, c) => { itemsContainer.IsVisible = true; }, () => false);
                            }
                        };

                        rootStackLayout.GestureRecognizers.Add(tgr);

                        // The 5-point separator is colored per folder and added above its header.
                        var lineSeparator = new BoxView()
                        {
                            HeightRequest = 5,
                            Color = accordionGroupingHEXColor,
                            Style = (Style)(Application.Current.Resources["AccordionOuterBoxLineSeparatorStyle"])
                        };

                        contentMenu.Children.Add(lineSeparator);
                        contentMenu.Children.Add(rootStackLayout);

                        // Every group starts collapsed, so the first tap on a header runs the
                        // expand branch.
                        itemsContainer.IsVisible = false;

                        contentMenu.Children.Add(itemsContainer);

                        colorsCount++;
                    }
                }

                else if (!node.NodeName.ToLower().Contains("ad |"))
                {
                    // Non-folder rows are 50 high on a phone rather than 60. Their divider is
                    // added after the row, not before it.
                    var itemContainer = new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 100 : 50,
                    };

                    TapGestureRecognizer tgr = new TapGestureRecognizer();
                    // Captures this iteration's node, so each row publishes its own NodeId.
                    tgr.Tapped += (s, e) =>
                    {
                        ItemTappedMessage message = new ItemTappedMessage()
                        {
                            NodeId = node.NodeId
                        };
                        _eventAggregator.GetEvent<MenuItemTappedEvent>().Publish(message);
                    };
                    itemContainer.GestureRecognizers.Add(tgr);

                    // The title color is parsed from the hex string in
                    // widgetSettings.ChildItemTitleColor, unlike the black child labels inside
                    // groups.
                    var innerItem = new ConstrainedLabel()
                    {
                        MaxLines = 2,
                        Text = node.NodeName,
                        FontSize = Device.Idiom == TargetIdiom.Tablet ? 22 : 16,
                        TextColor = Color.FromHex(widgetSettings.ChildItemTitleColor),
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalTextAlignment = TextAlignment.Center,
                        Margin = new Thickness(Device.Idiom == TargetIdiom.Tablet ? 40 : 20, 0, 10, 0),
                    };

                    var arrow = new Image()
                    {
                        Source = MXConstants.AccordionItemIcon,
                        HorizontalOptions = LayoutOptions.EndAndExpand,
                        WidthRequest = Device.Idiom == TargetIdiom.Tablet ? 32 : 32,
                    };

                    itemContainer.Children.Add(innerItem);
                    itemContainer.Children.Add(arrow);

                    contentMenu.Children.Add(itemContainer);

                    BoxView boxView = new BoxView
                    {
                        HeightRequest = 1,
                        Color = Color.LightGray
                    };
                    contentMenu.Children.Add(boxView);

                    colorsCount++;
                }
            }
            return contentMenu;
        }
    }
}
