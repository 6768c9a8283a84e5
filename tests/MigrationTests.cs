using System.Linq;
using BRINOFEN.Base;
using BRINOFEN.Base.Services;
using Xunit;

namespace JALBEREX.Tests
{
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
    }
}
