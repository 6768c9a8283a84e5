/*
 * Gives the app's screens one place to read and write its local SQLite store: folders, articles,
 * the Structure tree that links them, widgets, images, settings, user records, forms and error
 * logs. Almost every method builds a SQL string, wraps each value with EscapeSql and each table
 * name with QuoteIdentifier, then hands it to the synchronous or asynchronous base repository,
 * which maps the rows onto a model. Many methods come in pairs that build the same statement and
 * differ only in which base repository runs it. Lookups across the content model go through
 * Structure, whose NodeId, ParentId and TableName rows place each node under its parent and name
 * the table holding it. The Settings table holds several kinds of data at once, including version
 * numbers, flags, preferences and error text, and several readers handle more than one row for a
 * key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BRINOFEN.Base.Models.Structure;
using BRINOFEN.Base.Models.Content.Learning;
using System.Text.RegularExpressions;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using System.Net.Http;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Models.Logging;
using BRINOFEN.Base.Models.Content;
using BRINOFEN.Base.ViewModels;
using Prism.Plugin.Popups;
using SQLite;
using Prism.Navigation;
using BRINOFEN.Base.Models.Enums;
using BRINOFEN.Base.Models;
using BRINOFEN.Base.Models.Profile;
namespace BRINOFEN.Base
{
    public partial class Repository
    {
        /// <summary>
        /// Runs the awaitable queries. It is created in the constructor and never replaced.
        /// </summary>
        private BaseRepositoryAsync baseRepoAsync;
        /// <summary>
        /// Runs the blocking queries and commands. Most methods here use it, including the Task.Run
        /// wrappers.
        /// </summary>
        private BaseRepository baseRepo;

        public Repository()
        {
            // Both base repositories are built per Repository instance. Nothing here shares a
            // connection between them or with the connections the DependencyService methods open.
            baseRepo = new BaseRepository();
            baseRepoAsync = new BaseRepositoryAsync();
        }

        /// <summary>
        /// The app's id, as the servers know it.
        /// </summary>
        public string AppId => (string)Application.Current.Resources["RootParentId"];

        /// <summary>
        /// Escapes single quotes so a value can be placed inside a SQL string literal
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeSql(string value)
        {
            // Doubling each quote keeps a value inside its '...' literal; for example O'Neil
            // becomes O''Neil. A null value stays null, and string concatenation then writes it as
            // nothing, so the literal becomes ''.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Quotes a table name so it can be placed in a SQL statement as an identifier
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private static string QuoteIdentifier(string name)
        {
            // Brackets make any text act as one identifier, and a ] inside the name is doubled so
            // it cannot close the bracket early; for example Art]x becomes [Art]]x]. Only table
            // names taken as arguments go through this.
            return "[" + name?.Replace("]", "]]") + "]";
        }

        #region Save and Delete Logic

        /// <summary>
        /// Executes a SQL command passed in from core
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public bool ExecuteSQLCommand(string command)
        {
            // The string runs exactly as given, so the caller is responsible for escaping any
            // values inside it. The bool comes straight from the base repository.
            return baseRepo.ExecuteScalarCommand(command);
        }

        /// <summary>
        /// Executes a SQL command passed in from core
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public async Task<bool> ExecuteSQLCommandAsync(string command)
        {
            // The result is captured in a local so the blocking call can run on a thread-pool
            // thread and the awaiting caller still gets its outcome.
            var value = false;

            await Task.Run(() => {
                value = baseRepo.ExecuteScalarCommand(command);
            });

            return value;
        }

        /// <summary>
        /// Runs every command on one connection inside a single transaction. A command that throws
        /// is skipped, the rest still run, and whatever succeeded is committed. Callers get no
        /// result and no exception, so they cannot tell which commands took effect.
        /// </summary>
        public void StandaloneBulkTransaction(List<string> commands)
        {
            try
            {
                // This connection comes straight from the platform SQLite service rather than from
                // baseRepo, so the transaction covers only these commands.
                using (var dbConn = DependencyService.Get<ISQLiteService>().GetConnection())
                {
                    dbConn.BeginTransaction();

                    // Wrap the bulk commands in a transaction to avoid multiple implicit transactions and only write to the disk once
                    foreach (string command in commands)
                    {
                        try
                        {
                           // Catching per command is what lets one bad statement fail without
                           // abandoning the transaction for the rest.
                           dbConn.Execute(command);
                        }
                        catch (Exception)
                        {
                            // Do nothing and continue until all commands are exectued or database is committed
                        }
                    }

                    // The single commit is the one disk write the comment above refers to. An
                    // exception here or while opening the connection lands in the outer catch and
                    // is dropped.
                    dbConn.Commit();
                    dbConn.Close();
                }

            }
            catch (Exception)
            {
                // Do nothing
            }

        }

        /// <summary>
        /// Reset the database in preperation for data download. Do not delete strcutures and settings yet, 
        /// as these may be needed for reference
        /// </summary>
        public void ResetAppDatabase()
        {
            // Get all the table names
            string tableNamesQuery = @"SELECT name as TableName FROM sqlite_master
                                         WHERE type = 'table' AND name != 'Form'  AND name != 'FormQuestion'";  // << always pull down forms List<>


            // For one specific app id, the widget tables are also left untouched, so that app
            // keeps its layouts across a reset.
            if ((string)Application.Current.Resources["RootParentId"] == "366D49E4-E8DB-476A-B739-9168578BD452")
            {
                tableNamesQuery += " AND name != 'WidgetLayout' AND name != 'Widget'"; 
            }

            // sqlite_master lists each table once. Aliasing name to TableName lets the rows map
            // onto Structure objects without a separate model.
            List<Models.Structure.Structure> tableNameList = baseRepo.GetQuery<Models.Structure.Structure>(tableNamesQuery);

            // Loop through them to delete all data, but ommit the ones we want to keep (Settings, Form, FormQuestion)
            foreach (var table in tableNameList)
            {
                // With no WHERE clause every row goes, but the table itself and its schema stay
                // for the download that follows.
                var command = "DELETE FROM " + table.TableName;
                if (table.TableName == "Settings")
                {
                    // Settings is emptied except for its DataBaseVersion rows, so
                    // GetCurrentDBVersion still reports a version after the reset.
                    command = "DELETE FROM " + table.TableName + " WHERE [Key] != 'DataBaseVersion'";
                }

                baseRepo.ExecuteScalarCommand(command);
            }
        }

        #endregion

        #region Gets/Queries/Searches
        public bool GetFolderIsFree(string folderId)
        {
            return false;
        }

        public async Task<bool> GetFolderIsFreeAsync(string folderId)
        {
            return await Task.Run(() => {
                return false;
            });
        }

        /// <summary>
        /// Gets a folder object from the database with the ID passed in.
        /// </summary>
        /// <param name="folderId"></param>
        public Models.Folder GetFolder(string folderId)
        {
            // Returns the full row, or null when no folder has that Id.
            string command = "SELECT * FROM Folder WHERE Id = '" + EscapeSql(folderId) + "'";

            return baseRepo.GetQuery<Models.Folder>(command).FirstOrDefault();
        }

        public Models.Folder GetFolderByQuery(string query)
        {
            // The caller writes the entire SELECT, including its escaping. Columns that match
            // Folder properties are filled and only the first row is kept.
            return baseRepo.GetQuery<Models.Folder>(query).FirstOrDefault();
        }

        public List<Models.Folder> GetFoldersByQuery(string query)
        {
            // Same as GetFolderByQuery, but every mapped row is returned.
            return baseRepo.GetQuery<Models.Folder>(query);
        }

        /// <summary>
        /// Gets a folder's title from its node ID
        /// </summary>
        /// <param name="folderId"></param>
        /// <returns></returns>
        public Models.Folder GetFolderName(string folderId)
        {
            // Only Name is selected, so every other property of the returned Folder keeps its
            // default. The result is null when the id is unknown.
            string command = "SELECT Name FROM Folder WHERE Id = '" + EscapeSql(folderId) + "'";

            return baseRepo.GetQuery<Models.Folder>(command).FirstOrDefault();
        }

        public Models.Folder GetFolderNameAndIsMaster(string folderId)
        {
            // Loads just the two columns callers need to label a folder and test it for master
            // status, and leaves the rest of the Folder at its defaults.
            string command = "SELECT Name, IsMasterFolder FROM Folder WHERE Id = '" + EscapeSql(folderId) + "'";

            return baseRepo.GetQuery<Models.Folder>(command).FirstOrDefault();
        }

        public Models.Folder GetPreviousFolder(string id)
        {
            // Finds the sibling published immediately before this folder: same Structure parent,
            // strictly earlier PublishedDate, newest first, one row. For siblings dated Jan, Feb
            // and Mar, passing Mar's id gives Feb, and passing Jan's gives null. An id without a
            // Structure row makes the subquery NULL, so nothing matches.
            string folderQuery = @"SELECT * FROM Folder f 
                           INNER JOIN Structure s
                            ON s.NodeId = f.Id
                           WHERE s.ParentId = (SELECT ParentId FROM Structure
                                               WHERE NodeId = '" + EscapeSql(id) + @"') 
                           AND f.PublishedDate < (SELECT PublishedDate FROM Folder
                                                  WHERE Id = '" + EscapeSql(id) + @"')
                           ORDER BY f.PublishedDate DESC
                           LIMIT 1";

            List<Models.Folder> folderResult = baseRepo.GetQuery<Models.Folder>(folderQuery);

            // An empty result becomes null here rather than an exception.
            if (folderResult != null && folderResult.Count > 0)
            {
                return folderResult.FirstOrDefault();
            }
            return null;
        }

        public Models.ArticleHtml GetArticleHtmlByQuery(string query)
        {
            return baseRepo.GetQuery<Models.ArticleHtml>(query).FirstOrDefault();
        }

        public string GetMasterParentFolderId(string articleId)
        {
            // Climbs at most two levels. If the article's folder is a master it is returned.
            // Otherwise the grandparent's id is returned whether or not that folder is a master.
            // GetParentMasterFolderForNodeId, by contrast, keeps climbing until it finds one.
            var parentFolder = GetParentFolderForNodeId(articleId);
            if (parentFolder == null)
            {
                // No parent folder yields an empty string, never null.
                return string.Empty;
            }

            if (!parentFolder.IsMasterFolder)
            {
                // If the grandparent lookup finds nothing, the ?. and ?? fall back to an empty
                // string.
                return GetParentFolderForNodeId(parentFolder.Id)?.Id ?? string.Empty;
            }

            return parentFolder.Id;
        }

        /// <summary>
        /// Gets the title of an Article with its ID passed in
        /// </summary>
        /// <param name="articleId"></param>
        public string GetTitleForArticleHtml(string articleId)
        {
            // Returns null when no article has that id, because of the ?. after FirstOrDefault.
            string command = string.Format("" +
                "SELECT a.Name FROM ArticleHtml a WHERE a.Id = '{0}'", EscapeSql(articleId));

            return baseRepo.GetQuery<Models.ArticleHtml>(command).FirstOrDefault()?.Name;
        }

        public string GetContentForArticleHtml(string articleId)
        {
            string command = string.Format("" +
                "SELECT a.Content FROM ArticleHtml a WHERE a.Id = '{0}'", EscapeSql(articleId));

            var results = baseRepo.GetQuery<Models.ArticleHtml>(command);

            // A missing article gives an empty string. A row whose Content column is null still
            // comes back as null.
            if (results == null || results.FirstOrDefault() == null)
            {
                return string.Empty;
            }

            return results.FirstOrDefault().Content;
           
        }

        public async Task<string> GetContentForArticleHtmlAsync(string articleId)
        {
            string command = string.Format("" +
                "SELECT a.Content FROM ArticleHtml a WHERE a.Id = '{0}'", EscapeSql(articleId));

            // Same lookup as GetContentForArticleHtml, but run on the asynchronous repository so
            // the caller's thread is not blocked.
            var results = await baseRepoAsync.GetQueryAsync<Models.ArticleHtml>(command);

            if (results == null || results.FirstOrDefault() == null)
            {
                return string.Empty;
            }

            return results?.FirstOrDefault()?.Content;
        }

        public List<Models.ArticleHtml> GetArticleHtmlsByQuery(string query)
        {
            // The list from the caller's query is passed through unchanged, null included.
            List<Models.ArticleHtml> results = baseRepo.GetQuery<Models.ArticleHtml>(query);

            if (results != null)
            {
                return results;
            }

            return null;
        }

        public List<Models.ArticleHtml> GetArticleHtmls(List<string> nodeIds)
        {
            // Each id is lower-cased and quoted into one IN list, so the match only works against
            // lower-case Ids, because SQLite compares text case-sensitively by default. An empty
            // list produces IN ( ), which SQLite accepts and which matches nothing. A null element
            // throws at ToLower.
            string command = "SELECT * FROM ArticleHtml WHERE Id IN ( " + string.Join(",", nodeIds.Select(n => "'" + EscapeSql(n.ToLower()) + "'")) + " )";

            return baseRepo.GetQuery<Models.ArticleHtml>(command);
        }

        public string GetContentPathForArticlePdf(string articleId)
        {
            string command = string.Format("" +
                "SELECT a.PdfFileLocation FROM ArticlePdf a WHERE a.Id = '{0}'",
            EscapeSql(articleId));

            // This lookup has no empty check. An id without an ArticlePdf row leads to a
            // NullReferenceException when PdfFileLocation is read.
            return baseRepo.GetQuery<Models.ArticlePdf>(command).FirstOrDefault().PdfFileLocation;
        }

        /// <summary>
        /// Gets the Folder name for the current article passed in
        /// </summary>
        /// <param name="itemId">The node Id or the id of the article</param>
        /// <returns></returns>
        public string GetArticleParentName(string itemId)
        {
            // Works in two steps: the first Structure row for the node gives its parent, then that
            // parent's Folder row gives the name.
            string command = "SELECT ParentId FROM Structure WHERE NodeId = '" + EscapeSql(itemId) + "' LIMIT 1";

            var results = baseRepo.GetQuery<Structure>(command);

            if (results == null || results.Count == 0)
            {
                // An item with no Structure row gives an empty string.
                return string.Empty;
            }

            string parentId = results.FirstOrDefault().ParentId;

            // A parent that exists in Structure but has no Folder row gives null rather than an
            // empty string.
            string folderCommand = "SELECT f.Name FROM Folder f WHERE f.Id = '" + EscapeSql(parentId) + "'";
            return baseRepo.GetQuery<Folder>(folderCommand).FirstOrDefault()?.Name;
        }

        public Models.ArticleHtml GetFirstArticleFromIssue(string nodeId)
        {
            var issueStructure = GetStructure(nodeId);
            // Resolves the newest child structure and loads it as an article by that structure's
            // NodeId; an issue with no child gives null.
            return issueStructure == null ? null : GetArticleHtml(issueStructure.NodeId);
        }

        public Models.ArticleHtml GetLatestArticleFromIssue(string parentId)
        {
            // Returns the most recently published ArticleHtml directly under the given parent.
            // Child folders and other node types drop out because of the inner join. The result is
            // null when there is none.
            var statement = @"SELECT * FROM ArticleHtml a
                            INNER JOIN Structure s
                                ON s.NodeId = a.Id
                            WHERE s.ParentId = '" + EscapeSql(parentId) + @"'
                            ORDER BY a.PublishedDate DESC
                            LIMIT 1";

            List<Models.ArticleHtml> articleResults = baseRepo.GetQuery<Models.ArticleHtml>(statement);

            if (articleResults != null && articleResults.Count > 0)
            {
                return articleResults.FirstOrDefault();
            }

            return null;
        }

        public async Task<List<Models.ArticleHtml>> SearchLocalArticlesAsync(string searchTerm)
        {
            List<Models.ArticleHtml> results = new List<Models.ArticleHtml>();

            await Task.Run(() => {
                // Matches the term anywhere in the article body or its name; SQLite's LIKE ignores
                // case for ASCII letters. Only articles with a Structure row are found, and they
                // come newest first by the node's published date. An empty term matches every
                // joined article.
                string query = @"SELECT * FROM ArticleHtml a 
                                INNER JOIN Structure s
                                ON s.NodeId = a.Id
                                WHERE Content like '%" + EscapeSql(searchTerm) + @"%' OR 
                                        Name like '%" + EscapeSql(searchTerm) + @"%' ORDER BY s.NodePublishedDate Desc";


                results = baseRepo.GetQuery<Models.ArticleHtml>(query);

            });

            return results;

        }

        public Structure GetStructure(string parentId)
        {
            // Despite the parameter name, this returns a child of parentId: the one with the
            // greatest NodePublishedDate. GetFirstArticleFromIssue relies on this.
            string command = string.Format("SELECT * FROM Structure WHERE ParentId = '{0}'", EscapeSql(parentId));
            List<Structure> nodeResults = baseRepo.GetQuery<Structure>(command);

            if(nodeResults == null)
            {
                return null;
            }

            // Sorting is done in memory on the mapped values after all children are loaded. With
            // no children, FirstOrDefault gives null.
            return nodeResults.OrderByDescending(n => n.NodePublishedDate).FirstOrDefault();
        }

        public Structure GetLatestUpdatedArticleInFolder(string parentId)
        {
            // The article's UpdatedDate is aliased to NodePublishedDate, so the returned Structure
            // carries the folder's newest article update time in that field and nothing else.
            // GetFoldersWithTimeStampsByParent reads it.
            string command = string.Format(@"SELECT a.UpdatedDate as NodePublishedDate FROM Structure s
                                        INNER JOIN ArticleHtml a
                                        ON a.Id = s.NodeId
                                        WHERE ParentId = '{0}'
                                        ORDER BY a.UpdatedDate DESC
                                        LIMIT 1
                                        ", EscapeSql(parentId));

            return baseRepo.GetQuery<Structure>(command).FirstOrDefault();
        }

        public void GetStructureNestedChildren(string parentId, ref List<Structure> nestedChildren)
        {
            // Walks the tree depth-first and appends every non-folder descendant of parentId to
            // the caller's list. Folders are descended into but never added themselves. The caller
            // must pass an initialised list, and it is appended to rather than cleared. The walk
            // needs the Structure rows to form a tree.
            string command = string.Format("SELECT * FROM Structure WHERE ParentId = '{0}'", EscapeSql(parentId));
            List<Structure> nodeResults = baseRepo.GetQuery<Structure>(command);

            foreach (var result in nodeResults)
            {
                // Any TableName containing Folder counts as a folder. For root -> folder F (A1,
                // A2) plus article A3, the list gains A1 and A2 during the recursion into F, then
                // A3, in the order the rows come back from the query.
                if (result.TableName.Contains("Folder"))
                {
                    GetStructureNestedChildren(result.NodeId, ref nestedChildren);
                }
                else
                {
                    nestedChildren.Add(result);
                }
            }
        }

        /// <summary>
        /// Gets the folder structures of the group passed in
        /// </summary>
        /// <param name="group"></param>
        public async Task<List<Structure>> GetChildStructureNodesOfGroupAsync(string group)
        {
            // Group is a SQL keyword, so the column must be bracketed. Only folder nodes in the
            // group are returned.
            string command = string.Format("SELECT * FROM Structure WHERE [Group] = '{0}' AND TableName = 'Folder'", EscapeSql(group));

            return await baseRepoAsync.GetQueryAsync<Structure>(command);
        }

        /// <summary>
        /// Gets the structure for the passed in id
        /// </summary>
        /// <param name="parentId"></param>
        public async Task<List<Structure>> GetChildStructureNodesAsync(string parentId)
        {
            // Returns every child row of the parent, whatever table the child lives in.
            string command = string.Format("SELECT * FROM Structure WHERE ParentId = '{0}'", EscapeSql(parentId));

            return await baseRepoAsync.GetQueryAsync<Structure>(command);
        }
        public async Task<List<Structure>> GetChildStructureNodesWithNameAsync(string id, string table)
        {
            // The joined table is chosen by the caller and quoted. Only the child's NodeId and
            // that table's Name column are selected, and the == is SQLite's equality operator.
            string command = $"SELECT m.NodeId, r.Name FROM Structure m JOIN {QuoteIdentifier(table)} r ON r.Id == m.NodeId WHERE m.ParentId = '{EscapeSql(id)}'";

            return await baseRepoAsync.GetQueryAsync<Structure>(command);
        }

        /// <summary>
        /// Gets the Article Object with the ID passed in
        /// </summary>
        /// <param name="articleId"></param>
        public Models.ArticleHtml GetArticleHtml(string articleId)
        {
            string command = "SELECT * FROM ArticleHtml WHERE Id = '" + EscapeSql(articleId) + "'";

            return baseRepo.GetQuery<Models.ArticleHtml>(command).FirstOrDefault();
        }

        public async Task<Models.ArticleHtml> GetArticleTitleAndShareLinkAsync(string articleId)
        {
            // The ShareLink column from Structure is aliased to WebLink, so it lands on the
            // ArticleHtml model. The inner join means an article with no Structure row gives null.
            string command = string.Format("" +
                "SELECT a.Name, x.ShareLink AS WebLink FROM ArticleHtml a \r\n" +
                "INNER JOIN Structure x ON x.NodeId = a.Id \r\n WHERE a.Id = '{0}'", EscapeSql(articleId));

            return (await baseRepoAsync.GetQueryAsync<Models.ArticleHtml>(command)).FirstOrDefault();
        }
       
        public List<KeyValuePair<string, string>> GetFoldersWithTimeStampsByParent()
        {
            // Builds the id/timestamp pairs describing what is already downloaded. Which folders
            // count depends on the HasMultiplePublications resource.
            string parentId = (string)Application.Current.Resources["RootParentId"];
            string command = string.Empty;
            if ((bool)Application.Current.Resources["HasMultiplePublications"])
            {
                // With several publications, the folders are the ones whose Structure parent is
                // any top-level node, meaning a node with a null ParentId. Only folders flagged as
                // downloaded are included.
                command = @"SELECT f.Id, f.UpdatedDate, f.ContentPublishingType FROM Folder f 
                INNER JOIN Structure s 
                ON s.NodeId = f.Id
                WHERE s.ParentId IN (SELECT Id FROM Structure WHERE ParentId IS NULL) AND f.IsDownloaded = 1";
            }
            else
            {
                // With one publication, the folders are the direct children of the RootParentId
                // resource, lower-cased to match the stored ids.
                command = @"SELECT f.Id, f.UpdatedDate, f.ContentPublishingType FROM Folder f 
                INNER JOIN Structure s 
                ON s.NodeId = f.Id
                WHERE s.ParentId = '" + EscapeSql(parentId.ToLower()) + @"' AND f.IsDownloaded = 1";
            }

            List<Models.Folder> folderResults = baseRepo.GetQuery<Models.Folder>(command);

            // When no folder is found the result is null, not an empty list, so callers must check
            // for null.
            if (folderResults.Count == 0)
            {
                return null;
            }

            List<KeyValuePair<string, string>> foldersWithTimeStamps = new List<KeyValuePair<string, string>>();
            foreach (Folder folder in folderResults)
            {
                ContentPublishingType folderType;

                if (!string.IsNullOrWhiteSpace(folder.ContentPublishingType))
                {
                    // Enum.Parse needs the stored text to be an exact enum name; any other text
                    // throws. A blank value is treated as IssueBasedTOC.
                    folderType = (ContentPublishingType)Enum.Parse(typeof(ContentPublishingType), folder.ContentPublishingType);
                }
                else
                {
                    folderType = ContentPublishingType.IssueBasedTOC;
                }
                
                // Tag-based folders report their newest article's UpdatedDate, which reaches here
                // through the NodePublishedDate alias. They fall back to the folder's own
                // UpdatedDate when they have no articles. Every other folder type always uses the
                // folder's UpdatedDate.
                if (folderType == ContentPublishingType.TagBased)
                {
                    var structure = GetLatestUpdatedArticleInFolder(folder.Id);
                    if (structure == null)
                    {
                        foldersWithTimeStamps.Add(new KeyValuePair<string, string>(folder.Id, folder.UpdatedDate));
                    }
                    else
                    {
                        foldersWithTimeStamps.Add(new KeyValuePair<string, string>(folder.Id, structure.NodePublishedDate));
                    }

                }
                else
                {
                    foldersWithTimeStamps.Add(new KeyValuePair<string, string>(folder.Id, folder.UpdatedDate));
                }
            }
            return foldersWithTimeStamps;
        }


        public string GetDateForLatestFolderByParent(string publicationId)
        {
            // Returns the newest PublishedDate among folders that have a Structure row, across
            // every parent. Folders with a null date are filtered out, and null is returned when
            // none remain.
            string command = @"SELECT f.PublishedDate FROM Folder f
            INNER JOIN Structure s
            ON s.NodeId = f.Id
            WHERE f.PublishedDate Not null
            ORDER BY f.PublishedDate DESC";
            List<Models.Folder> folderResults = baseRepo.GetQuery<Models.Folder>(command);

            if (folderResults == null || folderResults.Count == 0)
            {
                return null;
            }

            return folderResults.FirstOrDefault().PublishedDate;

        }

        public Folder GetLatestFolderByParent(string publicationId)
        {
            // Unlike the date-only variant, null-dated folders are kept. SQLite sorts NULLs last
            // in descending order, so one is only returned when no folder has a date.
            string command = @"SELECT f.Id, f.Name, f.PublishedDate FROM Folder f
            INNER JOIN Structure s
            ON s.NodeId = f.Id
            ORDER BY f.PublishedDate DESC";
            List<Models.Folder> folderResults = baseRepo.GetQuery<Models.Folder>(command);

            if (folderResults == null || folderResults.Count == 0)
            {
                return null;
            }

            return folderResults.FirstOrDefault();

        }

        public bool GetFolderIsDownloaded(string folderId)
        {
            // An unknown id counts as not downloaded.
            string command = "SELECT IsDownloaded FROM Folder WHERE Id = '" + EscapeSql(folderId) + "'";
            List<Models.Folder> folderResults = baseRepo.GetQuery<Models.Folder>(command);
            if (folderResults.Count == 0)
            {
                return false;
            }
            return folderResults.FirstOrDefault().IsDownloaded;
        }

        public void SetFolderIsDownloaded(string folderId)
        {
            using (var db = DependencyService.Get<ISQLiteService>().GetConnection())
            {
                // Opens its own short-lived connection and binds folderId to the ? placeholder
                // instead of splicing it into the text, so no escaping is needed.
                db.Execute("UPDATE Folder SET IsDownloaded = 1 WHERE Id = ?", folderId);
            }
        }

        public string GetWidgetLayoutIdByFolderId(string folderId)
        {
            // An unknown folder gives an empty string. A folder with no layout can still give
            // null.
            string command = "SELECT WidgetLayoutId FROM Folder WHERE Id = '" + EscapeSql(folderId) + "'";

            List<Models.Folder> folderResults = baseRepo.GetQuery<Models.Folder>(command);

            if (folderResults.Count == 0)
            {
                return string.Empty;
            }

            // Read by the screens that render a folder as widgets; the result is the key passed to
            // the WidgetLayout lookups below.
            return folderResults.FirstOrDefault().WidgetLayoutId;
        }

        public async Task<string> GetWidgetLayoutIdByFolderIdAsync(string folderId)
        {

            string command = "SELECT WidgetLayoutId FROM Folder WHERE Id = '" + EscapeSql(folderId) + "'";

            List<Models.Folder> folderResults = await baseRepoAsync.GetQueryAsync<Models.Folder>(command);

            if (folderResults.Count == 0)
            {
                return string.Empty;
            }

            return folderResults.FirstOrDefault().WidgetLayoutId;
        }

        public string GetWidgetContentNodeIds(string widgetLayoutId, string widgetId)
        {
            // Layout entries are rows whose ParentId is the layout id, one per placed widget. The
            // pair (layout, widget) selects which entry's ContentNodeIds text to return. The text
            // is returned raw, and an empty string means no matching row.
            string command = "SELECT ContentNodeIds FROM WidgetLayout WHERE ParentId = '" + EscapeSql(widgetLayoutId) + "' AND WidgetId = '" + EscapeSql(widgetId) + "'";

            List<Models.Structure.WidgetLayout> widgetLayoutResults = baseRepo.GetQuery<Models.Structure.WidgetLayout>(command);

            if (widgetLayoutResults.Count == 0)
            {
                return string.Empty;
            }

            return widgetLayoutResults.FirstOrDefault().ContentNodeIds;
        }

        public async Task<string> GetWidgetContentNodeIdsAsync(string widgetLayoutId, string widgetId)
        {
            string command = "SELECT ContentNodeIds FROM WidgetLayout WHERE ParentId = '" + EscapeSql(widgetLayoutId) + "' AND WidgetId = '" + EscapeSql(widgetId) + "'";

            List<Models.Structure.WidgetLayout> widgetLayoutResults =  await baseRepoAsync.GetQueryAsync<Models.Structure.WidgetLayout>(command);

            if (widgetLayoutResults.Count == 0)
            {
                return string.Empty;
            }

            return widgetLayoutResults.FirstOrDefault().ContentNodeIds;
        }

        public Models.Structure.WidgetLayout GetWidgetLayoutById(string widgetLayoutId)
        {
            // Loads one WidgetLayout row by its own Id, not by ParentId. The result is null when
            // absent.
            string command = "SELECT * FROM WidgetLayout WHERE Id = '" + EscapeSql(widgetLayoutId) + "'";

            return baseRepo.GetQuery<Models.Structure.WidgetLayout>(command).FirstOrDefault();
        }

        public Models.Structure.Widget GetWidgetById(string widgetId)
        {
            // Loads the whole Widget row, or null when the id is unknown.
            string command = "SELECT * FROM Widget WHERE Id = '" + EscapeSql(widgetId) + "'";

            return baseRepo.GetQuery<Models.Structure.Widget>(command).FirstOrDefault();
        }

        // Get for menu

        public string GetFirstChild(string parentId)
        {
            // The first child here is the Structure row with the lowest Id, not the earliest or
            // latest by date.
            string command = "SELECT NodeId FROM Structure WHERE ParentId = '" + EscapeSql(parentId) + "' ORDER BY Id LIMIT 1";

            List<Structure> parentResult = baseRepo.GetQuery<Structure>(command);

            if (parentResult.Count > 0)
            {
                return parentResult.FirstOrDefault().NodeId;
            }

            // The literal "-1" marks no child. Callers must compare against that string, since the
            // result is never null or empty.
            return "-1";
        }

        public string GetChildIdWithMostRecentDate(string parentId)
        {
            // Only children with an ArticleHtml row take part. The newest by PublishedDate wins,
            // and "-1" is returned when there is none.
            string command = "SELECT s.NodeId FROM Structure s INNER JOIN ArticleHtml a ON s.NodeId = a.Id WHERE s.ParentId = '" + EscapeSql(parentId) + "' ORDER BY a.PublishedDate DESC LIMIT 1";

            List<Structure> parentResult = baseRepo.GetQuery<Structure>(command);

            if (parentResult.Count > 0)
            {
                return parentResult.FirstOrDefault().NodeId;
            }

            return "-1";
        }

        /// <summary>
        /// Gets a list of structures by a parentId
        /// </summary>
        /// <param name="parentId"></param>
        public async Task<List<Structure>> GetMenuItemsAsync(string parentId)
        {
            // The inner join keeps only folder children. Each folder's Name is aliased to NodeName
            // so it fits the Structure model the menu binds to.
            string command = string.Format("" +
                "SELECT s.NodeId as NodeId, f.Name as NodeName FROM Structure s\r\n" +
                "                        INNER JOIN Folder f\r\n" +
                "                            ON s.NodeId = f.Id\r\n" +
                "                        WHERE ParentId = '{0}'", EscapeSql(parentId));

            return await baseRepoAsync.GetQueryAsync<Structure>(command);
        }

        /// <summary>
        /// Gets a list of structures by a parentId
        /// </summary>
        /// <param name="parentId"></param>
        public List<Structure> GetMenuItems(string parentId)
        {
            // Blocking twin of GetMenuItemsAsync, using the same statement.
            string command = string.Format("" +
                "SELECT s.NodeId as NodeId, f.Name as NodeName FROM Structure s\r\n" +
                "                        INNER JOIN Folder f\r\n" +
                "                            ON s.NodeId = f.Id\r\n" +
                "                        WHERE ParentId = '{0}'", EscapeSql(parentId));

            return baseRepo.GetQuery<Structure>(command);
        }

        /// <summary>
        /// Gets a list of structures by a parentId
        /// </summary>
        /// <param name="parentId"></param>
        public List<Structure> GetChildrenNodeIdAndTableName(string parentId)
        {
            // Returns every child with just its id and table name. Callers can then pass the
            // TableName into the ...ByIdAndTableName lookups below.
            string command = string.Format("" +
                "SELECT s.NodeId, s.TableName FROM Structure s WHERE ParentId = '{0}'", EscapeSql(parentId));

            return baseRepo.GetQuery<Structure>(command);
        }

        /// <summary>
        /// Gets a list of structures by a parentId
        /// </summary>
        /// <param name="parentId"></param>
        public async Task<List<Structure>> GetChildrenNodeIdAndTableNameAsync(string parentId)
        {
            string command = string.Format("" +
                "SELECT s.NodeId, s.TableName FROM Structure s WHERE ParentId = '{0}'", EscapeSql(parentId));

            return await baseRepoAsync.GetQueryAsync<Structure>(command);
        }

        public string GetNodeNameByIdAndTableName(string nodeId, string tableName)
        {
            // The join only succeeds when the node also appears in Structure. A row that exists in
            // the named table but not in Structure gives an empty string.
            string command = string.Format(""
                + "SELECT x.Name as NodeName FROM Structure s INNER JOIN " + QuoteIdentifier(tableName) + " x ON s.NodeId = x.Id WHERE x.Id = '" + EscapeSql(nodeId) + "'");

            List<Structure> structures = baseRepo.GetQuery<Structure>(command);

            if (structures != null && structures.Count > 0)
            {
                return structures.First().NodeName;
            }

            return string.Empty;
        }

        public string GetNodeGroupByIdAndTableName(string nodeId, string tableName)
        {
            // The bracketed [Group] comes from the caller-named table, so that table must have a
            // Group column or the query fails.
            string command = string.Format(""
               + "SELECT x.[Group] FROM Structure s INNER JOIN " + QuoteIdentifier(tableName) + " x ON s.NodeId = x.Id WHERE x.Id = '" + EscapeSql(nodeId) + "'");

            List<Structure> structures = baseRepo.GetQuery<Structure>(command);

            if (structures != null && structures.Count > 0)
            {
                return structures.First().Group;
            }

            return string.Empty;
        }

        public bool GetNodeIsMasterFolderByIdAndTableName(string nodeId, string tableName)
        {
            // The named table needs an IsMasterFolder column. A missing node reads as not a
            // master.
            string command = string.Format(""
                + "SELECT x.IsMasterFolder as NodeIsMasterFolder FROM Structure s INNER JOIN " + QuoteIdentifier(tableName) + " x ON s.NodeId = x.Id WHERE x.Id = '" + EscapeSql(nodeId) + "'");

            List<Structure> structures = baseRepo.GetQuery<Structure>(command);

            if (structures != null && structures.Count > 0)
            {
                return structures.First().NodeIsMasterFolder;
            }

            return false;
        }

        /// <summary>
        /// Gets the published date of a node from the table and node ids
        /// </summary>
        /// <param name="nodeId"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string GetPublishedDateByIdAndTableName(string nodeId, string tableName)
        {
            string command = string.Format(""
                + "SELECT x.PublishedDate as NodePublishedDate FROM Structure s INNER JOIN " + QuoteIdentifier(tableName) + " x ON s.NodeId = x.Id WHERE x.Id = '" + EscapeSql(nodeId) + "'");

            List<Structure> structures = baseRepo.GetQuery<Structure>(command);

            if (structures != null && structures.Count > 0)
            {
                return structures.First()?.NodePublishedDate;
            }

            // With no match, the result is DateTime.MinValue formatted with the current culture
            // rather than null. A matched row whose date is null still yields null.
            return default(DateTime).ToString();
        }

        public Models.Structure.Structure GetNodeNameAndPublishedDateByIdAndTableName(string nodeId, string tableName)
        {
            string command = string.Format(""
                + "SELECT x.Name as NodeName, x.PublishedDate as NodePublishedDate FROM Structure s INNER JOIN " + QuoteIdentifier(tableName) + " x ON s.NodeId = x.Id WHERE x.Id = '" + EscapeSql(nodeId) + "'");

            List<Structure> structures = baseRepo.GetQuery<Structure>(command);

            if (structures != null && structures.Count > 0)
            {
                return structures.First();
            }

            // On no match, an empty Structure is returned, so callers never get null here but must
            // expect null NodeName and NodePublishedDate.
            return new Models.Structure.Structure();
        }

        public List<Structure> GetMenuChildItems(string parentId)
        {
            // Both conditions keep only article children: the join to ArticleHtml and the
            // TableName filter. Name and PublishedDate are aliased onto the Structure fields the
            // menu displays.
            string command = string.Format(""
                + "SELECT s.NodeId as NodeId, a.Name as NodeName, a.PublishedDate as NodePublishedDate FROM Structure s\r\n" +
                "                        INNER JOIN ArticleHtml a\r\n" +
                "                            ON s.NodeId = a.Id\r\n" +
                "                        WHERE s.ParentId = '{0}' AND s.TableName = 'ArticleHtml'", EscapeSql(parentId));

            return baseRepo.GetQuery<Structure>(command);
        }

        /// <summary>
        /// Returns true if is a flder and false if it is not
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool IsFolder(string id)
        {
            // Existence test: true when at least one Folder row has this id. The full row is
            // loaded only to be counted.
            string command = "SELECT * FROM Folder WHERE Id = '" + EscapeSql(id) + "'";
            var results = baseRepo.GetQuery<Models.Folder>(command);
            if (results != null && results.Count() > 0)
            {
                return true;
            }
            return false;
        }

        public List<Models.Folder> GetFolders(List<string> nodeIds)
        {
            // Same lower-casing and IN-list rules as GetArticleHtmls, applied to Folder.
            string command = "SELECT * FROM Folder WHERE Id IN ( " + string.Join(",", nodeIds.Select(n => "'" + EscapeSql(n.ToLower()) + "'")) + " )";

            return  baseRepo.GetQuery<Models.Folder>(command);
        }

        public async Task<List<Models.Folder>> GetFoldersAsync(List<string> nodeIds)
        {
            // Asynchronous form of GetFolders. GetFolderDates uses it.
            string command = "SELECT * FROM Folder WHERE Id IN ( " + string.Join(",", nodeIds.Select(n => "'" + EscapeSql(n.ToLower()) + "'")) + " )";

            return await baseRepoAsync.GetQueryAsync<Models.Folder>(command);
        }

        public string GetParentFolderNameForNodeId(string id)
        {
            // The subquery finds the node's parent in Structure. If the node has several Structure
            // rows, SQLite uses the first ParentId it returns. No matching folder gives an empty
            // string.
            string command = @"SELECT f.Name FROM Folder f
                        WHERE Id = (SELECT s.ParentId FROM Structure s
                        WHERE s.NodeId = '" + EscapeSql(id) + @"')";

            var parentFolder = baseRepo.GetQuery<Folder>(command).FirstOrDefault();

            if (parentFolder != null)
            {
                return parentFolder.Name;
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the parent folder id for the node passed in
        /// </summary>
        /// <returns> Returns the parent folder id for the node passed in or an empty string</returns>
        /// <param name="id"></param>
        public async Task<string> GetParentFolderIdForNodeIdAsync(string id)
        {
            // Same subquery as GetParentFolderNameForNodeId, but only the Id comes back. The
            // fallback is an empty string.
            string command = @"SELECT f.Id FROM Folder f
                        WHERE f.Id = (SELECT s.ParentId FROM Structure s
                        WHERE s.NodeId = '" + EscapeSql(id) + @"')";

            var result = await baseRepoAsync.GetQueryAsync<Folder>(command);

            if (result != null && result.Count > 0)
            {
                return result.FirstOrDefault().Id;
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the parent folder for the node passed in
        /// </summary>
        /// <param name="carouselNodeId">Carousel node identifier.</param>
        /// <returns> Returns the folder structure for the node passed in or null</returns>
        public Folder GetParentFolderForNodeId(string carouselNodeId)
        {
            // Returns the whole parent Folder row, or null when the parent is missing or is not a
            // folder.
            string command = @"SELECT * FROM Folder f
                        WHERE Id = (SELECT s.ParentId FROM Structure s
                        WHERE s.NodeId = '" + EscapeSql(carouselNodeId) + @"')";

            return baseRepo.GetQuery<Models.Folder>(command).FirstOrDefault();
        }

        /// <summary>
        /// Gets the parent folder name for the node that is the first master folder going up
        /// </summary>
        /// <param name="carouselNodeId">Carousel node identifier.</param>
        /// <returns> Returns the folder structure for the node passed in or null</returns>
        public Folder GetParentMasterFolderForNodeId(string carouselNodeId)
        {
            string command = @"SELECT * FROM Folder f
                        WHERE Id = (SELECT s.ParentId FROM Structure s
                        WHERE s.NodeId = '" + EscapeSql(carouselNodeId) + @"')";

            // Starts the upward walk with the node's immediate parent folder.
            var result = baseRepo.GetQuery<Models.Folder>(command);

            if (result.FirstOrDefault() == null)
            {
                return null;
            }

            // Stops at the first folder flagged IsMasterFolder. For article A in F1 (not master)
            // inside F2 (master), the call on A loads F1, recurses with F1's id, loads F2 and
            // returns it.
            if (result.FirstOrDefault().IsMasterFolder)
            {
                return result.FirstOrDefault();
            }
            else
            {
                // Each level repeats the query with the folder's id. Reaching a node with no
                // parent folder returns null, so a chain with no master at all ends in null.
                return GetParentMasterFolderForNodeId(result.FirstOrDefault().Id);
            }


        }

        /// <summary>
        /// Gets the parent folder name for the node that is the first master folder going up
        /// </summary>
        /// <param name="carouselNodeId">Carousel node identifier.</param>
        /// <returns> Returns the folder structure for the node passed in or null</returns>
        public async Task<Models.Folder> GetParentMasterFolderForNodeIdAsync(string carouselNodeId)
        {
            string command = @"SELECT * FROM Folder f
                        WHERE Id = (SELECT s.ParentId FROM Structure s
                        WHERE s.NodeId = '" + EscapeSql(carouselNodeId) + @"')";

            // Asynchronous form of GetParentMasterFolderForNodeId, with the same stop rules and
            // one query per level.
            List<Models.Folder> result = await baseRepoAsync.GetQueryAsync<Models.Folder>(command);

            if (result.FirstOrDefault() == null)
            {
                return null;
            }

            if (result.FirstOrDefault().IsMasterFolder)
            {
                return result.FirstOrDefault();
            }
            else
            {
                return await GetParentMasterFolderForNodeIdAsync(result.FirstOrDefault().Id);
            }
        }

        /// <summary>
        /// Gets the master folders for the carousel on the home page
        /// </summary>
        /// <returns> Returns the folders with downloaded state and those that are desgined as master folders</returns>
        public async Task<List<Models.Folder>> GetDownloadedMasterFoldersAsync()
        {
            // Only the exact text IssueBased matches, so folders stored as IssueBasedTOC or
            // TagBased are not returned. Only Id, Name and PublishedDate are filled in.
            string command = @"SELECT Id, Name, PublishedDate FROM Folder 
                        WHERE ContentPublishingType = 'IssueBased' AND IsMasterFolder = 1 AND IsDownloaded = 1";

            return await baseRepoAsync.GetQueryAsync<Models.Folder>(command);
        }

        /// <summary>
        /// Gets the Content Publishing Type folder's type passed in
        /// </summary>
        /// <param name="issueId">Issue identifier.</param>
        /// <returns></returns>
        public async Task<ContentPublishingType> GetFolderPublishingType(string issueId)
        {
            // Returns the folder's type as an enum. An unknown folder or a blank value gives
            // IssueBasedTOC, the same default GetFoldersWithTimeStampsByParent uses.
            string command = string.Format(""
                + "SELECT ContentPublishingType FROM Folder WHERE Id = '{0}'", EscapeSql(issueId));

            List<Folder> folderList = await baseRepoAsync.GetQueryAsync<Models.Folder>(command);

            if (folderList != null && folderList.Count > 0)
            {
                if (!string.IsNullOrWhiteSpace(folderList?.FirstOrDefault()?.ContentPublishingType))
                {
                    // Text that is not an exact enum name makes Enum.Parse throw.
                    return (ContentPublishingType)Enum.Parse(typeof(ContentPublishingType), folderList.FirstOrDefault().ContentPublishingType);
                }
            }

            return ContentPublishingType.IssueBasedTOC;
        }

        public async Task<List<string>> GetReferenceContentByArticleIdAndReferenceId(string articleId, string referenceIds)
        {
            string command = string.Empty;

            List<string> list = new List<string>();

            // The ids arrive as a bracketed list such as [3,7]. Both bracket characters are
            // stripped only when an opening bracket is present.
            if (referenceIds.Contains("["))
            {
                referenceIds = referenceIds.Replace("[", string.Empty);
                referenceIds = referenceIds.Replace("]", string.Empty);
            }

            if (!string.IsNullOrWhiteSpace(referenceIds))
            {
                // Items are not trimmed, so "[3, 7]" yields " 7". Each lookup then re-adds
                // brackets and searches for [ 7].
                var splitReferenceIds = referenceIds.Split(',');

                if (splitReferenceIds != null)
                {
                    foreach (var item in splitReferenceIds)
                    {
                        // One query per id. Results keep the input order, and ids without a row
                        // for this article are silently left out.
                        command = "SELECT c.* FROM ContentReference c WHERE c.ArticleId = '" + EscapeSql(articleId) + "' AND c.ReferenceId = '[" + EscapeSql(item) + "]'";

                        List<Models.Content.ContentReference> results = await baseRepoAsync.GetQueryAsync<Models.Content.ContentReference>(command);

                        if (results.Count > 0)
                        {
                            // Every non-digit is removed from the stored id to build the label.
                            // For example, ReferenceId [3] with text T becomes "3. T".
                            list.Add(Regex.Replace(results.FirstOrDefault().ReferenceId, "[^\\d]", "") + ". " + results.FirstOrDefault().Text);
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Gets the widget container for a specific layout
        /// </summary>
        /// <param name="widgetLayoutId"></param>
        /// <returns></returns>
        public Widget GetWidgetsContainerForLayout(string widgetLayoutId)
        {
            // The container is the widget attached to the layout row itself, matched on wl.Id.
            // GetWidgetsForLayout instead matches on wl.ParentId to get the widgets placed inside
            // it.
            string command = string.Format(""
                + "SELECT w.Id, w.Name, w.StyleProperties, w.ClassName FROM Widget w\r\n" +
                "                        INNER JOIN WidgetLayout wl\r\n" +
                "                            ON wl.WidgetId = w.Id\r\n" +
                "                        WHERE wl.Id = '{0}'", EscapeSql(widgetLayoutId));

            return baseRepo.GetQuery<Models.Structure.Widget>(command).FirstOrDefault();
        }

        public async Task<Widget> GetWidgetsContainerForLayoutAsync(string widgetLayoutId)
        {
            // Asynchronous copy of the container lookup. It returns null when the layout has no
            // widget.
            string command = string.Format(""
                + "SELECT w.Id, w.Name, w.StyleProperties, w.ClassName FROM Widget w\r\n" +
                "                        INNER JOIN WidgetLayout wl\r\n" +
                "                            ON wl.WidgetId = w.Id\r\n" +
                "                        WHERE wl.Id = '{0}'", EscapeSql(widgetLayoutId));

            return (await baseRepoAsync.GetQueryAsync<Models.Structure.Widget>(command)).FirstOrDefault();
        }

        /// <summary>
        /// Gets the widgets that comprise the widget layout passed in
        /// </summary>
        /// <param name="widgetLayoutId"></param>
        /// <returns></returns>
        public List<Widget> GetWidgetsForLayout(string widgetLayoutId)
        {
            // Widgets are matched through layout rows whose ParentId is the given layout. Only
            // this query also loads DataQuery, which each child widget uses to fetch its content.
            string command = string.Format(""
                + "SELECT w.Id, w.Name, w.StyleProperties, w.ClassName, w.DataQuery FROM Widget w\r\n" +
                "                        INNER JOIN WidgetLayout wl\r\n" +
                "                            ON wl.WidgetId = w.Id\r\n" +
                "                        WHERE wl.ParentId = '{0}'", EscapeSql(widgetLayoutId));

            return baseRepo.GetQuery<Models.Structure.Widget>(command);
        }

        /// <summary>
        /// Gets the Dates for all the folders on the home screen. If they have no dates, they return null, if the have a list of node ids that are children then also return 
        /// </summary>
        /// <param name="rootNodeIdsRaw"></param>
        /// <returns></returns>
        public async Task<List<Folder>> GetFolderDates(List<string> rootNodeIdsRaw)
        {
            // The folders come back in database order, not in the order of rootNodeIdsRaw, and ids
            // without a folder are simply missing from the result.
            var folders = await GetFoldersAsync(rootNodeIdsRaw);

            List<Folder> response = new List<Folder>();

            foreach (var folder in folders)
            {
                // Tag-based folders are compared by the enum name's text, so the stored value must
                // spell TagBased exactly.
                if (folder.ContentPublishingType == BRINOFEN.Base.Models.Enums.ContentPublishingType.TagBased.ToString())
                {
                    // For tag-based folders the displayed date is their last update. A blank one
                    // becomes DateTime.MinValue formatted with the current culture, so the caller
                    // always gets a non-empty date.
                    folder.PublishedDate = folder.UpdatedDate;
                    if (string.IsNullOrWhiteSpace(folder.PublishedDate))
                    {
                        folder.PublishedDate = default(DateTime).ToString();
                    }

                    response.Add(folder);
                }
                else
                {
                    List<string> childrenNodeIds = new List<string>();

                    if (!string.IsNullOrWhiteSpace(folder.ChildNodeIds))
                    {
                        // ChildNodeIds holds a JSON array of ids. Text that is not a JSON string
                        // array makes Json.NET throw.
                        childrenNodeIds = string.IsNullOrWhiteSpace(folder.ChildNodeIds)
                        ? new List<string>()
                        : Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(folder.ChildNodeIds);
                    }

                    // An issue-based folder with no children has its PublishedDate cleared to
                    // null, which tells the caller it has no dated content. For example, "[]"
                    // clears the date, while ["a"] keeps it. The folder objects are changed in
                    // place and returned.
                    if (childrenNodeIds.Count == 0)
                    {
                        folder.PublishedDate = null;
                    }

                    response.Add(folder);
                }
            }

            return response;
        }

        public async Task<List<Widget>> GetWidgetsForLayoutAsync(string widgetLayoutId)
        {
            string command = string.Format(""
                + "SELECT w.Id, w.Name, w.StyleProperties, w.ClassName, w.DataQuery FROM Widget w\r\n" +
                "                        INNER JOIN WidgetLayout wl\r\n" +
                "                            ON wl.WidgetId = w.Id\r\n" +
                "                        WHERE wl.ParentId = '{0}'", EscapeSql(widgetLayoutId));
            // Asynchronous copy of GetWidgetsForLayout, returning the same columns.
            return await baseRepoAsync.GetQueryAsync<Models.Structure.Widget>(command);
        }

        /// <summary>
        /// Gets the widget layout passed in
        /// </summary>
        /// <param name="widgetLayoutId"></param>
        /// <returns></returns>
        public WidgetLayout GetWidgetsLayout(string widgetLayoutId)
        {
            string command = string.Format(""
                + "SELECT * FROM WidgetLayout wl\r\n" +
                "                        WHERE wl.Id = '{0}'", EscapeSql(widgetLayoutId));

            List<WidgetLayout> results = baseRepo.GetQuery<Models.Structure.WidgetLayout>(command);

            // No layout row gives null. This does the same as a bare FirstOrDefault, written out.
            if (results.Count == 0)
            {
                return null;
            }

            return results.FirstOrDefault();
        }

        public async Task<WidgetLayout> GetWidgetsLayoutAsync(string widgetLayoutId)
        {
            string command = string.Format(""
                + "SELECT * FROM WidgetLayout wl\r\n" +
                "                        WHERE wl.Id = '{0}'", EscapeSql(widgetLayoutId));

            List<WidgetLayout> results = await baseRepoAsync.GetQueryAsync<Models.Structure.WidgetLayout>(command);

            if (results.Count == 0)
            {
                return null;
            }

            return results.FirstOrDefault();
        }

        /// <summary>
        /// Gets the image obeject from the ID passed in
        /// </summary>
        /// <param name="imageId"></param>
        public Models.Structure.Image GetImageById(string imageId)
        {
            // Only Location and Caption are selected, so the returned Image has no Id set.
            string command = "SELECT Location, Caption FROM Image WHERE Id = '" + EscapeSql(imageId) + "'";

            return baseRepo.GetQuery<Models.Structure.Image>(command).FirstOrDefault();
        }

        public Models.Structure.Image GetImageLocationById(string imageId)
        {
            // Lighter variant that selects Location alone, returning null when the image is
            // unknown.
            string command = "SELECT Location FROM Image WHERE Id = '" + EscapeSql(imageId) + "'";

            List<Models.Structure.Image> images = baseRepo.GetQuery<Models.Structure.Image>(command);

            if (images != null && images.Count > 0)
            {
                return images.FirstOrDefault();
            }

            return null;
        }

        /// <summary>
        /// Gets the first image attached to an article passed in
        /// </summary>
        /// <param name="articleId"></param>
        public string GetFirstArticleImageId(string articleId)
        {
            // LIMIT 1 without ORDER BY means the image counted as first is whichever row SQLite
            // returns first for that parent.
            string command = string.Format(""
                + "SELECT Id FROM Image WHERE ParentId = '{0}' LIMIT 1", EscapeSql(articleId));

            var imageResults = baseRepo.GetQuery<Models.Structure.Image>(command);

            if (imageResults != null && imageResults.Count > 0)
            {
                return imageResults.First().Id;
            }

            return string.Empty;
        }

        public async Task<List<Models.Structure.Image>> GetArticleImagesAsync(string articleId)
        {
            // Location is bracketed as an identifier, and every image attached to the article is
            // returned.
            string command = "SELECT Id, Caption, [Location] FROM Image WHERE ParentId = '" + EscapeSql(articleId) + "'";

            return await baseRepoAsync.GetQueryAsync<Models.Structure.Image>(command);
        }

        public string GetCoverImageIdForContinuousPublishing(string id)
        {
            // Looks up the newest article under the parent by PublishedDate. Only its Id and
            // ImageId are needed.
            string command = ""
                + "SELECT a.Id, a.ImageId FROM Structure s INNER JOIN ArticleHtml a ON s.NodeId = a.Id WHERE s.ParentId = '" + EscapeSql(id) + "' ORDER BY a.PublishedDate DESC LIMIT 1";

            List<Models.ArticleHtml> articleResults = baseRepo.GetQuery<Models.ArticleHtml>(command);

            if (articleResults.Count > 0)
            {
                string imageId = articleResults.FirstOrDefault().ImageId;

                if (string.IsNullOrWhiteSpace(imageId))
                {
                    // When that article has no ImageId, the first image attached to it is used
                    // instead, which may itself be an empty string. With no article at all, the
                    // result is an empty string.
                    return GetFirstArticleImageId(articleResults.FirstOrDefault().Id);
                }
                else
                {
                    return imageId;
                }
            }

            return string.Empty;
        }
        #endregion

        #region Cleanup

        /// <summary>
        /// Deletes an image from the database
        /// </summary>
        /// <param name="image"></param>
        /// <returns></returns>
        public async Task<int> DeleteImageAsync(Models.ArticleHtml image)
        {
            // The overload is chosen by the argument's static type. This one removes an
            // ArticleHtml row by Id, and the int comes straight from GenericDeleteAsync.
            return await baseRepoAsync.GenericDeleteAsync<Models.ArticleHtml>(image.Id);
        }

        /// <summary>
        /// Deletes an image from the database
        /// </summary>
        /// <param name="image"></param>
        /// <returns></returns>
        public async Task<int> DeleteImageAsync(Models.Structure.Image image)
        {
            // This overload removes the Image row with the same Id.
            return await baseRepoAsync.GenericDeleteAsync<Models.Structure.Image>(image.Id);
        }

        #endregion

        #region Settings and Timestamps
        /// <summary>
        /// Gets the main published state (NOT CONTINUOUS)
        /// </summary>
        /// <returns></returns>
        public string GetRootNodeId()
        {
            // Only the first RootNodeId row is used. An empty string means no root has been stored
            // yet.
            string command = string.Format(""
                  + "SELECT Value FROM Settings WHERE Key = 'RootNodeId'");

            List<Models.Structure.Settings> res = baseRepo.GetQuery<Models.Structure.Settings>(command);

            if (res == null || res.Count == 0)
            {
                return string.Empty;
            }

            return res.FirstOrDefault().Value;
        }

        public async Task<string> GetRootNodeIdAsync()
        {
            string command = string.Format(""
                  + "SELECT Value FROM Settings WHERE Key = 'RootNodeId'");

            // Asynchronous copy, with the same empty-string fallback.
            List<Models.Structure.Settings> res = await baseRepoAsync.GetQueryAsync<Models.Structure.Settings>(command);

            if (res == null || res.Count == 0)
            {
                return string.Empty;
            }

            return res.FirstOrDefault().Value;
        }

        public async Task<List<string>> GetMultipleRootNodeIdsAsync()
        {
            string command = string.Format(""
                  + "SELECT Value FROM Settings WHERE Key = 'RootNodeId'");

            // Returns every RootNodeId row, for apps with several roots. It gives null rather than
            // an empty list when there are none.
            List<Models.Structure.Settings> results = await baseRepoAsync.GetQueryAsync<Models.Structure.Settings>(command);

            if (results == null || results.Count == 0)
            {
                return null;
            }
            return results.Select(x => x.Value).ToList();
        }

       

        /// <summary>
        /// Gets the publication's Text size setting
        /// </summary>
        /// <returns></returns>
        public string GetTextSizePreset()
        {
            // Read together with SetTextSizePreset, which writes the TextSize key.
            string command = string.Format(""
                + "SELECT Value FROM Settings WHERE Key = 'TextSize'");

            List<Models.Structure.Settings> res = baseRepo.GetQuery<Models.Structure.Settings>(command);

            if (res == null || res.Count == 0)
            {
                return string.Empty;
            }

            // Settings keeps every row it is given (several USER_ACTION_OPEN_APP rows must live
            // side by side), so the preset in force is the one stored last.
            return res.LastOrDefault().Value;
        }

        /// <summary>
        /// Sets the publication's text size preset from the setting frame drop down
        /// </summary>
        /// <param name="size"></param>
        public async void SetTextSizePreset(string size)
        {
            // The way we store changes in DataQuerier causes an error as the streams open at the same time, so do this in a task with a delay

            await Task.Delay(500);


            // The write is posted to the main thread and delayed again there, so it lands about
            // 1.5 seconds after the call. Being async void, the method gives callers no way to
            // await it, so a read made straight after still sees the previous preset.
            Device.BeginInvokeOnMainThread(async () => {
                await Task.Delay(1000);

                // Settings has no unique key, so this adds a row; GetTextSizePreset reads the last.
                string command = "INSERT OR REPLACE INTO Settings ([Key], [Value]) VALUES('TextSize', '" + EscapeSql(size) + "')";

                // The write itself runs on a thread-pool thread through ExecuteSQLCommandAsync, so
                // the main thread is not blocked during it.
                await ExecuteSQLCommandAsync(command);

            });
        }

        public Models.Structure.Settings GetSettingsForKey(string key)
        {
            // Only the first row for the key is returned, or null. Keys written several times need
            // GetAllSettingsForKeyAsync to see every row.
            string command = string.Format("SELECT * FROM Settings a WHERE a.Key = '{0}'", EscapeSql(key));
            return baseRepo.GetQuery<Models.Structure.Settings>(command).FirstOrDefault();
        }

        public async Task<List<Models.Structure.Settings>> GetAllSettingsForKeyAsync(string key)
        {
            // Returns every Settings row with this key, in the order SQLite returns them.
            string command = string.Format("SELECT * FROM Settings a WHERE a.Key = '{0}'", EscapeSql(key));
            return await baseRepoAsync.GetQueryAsync<Models.Structure.Settings>(command);
        }

        public bool ClearAppRateTrack()
        {
            // Removes every row with this key at once. SQLite identifiers ignore case, so the
            // lowercase key column still names Key.
            string command = "DELETE FROM Settings WHERE key = 'UserActionOpenApp'";
            return baseRepo.ExecuteScalarCommand(command);
        }

        public async Task SetSettingsKeyAndValue(string key, string value)
        {
            // SQLite's INSERT OR REPLACE only replaces a row when a uniqueness constraint
            // conflicts. Otherwise it adds a row, which is why several readers here cope with more
            // than one row per key.
            var command = "INSERT OR REPLACE INTO Settings ([Key], [Value]) VALUES('" + EscapeSql(key) + "', '" + EscapeSql(value) + "')";
            await ExecuteSQLCommandAsync(command);
        }
        #endregion

        #region Continuous Publishing CPD Values - Force Data Download during one (1) of three possibilities

        public bool HasForcedUserContentDownloadOnInitialStart()
        {
            // Only the first stored row is consulted. Anything other than the exact text "1",
            // including a missing row, means false.
            var res = GetSettingsForKey("hasForcedInitialCPDDataDownload");
            if (res != null)
            {
                if(res.Value == "1")
                {
                    return true;
                }

                return false;
            }

            return false;
        }      

        public async void SetHasForcedUserContentDownloadOnInitialStart(bool didForceCPDDataDownload)
        {
            // User clicks login in initial config
            // User opens app because token is stored and are already logged in
            var command =  "INSERT OR REPLACE INTO Settings ([Key], [Value]) VALUES('hasForcedInitialCPDDataDownload', '" + (didForceCPDDataDownload ? "1" : "0") + "')";
            // Async void, so the caller cannot await this write. An immediate
            // HasForcedUserContentDownloadOnInitialStart may not yet see it.
            await ExecuteSQLCommandAsync(command);
        }
        #endregion

        #region UserContent Data
        /// <summary>
        /// Get All UserContent from User
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        /// 
        public List<UserContent> GetUserContentForUserId(string userId)
        {
            // Returns every row for the user, including ones flagged Deleted.
            string command = "SELECT * FROM UserContent a WHERE a.UserId = '" + EscapeSql(userId) + "'";
            return baseRepo.GetQuery<Models.Content.Learning.UserContent>(command);
        }


        /// <summary>
        /// Usercontent is the TimeStamp for the userContent on this item, 
        /// which is the item with the largest date since it is only updated
        /// when a MAJOR change is made, not in the background
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public string GetUserContentTimeStampForUserId(string userId)
        {
            // The newest UpdateDate wins. The fixed yyyy-MM-dd HH:mm:ss layout written elsewhere
            // in this class makes text order follow time order. Null means the user has no rows.
            string command = "SELECT UpdateDate FROM UserContent x WHERE x.UserId = '" + EscapeSql(userId) + "' ORDER BY UpdateDate DESC LIMIT 1";
            return baseRepo.GetQuery<Models.Content.Learning.UserContent>(command).FirstOrDefault()?.UpdateDate;
        }

        public async void UpdateUserContentTimeStamp(string userId)
        {            
            // Stamps every row the user owns with the current UTC time and flags it as unsynced.
            // All of them then match the SyncedOnServer = 'false' filter in
            // GetAllUnsyncedNewUserContentRecords.
            string command = "UPDATE UserContent SET UpdateDate = '" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffff")  + "', SyncedOnServer = 'false' WHERE UserId = '" + EscapeSql(userId) + "'";
            await ExecuteSQLCommandAsync(command);
        }

        /// <summary>
        /// Get ONLY ONE userContent for Article Object with Type matching to formType, or null if not exist 
        /// 
        ///   - 1) FormType == Single: Used for signleton UI display behavior, where only one editable form should exist
        ///   - 2) Get all formModels by type
        /// </summary>
        /// <param name="articleId"></param>
        /// <param name="formType"></param>
        /// <returns></returns>
        public UserContent GetUserContentOfTypeForArticleId(string articleId, FormType formType)
        {
            // Makes an extra query through GetCurrentUserId so that only the signed-in user's live
            // rows of this form type are searched. The first match wins.
            string command = "SELECT * FROM UserContent a WHERE a.ArticleId = '" + EscapeSql(articleId) + "' AND  a.ContentType = '" + formType.ToString() + "' AND a.UserId = '" + EscapeSql(GetCurrentUserId()) + "' AND Deleted = 0";
            return baseRepo.GetQuery<UserContent>(command).FirstOrDefault();
        }

        /// <summary>
        /// 
        /// Get ONE UserContent by UserContentId  (not the kind of userContent, the INSTANCE of userContent)
        /// </summary>
        /// <param name="userContentId"></param>
        /// <returns></returns>
        public UserContent GetUserContentForId(string userContentId)
        {
            // Looks the record up by its own Id. Deleted records are returned too.
            string command = "SELECT * FROM UserContent a WHERE a.Id = '" + EscapeSql(userContentId) + "'";
            return baseRepo.GetQuery<UserContent>(command).FirstOrDefault();
        }

        /// <summary>
        /// Flag a UserData instance as Deleted, and update the timeStampfor when this change occurs
        /// </summary>
        /// <param name="userContentId"></param>
        /// <returns></returns>
        public bool MarkDeletedUserContent(string userContentId)
        {
            // The soft delete and the timestamp update run as two separate commands, not one
            // transaction.
            string command = "UPDATE UserContent SET Deleted = 1 WHERE Id = '" + EscapeSql(userContentId) + "'";
            var success = baseRepo.ExecuteScalarCommand(command);

            // Update Usercontent Timestamp
            string commandTimeStamp = "UPDATE UserContent SET UpdateDate = '"  + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff")  + "' WHERE Id = '" + EscapeSql(userContentId) + "'";
            // The timestamp update runs even when the first command failed. The returned value
            // reflects only the Deleted update.
            baseRepo.ExecuteScalarCommand(commandTimeStamp);

            return success;
        }

        public List<UserContent> GetUserContentForArticleId(string articleId, string userId)
        {
            // Returns the user's rows for one article, excluding those flagged Deleted.
            string command = "SELECT * FROM UserContent a WHERE a.ArticleId = '" + EscapeSql(articleId) + "' and a.UserId = '" + EscapeSql(userId) + "' AND Deleted = 0";
            return baseRepo.GetQuery<UserContent>(command);
        }

        public async Task<List<UserContent>> GetUserContentOfType(string formType, string userId)
        {
            List<UserContent> toReturn = new List<UserContent>();
            
            await Task.Run(() => {

                // Runs the blocking query on a thread-pool thread, with newest rows first.
                string command = "SELECT * FROM UserContent a WHERE a.ContentType = '" + EscapeSql(formType) + "' AND a.UserId = '" + EscapeSql(userId) + "' AND a.Deleted = 'false'" + " ORDER BY UpdatedDate DESC";
                toReturn = baseRepo.GetQuery<UserContent>(command);
            });

            return toReturn;
        }

        public async Task<List<UserContent>> GetAllUnsyncedNewUserContentRecords(string userId)
        {
            List<UserContent> toReturn = new List<UserContent>();

            await Task.Run(() => {

                // Filters to records not yet on the server and not flagged Deleted;
                // UpdateUserContentTimeStamp is what marks rows for this.
                string command = "SELECT * FROM UserContent a WHERE a.UserId = '" + EscapeSql(userId) + "' AND a.Deleted = 'false' AND a.SyncedOnServer = 'false'";
                toReturn = baseRepo.GetQuery<UserContent>(command);
            });

            return toReturn;
        }

        public void SaveUserContent(UserContent userContent)
        {
            // Writes the whole record through the base repository's WriteValue.
            baseRepo.WriteValue(userContent);
        }

        public void DeleteContentForContentId(UserContent content)
        {
            baseRepo.DeleteValue(content);
        }

        public void DeleteAllUserContent(List<UserContent> contentList)
        {
            // Deletes the records one at a time with no shared transaction, so a failure part way
            // leaves the earlier deletions in place.
            foreach (var content in contentList)
            {
                baseRepo.DeleteValue(content);
            }
        }
       
        #endregion

        #region MCQ Tests and Forms
        /// <summary>
        /// Get Test for Articles based on articleId
        /// 
        ///   1) Used for UI display of MCQ Tests
        /// </summary>
        /// <param name="articleId"></param>
        /// <returns></returns>
        public McqTest GetTestForArticleId(string articleId)
        {
            // Returns the first test attached to the article, or null.
            string command = $"SELECT * FROM MCQTest a WHERE a.ArticleId = '{EscapeSql(articleId)}'";
            return baseRepo.GetQuery<McqTest>(command).FirstOrDefault();
        }

        public Form GetFormForType(FormType formType)
        {
            // The enum's name is the stored FormType text, and the first matching form is
            // returned.
            string command = "SELECT * FROM Form a WHERE a.FormType = '" + formType.ToString() + "'";
            return baseRepo.GetQuery<Form>(command).FirstOrDefault();
        }


        public string GetFormTypeById(string formId)
        {
            // Returns the form's type text, or an empty string for an unknown id.
            string command = "SELECT x.FormType FROM Form x WHERE x.Id = '" + EscapeSql(formId) + "'";

            List<Form> fList = baseRepo.GetQuery<Models.Content.Learning.Form>(command);

            if (fList != null && fList.Count > 0)
            {
                return fList.FirstOrDefault().FormType;
            }

            return string.Empty;
        }

        public string GetFormQuestionTypeById(string formId)
        {
            // Although the parameter is named formId, the lookup is on FormQuestion.Id.
            string command = "SELECT x.InputType FROM FormQuestion x WHERE x.Id = '" + EscapeSql(formId) + "'";

            List<FormQuestion> fList = baseRepo.GetQuery<Models.Content.Learning.FormQuestion>(command);

            if (fList != null && fList.Count > 0)
            {
                return fList.FirstOrDefault().InputType;
            }

            return string.Empty;
        }

        /// <summary>
        /// Used to get the text for the form question as an optional override, we need this for static forms that have no displayname to get
        /// the form
        /// </summary>
        /// <param name="formId"></param>
        /// <returns></returns>
        public string GetFormQuestionTextById(string formId)
        {
            // Same FormQuestion lookup, returning the question text. An empty string signals no
            // row.
            string command = "SELECT x.QuestionText FROM FormQuestion x WHERE x.Id = '" + EscapeSql(formId) + "'";

            List<FormQuestion> fList = baseRepo.GetQuery<Models.Content.Learning.FormQuestion>(command);

            if (fList != null && fList.Count > 0)
            {
                return fList.FirstOrDefault().QuestionText;
            }

            return string.Empty;

        }

        public FormQuestion GetQuestionForId(string id)
        {
            string command = "SELECT * FROM FormQuestion a WHERE a.Id = '" + EscapeSql(id) + "'";
            // Returns the full FormQuestion row, or null.
            return baseRepo.GetQuery<FormQuestion>(command).FirstOrDefault();
        }

        public string GetFormSelectListOptionsForId(string id)
        {
            // Options is returned as stored text for the caller to parse. An empty string means
            // the question is unknown.
            string command = "SELECT a.Options FROM FormQuestion a WHERE a.Id = '" + EscapeSql(id) + "'";

            var res = baseRepo.GetQuery<Models.Content.Learning.FormQuestion>(command);

            if (res != null && res.Count > 0)
            {
                return res.FirstOrDefault().Options;
            }

            return string.Empty;
        }

        #endregion
        #region User Data

        public void SaveUserInfo(Models.Profile.AppUser user)
        {
            // Delegates to the base repository's WriteValue with the whole user object.
            baseRepo.WriteValue(user);
        }

        public void InsertUserInfo(Models.Profile.AppUser user)
        {
            // Delegates to InsertValue, kept separate from the update path below.
            baseRepo.InsertValue(user);
        }

        public void UpdateUserInfo(Models.Profile.AppUser user)
        {
            // Delegates to UpdateValue.
            baseRepo.UpdateValue(user);
        }

        public Models.Profile.AppUser GetUserForUserId(string userId)
        {
            // User is the table name here, and the row with this Id is returned, or null.
            string command = "SELECT * FROM User a WHERE a.Id = '" + EscapeSql(userId) + "'";
            var result = baseRepo.GetQuery<Models.Profile.AppUser>(command);
            if (result == null)
            {
                return null;
            }

            return result.FirstOrDefault();
        }

        public Models.Profile.AppUser GetCurrentUser()
        {
            // The current user is whichever row has IsCurrentUser set. The first one returned
            // wins.
            string command = "SELECT * FROM User a WHERE a.IsCurrentUser = '1'";
            var result = baseRepo.GetQuery<Models.Profile.AppUser>(command);
            if (result == null)
            {
                return null;
            }

            return result.FirstOrDefault();
        }

        public async Task<Models.Profile.AppUser> GetIsAuthorizedCurrentUserAsync()
        {
            // Also requires DidAuthenticate, so a current user who never finished signing in gives
            // null.
            string command = "SELECT * FROM User a WHERE a.IsCurrentUser = '1' AND a.DidAuthenticate = '1'";
            var result = await baseRepoAsync.GetQueryAsync<Models.Profile.AppUser>(command);

            if (result == null)
            {
                return null;
            }

            return result.FirstOrDefault();
        }


        public string GetCurrentUserEmail()
        {
            // Loads the whole current-user row just to read its email. The result is null when
            // there is no current user.
            string command = "SELECT * FROM User a WHERE a.IsCurrentUser = '1'";
            var result = baseRepo.GetQuery<Models.Profile.AppUser>(command);
            if (result == null)
            {
                return null;
            }

            return result.FirstOrDefault()?.UserEmail;
        }

        public string GetCurrentUserId()
        {
            // Selects only Id. Null means nobody is marked current, which affects the user-scoped
            // UserContent queries that call this.
            string command = "SELECT Id FROM User a WHERE a.IsCurrentUser = '1'";
            var result = baseRepo.GetQuery<Models.Profile.AppUser>(command);
            if (result == null)
            {
                return null;
            }

            return result.FirstOrDefault()?.Id;
        }

        public string GetPreviousUserId()
        {
            // Picks the most recently authenticated user who is not current, considering only ids
            // longer than 80 characters.
            string command = "SELECT Id FROM User WHERE IsCurrentUser = 0 AND length(Id) > 80 ORDER BY LastAuth DESC LIMIT 1";
            var result = baseRepo.GetQuery<Models.Profile.AppUser>(command);
            if (result == null)
            {
                return null;
            }

            return result.FirstOrDefault()?.Id;
        }

        public string GetCurrentUserCPDYear()
        {
            // Returns the current user's CPDYear text, or null.
            string command = "SELECT CPDYear FROM User a WHERE a.IsCurrentUser = '1'";
            var result = baseRepo.GetQuery<Models.Profile.AppUser>(command);
            if (result == null)
            {
                return null;
            }

            return result.FirstOrDefault()?.CPDYear;
        }

        /// <summary>
        /// Saves the email of the current user
        /// </summary>
        /// <param name="email"></param>
        public string  SaveCurrentUserEmail(string email)
        {
            // The UPDATE is issued through GetQuery with email bound to the ? placeholder, so it
            // needs no escaping. The method returns the UserEmail of whatever first row that call
            // yields, or null.
            string command = "UPDATE User SET UserEmail = ? WHERE IsCurrentUser = '1'";
            var result = baseRepo.GetQuery<Models.Profile.AppUser>(command, email);
            if (result == null)
            {
                return null;
            }

            return result.FirstOrDefault()?.UserEmail;
        }


        #endregion
        #region Get Database Version

        /// <summary>
        /// Gets the database version
        /// </summary>
        /// <returns></returns>
        public int GetCurrentDBVersion()
        {
            string command = string.Format(""
                 + "SELECT Value FROM Settings WHERE Key = 'DataBaseVersion'");

            // DataBaseVersion may have several rows. ResetAppDatabase keeps them all.
            List<Models.Structure.Settings> results = baseRepo.GetQuery<Models.Structure.Settings>(command);

            if (results == null || results.Count == 0)
            {
                return 0;
            }
            // Select the lowest one to make sure all data loads


            List<int> versions = new List<int>();


            // Values that are not integers are skipped rather than throwing.
            foreach (Models.Structure.Settings result in results)
            {
                int version = 0;

                if (int.TryParse(result.Value, out version))
                {
                    versions.Add(version);
                }
            }

            if (versions.Count > 0)
            {
                // The smallest version wins. For example, rows "3", "5" and "x" give 3. With no
                // row, or no parsable row, the result is 0.
                return versions.Min();
            }

            return 0;
        }


        /// <summary>
        /// Counts the stored articles
        /// </summary>
        /// <returns></returns>
        public int CountArticles()
        {
            // Every article row is loaded just to be counted. Zero covers both an empty table and
            // a null result.
            string command = string.Format(""
                 + "SELECT * FROM ArticleHtml");

            List<Models.ArticleHtml> results = baseRepo.GetQuery<Models.ArticleHtml>(command);

            if (results == null || results.Count == 0)
            {
                return 0;
            }

            return results.Count;
        }

        #endregion

        #region Error logging

        /// <summary>
        /// Writes Error Log to Setting database.
        /// 
        /// </summary>
        /// <param name="errorKey"></param>
        /// <param name="errorMessage"></param>
        public void LogError(string errorKey, string errorMessage)
        {
            // Error text is stored as a Settings row under the given key, and GetErrorMessageByKey
            // reads it back. Repeated keys can build up several rows.
            string command = "INSERT OR REPLACE INTO Settings ([Key], [Value]) VALUES('" + EscapeSql(errorKey) + "', '" + EscapeSql(errorMessage) + "')";
            baseRepo.ExecuteScalarCommand(command);
        }

        /// <summary>
        ///  Insert error Log to Error database.
        /// </summary>
        /// <param name="exceptionMessage"></param>
        /// <param name="stackTrace"></param>
        /// <param name="appId"></param>
        public void LogLocalError(string exceptionMessage, string stackTrace, string appId)
        {
            // The DateStamp is UTC, written in a zero-padded layout so that ClearOldLogs can
            // compare it as text.
            string command = "INSERT INTO ErrorLog (ExceptionMessage, StackTrace, DateStamp, AppId)\r\n" +
                                        "VALUES('" + EscapeSql(exceptionMessage) + "', '" + EscapeSql(stackTrace) + "', '" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff") + "', '" + EscapeSql(appId) + "')";

            baseRepo.ExecuteScalarCommand(command);
            // Every insert also prunes, so the log table never grows past the retention window for
            // long.
            ClearOldLogs();
        }

        /// <summary>
        ///  Clear logs after 14 days
        /// </summary>
        public void ClearOldLogs()
        {
            // SQLite's datetime('now') is UTC and uses the same layout as DateStamp, so the text
            // comparison removes rows more than 14 days old.
            string command = "DELETE FROM ErrorLog WHERE DateStamp < datetime('now', '-14 days')";
            baseRepo.ExecuteScalarCommand(command);
        }

        /// <summary>
        /// GetErrorMessage and catch the Update_Download_Error in the Setting Table.
        /// 
        /// </summary>
        /// <returns></returns>
        public string GetErrorMessage()
        {
            // Returns the first UpdateError row's value. The literal "no error" means no row
            // exists, so callers compare against that text rather than checking for null.
            string command = string.Format(""
                + "SELECT Value FROM Settings WHERE Key = 'UpdateError'");

            List<Models.Structure.Settings> results = baseRepo.GetQuery<Models.Structure.Settings>(command);

            if (results == null || results.Count == 0)
            {
                return "no error";
            }

            return results.FirstOrDefault().Value;
        }


        /// <summary>
        /// Get the ErrorMessage by the ErrorKey from the Setting Table.
        /// </summary>
        /// <param name="errorKey"></param>
        /// <returns></returns>
        public string GetErrorMessageByKey(string errorKey)
        {
            // Same "no error" text when the key has no rows.
            string command = "SELECT Value FROM Settings WHERE Key = '" + EscapeSql(errorKey) + "'";

            List<Models.Structure.Settings> results = baseRepo.GetQuery<Models.Structure.Settings>(command);

            if (results == null || results.Count == 0)
            {
                return "no error";
            }

            // Several rows are joined, each one preceded by a newline. For example, rows a and b
            // give "\na\nb", while a single row comes back without a newline.
            if (results.Count > 1)
            {
                string valueResult = string.Empty;
                foreach (Models.Structure.Settings setting in results)
                {
                    valueResult += "\n" + setting.Value;                
                }
                return valueResult;
            }

            return results.FirstOrDefault().Value;
        }

        /// <summary>
        /// Get Error Logs from Error Database.
        /// </summary>
        /// <returns></returns>
        public async Task<List<ErrorLogModel>> GetLocalErrorLogAsync()
        {
            string command = string.Format(""
                + "SELECT * FROM ErrorLog");

            // Returns every stored log row. Rows older than the retention window will already have
            // been removed by ClearOldLogs.
            return await baseRepoAsync.GetQueryAsync<ErrorLogModel>(command);
        }

        #endregion
    }
}
