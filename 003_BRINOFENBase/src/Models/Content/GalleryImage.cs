/*
 * Shows one gallery image, found by this node's Id, inside a zoom container that reports swipes
 * back to this object. A non-blank caption adds an overlay near the bottom. Left and right swipes
 * publish ImageGallerySwipedEvent with +1 or -1 when the image is not zoomed in, and top, bottom
 * and empty swipes do nothing. The swipe callbacks read the container that LoadSelf creates, so
 * LoadSelf must run first.
 */
using FFImageLoading.Forms;
using BRINOFEN.Base.Models.Structure;
using BRINOFEN.Base.Models.Interfaces;
using PCLStorage;
using Xamarin.Forms;
using Prism.Events;
using BRINOFEN.Base.Events;
using Prism.Navigation;
using BRINOFEN.Base.Events.CustomEventListeners;
using BRINOFEN.Base.Services;

namespace BRINOFEN.Base.Models.Content
{
    internal class GalleryImage : NodeBase, ISwipeCallBack
    {
        private readonly Repository _contentRepository;
        private readonly IEventAggregator _eventAggregator;
        private readonly IDeviceInfo _deviceInfo;
        private ZoomContainer _zoomContainer;
        
        public GalleryImage(Repository contentRepository, IEventAggregator eventAggregator, IDeviceInfo deviceInfo)
        {
            _contentRepository = contentRepository;
            _eventAggregator = eventAggregator;
            _deviceInfo = deviceInfo;
        }

        public override View LoadSelf()
        {
            // Precondition: an image must exist for Id, because its Location and Caption are read
            // without a null check.
            var image = _contentRepository.GetImageById(Id);

            var contentWrapper = new AbsoluteLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            // Passes this object as the swipe callback, so the container's gestures reach the
            // on*Swipe methods below.
            _zoomContainer = new ZoomContainer(this);

            var innerImage = new CachedImage
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Aspect = Aspect.AspectFit,
                Source = ImageHandler.GetImageLocation(image.Location)
            };
            _zoomContainer.Content = innerImage;

            contentWrapper.Children.Add(_zoomContainer);   
            // With every flag proportional, the bounds (0.5, 0.5, 1, 1) center the container and
            // size it to the whole layout.
            AbsoluteLayout.SetLayoutBounds(_zoomContainer, new Rectangle(0.5,0.5, 1, 1));
            AbsoluteLayout.SetLayoutFlags(_zoomContainer, AbsoluteLayoutFlags.All);

            // An empty or whitespace-only caption adds no overlay.
            if (!string.IsNullOrWhiteSpace(image.Caption))
            {
                var caption = image.Caption;

                var label = new Label
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(15,10),
                    BackgroundColor = Color.FromRgba(0, 0, 0, 0.7),
                    VerticalTextAlignment = TextAlignment.Center,
                    TextColor = Color.White,
                    FontSize = 14,
                    LineBreakMode = LineBreakMode.WordWrap,
                    Text = caption
                };

                // The 0.7 opacity also applies to the child label, whose own background is already
                // black at 0.7 alpha, so the two effects combine.
                var captionBackground = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    WidthRequest = 4000,
                    BackgroundColor = Color.Black,
                    Opacity = 0.7
                };

                captionBackground.Children.Add(label);
                contentWrapper.Children.Add(captionBackground);

                // A proportional y of 0.9 places the overlay at 90% of the free vertical space.
                // For example, a 1000-high layout with a 200-high overlay gives y = (1000 - 200) *
                // 0.9 = 720.
                if (Device.RuntimePlatform == Device.iOS)
                {
                    // On iOS the width is the absolute device screen width and the height of -1
                    // sizes the overlay to its content; only the position is proportional.
                    AbsoluteLayout.SetLayoutBounds(captionBackground, new Rectangle(0, 0.9, _deviceInfo.ScreenWidth, -1));
                    AbsoluteLayout.SetLayoutFlags(captionBackground, AbsoluteLayoutFlags.PositionProportional);
                }
                else
                {
                    // Elsewhere all values are proportional: full width and 20% of the layout
                    // height.
                    AbsoluteLayout.SetLayoutBounds(captionBackground, new Rectangle(0, 0.9, 1, 0.2));
                    AbsoluteLayout.SetLayoutFlags(captionBackground, AbsoluteLayoutFlags.All);
                }
            }

            return contentWrapper;
        }

        /// <summary>
        /// Bottom, top and empty swipes are accepted but ignored.
        /// </summary>
        public void onBottomSwipe(View view)
        {
        
        }

        public void onLeftSwipe(View view)
        {
            // A scale above 1 means the image is zoomed in, and then the swipe publishes nothing;
            // a scale of 1 or less goes on.
            if (_zoomContainer.Content.Scale > 1)
                return;

            // A left swipe sends +1 and a right swipe sends -1.
            _eventAggregator.GetEvent<ImageGallerySwipedEvent>().Publish(1);
        }

        public void onNothingSwiped(View view)
        {
      
        }

        public void onRightSwipe(View view)
        {
            if (_zoomContainer.Content.Scale > 1)
                return;

            _eventAggregator.GetEvent<ImageGallerySwipedEvent>().Publish(-1);
        }

        public void onTopSwipe(View view)
        {

        }
    }
}
