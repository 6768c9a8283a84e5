/*
 * Builds a back-cover view for a node. If the repository returns a previous folder for this node's
 * Id, the view shows that folder's cover and a button to open it; otherwise it shows the
 * end-of-publication message. LoadSelf stores PreviousIssueId and PreviousIssueName, and the
 * previous-issue click handler reads them, so LoadSelf must run first. That handler publishes
 * navigation and carousel events through the event aggregator, and the home button navigates with
 * the navigation service.
 */
using FFImageLoading.Forms;
using BRINOFEN.Base.CustomRenderers;
using BRINOFEN.Base.Messages;
using BRINOFEN.Base.Models.Interfaces;
using Prism.Events;
using Prism.Navigation;
using PCLStorage;
using System;
using Xamarin.Forms;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Services;

namespace BRINOFEN.Base.Models.Content.BackCovers
{
    public partial class BackCover : NodeBase
    {
        /// <summary>
        /// Set by LoadSelf only when a previous folder exists, and sent in the message built by the
        /// previous-issue click handler.
        /// </summary>
        public string PreviousIssueId { get; set; }
        public string PreviousIssueName { get; set; }

        private readonly Repository _contentRepository;
        private readonly IEventAggregator _eventAggregator;
        private readonly INavigationService _navigationService;
        private readonly IDeviceInfo _deviceInfo;

        public BackCover(INavigationService navigationService, Repository contentRepository, IEventAggregator eventAggregator, IDeviceInfo deviceInfo)
        {
            _navigationService = navigationService;
            _contentRepository = contentRepository;          
            _eventAggregator = eventAggregator;
            _deviceInfo = deviceInfo;
        }

        public override View LoadSelf()
        {
            // A null result selects the end-of-publication branch below, and no previous-issue
            // button is added.
            var previousFolder = _contentRepository.GetPreviousFolder(Id);

            StackLayout buttonWrapper;
            Grid backCoverPreviousLayout;

            // Every style here is looked up by key in the application resources, so a missing key
            // throws while the view is being built.
            var backCoverMainLayout = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(0, 0, 0, 50),
                Style = (Style)Application.Current.Resources["backCoverMainScrollParent"]
            };

            var backCoverWrapper = new StackLayout
            {
                Style = (Style)Application.Current.Resources["backCoverWrapper"]
            };

            // Its text is set only in the no-previous-folder branch; otherwise the label shows
            // only what its style gives it.
            var titleLabel = new Label
            {
                Style = (Style)Application.Current.Resources["backCoverMainTitle"]
            };

            backCoverWrapper.Children.Add(titleLabel);

            // Created before the branch but added after it, so when both buttons exist the home
            // button comes second in the wrapper.
            var goHomeButton = new RoundedCornerButton {
                Style = (Style)Application.Current.Resources["goHomeButton"]
            };
            goHomeButton.Clicked += OnGoToHomeClicked;


            buttonWrapper = new StackLayout
            {
                Style = (Style)Application.Current.Resources["buttonsWrapperStyle"]
            };

            if (previousFolder != null)
            {
                // The image record may be missing, and then the cover falls back to the
                // cover_placeholder.png file.
                var previousImageLocation = _contentRepository.GetImageLocationById(previousFolder.ImageId);

                PreviousIssueId = previousFolder.Id;
                PreviousIssueName = previousFolder.Name;

                var backCoverImage = new CachedImage
                {
                    Source = previousImageLocation != null ? ImageHandler.GetImageLocation(previousImageLocation.Location) : "cover_placeholder.png"
                };
                backCoverImage.Style = (Style)Application.Current.Resources["backCoverImageStyle"];

                var goToPreviousIssueButton = new RoundedCornerButton
                {
                    Style = (Style)Application.Current.Resources["goToNextIssueBtton"]
                };
                goToPreviousIssueButton.Clicked += OnGoToPreviousIssueClicked; 

                backCoverWrapper.Children.Add(backCoverImage);
                buttonWrapper.Children.Add(goToPreviousIssueButton);
            }
            else
            {
                titleLabel.Text = (string)Application.Current.Resources["endOfPublicationMessage"];
            }
            
            buttonWrapper.Children.Add(goHomeButton);

            // The first row is a star row that takes the remaining height for the title and cover.
            // The second row is fixed at 300 units for the buttons.
            backCoverPreviousLayout = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            backCoverPreviousLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            backCoverPreviousLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            backCoverPreviousLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(300, GridUnitType.Absolute) });

            // The title and cover go in column 0, row 0, and the buttons in column 0, row 1.
            backCoverPreviousLayout.Children.Add(backCoverWrapper, 0, 0);
            backCoverPreviousLayout.Children.Add(buttonWrapper, 0, 1);

            backCoverMainLayout.Content = backCoverPreviousLayout;

            return backCoverMainLayout;
        }

        private async void OnGoToHomeClicked(object sender, EventArgs args)
        {
            // A relative Prism URI: the leading ../ steps back one page before navigating to
            // ContentList.
            await _navigationService.NavigateAsync("../ContentList");
        }

        private void OnGoToPreviousIssueClicked(object sender, EventArgs args)
        {            
            // The check is an exact type match, so a sender of any other type, including a
            // subclass, is ignored.
            if (sender.GetType() != typeof(RoundedCornerButton))
                return;          

            var message = new ContentNavigationMessage
            {
                NodeId = PreviousIssueId,
                NodeTitle = PreviousIssueName
            };

            // Publishes the menu navigation first and then resets the carousel to index 0.
            _eventAggregator.GetEvent<ContentMenuNavigationEvent>().Publish(message);
            _eventAggregator.GetEvent<SetCarouselPositionByIndexEvent>().Publish(0);

            // The carousel navigation is also published when the previous folder has a non-blank
            // Group, or when the ShouldReloadMenuItmes resource is true. GetFolder must return a
            // folder for PreviousIssueId, and the resource must hold a bool or the cast throws.
            if (!string.IsNullOrWhiteSpace(_contentRepository.GetFolder(PreviousIssueId).Group) || (bool)Application.Current.Resources["ShouldReloadMenuItmes"])
                _eventAggregator.GetEvent<CarouselContentNavigationEvent>().Publish(message);
        }
    }
}
