using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BRINOFEN.Base;
using BRINOFEN.Base.CustomRenderers;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Messages;
using BRINOFEN.Base.Models.Enums;
using BRINOFEN.Base.Services;
using Prism.Events;
using Prism.Navigation;
using Prism.Unity;
using StandIn.Server;
using Xamarin.Forms;
using Xunit;

namespace JALBEREX.Tests
{
    /// <summary>
    /// Links in an article (ArticleHtml's link handling → event → the carousel's handler → page, and a
    /// PDF's numbered links → the carousel's position),
    /// each kind tapped twice in a row on the phone stand-in, and the help page's podcast player;
    /// the stand-in server runs in-process.
    /// </summary>
    [Collection("app")]
    public class ArticleLinkTests
    {
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
        const string Article = "Community-acquired pneumonia: severity scoring";

        /// <summary>
        /// The January 2024 issue downloaded from the stand-in server and opened in the carousel on
        /// its first article (pneumonia, two figures and two references).
        /// </summary>
        static async Task<(Android.Phone Phone, IAsyncDisposable Server)> OpenArticle(bool withPdf = false)
        {
            var (server, repository, contentManager) = await AppData.FirstRunContent();
            var january = repository.GetFoldersByQuery("SELECT * FROM Folder WHERE IsMasterFolder = 1").Single(f => f.Name == "January 2024");
            await contentManager.GetContent(january.Id);
            var pages = 3;
            if (withPdf)
            {
                // A PDF article, the oldest and so the last page.
                repository.ExecuteSQLCommand("INSERT INTO ArticlePdf (Id, Name, PdfFileLocation, PublishedDate) VALUES ('guideline', 'Guideline', 'guideline.pdf', '2023-12-01 09:00:00.000')");
                repository.ExecuteSQLCommand($"INSERT INTO Structure (Id, ParentId, NodeId, TableName, NodePublishedDate) VALUES ('guideline', '{january.Id}', 'guideline', 'ArticlePdf', '2023-12-01 09:00:00.000')");
                pages = 4;
            }

            var phone = Android.Phone.Start(typeof(JALBEREX.Droid.MainActivity));
            var home = phone.WaitForScreen(s => s.Contains("2024-01-cover.png") || s.Contains("== Login =="), Wait);
            if (home.Contains("== Login =="))
                phone.Run("back");
            phone.Invoke(() => Application.Current.Resources["PodcastApiUrl"] = server.Url + "/services/PodcastEndpoint");
            phone.Invoke(() => ((PrismApplication)phone.App).Container.Resolve<IEventAggregator>()
                .GetEvent<ContentMenuNavigationEvent>()
                .Publish(new ContentNavigationMessage { NodeId = january.Id, NodeTitle = january.Name }));
            phone.WaitForScreen(s => s.Contains($"carousel 1/{pages}") && s.Contains(Article), Wait);
            return (phone, server);
        }

        /// <summary>A tap on a link in the article shown: the phone reports it through MXWebView.</summary>
        static void TapLink(Android.Phone phone, string link)
        {
            phone.Invoke(() =>
            {
                var page = ((FlyoutPage)Application.Current.MainPage).Detail is NavigationPage nav ? nav.CurrentPage : null;
                var webView = Descendants(page).OfType<MXWebView>().First();
                webView.SendLinkClicked(link);
            });
        }

        static System.Collections.Generic.IEnumerable<Element> Descendants(Element e)
        {
            if (e == null) yield break;
            yield return e;
            foreach (var child in e.LogicalChildren)
                foreach (var d in Descendants(child))
                    yield return d;
        }

        static string BackToArticle(Android.Phone phone, string command = "back")
        {
            phone.Run(command);
            return phone.WaitForScreen(s => s.Contains("carousel 1/3") && s.Contains(Article) && !s.Contains("(back)"), Wait);
        }

        [Fact]
        public async Task AReferenceLinkOpensThePopupWithTheReferenceTwice()
        {
            var (phone, server) = await OpenArticle();
            await using var _ = server;
            for (int time = 0; time < 2; time++)
            {
                TapLink(phone, "localReference_1");
                var popup = phone.WaitForScreen(s => s.Contains("Reference ==") && s.Contains("1. Example B, et al. Defining community"), Wait);
                if (time == 0)
                {
                    var copied = phone.Run("tap " + Number(popup, "(COPY)"));
                    Assert.Contains("(COPIED)", copied);
                    Assert.StartsWith("1. Example B, et al. Defining community", await Xamarin.Essentials.Clipboard.GetTextAsync());
                    BackToArticle(phone, "tap " + Number(copied, "(Close)"));
                }
                else
                    BackToArticle(phone);
            }
        }

        [Fact]
        public async Task AnImageLinkOpensTheGalleryOnThatImageTwice()
        {
            var (phone, server) = await OpenArticle();
            await using var _ = server;
            for (int time = 0; time < 2; time++)
            {
                TapLink(phone, "imageGalleryHref_a6bf5b9e-d937-4e68-9da1-6883a4a93403");
                var gallery = phone.WaitForScreen(s => s.Contains("== 1 of 2 =="), Wait);
                Assert.Contains("Figure 1. Community-acquired pneumonia: severity scoring", gallery);
                var next = phone.Run("swipe left");
                next = phone.WaitForScreen(s => s.Contains("== 2 of 2 =="), Wait);
                Assert.Contains("Figure 2. CURB-65 and the place of care", next);
                BackToArticle(phone);
            }
        }

        [Fact]
        public async Task AWebLinkOpensTheWebPageTwiceAndPdfAndMailLinksLeaveTheApp()
        {
            var (phone, server) = await OpenArticle();
            await using var _ = server;
            for (int time = 0; time < 2; time++)
            {
                TapLink(phone, "https://guidance.example.org/pneumonia");
                var web = phone.WaitForScreen(s => s.Contains("web: https://guidance.example.org/pneumonia"), Wait);
                Assert.Contains("== https://guidance.example.org/pneumonia ==", web);
                BackToArticle(phone);
            }
            for (int time = 0; time < 2; time++)
            {
                // A PDF goes to the browser after the app's notice (when the app has one).
                TapLink(phone, "https://guidance.example.org/pneumonia.pdf");
                var screen = phone.WaitQuiet(TimeSpan.FromMilliseconds(500), Wait);
                if (screen.Contains("== Alert"))
                    screen = phone.Run("tap 1");
                Assert.Contains(Article, screen);
                Assert.DoesNotContain("(back)", screen);
            }
            TapLink(phone, "mailto:editor@jalberex.example");
            Assert.Contains(Article, phone.WaitQuiet(TimeSpan.FromMilliseconds(500), Wait));
        }

        [Fact]
        public async Task ANumberedLinkInAPdfArticleMovesTheCarouselToThatPage()
        {
            var (phone, server) = await OpenArticle(withPdf: true);
            await using var _ = server;
            for (int page = 2; page <= 4; page++)
                phone.Run("swipe left");
            phone.WaitForScreen(s => s.Contains("carousel 4/4"), Wait);

            phone.Invoke(() =>
            {
                var page = ((NavigationPage)((FlyoutPage)Application.Current.MainPage).Detail).CurrentPage;
                Descendants(page).OfType<MXCustomPdfWebView>().First().SendLinkClicked("guideline.pdf#page/2");
            });

            Assert.Contains("Inhaler technique", phone.WaitForScreen(s => s.Contains("carousel 2/4"), Wait));
        }

        [Fact]
        public async Task AVideoLinkOpensThePlayerPlayingItTwice()
        {
            var (phone, server) = await OpenArticle();
            await using var _ = server;
            for (int time = 0; time < 2; time++)
            {
                TapLink(phone, "videoLink_dQw4w9WgXcQ");
                phone.WaitForScreen(s => s.Contains("playing: dQw4w9WgXcQ"), Wait);
                BackToArticle(phone);
            }
        }

        [Fact]
        public async Task TheHelpPagesPodcastPlayerListsPlaylistsAndPlaysATrackTwice()
        {
            var (phone, server) = await OpenArticle();
            await using var _ = server;
            phone.Invoke(() => ((PrismApplication)phone.App).Container.Resolve<INavigationService>().NavigateAsync("HelpPage"));
            var help = phone.WaitForScreen(s => s.Contains("(Podcast player)"), Wait);
            for (int time = 0; time < 2; time++)
            {
                phone.Run("tap " + Number(help, "(Podcast player)"));
                var playlists = phone.WaitForScreen(s => s.Contains("== All Podcasts ==") && s.Contains("Diabetes in primary care"), Wait);
                Assert.Contains("5 tracks", playlists);
                phone.Run("tap " + Number(playlists, "The JALBEREX Podcast"));
                var tracks = phone.WaitForScreen(s => s.Contains("Inhaler technique in five minutes"), Wait);
                Assert.DoesNotContain("(playing)", tracks);
                var playing = phone.Run("tap " + Number(tracks, "Inhaler technique in five minutes"));
                playing = phone.WaitForScreen(s => s.Contains("/tracks/606942677/stream"), Wait);
                Assert.Contains("Inhaler technique in five minutes (playing)", playing.Replace(" | ", " "));
                phone.Run("back");
                phone.WaitForScreen(s => s.Contains("== All Podcasts =="), Wait);
                phone.Run("back");
                help = phone.WaitForScreen(s => s.Contains("(Podcast player)"), Wait);
            }
        }

        /// <summary>The number shown on the screen line holding the text.</summary>
        static int Number(string screen, string text)
        {
            var line = screen.Split('\n').First(l => l.Contains(text) && l.Contains("["));
            var open = line.IndexOf('[');
            return int.Parse(line.Substring(open + 1, line.IndexOf(']', open) - open - 1).TrimEnd('*'));
        }
    }
}
