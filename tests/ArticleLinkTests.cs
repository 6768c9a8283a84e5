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
    /// each kind tapped twice in a row by its number on the phone stand-in's screen, and the help page's podcast player;
    /// the stand-in server runs in-process.
    /// </summary>
    [Collection("app")]
    public class ArticleLinkTests
    {
        /// <summary>
        /// Upper bound for every screen wait; a wait that runs out means the expected text never
        /// appeared.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Used both to recognise the carousel's first page and to look up the article's
        /// ArticleHtml row by Name in OpenSearchResult.
        /// </summary>
        const string Article = "Community-acquired pneumonia: severity scoring";

        /// <summary>
        /// The January 2024 issue downloaded from the stand-in server and opened in the carousel on
        /// its first article (pneumonia: two figures, two references, a web page, a PDF, an e-mail
        /// address and a video); its last page is a PDF article.
        /// </summary>
        static async Task<(Android.Phone Phone, IAsyncDisposable Server)> OpenArticle()
        {
            // Gives a new data folder with the initial pack applied; GetContent then fetches the
            // January issue's own pack before the phone starts.
            var (server, repository, contentManager) = await AppData.FirstRunContent();
            // Single throws unless exactly one master folder is named January 2024.
            var january = repository.GetFoldersByQuery("SELECT * FROM Folder WHERE IsMasterFolder = 1").Single(f => f.Name == "January 2024");
            await contentManager.GetContent(january.Id);

            var phone = Android.Phone.Start(typeof(JALBEREX.Droid.MainActivity));
            // The app starts either on the home screen showing the January cover or on the login
            // page; "back" leaves the login page.
            var home = phone.WaitForScreen(s => s.Contains("2024-01-cover.png") || s.Contains("== Login =="), Wait);
            if (home.Contains("== Login =="))
                phone.Run("back");
            // The server listens on a free port chosen at start, so the podcast player's base
            // address is set from this run's Url.
            phone.Invoke(() => Application.Current.Resources["PodcastApiUrl"] = server.Url + "/services/PodcastEndpoint");
            // Publishes the same navigation message the content menu sends, with the issue's id
            // and name, to open it in the carousel.
            phone.Invoke(() => ((PrismApplication)phone.App).Container.Resolve<IEventAggregator>()
                .GetEvent<ContentMenuNavigationEvent>()
                .Publish(new ContentNavigationMessage { NodeId = january.Id, NodeTitle = january.Name }));
            // "carousel 1/4" is the first of the issue's four pages.
            phone.WaitForScreen(s => s.Contains("carousel 1/4") && s.Contains(Article), Wait);
            // The caller disposes the server with await using, which stops it when the test ends.
            return (phone, server);
        }

        /// <summary>A tap on the numbered link with this text on the screen shown.</summary>
        static string TapLink(Android.Phone phone, string text) => phone.Run("tap " + Number(phone.Screen(), "link: " + text));

        /// <summary>
        /// Depth-first walk over LogicalChildren, each element before its children; a null root
        /// yields nothing.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Element> Descendants(Element e)
        {
            if (e == null) yield break;
            yield return e;
            foreach (var child in e.LogicalChildren)
                foreach (var d in Descendants(child))
                    yield return d;
        }

        /// <summary>
        /// Waits for carousel page 1 with the article and no "(back)" entry, so whatever was opened
        /// on top has gone; callers pass "" when the link left the app and there is nothing to go
        /// back from.
        /// </summary>
        static string BackToArticle(Android.Phone phone, string command = "back")
        {
            phone.Run(command);
            return phone.WaitForScreen(s => s.Contains("carousel 1/4") && s.Contains(Article) && !s.Contains("(back)"), Wait);
        }

        /// <summary>
        /// Each round opens reference [1] and follows its link; the first round also copies the
        /// reference text.
        /// </summary>
        [Fact]
        public async Task AReferenceLinkOpensThePopupWithTheReferenceTwice()
        {
            var (phone, server) = await OpenArticle();
            await using var _ = server;
            string OpenReference()
            {
                TapLink(phone, "[1]");
                return phone.WaitForScreen(s => s.Contains("Reference ==") && s.Contains("1. Example B, et al. Defining community"), Wait);
            }
            for (int time = 0; time < 2; time++)
            {
                var popup = OpenReference();
                // The first round closes the popup after copying and reopens it, so both rounds
                // follow the link from a fresh popup.
                if (time == 0)
                {
                    var copied = phone.Run("tap " + Number(popup, "(COPY)"));
                    Assert.Contains("(COPIED)", copied);
                    // The clipboard must hold the reference text itself, not just show the
                    // (COPIED) label.
                    Assert.StartsWith("1. Example B, et al. Defining community", await Xamarin.Essentials.Clipboard.GetTextAsync());
                    BackToArticle(phone, "tap " + Number(copied, "(Close)"));
                    popup = OpenReference();
                }
                // The reference's own link: the popup closes and the web page opens.
                TapLink(phone, "doi:10.0000/stl.58.5.377");
                phone.WaitForScreen(s => s.Contains("== https://doi.example.org/10.0000/stl.58.5.377 =="), Wait);
                BackToArticle(phone);
            }
            // No errors may be recorded over either round.
            Assert.Empty(phone.Errors);
        }

        /// <summary>
        /// Each round opens the gallery from the Figure 1 link and swipes to Figure 2 to check both
        /// captions.
        /// </summary>
        [Fact]
        public async Task AnImageLinkOpensTheGalleryOnThatImageTwice()
        {
            var (phone, server) = await OpenArticle();
            await using var _ = server;
            for (int time = 0; time < 2; time++)
            {
                TapLink(phone, "Figure 1");
                var gallery = phone.WaitForScreen(s => s.Contains("== 1 of 2 =="), Wait);
                Assert.Contains("Figure 1. Community-acquired pneumonia: severity scoring", gallery);
                // The swipe's reply may come before the gallery redraws, so the next line waits
                // for the second image.
                var next = phone.Run("swipe left");
                next = phone.WaitForScreen(s => s.Contains("== 2 of 2 =="), Wait);
                Assert.Contains("Figure 2. CURB-65 and the place of care", next);
                BackToArticle(phone);
            }
        }

        /// <summary>
        /// The web link opens in the app twice; the PDF and e-mail links are then checked only
        /// through the console lines the phone writes.
        /// </summary>
        [Fact]
        public async Task AWebLinkOpensTheWebPageTwiceAndPdfAndMailLinksLeaveTheApp()
        {
            var (phone, server) = await OpenArticle();
            await using var _ = server;
            for (int time = 0; time < 2; time++)
            {
                TapLink(phone, "national guidance");
                var web = phone.WaitForScreen(s => s.Contains("web: https://guidance.example.org/pneumonia"), Wait);
                Assert.Contains("== https://guidance.example.org/pneumonia ==", web);
                BackToArticle(phone);
            }
            // What the phone is asked to open is written to the console.
            var console = new StringWriter();
            var before = Console.Out;
            // Synchronized because the phone can write from other threads while the test reads the
            // text.
            Console.SetOut(TextWriter.Synchronized(console));
            // Counts exact matching lines, so round 2 waits for a count of 2; a request repeated
            // within one round never reaches the expected count.
            int Asked(string line) => console.ToString().Split('\n').Count(l => l.Trim() == line);
            try
            {
                for (int time = 1; time <= 2; time++)
                {
                    // A PDF goes to the browser after the app's notice.
                    TapLink(phone, "PDF");
                    // Also ends on an error, so a failure shows at once instead of after the full
                    // wait.
                    phone.WaitForScreen(s => s.Contains("This link opens in your browser.") || phone.Errors.Count > 0, Wait);
                    Assert.Empty(phone.Errors);
                    // Taps the notice's first numbered button to go on to the browser.
                    phone.Run("tap 1");
                    phone.WaitForScreen(s => Asked("[phone] open in browser: https://guidance.example.org/pneumonia.pdf") == time, Wait);
                    BackToArticle(phone, "");
                    TapLink(phone, "editor@jalberex.example");
                    phone.WaitForScreen(s => Asked("[email] composer opened: to=editor@jalberex.example") == time, Wait);
                    BackToArticle(phone, "");
                }
            }
            finally
            {
                // Restored here so later tests don't write into this StringWriter.
                Console.SetOut(before);
            }
            Assert.Empty(phone.Errors);
        }

        /// <summary>The first article web view on the page the detail shows (the carousel or a search result).</summary>
        static MXWebView ArticleView(Android.Phone phone) => phone.Invoke(() =>
            Descendants(((NavigationPage)((FlyoutPage)Application.Current.MainPage).Detail).CurrentPage).OfType<MXWebView>().First());

        /// <summary>The article opened from search, on top of the carousel.</summary>
        static void OpenSearchResult(Android.Phone phone)
        {
            // Finds the article's id in the pinned data folder's database, for the search-result
            // page's parameter.
            var id = new Repository().GetArticleHtmlByQuery("SELECT * FROM ArticleHtml WHERE Name = '" + Article + "'").Id;
            phone.Invoke(() => ((PrismApplication)phone.App).Container.Resolve<INavigationService>().NavigateAsync("SearchResultDisplayPage?searchResultId=" + id));
            phone.WaitForScreen(s => s.Contains("== Search result =="), Wait);
        }

        [Fact]
        public async Task AWebLinkWithSeveralQueryValuesOpensItsWholeAddressInTheArticleAndInASearchResult()
        {
            // Two query values joined by &, to show the whole address survives, not just the part
            // up to the first value.
            const string Url = "https://guidance.example.org/search?topic=pneumonia&year=2024";
            var (phone, server) = await OpenArticle();
            await using var _ = server;
            string Follow()
            {
                var view = ArticleView(phone);
                // Raises the web view's link event on the UI thread, as a tap on such a link in
                // the page would.
                phone.Invoke(() => view.SendLinkClicked(Url));
                // Waits only for the address prefix; the assert then checks the whole address, so
                // a cut-off address fails the assert instead of timing out.
                return phone.WaitForScreen(s => s.Contains("web: https://guidance.example.org/search"), Wait);
            }
            Assert.Contains("== " + Url + " ==", Follow());
            BackToArticle(phone);
            OpenSearchResult(phone);
            Assert.Contains("== " + Url + " ==", Follow());
        }

        [Fact]
        public async Task ARelativeLinkToAPdfOpensNothingAndLeavesThePdfLinkWorkingInTheArticleAndInASearchResult()
        {
            // A relative address with a PDF inside its query.
            const string Relative = "viewer.html?file=https://guidance.example.org/pneumonia.pdf";
            var (phone, server) = await OpenArticle();
            await using var _ = server;
            var console = new StringWriter();
            var before = Console.Out;
            Console.SetOut(TextWriter.Synchronized(console));
            try
            {
                // After the app's notice nothing opens; the article's own PDF link then opens as before.
                string Notice(Action tap)
                {
                    tap();
                    var notice = phone.WaitForScreen(s => s.Contains("This link opens in your browser.") || phone.Errors.Count > 0, Wait);
                    Assert.Empty(phone.Errors);
                    // Dismisses the notice with its OK button and returns the screen that follows.
                    return phone.Run("tap " + Number(notice, "OK"));
                }
                var view = ArticleView(phone);
                Notice(() => phone.Invoke(() => view.SendLinkClicked(Relative)));
                // Gives the relative link time to open something before the PDF link is tried.
                phone.WaitQuiet(TimeSpan.FromSeconds(1), Wait);
                Notice(() => TapLink(phone, "PDF"));
                // The article's own PDF link still reaches the browser after the relative link
                // opened nothing.
                phone.WaitForScreen(s => console.ToString().Contains("[phone] open in browser: https://guidance.example.org/pneumonia.pdf"), Wait);

                OpenSearchResult(phone);
                view = ArticleView(phone);
                Notice(() => phone.Invoke(() => view.SendLinkClicked(Relative)));
                phone.WaitQuiet(TimeSpan.FromSeconds(1), Wait);
                Assert.Empty(phone.Errors);
                // Neither the article nor the search result asked the phone to open the relative
                // address.
                Assert.DoesNotContain("viewer.html", console.ToString());
            }
            finally
            {
                Console.SetOut(before);
            }
        }

        [Fact]
        public async Task ANumberedLinkInAPdfArticleMovesTheCarouselToThatPage()
        {
            var (phone, server) = await OpenArticle();
            await using var _ = server;
            // Three swipes from page 1 reach page 4, the PDF article.
            for (int page = 2; page <= 4; page++)
                phone.Run("swipe left");
            phone.WaitForScreen(s => s.Contains("carousel 4/4") && s.Contains("pdf: "), Wait);

            // The PDF view on the page now shown.
            var pdf = phone.Invoke(() => Descendants(((NavigationPage)((FlyoutPage)Application.Current.MainPage).Detail).CurrentPage).OfType<MXCustomPdfWebView>().First());
            // The issue pack's PDF, stored with the pack's images.
            Assert.True(File.Exists(ImageHandler.GetImageLocation(pdf.Uri)), pdf.Uri);
            // A "#page/2" link moves the carousel to page 2, whose article is the inhaler
            // technique one.
            phone.Invoke(() => pdf.SendLinkClicked(pdf.Uri + "#page/2"));

            Assert.Contains("Inhaler technique", phone.WaitForScreen(s => s.Contains("carousel 2/4"), Wait));
        }

        [Fact]
        public async Task AVideoLinkOpensThePlayerPlayingItTwice()
        {
            // Each round taps the video link and waits for the player to report the video playing.
            var (phone, server) = await OpenArticle();
            await using var _ = server;
            for (int time = 0; time < 2; time++)
            {
                TapLink(phone, "video");
                phone.WaitForScreen(s => s.Contains("playing: curb65-explained"), Wait);
                BackToArticle(phone);
            }
        }

        [Fact]
        public async Task TheHelpPagesPodcastPlayerListsPlaylistsAndPlaysATrackTwice()
        {
            var (phone, server) = await OpenArticle();
            await using var _ = server;
            // The help page is opened through the navigation service, not by a screen tap.
            phone.Invoke(() => ((PrismApplication)phone.App).Container.Resolve<INavigationService>().NavigateAsync("HelpPage"));
            var help = phone.WaitForScreen(s => s.Contains("(Podcast player)"), Wait);
            // What the player is asked to play is written to the console.
            var console = new StringWriter();
            var before = Console.Out;
            Console.SetOut(TextWriter.Synchronized(console));
            // Counts play requests for the chosen track's stream URL, including repeats.
            int Played() => console.ToString().Split('\n').Count(l => l.Contains("[media] playing: ") && l.Trim().EndsWith("/tracks/606942677/stream"));
            try
            {
                for (int time = 0; time < 2; time++)
                {
                    phone.Run("tap " + Number(help, "(Podcast player)"));
                    var playlists = phone.WaitForScreen(s => s.Contains("== All Podcasts ==") && s.Contains("Diabetes in primary care"), Wait);
                    // "5 tracks" is the track count the server's playlist route reports.
                    Assert.Contains("5 tracks", playlists);
                    phone.Run("tap " + Number(playlists, "The JALBEREX Podcast"));
                    var tracks = phone.WaitForScreen(s => s.Contains("Inhaler technique in five minutes"), Wait);
                    // No track is marked as playing before one is tapped.
                    Assert.DoesNotContain("(playing)", tracks);
                    var playing = phone.Run("tap " + Number(tracks, "Inhaler technique in five minutes"));
                    playing = phone.WaitForScreen(s => s.Contains("/tracks/606942677/stream"), Wait);
                    // Drops the " | " column separators so the title and its (playing) mark match
                    // as one phrase.
                    Assert.Contains("Inhaler technique in five minutes (playing)", playing.Replace(" | ", " "));
                    // Retry connection plays the chosen track again.
                    var played = Played();
                    phone.Run("tap " + Number(playing, "(Retry connection)"));
                    phone.WaitForScreen(s => Played() > played || phone.Errors.Count > 0, Wait);
                    Assert.Empty(phone.Errors);
                    // Two backs return from tracks to playlists to the help page, where the next
                    // round reopens the player.
                    phone.Run("back");
                    phone.WaitForScreen(s => s.Contains("== All Podcasts =="), Wait);
                    phone.Run("back");
                    help = phone.WaitForScreen(s => s.Contains("(Podcast player)"), Wait);
                }
            }
            finally
            {
                Console.SetOut(before);
            }
        }

        /// <summary>The number shown on the screen line holding the text.</summary>
        static int Number(string screen, string text)
        {
            // Takes the first line containing both the text and "["; First throws if no such line
            // is shown.
            var line = screen.Split('\n').First(l => l.Contains(text) && l.Contains("["));
            var open = line.IndexOf('[');
            // The number is read between the first "[" and the next "]", with any trailing "*"
            // dropped: "[12*] link: PDF" gives 12.
            return int.Parse(line.Substring(open + 1, line.IndexOf(']', open) - open - 1).TrimEnd('*'));
        }
    }
}
