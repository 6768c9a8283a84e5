/*
 * Tests search, the search result page, settings, help and the rate prompt, mostly by building the
 * app's view models directly against a repository migrated in a fresh folder and a server started
 * in process. Shell implements Prism's navigation and dialog services by recording page names and
 * alert titles, so navigation is checked as strings. FirstRun starts the server, runs the
 * migrations, points the CDNUrl setting at the server, downloads the initial data pack and January
 * 2024, and stores a signed-in reader; Run bundles these for one test and stops the server when
 * disposed. Until polls conditions that view models satisfy asynchronously. The reset and
 * rate-prompt counting tests start the app on the phone harness instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BRINOFEN.Base;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Infrastructure;
using BRINOFEN.Base.Models.Enums;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.ViewModels;
using BRINOFEN.Base.ViewModels.Auxiliary;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation;
using Prism.Services;
using Prism.Unity;
using StandIn.Server;
using Xamarin.Forms;
using Xunit;

namespace JALBEREX.Tests
{
    /// <summary>
    /// Search, the search result page, settings, help and the rate-app prompt, through the app's
    /// view models against the stand-in server; the rate prompt's counting and the reset through
    /// the app on the phone stand-in. The screen's part (navigation and alerts) is the recording Shell below.
    /// </summary>
    [Collection("app")]
    public class SearchSettingsHelpTests
    {
        static readonly string ContentDir = AppData.ContentDir;

        // Two articles of the January 2024 issue hold this word.
        const string Word = "antibiotics";
        /// <summary>
        /// Kept in alphabetical order because the search test compares it with the result titles
        /// sorted.
        /// </summary>
        static readonly string[] WordArticles = { "Community-acquired pneumonia: severity scoring", "Managing acute bronchiolitis in infants" };

        /// <summary>Records navigation (name and parameters) and accepts every alert.</summary>
        sealed class Shell : INavigationService, IPageDialogService, INavigationResult
        {
            /// <summary>
            /// One entry per navigation in call order; going back is recorded as "(back)" and to
            /// the root as "(root)".
            /// </summary>
            public readonly List<string> Pages = new List<string>();
            public readonly List<string> Alerts = new List<string>();
            /// <summary>
            /// Shell is its own navigation result, which reports success.
            /// </summary>
            public bool Success => true;
            public Exception Exception => null;
            public Task<INavigationResult> NavigateAsync(string name, INavigationParameters p = null, bool? modal = null, bool animated = true)
            {
                // Parameters are appended unescaped: a navigation to SearchResultDisplayPage with
                // searchResultId 5 is recorded as "SearchResultDisplayPage?searchResultId=5".
                Pages.Add(name + (p == null || !p.Any() ? "" : "?" + string.Join("&", p.Select(e => e.Key + "=" + e.Value))));
                return Task.FromResult<INavigationResult>(this);
            }
            /// <summary>
            /// The Uri overload forwards only the text and parameters; modal and animated are
            /// dropped.
            /// </summary>
            public Task<INavigationResult> NavigateAsync(Uri uri, INavigationParameters p = null, bool? modal = null, bool animated = true) => NavigateAsync(uri.ToString(), p);
            public Task<INavigationResult> GoBackAsync(INavigationParameters p = null, bool? modal = null, bool animated = true) => NavigateAsync("(back)", p);
            public Task<INavigationResult> GoBackToRootAsync(INavigationParameters p = null) => NavigateAsync("(root)", p);
            public Task DisplayAlertAsync(string title, string message, string cancel) { Alerts.Add(title); return Task.CompletedTask; }
            /// <summary>
            /// Only titles are recorded; a two-button alert answers true, accepting, and an action
            /// sheet answers its cancel button.
            /// </summary>
            public Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel) { Alerts.Add(title); return Task.FromResult(true); }
            public Task<string> DisplayActionSheetAsync(string title, string cancel, string destroy, params string[] buttons) => Task.FromResult(cancel);
        }

        /// <summary>
        /// One event aggregator and one Shell shared by every view model a test builds, so events
        /// and navigation from all of them land in the same place.
        /// </summary>
        sealed class Run : IAsyncDisposable
        {
            public RunningServer Server;
            public Repository Repository;
            public readonly EventAggregator Events = new EventAggregator();
            public readonly Shell Shell = new Shell();

            /// <summary>
            /// Shell is passed both as the navigation service and as the dialog service.
            /// </summary>
            public SettingsPageViewModel NewSettings() => new SettingsPageViewModel(Shell, Events, Repository, new AnalyticsService(),
                new JALBEREX.Droid.AppVersionProvider(), new JALBEREX.Droid.NetworkService(), new InAppPurchaseService(), new ErrorLog(Repository), Shell);

            /// <summary>
            /// With no server started, disposal returns an already completed task.
            /// </summary>
            public ValueTask DisposeAsync() => Server?.DisposeAsync() ?? default;
        }

        /// <summary>A first run against the stand-in server, with January 2024 downloaded and a reader signed in.</summary>
        static Task<Run> FirstRun() => FirstRunIn(AppData.NewFolder());

        static async Task<Run> FirstRunIn(string dataDir)
        {
            // Port 0 lets the operating system pick a free port; Server.Url carries the address
            // actually bound.
            var run = new Run { Server = await ServerHost.StartAsync("http://127.0.0.1:0", ContentDir), Repository = new Repository() };
            // Migrations create the Settings table the next line updates.
            new MigrationManager(run.Repository).ExecuteMigrationScripts();
            // The URL must be in Settings before the content manager downloads anything.
            run.Repository.ExecuteSQLCommand($"UPDATE Settings SET Value = '{run.Server.Url}' WHERE [Key] = 'CDNUrl'");
            var contentManager = new ContentManager(run.Repository, run.Events, new AnalyticsService(), run.Shell, new ErrorLog(run.Repository));
            await contentManager.DownloadInitialDataPack(ContentPublishingType.IssueBasedTOC);
            var january = run.Repository.GetFoldersByQuery("SELECT * FROM Folder WHERE IsMasterFolder = 1").Single(f => f.Name == "January 2024");
            await contentManager.GetContent(january.Id);
            // The reader is stored after the downloads with an empty permission list.
            run.Repository.SaveUserInfo(new AppUser { Id = "reader", IsCurrentUser = true, IsAuthorized = true, PermissionList = "" });
            return run;
        }

        static async Task Until(Func<bool> condition, string what, Repository log)
        {
            // Checks the condition before each 50 ms delay; waited counts delays rather than clock
            // time, so a slow condition can stretch the limit past 60 s. A condition true on the
            // third check returns after two delays.
            for (var waited = 0; !condition(); waited += 50)
            {
                if (waited >= 60000)
                {
                    var errors = (await log.GetErrorLogsAsync()).Select(e => e.ExceptionMessage + " " + e.StackTrace);
                    // Assert.Fail throws, ending the loop, and the message carries the
                    // repository's error log.
                    Assert.Fail("timed out waiting for " + what + "; error log: " + string.Join("\n", errors));
                }
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// Blocks on the repository's task and counts the settings rows stored under the key.
        /// </summary>
        static int Rows(Repository repository, string key) => repository.GetAllSettingsForKeyAsync(key).Result.Count;

        [Fact]
        public async Task SearchFindsBothArticlesOpensOneAndRefusesAnEmptyQuery()
        {
            await using var run = await FirstRun();
            var search = new SearchPageViewModel(run.Shell, run.Repository, run.Events, new AnalyticsService(), run.Shell, new ErrorLog(run.Repository));

            await search.SearchAsync(Word);
            Assert.Equal(WordArticles, search.SearchResults.Select(r => r.Title).OrderBy(t => t));
            Assert.Equal("Results for \"" + Word + "\"", search.SearchResultSummary);
            // A search also stores its term in the application properties, which the result page
            // reads.
            Assert.Equal(Word, Application.Current.Properties["SearchTerm"]);

            search.ItemClicked.Execute(search.SearchResults[0]);
            // Single checks that clicking a result navigates exactly once, carrying the result's
            // id.
            Assert.Equal("SearchResultDisplayPage?searchResultId=" + search.SearchResults[0].Id, run.Shell.Pages.Single());

            // An empty query runs no search: results and summary stay.
            await search.SearchAsync("  ");
            Assert.Equal(2, search.SearchResults.Count);
            Assert.Equal("Results for \"" + Word + "\"", search.SearchResultSummary);

            // A search with no matches empties the list and changes the summary.
            await search.SearchAsync("xylophone");
            Assert.Empty(search.SearchResults);
            Assert.Equal("No results found", search.SearchResultSummary);
        }

        [Fact]
        public async Task SearchResultPageMarksTheTermAndClosingOrGoingToTheArticleClearsIt()
        {
            await using var run = await FirstRun();
            var id = (await run.Repository.SearchLocalArticlesAsync(Word)).First().Id;
            // Both properties are set before the view model is built, since it reads them on
            // navigation.
            Application.Current.Properties["TextSize"] = "font-medium";
            Application.Current.Properties["SearchTerm"] = Word;

            var display = new SearchResultDisplayPageViewModel(run.Shell, run.Shell, run.Events, new JALBEREX.Droid.FileAccessService());
            display.OnNavigatingTo(new NavigationParameters("searchResultId=" + id));

            // The page content is one StackLayout holding one WebView; its HTML carries script
            // that lower-cases the term for marking.
            var web = ((StackLayout)display.ContentView.Single()).Children.OfType<WebView>().Single();
            Assert.Contains("'" + Word + "'.toLowerCase()", ((HtmlWebViewSource)web.Source).Html);
            Assert.True((bool)Application.Current.Properties["IsSearchResultDisplayPageOpen"]);

            display.ClosePage.Execute();
            // Closing clears the stored term and the open flag.
            Assert.Equal("", Application.Current.Properties["SearchTerm"]);
            Assert.False((bool)Application.Current.Properties["IsSearchResultDisplayPageOpen"]);

            display.GoToArticle.Execute();
            // After both commands the record holds one back and then the absolute path to the
            // carousel with the article id.
            Assert.Equal(new[] { "(back)", "/MXMasterDetailPage/BaseNavigationPage/MasterCarousel?goToarticleId=" + id }, run.Shell.Pages);
        }

        [Fact]
        public async Task SettingsOpensOnAFirstRunAndStoresTheTextSize()
        {
            await using var run = await FirstRun();
            // Removed so that no size starts selected.
            Application.Current.Properties.Remove("TextSize");
            var reloads = new List<bool>();
            // Records each ReloadCarouselContentEvent payload; one false is expected right after
            // the change.
            run.Events.GetEvent<ReloadCarouselContentEvent>().Subscribe(reloads.Add);

            var settings = run.NewSettings();
            Assert.False(settings.IsSmallSelected || settings.IsMediumSelected || settings.IsLargeSelected || settings.IsExtraLargeSelected);

            settings.ChangeTextSize.Execute("font-large");
            Assert.True(settings.IsLargeSelected);
            Assert.Equal("font-large", Application.Current.Properties["TextSize"]);
            Assert.Equal(new[] { false }, reloads);
            // The text size is stored asynchronously, so it is polled.
            await Until(() => run.Repository.GetTextSizePreset() == "font-large", "the stored text size", run.Repository);

            // A second change is the one the app reads back.
            settings.ChangeTextSize.Execute("font-regular");
            await Until(() => run.Repository.GetTextSizePreset() == "font-regular", "the changed text size", run.Repository);
        }

        [Fact]
        public async Task UpdateContentSaysUpToDateOrThatItCouldNotUpdate()
        {
            await using var run = await FirstRun();
            var settings = run.NewSettings();

            settings.CheckForUpdate.Execute();
            await Until(() => settings.ContentUpdateMessage != null && !settings.IsLoading, "the update message", run.Repository);
            Assert.Equal("All content is up to date", settings.ContentUpdateMessage);

            // With no downloaded issue there is nothing to update.
            run.Repository.ExecuteSQLCommand("UPDATE Folder SET IsDownloaded = 0");
            // Cleared so the wait sees the second check's message, not the first.
            settings.ContentUpdateMessage = null;
            settings.CheckForUpdate.Execute();
            await Until(() => settings.ContentUpdateMessage != null && !settings.IsLoading, "the second update message", run.Repository);
            Assert.Equal("We couldn't update the content.", settings.ContentUpdateMessage);
        }

        [Fact]
        public async Task ResetAppEmptiesTheContentAndGoesBackToTheLoadingPage()
        {
            await using var run = await FirstRun();
            var wait = TimeSpan.FromSeconds(60);
            var phone = Android.Phone.Start(typeof(JALBEREX.Droid.MainActivity));
            // After the reset no settings row names the server: the app's own setting does.
            phone.Invoke(() => Application.Current.Resources["ContentServerUrl"] = run.Server.Url);
            HomeAndReadingTests.WaitForHome(phone);
            phone.WaitQuiet(TimeSpan.FromSeconds(2), wait);

            phone.Run("menu");
            CpdTests.Tap(phone, "(Settings)", s => s.Contains("== Settings =="));
            CpdTests.Tap(phone, "(Reset app)", s => s.Contains("Warning!"));
            // The wait also ends on any recorded phone error, so a failure shows at once in the
            // assertion below.
            var loading = CpdTests.Tap(phone, "Reset app", s => s.Contains("InitialDataLoadingPage") || phone.Errors.Count > 0);

            Assert.Contains("(NEXT)", loading);
            // The reset removed the downloaded articles.
            Assert.Empty(await run.Repository.SearchLocalArticlesAsync(Word));
            // The loading page downloads the content again.
            await Until(() => !string.IsNullOrWhiteSpace(run.Repository.GetRootNodeId()), "the content downloaded again", run.Repository);
            phone.WaitQuiet(TimeSpan.FromSeconds(2), wait);
        }

        [Fact]
        public async Task HelpShowsTheItemsOfTheHelpPageJsonRowAndOpensSupportAndTheIntroduction()
        {
            await using var run = await FirstRun();
            var help = new HelpPageViewModel(run.Shell, run.Shell, run.Repository, new AnalyticsService(), new InAppPurchaseService(), new ErrorLog(run.Repository));

            help.OnNavigatingTo(new NavigationParameters("helpPageType=helpPage"));
            Assert.Equal("App help", help.Title);
            Assert.Contains("Searching", help.HelpItems.Select(i => i.Title));
            Assert.All(help.HelpItems, i => Assert.False(string.IsNullOrWhiteSpace(i.Description)));

            help.OnSupportClicked.Execute();
            help.OnShowOnboardingClicked.Execute();
            // Both commands navigate asynchronously, so the test waits for two recorded pages;
            // support comes first.
            await Until(() => run.Shell.Pages.Count == 2, "support and the introduction", run.Repository);
            Assert.StartsWith("ExternalWebContentPage?url=https://", run.Shell.Pages[0]);
            Assert.Equal("InitialDataLoadingPage?showOnboardingScreens=True", run.Shell.Pages[1]);
        }

        [Fact]
        public void RatePromptIsPublishedOnTheTenthOpening()
        {
            // A fresh data folder, so no openings are counted yet.
            AppData.NewFolder();
            var repository = new Repository();
            new MigrationManager(repository).ExecuteMigrationScripts();
            repository.SaveUserInfo(new AppUser { Id = "reader", IsCurrentUser = true, IsAuthorized = true, PermissionList = "" });

            var phone = Android.Phone.Start(typeof(JALBEREX.Droid.MainActivity));
            var prompts = 0;
            Action prompted = () => prompts++;
            // Subscribed on the app's thread to the app's aggregator; Prism keeps only a weak
            // reference to a subscriber by default, so the delegate is held in a local and kept
            // alive at the end.
            phone.Invoke(() => ((PrismApplication)phone.App).Container.Resolve<IEventAggregator>().GetEvent<DisplayRateThisAppPageEvent>().Subscribe(prompted));

            // The start is the first opening; each resume is one more.
            for (var opening = 1; opening < 10; opening++)
            {
                // Each sleep and resume after the first start counts as one more opening.
                if (opening > 1) { phone.Run("sleep"); phone.Run("resume"); }
                var expected = opening;
                // Until is waited synchronously because this test is not async.
                Until(() => Rows(repository, MXConstants.USER_ACTION_OPEN_APP) == expected, "opening " + expected, repository).Wait();
            }
            Assert.Equal(0, prompts);

            phone.Run("sleep");
            phone.Run("resume");
            Until(() => prompts == 1, "the rate prompt", repository).Wait();
            // Openings 1 to 9 leave one row each and no prompt; the tenth publishes the prompt and
            // leaves no counted openings.
            Assert.Equal(0, Rows(repository, MXConstants.USER_ACTION_OPEN_APP));
            GC.KeepAlive(prompted);
        }

        [Fact]
        public async Task RatePromptRecordsYesAndNo()
        {
            AppData.NewFolder();
            var repository = new Repository();
            new MigrationManager(repository).ExecuteMigrationScripts();
            var shell = new Shell();
            var popup = new RateAppPopupPageViewModel(shell, repository, new EventAggregator(), shell);

            popup.OnRateApp.Execute();
            // Accepting stores one success row and goes back.
            await Until(() => Rows(repository, MXConstants.RATE_APP_SUCCESS) == 1 && shell.Pages.Count == 1, "the recorded yes", repository);
            popup.ClosePage.Execute();
            // Declining stores one declined row and goes back again.
            await Until(() => Rows(repository, MXConstants.RATE_APP_DECLINED) == 1 && shell.Pages.Count == 2, "the recorded no", repository);
            Assert.Equal(new[] { "(back)", "(back)" }, shell.Pages);
        }
    }
}
