/*
 * Shows one search result as a page. When navigated to with a searchResultId, it records the id
 * and loads that article's view through ArticleHtml into ContentView. Events published while the
 * article is shown reach this class through the event aggregator and open an in-app web page, the
 * video player or the system browser. Closing resets the shared search values in
 * Application.Current.Properties before going back.
 */
using System;

using Xamarin.Forms;
using System.Collections.ObjectModel;

using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Navigation;

using BRINOFEN.Base.Models;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.Infrastructure;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Messages;
using Prism.Services;

namespace BRINOFEN.Base.ViewModels
{
    public partial class SearchResultDisplayPageViewModel : BindableBase, INavigationAware
    {
        private readonly IPageDialogService _dialogService;
        private IEventAggregator _eventAggregator;
        private IFileAccessService _fileService;
        private INavigationService _navigationService;

        private System.Collections.ObjectModel.ObservableCollection<View> _contentView;
        public ObservableCollection<View> ContentView
        {
            get { return _contentView; }
            set { SetProperty(ref _contentView, value); }
        }

        protected bool _showGoToArticleBottom;
        
        

        public SearchResultDisplayPageViewModel(INavigationService navigationService, IPageDialogService dialogService, IEventAggregator eventAggregator, IFileAccessService fileService)
        {
            _navigationService = navigationService;
            _eventAggregator = eventAggregator;
            _dialogService = dialogService;
            _fileService = fileService;

            ContentView = new ObservableCollection<View>();
            ClosePage = new DelegateCommand(DoClosePage);
            // ContentFound runs when GoToArticle fires; the command has no can-execute check, so
            // it is always enabled.
            GoToArticle = new DelegateCommand(async () => await ContentFound());

            // The "GoToArticleButtonIsOnTop" resource must exist and be a bool; the bottom button
            // shows exactly when the top one is configured off.
            ShowGoToArticleBottom = !(bool)Application.Current.Resources["GoToArticleButtonIsOnTop"];

            // Subscriptions are made once per instance, at construction, so the handlers are live
            // before any navigation parameters arrive.
            SubscribeEvents();
        }

        public DelegateCommand ClosePage { get; set; }
        public DelegateCommand GoToArticle { get; set; }
        public string ArticleId { get; set; }
        public bool ShowGoToArticleBottom
        {
            get { return _showGoToArticleBottom; }
            set { SetProperty(ref _showGoToArticleBottom, value); }
        }

        /// <summary>
        /// Each event carries a string payload that the matching handler turns into a navigation or
        /// a launch.
        /// </summary>
        private void SubscribeEvents()
        {
            _eventAggregator.GetEvent<LoadExternalWebContentEvent>().Subscribe(LoadExternalWebContent);
            _eventAggregator.GetEvent<OpenVideoPlayerPageEvent>().Subscribe(OpenVideoPlayer);
            _eventAggregator.GetEvent<OpenExternalContentInNativeBrowserEvent>().Subscribe(OpenExternalContentInNativeBrowser);
        }

        /// <summary>
        /// The values are reset before navigating back, so code that reads them after the page
        /// closes sees it as closed with no search term.
        /// </summary>
        private void DoClosePage()
        {
            Application.Current.Properties["IsSearchResultDisplayPageOpen"] = false;
            Application.Current.Properties["SearchTerm"] = string.Empty;
            _navigationService.GoBackAsync();
        }

        private void LoadExternalWebContent(string externalContentUrl)
        {
            // The URL travels as a query string, so each "&" goes as "[amp]", which the web page
            // turns back; an unescaped "&" would be parsed as a separator.
            var navParameters = new NavigationParameters("url=" + externalContentUrl.Replace("&", "[amp]"));
            _navigationService.NavigateAsync("ExternalWebContentPage", navParameters);
        }

        /// <summary>
        /// The link is passed unchanged under the "videoLink" key for VideoPlayerPage to read.
        /// </summary>
        private async void OpenVideoPlayer(string videoLink)
        {
            var navParameters = new NavigationParameters();
            navParameters.Add("videoLink", videoLink);
            await _navigationService.NavigateAsync("VideoPlayerPage", navParameters);
        }

        private async void OpenExternalContentInNativeBrowser(string url)
        {
            // Launching is marshalled to the main thread, since the event can be published from
            // another thread. A relative or malformed string opens nothing.
            await Device.InvokeOnMainThreadAsync(async () => {
                if (System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri))
                    await Xamarin.Essentials.Launcher.OpenAsync(uri);
            });
        }

        public void OnNavigatedFrom(INavigationParameters parameters)
        {
            
        }

        public void OnNavigatedTo(INavigationParameters parameters)
        {
            
        }

        public void OnNavigatingTo(INavigationParameters parameter)
        {
            // Without a "searchResultId" parameter nothing is loaded and the page stays empty.
            if (parameter != null && parameter.ContainsKey("searchResultId"))
            {
                var searchResultId = (string) parameter["searchResultId"];
                ArticleId = searchResultId;
                // While the page is open the carousel below leaves the article's link events to it.
                Application.Current.Properties["IsSearchResultDisplayPageOpen"] = true;
                ArticleHtml articleHtml = new ArticleHtml(searchResultId, _eventAggregator, _fileService);
                // Each qualifying navigation appends one more view; ContentView is never cleared
                // here, so repeated calls stack articles.
                ContentView.Add(articleHtml.LoadSelf());
            }
        }
    }
}
