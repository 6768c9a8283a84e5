/*
 * Drives the app on the Android.Phone harness with the content server running in process, and
 * checks both what the screen shows and the NotesBookmarks rows the repository holds.
 * OpenArticleAsync seeds a first run: it downloads every issue, stores a signed-in current user,
 * starts the app, dismisses a login page if one shows, and publishes a navigation event that opens
 * March 2024 in the carousel. Tests then tap and type numbered screen elements, whose numbers N
 * reads from the screen text. WriteNote is the shared path that creates a note and returns once
 * the carousel shows its indicator. Top finds the visible view model so tests can navigate without
 * tapping.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BRINOFEN.Base;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Messages;
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.Models.Enums;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Newtonsoft.Json;
using Prism.Events;
using Prism.Navigation;
using Prism.Unity;
using StandIn.Server;
using Xunit;

namespace JALBEREX.Tests
{
    /// <summary>
    /// Notes and bookmarks on an article (GenericFormPage, the text editor, the carousel's notes
    /// indicator), the profile page that lists them, and the e-mail editor's check, on the phone
    /// stand-in with the stand-in server in-process.
    /// </summary>
    [Collection("app")]
    public class NotesAndProfileTests
    {
        /// <summary>
        /// Timeout for every WaitForScreen call in this class.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Saved as the current user in OpenArticleAsync and used by Notes to read rows back, so
        /// notes written through the app are found only while both use this value.
        /// </summary>
        const string UserId = "4b1d7c2e-9a51-4f0e-8c3d-2f6a1e9b7c01";

        /// <summary>A signed-in subscriber reading March 2024 in the carousel.</summary>
        static async Task<(Android.Phone Phone, Repository Repository, IAsyncDisposable Server)> OpenArticleAsync()
        {
            // The server is handed back to the caller, which disposes it; the repository and
            // content manager are only needed for seeding.
            var (server, repository, contentManager) = await AppData.FirstRunContent();
            // Every issue is downloaded first, so the home page's issue widgets start no download.
            var issues = repository.GetFoldersByQuery("SELECT * FROM Folder WHERE IsMasterFolder = 1");
            // Issues are fetched one after another, each awaited before the next starts.
            foreach (var issue in issues)
                await contentManager.GetContent(issue.Id);
            // Single throws unless exactly one issue has this name.
            var march = issues.Single(f => f.Name == "March 2024");
            // The user must be stored before the phone starts so the app finds a signed-in,
            // authorised reader; LastAuth is UTC with seven fractional digits.
            repository.SaveUserInfo(new BRINOFEN.Base.Models.Profile.AppUser
            {
                Id = UserId,
                IsCurrentUser = true,
                IsAuthorized = true,
                LastAuth = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff")
            });

            var phone = Android.Phone.Start(typeof(JALBEREX.Droid.MainActivity));
            // The first screen is either home, recognised by the January cover image, or a login
            // page; the wait accepts both.
            var home = phone.WaitForScreen(s => s.Contains("2024-01-cover.png") || s.Contains("== Login =="), Wait);
            if (home.Contains("== Login =="))
                phone.Run("back");
            phone.WaitForScreen(s => s.Contains("2024-01-cover.png"), Wait);
            // Runs on the app's thread and resolves the aggregator from the app's own container,
            // so the event reaches the app's subscribers and opens the March issue by its folder
            // id.
            phone.Invoke(() => ((PrismApplication)phone.App).Container.Resolve<IEventAggregator>()
                .GetEvent<ContentMenuNavigationEvent>()
                .Publish(new ContentNavigationMessage { NodeId = march.Id, NodeTitle = march.Name }));
            // Ready once the carousel is on the first of its three pages and the notes button is
            // drawn.
            phone.WaitForScreen(s => s.Contains("carousel 1/3") && s.Contains("(Notes)"), Wait);
            return (phone, repository, server);
        }

        /// <summary>The number shown before the first line holding <paramref name="text"/>.</summary>
        static string N(string screen, string text)
        {
            // Screen text is split into lines, and only lines carrying a bracketed number count;
            // for a line "[7] (Notes)" the result is "7". With no such line the test fails and the
            // message carries the whole screen.
            var line = screen.Split('\n').FirstOrDefault(l => l.Contains(text) && Regex.IsMatch(l, @"\[\d+\]"))
                ?? throw new Xunit.Sdk.XunitException("no numbered \"" + text + "\" on the screen:\n" + screen);
            return Regex.Match(line, @"\[(\d+)\]").Groups[1].Value;
        }

        /// <summary>Notes button, a title typed in place, the note written on the text editor page, Save.</summary>
        static string WriteNote(Android.Phone phone, string title, string note)
        {
            // The screen returned by the tap is replaced by the wait's result, since the form may
            // not be drawn yet.
            var form = phone.Run("tap " + N(phone.Screen(), "(Notes)"));
            form = phone.WaitForScreen(s => s.Contains("== Notes and bookmarks =="), Wait);
            phone.Run("type " + N(form, "entry:") + " " + title);
            // "Note" matches the first numbered line holding that word, so the order of lines on
            // the form decides which element is tapped.
            var editor = phone.Run("tap " + N(phone.Screen(), "Note"));
            editor = phone.WaitForScreen(s => s.Contains("editor:"), Wait);
            phone.Run("type " + N(editor, "editor:") + " " + note);
            // Save on the editor page returns to the form; the wait below checks that the form now
            // shows the note text.
            phone.Run("tap " + N(phone.Screen(), "(Save)"));
            form = phone.WaitForScreen(s => s.Contains("== Notes and bookmarks ==") && s.Contains(note), Wait);
            // The second Save, on the form, stores the note and closes it.
            phone.Run("tap " + N(form, "(Save)"));
            return phone.WaitForScreen(s => s.Contains("carousel") && s.Contains("(has notes)"), Wait);
        }

        /// <summary>The view model of the page on top of the home screen's navigation.</summary>
        static BaseViewModel Top(Android.Phone phone)
        {
            // Flyout pages are unwrapped to their Detail and navigation pages to their CurrentPage
            // until a plain page remains; the cast throws if its BindingContext is not a
            // BaseViewModel.
            Xamarin.Forms.Page page = ((Xamarin.Forms.Application)phone.App).MainPage;
            while (page is Xamarin.Forms.FlyoutPage || page is Xamarin.Forms.NavigationPage)
                page = page is Xamarin.Forms.FlyoutPage f ? f.Detail : ((Xamarin.Forms.NavigationPage)page).CurrentPage;
            return (BaseViewModel)page.BindingContext;
        }

        /// <summary>
        /// Rows flagged Deleted are included, which the delete test relies on.
        /// </summary>
        static UserContent[] Notes(Repository repository) =>
            repository.GetUserContentForUserId(UserId).Where(c => c.ContentType == "NotesBookmarks").ToArray();

        [Fact]
        public async Task ASavedNoteIsStoredWithItsAnswersAndTurnsOnTheIndicator()
        {
            var (phone, repository, server) = await OpenArticleAsync();
            // Disposing through await using stops the server at the end of the test, on failure
            // too.
            await using var _ = server;

            WriteNote(phone, "Foot exam", "Check pulses yearly");

            var saved = Notes(repository).Single();
            Assert.Equal("Foot exam", saved.Name);
            Assert.False(saved.Deleted);
            Assert.False(string.IsNullOrWhiteSpace(saved.UpdateDate));
            // Content is a JSON array of answers, title first and note second.
            var answers = JsonConvert.DeserializeObject<LearningQuestionAnswer[]>(saved.Content);
            Assert.Equal(new[] { "Foot exam", "Check pulses yearly" }, answers.Select(a => a.Answer));
        }

        [Fact]
        public async Task AnOpenedNoteShowsItsAnswersAndIsEditedInPlace()
        {
            var (phone, repository, server) = await OpenArticleAsync();
            await using var _ = server;
            WriteNote(phone, "Foot exam", "Check pulses yearly");

            phone.Run("tap " + N(phone.Screen(), "(Notes)"));
            // Reopening the form shows the stored title and note.
            var form = phone.WaitForScreen(s => s.Contains("entry: \"Foot exam\"") && s.Contains("Check pulses yearly"), Wait);
            Assert.Contains("(Delete)", form);
            // The typed title replaces the entry's text, as the exact name checked below shows.
            phone.Run("type " + N(form, "entry:") + " Foot exam, revised");
            phone.Run("tap " + N(phone.Screen(), "(Save)"));
            phone.WaitForScreen(s => s.Contains("carousel") && s.Contains("(has notes)"), Wait);

            // Editing updates the one stored row rather than adding a second.
            Assert.Equal("Foot exam, revised", Notes(repository).Single().Name);
        }

        [Fact]
        public async Task ADeletedNoteIsFlaggedDeletedAfterConfirmationAndTheIndicatorGoesOff()
        {
            var (phone, repository, server) = await OpenArticleAsync();
            await using var _ = server;
            WriteNote(phone, "Foot exam", "Check pulses yearly");

            phone.Run("tap " + N(phone.Screen(), "(Notes)"));
            var form = phone.WaitForScreen(s => s.Contains("(Delete)"), Wait);
            var alert = phone.Run("tap " + N(form, "(Delete)"));
            alert = phone.WaitForScreen(s => s.Contains("Are you sure you want to permanently delete this?"), Wait);
            // The search starts at the question's text so N skips the form's own "(Delete)" button
            // above it and taps the alert's button.
            phone.Run("tap " + N(alert.Substring(alert.IndexOf("permanently")), "Delete"));
            var carousel = phone.WaitForScreen(s => s.Contains("carousel") && s.Contains("(Notes)") && !s.Contains("(has notes)"), Wait);

            // The row is kept and flagged, not removed.
            Assert.True(Notes(repository).Single().Deleted);
        }

        [Fact]
        public async Task TheProfilePageSaysNoBookmarksThenListsTheSavedNote()
        {
            var (phone, repository, server) = await OpenArticleAsync();
            await using var _ = server;

            // Navigation runs on the app's thread through the view model of the page on top.
            phone.Invoke(() => Top(phone).Navigate("ProfilePage"));
            // The page loads the user's notes after it shows.
            var profile = phone.WaitForScreen(s => s.Contains("== My profile ==") && s.Contains("No bookmarks"), Wait);
            phone.Run("back");

            phone.WaitForScreen(s => s.Contains("carousel"), Wait);
            WriteNote(phone, "Foot exam", "Check pulses yearly");
            phone.Invoke(() => Top(phone).Navigate("ProfilePage"));
            profile = phone.WaitForScreen(s => s.Contains("== My profile ==") && s.Contains("Foot exam"), Wait);
            // Once a note exists, the empty-state text is gone.
            Assert.DoesNotContain("No bookmarks", profile);

            // The row opens the note in its form.
            phone.Run("tap " + N(profile, "Foot exam"));
            phone.WaitForScreen(s => s.Contains("== Notes and bookmarks ==") && s.Contains("Check pulses yearly"), Wait);
        }

        [Fact]
        public async Task TheEmailEditorRefusesAnEmptyAddressAndOneThatDoesNotMatch()
        {
            var (phone, repository, server) = await OpenArticleAsync();
            await using var _ = server;

            // The text parameter is empty, so both entries start blank.
            phone.Invoke(() => Top(phone).Navigate("EmailEditorPage?id=27&text="));
            var editor = phone.WaitForScreen(s => s.Contains("entry:") && s.Contains("(Save)"), Wait);
            // The screen returned by the tap already holds the refusal.
            var refused = phone.Run("tap " + N(editor, "(Save)"));
            Assert.Contains("Please add a valid email address.", refused);

            // Numbers of the entry lines in screen order; the two entries then get addresses that
            // differ.
            var entries = refused.Split('\n').Where(l => l.Contains("entry:")).Select(l => Regex.Match(l, @"\[(\d+)\]").Groups[1].Value).ToArray();
            phone.Run($"type {entries[0]} peer@example.org");
            phone.Run($"type {entries[1]} peer@example.com");
            Assert.Contains("The email doesn't match.", phone.Run("tap " + N(phone.Screen(), "(Save)")));
        }
    }
}
