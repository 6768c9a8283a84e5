using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BRINOFEN.Base;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Messages;
using BRINOFEN.Base.Models.Enums;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Services;
using Prism.Events;
using Prism.Unity;
using StandIn.Server;
using Xunit;

namespace JALBEREX.Tests
{
    /// <summary>
    /// The home widgets: February 2024's home page in the stand-in server's content holds every widget
    /// class the root home page does not. On the phone stand-in with the stand-in server in-process
    /// and a signed-in subscriber, so the widgets' content gate lets a tap through.
    /// </summary>
    [Collection("app")]
    public class HomeWidgetsTests : IAsyncLifetime
    {
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

        RunningServer server;
        Repository repository;
        Android.Phone phone;

        public async Task InitializeAsync()
        {
            (server, repository, var contentManager) = await AppData.FirstRunContent();
            foreach (var issue in Issues())
                await contentManager.GetContent(issue.Id);
            repository.SaveUserInfo(new AppUser { Id = "reader", IsCurrentUser = true, IsAuthorized = true, PermissionList = "" });
        }

        public async Task DisposeAsync()
        {
            phone?.Quit();
            await server.DisposeAsync();
        }

        System.Collections.Generic.List<BRINOFEN.Base.Models.Folder> Issues() =>
            repository.GetFoldersByQuery("SELECT * FROM Folder WHERE IsMasterFolder = 1 ORDER BY PublishedDate DESC");

        string IssueId(string name) => Issues().Single(f => f.Name == name).Id;

        /// <summary>Starts the app and opens February 2024, whose first carousel page is its home page.</summary>
        string OpenFebruaryHome()
        {
            if (phone == null)
            {
                phone = Android.Phone.Start(typeof(JALBEREX.Droid.MainActivity));
                phone.WaitForScreen(s => s.Contains("2024-01-cover.png"), Wait);
            }
            // A page shown over the home screen (the profile, a web page) is closed first.
            for (int i = 0; i < 3 && !phone.Screen().Contains("(menu)"); i++)
                phone.Run("back");
            Publish(new ContentNavigationMessage { NodeId = IssueId("February 2024"), NodeTitle = "February 2024" });
            return phone.WaitForScreen(s => s.Contains("== February 2024 ==") && s.Contains("carousel 1/") && s.Contains("Launch platform"), Wait);
        }

        void Publish(ContentNavigationMessage message) =>
            phone.Invoke(() => ((PrismApplication)phone.App).Container.Resolve<IEventAggregator>()
                .GetEvent<ContentMenuNavigationEvent>().Publish(message));

        /// <summary>The number of the one thing on the screen whose line matches (group 1 of the pattern).</summary>
        static string Target(string screen, string pattern)
        {
            var matches = Regex.Matches(screen, pattern, RegexOptions.Multiline);
            Assert.True(matches.Count == 1, $"expected one line matching {pattern} on:\n{screen}");
            return matches[0].Groups[1].Value;
        }

        /// <summary>Taps, then waits for the article with this title to show in the carousel.</summary>
        string TapOpensArticle(string target, string title) =>
            TapAndWait(target, s => s.Contains("(Notes)") && Regex.IsMatch(s, @"^carousel \d+/\d+ .*\n" + Regex.Escape(title) + "$", RegexOptions.Multiline));

        string TapAndWait(string target, Func<string, bool> condition)
        {
            phone.Run("tap " + target);
            return phone.WaitForScreen(condition, Wait);
        }

        [Fact]
        public void AccordionItemsOpenTheirArticleInTheCarousel()
        {
            var home = OpenFebruaryHome();
            // AccordionWidgetBase: the issue's cover, its titles and a row an article.
            TapOpensArticle(Target(home, @"^\[(\d+)\] Statins and muscle symptoms \| image: accordion_item.png$"), "Statins and muscle symptoms");

            // AccordionFolderContent: the same issue's contents, rows without an icon.
            home = OpenFebruaryHome();
            TapOpensArticle(Target(home, @"^\[(\d+)\] Atrial fibrillation: anticoagulation decisions$"), "Atrial fibrillation: anticoagulation decisions");
        }

        [Fact]
        public void HeroesOpenTheIssueAndItsLeadArticle()
        {
            var home = OpenFebruaryHome();
            var opened = new System.Collections.Generic.List<string>();
            phone.Invoke(() => ((PrismApplication)phone.App).Container.Resolve<IEventAggregator>()
                .GetEvent<ContentMenuNavigationEvent>().Subscribe(m => opened.Add(m.NodeId + " " + m.NodeTitle)));

            // HeroFullWidth: the issue's cover, name and summary; a tap opens the issue.
            phone.Run("tap " + Target(home, @"^\[(\d+)\] FEBRUARY 2024 \| February 2024 \| Cardiovascular risk$"));
            phone.WaitForScreen(s => opened.Count == 1, Wait);
            Assert.Equal(IssueId("February 2024") + " February 2024", opened[0]);

            // ArticleHeroWidget: the issue's lead article; a tap moves the carousel to its first article page.
            home = OpenFebruaryHome();
            var after = TapOpensArticle(Target(home, @"^\[(\d+)\] FEBRUARY 2024 \| Hypertension: when to start treatment \|"), "Atrial fibrillation: anticoagulation decisions");
            Assert.Contains("carousel 2/4", after);
        }

        [Fact]
        public void CarouselAndCollectionItemsOpenArticlesAndIssues()
        {
            // CarouselViewWidget: the issue's articles under the issue's name, one at a time.
            var home = OpenFebruaryHome();
            TapOpensArticle(Target(home, @"^\[(\d+)\] image: [^|\n]*\| Hypertension: when to start treatment \|"), "Hypertension: when to start treatment");

            // CollectionViewWidget of articles: a row an article with its issue and date.
            home = OpenFebruaryHome();
            Assert.Contains("| February 2024 | Statins and muscle symptoms | Muscle aches are commonly attributed to statins, yet blinded trials show similar rates with placebo. | 15 February 2024", home);
            TapOpensArticle(Target(home, @"^\[(\d+)\] row: .*\| Statins and muscle symptoms \|"), "Statins and muscle symptoms");

            // CollectionViewWidget of folders ("Folder" in its name): the other issues; a tap opens one.
            home = OpenFebruaryHome();
            var march = TapAndWait(Target(home, @"^\[(\d+)\] row: .*\| March 2024 \| March 2024 \| Diabetes in practice \|"), s => s.Contains("== March 2024 ==") && s.Contains("carousel 1/3"));
            Assert.Contains("Foot checks in diabetes", march);
        }

        [Fact]
        public void GridTilesOpenAnArticleOrTheIssueList()
        {
            // GridViewWidget: a tile an article; a tap opens its issue at that article.
            var home = OpenFebruaryHome();
            var article = TapOpensArticle(Target(home, @"^\[\d+\] \[(\d+)\] Atrial fibrillation: anticoagulation decisions$"), "Atrial fibrillation: anticoagulation decisions");
            Assert.Contains("== February 2024 ==", article);

            // CustomGridWidget: the newest issue's name over a tile an issue; a tap opens the issues' parent
            // (the root's home page).
            home = OpenFebruaryHome();
            Assert.Contains("image: cintralogo.png\nMARCH 2024\n", home);
            var root = TapAndWait(Target(home, @"^  \[(\d+)\] JANUARY 2024$"), s => s.Contains("== [MasterCarousel] ==") && s.Contains("JANUARY 2024 | image: accordion_group_collapsed.png"));
            Assert.Contains("carousel 1/1", root);
        }

        [Fact]
        public void ControlsOpenTheProfileOrAPlatformAndThePlatformWidgetOpensItsPage()
        {
            // ControlsWidget: its cells come from the app's resources; "cpd" opens the profile.
            var home = OpenFebruaryHome();
            TapAndWait(Target(home, @"^  \[(\d+)\] My CPD$"), s => s.Contains("== My profile =="));

            // Another cell opens the members' platform (a setting from the server) at that cell's path.
            home = OpenFebruaryHome();
            var forum = TapAndWait(Target(home, @"^  \[(\d+)\] Members forum$"), s => s.Contains("web: " + server.Url + "/platforms/members?app=jalberex&path=forum"));
            Assert.Contains("(Close)", forum);

            // WebContentWidget: its button opens the platform page named for the node it is shown on;
            // for an issue the code names none, so the page opens with no address.
            home = OpenFebruaryHome();
            TapAndWait(Target(home, @"^\[(\d+)\] \(Launch platform\)$"), s => s.Contains("== [ExternalWebContentPage] ==") && s.Contains("web: \n"));

            // Signed out, the same button opens the sign-in page instead.
            repository.ExecuteSQLCommand("DELETE FROM User");
            home = OpenFebruaryHome();
            TapAndWait(Target(home, @"^\[(\d+)\] \(Launch platform\)$"), s => s.Contains("== Login =="));
        }

        [Fact]
        public void TitleHeadsTheHomePageAndTheBackCoverOpensThePreviousIssue()
        {
            // TitleWidget: the app's logo, name and strapline.
            var home = OpenFebruaryHome();
            Assert.Contains("image: logo.png\nThe JALBEREX\nClinical updates for practitioners\n", home);

            // BackCover: the issue's last page when the app adds one (addLastPageWidget); it offers the
            // previous issue.
            phone.Invoke(() => Xamarin.Forms.Application.Current.Resources["addLastPageWidget"] = true);
            home = OpenFebruaryHome();
            Assert.Contains("carousel 1/5", home);
            var back = phone.Screen();
            for (int page = 1; page < 5; page++)
                back = phone.Run("swipe left");
            Assert.Contains("carousel 5/5", back);
            var january = TapAndWait(Target(back, @"^\[(\d+)\] \(Open the previous issue\)$"), s => s.Contains("== January 2024 ==") && s.Contains("carousel 1/"));
            Assert.Contains("Community-acquired pneumonia", january);
        }

        [Fact]
        public void AnIssueGroupOfTheRootPageOpensToTheHeightOfItsRows()
        {
            // AccordionFolderMultipleColors (the root's home page): a tap on an issue's group opens its
            // articles, each a row 60 high under a divider 1 high, and the list grows to hold them all.
            var home = OpenFebruaryHome();
            var root = TapAndWait(Target(home, @"^  \[(\d+)\] JANUARY 2024$"), s => s.Contains("== [MasterCarousel] ==") && s.Contains("JANUARY 2024 | image: accordion_group_collapsed.png"));
            // Each issue on the page lists the issues as groups; the first January group is opened.
            var group = Regex.Match(root, @"^\[(\d+)\] JANUARY 2024 \| image: accordion_group_collapsed.png$", RegexOptions.Multiline).Groups[1].Value;
            TapAndWait(group, s => s.Contains("JANUARY 2024 | image: accordion_group_expanded.png") && s.Contains("Inhaler technique: a practical review"));

            var rows = phone.Invoke(() => Descendants(((Xamarin.Forms.NavigationPage)((Xamarin.Forms.FlyoutPage)Xamarin.Forms.Application.Current.MainPage).Detail).CurrentPage)
                .OfType<Xamarin.Forms.Label>().Where(l => l.Text == "Inhaler technique: a practical review")
                .Select(l => (Xamarin.Forms.StackLayout)l.Parent.Parent).Single(list => list.IsVisible));
            var menu = phone.Invoke(() => (Xamarin.Forms.View)rows.Parent);
            for (var end = DateTime.UtcNow + Wait; phone.Invoke(() => Xamarin.Forms.AnimationExtensions.AnimationIsRunning(menu, "SimpleAnimation")) && DateTime.UtcNow < end;)
                Task.Delay(50).Wait();
            Assert.Equal(phone.Invoke(() => rows.Children.Sum(row => row.HeightRequest)), phone.Invoke(() => rows.HeightRequest));
        }

        static System.Collections.Generic.IEnumerable<Xamarin.Forms.Element> Descendants(Xamarin.Forms.Element e)
        {
            if (e == null) yield break;
            yield return e;
            foreach (var child in e.LogicalChildren)
                foreach (var d in Descendants(child))
                    yield return d;
        }
    }
}
