/*
 * Builds the hero view for a widget from stored content. It looks up the widget record, reads its
 * JSON style settings, and fetches one article through the widget's data query for the parent
 * node. It then lays out the article image with a static title, the parent folder's name, the
 * article title and the summary. LoadSelf returns an empty StackLayout when the Id, repository,
 * widget record, article or style settings are missing; otherwise it returns a Frame whose nesting
 * and resource styles differ between tablets and other idioms. The image and the title container
 * share one tap recognizer wired to ImageTappedHandler.
 */
using FFImageLoading.Forms;
using FFImageLoading.Transformations;
using BRINOFEN.Base.CustomRenderers;
using BRINOFEN.Base.Infrastructure;
using BRINOFEN.Base.Models.Analytic;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Services.Interfaces;
using Newtonsoft.Json;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BRINOFEN.Base.Models
{
    internal partial class ArticleHeroWidget : WidgetBase, IAuthorizableContent
    {
        private IEventAggregator _eventAggregator;
        private Repository _contentRepository;
        private StringsManager _stringsManager;
        private INavigationService _navigationService;
        private readonly IPageDialogService _dialogService;
        private readonly IErrorLog _errorLog;
        /// <summary>
        /// Set on every LoadSelf call that reaches the article query, and set to null when that
        /// query finds nothing.
        /// </summary>
        private ArticleHtml article;
        /// <summary>
        /// Created anew on each LoadSelf call that gets past the article check, and its Tapped
        /// event is then subscribed to ImageTappedHandler.
        /// </summary>
        private TapGestureRecognizer tapGestureRecognizer;

        public ArticleHeroWidget(IEventAggregator eventAggregator, Repository contentRepository, StringsManager stringsManager,
            INavigationService navigationService, IPageDialogService dialogService, IErrorLog errorLog)
        {
            _eventAggregator = eventAggregator;
            _contentRepository = contentRepository;
            _stringsManager = stringsManager;
            _navigationService = navigationService;
            _dialogService = dialogService;
            _errorLog = errorLog;
        }

        public override View LoadSelf()
        {
            var heroLayout = new StackLayout();

            // No widget can be looked up without an Id or a repository, so an empty layout is
            // returned instead.
            if (Id == null || _contentRepository == null)
                return heroLayout;

            var widget = _contentRepository.GetWidgetById(Id);

            if (widget == null)
                return heroLayout;

            // StyleProperties holds JSON, and the null case of the result is checked only after
            // the view pieces below have been created.
            var heroWidgetStyle = JsonConvert.DeserializeObject<HeroFullWidthSettings>(widget.StyleProperties);
            // The [NODE_ID] placeholder in the query template becomes the parent node id in single
            // quotes; for example, ParentNodeId 42 yields '42'.
            article = _contentRepository.GetArticleHtmlByQuery(widget.DataQuery.Replace("[NODE_ID]", "'" + ParentNodeId + "'"));

            if (article == null)
                return heroLayout;

            var parentFolder = _contentRepository.GetParentFolderForNodeId(article.Id);
            // The analytics event goes out before any view is built, so it is sent even when the
            // style settings later turn out to be null.
            PushEvent(parentFolder.Name);

            var heroItemFrame = new Frame();
            var heroItemContainer = new StackLayout();
            // Decoding is scaled to the view size, and a failed load is retried up to 3 times with
            // a 200 delay between tries.
            var heroImage = new CachedImage
            {
                DownsampleToViewSize = true,
                RetryCount = 3,
                RetryDelay = 200
            };

            // An app resource flag decides whether the image is cropped to a fixed aspect ratio.
            if ((bool)Application.Current.Resources["heroWidgetShouldCropImage"])
            {
                var transformations = new System.Collections.Generic.List<FFImageLoading.Work.ITransformation>
                {
                    new CropTransformation
                    {
                        XOffset = 0,
                        YOffset = 0,
                        CropWidthRatio = Device.Idiom == TargetIdiom.Tablet ? 3 : 2,
                        CropHeightRatio = 1,
                        ZoomFactor = 1
                    }
                };

                heroImage.Transformations = transformations;
            }

            var heroBackgroundLayout = new RelativeLayout();
            var heroTitleContainer = new StackLayout();
            var titleStatic = new Label();
            var titleStaticUnderline = new BoxView();
            var titleParent = new ConstrainedLabel
            {
                Text = (bool)Application.Current.Resources["CapitalizeHeroItemParentTitle"] ? parentFolder.Name.ToUpper() : parentFolder.Name,
                TextColor = MXGlobalInfo.GetInstance().GetColorForNodeId(parentFolder.Id, false)
            };
            var titleLabel = new ConstrainedLabel();
            var subtitleLabel = new ConstrainedLabel();
            tapGestureRecognizer = new TapGestureRecognizer();

            // The text colors below all come from the style settings, so without them the empty
            // layout is returned.
            if (heroWidgetStyle == null)
                return heroLayout;

            heroImage.GestureRecognizers.Add(tapGestureRecognizer);
            tapGestureRecognizer.Tapped += ImageTappedHandler;

            string imageId = string.Empty;
            // The article's own image id is used when set; otherwise the first image attached to
            // the article is used.
            if (string.IsNullOrWhiteSpace(article.ImageId))
            {
                imageId = _contentRepository.GetFirstArticleImageId(article.Id);
            }
            else
            {
                imageId = article.ImageId;
            }
            var articleImage = _contentRepository.GetImageById(imageId);

            // When no image record is found, a null location is passed to ImageHandler.
            heroImage.Source = ImageHandler.GetImageLocation(articleImage?.Location, 0);
            heroImage.GestureRecognizers.Add(tapGestureRecognizer);
            // Tapping the title area fires the same handler as tapping the image.
            heroTitleContainer.GestureRecognizers.Add(tapGestureRecognizer);

            titleStatic.Text = heroWidgetStyle.StaticTitleText;
            // Every color here is parsed from a hex string in the style settings.
            titleStatic.TextColor = Color.FromHex(heroWidgetStyle.StaticTitleColor);

            titleStaticUnderline.BackgroundColor = Color.FromHex(heroWidgetStyle.StaticTitleUderlineColor);

            titleLabel.Text = article.Name;
            titleLabel.TextColor = Color.FromHex(heroWidgetStyle.FolderTitleColor);

            subtitleLabel.Text = article.Summary;
            subtitleLabel.TextColor = Color.FromHex(heroWidgetStyle.SubtitleColor);

            heroItemFrame.Style = (Style)Application.Current.Resources["heroOuterFrame"];
            // Height-to-width ratio of the image area, read from app resources separately for
            // tablets and other idioms.
            var multiplier = 0.0;

            if (Device.Idiom == TargetIdiom.Tablet)
            {
                heroLayout.Style = (Style)Application.Current.Resources["templateHeroTabletStyle"];
                heroItemContainer.Style = (Style)Application.Current.Resources["templateCoverContainerTabletStyle"];
                heroImage.Style = (Style)Application.Current.Resources["heroImageTabletStyle"];

                multiplier = (double)Application.Current.Resources["TemplateHeightMultiplierTablet"];

                // The image spans the parent's width, and its height is that width times
                // multiplier; for example, width 400 with multiplier 0.5 gives height 200. Both
                // lambdas run whenever layout happens.
                heroBackgroundLayout.Children.Add(heroImage,
                    Constraint.Constant(0),
                    Constraint.Constant(0),
                    Constraint.RelativeToParent((parent) =>
                    {
                        return parent.Width;
                    }),
                    Constraint.RelativeToParent((parent) =>
                    {
                        return parent.Width * multiplier;
                    }));

                heroTitleContainer.Style = (Style)Application.Current.Resources["templateHeroTitleGroupTabletStyle"];
                titleStatic.Style = (Style)Application.Current.Resources["templateHeroStaticTitleTabletStyle"];
                titleStaticUnderline.Style = (Style)Application.Current.Resources["heroBoxUnderlineStyle"];
                titleParent.Style = (Style)Application.Current.Resources["heroParentTitleTabletStyle"];
                titleLabel.Style = (Style)Application.Current.Resources["heroSecondTitleTabletStyle"];
                subtitleLabel.Style = (Style)Application.Current.Resources["heroSubtitleTabletStyle"];

                // On tablets all five text elements go into the title container, which is added to
                // heroLayout after the image container.
                heroTitleContainer.Children.Add(titleStatic);
                heroTitleContainer.Children.Add(titleStaticUnderline);
                heroTitleContainer.Children.Add(titleParent);
                heroTitleContainer.Children.Add(titleLabel);
                heroTitleContainer.Children.Add(subtitleLabel);

                heroItemContainer.Children.Add(heroBackgroundLayout);

                heroLayout.Children.Add(heroItemContainer);
                heroLayout.Children.Add(heroTitleContainer);

                heroItemFrame.Content = heroLayout;

                // Returning here keeps the non-tablet layout below from running on tablets.
                return heroItemFrame;
            }

            // On other idioms the static title and its underline sit directly in heroLayout, above
            // an inner frame that stacks the image and the remaining titles.
            heroLayout.Style = (Style)Application.Current.Resources["templateHeroStyle"];

            titleStatic.Style = (Style)Application.Current.Resources["templateHeroStaticTitleStyle"];
            titleStaticUnderline.Style = (Style)Application.Current.Resources["heroBoxUnderlineStyle"];

            var innerFrame = new Frame
            {
                Style = (Style)Application.Current.Resources["heroFrame"]
            };

            var heroImageInnerContainer = new StackLayout
            {
                Spacing = 0,
                Orientation = StackOrientation.Vertical
            };

            heroImage.Style = (Style)Application.Current.Resources["heroImageStyle"];

            multiplier = (double)Application.Current.Resources["TemplateHeightMultiplier"];

            // Same sizing rule as on tablets, but using the TemplateHeightMultiplier resource.
            heroBackgroundLayout.Children.Add(heroImage,
                    Constraint.Constant(0),
                    Constraint.Constant(0),
                    Constraint.RelativeToParent((parent) =>
                    {
                        return parent.Width;
                    }),
                    Constraint.RelativeToParent((parent) =>
                    {
                        return parent.Width * multiplier;
                    }));

            heroTitleContainer.Style = (Style)Application.Current.Resources["templateHeroTitleGroupStyle"];
            titleParent.Style = (Style)Application.Current.Resources["heroParentTitleStyle"];
            titleLabel.Style = (Style)Application.Current.Resources["heroSecondTitleStyle"];
            subtitleLabel.Style = (Style)Application.Current.Resources["heroSubtitleStyle"];

            heroLayout.Children.Add(titleStatic);
            heroLayout.Children.Add(titleStaticUnderline);

            heroImageInnerContainer.Children.Add(heroBackgroundLayout);

            heroTitleContainer.Children.Add(titleParent);
            heroTitleContainer.Children.Add(titleLabel);
            heroTitleContainer.Children.Add(subtitleLabel);
            // The title container goes under the image inside the vertical inner stack, with zero
            // spacing between them.
            heroImageInnerContainer.Children.Add(heroTitleContainer);

            innerFrame.Content = heroImageInnerContainer;
            heroLayout.Children.Add(innerFrame);

            heroItemFrame.Content = heroLayout;

            return heroItemFrame;
        }

        /// <summary>
        /// Sends an open_template analytics event named after the content and tagged with the
        /// current user id. A null or empty name sends nothing. The IAnalytics implementation is
        /// resolved through DependencyService on every call.
        /// </summary>
        private void PushEvent(string contentName)
        {
            if (string.IsNullOrEmpty(contentName))
                return;

            var eventInfo = new AnalyticsEvent
            {
                Key = "open_template",
                Value = contentName,
                UserInfoKey = "user_authentication_id",
                UserInfoValue = _contentRepository.GetCurrentUserId()
            };

            DependencyService.Get<IAnalytics>().PushEvent(eventInfo);
        }

        public override void Cleanup()
        {
        }

    }
}
