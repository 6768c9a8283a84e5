/*
 * Platform hook that supplies a synchronous SQLite connection.
 */
using SQLite;

namespace BRINOFEN.Base
{
    public interface ISQLiteService
    {
        SQLiteConnection GetConnection();
    }
}
