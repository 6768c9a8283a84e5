/*
 * Platform hook that supplies the async SQLite connection BaseRepositoryAsync uses.
 */
using SQLite;

namespace BRINOFEN.Base
{
    public interface ISQLiteAsyncService
    {
        SQLiteAsyncConnection GetConnectionAsync();
    }
}
