/*
 * Builds a single-row control bar whose column count, styles and tap parameters all come from
 * application resources keyed by column index. Every column's tap goes to the ChildItemSelected
 * command, which calls OnTappedWithEvent with the string stored under ControlLabel_{i}_param. The
 * constructor stores the injected services and creates the command, so it exists before LoadSelf
 * binds recognizers to it.
 */
using System.Threading.Tasks;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Services.Interfaces;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

namespace BRINOFEN.Base.Models
{
    partial class ControlsWidget : WidgetBase, BRINOFEN.Base.Services.Interfaces.IAuthorizableContent
    {
        IEventAggregator _eventAggregator;
        Repository _contentRepository;
        StringsManager _stringsManager;
        INavigationService _navigationService;
        private readonly IPageDialogService _dialogService;
        private readonly IErrorLog _errorLog;

        public ControlsWidget(
            IEventAggregator eventAggregator,
            Repository contentRepository,
            StringsManager stringsManager,
            INavigationService navigationService,
            IPageDialogService dialogService,
            IErrorLog errorLog)
        {
            _eventAggregator = eventAggregator;
            _contentRepository = contentRepository;
            _stringsManager = stringsManager;
            _navigationService = navigationService;
            _dialogService = dialogService;
            _errorLog = errorLog;
            // Recognizers take the command instance at build time, so replacing ChildItemSelected
            // later only affects grids built afterwards.
            ChildItemSelected = new DelegateCommand<string>(OnTappedWithEvent);
        }

        public DelegateCommand<string> ChildItemSelected 
        { 
            get;
            set;
        }

        /// <summary>
        /// No text or image source is set in code; each icon and label gets its content only from
        /// its indexed style. Example: with controlsColumnCount 3, keys ControlIcon_0 to
        /// ControlIcon_2 and ControlLabel_0_param to ControlLabel_2_param are read.
        /// </summary>
        public override View LoadSelf()
        {
            Grid mainGrid = new Grid()
            {
                ColumnSpacing = 0,
                RowSpacing = 0,
                Style = (Style)Xamarin.Forms.Application.Current.Resources["controlsGridStyle"]
            };

            mainGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });

            // The resource must hold an int; with 0 the grid gets no columns and no controls.
            int columnCount = (int)Xamarin.Forms.Application.Current.Resources["controlsColumnCount"];
            for (int i = 0; i < columnCount; i++)
            { 
                mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }

            for (int i = 0; i < columnCount; i++)
            {
                StackLayout stack = new StackLayout()
                {
                    Style = (Style)Xamarin.Forms.Application.Current.Resources[$"ParentContolStack_{i}"]
                };

                StackLayout optionStack = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    Style = (Style)Xamarin.Forms.Application.Current.Resources[$"OptionStack_{i}"]
                };

                Image optionIcon = new Image()
                {
                    Style = (Style)Xamarin.Forms.Application.Current.Resources[$"ControlIcon_{i}"]
                };

                Label optionText = new Label()
                {
                    Style = (Style)Xamarin.Forms.Application.Current.Resources[$"ControlLabel_{i}"],
                };

                // One recognizer is shared by the label, the icon and the column stack, so a tap
                // anywhere in the column sends the same parameter.
                var tap = new TapGestureRecognizer();
                tap.Command = ChildItemSelected;
                tap.CommandParameter = (string)Xamarin.Forms.Application.Current.Resources[$"ControlLabel_{i}_param"];

                optionText.GestureRecognizers.Add(tap);
                optionIcon.GestureRecognizers.Add(tap);
                stack.GestureRecognizers.Add(tap);

                optionStack.Children.Add(optionIcon);
                optionStack.Children.Add(optionText);

                stack.Children.Add(optionStack);

                // Column i of the single row 0.
                mainGrid.Children.Add(stack, i, 0);
            }

            return mainGrid;
        }

        /// <summary>
        /// Holds no subscriptions or handlers that need releasing, so nothing is done here.
        /// </summary>
        public override void Cleanup()
        {
        }
    }
}
