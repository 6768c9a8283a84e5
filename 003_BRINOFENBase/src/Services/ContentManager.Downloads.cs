/*
 * Downloads server data packs into the downloadsFolder sandbox and applies them to the local
 * content database, and also removes a downloaded folder's content again. DownloadInitialDataPack,
 * GetContent, UpdateContent and CheckForNewContent each POST to their own endpoint through a fresh
 * HttpService, which writes a zip named dataPackZipName into downloadsFolder. A returned string
 * containing "Error:" counts as failure. Otherwise HandleRetrievedData extracts the zip, copies
 * images, runs the SQL file, deletes listed images and wipes the sandbox, in that order.
 * DeleteMasterFolder walks the Structure tree under a folder, deletes every collected row, then
 * marks the folder as not downloaded. Progress and busy state are shared through
 * Application.Current.Properties flags and Prism events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Models;
using BRINOFEN.Base.Models.Enums;
using BRINOFEN.Base.Models.Structure;
using BRINOFEN.Base.Services.Interfaces;
using Newtonsoft.Json;
using Prism.Events;
using Xamarin.Forms;

namespace BRINOFEN.Base.Services
{
    public partial class ContentManager : IContentManager
    {
        /// <summary>
        /// Fetches the first content pack for the root given by the "RootParentId" application
        /// resource, sending no payload. Every exception is swallowed, so the caller cannot tell
        /// whether anything was applied.
        /// </summary>
        public async Task DownloadInitialDataPack(ContentPublishingType contentType)
        {
            try
            {
                var httpService = new HttpService(_errorLog, _contentRepository);

                var initialContentUrl = getInitialContentUrl + (string)Application.Current.Resources["RootParentId"];

                var downloadResult =
                    await httpService.DownloadFilePost(initialContentUrl, (int)contentType, _dbVersion, null, downloadsFolder, dataPackZipName);

                // HttpService reports failure in its returned text rather than by throwing, so
                // success is judged by the absence of the "Error:" marker.
                if (!downloadResult.Contains("Error:"))
                {
                    await HandleRetrievedData(true, true);
                }
            }
            catch { }
        }
        
        /// <summary>
        /// Returns false without contacting the server when the folder is already downloaded, or
        /// when offline after alerting the user. Otherwise it returns whether the SQL step of
        /// HandleRetrievedData succeeded.
        /// </summary>
        public async Task<bool> GetContent(string folderId)
        {
            if (_contentRepository.GetFolderIsDownloaded(folderId))
                return false;
            
            if (!NetworkService.CheckNetworkStatus())
            {
                await _dialogService.DisplayAlertAsync("No Connection", "Please connect to the internet in order to download this issue", "OK");
                return false;
            }
            
            // The in-progress flag is set only after both early exits, so it is never left true by
            // an already-downloaded or offline call.
            Application.Current.Properties["IsDonloadingInProgress"] = true;
            
            // The published values 0, 0.35, 0.7 and 1 are fixed milestones around the request and
            // processing steps, not measured byte progress.
            _eventAggregator.GetEvent<CurrentDownloadProgressEvent>().Publish(0);
            
            _eventAggregator.GetEvent<CurrentDownloadProgressEvent>().Publish(0.35);

            var httpService = new HttpService(_errorLog, _contentRepository);

            var url = getIssueContentUrl + folderId;
            
            var response = await httpService.DownloadFilePost(url, (int)ContentPublishingType.IssueBased, _dbVersion, null, downloadsFolder, dataPackZipName);

            _eventAggregator.GetEvent<CurrentDownloadProgressEvent>().Publish(0.7);
            
            var result = false;

            if (!response.Contains("Error:"))
            {
                result = await HandleRetrievedData(true, true);
            }

            _eventAggregator.GetEvent<CurrentDownloadProgressEvent>().Publish(1);

            Application.Current.Properties["IsDonloadingInProgress"] = false;
            
            // Runs whether or not the pack was applied, right after the flag is cleared.
            PushEvent(folderId);

            return result;
        }

        /// <summary>
        /// Sends the local folder timestamps so the server can return changed content. Processing
        /// runs with isUpdate true, so issues listed for refresh are deleted and backed up before
        /// the SQL is applied.
        /// </summary>
        public async Task<bool> UpdateContent(bool checkForNewContentWhenDone = false)
        {
            if (!NetworkService.CheckNetworkStatus())
            {
                return false;
            }

            var result = false;

            try
            {
                var timeStampDictionary = _contentRepository.GetFoldersWithTimeStampsByParent();

                // A null dictionary skips the request entirely and leaves result false.
                if (timeStampDictionary != null)
                {
                    var httpService = new HttpService(_errorLog, _contentRepository);
                    var dataPackResult = await httpService.DownloadFilePost(updateContentUrl, (int)ContentPublishingType.None, _dbVersion, timeStampDictionary, downloadsFolder, dataPackZipName);

                    if (!dataPackResult.Contains("Error:"))
                    {
                        result = await HandleRetrievedData(true, true, "", true);

                        // When a new-content check follows, the carousel reload is left to
                        // CheckForNewContent, which publishes the same event itself.
                        if (!checkForNewContentWhenDone)
                        {
                            _eventAggregator.GetEvent<ReloadCarouselContentEvent>().Publish(true);
                        }                            
                    }
                }
            }
            catch { }

            if (checkForNewContentWhenDone)
            {
                // Started without awaiting, so the returned task can complete before the check
                // does, and its outcome does not affect the returned result.
                CheckForNewContent();
            }

            return result;
        }

        /// <summary>
        /// Runs only when the repository has a date for the newest folder under the root. That date
        /// is posted as the reference point.
        /// </summary>
        public async Task CheckForNewContent()
        {
            var currentDateTimeStamp = _contentRepository.GetDateForLatestFolderByParent(
                (string) Application.Current.Resources["RootParentId"]);
            
            if (!string.IsNullOrWhiteSpace(currentDateTimeStamp))
            {
                var url = checkForNewContentUrl + (string) Application.Current.Resources["RootParentId"];
                
                var contentPublishingType = ContentPublishingType.None;
                
                // The "OverrideCheckNewContentType" resource must be a bool. When true, the check
                // asks for issue-based content instead of None.
                if ((bool) Application.Current.Resources["OverrideCheckNewContentType"])
                {
                    contentPublishingType = ContentPublishingType.IssueBased;
                }

                var httpService = new HttpService(_errorLog, _contentRepository);

                var dataPackResult = await httpService.DownloadFilePost(url, (int)contentPublishingType, _dbVersion, currentDateTimeStamp, downloadsFolder, dataPackZipName);

                if (!dataPackResult.Contains("Error:"))
                {
                    await HandleRetrievedData(true, true);
                }

                // Both refresh events are published even when the download reported an error, so
                // the UI reloads from whatever is stored.
                _eventAggregator.GetEvent<ReloadCarouselContentEvent>().Publish(true);

                _eventAggregator.GetEvent<MenuResetEvent>().Publish(true);
            }
        }

        /// <summary>
        /// With extractZip false, the steps run on files already in the sandbox. With extractZip
        /// true and a failed extraction, it returns false and the sandbox is left in place. The
        /// CopyNewImages result is ignored, and only the SQL outcome is returned.
        /// </summary>
        public async Task<bool> HandleRetrievedData(bool extractZip, bool deleteSandbox, string sqlCommandsFileName = "", bool isUpdate = false)
        {
            var zipExtracted = false;
            
            if (extractZip)
            {
                // Extraction runs on a background thread and unpacks into the same folder that
                // holds the zip.
                zipExtracted = await Task.Run(() => Compression.Extract(downloadsFolder, dataPackZipName, downloadsFolder));
            }

            if (zipExtracted || !extractZip)
            {
                await CopyNewImages(downloadsFolder);

                var backups = new List<Structure>();
                
                if (isUpdate)
                {
                    // Issue rows must be removed before the SQL runs, so the pack can re-insert
                    // them. The removed rows are kept in memory to restore on failure.
                    backups = await DeleteStructureNodesForUpdatingIssuesAndReturnThemAsBackup(downloadsFolder, syncDBSQLClearIssuesToUpdate);
                }

                var sqlSuccess = await ExecuteSQLCommandsTransaction(downloadsFolder, sqlCommandsFileName);
                
                // When isUpdate is false, backups stays empty. Restoration additionally requires
                // the "SupportFlatPlan" resource to be true.
                if (!sqlSuccess && isUpdate && (bool)Application.Current.Resources["SupportFlatPlan"])
                {
                    RevertStructureNodesForUpdatingIssues(backups);
                }

                await DeleteImages(downloadsFolder);

                if (deleteSandbox)
                {
                    try
                    {
                        // A failed sandbox deletion is ignored and does not change the returned
                        // SQL result.
                        await Cleanup(downloadsFolder);
                    }
                    catch { }
                }

                return sqlSuccess;
            }
                          
            return false;
        }

        /// <summary>
        /// Reads a JSON list of folder ids and gathers every nested Structure row under those whose
        /// publishing type is IssueBased. It deletes them in one bulk transaction and returns them
        /// as a backup. An empty file name, a missing file or any exception yields an empty list.
        /// </summary>
        public async Task<List<Structure>> DeleteStructureNodesForUpdatingIssuesAndReturnThemAsBackup(string updateSandboxPath, string syncDBSQLClearIssuesToUpdate)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(syncDBSQLClearIssuesToUpdate))
                {
                    return new List<Structure>();
                }
                
                var fileExists = await FileManager.FileExists(updateSandboxPath, syncDBSQLClearIssuesToUpdate);

                if (!fileExists)
                {
                    return new List<Structure>();
                }

                var fileContent = await FileManager.ReadTextFile(updateSandboxPath, syncDBSQLClearIssuesToUpdate);

                var clearStructOrigIds =
                    JsonConvert.DeserializeObject<List<string>>(fileContent);

                var toClearList = new List<Structure>();

                // A file containing only "null" deserializes to null, which makes this loop throw;
                // the catch below then returns an empty list.
                foreach (var id in clearStructOrigIds)
                {
                    var contentType = await _contentRepository.GetFolderPublishingType(id);

                    if (contentType == ContentPublishingType.IssueBased)
                    {
                        var nested = new List<Structure>();
                        // The repository appends into the passed list, so each folder's
                        // descendants are added to toClearList in turn.
                        _contentRepository.GetStructureNestedChildren(id, ref nested);
                        toClearList.AddRange(nested);
                    }
                }

                var deleteCommandList = new List<string>();

                foreach (var structure in toClearList)
                {
                    // Matching on both Id and ParentId removes only this placement of the node.
                    // For example, one issue with two nested rows produces two DELETE statements.
                    var deleteCommand =
                        "DELETE FROM Structure WHERE Id = '" + EscapeSqlValue(structure.Id) + "' AND ParentId = '" +
                        EscapeSqlValue(structure.ParentId) + "'";
                    
                    deleteCommandList.Add(deleteCommand);
                }

                _contentRepository.StandaloneBulkTransaction(deleteCommandList);

                return toClearList;
            }
            catch (Exception e)
            {
                return new List<Structure>();
            }
        }

        /// <summary>
        /// Runs ImageHandler.AutoUpdateImages on the thread pool against the sandbox. It returns
        /// false on any exception rather than propagating it.
        /// </summary>
        public async Task<bool> CopyNewImages(string updateSandboxPath)
        {
            var imageHandler = new ImageHandler();

            try
            {
                await Task.Run(async () => { await imageHandler.AutoUpdateImages(updateSandboxPath); });

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
            finally
            {
                imageHandler = null;
            }
        }

        /// <summary>
        /// Returns -1 when the sandbox has no image-removal file, otherwise the number of
        /// successful deletions. For example, three listed paths with two deleted return 2.
        /// Exceptions from reading or parsing are not caught here.
        /// </summary>
        public async Task<int> DeleteImages(string updateSandboxPath)
        {
            var fileExists = await FileManager.FileExists(updateSandboxPath, removeImagesJsonFile);

            if (!fileExists)
            {
                return -1;
            }

            var fileContent = await FileManager.ReadTextFile(updateSandboxPath, removeImagesJsonFile);
            
            var toDeleteList = JsonConvert.DeserializeObject<List<string>>(fileContent);
            
            var deletedCount = 0;

            foreach (var item in toDeleteList)
            {
                var deleted = await ImageHandler.DeleteImage(item);

                if (deleted)
                {
                    deletedCount += 1;
                }
            }

            return deletedCount;
        }

        /// <summary>
        /// Deletes the whole sandbox path, including the zip and everything extracted from it.
        /// </summary>
        public async Task<bool> Cleanup(string updateSandboxPath)
        {
            return await FileManager.DeleteLocalPath(updateSandboxPath);
        }

        /// <summary>
        /// Hands the whole command list to StandaloneBulkTransaction in a single call and returns
        /// true unless something throws. An empty file name falls back to syncDBSQLCommandsFile.
        /// </summary>
        public async Task<bool> ExecuteSQLTransaction(string updateSandboxPath, string sqlCommandsFileName = "")
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sqlCommandsFileName))
                {
                    sqlCommandsFileName = syncDBSQLCommandsFile;
                }
                
                var fileExists = await FileManager.FileExists(updateSandboxPath, sqlCommandsFileName);

                if (!fileExists)
                {
                    return false;
                }
                
                var fileContent = await FileManager.ReadTextFile(updateSandboxPath, sqlCommandsFileName);
            
                var sqlCommands = JsonConvert.DeserializeObject<List<string>>(fileContent);
                
                _contentRepository.StandaloneBulkTransaction(sqlCommands);
            
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }
        
        /// <summary>
        /// Executes the commands one at a time and stops at the first one the repository reports as
        /// failed. Commands already executed are not undone here. A missing file or any exception
        /// also returns false.
        /// </summary>
        public async Task<bool> ExecuteSQLCommandsTransaction(string updateSandboxPath, string sqlCommandsFileName = "")
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sqlCommandsFileName))
                {
                    sqlCommandsFileName = syncDBSQLCommandsFile;
                }

                var fileExists = await FileManager.FileExists(updateSandboxPath, sqlCommandsFileName);

                if (!fileExists)
                {
                    return false;
                }

                var fileContent = await FileManager.ReadTextFile(updateSandboxPath, sqlCommandsFileName);

                var sqlCommands = JsonConvert.DeserializeObject<List<string>>(fileContent);

                foreach (var sqlCommand in sqlCommands)
                {
                    var exec = await _contentRepository.ExecuteSQLCommandAsync(sqlCommand);

                    if (!exec)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }


        /// <summary>
        /// Always returns true, because exceptions are swallowed. The deleting flag is cleared
        /// after the try, so it is reset even when deletion stops part-way.
        /// </summary>
        public async Task<bool> DeleteMasterFolder(string folderId)
        {
            try
            {
                Application.Current.Properties["IsDeletingInProgress"] = true;

                var allChildNodes = new List<NodeBase>();

                // Collects only non-folder descendants. Sub-folder rows themselves are not added
                // to this list.
                await CollectChildNodes(folderId, allChildNodes);

                foreach (var node in allChildNodes)
                {
                    if (node.GetType() == typeof(ArticleHtml))
                    {
                        await DeleteArticleImages(node.Id);
                    }

                    // The table name is the node's runtime class name, so each model class name
                    // must equal its table name.
                    await DeleteNodeByTableAndId(node.GetType().Name, node.Id);

                    await DeleteNodeByTableAndId("Structure", node.Id);
                }

                // A second pass over the folder's direct children removes their rows by their
                // stored table name. This covers direct sub-folder rows that the recursive
                // collection skips.
                var allChildNodesFromStructure = await _contentRepository.GetChildStructureNodesAsync(folderId);

                foreach (var node in allChildNodesFromStructure)
                {
                    await DeleteNodeByTableAndId(node.TableName, node.NodeId);
                    await DeleteNodeByTableAndId("Structure", node.NodeId);
                }

                // Clearing IsDownloaded lets GetContent fetch the folder again later.
                var updateFolderIsDownloadedSqlCommand = "UPDATE Folder SET IsDownloaded = " + 0 + " WHERE Id = '" + EscapeSqlValue(folderId) + "'";
                
                await _contentRepository.ExecuteSQLCommandAsync(updateFolderIsDownloadedSqlCommand);
                
                allChildNodes = null;

            }
            catch { }

            Application.Current.Properties["IsDeletingInProgress"] = false;

            return true;
        }

        /// <summary>
        /// Images whose Location contains "http" are remote, so only their database record is
        /// removed. Other images also have their file deleted first.
        /// </summary>
        public async Task DeleteArticleImages(string articleId)
        {
            var linkedImages = await _contentRepository.GetArticleImagesAsync(articleId);

            foreach (var image in linkedImages)
            {
                if (!image.Location.Contains("http"))
                {
                    await ImageHandler.DeleteImage(image.Location);
                }

                await _contentRepository.DeleteImageAsync(image);
            }
        }

        async Task DeleteNodeByTableAndId(string tableName, string id)
        {
            // Only the id is escaped. tableName is inserted verbatim and must already be a valid
            // table name.
            var sqlCommand = "DELETE FROM " + tableName + " WHERE Id = '" + EscapeSqlValue(id) + "'";
            await _contentRepository.ExecuteSQLCommandAsync(sqlCommand);
        }

        static string EscapeSqlValue(string value)
        {
            // Doubling single quotes lets the value sit inside a quoted SQL literal, e.g. O'Neil
            // becomes O''Neil. Null stays null, which concatenates as an empty string.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Recursive Method
        /// </summary>
        async Task CollectChildNodes(string nodeId, List<NodeBase> childNodes)
        {
            // Depth-first walk: folder children are recursed into, and every other child is
            // instantiated as a model object and appended in visiting order.
            var childStructureNodes = await _contentRepository.GetChildStructureNodesAsync(nodeId);
            
            if (childStructureNodes == null || childStructureNodes.Count == 0) return;

            List <Structure> orderedListOfNodes = new List<Structure>();

            // Whether to sort is decided from the first child alone. Non-folder siblings are
            // ordered newest published first, while folder lists keep the repository's order.
            if (!_contentRepository.IsFolder(childStructureNodes.FirstOrDefault().Id))
            {
                orderedListOfNodes = childStructureNodes.OrderByDescending(x => x.NodePublishedDateTime).ToList();
            }
            else
            {
                orderedListOfNodes = childStructureNodes;
            }

            foreach (var child in orderedListOfNodes)
            {
                // Any table name containing "Folder" is treated as a container and descended into
                // by its NodeId.
                if (child.TableName.Contains("Folder"))
                {
                    await CollectChildNodes(child.NodeId, childNodes);
                }
                else
                {
                    // The model type is resolved as _modelsNamespace plus the table name and
                    // constructed with the NodeId. A table with no matching type makes this throw.
                    var node = (NodeBase)Activator.CreateInstance(Type.GetType(_modelsNamespace + "." + child.TableName), child.NodeId);
                    childNodes.Add(node);
                }
            }
        }
        
    }
}
