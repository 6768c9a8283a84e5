/*
 * Provides SQLite connections to one database file in the app data folder. Reading DatabasePath
 * builds a missing file from the base library's embedded Schema.sql, so connections opened through
 * it find the schema in place. Each GetConnection call returns a new connection.
 */
using System.IO;
using System.Linq;
using BRINOFEN.Base;
using SQLite;
using Xamarin.Forms;

[assembly: Dependency(typeof(JALBEREX.Droid.SQLiteService))]
namespace JALBEREX.Droid
{
    /// <summary>
    /// Opens the app's database in its data folder; a missing file is created with the schema that
    /// ships with the base library.
    /// </summary>
    public class SQLiteService : ISQLiteService
    {
        const string DatabaseFileName = "JALBEREX.db3";
        /// <summary>
        /// Holds the exists check and the creation under one lock, so that two threads can't both
        /// build the schema.
        /// </summary>
        static readonly object _lock = new object();

        public static string DatabasePath
        {
            get
            {
                var path = Path.Combine(PCLStorage.AppDataFolder.Path, DatabaseFileName);
                lock (_lock)
                {
                    if (!File.Exists(path))
                    {
                        CreateDatabase(path);
                    }
                }
                return path;
            }
        }

        static void CreateDatabase(string path)
        {
            string schema;
            // Reads the resource named Schema.sql from the assembly that declares ISQLiteService.
            using (var stream = typeof(ISQLiteService).Assembly.GetManifestResourceStream("Schema.sql"))
            using (var reader = new StreamReader(stream))
            {
                schema = reader.ReadToEnd();
            }

            using (var conn = new SQLiteConnection(path))
            {
                // Runs all of the schema's statements in one transaction.
                conn.RunInTransaction(() =>
                {
                    foreach (var statement in schema.Split(';'))
                    {
                        // Drops the lines whose first non-blank text is --, then trims the rest;
                        // for example, "--users\nCREATE TABLE u(id)" becomes "CREATE TABLE u(id)".
                        var sql = string.Join("\n", statement.Split('\n').Where(l => !l.TrimStart().StartsWith("--"))).Trim();
                        // Skips empty pieces, such as the one after the final semicolon.
                        if (sql.Length > 0)
                        {
                            conn.Execute(sql);
                        }
                    }
                });
            }
        }

        public SQLiteConnection GetConnection()
        {
            return new SQLiteConnection(DatabasePath);
        }
    }
}
