/*
 * Builds a card that introduces one of three web platforms and offers a button to launch it. The
 * constructor stores the injected services and wraps ShowWebContent in the LoadWebContent command,
 * which the button runs when tapped. LoadSelf lays out a title, a description, the button and a
 * connectivity note in a grey stack, and picks the title and description text by ParentNodeId.
 */
using System;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;

using Xamarin.Forms;

using BRINOFEN.Base.Services;
using BRINOFEN.Base.Messages;
using BRINOFEN.Base.Services.Interfaces;

using Rg.Plugins.Popup.Services;

namespace BRINOFEN.Base.Models
{
    partial class WebContentWidget : WidgetBase
    {
        IEventAggregator _eventAggregator;
        Repository _contentRepository;
        StringsManager _stringsManager;
        INavigationService _navigationService;
        IPageDialogService _dialogService;
        IErrorLog _errorLog;

        /// <summary>
        /// The services are held in fields for ShowWebContent and the other members; LoadSelf uses
        /// none of them.
        /// </summary>
        public WebContentWidget(IEventAggregator eventAggregator,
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

            // The command is created here, before LoadSelf binds it to the button, so the button
            // never gets a null command.
            LoadWebContent = new DelegateCommand(ShowWebContent);
        }

        public DelegateCommand LoadWebContent { get; set; }

        public override View LoadSelf()
        {
            // Phones get a taller card with less padding: 400 high with 5 on each side, against
            // 300 high with 20 on other idioms.
            StackLayout background = new StackLayout()
            {
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = Device.Idiom == TargetIdiom.Phone ? 400 : 300,
                BackgroundColor = Color.FromHex("#f2f2f4"),
                Padding = Device.Idiom == TargetIdiom.Phone ? new Thickness(5) : new Thickness(20)
            };

            // Styles and the dark app colour are read from application resources by key, and a
            // missing key makes the indexer throw.
            Label platformTitle = new Label()
            {
                Style = (Style)Application.Current.Resources["settingsInfoWebWidgetTitle"],
                FontAttributes = FontAttributes.Bold
            };

            Label platformText = new Label()
            {
                Style = (Style)Application.Current.Resources["settingsInfoAppVersionJALBEREX"]
            };

            Button platformButton = new Button
            {
                Text = "Launch platform",
                WidthRequest = 250,
                HeightRequest = 60,
                Image = "rocketicon.png",
                Padding = new Thickness(50, 0),
                TextColor = Color.White,
                BackgroundColor = (Color)Application.Current.Resources["baseAppColorDark"],
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Command = LoadWebContent
            };

            Label platformMainText = new Label()
            {
                Style = (Style)Application.Current.Resources["settingsInfoAppVersionJALBEREX"],
                Text = "*Please note this will open a web page, you must have a connection to use this platform.",
                Margin = new Thickness(0, 0, 0, 20)
            };

            // ParentNodeId is upper-cased before it is compared with the upper-case ids, so a
            // lower-case id matches too. It must not be null, and an id that matches none of the
            // three leaves both labels without text.
            if (ParentNodeId.ToUpper() == "2309EB70-1819-4453-90FF-8AB8921F5715")
            {
                platformTitle.Text = "The Professional Development Platform";
                platformText.Text = "All the ideas and tools you need to strengthen your career and gain more knowledge.";
            }
            else
            if (ParentNodeId.ToUpper() == "61E9514B-FAD0-4401-A463-3975B0B720C9")
            {
                platformTitle.Text = "Mentoring Platform";
                platformText.Text = "Find or become a mentor using our matching tools.";
            }
            else
            if (ParentNodeId.ToUpper() == "8BF6DD3F-EAC0-4167-9D35-5E9C7EAB56EC")
            {
                platformTitle.Text = "Members Forum";
                platformText.Text = "Share your opinions and suggestions with the Lakeside Guild community.";
            }

            background.Children.Add(platformTitle);
            background.Children.Add(platformText);
            background.Children.Add(platformButton);
            background.Children.Add(platformMainText);

            return background;
        }

        /// <summary>
        /// Nothing to release, since LoadSelf subscribes to no events.
        /// </summary>
        public override void Cleanup()
        {
        }
    }
}
