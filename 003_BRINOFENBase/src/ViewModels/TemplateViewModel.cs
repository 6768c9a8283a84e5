/*
 * Serves template pages. It records whether the device is a tablet, and it turns taps on template
 * items and the menu toggle into event-aggregator messages for other parts of the app to act on.
 */
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Infrastructure;
using BRINOFEN.Base.Messages;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels
{
    public class TemplateViewModel : BaseViewModel
    {
        private IEventAggregator _eventAggregator;

        public bool IsPhone { get; set; }
        public bool IsTablet { get; set; }

        public DelegateCommand<string> TemplateItemTapped { get; set; }
        public DelegateCommand ToggleMasterIsPresented { get; set; }

        public TemplateViewModel(INavigationService navigationService, IEventAggregator eventAggregator) : base(navigationService)
        {
            _eventAggregator = eventAggregator;
            TemplateItemTapped = new DelegateCommand<string>(DoTemplateItemTapped);
            ToggleMasterIsPresented = new DelegateCommand(DoToggleMasterIsPresented);
            // Set once here; any idiom other than Tablet, such as Desktop or TV, counts as a
            // phone.
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                IsPhone = false;
                IsTablet = true;
            }
            else
            {
                IsPhone = true;
                IsTablet = false;
            }
        }

        private void DoTemplateItemTapped(string id)
        {
            // The app name from resources becomes the title of the navigation message, paired with
            // the tapped item's id.
            var appName = (string)Application.Current.Resources["AppName"];

            ContentNavigationMessage message = new ContentNavigationMessage()
            {
                NodeId = id,
                NodeTitle = appName
            };
            _eventAggregator.GetEvent<ContentMenuNavigationEvent>().Publish(message);
        }

        private void DoToggleMasterIsPresented()
        {
            // The payload is always true.
            _eventAggregator.GetEvent<ToggleMasterIsPresentedEvent>().Publish(true);
        }
    }
}
