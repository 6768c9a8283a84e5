/*
 * Builds a full-width hero card for one folder and handles taps on it. LoadSelf finds the widget
 * by Id and resolves its folder through the widget's data query, using the parent node id. It then
 * chooses a cover image by the folder's publishing type and lays out the cover, a download
 * overlay, a progress bar and title labels, using app resource styles that differ for tablets and
 * phones. Tapping the card downloads the folder first when it is not yet on the device, after a
 * network check and authorization, and then publishes a navigation event. Download progress
 * reaches the bar through a CurrentDownloadProgressEvent subscription made in the constructor, and
 * the tap handler publishes 0 on that event after navigating.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FFImageLoading.Forms;
using FFImageLoading.Transformations;
using BRINOFEN.Base.CustomRenderers;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Infrastructure;
using BRINOFEN.Base.Messages;
using BRINOFEN.Base.Models.Enums;
using BRINOFEN.Base.Models.Structure;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Services.Interfaces;
using Newtonsoft.Json;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

namespace BRINOFEN.Base.Models
{
	public class HeroFullWidth : WidgetBase, System.ComponentModel.INotifyPropertyChanged, IAuthorizableContent
	{
		private readonly IEventAggregator _eventAggregator;
		private readonly Repository _contentRepository;
		private readonly StringsManager _stringsManager;
		private readonly INavigationService _navigationService;
		private readonly IPageDialogService _dialogService;
		private readonly IErrorLog _errorLog;

		private double _downloadProgress;
		/// <summary>
		/// One bar per instance, hidden until a tap starts a download. Every view that LoadSelf
		/// builds holds this same bar, and UpdateDownloadProgress animates it.
		/// </summary>
		private ProgressBar progressBar = new ProgressBar { IsVisible = false };
		/// <summary>
		/// Holds the tap delegate so the handler can detach itself while its awaits run and
		/// re-attach afterwards. While it is detached, further taps do not start a second download.
		/// </summary>
		private EventHandler ImageTappedHandler;

		public HeroFullWidth(IEventAggregator eventAggregator, Repository contentRepository, StringsManager stringsManager, INavigationService navigationService,
			IPageDialogService dialogService, IErrorLog errorLog)
		{
			_eventAggregator = eventAggregator;
			_contentRepository = contentRepository;
			_stringsManager = stringsManager;
			_navigationService = navigationService;
			_dialogService = dialogService;
			_errorLog = errorLog;

			// The subscription reacts to every publish of CurrentDownloadProgressEvent, not only
			// to downloads this widget started, so any download in progress moves this bar.
			SubscribeEvents();
		}

		private void SubscribeEvents()
		{
			_eventAggregator.GetEvent<CurrentDownloadProgressEvent>().Subscribe(UpdateDownloadProgress);
		}

		public bool ShowProgressBar { get; set; }

		/// <summary>
		/// Setting this raises PropertyChanged but does not move progressBar, which follows the
		/// event subscription directly.
		/// </summary>
		public double DownloadProgress
		{
			get
			{
				return _downloadProgress;
			}
			set
			{
				_downloadProgress = value;
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(DownloadProgress)));
			}
		}

		/// <summary>
		/// Hides the base event. DownloadProgress raises only this one, so listeners bound through
		/// the base type get no notification.
		/// </summary>
		public new event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		public override View LoadSelf()
		{
			var stackLayout = new StackLayout();

			// Each early exit returns an empty StackLayout rather than null, so callers always
			// receive a view.
			if (_contentRepository == null || string.IsNullOrEmpty(Id))
			{
				return stackLayout;
			}

			var widget = _contentRepository.GetWidgetById(Id);

			if (widget == null)
			{
				return stackLayout;
			}

			// The height constraint lambdas read this when layout runs, by which time the tablet
			// or phone branch has set it from resources.
			double multiplier = 0.0;

			var frame = new Frame
			{
				Padding = new Thickness(0.0),
				Margin = new Thickness(0, 0, 0, 30.0)
			};

			var coverStackLayout = new StackLayout();
			coverStackLayout.VerticalOptions = LayoutOptions.StartAndExpand;

			// **CachedImage in FFImageloading is the replacement for Xamarin.Forms.Image
			var img = new CachedImage
			{
				DownsampleToViewSize = true,
				RetryCount = 3,
				RetryDelay = 200,
				LoadingPlaceholder = "cover_placeholder.png"
			};

			// **check if we need to apply cropping style transformation on the image element
			if ((bool)Application.Current.Resources["heroWidgetShouldCropImage"])
			{
				// The crop keeps a 3:1 shape on tablets and a 2:1 shape on phones, since the
				// height ratio is fixed at 1.
				var transformations = new List<FFImageLoading.Work.ITransformation>
				{
					new CropTransformation
					{
						XOffset = 0.0,  // **by default this should always start from 0,0 to draw the cropping
						YOffset = 0.0,
						CropWidthRatio = Device.Idiom == TargetIdiom.Tablet ? 3 : 2,
						CropHeightRatio = 1.0, // **the heigh ratio is always 1.0
						ZoomFactor = 1.0 // **no zoom
					}
				};

				img.Transformations = transformations;
			}

			var containerLayout = new RelativeLayout();

			var textStackLayout = new StackLayout();
			var staticTitleLabel = new Label();
			var underline = new BoxView();
			var folderTitleLabel = new ConstrainedLabel();
			var folderSummaryLabel = new ConstrainedLabel();

			frame.Style = (Style)Application.Current.Resources["heroOuterFrame"];

			// The static title text and every color used below come from the widget's
			// StyleProperties JSON.
			var dataProperties = JsonConvert.DeserializeObject<HeroFullWidthSettings>(widget.StyleProperties);

			// The [NODE_ID] placeholder becomes the parent node id in single quotes. For example,
			// "ParentId = [NODE_ID]" with parent abc becomes "ParentId = 'abc'".
			var folder = _contentRepository.GetFolderByQuery(widget.DataQuery.Replace("[NODE_ID]", $"'{ParentNodeId}'"));

			if (folder == null)
			{
				return stackLayout;
			}

			var topTitleLabel = new ConstrainedLabel
			{
				Text = (bool)Application.Current.Resources["CapitalizeHeroItemParentTitle"] ? folder.Name.ToUpper() : folder.Name,
				TextColor = MXGlobalInfo.GetInstance().GetColorForNodeId(folder.Id, false)
			};

			Models.Structure.Image coverImage = new Models.Structure.Image();

			ContentPublishingType folderType;

			try
			{
				// Enum.Parse throws on a null or unknown name; the catch then picks a type from
				// the RootParentId resource instead.
				folderType = (ContentPublishingType)Enum.Parse(typeof(ContentPublishingType), folder.ContentPublishingType);
			}
			catch (Exception)
			{
				folderType = GetFallbackFolderType();
			}

			// Issue-based folders use their own ImageId. Every other type asks the repository for
			// the continuous-publishing cover id.
			if (folderType == ContentPublishingType.IssueBased || folderType == ContentPublishingType.IssueBasedTOC)
			{
				coverImage = _contentRepository.GetImageById(folder?.ImageId);
			}
			else
			{
				var coverImageId = _contentRepository.GetCoverImageIdForContinuousPublishing(folder.Id);
				coverImage = _contentRepository.GetImageById(coverImageId);
			}

			var tapGestureRecognizer = new TapGestureRecognizer();
			// The handler removes itself first, so taps during the awaits do nothing. The
			// no-network, denied-authorization and completed paths each re-attach it before
			// returning.
			ImageTappedHandler += async (sender, e) =>
			{
				tapGestureRecognizer.Tapped -= ImageTappedHandler;

				if (!folder.IsDownloaded)
				{
					if (!NetworkService.CheckNetworkStatus())
					{
						await _dialogService.DisplayAlertAsync("No Connection", "Please connect to the internet in order to download this issue", "OK");
						tapGestureRecognizer.Tapped += ImageTappedHandler;
						return;
					}

					// A false result from authorization leaves the folder undownloaded and cancels
					// navigation.
					var authToEnter = await HandleUserAuthorizationAsync(folder.Id);
					if (!authToEnter)
					{
						tapGestureRecognizer.Tapped += ImageTappedHandler;
						return;
					}

					// The bar shows only while GetContent runs; progress arrives through
					// UpdateDownloadProgress.
					progressBar.IsVisible = true;

					var analytics = DependencyService.Get<IAnalytics>();
					var contentManager = new ContentManager(_contentRepository, _eventAggregator, analytics, _dialogService, _errorLog);
					await contentManager.GetContent(folder.Id);

					progressBar.IsVisible = false;
				}

				// Downloaded folders skip straight here. Publishing 0 afterwards resets the bar of
				// every subscriber.
				DoTemplateItemTapped(folder.Id, folder.Name);
				_eventAggregator.GetEvent<CurrentDownloadProgressEvent>().Publish(0);
				tapGestureRecognizer.Tapped += ImageTappedHandler;
			};
			tapGestureRecognizer.Tapped += ImageTappedHandler;

			// If no cover image was found, a null location is passed on to ImageHandler.
			img.Source = ImageHandler.GetImageLocation(coverImage?.Location);
			// The image, the text group and the overlay share one recognizer, so a tap on any of
			// them runs the same handler.
			img.GestureRecognizers.Add(tapGestureRecognizer);
			textStackLayout.GestureRecognizers.Add(tapGestureRecognizer);

			// Visibility is fixed when the view is built, so the overlay stays until LoadSelf runs
			// again.
			var downloadOverlay = new Xamarin.Forms.Image()
			{
				Source = "download_overlay.png",
				Aspect = Aspect.Fill,
				IsVisible = !folder.IsDownloaded
			};

			downloadOverlay.GestureRecognizers.Add(tapGestureRecognizer);

			staticTitleLabel.Text = dataProperties.StaticTitleText;
			staticTitleLabel.TextColor = Color.FromHex(dataProperties.StaticTitleColor);

			underline.BackgroundColor = Color.FromHex(dataProperties.StaticTitleUderlineColor);

			folderTitleLabel.Text = (bool)Application.Current.Resources["CapitalizeHeroItemTitle"] ? folder.Name.ToUpper() : folder.Name;
			folderTitleLabel.TextColor = Color.FromHex(dataProperties.FolderTitleColor);

			folderSummaryLabel.Text = folder.Summary;

			// For apps whose AppName resource contains this marker, the summary comes from the
			// latest article. Any failure, such as a null article, blanks it.
			if (((string)Application.Current.Resources["AppName"]).Contains("VALMEMEX"))
			{
				try
				{
					var issueItem = GetFirstArticle(folder.Id);
					folderSummaryLabel.Text = issueItem.Summary;
				}
				catch (Exception)
				{
					folderSummaryLabel.Text = "";
				}
			}

			// This runs after the AppName block and overrides it. The title and summary come from
			// the latest article, and a null article throws into the catch, which blanks both.
			if ((bool)Application.Current.Resources["HetoTemplateShouldGetDataFromFirstItem"])
			{
				try
				{
					var issueItem = GetFirstArticle(folder.Id);
					folderTitleLabel.Text = (bool)Application.Current.Resources["CapitalizeHeroItemTitle"] ? issueItem.Name.ToUpper() : issueItem.Name;
					folderSummaryLabel.Text = issueItem.Summary;
				}
				catch (Exception)
				{
					folderTitleLabel.Text = "";
					folderSummaryLabel.Text = "";
				}
			}

			folderSummaryLabel.TextColor = Color.FromHex(dataProperties.SubtitleColor);

			// The tablet branch returns early; the code after it builds the phone layout.
			if (Device.Idiom == TargetIdiom.Tablet)
			{
				stackLayout.Style = (Style)Application.Current.Resources["templateHeroTabletStyle"];
				coverStackLayout.Style = (Style)Application.Current.Resources["templateCoverContainerTabletStyle"];
				img.Style = (Style)Application.Current.Resources["heroImageTabletStyle"];

				multiplier = (double)Application.Current.Resources["TemplateHeightMultiplierTablet"];

				// The cover fills the container's width, and its height is width × multiplier. For
				// example, a width of 800 with a multiplier of 0.5 gives a height of 400.
				containerLayout.Children.Add(img, Constraint.Constant(0), Constraint.Constant(0), Constraint.RelativeToParent(parent => parent.Width), Constraint.RelativeToParent(parent => parent.Width * multiplier));

				double tabletOverlaySize = 0;
				// Same bottom-right overlay as the phone layout: 28% of the cover width, square,
				// sharing tabletOverlaySize set in the X constraint.
				containerLayout.Children.Add(downloadOverlay, Constraint.RelativeToView(img, (parent, view) =>
				{
					tabletOverlaySize = view.Width * 0.28;
					return view.Width - tabletOverlaySize;
				}), Constraint.RelativeToView(img, (parent, view) => view.Height - tabletOverlaySize), Constraint.RelativeToView(img, (parent, view) => tabletOverlaySize), Constraint.RelativeToView(img, (parent, view) => tabletOverlaySize));

				textStackLayout.Style = (Style)Application.Current.Resources["templateHeroTitleGroupTabletStyle"];

				staticTitleLabel.Style = (Style)Application.Current.Resources["templateHeroStaticTitleTabletStyle"];

				underline.Style = (Style)Application.Current.Resources["heroBoxUnderlineStyle"];

				topTitleLabel.Style = (Style)Application.Current.Resources["heroParentTitleTabletStyle"];
				folderTitleLabel.Style = (Style)Application.Current.Resources["heroSecondTitleTabletStyle"];
				folderSummaryLabel.Style = (Style)Application.Current.Resources["heroSubtitleTabletStyle"];

				var tabletInnerFrame = new Frame();
				tabletInnerFrame.Style = (Style)Application.Current.Resources["heroFrame"];

				tabletInnerFrame.Content = containerLayout;

				textStackLayout.Children.Add(topTitleLabel);
				textStackLayout.Children.Add(folderTitleLabel);
				textStackLayout.Children.Add(folderSummaryLabel);

				coverStackLayout.Children.Add(tabletInnerFrame);
				// On tablets the bar sits under the framed cover, and the text group follows as a
				// sibling.
				coverStackLayout.Children.Add(this.progressBar);

				stackLayout.Children.Add(coverStackLayout);
				stackLayout.Children.Add(textStackLayout);

				frame.Content = stackLayout;

				return frame;
			}

			stackLayout.Style = (Style)Application.Current.Resources["templateHeroStyle"];

			staticTitleLabel.Style = (Style)Application.Current.Resources["templateHeroStaticTitleStyle"];

			underline.Style = (Style)Application.Current.Resources["heroBoxUnderlineStyle"];

			var innerFrame = new Frame();
			innerFrame.Style = (Style)Application.Current.Resources["heroFrame"];

			// On phones, the cover, bar and text stack vertically with no spacing inside one inner
			// frame.
			var stackL = new StackLayout { Spacing = 0, Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };

			img.Style = (Style)Application.Current.Resources["heroImageStyle"];
			multiplier = (double)Application.Current.Resources["TemplateHeightMultiplier"];

			containerLayout.Children.Add(img, Constraint.Constant(0), Constraint.Constant(0), Constraint.RelativeToParent(parent => parent.Width), Constraint.RelativeToParent(parent => parent.Width * multiplier));

			double overlaySize = 0;
			// The X constraint stores the overlay size for the other three constraints to reuse.
			// For example, a cover 400 wide gives a 112×112 overlay at x = 288 and y = height −
			// 112, in the bottom-right corner.
			containerLayout.Children.Add(downloadOverlay, Constraint.RelativeToView(img, (parent, view) =>
			{
				overlaySize = view.Width * 0.28;
				return view.Width - overlaySize;
			}), Constraint.RelativeToView(img, (parent, view) => view.Height - overlaySize), Constraint.RelativeToView(img, (parent, view) => overlaySize), Constraint.RelativeToView(img, (parent, view) => overlaySize));

			textStackLayout.Style = (Style)Application.Current.Resources["templateHeroTitleGroupStyle"];

			topTitleLabel.Style = (Style)Application.Current.Resources["heroParentTitleStyle"];
			folderTitleLabel.Style = (Style)Application.Current.Resources["heroSecondTitleStyle"];
			folderSummaryLabel.Style = (Style)Application.Current.Resources["heroSubtitleStyle"];

			stackL.Children.Add(containerLayout);
			// On phones the bar sits between the cover and the text group.
			stackL.Children.Add(this.progressBar);

			textStackLayout.Children.Add(topTitleLabel);
			textStackLayout.Children.Add(folderTitleLabel);
			textStackLayout.Children.Add(folderSummaryLabel);

			stackL.Children.Add(textStackLayout);

			innerFrame.Content = stackL;

			stackLayout.Children.Add(innerFrame);

			frame.Content = stackLayout;

			return frame;
		}

		/// <summary>
		/// When HomeTemplateHeroItemShouldGoToArticle is set, this publishes only a position
		/// message carrying the latest article's id, or null if there is none. Otherwise it
		/// publishes a menu navigation message, and also sends it on the carousel event when
		/// ShouldReloadMenuItmes is set.
		/// </summary>
		private void DoTemplateItemTapped(string id, string title)
		{
			if ((bool)Application.Current.Resources["HomeTemplateHeroItemShouldGoToArticle"])
			{
				var issueItem = GetFirstArticle(id);
				var positionMessage = new ContentNavigationAndPositionMessage { NodeId = id, NodeTitle = title, NodeIdForPosition = issueItem?.Id };

				_eventAggregator.GetEvent<ContentMenuNavigationAndPositionEvent>().Publish(positionMessage);
				return;
			}

			var message = new ContentNavigationMessage { NodeId = id, NodeTitle = title };

			_eventAggregator.GetEvent<ContentMenuNavigationEvent>().Publish(message);

			if ((bool)Application.Current.Resources["ShouldReloadMenuItmes"])
			{
				_eventAggregator.GetEvent<CarouselContentNavigationEvent>().Publish(message);
			}
		}

		/// <summary>
		/// Each call creates a new AuthService; a true result lets the tap handler go on to
		/// download.
		/// </summary>
		public async Task<bool> HandleUserAuthorizationAsync(string nodeId)
		{
			var service = new AuthService(_contentRepository, _eventAggregator, _navigationService, _dialogService, _errorLog);
			return await service.HandleUserAuthorizationAsync(nodeId);
		}

		/// <summary>
		/// Used only when the folder's publishing type fails to parse. One known root id maps to
		/// FeedBased; the other known id and any other value map to IssueBased.
		/// </summary>
		private static ContentPublishingType GetFallbackFolderType()
		{
			var rootParentId = (string)Application.Current.Resources["RootParentId"];

			if (rootParentId == "2958B82C-F178-4975-924A-D7E4572DF252")
			{
				return ContentPublishingType.FeedBased;
			}
			else if (rootParentId == "63819644-076B-4604-B1FE-CABA97CC3057")
			{
				return ContentPublishingType.IssueBased;
			}

			return ContentPublishingType.IssueBased;
		}

		private void UpdateDownloadProgress(double downloadProgress)
		{
			// The bar animates linearly over 3000 ms to the published value, so rapid updates
			// start new animations before earlier ones finish.
			progressBar.ProgressTo(downloadProgress, 3000, Easing.Linear);
		}

		/// <summary>
		/// This returns the repository's latest article for the issue, which may be null. Callers
		/// either use ?. or catch the exception that a null causes.
		/// </summary>
		private ArticleHtml GetFirstArticle(string id)
		{
			return _contentRepository.GetLatestArticleFromIssue(id);
		}

		public override void Cleanup()
		{
		}
	}
}
