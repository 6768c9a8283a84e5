using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BRINOFEN.Base;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Models.Enums;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.ViewModels;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using StandIn.Server;
using Xunit;

namespace JALBEREX.Tests
{
    /// <summary>
    /// The side menu, issue download from the menu, sharing an article and Manage downloads,
    /// through the app's own classes against the stand-in server. The screen's part (navigation and alerts) is the
    /// recording Shell below.
    /// </summary>
    [Collection("app")]
    public class MenuTests
    {
        static readonly string ContentDir = AppData.ContentDir;

        // The stand-in server's newest issue.
        const string March = "March 2024";

        /// <summary>Records navigation and answers alerts the way a user would.</summary>
        sealed class Shell : INavigationService, IPageDialogService, INavigationResult
        {
            /// <summary>
            /// Holds every navigation in call order: a page name, the string form of a Uri,
            /// "(back)" or "(root)". Tests read Single() or Last().
            /// </summary>
            public readonly List<string> Pages = new List<string>();
            public readonly List<string> Alerts = new List<string>();
            /// <summary>
            /// Every navigation reports success, and the Shell returns itself as the
            /// INavigationResult.
            /// </summary>
            public bool Success => true;
            public Exception Exception => null;
            public Task<INavigationResult> NavigateAsync(string name, INavigationParameters p = null, bool? modal = null, bool animated = true) { Pages.Add(name); return Task.FromResult<INavigationResult>(this); }
            public Task<INavigationResult> NavigateAsync(Uri uri, INavigationParameters p = null, bool? modal = null, bool animated = true) => NavigateAsync(uri.ToString(), p);
            public Task<INavigationResult> GoBackAsync(INavigationParameters p = null, bool? modal = null, bool animated = true) => NavigateAsync("(back)", p);
            public Task<INavigationResult> GoBackToRootAsync(INavigationParameters p = null) => NavigateAsync("(root)", p);
            /// <summary>
            /// Only the alert title is recorded. The two-button form below answers true, as if the
            /// user accepted, which is how the delete confirmation in Manage downloads gets
            /// through.
            /// </summary>
            public Task DisplayAlertAsync(string title, string message, string cancel) { Alerts.Add(title); return Task.CompletedTask; }
            public Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel) { Alerts.Add(title); return Task.FromResult(true); }
            /// <summary>
            /// Returns the cancel button, as if the user dismissed the sheet.
            /// </summary>
            public Task<string> DisplayActionSheetAsync(string title, string cancel, string destroy, params string[] buttons) => Task.FromResult(cancel);
        }

        /// <summary>
        /// The state of one test run. Whatever the content manager publishes on Events reaches the
        /// test's subscriptions, because the view models are built on the same aggregator.
        /// </summary>
        sealed class App : IAsyncDisposable
        {
            public string DataDir;
            public RunningServer Server;
            public Repository Repository;
            public readonly EventAggregator Events = new EventAggregator();
            public readonly Shell Shell = new Shell();
            public ContentManager ContentManager;

            /// <summary>
            /// Shell is passed twice, once as the navigation service and once as the dialog
            /// service.
            /// </summary>
            public MenuPageViewModel NewMenu() => new MenuPageViewModel(Shell, Repository, Events, Shell, new StringsManager(), ContentManager, new AnalyticsService(), new ErrorLog(Repository));

            /// <summary>
            /// Single throws if no issue, or more than one, has this name.
            /// </summary>
            public string IssueId(string name) => Repository.GetFoldersByQuery("SELECT * FROM Folder WHERE IsMasterFolder = 1").Single(f => f.Name == name).Id;

            /// <summary>
            /// Only the server is stopped; the data folder is left in place.
            /// </summary>
            public ValueTask DisposeAsync() => Server.DisposeAsync();
        }

        /// <summary>A first run: the server's initial pack lists the issues, none downloaded.</summary>
        static Task<App> FirstRun() => FirstRunIn(AppData.NewFolder());

        static async Task<App> FirstRunIn(string dataDir)
        {
            // Port 0 lets the server take any free port; the address it actually got is read from
            // Server.Url below.
            var app = new App { DataDir = dataDir, Server = await ServerHost.StartAsync("http://127.0.0.1:0", ContentDir), Repository = new Repository() };
            new MigrationManager(app.Repository).ExecuteMigrationScripts();
            // Points the app's content address at this run's server. The UPDATE only changes an
            // existing CDNUrl row, and it runs after the migrations.
            app.Repository.ExecuteSQLCommand($"UPDATE Settings SET Value = '{app.Server.Url}' WHERE [Key] = 'CDNUrl'");
            app.ContentManager = new ContentManager(app.Repository, app.Events, new AnalyticsService(), app.Shell, new ErrorLog(app.Repository));
            // The pack lists the issues without downloading any, so tests that need an issue's
            // articles call GetContent themselves.
            await app.ContentManager.DownloadInitialDataPack(ContentPublishingType.IssueBasedTOC);
            return app;
        }

        /// <summary>Waits for the app's fire-and-forget work; a time-out shows the app's error log.</summary>
        static async Task Until(Func<bool> condition, string what, Repository log)
        {
            // Checks every 50 ms. waited counts delays, not elapsed time, so the check fails after
            // 1200 delays plus however long the condition itself takes. A condition that becomes
            // true on its third check returns after two delays, about 100 ms.
            for (var waited = 0; !condition(); waited += 50)
            {
                if (waited >= 60000)
                {
                    // The app's error log is read only on a time-out, so the failure message shows
                    // what the background work logged.
                    var errors = (await log.GetErrorLogsAsync()).Select(e => e.ExceptionMessage + " " + e.StackTrace);
                    Assert.Fail("timed out waiting for " + what + "; error log: " + string.Join("\n", errors));
                }
                await Task.Delay(50);
            }
        }

        [Fact]
        public async Task MenuListsTheIssuesOpensADownloadedOneAndGoesBackToTheRoot()
        {
            await using var app = await FirstRun();
            // Only March is downloaded, so it opens into its contents while the other issues show
            // a download button.
            await app.ContentManager.GetContent(app.IssueId(March));
            var tapped = new List<string>();
            var menuOpen = new List<bool>();
            // Subscribed before the menu is built, so events from its first load are not missed.
            app.Events.GetEvent<MenuItemTappedEvent>().Subscribe(m => tapped.Add(m.NodeId));
            app.Events.GetEvent<ToggleMasterIsPresentedEvent>().Subscribe(menuOpen.Add);

            var menu = app.NewMenu();

            // One root: one "ALL ISSUES" section, expanded on start, newest issue first.
            await Until(() => menu.Categories.Count == 1 && menu.Categories[0].Count == 3, "the root section", app.Repository);
            var all = menu.Categories[0];
            Assert.Equal("ALL ISSUES", all.Key.Category.Title);
            Assert.Equal(new[] { March, "February 2024", "January 2024" }, all.Select(i => i.Title));
            Assert.True(all[0].IsDownloaded);
            Assert.True(all[1].ShowDownloadButton);

            // ExpandClicked toggles the section: the first call empties it and the second puts the
            // three issues back.
            menu.ExpandClicked.Execute(all);
            await Until(() => all.Count == 0, "the section to collapse", app.Repository);
            menu.ExpandClicked.Execute(all);
            await Until(() => all.Count == 3, "the section to expand", app.Repository);

            // A downloaded issue opens in the menu with its articles as rows.
            menu.ChildItemSelected.Execute(all.First(i => i.Title == March));
            // Its title is set once its rows are in.
            await Until(() => menu.MenuMode == MenuMode.FolderContent && menu.CanGoBack && menu.FolderTitle == "MARCH 2024", "the issue's contents", app.Repository);
            // Article rows are told apart from other rows by their MenuItemType.
            var article = menu.Categories.First(c => c.Key.Category.MenuItemType == MenuItemType.ArticleHtml);

            // An article tap publishes its node id and a ToggleMasterIsPresented false, which
            // closes the menu.
            menu.ItemClicked.Execute(article);
            Assert.Equal(new[] { article.Key.Category.Id }, tapped);
            Assert.Contains(false, menuOpen);

            menu.BackClicked.Execute(menu.PrevParentId);
            await Until(() => menu.MenuMode == MenuMode.Root && !menu.CanGoBack && menu.Categories.Count == 1, "the root menu", app.Repository);

            menu.GoToRootClicked.Execute(menu.RootNodeId);
            // Going to the root navigates by an absolute path to the carousel, with the root node
            // as a parameter.
            Assert.StartsWith("/MXMasterDetailPage/BaseNavigationPage/MasterCarousel?nodeId=", app.Shell.Pages.Last());
        }

        [Fact]
        public async Task DownloadFromTheMenuAsksForSignInThenDownloadsTheIssue()
        {
            await using var app = await FirstRun();
            // Every progress value is recorded: the download should reach 1.0 and then be reset to
            // 0.
            var progress = new List<double>();
            var homeRefreshed = 0;
            app.Events.GetEvent<CurrentDownloadProgressEvent>().Subscribe(progress.Add);
            // Counted so the wait can require exactly one home refresh per download.
            app.Events.GetEvent<UpdateRootTemplateAfterDownloadFromMenu>().Subscribe(() => homeRefreshed++);
            var menu = app.NewMenu();
            await Until(() => menu.Categories.Count == 1 && menu.Categories[0].Count == 3, "the root section", app.Repository);
            var issue = menu.Categories[0].First(i => i.Title == March);

            // Nobody signed in: the sign-in page opens and nothing is downloaded.
            menu.DownloadClicked.Execute(issue);
            await Until(() => app.Shell.Pages.Count > 0, "the sign-in page", app.Repository);
            // Single also checks that nothing else was navigated to.
            Assert.Equal("LoginWithInAppPurchasePage", app.Shell.Pages.Single());
            Assert.False(app.Repository.GetFolderIsDownloaded(issue.Id));

            app.Repository.SaveUserInfo(new AppUser { Id = "reader", IsCurrentUser = true, IsAuthorized = true, PermissionList = "" });
            menu.DownloadClicked.Execute(issue);

            await Until(() => homeRefreshed == 1 && !issue.ShowProgressBar, "the download", app.Repository);
            Assert.True(app.Repository.GetFolderIsDownloaded(issue.Id));
            Assert.True(issue.IsDownloaded);
            Assert.False(issue.ShowDownloadButton);
            Assert.Contains(1.0, progress);
            Assert.Equal(0, progress.Last());
            Assert.Empty(app.Shell.Alerts);
            Assert.NotEmpty(await app.Repository.GetChildStructureNodesAsync(issue.Id));
        }

        [Fact]
        public async Task AQueuedIssueThatFailsToDownloadOffersItsDownloadAgain()
        {
            await using var app = await FirstRun();
            app.Repository.SaveUserInfo(new AppUser { Id = "reader", IsCurrentUser = true, IsAuthorized = true, PermissionList = "" });
            var menu = app.NewMenu();
            await Until(() => menu.Categories.Count == 1 && menu.Categories[0].Count == 3, "the root section", app.Repository);
            var march = menu.Categories[0].First(i => i.Title == March);
            var february = menu.Categories[0].First(i => i.Title == "February 2024");

            // February is tapped while March's download shows 70 %, so it waits in the queue; the
            // phone loses its network as March's download ends, before the queued one starts.
            var februaryTapped = false;
            // Runs on each progress event. At exactly 0.7 it taps February once, then blocks the
            // publisher for up to 30 s until February shows as queued, so the queue holds it
            // before March's download goes on. At 1 it takes the network away, so the queued
            // download fails once it starts.
            Action<double> onProgress = progress =>
            {
                if (progress == 0.7 && !februaryTapped)
                {
                    februaryTapped = true;
                    menu.DownloadClicked.Execute(february);
                    System.Threading.SpinWait.SpinUntil(() => february.ShowQueuedIcon, TimeSpan.FromSeconds(30));
                }
                else if (progress == 1)
                {
                    Xamarin.Essentials.Connectivity.NetworkAccess = Xamarin.Essentials.NetworkAccess.None;
                }
            };
            // Prism's Subscribe holds the handler weakly by default; GC.KeepAlive at the end keeps
            // onProgress reachable for the whole download.
            app.Events.GetEvent<CurrentDownloadProgressEvent>().Subscribe(onProgress);
            try
            {
                menu.DownloadClicked.Execute(march);
                await Until(() => app.Shell.Alerts.Contains("No Connection") && !february.IsDownloaded, "the queued issue's failed download", app.Repository);
                var properties = Xamarin.Forms.Application.Current.Properties;
                // Waits until the queue is empty and no download is running, so restoring the
                // network in finally cannot let the queued download start late.
                await Until(() => !(bool)properties["IsDonloadingInProgress"] && ((List<string>)properties["DownloadsQueue"]).Count == 0, "the queue to empty", app.Repository);
            }
            finally
            {
                // Restored so later tests in the collection are not offline.
                Xamarin.Essentials.Connectivity.NetworkAccess = Xamarin.Essentials.NetworkAccess.Internet;
            }

            Assert.True(march.IsDownloaded);
            Assert.True(february.ShowDownloadButton);
            Assert.False(app.Repository.GetFolderIsDownloaded(february.Id));
            GC.KeepAlive(onProgress);
        }

        [Fact]
        public async Task SharingAnArticleHandsItsTitleAndTheShareTextToTheShareSheet()
        {
            await using var app = await FirstRun();
            var issueId = app.IssueId(March);
            await app.ContentManager.GetContent(issueId);
            // The issue's first article node, read once the issue is downloaded.
            var articleId = (await app.Repository.GetChildStructureNodesAsync(issueId)).First(n => n.TableName == "ArticleHtml").NodeId;
            // What the carousel's share button reads for the article on screen.
            var article = await app.Repository.GetArticleTitleAndShareLinkAsync(articleId);
            var shareSheet = new StringWriter();
            var console = Console.Out;
            // The share sheet prints its arguments to the console, so the console is captured for
            // the asserts and restored in finally.
            Console.SetOut(shareSheet);
            bool shared;
            try
            {
                shared = await new SharingService().Share(article.Name, article.WebLink);
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.True(shared);
            Assert.Contains($"title=\"{article.Name}\"", shareSheet.ToString());
            Assert.Contains("text=\"I saw this article on The JALBEREX app and thought you should see it.\"", shareSheet.ToString());
            Assert.Contains(" url=https://journal.example.org/2024-03/", shareSheet.ToString());
        }

        [Fact]
        public async Task ManageDownloadsDeletesAnIssueAfterTheConfirmation()
        {
            await using var app = await FirstRun();
            var issueId = app.IssueId(March);
            await app.ContentManager.GetContent(issueId);
            var images = new List<string>();
            foreach (var article in await app.Repository.GetChildStructureNodesAsync(issueId))
                images.AddRange((await app.Repository.GetArticleImagesAsync(article.NodeId)).Select(i => Path.Combine(app.DataDir, "Images", i.Location)));
            Assert.NotEmpty(images);
            Assert.All(images, f => Assert.True(File.Exists(f)));
            var menuReset = new List<bool>();
            app.Events.GetEvent<MenuResetEvent>().Subscribe(menuReset.Add);
            // Shell is passed twice, as the navigation service and as the dialog service.
            var page = new ManageLocalDownloadsViewModel(app.Shell, app.Repository, app.Events, app.Shell);

            // Navigating to the page loads the downloaded issues in the background.
            page.OnNavigatingTo(new NavigationParameters());
            // The title is set once the list is in.
            await Until(() => page.Title == "Manage Downloads", "the downloaded issue", app.Repository);
            Assert.Equal(March, Assert.Single(page.DownloadedItems).Name);

            // Delete asks for confirmation with a "Warning" alert, which the Shell accepts. The
            // issue's rows and image files are then removed, a MenuResetEvent carrying true is
            // published and the page goes back.
            page.DeleteSelectedItem.Execute(issueId);

            await Until(() => page.DownloadedItems.Count == 0, "the delete", app.Repository);
            Assert.Equal(new[] { "Warning" }, app.Shell.Alerts);
            Assert.False(app.Repository.GetFolderIsDownloaded(issueId));
            Assert.Empty(await app.Repository.GetChildStructureNodesAsync(issueId));
            Assert.All(images, f => Assert.False(File.Exists(f)));
            Assert.Equal(new[] { true }, menuReset);
            Assert.Equal("(back)", app.Shell.Pages.Last());
        }
    }
}
