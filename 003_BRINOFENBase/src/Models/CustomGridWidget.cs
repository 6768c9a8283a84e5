/*
 * Builds a scrollable section with a logo, a divider line and an uppercased title taken from the
 * newest folder under the app's root parent. Below that is a grid of tiles, one per folder
 * returned by the widget's data query. Per-widget settings are deserialized from the widget
 * record's StyleProperties JSON into WidgetSettings before any tile is made, because each tile
 * looks up its image in that mapping. Every part of a tile shares one tap recognizer that passes
 * the folder Id to ChildItemSelected, which runs NodeClicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BRINOFEN.Base.Services.Interfaces;
using Prism.Events;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Prism.Navigation;
using Newtonsoft.Json;
using Prism.Services;
using Prism.Commands;
using BRINOFEN.Base.Messages;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Models.Interfaces;

namespace BRINOFEN.Base.Models
{
    /// <summary>
    /// Shape of the StyleProperties JSON: a list pairing folder Ids with image sources for the grid
    /// tiles.
    /// </summary>
    public class CustomGridWidgetSettings
    {
		public List<Idtoimagemapping> IdToImageMapping {get;set;}
    }
    public class Idtoimagemapping
    {
        /// <summary>
        /// Compared by exact string equality with a folder Id; when several entries share an Id,
        /// the first one wins.
        /// </summary>
        public string Id { get; set; }
        public string Image { get; set; }
    }

    public partial class CustomGridWidget: WidgetBase, IAuthorizableContent
    {
		private readonly IEventAggregator _eventAggregator;
		private readonly Repository _contentRepository;
        private readonly StringsManager _stringsManager;
        private readonly INavigationService _navigationService;
		private readonly IPageDialogService _dialogService;
		private readonly IErrorLog _errorLog;
		private readonly IDeviceInfo _deviceInfo;

		public CustomGridWidget(IEventAggregator eventAggregator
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

			// Resolved from the Xamarin DependencyService rather than passed in; its ScreenWidth
			// sizes the grid height in LoadSelf.
			_deviceInfo = DependencyService.Get<IDeviceInfo>();
			ChildItemSelected = new DelegateCommand<string>(NodeClicked);
		}
        public CustomGridWidgetSettings WidgetSettings{get;set;}
        public DelegateCommand<string> ChildItemSelected { get;  set; }
		
        /// <summary>
        /// Reads the widget record, its folders and the header folder from the repository, then
        /// assembles the view tree from the top down; each call rebuilds the whole view.
        /// </summary>
        public override View LoadSelf()
        {


            var widget = _contentRepository.GetWidgetById(Id);
			var currentNodes = _contentRepository.GetFoldersByQuery(widget.DataQuery);
			var headerNode = _contentRepository.GetLatestFolderByParent((string)Application.Current.Resources["RootParentId"]);
			// Must run before the tile loop, which reads WidgetSettings.IdToImageMapping for every
			// tile.
			WidgetSettings = InstantiateSettings(widget.StyleProperties);

			ScrollView scroll = new ScrollView()
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = (Color)Application.Current.Resources["baseAppColorDark"]
			};

			StackLayout stackParent = new StackLayout()
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.StartAndExpand,
                BackgroundColor = (Color)Application.Current.Resources["baseAppColorDark"],
			};
			
			var Image = new Xamarin.Forms.Image()
			{
				Source = "cintralogo.png",
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				Margin = new Thickness(20)
			};
			
			var Line = new BoxView()
			{
				HeightRequest = 1f,
				BackgroundColor = Color.FromHex("#009EE3")
			};
			
			var Title = new Label()
			{
				Style = (Style)Application.Current.Resources["customGridWidgetTitleStyle"],
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalTextAlignment = TextAlignment.Center,
				VerticalTextAlignment = TextAlignment.Center,
				Text = headerNode.Name.ToUpper()
			};
			
			// Phones get two columns and tablets three; every other idiom falls back to two.
			var columnCount = 2;
			if(Device.Idiom == TargetIdiom.Tablet){
				columnCount = 3;
			}
			// Ceiling division: 7 folders in 2 columns gives 7/2 = 3, plus 1 for the remainder, so
			// 4 rows.
			var rows = ((currentNodes.Count)/columnCount);
            if((currentNodes.Count) % columnCount > 0){
				rows++;
			}
			// One column width per row keeps the cells roughly square: a 360-wide screen with 2
			// columns and 4 rows requests 180 * 4 = 720, before the 1-unit padding and spacing.
			var gridContent = new Grid()
			{
				Padding = 1d,
				ColumnSpacing = 1d,
				RowSpacing = 1d,
                HeightRequest = (_deviceInfo.ScreenWidth/ columnCount) * rows,
                BackgroundColor = Color.FromHex("#009EE3"),
			};

            //Setup a grid Structure
			for (int i = 0; i < (columnCount); i++)
			{
				gridContent.ColumnDefinitions.Add(new ColumnDefinition()
				{
					Width = new GridLength(1, GridUnitType.Star)
				});
			}

			for (int j = 0; j < rows; j++)
			{
				gridContent.RowDefinitions.Add(new RowDefinition()
				{
					Height = new GridLength(1, GridUnitType.Star)
				});
			}


			//Add Child Items
			int itemIterator = 0;
			// Fills row by row, left to right, with itemIterator indexing currentNodes.
			for (int j = 0; j < rows; j++)
			{
                for (int i = 0; i < columnCount; i++)
				{
					// Only the last row can be partial; break leaves the column loop, and any
					// later row would break at once as well.
					if (!(currentNodes.Count() > itemIterator)) { break; }//If we don't have grid item. Ignore. 


					Folder currentNode = currentNodes[itemIterator];

                    var ChildImage = new Xamarin.Forms.Image()
					{
						HorizontalOptions = LayoutOptions.CenterAndExpand,
						VerticalOptions = LayoutOptions.CenterAndExpand,
                        Source = WidgetSettings.IdToImageMapping?.FirstOrDefault(x=> x.Id == currentNode.Id)?.Image,
						Aspect = Aspect.AspectFit

					};

					var Label = new Label()
					{
						Style = (Style)Application.Current.Resources["customGridWidgetTitleStyle"],
						VerticalOptions = LayoutOptions.CenterAndExpand,
						HorizontalTextAlignment = TextAlignment.Center,
						VerticalTextAlignment = TextAlignment.Center,
                        Text = currentNode.Name.ToUpper()
					};
					
					var tileContent = new StackLayout()
					{
						HorizontalOptions = LayoutOptions.CenterAndExpand,
						VerticalOptions = LayoutOptions.CenterAndExpand
					};
					
					var StackContainer = new StackLayout()
					{
						HorizontalOptions = LayoutOptions.FillAndExpand,
						VerticalOptions = LayoutOptions.FillAndExpand,
						BackgroundColor = (Color)Application.Current.Resources["baseAppColorDark"],
					};
					
					// One recognizer is attached to the label, the image and the container, so a
					// tap on any of them sends the same folder Id.
					var tapEvent = new TapGestureRecognizer();
					tapEvent.Command = ChildItemSelected;
					tapEvent.CommandParameter = currentNode.Id;

					Label.GestureRecognizers.Add(tapEvent);
					ChildImage.GestureRecognizers.Add(tapEvent);
					StackContainer.GestureRecognizers.Add(tapEvent);
					
					tileContent.Children.Add(ChildImage);
					tileContent.Children.Add(Label);
					StackContainer.Children.Add(tileContent);
                    gridContent.Children.Add(StackContainer, i, j);
					
					itemIterator++;
					
					// On tablets, right after the eighth tile, a plain background-coloured cell is
					// added one column to its right in the same row. With three columns the eighth
					// tile sits at row 2, column 1, so the filler goes into column 2 of that row.
					if(Device.Idiom == TargetIdiom.Tablet && itemIterator == 8)
					{
						var StackSpacer = new StackLayout()
						{
							HorizontalOptions = LayoutOptions.FillAndExpand,
							VerticalOptions = LayoutOptions.FillAndExpand,
							BackgroundColor = (Color)Application.Current.Resources["baseAppColorDark"],
						};
						
                        gridContent.Children.Add(StackSpacer, i + 1, j);
					}
                }
				
            }
			
			stackParent.Children.Add(Image);
			stackParent.Children.Add(Line);
			stackParent.Children.Add(Title);
			
			stackParent.Children.Add(gridContent);

			scroll.Content = stackParent;

			return scroll;
        }

		/// <summary>
		/// Json.NET maps the StyleProperties string onto the settings type; properties missing from
		/// the JSON stay null.
		/// </summary>
		private CustomGridWidgetSettings InstantiateSettings(string styleProperties){
			return JsonConvert.DeserializeObject<CustomGridWidgetSettings>(styleProperties);
		}

        public override void Cleanup()
		{

		}
    }
}
