using System;
using System.IO;
using System.Threading.Tasks;
using BRINOFEN.Base;
using BRINOFEN.Base.Models.Enums;
using BRINOFEN.Base.Services;
using Prism.Events;
using StandIn.Server;
using Xamarin.Forms;

namespace JALBEREX.Tests
{
    /// <summary>
    /// Gives a test its own empty data folder and a running Xamarin.Forms on the phone stand-in.
    /// </summary>
    public static class AppData
    {
        /// <summary>The stand-in server's content files.</summary>
        public static readonly string ContentDir = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "Server", "Content");

        /// <summary>
        /// A new data folder after a first run against the stand-in server (started in-process on a
        /// free port): migrated, pointed at the server, the initial pack applied.
        /// </summary>
        public static Task<(RunningServer Server, Repository Repository, ContentManager ContentManager)> FirstRunContent() =>
            FirstRunContentIn(NewFolder());

        /// <summary>
        /// The rest of a first run; the folder is made by the caller's own code (not in an async
        /// method), so the folder it pins stays pinned for the test's later work.
        /// </summary>
        static async Task<(RunningServer Server, Repository Repository, ContentManager ContentManager)> FirstRunContentIn(string dir)
        {
            var server = await ServerHost.StartAsync("http://127.0.0.1:0", ContentDir);
            var repository = new Repository();
            new MigrationManager(repository).ExecuteMigrationScripts();
            repository.ExecuteSQLCommand($"UPDATE Settings SET Value = '{server.Url}' WHERE [Key] = 'CDNUrl'");
            var contentManager = new ContentManager(repository, new EventAggregator(), new AnalyticsService(), null, new ErrorLog(repository));
            await contentManager.DownloadInitialDataPack(ContentPublishingType.IssueBasedTOC);
            return (server, repository, contentManager);
        }

        public static string NewFolder()
        {
            // An earlier test's app ends here, so none of its work reaches this test's folder.
            Android.Phone.Current?.Quit();
            var dir = Path.Combine(Path.GetTempPath(), "jalberex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("JALBEREX_DATA_DIR", dir);
            PCLStorage.AppDataFolder.Pin(dir);
            System.Reflection.Assembly.Load("JALBEREX.Droid");
            Forms.Init(null, null);
            // A new data folder is a new install: no state left by an earlier test's app (such as a
            // download still retrying against a server that has stopped).
            Application.Current?.Properties.Clear();
            if (Application.Current == null)
            {
                // The app's own settings dictionaries, as App.xaml merges them.
                var app = new Application();
                app.Resources.MergedDictionaries.Add(new JALBEREX.ResourceDictionaries.AppSettings());
                app.Resources.MergedDictionaries.Add(new JALBEREX.ResourceDictionaries.AuthenticationSettings());
                app.Resources.MergedDictionaries.Add(new JALBEREX.ResourceDictionaries.Colors());
                Application.Current = app;
            }
            return dir;
        }
    }
}
