/*
 * Wraps one SQLite async connection, obtained from the platform service, behind public calls that
 * hand off to protected helpers which turn failures into sentinel results: null for queries, false
 * for commands and -1 for deletes. A failed command also stores its exception message under the
 * UpdateError key in the Settings table. GenericDeleteAsync builds its DELETE from the type's
 * mapped table name and binds the id as a parameter.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SQLite;
using Xamarin.Forms;

namespace BRINOFEN.Base
{
    public partial class BaseRepositoryAsync
    {
        /// <summary>
        /// The connection is fetched once, when the instance is constructed, so ISQLiteAsyncService
        /// must be registered with DependencyService before any repository is created.
        /// </summary>
        readonly SQLiteAsyncConnection conn = DependencyService.Get<ISQLiteAsyncService>().GetConnectionAsync();

        public Task<List<T>> GetQueryAsync<T>(string query)
            where T : BRINOFEN.Base.Models.IContentNode, new()
        {
            return GetFromQueryAsync<T>(query);
        }

        public Task<bool> ExecuteScalarCommand(string command)
        {
            return ExecuteQueryAsync(command);
        }

        public Task<int> DeleteValueAsync<T>(T item)
        {
            return DeleteItemAsync(item);
        }

        public Task<int> GenericDeleteAsync<T>(string id) where T : new()
        {
            var table = conn.GetConnection().GetMapping<T>().TableName;
            return conn.ExecuteAsync("DELETE FROM [" + table + "] WHERE Id = ?", id);
        }

        protected async Task<List<T>> GetFromQueryAsync<T>(string query)
            where T : BRINOFEN.Base.Models.IContentNode, new()
        {
            try
            {
                return await conn.QueryAsync<T>(query);
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        protected async Task<bool> ExecuteQueryAsync(string command)
        {
            try
            {
                await conn.ExecuteAsync(command);
                return true;
            }
            catch (Exception exc)
            {
                string sqlExc = "INSERT OR REPLACE INTO Settings ([Key], [Value]) VALUES('UpdateError', ?)";
                // This insert runs outside the try, so if storing the error fails too, that
                // exception reaches the caller instead of false.
                await conn.ExecuteAsync(sqlExc, exc.Message);
                return false;
            }
        }
        
        protected async Task<int> DeleteItemAsync<T>(T item)
        {
            try
            {
                return await conn.DeleteAsync(item);
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
