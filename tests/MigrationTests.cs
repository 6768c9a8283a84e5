/*
 * Checks that migration brings a database to version 10, both a new one and one given a user and a
 * note beforehand; each test first takes a new data folder from AppData.NewFolder.
 */
using System.Linq;
using BRINOFEN.Base;
using BRINOFEN.Base.Services;
using Xunit;

namespace JALBEREX.Tests
{
    /// <summary>
    /// The shared "app" collection keeps these tests from running alongside the other app tests,
    /// which also reset the process-wide data folder and Forms application.
    /// </summary>
    [Collection("app")]
    public class MigrationTests
    {
        [Fact]
        public void NewDatabaseIsMigratedToTheLatestVersion()
        {
            AppData.NewFolder();
            var repository = new Repository();

            Assert.True(new MigrationManager(repository).ExecuteMigrationScripts());

            Assert.Equal(10, repository.GetCurrentDBVersion());
            // Version 9 creates the ErrorLog table that the error log writes to.
            Assert.True(repository.ExecuteSQLCommand("INSERT INTO ErrorLog (ExceptionMessage, StackTrace, DateStamp, AppId) VALUES ('m', 's', 'd', 'a')"));
        }

        [Fact]
        public void ADatabaseWithAUsersNoteFromBeforeVersionThreeIsMigratedToTheLatestVersion()
        {
            AppData.NewFolder();
            var repository = new Repository();
            // A database at version 2 whose signed-in user has a note: the version 3 step shifts
            // the note's time stamp.
            repository.ExecuteSQLCommand("INSERT INTO User (Id, IsCurrentUser) VALUES ('reader', 1)");
            repository.ExecuteSQLCommand("INSERT INTO UserContent (Id, UserId, ContentType, Content, Name, UpdateDate) VALUES ('1', 'reader', 'Note', '[]', 'Ward round notes', '2019-05-01 10:00:00.0000000')");

            new MigrationManager(repository).ExecuteMigrationScripts();

            Assert.Equal(10, repository.GetCurrentDBVersion());
            // Single throws unless exactly one note remains for the user, so the migration neither
            // drops nor duplicates it and keeps its name.
            Assert.Equal("Ward round notes", repository.GetUserContentForUserId("reader").Single().Name);
        }
    }
}
