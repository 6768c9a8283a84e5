/*
 * Root master-detail view model. On construction it writes three values into
 * Application.Current.Properties: the saved text-size preset, or the fontMedium resource when none
 * is saved; the menu mode, set to Root; and the download attempt count, set to 0. It then
 * subscribes to event-aggregator events. Through those events, other view models route content
 * menu navigation, open or close the master pane, and switch the swipe gesture that opens it. The
 * gesture stays off while a carousel is away from its first position, unless the pane is already
 * shown.
 */
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Messages;
using BRINOFEN.Base.Models.Auth;
using BRINOFEN.Base.Models.Enums;
using BRINOFEN.Base.Models.Interfaces;
using BRINOFEN.Base.Services.Interfaces;
using Prism.Events;
using Prism.Navigation;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace BRINOFEN.Base.ViewModels.MasterDetailRoot
{
    public partial class MXMasterDetailPageViewModel : BaseViewModel
    {
        bool _isGestureEnabled;
        readonly IEventAggregator _eventAggregator;
        readonly Repository _contentRepository;
        int _burgerTapCount;
        public bool IsGestureEnabled
        {
            get => _isGestureEnabled;
            set => SetProperty(ref _isGestureEnabled, value);
        }

        public MXMasterDetailPageViewModel(INavigationService navigationService, IEventAggregator eventAggregator, Repository contentRepository) : base(navigationService)
        {
            _eventAggregator = eventAggregator;
            _contentRepository = contentRepository;

            // A blank or whitespace preset falls back to the fontMedium resource, which must be a
            // string.
            var textSize = _contentRepository.GetTextSizePreset();

            if (!string.IsNullOrWhiteSpace(textSize))
            {
                Xamarin.Forms.Application.Current.Properties["TextSize"] = textSize;
            }
            else
            {
                Xamarin.Forms.Application.Current.Properties["TextSize"] = (string)Xamarin.Forms.Application.Current.Resources["fontMedium"];
            }

            Xamarin.Forms.Application.Current.Properties["MenuMode"] = MenuMode.Root;
            // These shared values are reset every time this view model is constructed.
            Xamarin.Forms.Application.Current.Properties["DownloadAttemptsCount"] = 0;

            SubscribeEvents();
        }

        void SubscribeEvents()
        {
            _eventAggregator.GetEvent<ContentMenuNavigationEvent>().Subscribe(message => ContentNodeNavigation(message));
            _eventAggregator.GetEvent<ContentMenuNavigationAndPositionEvent>().Subscribe(message => ContentNodeNavigationWithPosition(message));
            _eventAggregator.GetEvent<ToggleIsGestureEnabledEvent>().Subscribe(HandleToggleIsGestureEnabled);
            _eventAggregator.GetEvent<ToggleMasterIsPresentedEvent>().Subscribe(HandleToggleMasterIsPresentedEvent);
            _eventAggregator.GetEvent<AuthenticationRequiredEvent>().Subscribe(HandleAuthenticationRequiredEvent);
        }

        /// <summary>
        /// Only when the master pane is closed does it publish
        /// ShouldGestureBeEnabledInsideCarousel; with the pane open or no master-detail main page
        /// it does nothing.
        /// </summary>
        public void ManageIsGestureEnabled()
        {
            if (Application.Current.MainPage is MasterDetailPage masterDetail)
            {
                if (masterDetail is { IsPresented: false })
                {
                    _eventAggregator.GetEvent<ShouldGestureBeEnabledInsideCarousel>().Publish();
                }
            }
        }

        /// <summary>
        /// Carousel position 0 always enables the gesture. Any other position enables it only if
        /// the main page is a master-detail page with its pane shown, so position 2 with the pane
        /// closed disables it.
        /// </summary>
        private void HandleToggleIsGestureEnabled(CarouselPositionMessage message)
        {
            if (message.CarouselPosition == 0)
            {
                IsGestureEnabled = true;
                return;
            }

            if (Application.Current.MainPage is MasterDetailPage masterDetail)
            {
                if (masterDetail is { IsPresented: true })
                {
                    IsGestureEnabled = true;
                    return;
                }

                IsGestureEnabled = false;
            }
            else
            {
                IsGestureEnabled = false;
            }
        }

        /// <summary>
        /// Does nothing when the main page is not a master-detail page.
        /// </summary>
        private void HandleToggleMasterIsPresentedEvent(bool shouldBePresented)
        {
            if (Application.Current.MainPage is MasterDetailPage masterDetail)
            {
                if (masterDetail != null)
                {
                    masterDetail.IsPresented = shouldBePresented;
                }
            }
        }

        private async void HandleAuthenticationRequiredEvent(bool isFreeContent)
        {
        }
    }
}
