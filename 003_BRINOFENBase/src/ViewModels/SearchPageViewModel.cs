using BRINOFEN.Base.Events;
using BRINOFEN.Base.Models;
using BRINOFEN.Base.Models.Analytic;
using BRINOFEN.Base.Models.Comment;
using BRINOFEN.Base.Models.Util;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using BRINOFEN.Base.Views.MasterDetailRoot;
using BRINOFEN.Base.Views.Pages.Shared;
using BRINOFEN.Base.Models.Structure;
using Xamarin.Forms;
using BRINOFEN.Base.Models.Profile;

namespace BRINOFEN.Base.ViewModels
{
    public class SearchPageViewModel : BaseViewModel, IAuthorizableContent
    {    
        public const string PAGE_NAME = "SearchPage";
        private readonly IEventAggregator _eventAggregator;
        private readonly IAnalytics _analytics;
        private readonly Repository _contentRepository;
        private readonly IPageDialogService _dialogService;
        private readonly IErrorLog _errorLog;

        public DelegateCommand<SearchResultItem> ItemClicked { get; set; }
        public DelegateCommand ClosePage { get; set; }

        public List<SearchResultItem> ResultItems { get; set; }

        private bool _isSearched;
        public bool IsSearched
        {
            set { SetProperty(ref _isSearched, value); }
            get { return _isSearched; }
        }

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

            SearchResults = new ObservableCollection<SearchResultItem>();

            ClosePage = new DelegateCommand(DoClosePage);
            Search = new DelegateCommand<string>(DoSearch);

            ItemClicked = new DelegateCommand<SearchResultItem>(DoItemClicked);
            Title = "Search";
        }

        public async void DoSearch(string searchTerm)
        {
            try
            {
                await DoSearchAsync(searchTerm);
            }
            catch (Exception e)
            {
                var ex = new Exception("SearchPageViewModel " + e.Message);
                _errorLog.SendError(ex, 1200838);
            }
        }

        public async Task DoSearchAsync(string searchTerm)
        {
            SearchQuery = searchTerm;
            if (SearchQuery == "")
            {
                return;
            }

            IsSearched = false;
            var results = await _contentRepository.GetAndSearchContentForQuery(SearchQuery);

            //bug where ipad updating property causes all capitalized strings 
            //to change to title case. 
            foreach (var result in results)
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                {
                    result.Name = result.Name.ToLower();
                }

                result.Name = result.Name.Trim();


                result.Description = result.Description.ToLower().Trim().Replace(".<p>Contains:", ". Contains: ").
                        Replace("<p>Contains:", "Contains: ").
                        Replace("<p>", "").Replace("</p>", "");
            }

            SearchResults = new ObservableCollection<SearchResultItem>(results);

            SearchResultSummary = "Search returned " + SearchResults.Count + " results";
            PushEvent();

        }

        private void DoClosePage()
        {
            //Need to clear text here
            Application.Current.Properties["SearchTerm"] = string.Empty;
            _navigationService.GoBackAsync();
        }

        private async void DoItemClicked(SearchResultItem resultItem)
        {
            try
            {
                ArticleHtml result =
                                        _contentRepository.GetHtmlForArticleHeader(resultItem.Id);
                if (result != null)
                {
                    ArticlePage article = new ArticlePage(result.Name, result.Id, result.ExternalId, result.Parent, resultItem.Description); ;
                    GlobalT.CURR_ID = result.Id;
                    await _navigationService.NavigateAsync(nameof(ArticlePage), article.ToNavigationParams());
                }
                else
                {
                    GlobalT.CURRENT_SEARCH_RESULTS = SearchResults;

                    await _navigationService.NavigateAsync(nameof(FolderListPage),
                        new NavigationParameters { { MasterDetailRootVMConst.SEARCH_RESULT_SELECTION, resultItem } });
                }
            }
            catch (Exception e)
            {
                var ex = new Exception("SearchPageViewModel " + e.Message);
                _errorLog.SendError(ex, 12008341);
                await _dialogService.DisplayAlertAsync("Open failed", "Sorry, but that item can not be found. Please contact support with information about the item.", "Ok");
            }
        }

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



        public async Task<bool> HandleUserAuthorizationAsync(string nodeId)
        {
            bool hasAccess = false;
            bool isAuth = await _contentRepository.CheckAuthStatus();
            if (isAuth)
            {
                ArticleHtml result = _contentRepository.GetHtmlForArticleHeader(int.Parse(nodeId));
                if (result != null)
                {
                    int userGroup = _contentRepository.GetSubscribedGroup();
                    if (result.RestrictedAccess == 1)
                    {
                        int requiredGroup = result.SubscriptionId;
                        if (requiredGroup == userAuthLvls.SUBS_FREE_ACCESS)
                        {
                            hasAccess = true;
                        }
                        else
                        {
                            if (userGroup == userAuthLvls.SUBS_BASIC)
                            {
                                if (requiredGroup == userAuthLvls.SUBS_BASIC || requiredGroup == userAuthLvls.SUBS_BASIC_TIER2)
                                {
                                    hasAccess = true;
                                }
                                else
                                {
                                    hasAccess = false;
                                }
                            }
                            else if (userGroup == userAuthLvls.SUBS_BASIC_TIER2)
                            {
                                
                                    hasAccess = false;
                                
                            }
                            else if (userGroup == userAuthLvls.SUBS_PREMIUM)
                            {
                                if (requiredGroup == userAuthLvls.SUBS_BASIC || requiredGroup == userAuthLvls.SUBS_BASIC_TIER2
                                    || requiredGroup == userAuthLvls.SUBS_PREMIUM)
                                {
                                    hasAccess = true;
                                }
                                else if (requiredGroup == userAuthLvls.SUBS_SMSF_ADD_ON)
                                {
                                    if (_contentRepository.GetCurrentUserSuperGroup() == "SMSF")
                                    {
                                        hasAccess = true;
                                    }
                                    else
                                    {
                                        hasAccess = false;
                                    }
                                }
                                else if (requiredGroup == userAuthLvls.SUBS_FINANCIAL_PLANNER)
                                {
                                    if (_contentRepository.GetCurrentUserSuperGroup() == "FinancialPlanner")
                                    {
                                        hasAccess = true;
                                    }
                                    else
                                    {
                                        hasAccess = false;
                                    }
                                }
                            }
                            else if (userGroup == userAuthLvls.SUBS_PREMIUM_INDIVIDUAL)
                            {
                                if (requiredGroup == userAuthLvls.SUBS_BASIC || requiredGroup == userAuthLvls.SUBS_BASIC_TIER2
                                    || requiredGroup == userAuthLvls.SUBS_PREMIUM_INDIVIDUAL)
                                {
                                    hasAccess = true;
                                }
                                else if (requiredGroup == userAuthLvls.SUBS_SMSF_ADD_ON)
                                {
                                    if (_contentRepository.GetCurrentUserSuperGroup() == "SMSF")
                                    {
                                        hasAccess = true;
                                    }
                                    else
                                    {
                                        hasAccess = false;
                                    }
                                }
                                else if (requiredGroup == userAuthLvls.SUBS_FINANCIAL_PLANNER)
                                {
                                    if (_contentRepository.GetCurrentUserSuperGroup() == "FinancialPlanner")
                                    {
                                        hasAccess = true;
                                    }
                                    else
                                    {
                                        hasAccess = false;
                                    }
                                }
                            }
                            else if (userGroup == userAuthLvls.SUBS_READONLY_TOKEN)
                            {
                                if (requiredGroup == userAuthLvls.SUBS_BASIC || requiredGroup == userAuthLvls.SUBS_BASIC_TIER2
                                    || requiredGroup == userAuthLvls.SUBS_PREMIUM)
                                {
                                    hasAccess = true;
                                }
                                else if (requiredGroup == userAuthLvls.SUBS_SMSF_ADD_ON)
                                {
                                    if (_contentRepository.GetCurrentUserSuperGroup() == "SMSF")
                                    {
                                        hasAccess = true;
                                    }
                                    else
                                    {
                                        hasAccess = false;
                                    }
                                }
                                else if (requiredGroup == userAuthLvls.SUBS_FINANCIAL_PLANNER)
                                {
                                    if (_contentRepository.GetCurrentUserSuperGroup() == "FinancialPlanner")
                                    {
                                        hasAccess = true;
                                    }
                                    else
                                    {
                                        hasAccess = false;
                                    }
                                }
                            }
                            else
                            {
                                hasAccess = false;
                            }
                        }
                    }
                    else
                    {
                        hasAccess = true;
                    }
                }
            }
            else
            {
                hasAccess = false;
            }

            return hasAccess;
        }
    }
}
