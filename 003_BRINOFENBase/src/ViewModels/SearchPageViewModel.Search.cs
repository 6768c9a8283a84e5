/*
 * Runs a local article search for the search page. SearchAsync checks authorization and a
 * non-blank term, then DoSearchAsync queries the content repository, removes repeated titles and
 * sets the result list and summary text. A search that finds results stores its trimmed term in
 * the application properties. Choosing a result opens the display page for that result's id.
 */
using BRINOFEN.Base.Models;
using BRINOFEN.Base.Models.Util;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Navigation;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels
{
    public partial class SearchPageViewModel : BaseViewModel, IAuthorizableContent
    {
        public async Task SearchAsync(string searchTerm)
        {
            // Authorization is awaited first, so it runs even when the term is blank.
            if (await HandleUserAuthorizationAsync(string.Empty) && !string.IsNullOrWhiteSpace(searchTerm))
            {
                IsSearched = true;
                SearchQuery = searchTerm;

                // Any exception from the search is swallowed, and PushEvent still runs afterwards.
                try
                {
                    await DoSearchAsync(SearchQuery.Trim());
                }
                catch (Exception) { }

                PushEvent();
            }
        }

        private async Task DoSearchAsync(string searchTerm)
        {
            searchTerm = SearchQuery?.Trim();
            // The repository gets the untrimmed SearchQuery, while the summary and the stored
            // property use the trimmed text.
            var results = await _contentRepository.SearchLocalArticlesAsync(SearchQuery);
            var list = new ObservableCollection<SearchResultItem>();

            foreach (var result in results)
            {
                // The first item with each title is kept, so names A, B, A give two items.
                if (!list.Any(p => p.Title == result.Name))
                {
                    list.Add(new SearchResultItem() { Id = result.Id, Title = result.Name });
                }
            }

            SearchResults = list;
            if (list.Count > 0)
            {
                Application.Current.Properties["SearchTerm"] = searchTerm;
                SearchResultSummary = "Results for \"" + searchTerm + "\"";
            }
            else
            {
                SearchResultSummary = "No results found";
            }
        }

        public async Task DisplayResultAsync(SearchResultItem resultItem)
        {
            await _navigationService.NavigateAsync("SearchResultDisplayPage", new NavigationParameters($"searchResultId={resultItem.Id}"));
        }

        private async Task<bool> HandleUserAuthorizationAsync(string nodeId)
        {
            // A new AuthService is built on every call, using the view model's shared services.
            var authService = new AuthService(_contentRepository, _eventAggregator, _navigationService, _dialogService, _errorLog);
            var authorized = await authService.HandleUserAuthorizationAsync(nodeId);
            return authorized;
        }
    }
}
