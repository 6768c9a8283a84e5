/*
 * Drives the content manager directly against the in-process server, with no phone. The tests
 * cover the first-run pack, update packs whose SQL fails and an issue download after the server
 * has stopped. Update packs are simulated by writing files into the DownloadsSandbox folder before
 * calling HandleRetrievedData.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using BRINOFEN.Base;
using BRINOFEN.Base.Models.Enums;
using BRINOFEN.Base.Services;
using Prism.Events;
using StandIn.Server;
using Xunit;

namespace JALBEREX.Tests
{
    [Collection("app")]
    public class DownloadTests
    {
        static readonly string ContentDir = AppData.ContentDir;

        [Fact]
        public async Task FirstRunDownloadFillsTheDatabaseFromTheServersPack()
        {
            // Starts from a new data folder. Port 0 lets the system choose a free port, and
            // server.Url reports the port it chose.
            AppData.NewFolder();
            await using var server = await ServerHost.StartAsync("http://127.0.0.1:0", ContentDir);
            var repository = new Repository();
            // The migrations create the schema before the settings row is changed.
            new MigrationManager(repository).ExecuteMigrationScripts();
            // Downloads are pointed at the in-process server through the CDNUrl setting.
            repository.ExecuteSQLCommand($"UPDATE Settings SET Value = '{server.Url}' WHERE [Key] = 'CDNUrl'");
            var errorLog = new ErrorLog(repository);
            var contentManager = new ContentManager(repository, new EventAggregator(), new AnalyticsService(), null, errorLog);

            await contentManager.DownloadInitialDataPack(ContentPublishingType.IssueBasedTOC);

            Assert.False(string.IsNullOrWhiteSpace(repository.GetRootNodeId()));
            // The stand-in server holds three issues, none downloaded yet.
            Assert.Equal(3, repository.GetFoldersByQuery("SELECT * FROM Folder WHERE IsMasterFolder = 1 AND IsDownloaded = 0").Count);
        }

        [Fact]
        public async Task AnUpdatePackWhoseSqlFailsPutsTheIssuesStructureBack()
        {
            var (server, repository, contentManager) = await AppData.FirstRunContent();
            await using var _ = server;
            // The first issue not yet downloaded is downloaded here, so it has a structure to
            // count.
            var issue = repository.GetFoldersByQuery("SELECT * FROM Folder WHERE IsMasterFolder = 1 AND IsDownloaded = 0")[0];
            await contentManager.GetContent(issue.Id);
            var before = (await repository.GetChildStructureNodesAsync(issue.Id)).Count;

            // An update of that issue whose SQL fails half way.
            await FileManager.WriteTextFile("DownloadsSandbox", "issuesToUpdate.json", $"[\"{issue.Id}\"]");
            // The first statement deletes no rows because 1 = 0 is never true. The second fails on
            // a missing table, so the pack breaks after work has already begun.
            await FileManager.WriteTextFile("DownloadsSandbox", "sync.json", "[\"DELETE FROM ArticleHtml WHERE 1 = 0\", \"INSERT INTO NoSuchTable VALUES (1)\"]");
            await contentManager.HandleRetrievedData(false, true, "", true);

            // A count above zero is needed for the equality below to show that the structure was
            // put back.
            Assert.True(before > 0);
            Assert.Equal(before, (await repository.GetChildStructureNodesAsync(issue.Id)).Count);
        }

        [Fact]
        public async Task APackWhoseSqlFailsIsReportedAsNotApplied()
        {
            var (server, repository, contentManager) = await AppData.FirstRunContent();
            await using var _ = server;

            await FileManager.WriteTextFile("DownloadsSandbox", "sync.json", "[\"INSERT INTO NoSuchTable VALUES (1)\"]");

            Assert.False(await contentManager.HandleRetrievedData(false, true));
        }

        [Fact]
        public async Task AnIssueDownloadFromAServerThatDoesNotAnswerEndsAsFailed()
        {
            var (server, repository, contentManager) = await AppData.FirstRunContent();
            var issue = repository.GetFoldersByQuery("SELECT * FROM Folder WHERE IsMasterFolder = 1 AND IsDownloaded = 0")[0];
            // The server is stopped before the download starts.
            await server.DisposeAsync();

            var download = contentManager.GetContent(issue.Id);

            // WhenAny against a 60-second delay requires the download to finish within that time
            // instead of hanging.
            Assert.Same(download, await Task.WhenAny(download, Task.Delay(TimeSpan.FromSeconds(60))));
            Assert.False(await download);
            // The issue must stay marked as not downloaded.
            Assert.False(repository.GetFolderIsDownloaded(issue.Id));
        }
    }
}
