/*
 * Exercises the user-data sync in both directions against a server started on port 0 for each
 * test. A note saved locally must land in the server's per-user JSON file, and a fresh data folder
 * signed in as the same user must pull that note back. SignedInPhone builds each phone state by
 * resetting the folder, running migrations, inserting the signed-in user and pointing four URL
 * resources at the server. CheckAndSyncUserData is not awaited, so every outcome is polled through
 * Until.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BRINOFEN.Base;
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Services.UserData;
using Newtonsoft.Json;
using Prism.Events;
using StandIn.Server;
using Xamarin.Forms;
using Xunit;

namespace JALBEREX.Tests
{
    /// <summary>
    /// The user-data sync the app's timer runs (BaseUserDataManager.CheckAndSyncUserData) against
    /// the stand-in server's user-data routes.
    /// </summary>
    [Collection("app")]
    public class UserDataSyncTests
    {
        static readonly string ContentDir = AppData.ContentDir;
        /// <summary>
        /// The same id is stored on the signed-in user and names the server's userdata file, so the
        /// writer and a later fresh folder share one server record.
        /// </summary>
        const string UserId = "4b1d7c2e-9a51-4f0e-8c3d-2f6a1e9b7c01";

        // A note as the form page stores it: the answers as JSON text.
        static readonly string NoteContent = JsonConvert.SerializeObject(new List<LearningQuestionAnswer>
        {
            new LearningQuestionAnswer { Id = "1", QuestionText = "Title", Answer = "Reflections on issue 3" },
            new LearningQuestionAnswer { Id = "14", QuestionText = "Date", Answer = "2024-03-01" }
        });

        /// <summary>A fresh data folder with the user signed in, and the sync pointed at the server.</summary>
        static (Repository, BaseUserDataManager) SignedInPhone(RunningServer server)
        {
            // Each call starts a new folder, so a second call in one test discards the writer's
            // local data and leaves the server as the note's only source.
            AppData.NewFolder();
            var repository = new Repository();
            // Migration scripts run before the user row is inserted into the freshly created
            // folder.
            new MigrationManager(repository).ExecuteMigrationScripts();
            repository.InsertUserInfo(new AppUser { Id = UserId, UserEmail = "subscriber@example.org", LoginType = "personal_subscriber", IsCurrentUser = true, IsAuthorized = true, DidAuthenticate = true });
            // Each tuple pairs a resource key with a route name; for example, GetUserContentUrl
            // becomes server.Url plus "/services/UserDataEndpoint/GetUserContent".
            foreach (var route in new[] { ("CompareUserContentVersionsUrl", "CompareUserContentVersions"), ("GetUserContentUrl", "GetUserContent"), ("PushUserContentUrl", "PushUserContent"), ("ExportSummaryUrl", "ExportSummary") })
                Application.Current.Resources[route.Item1] = server.Url + "/services/UserDataEndpoint/" + route.Item2;
            return (repository, new BaseUserDataManager(repository, new EventAggregator(), new ErrorLog(repository)));
        }

        /// <summary>
        /// Saves one note with Id "-1", stamped with the current UTC time to seven fractional
        /// digits, then starts a sync and returns the server file's text once that file appears.
        /// </summary>
        static async Task<string> WriteNoteAndSync(RunningServer server)
        {
            var (repository, manager) = SignedInPhone(server);
            repository.SaveUserContent(new UserContent { Id = "-1", ArticleId = "4237e5c2-0e84-4fe6-9931-0c3d03f7e45c", UserId = UserId, ContentType = "Note", Content = NoteContent, Name = "Reflections on issue 3", UpdateDate = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff") });
            manager.CheckAndSyncUserData();
            var userFile = Path.Combine(server.DataDir, "userdata", UserId + ".json");
            await Until(() => File.Exists(userFile));
            return File.ReadAllText(userFile);
        }

        static async Task Until(Func<bool> done)
        {
            // Polls every 100 ms for up to 15 seconds. The final Assert re-checks done, so a
            // timeout fails the test instead of returning quietly.
            var end = DateTime.UtcNow.AddSeconds(15);
            while (!done() && DateTime.UtcNow < end)
                await Task.Delay(100);
            Assert.True(done());
        }

        [Fact]
        public async Task ANoteWrittenOnThePhoneReachesTheServer()
        {
            await using var server = await ServerHost.StartAsync("http://127.0.0.1:0", ContentDir);

            var held = await WriteNoteAndSync(server);

            Assert.Contains("Reflections on issue 3", held);
            Assert.Contains("2024-03-01", held);
        }

        [Fact]
        public async Task AFreshDataFolderSignedInAsTheSameUserReceivesTheNote()
        {
            await using var server = await ServerHost.StartAsync("http://127.0.0.1:0", ContentDir);
            // The writer phase only needs the server file to exist, so its returned text is
            // ignored.
            await WriteNoteAndSync(server);

            // This second call replaces the writer's folder, so any note found afterwards came
            // from the server.
            var (repository, manager) = SignedInPhone(server);
            manager.CheckAndSyncUserData();
            await Until(() => repository.GetUserContentForUserId(UserId).Count > 0);

            var note = repository.GetUserContentForUserId(UserId).Single();
            Assert.Equal("Reflections on issue 3", note.Name);
            // The Content must match exactly, so the answers' JSON has to come back from the
            // server unchanged.
            Assert.Equal(NoteContent, note.Content);
        }

        [Fact]
        public async Task ANoteNamedWithTheWordErrorReachesAFreshDataFolder()
        {
            await using var server = await ServerHost.StartAsync("http://127.0.0.1:0", ContentDir);
            var (writer, writerManager) = SignedInPhone(server);
            // This is the same note as in WriteNoteAndSync except for its name, which starts with
            // the word Error. The rest of the test repeats the fresh-folder check for that name.
            writer.SaveUserContent(new UserContent { Id = "-1", ArticleId = "4237e5c2-0e84-4fe6-9931-0c3d03f7e45c", UserId = UserId, ContentType = "Note", Content = NoteContent, Name = "Error in a dose calculation", UpdateDate = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff") });
            writerManager.CheckAndSyncUserData();
            await Until(() => File.Exists(Path.Combine(server.DataDir, "userdata", UserId + ".json")));

            var (repository, manager) = SignedInPhone(server);
            manager.CheckAndSyncUserData();
            await Until(() => repository.GetUserContentForUserId(UserId).Count > 0);

            Assert.Equal("Error in a dose calculation", repository.GetUserContentForUserId(UserId).Single().Name);
        }
    }
}
