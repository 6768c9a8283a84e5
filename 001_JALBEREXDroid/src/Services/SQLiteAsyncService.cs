using BRINOFEN.Base;
using SQLite;
using Xamarin.Forms;

[assembly: Dependency(typeof(JALBEREX.Droid.SQLiteAsyncService))]
namespace JALBEREX.Droid
{
    /// <summary>
    /// The async connection to the same database file as SQLiteService.
    /// </summary>
    public class SQLiteAsyncService : ISQLiteAsyncService
    {
        public SQLiteAsyncConnection GetConnectionAsync()
        {
            return new SQLiteAsyncConnection(SQLiteService.DatabasePath);
        }
    }
}
