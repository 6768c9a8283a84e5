// Stand-in for Prism.Forms (with Prism.Plugin.Popups): the page navigation service.
//
// Pages are found by the name they were registered under (RegisterForNavigation), created
// (parameterless constructor, else resolved from the container) and given their view model
// (Prism.Mvvm.ViewModelLocator) with a navigation service bound to the new page.
//
// NavigateAsync("/A/B/C?x=1"): absolute, the built page structure replaces the MainPage (and
// closes the popups). Relative "A/B": each name is placed relative to the page it follows,
// starting from this service's page:
//  - a PopupPage goes on the popup stack (Rg.Plugins.Popup.Services.PopupNavigation);
//  - a NavigationPage takes the names after it as its stack; a MasterDetailPage/FlyoutPage
//    takes the next name as its Detail;
//  - from a MasterDetailPage (or from its menu page) a NavigationPage replaces the Detail and
//    any other page is pushed onto the Detail's NavigationPage (replacing a Detail that is not
//    one); the menu is closed;
//  - from a page inside a NavigationPage (or the NavigationPage itself) a page is pushed onto it;
//  - a NavigationPage or MasterDetailPage, useModalNavigation: true, or a page with no
//    NavigationPage to go to is shown modally; with no MainPage yet it becomes the MainPage;
//  - from a popup, navigation goes on from the page below the popups;
//  - "../X": X is pushed in place of this page (which is removed), one page per "..";
//  - "NavigationPage/SomePopup" shows only the popup.
// The query "?a=1&b=2" goes to the last page; the parameters passed go to every new page.
// Callbacks: OnNavigatingTo(parameters) on each new page before it is shown; then
// OnNavigatedFrom on the page that was visible, then OnNavigatedTo on each new page.
//
// GoBackAsync: a popup is removed from the popup stack; else the top page of this page's
// NavigationPage is popped; else this page's modal window is popped. OnNavigatedFrom on the page
// left, OnNavigatedTo (with the parameters) on the page that shows again.
// A back press handled by Xamarin.Forms itself (NavigationPage pop, modal pop) or a popup
// closed straight on the popup stack (PopupNavigation.Instance.PopAsync) runs the same callbacks
// with empty parameters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Prism.Ioc;
using Prism.Mvvm;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Prism.Navigation
{
    public class PageNavigationService : INavigationService
    {
        static readonly ConditionalWeakTable<Page, PageNavigationService> _servicesByPage =
            new ConditionalWeakTable<Page, PageNavigationService>();
        static readonly ConditionalWeakTable<NavigationPage, object> _watchedNavigationPages =
            new ConditionalWeakTable<NavigationPage, object>();
        // Pages this service is popping itself, so the Popped handlers leave them alone.
        static readonly HashSet<Page> _poppedByService = new HashSet<Page>();

        readonly UnityContainerExtension _container;

        static PageNavigationService()
        {
            PopupNavigation.Instance.Popped += OnPopupPopped;
        }

        public PageNavigationService(UnityContainerExtension container, Page page)
        {
            _container = container;
            Page = page;
        }

        // The page this service navigates from; null for the app-level service.
        public Page Page { get; private set; }

        // The navigation service bound to a page (made on first request).
        internal static PageNavigationService ForPage(UnityContainerExtension container, Page page)
        {
            return _servicesByPage.GetValue(page, p => new PageNavigationService(container, p));
        }

        public Task<INavigationResult> NavigateAsync(Uri uri, INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true)
        {
            var target = uri.IsAbsoluteUri ? uri.PathAndQuery : uri.OriginalString;
            return NavigateAsync(target, parameters, useModalNavigation, animated);
        }

        public async Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true)
        {
            try
            {
                await NavigateInternal(name, parameters, useModalNavigation, animated);
                return new NavigationResult();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"[Prism] NavigateAsync(\"{name}\") failed: {e}");
                return new NavigationResult(e);
            }
        }

        public async Task<INavigationResult> GoBackAsync(INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true)
        {
            try
            {
                await GoBackInternal(parameters ?? new NavigationParameters(), useModalNavigation, animated);
                return new NavigationResult();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"[Prism] GoBackAsync failed: {e.Message}");
                return new NavigationResult(e);
            }
        }

        public async Task<INavigationResult> GoBackToRootAsync(INavigationParameters parameters = null)
        {
            try
            {
                parameters = parameters ?? new NavigationParameters();
                var navigationPage = NavigationPageOf(StartPage());
                if (navigationPage == null || navigationPage.Navigation.NavigationStack.Count < 2)
                    throw new InvalidOperationException("There is no page to go back to.");

                var removed = navigationPage.Navigation.NavigationStack.Skip(1).Reverse().ToList();
                await navigationPage.PopToRootAsync();
                foreach (var page in removed)
                    PageUtilities.OnNavigatedFrom(page, parameters);
                PageUtilities.OnNavigatedTo(navigationPage.CurrentPage, parameters);
                return new NavigationResult();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"[Prism] GoBackToRootAsync failed: {e.Message}");
                return new NavigationResult(e);
            }
        }

        // ---- navigating forward ----

        sealed class NewPage
        {
            public Page Page;
            public INavigationParameters Parameters;
        }

        async Task NavigateInternal(string target, INavigationParameters parameters, bool? useModalNavigation, bool animated)
        {
            if (string.IsNullOrWhiteSpace(target))
                throw new ArgumentException("No page name to navigate to.");

            string query = null;
            int questionMark = target.IndexOf('?');
            if (questionMark >= 0)
            {
                query = target.Substring(questionMark + 1);
                target = target.Substring(0, questionMark);
            }
            bool absolute = target.StartsWith("/");
            var names = target.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (names.Count == 0)
                throw new ArgumentException("No page name to navigate to.");

            INavigationParameters ParametersFor(int index)
            {
                var result = new NavigationParameters(index == names.Count - 1 ? query : null);
                if (parameters != null)
                    foreach (var entry in parameters)
                        result.Add(entry.Key, entry.Value);
                return result;
            }

            var left = PageUtilities.VisiblePage();
            var created = new List<NewPage>();
            int next = 0;
            Page from;

            if (absolute || (Page == null && PageUtilities.MainPage == null))
            {
                if (names[0] == "..")
                    throw new ArgumentException("An absolute navigation cannot start with \"..\".");
                var root = CreatePage(names[next], ParametersFor(next), created);
                next++;
                next = await Fill(root, names, next, ParametersFor, created);

                // The new structure replaces everything shown: popups, modal pages, MainPage.
                foreach (var popup in PopupNavigation.Instance.PopupStack.Reverse())
                    await RemovePopupQuietly(popup, false);
                while (PageUtilities.ModalStack.Count > 0)
                    await PopModalQuietly(false);
                var replaced = Application.Current.MainPage;
                Application.Current.MainPage = root;
                PageUtilities.Destroy(replaced);
                from = PageUtilities.TopOf(root);
            }
            else
            {
                from = Page ?? PageUtilities.TopWindow();

                int goBackCount = 0;
                while (next < names.Count && names[next] == "..")
                {
                    goBackCount++;
                    next++;
                }
                if (next == names.Count)
                    throw new ArgumentException("\"..\" must be followed by a page name.");

                // The pages "../" removes: this page and those below it on its NavigationPage.
                var toRemove = new List<Page>();
                if (goBackCount > 0)
                {
                    var navigationPage = from.Parent as NavigationPage
                        ?? throw new InvalidOperationException("\"..\" needs a page inside a NavigationPage.");
                    var stack = navigationPage.Navigation.NavigationStack.ToList();
                    int index = stack.IndexOf(from);
                    for (int i = 0; i < goBackCount && index - i >= 0; i++)
                        toRemove.Add(stack[index - i]);
                }

                (from, next) = await Place(from, names, next, ParametersFor, created, useModalNavigation, animated);

                foreach (var page in toRemove)
                    if (page.Parent is NavigationPage owner && owner.CurrentPage != page)
                        owner.Navigation.RemovePage(page);
            }

            // Names left over (after a page that takes no more) go on from the last new page.
            while (next < names.Count)
                (from, next) = await Place(from, names, next, ParametersFor, created, useModalNavigation, animated);

            var navigatedParameters = parameters ?? new NavigationParameters();
            if (left != null && !created.Any(c => c.Page == left))
                PageUtilities.OnNavigatedFrom(left, navigatedParameters);
            foreach (var page in created)
                PageUtilities.OnNavigatedTo(page.Page, page.Parameters);
        }

        // Creates the page for names[index] (and the pages it takes), places it relative to
        // "from", and returns the page to go on from and the index of the next name.
        async Task<(Page, int)> Place(Page from, List<string> names, int index, Func<int, INavigationParameters> parametersFor,
            List<NewPage> created, bool? useModalNavigation, bool animated)
        {
            var page = CreatePage(names[index], parametersFor(index), created);
            index++;

            if (page is PopupPage popup)
            {
                await PopupNavigation.Instance.PushAsync(popup, animated);
                return (popup, index);
            }

            index = await Fill(page, names, index, parametersFor, created);

            // "NavigationPage/SomePopup": the popup cannot go inside the NavigationPage, which
            // would be shown empty; only the popup is shown.
            if (page is NavigationPage emptyNavigationPage && emptyNavigationPage.Navigation.NavigationStack.Count == 0
                && index < names.Count && typeof(PopupPage).IsAssignableFrom(PageType(names[index])))
            {
                created.RemoveAll(c => c.Page == page);
                return (from, index);
            }

            // Navigation from a popup goes on from the page below the popups; from a menu page,
            // from its MasterDetailPage.
            if (from is PopupPage)
                from = PageUtilities.TopPageBelowPopups();
            from = PageUtilities.FlyoutOfMenu(from) ?? from;

            if (from == null)
            {
                Application.Current.MainPage = page;
            }
            else if (useModalNavigation == true)
            {
                await PushModal(from, page, animated);
            }
            else if (PageUtilities.IsFlyout(from))
            {
                var detail = PageUtilities.GetDetail(from);
                if (!PageUtilities.IsContainer(page) && detail is NavigationPage detailNavigation)
                {
                    await Push(detailNavigation, page, animated);
                    PageUtilities.HideMenu(from);
                }
                else
                {
                    PageUtilities.SetDetail(from, page);
                }
            }
            else
            {
                var navigationPage = from as NavigationPage ?? from.Parent as NavigationPage;
                if (navigationPage != null && !PageUtilities.IsContainer(page))
                    await Push(navigationPage, page, animated);
                else
                    await PushModal(from, page, animated);
            }

            return (PageUtilities.TopOf(page), index);
        }

        // A NavigationPage takes the following names as its stack; a MasterDetailPage the next
        // name as its Detail. Returns the index of the first name not taken.
        async Task<int> Fill(Page page, List<string> names, int index, Func<int, INavigationParameters> parametersFor, List<NewPage> created)
        {
            if (page is NavigationPage navigationPage)
            {
                while (index < names.Count && names[index] != "..")
                {
                    var type = PageType(names[index]);
                    if (typeof(PopupPage).IsAssignableFrom(type) || typeof(NavigationPage).IsAssignableFrom(type)
                        || typeof(FlyoutPage).IsAssignableFrom(type))
                        break;
                    var child = CreatePage(names[index], parametersFor(index), created);
                    index++;
                    await navigationPage.PushAsync(child, false);
                }
            }
            else if (PageUtilities.IsFlyout(page) && index < names.Count && names[index] != "..")
            {
                if (typeof(PopupPage).IsAssignableFrom(PageType(names[index])))
                    return index;
                var detail = CreatePage(names[index], parametersFor(index), created);
                index++;
                index = await Fill(detail, names, index, parametersFor, created);
                PageUtilities.SetDetail(page, detail);
            }
            return index;
        }

        Type PageType(string name)
        {
            return _container.GetPageType(name)
                ?? throw new InvalidOperationException($"No page is registered for navigation under the name \"{name}\".");
        }

        Page CreatePage(string name, INavigationParameters parameters, List<NewPage> created)
        {
            var type = PageType(name);
            var service = new PageNavigationService(_container, null);

            Page page;
            if (type.GetConstructor(Type.EmptyTypes) != null)
            {
                try
                {
                    page = (Page)Activator.CreateInstance(type);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }
            }
            else
            {
                page = (Page)_container.ResolveWithNavigationService(type, service);
            }

            if (!_servicesByPage.TryGetValue(page, out _))
            {
                service.Page = page;
                _servicesByPage.Add(page, service);
            }
            if (ViewModelLocator.GetAutowireViewModel(page) == null)
                ViewModelLocator.SetAutowireViewModel(page, true);
            if (page is NavigationPage navigationPage)
                WatchSystemBack(navigationPage);

            PageUtilities.OnNavigatingTo(page, parameters);
            created.Add(new NewPage { Page = page, Parameters = parameters });
            return page;
        }

        static async Task Push(NavigationPage navigationPage, Page page, bool animated)
        {
            WatchSystemBack(navigationPage);
            await navigationPage.PushAsync(page, animated);
        }

        // On the page navigated from, as Prism does: from a page not yet placed (its OnNavigatingTo
        // during an absolute navigation), Xamarin.Forms holds the modal page until that page is placed.
        static async Task PushModal(Page from, Page page, bool animated)
        {
            await from.Navigation.PushModalAsync(page, animated);
        }

        // ---- going back ----

        // The page this service stands on; the app-level service stands on the visible page.
        Page StartPage()
        {
            var page = Page ?? PageUtilities.VisiblePage();
            if (page == null)
                throw new InvalidOperationException("There is no page.");
            return page;
        }

        static NavigationPage NavigationPageOf(Page page)
        {
            page = PageUtilities.FlyoutOfMenu(page) ?? page;
            if (PageUtilities.IsFlyout(page))
                page = PageUtilities.GetDetail(page);
            return page as NavigationPage ?? page?.Parent as NavigationPage;
        }

        async Task GoBackInternal(INavigationParameters parameters, bool? useModalNavigation, bool animated)
        {
            var page = StartPage();

            if (page is PopupPage popup)
            {
                if (!PageUtilities.IsShownPopup(popup))
                    throw new InvalidOperationException("The popup is no longer shown.");
                await RemovePopupQuietly(popup, animated);
                PageUtilities.OnNavigatedFrom(popup, parameters);
                PageUtilities.OnNavigatedTo(PageUtilities.VisiblePage(), parameters);
                return;
            }

            var navigationPage = NavigationPageOf(page);
            if (useModalNavigation != true && navigationPage != null && navigationPage.Navigation.NavigationStack.Count > 1)
            {
                var leaving = navigationPage.CurrentPage;
                _poppedByService.Add(leaving);
                try
                {
                    await navigationPage.PopAsync(animated);
                    PageUtilities.Destroy(leaving);
                }
                finally
                {
                    _poppedByService.Remove(leaving);
                }
                PageUtilities.OnNavigatedFrom(leaving, parameters);
                PageUtilities.OnNavigatedTo(navigationPage.CurrentPage, parameters);
                return;
            }

            var window = PageUtilities.RootOf(PageUtilities.FlyoutOfMenu(page) ?? page);
            if (PageUtilities.ModalStack.Contains(window))
            {
                var modals = PageUtilities.ModalStack;
                var leavingPage = PageUtilities.TopOf(modals[modals.Count - 1]);
                await PopModalQuietly(animated);
                PageUtilities.OnNavigatedFrom(leavingPage, parameters);
                PageUtilities.OnNavigatedTo(PageUtilities.TopPageBelowPopups(), parameters);
                return;
            }

            throw new InvalidOperationException("There is no page to go back to.");
        }

        // Pops the top modal page without the system-back callbacks (the caller runs its own).
        static async Task PopModalQuietly(bool animated)
        {
            var modals = PageUtilities.ModalStack;
            var top = modals[modals.Count - 1];
            _poppedByService.Add(top);
            try
            {
                await Application.Current.MainPage.Navigation.PopModalAsync(animated);
            }
            finally
            {
                _poppedByService.Remove(top);
            }
        }

        // Removes a popup without the back-press callbacks (the caller runs its own).
        internal static async Task RemovePopupQuietly(PopupPage popup, bool animated)
        {
            _poppedByService.Add(popup);
            try
            {
                await PopupNavigation.Instance.RemovePageAsync(popup, animated);
            }
            finally
            {
                _poppedByService.Remove(popup);
            }
        }

        // ---- back presses that Xamarin.Forms (or the popup stack) handles itself ----

        static void WatchSystemBack(NavigationPage navigationPage)
        {
            if (_watchedNavigationPages.TryGetValue(navigationPage, out _))
                return;
            _watchedNavigationPages.Add(navigationPage, null);
            navigationPage.Popped += (sender, e) =>
            {
                if (_poppedByService.Contains(e.Page))
                    return;
                var parameters = new NavigationParameters();
                PageUtilities.OnNavigatedFrom(e.Page, parameters);
                PageUtilities.OnNavigatedTo(navigationPage.CurrentPage, parameters);
            };
        }

        // Hooked to Application.ModalPopped by PrismApplication.
        internal static void OnModalPopped(object sender, ModalPoppedEventArgs e)
        {
            if (_poppedByService.Contains(e.Modal))
                return;
            var parameters = new NavigationParameters();
            PageUtilities.OnNavigatedFrom(PageUtilities.TopOf(e.Modal), parameters);
            PageUtilities.OnNavigatedTo(PageUtilities.TopPageBelowPopups(), parameters);
        }

        // A popup closed without this service (back press: PopupNavigation.Instance.PopAsync).
        static void OnPopupPopped(object sender, Rg.Plugins.Popup.Events.PopupNavigationEventArgs e)
        {
            if (_poppedByService.Contains(e.Page))
                return;
            var parameters = new NavigationParameters();
            PageUtilities.OnNavigatedFrom(e.Page, parameters);
            PageUtilities.OnNavigatedTo(PageUtilities.VisiblePage(), parameters);
        }

        // ---- GetNavigationUriPath ----

        internal string GetNavigationUriPath()
        {
            var parts = new List<string>();
            var main = PageUtilities.MainPage;
            if (main != null && !AddPath(main, parts, false))
            {
                foreach (var modal in PageUtilities.ModalStack)
                    if (AddPath(modal, parts, true))
                        break;
            }
            return "/" + string.Join("/", parts);
        }

        // Adds the names of a page structure, stopping at this service's page.
        bool AddPath(Page page, List<string> parts, bool modal)
        {
            parts.Add(_container.GetPageName(page.GetType()) + (modal ? "?useModalNavigation=true" : ""));
            if (page == Page)
                return true;

            if (page is NavigationPage navigationPage)
            {
                foreach (var child in navigationPage.Navigation.NavigationStack)
                {
                    parts.Add(_container.GetPageName(child.GetType()));
                    if (child == Page)
                        return true;
                }
            }
            else if (PageUtilities.IsFlyout(page) && PageUtilities.GetDetail(page) != null)
            {
                return AddPath(PageUtilities.GetDetail(page), parts, false);
            }
            return false;
        }
    }
}
