// Stand-in for Prism.Forms: the page-tree helpers behind the navigation service (which page is
// on top, the detail of a MasterDetailPage/FlyoutPage, calling the navigation callbacks on a
// page and its view model). Used by PageNavigationService and the popups plug-in.
using System.Collections.Generic;
using System.Linq;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Prism.Navigation
{
    internal static class PageUtilities
    {
        public static Page MainPage => Application.Current?.MainPage;

        public static IReadOnlyList<Page> ModalStack =>
            MainPage?.Navigation.ModalStack ?? (IReadOnlyList<Page>)new Page[0];

        // In Xamarin.Forms 5 MasterDetailPage (which the app uses) is a FlyoutPage, and its
        // Master is the Flyout.
        public static bool IsFlyout(Page page)
        {
            return page is FlyoutPage;
        }

        public static Page GetDetail(Page page)
        {
            return (page as FlyoutPage)?.Detail;
        }

        public static void SetDetail(Page page, Page detail)
        {
            var flyout = (FlyoutPage)page;
            var replaced = flyout.Detail;
            flyout.Detail = detail;
            Destroy(replaced);
            flyout.IsPresented = false;
        }

        public static void HideMenu(Page page)
        {
            ((FlyoutPage)page).IsPresented = false;
        }

        // The MasterDetailPage/FlyoutPage whose menu (Master/Flyout) the page is, or null.
        public static Page FlyoutOfMenu(Page page)
        {
            if (page?.Parent is FlyoutPage flyout && flyout.Flyout == page)
                return flyout;
            return null;
        }

        // A page that holds other pages: it cannot be pushed onto a NavigationPage.
        public static bool IsContainer(Page page)
        {
            return page is NavigationPage || IsFlyout(page);
        }

        // The page the user sees inside a page structure (NavigationPage / MasterDetailPage).
        public static Page TopOf(Page page)
        {
            if (page is NavigationPage navigationPage)
                return navigationPage.CurrentPage == null ? page : TopOf(navigationPage.CurrentPage);
            if (IsFlyout(page))
            {
                var detail = GetDetail(page);
                return detail == null ? page : TopOf(detail);
            }
            return page;
        }

        // The top page of the app without popups: the last modal page, else the MainPage.
        public static Page TopWindow()
        {
            var modals = ModalStack;
            return modals.Count > 0 ? modals[modals.Count - 1] : MainPage;
        }

        public static Page TopPageBelowPopups()
        {
            var window = TopWindow();
            return window == null ? null : TopOf(window);
        }

        // The page the user sees: the top popup if any, else the top page below.
        public static Page VisiblePage()
        {
            var popups = PopupNavigation.Instance.PopupStack;
            return popups.Count > 0 ? popups[popups.Count - 1] : TopPageBelowPopups();
        }

        // The ancestor of the page that sits directly under the application (MainPage, a modal
        // page or a popup).
        public static Page RootOf(Page page)
        {
            while (page.Parent is Page parent)
                page = parent;
            return page;
        }

        public static bool IsShownPopup(Page page)
        {
            return page is PopupPage popup && PopupNavigation.Instance.PopupStack.Contains(popup);
        }

        static IEnumerable<object> Targets(Page page)
        {
            if (page == null)
                yield break;
            yield return page;
            // The page's own view model; a BindingContext inherited from the parent page is the
            // parent's view model, which gets its own calls.
            var context = page.BindingContext;
            if (context != null && !ReferenceEquals(context, page)
                && !(page.Parent is BindableObject parent && ReferenceEquals(parent.BindingContext, context)))
                yield return context;
        }

        public static void OnNavigatingTo(Page page, INavigationParameters parameters)
        {
            foreach (var target in Targets(page).ToList())
                (target as INavigatingAware)?.OnNavigatingTo(parameters);
        }

        public static void OnNavigatedTo(Page page, INavigationParameters parameters)
        {
            foreach (var target in Targets(page).ToList())
                (target as INavigatedAware)?.OnNavigatedTo(parameters);
        }

        // Destroy on the page, the pages it holds, and their view models.
        public static void Destroy(Page page)
        {
            if (page is NavigationPage navigationPage)
                foreach (var child in navigationPage.Navigation.NavigationStack.ToList())
                    Destroy(child);
            if (page is FlyoutPage flyout)
            {
                Destroy(flyout.Flyout);
                Destroy(flyout.Detail);
            }
            foreach (var target in Targets(page).ToList())
                (target as IDestructible)?.Destroy();
        }

        public static void OnNavigatedFrom(Page page, INavigationParameters parameters)
        {
            foreach (var target in Targets(page).ToList())
                (target as INavigatedAware)?.OnNavigatedFrom(parameters);
        }
    }
}
