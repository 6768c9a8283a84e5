/*
 * Lays out the articles matched by the widget's data query, scoped to ParentNodeId, as a grid of
 * framed tiles inside a ScrollView. Column count and row height come from app resources. Each
 * tile's coloured side bar picks its style by whether the article name mentions green, amber or
 * red. Tapping a tile's label or row passes the article Id to ChildItemSelected, which runs
 * NodeClicked. DoTemplateItemTapped publishes one id/title message to both the content menu and
 * the carousel navigation events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BRINOFEN.Base.Services.Interfaces;
using Prism.Events;
using BRINOFEN.Base.Messages;
using BRINOFEN.Base.Services;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Prism.Navigation;
using Newtonsoft.Json;
using Prism.Services;
using Prism.Commands;

namespace BRINOFEN.Base.Models
{
    partial class GridViewWidget : WidgetBase, IAuthorizableContent
    {
        private IEventAggregator _eventAggregator;
        private Repository _contentRepository;
        private StringsManager _stringsManager;
        private INavigationService _navigationService;
        private readonly IPageDialogService _dialogService;
        private readonly IErrorLog _errorLog;

        public DelegateCommand<string> ChildItemSelected { get; set; }

        public GridViewWidget(IEventAggregator eventAggregator
                          , Repository contentRepository
                          , StringsManager stringsManager
                          , INavigationService navigationService
                          , IPageDialogService dialogService
                          , IErrorLog errorLog)
        {
            _eventAggregator = eventAggregator;
            _contentRepository = contentRepository;
            _stringsManager = stringsManager;
            _navigationService = navigationService;
            _dialogService = dialogService;
            _errorLog = errorLog;
            // Created once here, so every tile built by LoadSelf shares this command instance.
            ChildItemSelected = new DelegateCommand<string>(NodeClicked);
        }

        public override View LoadSelf()
        {
            var GV_FullGrid = new Grid()
            {
                Style = (Style)Application.Current.Resources["W_GV_GridStyle"]
            };

            var _gridMembers = new List<CollectionViewNode>();
            var widget = _contentRepository.GetWidgetById(Id);           
            // When no widget record matches Id, the empty styled grid is returned directly, not
            // wrapped in a ScrollView.
            if (widget == null) return GV_FullGrid;

            // The query text carries a [NODE_ID] placeholder, which is replaced by ParentNodeId in
            // single quotes; for a parent id abc the query receives 'abc'.
            var articles = _contentRepository.GetArticleHtmlsByQuery(widget.DataQuery.Replace("[NODE_ID]", "'" + (ParentNodeId) + "'"));

            // Phones read W_GV_ControlsColumnCount; tablets and every other idiom read the tablet
            // count.
            var columnsNumber = Device.Idiom == TargetIdiom.Phone ? (int)Application.Current.Resources["W_GV_ControlsColumnCount"] : (int)Application.Current.Resources["W_GV_ControlsColumnCountTablet"];

            for (var x = 0; x < columnsNumber; x++)
            {
                GV_FullGrid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star),
                });
            }
            // Ceiling division: 10 articles in 3 columns gives 3 full rows plus one for the
            // remainder, so 4 rows.
            var rowCount = articles.Count / columnsNumber;
            if (articles.Count % columnsNumber > 0)
            {
                rowCount++;
            }

            for (var x = 0; x < rowCount; x++)
            {
                // Rows have a fixed absolute height from W_GV_RowHeight, so the grid grows with
                // the article count and the ScrollView handles the overflow.
                GV_FullGrid.RowDefinitions.Add(new RowDefinition
                {
                    Height = new GridLength((int)Application.Current.Resources["W_GV_RowHeight"], GridUnitType.Absolute),
                });
            }
            var articleIndex = 0;

            //Row
            for (int i = 0; i < rowCount; i++)
            {
                //Column
                for (int j = 0; j < columnsNumber; j++)
                {
                    // Stops the last, partial row once every article has been placed.
                    if (articleIndex >= articles.Count) { break; }
                    var Frame_Holder = new Frame
                    {
                        Style = (Style)Application.Current.Resources["formEditorFrame"]
                    };

                    var Stacklayout_Main = new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                    };
                    var GV_Item_Border_Box = new BoxView
                    {
                        WidthRequest = 10,
                        Style = (Style)Application.Current.Resources[String.Format("W_GV_ParentStack_{0}", GetStyleForName(articles[articleIndex].Name))],
                    };
                    var GV_ParentStack = new StackLayout()
                    {
                        Orientation = StackOrientation.Vertical,
                        Style = (Style)Application.Current.Resources["W_GV_TitlesParent"],

                    };
                    var GV_Item_Label = new Label()
                    {
                        Text = articles[articleIndex].Name,
                        Style = (Style)Application.Current.Resources["W_GV_Label"],
                    };

                    // The same recognizer serves both the label and the horizontal row, so a tap
                    // on either sends the article Id.
                    var tapEvent = new TapGestureRecognizer();
                    tapEvent.Command = ChildItemSelected;
                    tapEvent.CommandParameter = articles[articleIndex].Id;

                    GV_Item_Label.GestureRecognizers.Add(tapEvent);
                    Stacklayout_Main.GestureRecognizers.Add(tapEvent);



                    GV_ParentStack.Children.Add(GV_Item_Label);
                    Stacklayout_Main.Children.Add(GV_Item_Border_Box);
                    Stacklayout_Main.Children.Add(GV_ParentStack);
                    Frame_Holder.Content = Stacklayout_Main;


                    // Grid.Children.Add takes the column before the row, so j is the column and i
                    // is the row.
                    GV_FullGrid.Children.Add(Frame_Holder, j, i);


                    articleIndex++;
                }
            }



            return new ScrollView
            {
                Content = GV_FullGrid,
            };
        }

        /// <summary>
        /// Checks the lowercased name in a fixed order: green, then amber, then red. The first hit
        /// wins, so a name containing both green and red maps to 1.
        /// </summary>
        private int GetStyleForName(string name)
        {
            if (name.ToLower().Contains("green"))
            {
                return 1;
            }
            else if (name.ToLower().Contains("amber"))
            {
                return 2;
            }
            else if (name.ToLower().Contains("red"))
            {
                return 3;
            }
            else
            {
                return 0;
            }

        }

        /// <summary>
        /// Builds one ContentNavigationMessage and publishes it to both navigation events, so
        /// subscribers of either event receive the same id and title.
        /// </summary>
        private void DoTemplateItemTapped(string id, string title)
        {
            var message = new Messages.ContentNavigationMessage { NodeId = id, NodeTitle = title };
            _eventAggregator.GetEvent<Events.ContentMenuNavigationEvent>().Publish(message);
            _eventAggregator.GetEvent<Events.CarouselContentNavigationEvent>().Publish(message);
        }

        public override void Cleanup()
        {
        }

    }

}
