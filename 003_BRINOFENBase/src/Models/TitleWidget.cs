/*
 * Builds a fixed title header in which one container nests three parts: a stack holding two logo
 * images, a stack of two labels, and an underline box. LoadSelf assigns no label text or image
 * source; each element gets only a named style from the application resources.
 */
using Xamarin.Forms;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Services.Interfaces;
using Prism.Navigation;
using Prism.Services;
using Prism.Events;


namespace BRINOFEN.Base.Models
{
    class TitleWidget : WidgetBase
    {
        private IEventAggregator _eventAggregator;
        private Repository _contentRepository;
        private StringsManager _stringsManager;
        private INavigationService _navigationService;
        private readonly IPageDialogService _dialogService;
        private readonly IErrorLog _errorLog;

        public TitleWidget(IEventAggregator eventAggregator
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
        }

        /// <summary>
        /// Each call creates fresh views. Every style key used here must be present in
        /// Application.Current.Resources for the lookup to succeed.
        /// </summary>
        public override View LoadSelf()
        {
            var main_stackLayout = new StackLayout
            {
                Style = (Style)Application.Current.Resources["labelWidgetContainerStyle"]
            };

            var stackLayout = new StackLayout
            {
                Style = (Style)Application.Current.Resources["labelWidgetTitleContainerStyle"]
            };
            
            var logostackLayout = new StackLayout
            {
                Style = (Style)Application.Current.Resources["logoWidgetTitleContainerStyle"]
            };

            var primaryLabel = new Label
            {
                Style = (Style)Application.Current.Resources["labelWidgetStyle"]
            };

            var secondaryLabel = new Label
            {
                Style = (Style)Application.Current.Resources["labelWidgetSecondStyle"]
            };

            var primaryLogo = new Image
            {
                Style = (Style)Application.Current.Resources["titleWidgetLogoStyle"]
            };
            
            var secondaryLogo = new Image
            {
                Style = (Style)Application.Current.Resources["titleWidgetSecondaryLogoStyle"]
            };
            
            
            var underline = new BoxView
            {
                Style = (Style)Application.Current.Resources["titleWidgetnderlineBoxStyle"]
            };


            // The primary logo is added before the secondary one, so it comes first within the
            // logo container.
            logostackLayout.Children.Add(primaryLogo);
            logostackLayout.Children.Add(secondaryLogo);
            // Likewise, the primary label comes before the secondary label in the title stack.
            stackLayout.Children.Add(primaryLabel);
            stackLayout.Children.Add(secondaryLabel);
            // The order of the children fixes the vertical order: logos on top, then the labels,
            // with the underline last.
            main_stackLayout.Children.Add(logostackLayout);
            main_stackLayout.Children.Add(stackLayout);
            main_stackLayout.Children.Add(underline);
            
            return main_stackLayout;

        }

        public override void Cleanup()
        {

        }
    }
}
