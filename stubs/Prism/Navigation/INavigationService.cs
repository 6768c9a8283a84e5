// Stand-in for Prism.Forms: INavigationService, INavigationResult and the extension
// GetNavigationUriPath. Each page's view model receives its own navigation service, bound to
// that page; the app-level one (PrismApplication.NavigationService) is bound to no page.
// As in Prism, a failed navigation does not throw: the result carries the exception.
using System;
using System.Threading.Tasks;

namespace Prism.Navigation
{
    public interface INavigationResult
    {
        bool Success { get; }
        Exception Exception { get; }
    }

    internal sealed class NavigationResult : INavigationResult
    {
        public NavigationResult(Exception exception = null)
        {
            Exception = exception;
        }

        public bool Success => Exception == null;
        public Exception Exception { get; }
    }

    public interface INavigationService
    {
        // name: "Page", "A/B/C", "/A/B/C" (absolute: replaces the MainPage), "../Page",
        // optionally followed by "?key=value&key2=value2" (given to the last page).
        Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true);
        Task<INavigationResult> NavigateAsync(Uri uri, INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true);
        Task<INavigationResult> GoBackAsync(INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true);
        Task<INavigationResult> GoBackToRootAsync(INavigationParameters parameters = null);
    }

    public static class INavigationServiceExtensions
    {
        // The path of registered page names from the MainPage to this service's page, e.g.
        // "/MXMasterDetailPage/BaseNavigationPage/MasterCarousel"; a page shown modally is
        // followed by "?useModalNavigation=true".
        public static string GetNavigationUriPath(this INavigationService navigationService)
        {
            return ((PageNavigationService)navigationService).GetNavigationUriPath();
        }
    }
}
