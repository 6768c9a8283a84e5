/*
 * Reads and writes the app's local SQLite data for content, widgets, settings, users and learning
 * records, and signs users in through remote auth and status services. Most queries are built as
 * SQL text, with each value passed through SqlEscape, and sent through baseRepoAsync or baseRepo.
 * The link, settings and sign-in methods near the end instead bind parameters on a connection
 * fetched from DependencyService. Settings rows keyed by text act as shared state: some writers
 * delete before inserting to keep one row per key, others only insert, and GetSettingsData reads
 * the row with the highest Id. Sign-in runs through SignInAsync, which sends an auth request and,
 * if that returns a user with status 1, a status request. SaveNewUserData and SaveCurrentUserAsync
 * then mark a single user as current, and GetCurrentUserAsync reads that user back.
 */
using FFImageLoading.Forms;
using FFImageLoading.Transformations;
using BRINOFEN.Base.Models;
using BRINOFEN.Base.Models.Content;
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.Models.Enums;
using BRINOFEN.Base.Models.Logging;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Models.Structure;
using BRINOFEN.Base.Services;
using PCLStorage;
using Prism.Navigation;
using Rebex;
using Rebex.IO.Compression;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Xamarin.Forms;
using Image = BRINOFEN.Base.Models.Structure.Image;

namespace BRINOFEN.Base
{
    public partial class Repository
    {
        #region Constructors

        #endregion

        #region Command

        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' SQL literal, e.g. O'Brien
        /// becomes O''Brien; a null value stays null, which string interpolation and string.Format
        /// write as nothing.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return value?.Replace("'", "''");
        }

        #endregion

        #region Content

        #region Write

        #endregion

        #region Read


        public async Task<bool> GetUserArticlesAvailableAsync(string nodeId)
        {
            // The result does not depend on nodeId: false is returned without any query.
            const bool isAvailable = false;

            return isAvailable;
        }

        public async Task<string> GetArticleHtmlAsync(string articleId)
        {
            var query = $"SELECT a.Content FROM ArticleHtml a WHERE a.Id = '{SqlEscape(articleId)}'";
            // The null-conditional chain gives null when the query returns no list or no row;
            // otherwise it gives the Content of the first matching row.
            return (await baseRepoAsync.GetQueryAsync<ArticleHtml>(query))?.FirstOrDefault()?.Content;
        }

        public async Task<List<ArticleHtml>> GetArticlesSearchAsync(string searchTerm)
        {
            // The % on both sides matches the term anywhere in PlainTextContent. SqlEscape leaves
            // % and _ alone, so in the term they keep their LIKE wildcard meaning. Only Id and
            // Name are selected, so the other properties of the returned objects stay at their
            // defaults.
            var query = $"SELECT Id, Name FROM ArticleHtml WHERE PlainTextContent LIKE '%{SqlEscape(searchTerm)}%'";
            return await baseRepoAsync.GetQueryAsync<ArticleHtml>(query);
        }

        public async Task<List<Structure>> GetGroupMembershipAsync(string group)
        {
            // Group is bracketed because GROUP is an SQL keyword. PublishedDate is aliased so that
            // it fills the NodePublishedDate property of Structure.
            var query = $"SELECT s.NodeId, s.TableName, x.PublishedDate as NodePublishedDate FROM Structure s INNER JOIN Folder x ON s.NodeId = x.Id WHERE x.[Group] = '{SqlEscape(group)}'";
            return await baseRepoAsync.GetQueryAsync<Structure>(query);
        }

        public async Task<List<Structure>> GetCarouselMembershipAsync(string parentId)
        {
            // Works in two steps: it reads the table name of one child of parentId, then joins
            // every child of parentId against that table. Children stored in another table find no
            // row in the inner join and are left out.
            var query = $"SELECT TableName FROM Structure WHERE ParentId = '{SqlEscape(parentId)}' LIMIT 1";
            List<Structure> structureTableName;
            try
            {
                structureTableName = await baseRepoAsync.GetQueryAsync<Structure>(query);
            }
            catch (Exception)
            {
                // A failed lookup yields an empty list instead of throwing, as does a parent with
                // no children.
                return new List<Structure>();
            }
           
            if (structureTableName == null || structureTableName.Count == 0)
                return new List<Structure>();

            // The table name comes from the stored data and is placed into the next query as an
            // identifier, not as a quoted value.
            var tableName = structureTableName.FirstOrDefault().TableName;

            //display articles
            query = $"SELECT s.NodeId, s.TableName, x.PublishedDate as NodePublishedDate FROM Structure s INNER JOIN {tableName} x ON s.NodeId = x.Id WHERE ParentId = '{SqlEscape(parentId)}'";

            // Only Folder rows are filtered on Deleted; rows from any other table are returned
            // whatever their state.
            if (tableName == "Folder")
                query += " AND x.Deleted = 0";

            return await baseRepoAsync.GetQueryAsync<Structure>(query);
        }

        public async Task<List<Structure>> GetNodeDetailByTableAsync(string table, string id)
        {
            string query = string.Empty;
            // Columns are chosen by substring, so any table name containing "Folder", e.g.
            // "UserFolder", takes the first branch. Folder tables give the name, download flag,
            // master flag and date. ArticleHtml tables give the name and date, and every other
            // table gives only the name. The aliases map the columns onto Structure properties.
            if (table.Contains("Folder"))
            {
                query = $@"SELECT Name as NodeName, IsDownloaded, IsMasterFolder as NodeIsMasterFolder, PublishedDate as NodePublishedDate FROM {table}
                                        WHERE Id = '{SqlEscape(id)}'";
            }
            else if (table.Contains("ArticleHtml"))
            {
                query = $@"SELECT Name as NodeName, PublishedDate as NodePublishedDate FROM {table}
                                        WHERE Id = '{SqlEscape(id)}'";
            }
            else
            {
                query = $@"SELECT Name as NodeName FROM {table}
                                        WHERE Id = '{SqlEscape(id)}'";
            }

            return await baseRepoAsync.GetQueryAsync<Structure>(query);
        }

        public async Task<ArticleHtml> GetArticleHTMLMetaDetailAsync(string articleId)
        {
            var query = $"SELECT Name, WebLink FROM ArticleHtml WHERE Id = '{SqlEscape(articleId)}'";
            // Gives null when no article has this id; only Name and WebLink are filled.
            return (await baseRepoAsync.GetQueryAsync<ArticleHtml>(query)).FirstOrDefault();
        }

        #endregion

        #endregion

        #region Widget

        #region Read

        public async Task<string> GetWidgetLayoutIdsAsync(string folderId)
        {
            const string query = "SELECT WidgetLayoutId FROM Folder WHERE Id = '{0}'";
            // Returns an empty string when no folder has this id; otherwise it returns the first
            // folder's WidgetLayoutId, which may itself be null.
            var folders = await baseRepoAsync.GetQueryAsync<Folder>(string.Format(query, SqlEscape(folderId)));
            if (folders.Count == 0) return string.Empty;
            return folders.FirstOrDefault().WidgetLayoutId;
        }

        public async Task<string> GetWidgetWidgetLayoutIdsAsync(string widgetLayoutId, string widgetId)
        {
            const string query = "SELECT ContentNodeIds FROM WidgetLayout WHERE ParentId = '{0}' AND WidgetId = '{1}'";
            // Looks for the layout entry under a parent layout that holds one widget, and returns
            // its ContentNodeIds, or an empty string when there is none.
            var layout = await baseRepoAsync.GetQueryAsync<WidgetLayout>(string.Format(query, SqlEscape(widgetLayoutId), SqlEscape(widgetId)));
            if (layout.Count == 0) return string.Empty;
            return layout.FirstOrDefault().ContentNodeIds;
        }

        public async Task<List<Structure>> GetNavigationListAsync(string parentId)
        {
            // The inner join with Folder keeps only children that are folders, and takes each name
            // from the Folder row.
            var query = string.Format("SELECT s.NodeId as NodeId, f.Name as NodeName FROM Structure s\r\n                                        INNER JOIN Folder f\r\n                                            ON s.NodeId = f.Id\r\n                                        WHERE ParentId = '{0}'",
                                      SqlEscape(parentId));
            return await baseRepoAsync.GetQueryAsync<Structure>(query);
        }

        public async Task<List<Structure>> GetStructureParentsByNodeIdAsync(string parentId)
        {
            // Returns the nodes whose ParentId equals the argument, with their NodeId and
            // TableName.
            string query = $"SELECT s.NodeId, s.TableName FROM Structure s WHERE ParentId = '{SqlEscape(parentId)}'";
            return await baseRepoAsync.GetQueryAsync<Structure>(query);
        }

        public async Task<string> GetHomeNodeForNodeIdAsync(string id)
        {
            // The subquery finds the parent of the given node, and the outer query keeps it only
            // if that parent is a folder. If no such folder exists, an empty string is returned.
            const string query = @"SELECT f.Id FROM Folder f
                        WHERE Id = (SELECT s.ParentId FROM Structure s
                        WHERE s.NodeId = '{0}')";
            var parentFolders = await baseRepoAsync.GetQueryAsync<Folder>(string.Format(query, SqlEscape(id)));
            if (parentFolders != null && parentFolders.Count > 0)
            {
                return parentFolders.FirstOrDefault().Id;
            }
            return string.Empty;
        }

        public async Task<ContentPublishingType> GetIssueContentPublishingTypeAsync(string issueId)
        {
            var query = $"SELECT * FROM Folder WHERE Id = '{SqlEscape(issueId)}'";
            // A null result or a list with no rows both end as None; with no rows, FirstOrDefault
            // gives null.
            var folders = await baseRepoAsync.GetQueryAsync<Folder>(query);
            if (folders == null)
                return ContentPublishingType.None;

            // The stored text is matched to an enum member by name with Enum.Parse. Text that
            // names no member makes Parse throw instead of returning None.
            var publishingType = folders.FirstOrDefault()?.ContentPublishingType;
            if (publishingType != null)
                return (ContentPublishingType)Enum.Parse(typeof(ContentPublishingType), publishingType);

            return ContentPublishingType.None;
        }

        public async Task<List<string>> GetArticleReferencesAsync(string articleId, string referenceIds)
        {
            // referenceIds is space-separated. Each part is escaped and the parts are joined so
            // that "r1 r2" becomes IN ('r1','r2'); two spaces in a row add an empty id to the
            // list.
            var ids = string.Join("','", referenceIds.Split(' ').Select(SqlEscape));
            var query = $"SELECT ReferenceId, Text FROM ContentReferences WHERE ParentId = '{SqlEscape(articleId)}' AND ReferenceId IN ('{ids}')";
            var references = await baseRepoAsync.GetQueryAsync<ContentReference>(query);
            if (references.Count > 0)
            {
                var distinctReferences = new List<ContentReference>();
                foreach (var item in references)
                {
                    // Keeps only the first row returned for each ReferenceId, in query order, so a
                    // repeated reference appears once.
                    if (!distinctReferences.Any(x => x.ReferenceId == item.ReferenceId))
                        distinctReferences.Add(item);
                }

                // Every non-digit is stripped from the ReferenceId to make the label number, e.g.
                // ReferenceId "ref12" with Text "Smith" gives "12. Smith".
                return distinctReferences.Select(x => Regex.Replace(x.ReferenceId, "[^\\d]", "") + ". " + x.Text).ToList();
            }

            return new List<string>();
        }

        public async Task<Widget> GetLayoutItemWidgetAsync(string widgetLayoutId)
        {
            // Finds the widget placed by one layout entry, matched on the entry's own Id; null
            // when no entry matches.
            var query = $@"SELECT w.Id, w.Name, w.StyleProperties, w.ClassName FROM Widget w
                                        INNER JOIN WidgetLayout wl
                                            ON wl.WidgetId = w.Id
                                        WHERE wl.Id = '{SqlEscape(widgetLayoutId)}'";
            var widgets = await baseRepoAsync.GetQueryAsync<Widget>(query);
            return widgets.FirstOrDefault();
        }

        public async Task<List<Widget>> GetLayoutItemsWidgetAsync(string widgetLayoutId)
        {
            // Unlike GetLayoutItemWidgetAsync, this matches on ParentId and so returns the widgets
            // of every child entry of the layout.
            const string query = @"SELECT w.Id, w.Name, w.StyleProperties, w.ClassName FROM Widget w
                                        INNER JOIN WidgetLayout wl
                                            ON wl.WidgetId = w.Id
                                        WHERE wl.ParentId = '{0}'";
            return await baseRepoAsync.GetQueryAsync<Widget>(string.Format(query, SqlEscape(widgetLayoutId)));
        }

        public async Task<List<Folder>> GetFoldersByRootNodeIdAsync(List<string> rootNodeIdsRaw)
        {
            // The escaped ids are joined into one IN list, e.g. ["a", "b"] becomes IN ('a','b').
            var ids = string.Join("','", rootNodeIdsRaw.Select(SqlEscape));
            const string query = "SELECT Id, PublishedDate FROM Folder WHERE Id IN ('{0}')";
            return await baseRepoAsync.GetQueryAsync<Folder>(string.Format(query, ids));
        }

        public async Task<WidgetLayout> GetLayoutItemFromWidgetLayoutAsync(string widgetLayoutId)
        {
            var query = $@"SELECT * FROM WidgetLayout wl
                                        WHERE wl.Id = '{SqlEscape(widgetLayoutId)}'";
            var widgetLayouts = await baseRepoAsync.GetQueryAsync<WidgetLayout>(query);
            // No matching entry returns null; otherwise the first row is returned with every
            // column filled.
            if (widgetLayouts.Count == 0)
            {
                return null;
            }
            return widgetLayouts.FirstOrDefault();
        }

        #endregion

        #endregion

        #region Settings

        #endregion

        #region Image

        #region Write

        #endregion

        #region Read

        public async Task<List<Image>> GetImageAsync(string articleId)
        {
            const string query = @"SELECT Id, Location FROM Image WHERE ParentId = '{0}' ORDER BY Id";
            // Uses the synchronous baseRepo, so the query finishes before the method returns. The
            // images come back ordered by Id, and a null result becomes an empty list.
            var images = baseRepo.GetQuery<Image>(string.Format(query, SqlEscape(articleId)));
            return images ?? new List<Image>();
        }
        #endregion

        #endregion


        #region NodeConfiguration

        #region Write

        public async Task<int> DeleteValueAsync(Image image)
        {
            // Passes the image to baseRepoAsync and returns the number it reports.
            return await baseRepoAsync.DeleteValueAsync(image);
        }

        #endregion

        #region Read

        public async Task<List<string>> GetUserCategoryIdsAvailableAsync()
        {
            var query =
                string.Format("SELECT Value FROM Settings WHERE Key = 'RootNodeId'");

            // Settings can hold several RootNodeId rows because InsertValueIntoSettingsAsync only
            // inserts.
            var settings = await baseRepoAsync.GetQueryAsync<Settings>(query);

            // Callers get null, not an empty list, when no RootNodeId is stored; Distinct drops
            // repeated values.
            if (settings == null || settings.Count == 0)
                return null;
            return settings.Select(x => x.Value).Distinct().ToList();
        }

        public async Task ExecuteTextSizeUpdateCommand_DeleteSetting(string size)
        {
            // The old row is deleted and awaited. The insert then runs once from a 100 ms Device
            // timer; returning false stops the timer. The insert is not awaited, so the method
            // returns before the new size is written, and a read right after the call can find no
            // TextSize row.
            await ExecuteSQLCommandAsync("DELETE FROM Settings WHERE [Key] = 'TextSize'");

            Device.StartTimer(new TimeSpan(0, 0, 0, 0, 100), () =>
            {
                ExecuteSQLCommandAsync($"INSERT INTO Settings ([Key], [Value]) VALUES('TextSize', '{SqlEscape(size)}')");
                return false;
            });
        }

        public async Task InsertValueIntoSettingsAsync(string key, string value)
        {
            //write new value
            await ExecuteSQLCommandAsync($"INSERT INTO Settings ([Key], [Value]) VALUES('{SqlEscape(key)}', '{SqlEscape(value)}')");
        }

        public async Task UpdateCPDDataDownloadedInSettingsAsync(bool didForceCPDDataDownload)
        {
            // The flag is stored as the text "1" or "0".
            var flagValue = $"0";
            if (didForceCPDDataDownload)
            {
                flagValue = $"1";
            }

            await ExecuteSQLCommandAsync($"INSERT OR REPLACE INTO Settings ([Key], [Value]) VALUES('hasForcedInitialCPDDataDownload', '{flagValue}')");
        }

        public async Task UpdateUserContentUpdateDateAsync(string userId)
        {
            // Stamps only the user's most recently updated UserContent row, picked by the
            // subquery. The fixed-width UTC text with seven fractional digits sorts in time order,
            // which lets ORDER BY UpdateDate work on text.
            await baseRepoAsync.ExecuteScalarCommand($"UPDATE UserContent SET UpdateDate = '{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff")}' WHERE Id = (SELECT Id FROM UserContent WHERE UserId = '{SqlEscape(userId)}' ORDER BY UpdateDate DESC LIMIT 1)");
        }

        public async Task<List<BRINOFEN.Base.Models.Structure.Settings>> GetSettingsForKeyAsync(string key)
        {
            // Returns every row stored under the key, in no set order, since keys may repeat.
            var query =
                string.Format("SELECT * FROM Settings a WHERE a.Key = '{0}'", SqlEscape(key));

            return await baseRepoAsync.GetQueryAsync<BRINOFEN.Base.Models.Structure.Settings>(query);
        }
        #endregion
        #endregion


        #region Learning

        #region Read
        /// <summary>
        ///     Get the user form records by type.
        /// </summary>
        /// <param name="formType">Record type description..</param>
        /// <param name="userId">Current logged in user id</param>
        /// <returns>User form list</returns>
        public async Task<List<UserContent>> GetUserFormRecordsAsync(string formType, string userId)
        {
            // Leaves out deleted records and lists the newest first, ordered by the fixed-width
            // UpdateDate text.
            var query = $"SELECT * FROM UserContent a WHERE a.ContentType = '{SqlEscape(formType)}' AND a.UserId = '{SqlEscape(userId)}' AND Deleted = 0 ORDER BY UpdateDate DESC";
            return await baseRepoAsync.GetQueryAsync<UserContent>(query);
        }

        public async Task<List<UserContent>> GetUserShareLogAsync(string userId)
        {
            // LIKE '-%' keeps only the user's rows whose Id starts with a hyphen.
            var query = $"SELECT * FROM UserContent a WHERE a.UserId = '{SqlEscape(userId)}' AND a.Id LIKE '-%'";
            return await baseRepoAsync.GetQueryAsync<UserContent>(query);
        }
        #endregion
        #endregion

        #region User

        public async Task<AppUser> GetCurrentUserAsync()
        {
            // Returns the first user flagged as current, or null when there is none.
            var query = "SELECT * FROM User a WHERE a.IsCurrentUser = '1'";
            var currentUsers = await baseRepoAsync.GetQueryAsync<AppUser>(query);
            return currentUsers?.FirstOrDefault();
        }

        public async Task<AppUser> GetCurrentUserAuthorisationStatusAsync()
        {
            // Only IsAuthorized is selected, so every other property of the returned user keeps
            // its default.
            var query = "SELECT IsAuthorized FROM User a WHERE a.IsCurrentUser = '1'";
            var currentUsers = await baseRepoAsync.GetQueryAsync<AppUser>(query);
            return currentUsers?.FirstOrDefault();
        }
        #endregion

        #region Logging

        public async Task<List<ErrorLogModel>> GetErrorLogsAsync()
        {
            //Pull current logs
            var query = $@"SELECT * FROM ErrorLog";
            // Returns all stored error logs, with no ordering or limit.
            return await baseRepoAsync.GetQueryAsync<ErrorLogModel>(query);
        }

        #endregion

    

        #region Links from an article

        /// <summary>
        /// Each access asks DependencyService for a connection, so a method that runs several
        /// statements reads this once into a local.
        /// </summary>
        static SQLite.SQLiteAsyncConnection LinkConnection => DependencyService.Get<ISQLiteAsyncService>().GetConnectionAsync();

        /// <summary>
        /// A ContentReference row by its Id, as plain text and HTML; null when there is none.
        /// </summary>
        public async Task<Models.ContentPage.Reference> GetReferenceById(string referenceId)
        {
            // The ? placeholder binds referenceId as a parameter, so the value is not escaped into
            // the text.
            var rows = await LinkConnection.QueryAsync<Models.Content.ContentReference>(
                "SELECT Id, ReferenceId, Text FROM ContentReference WHERE Id = ?", referenceId);
            var row = rows.FirstOrDefault();
            if (row == null)
                return null;
            // The text is HTML-encoded before it is wrapped in a paragraph, so markup in it shows
            // as text, e.g. "a < b" becomes "<p>a &lt; b</p>".
            return new Models.ContentPage.Reference
            {
                PlainTextResource = row.Text,
                HtmlResource = "<p>" + System.Net.WebUtility.HtmlEncode(row.Text) + "</p>"
            };
        }

        /// <summary>
        /// Remembers the article (and image) a page asked to go to, in the Settings table, for
        /// UserNavigationService.GoToArticleAsync.
        /// </summary>
        public async Task SaveTappedArticleIdAndTappedImageUri(string articleId, string imageUri)
        {
            var db = LinkConnection;
            // Deleting both keys first leaves exactly one row for each after the inserts, which
            // GetTappedArticleIdAsync relies on when it takes the first value.
            await db.ExecuteAsync("DELETE FROM Settings WHERE [Key] IN ('TappedArticleId', 'TappedImageUri')");
            await db.ExecuteAsync("INSERT INTO Settings ([Key], [Value]) VALUES ('TappedArticleId', ?)", articleId);
            await db.ExecuteAsync("INSERT INTO Settings ([Key], [Value]) VALUES ('TappedImageUri', ?)", imageUri);
        }

        public async Task<string> GetTappedArticleIdAsync()
        {
            var values = await LinkConnection.QueryScalarsAsync<string>("SELECT [Value] FROM Settings WHERE [Key] = 'TappedArticleId'");
            return values.FirstOrDefault();
        }

        /// <summary>
        /// Records a citation link tapped in a reference (an empty value for an in-text citation).
        /// </summary>
        public async Task SaveTappedLinkCitationsInTappedLinkTable(string link)
        {
            // A null link is stored as an empty string. The time is UTC text with milliseconds.
            await LinkConnection.ExecuteAsync("INSERT INTO TappedLink (Link, TappedDate) VALUES (?, ?)",
                link ?? string.Empty, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff"));
        }

        #endregion

        #region Member and subscriber sign-in

        /// <summary>
        /// Signs a VALMEMEX member in with the membership number and surname and fetches the
        /// member's status; the user is not stored here.
        /// </summary>
        public Task<Models.Response.LoginResponse> CheckMemberStatusAsync(string membershipNumber, string surname)
        {
            // The "member" or "subscriber" type is copied onto both the auth and the status result
            // of a successful sign-in.
            return SignInAsync(membershipNumber, surname, "member");
        }

        /// <summary>
        /// Signs a subscriber in with e-mail and password and fetches the subscriber's status;
        /// the user is not stored here.
        /// </summary>
        public Task<Models.Response.LoginResponse> LoginSubscriberAsync(string email, string password)
        {
            return SignInAsync(email, password, "subscriber");
        }

        async Task<Models.Response.LoginResponse> SignInAsync(string credentialOne, string credentialTwo, string loginType)
        {
            // A new HttpService is made for each sign-in, with an ErrorLog bound to this
            // repository.
            var httpService = new HttpService(new ErrorLog(this), this);
            // Both credentials are trimmed; a null credential stays null. The version is sent as
            // text here but as its own value in the status request.
            var authJson = JsonConvert.SerializeObject(new Models.Auth.AuthRequest
            {
                CredentialOne = credentialOne?.Trim(),
                CredentialTwo = credentialTwo?.Trim(),
                Version = GetCurrentDBVersion().ToString()
            });
            var auth = await httpService.AuthUser((string)Application.Current.Resources["AUTH_URL"], authJson);

            // Status 1 is an active subscription; a reply without a user id means the details
            // were not recognised.
            if (auth == null || string.IsNullOrEmpty(auth.UserId) || auth.Status != 1)
            {
                // The message is picked in order: the server's own message if it sent one; then no
                // reply; then no user id; then a status other than 1. For example, a reply with
                // UserId "42", Status 0 and no message gives the no-active-subscription text.
                // IsSuccess stays false, and Result can be null.
                return new Models.Response.LoginResponse
                {
                    Result = auth,
                    ErrorMessage = !string.IsNullOrEmpty(auth?.ErrorMessage) ? auth.ErrorMessage
                        : auth == null ? "Unable to communicate with the server."
                        : string.IsNullOrEmpty(auth.UserId) ? "The details you entered could not be verified."
                        : "There is no active subscription for this account."
                };
            }

            // The login type is set only after the account has passed the checks above.
            auth.LoginType = loginType;

            var statusJson = JsonConvert.SerializeObject(new Models.Auth.UserStatusRequest
            {
                UserId = auth.UserId,
                UserToken = auth.UserToken,
                Version = GetCurrentDBVersion()
            });
            var status = await httpService.CheckUserStatus((string)Application.Current.Resources["AUTH_USER_STATUS_URL"], statusJson);

            // CheckUserStatus reports a failed request as a single marker permission.
            if (status.Permissions != null &&
                (status.Permissions.Contains("Invalid") || status.Permissions.Contains("ServerProblem") || status.Permissions.Contains("ErrorCheckingConnection")))
            {
                // The failure keeps both the auth and status replies so the caller can inspect
                // them.
                return new Models.Response.LoginResponse
                {
                    Result = auth,
                    UserStatus = status,
                    ErrorMessage = "Your account could not be confirmed, please try again later."
                };
            }

            // Blank fields in the status are filled from the auth reply and the requested login
            // type; values the server sent are kept.
            status.MemberUserId = string.IsNullOrEmpty(status.MemberUserId) ? auth.UserId : status.MemberUserId;
            status.LoginType = string.IsNullOrEmpty(status.LoginType) ? loginType : status.LoginType;

            return new Models.Response.LoginResponse { IsSuccess = true, Result = auth, UserStatus = status };
        }

        /// <summary>
        /// Stores the signed-in user in the User table as the only current user.
        /// </summary>
        public void SaveNewUserData(Models.Auth.AuthResponse authResponse)
        {
            // An existing row for this id is reused, so columns not set below keep their stored
            // values. A status of 1 becomes IsAuthorized.
            var user = GetUserForUserId(authResponse.UserId) ?? new AppUser { Id = authResponse.UserId };
            user.Name = authResponse.Name;
            user.UserEmail = authResponse.Email;
            user.UserToken = authResponse.UserToken;
            user.LoginType = authResponse.LoginType;
            user.IsAuthorized = authResponse.Status == 1;
            user.DidAuthenticate = true;
            user.IsCurrentUser = true;
            user.LastAuth = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff");

            using (var db = DependencyService.Get<ISQLiteService>().GetConnection())
            {
                // The flag is cleared on every other user before the write, so this user ends up
                // as the only current one. The using block disposes the connection afterwards.
                db.Execute("UPDATE User SET IsCurrentUser = 0 WHERE Id <> ?", user.Id);
                db.InsertOrReplace(user);
            }
        }

        /// <summary>
        /// Sets the current user's active CPD year to the year the account was created in.
        /// </summary>
        public void SaveActiveUserCPDCycleYear(DateTime? creationDate)
        {
            // A null creation date leaves the stored year unchanged.
            if (creationDate == null)
                return;

            using (var db = DependencyService.Get<ISQLiteService>().GetConnection())
            {
                // Only the year is stored, as invariant-culture digits, and only on the current
                // user's row.
                db.Execute("UPDATE User SET ActiveCPDYear = ? WHERE IsCurrentUser = 1",
                    creationDate.Value.Year.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// The completed articles a user saved, newest first; null when the data has no
        /// SavedCompleteArticle table.
        /// </summary>
        public List<Models.Content.Albireo.SavedCompleteArticle> GetSavedCompleteArticlesForUserId(int userId, bool deleted)
        {
            using (var db = DependencyService.Get<ISQLiteService>().GetConnection())
            {
                // An empty table info means the table does not exist, and null is returned instead
                // of letting the query fail.
                if (db.GetTableInfo("SavedCompleteArticle").Count == 0)
                    return null;

                return db.Query<Models.Content.Albireo.SavedCompleteArticle>(
                    "SELECT * FROM SavedCompleteArticle WHERE UserId = ? AND Deleted = ? ORDER BY SavedDate DESC", userId, deleted);
            }
        }

        #endregion

        #region Sign-in status

        /// <summary>
        /// Asks the status server about the user that holds this access token.
        /// </summary>
        public async Task<Models.Auth.UserStatusResponse> GetUserStatus(string accessToken)
        {
            // The request carries only the token and the version; the server works out the user
            // from the token.
            var request = JsonConvert.SerializeObject(new Models.Auth.UserStatusRequest { UserToken = accessToken, Version = GetCurrentDBVersion() });
            var httpService = new HttpService(new ErrorLog(this), this);

            return await httpService.CheckUserStatus((string)Xamarin.Forms.Application.Current.Resources["AUTH_USER_STATUS_URL"], request);
        }

        /// <summary>
        /// Records that the subscription no longer relies on the institution's IP ranges.
        /// </summary>
        public async Task UpdateSubscriptionStatusIgnoreIprs()
        {
            // The delete runs first, so exactly one SUBSCRIPTION_STATUS row remains after the
            // insert.
            await DeleteLocalEncryptedUserSubscriptionData();
            await LinkConnection.ExecuteAsync("INSERT INTO Settings ([Key], [Value]) VALUES(?, ?)", MagicStrings.SUBSCRIPTION_STATUS, "IgnoreIprs");
        }

        public async Task DeleteLocalEncryptedUserSubscriptionData()
        {
            await LinkConnection.ExecuteAsync("DELETE FROM Settings WHERE [Key] = ?", MagicStrings.SUBSCRIPTION_STATUS);
        }

        /// <summary>
        /// The latest Settings row for the key, or null.
        /// </summary>
        public async Task<Models.Structure.Settings> GetSettingsData(string key)
        {
            // When a key repeats, the row with the highest Id counts as the latest.
            var rows = await LinkConnection.QueryAsync<Models.Structure.Settings>("SELECT * FROM Settings WHERE [Key] = ? ORDER BY Id DESC LIMIT 1", key);

            return rows.FirstOrDefault();
        }

        /// <summary>
        /// The sign-in response stored for the current user, or null.
        /// </summary>
        public async Task<Models.Auth.AuthResponse> GetCurrentUserAuthResponseAsync()
        {
            var settings = await GetSettingsData(MagicStrings.CURRENT_USER);

            // Null comes back when no row exists or its Value is null; otherwise the stored JSON
            // is deserialized.
            return settings?.Value == null ? null : JsonConvert.DeserializeObject<Models.Auth.AuthResponse>(settings.Value);
        }

        /// <summary>
        /// Keeps one Settings row for the key: a string value as it is, any other as JSON.
        /// </summary>
        public async Task InsertOrUpdateSettingsData(string key, object value)
        {
            // A string is stored as it is; any other value, null included, is stored as Json.NET
            // text, and a null value becomes "null".
            var text = value as string ?? JsonConvert.SerializeObject(value);

            // The delete then the insert keep one row per key. They run as two separate
            // statements.
            await LinkConnection.ExecuteAsync("DELETE FROM Settings WHERE [Key] = ?", key);
            await LinkConnection.ExecuteAsync("INSERT INTO Settings ([Key], [Value]) VALUES(?, ?)", key, text);
        }

        /// <summary>
        /// Stores the form answers given before signing in as the signed-in user's records; each
        /// key is an article id and a form type, each value the answers as JSON.
        /// </summary>
        public async Task SeedUserFormsData(Dictionary<KeyValuePair<string, string>, string> formResponses)
        {
            // A null or empty set writes nothing.
            if (formResponses == null || formResponses.Count == 0)
            {
                return;
            }

            // The user id is taken from the stored sign-in response and falls back to
            // GetCurrentUserId when there is none.
            var userId = (await GetCurrentUserAuthResponseAsync())?.UserId ?? GetCurrentUserId();

            foreach (var response in formResponses)
            {
                // Each answer becomes a new row with a fresh Guid, so seeding the same answers
                // twice stores them twice. Key.Key is the article id and Key.Value is the form
                // type.
                SaveUserContent(new UserContent
                {
                    Id = Guid.NewGuid().ToString(),
                    ArticleId = response.Key.Key,
                    ContentType = response.Key.Value,
                    Content = response.Value,
                    UserId = userId,
                    UpdateDate = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff")
                });
            }
        }

        public void RemoveFormResponse()
        {
            // Removes every Settings row under the form-response key, through the synchronous
            // repository.
            baseRepo.ExecuteScalarCommand("DELETE FROM Settings WHERE [Key] = '" + MagicStrings.FORM_RESPONSE + "'");
        }

        /// <summary>
        /// Writes the form responses this run holds in Application.Properties to Settings.
        /// </summary>
        public Task SeedResponsesToTheDb()
        {
            return SeedPropertyToSettings(MagicStrings.FORM_RESPONSE);
        }

        public void RemoveLearningPath()
        {
            // Removes every Settings row under the learning-path key, through the synchronous
            // repository.
            baseRepo.ExecuteScalarCommand("DELETE FROM Settings WHERE [Key] = '" + MagicStrings.LEARNING_PATH + "'");
        }

        /// <summary>
        /// Writes the learning path this run holds in Application.Properties to Settings.
        /// </summary>
        public Task SeedLearningPathToDb()
        {
            return SeedPropertyToSettings(MagicStrings.LEARNING_PATH);
        }

        async Task SeedPropertyToSettings(string key)
        {
            // Settings is written only when Application.Properties holds a non-null value for the
            // key; otherwise it is left as it was.
            if (Xamarin.Forms.Application.Current.Properties.TryGetValue(key, out var value) && value != null)
            {
                await InsertOrUpdateSettingsData(key, value);
            }
        }

        /// <summary>
        /// Saves the user as the only current user.
        /// </summary>
        public async Task SaveCurrentUserAsync(AppUser user)
        {
            // Other users lose the current flag before this user is saved with it set, so at most
            // one user stays current.
            await LinkConnection.ExecuteAsync("UPDATE User SET IsCurrentUser = 0 WHERE Id <> ?", user.Id);
            user.IsCurrentUser = true;
            SaveUserInfo(user);
        }

        #endregion
    }
}
