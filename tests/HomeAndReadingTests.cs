using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BRINOFEN.Base;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Messages;
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.Models.Enums;
using BRINOFEN.Base.Services;
using Prism.Events;
using Prism.Unity;
using StandIn.Server;
using Xunit;

namespace JALBEREX.Tests
{
    /// <summary>
    /// The home screen (MXMasterDetailPage/BaseNavigationPage/MasterCarousel) and reading an issue in
    /// the carousel, on the phone stand-in with the stand-in server in-process.
    /// </summary>
    [Collection("app")]
    public class HomeAndReadingTests
    {
        static readonly string ContentDir = AppData.ContentDir;
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

        static bool PortIsFree(int port)
        {
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Waits for the home screen. The issue widget asks an unsigned reader to sign in when it
        /// starts the newest issue's download; the sign-in page is closed with back.
        /// </summary>
        internal static string WaitForHome(Android.Phone phone)
        {
            var screen = phone.WaitForScreen(s => s.Contains("2024-01-cover.png") || s.Contains("== Login =="), Wait);
            if (screen.Contains("== Login =="))
            {
                phone.Run("back");
                screen = phone.WaitForScreen(s => s.Contains("2024-01-cover.png"), Wait);
            }
            return screen;
        }

        [Fact]
        public async Task FirstStartEndsOnTheHomeScreenListingTheServersIssues()
        {
            // A first start reads the server address from the app's settings (127.0.0.1:5080), as no
            // settings row can be set before it.
            if (!PortIsFree(5080))
            {
                Console.WriteLine("SKIPPED FirstStartEndsOnTheHomeScreenListingTheServersIssues: 127.0.0.1:5080 is in use, so the in-process stand-in server cannot take the address the app's settings name.");
                return;
            }

            AppData.NewFolder();
            await using var server = await ServerHost.StartAsync(ServerHost.DefaultUrl, ContentDir);

            var phone = Android.Phone.Start(typeof(JALBEREX.Droid.MainActivity));
            phone.WaitForScreen(s => s.Contains("wizardpage1"), Wait);
            for (int slide = 0; slide < 4; slide++)
                phone.Run("tap 1");

            var home = WaitForHome(phone);
            Assert.Contains("The JALBEREX", home);
            Assert.Contains("(menu)", home);
            Assert.Contains("2024-03-cover.png", home);
            Assert.Contains("2024-02-cover.png", home);
            // The app's own work after start ends before the server stops, so no download is left retrying.
            phone.WaitQuiet(TimeSpan.FromSeconds(6), Wait);
            phone.Quit();
        }

        [Fact]
        public async Task AnIssueOpensInTheCarouselAndASwipeShowsTheNextArticle()
        {
            var (server, repository, contentManager) = await AppData.FirstRunContent();
            await using var _ = server;
            // Every issue is downloaded first, so the home page's issue widgets start no download.
            var issues = repository.GetFoldersByQuery("SELECT * FROM Folder WHERE IsMasterFolder = 1");
            foreach (var issue in issues)
                await contentManager.GetContent(issue.Id);
            var march = issues.Single(f => f.Name == "March 2024");
            // Issues are paid content: the reader is a signed-in subscriber.
            repository.SaveUserInfo(new BRINOFEN.Base.Models.Profile.AppUser
            {
                Id = "4b1d7c2e-9a51-4f0e-8c3d-2f6a1e9b7c01",
                IsCurrentUser = true,
                IsAuthorized = true,
                LastAuth = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff")
            });

            // A start with data goes straight home.
            var phone = Android.Phone.Start(typeof(JALBEREX.Droid.MainActivity));
            WaitForHome(phone);

            // The issue opens as the home page's issue widget and the menu open it.
            phone.Invoke(() => ((PrismApplication)phone.App).Container.Resolve<IEventAggregator>()
                .GetEvent<ContentMenuNavigationEvent>()
                .Publish(new ContentNavigationMessage { NodeId = march.Id, NodeTitle = march.Name }));

            var first = phone.WaitForScreen(s => s.Contains("carousel 1/3"), Wait);
            Assert.Contains("== March 2024 ==", first);
            Assert.Contains("Foot checks in diabetes", first);
            Assert.Contains("(Share)", first);
            Assert.Contains("(Notes)", first);

            var next = phone.Run("swipe left");
            Assert.Contains("carousel 2/3", next);
            Assert.Contains("Recognising diabetic ketoacidosis", next);
            Assert.Contains("== March 2024 ==", next);
        }

        /// <summary>
        /// Every issue downloaded and a signed-in subscriber, the start waited for until home; the
        /// March 2024 issue is returned with the repository.
        /// </summary>
        static async Task<(Android.Phone Phone, IAsyncDisposable Server, Repository Repository, BRINOFEN.Base.Models.Folder March)> HomeWithEveryIssue()
        {
            var (server, repository, contentManager) = await AppData.FirstRunContent();
            var issues = repository.GetFoldersByQuery("SELECT * FROM Folder WHERE IsMasterFolder = 1");
            foreach (var issue in issues)
                await contentManager.GetContent(issue.Id);
            repository.SaveUserInfo(new BRINOFEN.Base.Models.Profile.AppUser
            {
                Id = SubscriberId,
                IsCurrentUser = true,
                IsAuthorized = true,
                LastAuth = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff")
            });
            var phone = Android.Phone.Start(typeof(JALBEREX.Droid.MainActivity));
            WaitForHome(phone);
            return (phone, server, repository, issues.Single(f => f.Name == "March 2024"));
        }

        const string SubscriberId = "4b1d7c2e-9a51-4f0e-8c3d-2f6a1e9b7c01";

        static string ArticleId(Repository repository, string name) =>
            repository.GetArticleHtmlByQuery("SELECT * FROM ArticleHtml WHERE Name = '" + name + "'").Id;

        [Fact]
        public async Task AnIssueOpenedAtAnArticleIsBuiltOnceAtThatArticle()
        {
            var (phone, server, repository, march) = await HomeWithEveryIssue();
            await using var _ = server;
            var console = new StringWriter();
            var before = Console.Out;
            Console.SetOut(TextWriter.Synchronized(console));
            try
            {
                // As a grid tile opens an article: the issue, positioned at the article.
                phone.Invoke(() => ((PrismApplication)phone.App).Container.Resolve<IEventAggregator>()
                    .GetEvent<ContentMenuNavigationAndPositionEvent>()
                    .Publish(new ContentNavigationAndPositionMessage { NodeId = march.Id, NodeTitle = march.Name, NodeIdForPosition = ArticleId(repository, "Recognising diabetic ketoacidosis") }));
                phone.WaitForScreen(s => s.Contains("carousel 2/3") && s.Contains("Recognising diabetic ketoacidosis"), Wait);
                var shown = phone.WaitQuiet(TimeSpan.FromSeconds(2), Wait);
                Assert.Contains("carousel 2/3", shown);
                Assert.Single(console.ToString().Split('\n'), l => l.Trim() == "[analytics] event  open_issue=March 2024");
            }
            finally
            {
                Console.SetOut(before);
            }
        }

        [Fact]
        public async Task AnArticleWithAnEntryOfNoTypeBesideItsNoteShowsTheNoteMark()
        {
            var (phone, server, repository, march) = await HomeWithEveryIssue();
            await using var _ = server;
            var article = ArticleId(repository, "Foot checks in diabetes");
            repository.SaveUserContent(new UserContent { Id = "1", ArticleId = article, UserId = SubscriberId, Name = "Untitled" });
            repository.SaveUserContent(new UserContent { Id = "2", ArticleId = article, UserId = SubscriberId, ContentType = FormType.NotesBookmarks.ToString(), Name = "Foot checks" });

            phone.Invoke(() => ((PrismApplication)phone.App).Container.Resolve<IEventAggregator>()
                .GetEvent<ContentMenuNavigationEvent>()
                .Publish(new ContentNavigationMessage { NodeId = march.Id, NodeTitle = march.Name }));
            var shown = phone.WaitForScreen(s => s.Contains("(has notes)") || phone.Errors.Count > 0, Wait);
            Assert.Empty(phone.Errors);
            Assert.Contains("Foot checks in diabetes", shown);
        }
    }
}
