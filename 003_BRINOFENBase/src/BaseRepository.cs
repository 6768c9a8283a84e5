/*
 * Runs SQLite work synchronously. Each public method gets a new connection from the platform's
 * ISQLiteService through Open, runs one query or write on it, and disposes the connection before
 * returning, so calls never share a connection. Only ExecuteScalarCommand turns failures into a
 * result; the other methods let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using SQLite;
using Xamarin.Forms;

namespace BRINOFEN.Base
{
    /// <summary>
    /// Synchronous data access for Repository; each call opens the platform's connection and
    /// closes it again.
    /// </summary>
    public class BaseRepository
    {
        static SQLiteConnection Open()
        {
            return DependencyService.Get<ISQLiteService>().GetConnection();
        }

        public List<T> GetQuery<T>(string query, params object[] args) where T : new()
        {
            using (var conn = Open())
            {
                // The args fill the query's parameter placeholders in order.
                return conn.Query<T>(query, args);
            }
        }

        public bool ExecuteScalarCommand(string command)
        {
            try
            {
                using (var conn = Open())
                {
                    conn.Execute(command);
                    return true;
                }
            }
            catch (Exception)
            {
                // Any exception gives false, including failing to open the connection, so the
                // caller cannot tell what went wrong.
                return false;
            }
        }

        public int WriteValue<T>(T item)
        {
            using (var conn = Open())
            {
                // A row with the same primary key is replaced instead of causing a conflict. The
                // result is the row count sqlite-net reports.
                return conn.InsertOrReplace(item);
            }
        }

        public int InsertValue<T>(T item)
        {
            using (var conn = Open())
            {
                return conn.Insert(item);
            }
        }

        public int UpdateValue<T>(T item)
        {
            using (var conn = Open())
            {
                return conn.Update(item);
            }
        }

        public int DeleteValue<T>(T item)
        {
            using (var conn = Open())
            {
                return conn.Delete(item);
            }
        }
    }
}
