/*
 * Runs the search page. The Search command passes the entered term to DoSearch, which awaits
 * SearchAsync and logs any exception instead of letting it escape the async void handler. Results
 * go out through notifying properties, and ItemClicked hands a tapped SearchResultItem to
 * DisplayResultAsync. ClosePage clears the stored SearchTerm in application properties before it
 * navigates back.
 */
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Models;
using BRINOFEN.Base.Models.Analytic;
using BRINOFEN.Base.Models.Util;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Services.Interfaces;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using BRINOFEN.Base.Models.Structure;
using Xamarin.Forms;
using BRINOFEN.Base.Models.Profile;

namespace BRINOFEN.Base.ViewModels
{
    public partial class SearchPageViewModel : BaseViewModel, IAuthorizableContent
    {    
        public const string PAGE_NAME = "SearchPage";
        private readonly IEventAggregator _eventAggregator;
        private readonly IAnalytics _analytics;
        private readonly Repository _contentRepository;
        private readonly IPageDialogService _dialogService;
        private readonly IErrorLog _errorLog;

        public DelegateCommand<SearchResultItem> ItemClicked { get; set; }
        public DelegateCommand ClosePage { get; set; }

        /// <summary>
        /// A plain auto-property without change notification, unlike SearchResults, so reassigning
        /// it does not refresh bindings.
        /// </summary>
        public List<SearchResultItem> ResultItems { get; set; }

        private bool _isSearched;
        public bool IsSearched
        {
            set { SetProperty(ref _isSearched, value); }
            get { return _isSearched; }
        }

        /// <summary>
        /// Receives the term as the command parameter rather than reading SearchQuery.
        /// </summary>
        public DelegateCommand<string> Search { get; set; }

        private string _searchQuery;
        public string SearchQuery
        {
            set { SetProperty(ref _searchQuery, value); }
            get { return _searchQuery; }
        }

        private string _searchResultSummary;
        public string SearchResultSummary
        {
            set { SetProperty(ref _searchResultSummary, value); }
            get { return _searchResultSummary; }
        }

        private string _inputSearchQuery;
        public string InputSearchQuery
        {
            set { SetProperty(ref _inputSearchQuery, value); }
            get { return _inputSearchQuery; }
        }

        /// <summary>
        /// An ObservableCollection tells the view about each add and remove, not only about
        /// reassignment.
        /// </summary>
        private ObservableCollection<SearchResultItem> _searchResults;
        public ObservableCollection<SearchResultItem> SearchResults
        {
            set { SetProperty(ref _searchResults, value); }
            get { return _searchResults; }
        }

        public SearchPageViewModel(INavigationService navigationService,
            Repository contentRepository,
            IEventAggregator eventAggregator, IAnalytics analytics,
            IPageDialogService dialogService,
            IErrorLog errorLog)
            : base(navigationService)
        {
            _contentRepository = contentRepository;
            _eventAggregator = eventAggregator;
            _analytics = analytics;
            _dialogService = dialogService;
            _errorLog = errorLog;

            // Created up front so bindings see an empty collection, not null, before the first
            // search.
            SearchResults = new ObservableCollection<SearchResultItem>();

            ClosePage = new DelegateCommand(DoClosePage);
            Search = new DelegateCommand<string>(DoSearch);

            // The tapped item arrives as the command parameter. The command does not observe the
            // async lambda's task.
            ItemClicked = new DelegateCommand<SearchResultItem>(async resultItem => await DisplayResultAsync(resultItem));
            Title = "Search";
        }

        /// <summary>
        /// This is async void because it is a command target. The catch here is what stops a
        /// SearchAsync failure from escaping into the synchronization context.
        /// </summary>
        public async void DoSearch(string searchTerm)
        {
            try
            {
                await SearchAsync(searchTerm);
            }
            catch (Exception e)
            {
                // Only the message is kept, prefixed with the class name. A failure with message
                // "timeout" is logged as "SearchPageViewModel timeout".
                _errorLog.LogError(new Exception("SearchPageViewModel " + e.Message));
            }
        }

        private void DoClosePage()
        {
            //Need to clear text here
            Application.Current.Properties["SearchTerm"] = string.Empty;
            // The navigation task is not awaited. The SearchTerm property is already cleared
            // before navigation starts.
            _navigationService.GoBackAsync();
        }

        /// <summary>
        /// Reports SearchQuery rather than a parameter, so SearchQuery must already hold the term
        /// when this runs.
        /// </summary>
        private void PushEvent()
        {
            var userAction = new AnalyticsEvent
            {
                Key = "search",
                Value = SearchQuery,
                UserInfoKey = "user_authentication_id",
                UserInfoValue = _contentRepository.GetCurrentUserId()
            };

            _analytics.PushSearchEvent(userAction);
        }
    }
}
