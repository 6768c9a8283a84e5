/*
 * Runs the CPD screens of the app against an in-process server and checks both what the phone's
 * screen shows and what the repository or server ends up holding. Most tests start from
 * StartAsync, which downloads every issue and saves a signed-in user whose CPD year is the current
 * year before the app starts. The tests move through screens by reading the screen text, finding
 * an element's bracketed number with N and tapping it with Tap, or by sending a page name straight
 * to the top view model. The export test instead signs in through the app's login page and then
 * checks the request the server received.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BRINOFEN.Base;
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.Models.Enums;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Newtonsoft.Json;
using Prism.Events;
using StandIn.Server;
using Xunit;

namespace JALBEREX.Tests
{
    /// <summary>
    /// CPD on the phone stand-in with the stand-in server in-process: the article's MCQ test, a CPD
    /// record from the options popup, the user's CPD profile with the year's points, the change of
    /// CPD year, the profile details, a saved record's form (go to article, another form type), and a
    /// record exported from the profile page of an issue's home.
    /// </summary>
    [Collection("app")]
    public class CpdTests
    {
        /// <summary>
        /// Every wait for a screen uses this limit, so a screen that never appears fails the test
        /// after 60 seconds instead of hanging.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
        /// <summary>
        /// The saved user, the records the tests add and the repository lookups all share this id,
        /// so the lookups find exactly what the test saved.
        /// </summary>
        const string UserId = "7c0e5b1a-3d2f-4e8a-9b6c-1a2b3c4d5e6f";
        // "Inhaler technique: a practical review", January 2024, and its test (stubs/Server/Content).
        const string ArticleId = "48ff84e9-66bb-4a16-878d-4e9890d5b79b";
        /// <summary>
        /// This is the current UTC year as text. It is saved as the user's CPD year, and records
        /// dated with it fall inside that year.
        /// </summary>
        static readonly string Year = DateTime.UtcNow.Year.ToString();

        /// <summary>A signed-in user with a CPD year, every issue downloaded, the app started.</summary>
        static async Task<(Android.Phone Phone, Repository Repository, IAsyncDisposable Server)> StartAsync()
        {
            // Returns the in-process server, the repository and the content manager, already
            // filled by a first-run download.
            var (server, repository, contentManager) = await AppData.FirstRunContent();
            // An issue not yet downloaded is downloaded and opened by the home page by itself, at a time of its own.
            foreach (var issue in repository.GetFoldersByQuery("SELECT * FROM Folder WHERE IsMasterFolder = 1"))
                await contentManager.GetContent(issue.Id);
            // The user is saved before the phone starts, so the app starts with a current,
            // authorised user whose CPD year and active CPD year are both the current year.
            repository.SaveUserInfo(new AppUser
            {
                Id = UserId,
                Name = "Alex Reader",
                IsCurrentUser = true,
                IsAuthorized = true,
                CPDYear = Year,
                ActiveCPDYear = Year,
                LastAuth = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff")
            });

            var phone = Android.Phone.Start(typeof(JALBEREX.Droid.MainActivity));
            // Either the issue cover or the login page may come up first, so the first wait
            // accepts either one.
            var home = phone.WaitForScreen(s => s.Contains("2024-01-cover.png") || s.Contains("== Login =="), Wait);
            if (home.Contains("== Login =="))
                phone.Run("back");
            phone.WaitForScreen(s => s.Contains("2024-01-cover.png"), Wait);
            return (phone, repository, server);
        }

        /// <summary>
        /// Returns the number of the first screen line that contains the text and a bracketed
        /// number. For example, the line "[12] (Save)" with the text "(Save)" gives "12". If no
        /// line matches, it throws and the message carries the whole screen, which shows what was
        /// actually displayed.
        /// </summary>
        static string N(string screen, string text)
        {
            var line = screen.Split('\n').FirstOrDefault(l => l.Contains(text) && Regex.IsMatch(l, @"\[\d+\]"))
                ?? throw new Xunit.Sdk.XunitException("no numbered \"" + text + "\" on the screen:\n" + screen);
            return Regex.Match(line, @"\[(\d+)\]").Groups[1].Value;
        }

        /// <summary>
        /// The screen is read just before the tap, so the number belongs to the current layout. The
        /// returned screen is the first one that satisfies the predicate.
        /// </summary>
        internal static string Tap(Android.Phone phone, string text, Func<string, bool> then)
        {
            phone.Run("tap " + N(phone.Screen(), text));
            return phone.WaitForScreen(then, Wait);
        }

        /// <summary>
        /// Walks down from MainPage, taking a flyout page's Detail and a navigation page's
        /// CurrentPage, until it reaches a page that is neither. It returns that page's binding
        /// context, and the cast throws if that context is not a BaseViewModel.
        /// </summary>
        static BaseViewModel Top(Android.Phone phone)
        {
            Xamarin.Forms.Page page = ((Xamarin.Forms.Application)phone.App).MainPage;
            while (page is Xamarin.Forms.FlyoutPage || page is Xamarin.Forms.NavigationPage)
                page = page is Xamarin.Forms.FlyoutPage f ? f.Detail : ((Xamarin.Forms.NavigationPage)page).CurrentPage;
            return (BaseViewModel)page.BindingContext;
        }

        static string OpenProfile(Android.Phone phone)
        {
            // Navigation runs through phone.Invoke, so the view model is called on the phone's
            // thread.
            phone.Invoke(() => Top(phone).Navigate("UserProfilePage"));
            // The wait needs both the heading and the points line, so it does not return while the
            // profile is only partly drawn.
            return phone.WaitForScreen(s => s.Contains("== My CPD ==") && s.Contains("Points this CPD year"), Wait);
        }

        [Fact]
        public async Task AnsweredTestShowsItsScoreAndSavesTheResult()
        {
            var (phone, repository, server) = await StartAsync();
            await using var _ = server;

            // The article id goes in the page's query string, so the test shown is that article's
            // test.
            phone.Invoke(() => Top(phone).Navigate("McqPage?a_id=" + ArticleId));
            var test = phone.WaitForScreen(s => s.Contains("Score needed to pass: 60%") && s.Contains("(Submit answers)"), Wait);
            // Statements 1 and 3 are true, 2 is false: "True" to all three is two right answers of three.
            var trueButtons = test.Split('\n').Where(l => l.Contains("(True)")).Select(l => Regex.Match(l, @"\[(\d+)\]").Groups[1].Value).ToArray();
            Assert.Equal(3, trueButtons.Length);
            foreach (var button in trueButtons)
                phone.Run("tap " + button);
            var result = Tap(phone, "(Submit answers)", s => s.Contains("Your score:"));

            // Two right answers out of three are expected to show as 66, that is, two thirds with
            // the fraction dropped. Since 66 is at least the 60 needed, the result reads "Passed".
            Assert.Contains("Your score: 66%", result);
            Assert.Contains("Passed", result);
            // The saved result is found by article id and the MCQ form type, and its Content is
            // JSON that holds the score and the pass flag.
            var saved = repository.GetUserContentOfTypeForArticleId(ArticleId, FormType.MCQ);
            var mcq = JsonConvert.DeserializeObject<McqResult>(saved.Content);
            Assert.Equal(66, mcq.TestScore);
            Assert.True(mcq.TestIsPassed);
        }

        [Fact]
        public async Task ARecordAddedFromTheCpdOptionsIsSaved()
        {
            var (phone, repository, server) = await StartAsync();
            await using var _ = server;

            phone.Invoke(() => Top(phone).Navigate("CpdOptionsPage"));
            // The form's heading reads "Reflection", but the saved record's content type is
            // "Reflections". The lookup below uses the plural.
            var form = Tap(phone, "(Reflection)", s => s.Contains("== Reflection =="));
            phone.Run("type " + N(form, "entry:") + " Sepsis case review");
            // The wait ends when the form's heading has left the screen, so the save has gone
            // through before the repository is read.
            Tap(phone, "(Save)", s => !s.Contains("== Reflection =="));

            // Single also fails when more than one Reflections record exists for the user, so
            // exactly one save must have happened.
            var record = repository.GetUserContentForUserId(UserId).Single(c => c.ContentType == "Reflections");
            Assert.Equal("Sepsis case review", record.Name);
        }

        [Fact]
        public async Task TheProfileShowsTheYearsPointsAndOpensASectionsRecord()
        {
            var (phone, repository, server) = await StartAsync();
            await using var _ = server;
            // Saves a PlannedLearning record for the user. As this test fills them, answer "1"
            // holds the name, answer "14" the date and answer "0" the points.
            void Record(string id, string name, string date, string points) => repository.SaveUserContent(new UserContent
            {
                Id = id, UserId = UserId, ContentType = "PlannedLearning", Name = name,
                UpdateDate = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff"),
                Content = JsonConvert.SerializeObject(new[]
                {
                    new LearningQuestionAnswer { Id = "1", Answer = name },
                    new LearningQuestionAnswer { Id = "14", Answer = date },
                    new LearningQuestionAnswer { Id = "0", Answer = points }
                })
            });
            // Only the first two records fall in the current year, so the total is 2 + 1.5 = 3.5.
            // The third record is dated long before, so its 4 points are left out.
            Record("r1", "Asthma course", Year + "-03-01", "2");
            Record("r2", "Sepsis webinar", Year + "-05-01", "1.5");
            Record("r3", "Old course", "2001-05-01", "4");

            var profile = OpenProfile(phone);
            Assert.Contains("Points this CPD year: 3.5", profile);

            var section = Tap(phone, "(Planned Learning)", s => s.Contains("Asthma course"));
            // The wait needs the opened form's entry to carry the record's name, which shows that
            // the saved answers were loaded into the form.
            Tap(phone, "Asthma course", s => s.Contains("== Planned learning ==") && s.Contains("entry: \"Asthma course\""));
        }

        /// <summary>A saved Reflection record of the inhaler article, titled "Sepsis case review", dated <paramref name="date"/>.</summary>
        static void SaveReflection(Repository repository, string date) => repository.SaveUserContent(new UserContent
        {
            Id = "r1", UserId = UserId, ContentType = "Reflections", Name = "Sepsis case review", ArticleId = ArticleId,
            UpdateDate = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff"),
            Content = JsonConvert.SerializeObject(new[]
            {
                new LearningQuestionAnswer { Id = "1", Answer = "Sepsis case review" },
                new LearningQuestionAnswer { Id = "14", Answer = date }
            })
        });

        [Fact]
        public async Task GoToArticleLeavesTheFormOnlyOnceTheDatePromptIsAnsweredAndTheRecordSaved()
        {
            var (phone, repository, server) = await StartAsync();
            await using var _ = server;
            // A date outside the CPD year: saving asks first.
            SaveReflection(repository, "2001-05-01");

            phone.Invoke(() => Top(phone).Navigate("GenericFormPage?key_form_id=r1"));
            var form = phone.WaitForScreen(s => s.Contains("== Reflection ==") && s.Contains("(Go to article)"), Wait);
            // The title entry is found by its current text, and the revised title is typed into
            // it.
            phone.Run("type " + N(form, "entry: \"Sepsis case review\"") + " Sepsis case review, revised");
            var prompt = Tap(phone, "(Go to article)", s => s.Contains("CPD date warning"));
            // The form stays until the prompt is answered.
            phone.WaitQuiet(TimeSpan.FromSeconds(2), Wait);
            Assert.IsType<BRINOFEN.Base.ViewModels.GenericFormPageViewModel>(phone.Invoke(() => Top(phone)));

            // The search for "Continue" starts at the prompt's heading, so a "Continue" earlier on
            // the screen cannot be tapped instead.
            phone.Run("tap " + N(prompt.Substring(prompt.IndexOf("CPD date warning")), "Continue"));
            phone.WaitForScreen(s => s.Contains("carousel") && s.Contains("Inhaler technique"), Wait);
            // The phone must be quiet before the repository is read, so the save that follows the
            // prompt has finished.
            phone.WaitQuiet(TimeSpan.FromSeconds(2), Wait);
            Assert.Equal("Sepsis case review, revised", repository.GetUserContentForId("r1").Name);
        }

        [Fact]
        public async Task AnotherFormTypeChosenForASavedRecordOpensThatFormAndIsSaved()
        {
            var (phone, repository, server) = await StartAsync();
            await using var _ = server;
            // A form-type question on the Reflection and Planned learning forms, its options the two forms' ids.
            repository.ExecuteSQLCommand("INSERT INTO FormQuestion (Id, InputType, QuestionText, Options) VALUES ('15', 'SelectFormType', 'Type of record', "
                + "'[{\"Id\":\"7\",\"Name\":\"Reflection\",\"Value\":\"7\"},{\"Id\":\"12\",\"Name\":\"Planned learning\",\"Value\":\"12\"}]')");
            // Both forms get the same question list, with the form-type question first, so either
            // form can switch to the other.
            repository.ExecuteSQLCommand("UPDATE Form SET Questions = '[{\"Id\":\"15\"},{\"Id\":\"1\"},{\"Id\":\"14\"},{\"Id\":\"40\"}]' WHERE Id IN ('7', '12')");
            SaveReflection(repository, Year + "-03-01");

            phone.Invoke(() => Top(phone).Navigate("GenericFormPage?key_form_id=r1"));
            phone.WaitForScreen(s => s.Contains("== Reflection ==") && s.Contains("Type of record"), Wait);
            // Tapping the question opens a chooser. The wait needs "Planned learning" to show
            // while the Reflection heading is gone.
            Tap(phone, "Type of record", s => s.Contains("Planned learning") && !s.Contains("== Reflection =="));
            var form = Tap(phone, "Planned learning", s => s.Contains("== Planned learning =="));
            // The record's title entry is carried over into the other form.
            Assert.Contains("entry: \"Sepsis case review\"", form);
            Tap(phone, "(Save)", s => !s.Contains("== Planned learning =="));

            var record = repository.GetUserContentForId("r1");
            // The record keeps the id "r1" but now has the new content type, so the switch updated
            // the record instead of adding a new one.
            Assert.Equal("PlannedLearning", record.ContentType);
            Assert.Equal("Sepsis case review", record.Name);
        }

        [Fact]
        public async Task AChangedCpdYearIsSavedAndShownOnTheProfile()
        {
            var (phone, repository, server) = await StartAsync();
            await using var _ = server;
            // The next year is used so that the new value differs from the saved CPD year.
            var next = (DateTime.UtcNow.Year + 1).ToString();

            var profile = OpenProfile(phone);
            var change = Tap(phone, "(Change CPD year)", s => s.Contains("== Change CPD year =="));
            // The year is typed into the page's first numbered entry.
            phone.Run("type " + N(change, "entry:") + " " + next);
            // The same label is tapped three times. The first tap opens the page, this tap brings
            // up the confirmation, and the last tap confirms and returns to the profile showing
            // the new year.
            Tap(phone, "(Change CPD year)", s => s.Contains("You are about to change your CPD year"));
            Tap(phone, "(Change CPD year)", s => s.Contains("== My CPD ==") && s.Contains("CPD year: " + next));

            Assert.Equal(next, repository.GetUserForUserId(UserId).CPDYear);
        }

        [Fact]
        public async Task EditedProfileDetailsAreSavedAndShownOnTheProfile()
        {
            var (phone, repository, server) = await StartAsync();
            await using var _ = server;

            OpenProfile(phone);
            var edit = Tap(phone, "(Edit profile)", s => s.Contains("== Edit profile =="));
            // The name entry is found by its current text before the new name is typed.
            phone.Run("type " + N(edit, "entry: \"Alex Reader\"") + " Alex Q. Reader");
            Tap(phone, "(Save)", s => s.Contains("== My CPD ==") && s.Contains("Alex Q. Reader"));

            Assert.Equal("Alex Q. Reader", repository.GetUserForUserId(UserId).Name);
        }

        [Fact]
        public async Task ARecordExportedFromTheIssuesProfilePageReachesTheServer()
        {
            // This test does not use StartAsync, so no user is saved and only the February issue
            // is downloaded below.
            var (server, repository, contentManager) = await AppData.FirstRunContent();
            await using var _ = server;
            var february = repository.GetFoldersByQuery("SELECT * FROM Folder WHERE IsMasterFolder = 1").Single(f => f.Name == "February 2024");
            await contentManager.GetContent(february.Id);
            var phone = Android.Phone.Start(typeof(JALBEREX.Droid.MainActivity));
            // The export is posted to this URL, and a GET on the same URL later returns what the
            // server received.
            var url = server.Url + "/services/UserDataEndpoint/ExportSummary";
            // The endpoint resources are changed on the phone's thread so that sign-in,
            // permissions and export all go to the in-process server.
            phone.Invoke(() =>
            {
                var resources = Xamarin.Forms.Application.Current.Resources;
                resources["AUTH_URL"] = server.Url + "/services/Authentication/UserData";
                resources["AUTH_USER_STATUS_URL"] = server.Url + "/services/Authentication/PermissionList/";
                resources["ExportSummaryUrl"] = url;
            });
            // The cast gives access to the Prism container, which is used below to publish a
            // navigation event.
            var app = (Prism.Unity.PrismApplication)phone.App;

            // Signed in on this app's sign-in page, which gives the user no CPD year: the home page's
            // gate opens it once the app has started.
            var login = phone.WaitForScreen(s => s.Contains("== Login =="), Wait);
            phone.Run("type " + N(login, "(Email or user name)") + " subscriber@example.org");
            phone.Run("type " + N(login, "(Password)") + " Subscriber-2024");
            Tap(phone, "(LOGIN)", s => !s.Contains("== Login =="));
            // Signing in on this page leaves the current user with no CPD year.
            Assert.Null(repository.GetCurrentUser().CPDYear);

            // February's home page opens this app's profile page from its "My CPD" cell.
            phone.Invoke(() => app.Container.Resolve<IEventAggregator>().GetEvent<BRINOFEN.Base.Events.ContentMenuNavigationEvent>()
                .Publish(new BRINOFEN.Base.Messages.ContentNavigationMessage { NodeId = february.Id, NodeTitle = february.Name }));
            phone.WaitForScreen(s => s.Contains("== February 2024 ==") && s.Contains("My CPD"), Wait);
            Tap(phone, "My CPD", s => s.Contains("== My profile =="));
            var edit = Tap(phone, "(Edit profile)", s => s.Contains("== Edit profile =="));
            // Collects the numbers of every entry on the edit page in screen order. The first
            // entry gets the name and the second gets the email.
            var entries = Regex.Matches(edit, @"\[(\d+)\] entry:").Select(m => m.Groups[1].Value).ToArray();
            phone.Run($"type {entries[0]} Alex Reader");
            phone.Run($"type {entries[1]} alex@example.org");
            Tap(phone, "(Save)", s => s.Contains("== My profile =="));
            Tap(phone, "(Add CPD record)", s => s.Contains("(Reflection)"));
            var form = Tap(phone, "(Reflection)", s => s.Contains("== Reflection =="));
            phone.Run("type " + N(form, "entry:") + " Sepsis case review");
            Tap(phone, "(Save)", s => s.Contains("== My profile =="));

            var export = Tap(phone, "(Export summary)", s => s.Contains("== Export summary =="));
            Assert.Contains("alex@example.org", export);
            phone.Run("tap " + N(export, "(Export)"));
            // Below the minimum points the app warns first, then sends all the same.
            phone.WaitForScreen(s => s.Contains("Not enough CPD points"), Wait);
            // This taps the element numbered 1 on the warning instead of looking it up by label.
            phone.Run("tap 1");
            phone.WaitForScreen(s => s.Contains("Thanks for exporting your CPD"), Wait);

            using var http = new System.Net.Http.HttpClient();
            var received = Newtonsoft.Json.Linq.JArray.Parse(await http.GetStringAsync(url));
            // Assert.Single requires exactly one received export, and its "Export" object is what
            // the app sent.
            var sent = (Newtonsoft.Json.Linq.JObject)Assert.Single(received)["Export"];
            Assert.Equal("alex@example.org", (string)sent["email"]);
            // The export carries only the one Reflection record added above.
            Assert.Equal(new[] { "Sepsis case review" }, sent["UserContent"].Select(c => (string)c["Name"]).ToArray());
        }
    }
}
