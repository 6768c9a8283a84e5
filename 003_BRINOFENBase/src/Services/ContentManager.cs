using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Reflection;
using PCLStorage;
using Xamarin.Forms;
using BRINOFEN.Base.Models;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.Models.Enums;
using Prism.Services;

namespace BRINOFEN.Base.Services
{
    public partial class ContentManager : IContentManager
    {
        /// <summary>
        /// Zero means the repository reports no content database version yet;
        /// DownloadInitialDataPack then asks for the initial pack rather than the updates pack.
        /// </summary>
        private int _dbVersion = 0;

        private readonly Repository _contentRepository;
	    private readonly Prism.Events.IEventAggregator _eventAggregator;
	    private readonly IAnalytics _analytics;
	    private readonly IPageDialogService _dialogService;
        private readonly IErrorLog _errorLog;

        /// <summary>
        /// Settings key whose value, when present and not blank, replaces the built-in content
        /// server domain in every endpoint below.
        /// </summary>
        private string dataDomainKey = "CDNUrl";
        private string downloadsFolder = "DownloadsSandbox";
        /// <summary>
        /// The trailing space is part of this folder name, so any path built from it carries that
        /// space.
        /// </summary>
        private string newContentDownloadsSandbox = "NewContentDownloadsSandbox ";
        private string dataPackZipName = "dataPack.zip";
        private string syncDBSQLCommandsFile = "sync.json";
        private string syncDBSQLClearIssuesToUpdate = "issuesToUpdate.json";
        private string limitedSyncDBSQLCommandsFile = "syncLimited.json";
        private string allRemainingSyncDBSQLCommandsFile = "syncRemaining.json";
        private string removeImagesJsonFile = "remimages.json";
        /// <summary>
        /// These four paths are relative until BuildContentUrls prefixes them with the domain; only
        /// the two constructors that take an event aggregator do that.
        /// </summary>
        private string getInitialContentUrl = "/services/ContentEndpoint/GetInitialAppContentPack/";
        private string updateContentUrl = "/services/ContentEndpoint/GetAppUpdatesPack";
        private string getIssueContentUrl = "/services/ContentEndpoint/GetIssuePack/";
        private string checkForNewContentUrl = "/services/ContentEndpoint/GetNewAppContentPack/";
	    private static readonly string _modelsNamespace = "BRINOFEN.Base.Models";


        /// <summary>
        /// This constructor leaves the endpoint paths relative and the event aggregator, analytics,
        /// dialog and error log null, so only members that touch none of them work with it.
        /// </summary>
        public ContentManager(Repository contentRepository)
        {
            _contentRepository = contentRepository;
            _dbVersion = _contentRepository.GetCurrentDBVersion();
        }

        public ContentManager(Repository contentRepository, Prism.Events.IEventAggregator eventAggregator, IAnalytics analytics, IErrorLog errorLog)
        {
            _eventAggregator = eventAggregator;
	        _analytics = analytics;
            _contentRepository = contentRepository;
            _errorLog = errorLog;
            _dbVersion = _contentRepository.GetCurrentDBVersion();
            BuildContentUrls(_contentRepository);
        }

        public ContentManager(Repository contentRepository, Prism.Events.IEventAggregator eventAggregator, IAnalytics analytics, IPageDialogService dialogService, IErrorLog errorLog)
        {
            _eventAggregator = eventAggregator;
	        _analytics = analytics;
            _contentRepository = contentRepository;
            _dialogService = dialogService;
            _errorLog = errorLog;
            _dbVersion = _contentRepository.GetCurrentDBVersion();
            BuildContentUrls(_contentRepository);
        }

        private void BuildContentUrls(Repository contentRepository)
        {
            BRINOFEN.Base.Models.Structure.Settings dataUrlSetting = _contentRepository.GetSettingsForKey(dataDomainKey);

            string dataDomain = string.Empty;

            if (dataUrlSetting == null || string.IsNullOrWhiteSpace(dataUrlSetting.Value))
            {
                dataDomain = "https://cdn.contentpublisher.example";
            }
            else
            {
                dataDomain = dataUrlSetting.Value;
            }

            getInitialContentUrl = dataDomain + getInitialContentUrl;
            getIssueContentUrl = dataDomain + getIssueContentUrl;
            updateContentUrl = dataDomain + updateContentUrl;
            checkForNewContentUrl = dataDomain + checkForNewContentUrl;
        }

        /// <summary>
        /// Download the install data pack for the app.
        /// This contains the database and all the images.
        /// </summary>
        public async Task DownloadInitialDataPack(ContentPublishingType contentType)
        {
            string contentUrl = getInitialContentUrl;

            // Any nonzero database version switches to the updates endpoint; contentType is then
            // only used for the alerts below.
            if (_dbVersion != 0)
            {
                contentUrl = updateContentUrl;
            }

            // Neither the initial nor the update URL ever equals the new-content URL, so this
            // branch is never taken as the code stands.
            if (contentUrl == checkForNewContentUrl)
            {
                contentUrl = $"{checkForNewContentUrl}{contentType.ToString()}";
            }

            try
			{
                ContentResponse contentResponse = await _contentRepository.DownloadInitialContentPack(contentUrl);

                // A pack with at least one folder counts as new content; a null or empty folder
                // list is treated as "no updates".
                if (contentResponse.Folders != null && contentResponse.Folders.Any())
                {
                    Device.BeginInvokeOnMainThread(() => Xamarin.Forms.Application.Current.Properties["MoreMenuItemsJSON"] = Newtonsoft.Json.JsonConvert.SerializeObject(contentResponse.MoreMenuItems));

                    // The "UserData.CurrentFolder" property is cast with "as", so a missing or
                    // non-string value gives a null folder id.
                    PushEvent(Xamarin.Forms.Application.Current.Properties["UserData.CurrentFolder"] as string);

                    _eventAggregator.GetEvent<EventAggregatorEvent>().Publish(new InitialiseTopMenuStructureEvent());
                    _eventAggregator.GetEvent<EventAggregatorEvent>().Publish(new GetUserHistoryEvent());
                }
                else
                {
                    if (contentType == ContentPublishingType.HighLevelIssueDownload)
                    {
                        // "as bool?" yields null when the flag is absent or not a bool, and that
                        // counts as false here.
                        var needsFullContent = Xamarin.Forms.Application.Current.Properties["IsAwaitingFirstDataPack"] as bool?;

                        if (needsFullContent == true || Xamarin.Forms.Application.Current.MainPage is NavigationPage)
                        {
                            // When the root is a NavigationPage the alert has to go on its visible
                            // page, not on the navigation container.
                            var pageContext = Xamarin.Forms.Application.Current.MainPage is NavigationPage
                                ? ((NavigationPage) Xamarin.Forms.Application.Current.MainPage).CurrentPage
                                : Xamarin.Forms.Application.Current.MainPage;

                            await pageContext.DisplayAlert(Xamarin.Forms.Application.Current.Resources["NoUpdatesAlert"].ToString(), "", "OK");
                            await
                                StateManager.PersistAndNavigateToLastLocation(true);

                            _eventAggregator.GetEvent<EventAggregatorEvent>().Publish(new StopAllFlyoutPageActivityIndicatorEvent());
                        }
                    }

                    _eventAggregator.GetEvent<EventAggregatorEvent>().Publish(new InitialiseTopMenuStructureEvent());
                    _eventAggregator.GetEvent<EventAggregatorEvent>().Publish(new GetUserHistoryEvent());
                }
            }
            catch (Exception e)
            {
                _errorLog.PostErrorMessage(_contentRepository, e.Message, e.StackTrace);
                _eventAggregator.GetEvent<EventAggregatorEvent>().Publish(new StopAllFlyoutPageActivityIndicatorEvent());

                // On failure, an issue download shows the same "no updates" alert and returns to
                // the last location as the empty-pack case, so the user is not left on a loading
                // screen.
                if (contentType == ContentPublishingType.HighLevelIssueDownload)
                {
                    var needsFullContent = Xamarin.Forms.Application.Current.Properties["IsAwaitingFirstDataPack"] as bool?;

                    if (needsFullContent == true || Xamarin.Forms.Application.Current.MainPage is NavigationPage)
                    {
                        var pageContext = Xamarin.Forms.Application.Current.MainPage is NavigationPage
                            ? ((NavigationPage) Xamarin.Forms.Application.Current.MainPage).CurrentPage
                            : Xamarin.Forms.Application.Current.MainPage;

                        await pageContext.DisplayAlert(Xamarin.Forms.Application.Current.Resources["NoUpdatesAlert"].ToString(), "", "OK");
                        await
                            StateManager.PersistAndNavigateToLastLocation(true);

                        _eventAggregator.GetEvent<EventAggregatorEvent>().Publish(new StopAllFlyoutPageActivityIndicatorEvent());
                    }
                }
            }
        }

        /// <summary>
        /// Downloads only the content for a specific folder. This is used when the app is being used for CPD
        /// and the first time content is downloaded a specific type of content gets downloaded only.
        /// </summary>
        /// <param name="folderId">The folder to download</param>
        public async Task<bool> GetContent(string folderId)
        {
            // Nothing in the try block sets this, so the method returns false both on success and
            // on failure.
            bool result = false;

            try
            {
                // Immaterial what the return type is at this stage
                ContentResponse contentResponse = await _contentRepository.DownloadInitialContentPack(getIssueContentUrl + folderId);

            }
            catch (Exception e)
            {
                await _errorLog.PostErrorMessage(_contentRepository, e.Message, e.StackTrace);
                _eventAggregator.GetEvent<EventAggregatorEvent>().Publish(new StopAllFlyoutPageActivityIndicatorEvent());
                result = false;
            }

          return result;
        }


        /// <summary>
        /// Check for and download any updates available since the last update.
        /// </summary>
        public async Task<bool> UpdateContent(bool checkForNewContetWhenDone = false)
        {
	        // Schema migrations run before the download only on Android, so Android's tables have
	        // the new columns before an update pack is applied.
	        if (Device.OS == TargetPlatform.Android)
	        {
		        ExecuteMigrationScripts();
	        }

			bool result = true;

            try
            {
                ContentResponse updateContentResponse = await _contentRepository.DownloadInitialContentPack(updateContentUrl);

                // Only a null folder list means "no updates"; an empty list still rebuilds the
                // content.
                if (updateContentResponse.Folders != null)
                {
                    await BuildContent();
                }
                else
                {
                    // Not awaited, so the alert can still be showing after this method returns.
                    _dialogService.DisplayAlertAsync("", Xamarin.Forms.Application.Current.Resources["NoUpdatesAlert"].ToString(), "OK");
                }
            }
            catch (Exception e)
            {
                await _errorLog.PostErrorMessage(_contentRepository, e.Message, e.StackTrace);
                _eventAggregator.GetEvent<EventAggregatorEvent>().Publish(new StopAllFlyoutPageActivityIndicatorEvent());

                _dialogService.DisplayAlertAsync("", "An error has occurred. Please try again later", "OK");

                result = false;
            }

            // The follow-up check runs on the main thread after this method's result is decided
            // and is not awaited, so callers cannot wait for it.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (checkForNewContetWhenDone && NetworkService.CheckNetworkStatus())
                {
                    CheckForNewContent();
                }
            });

            return result;
        }

        /// <summary>
        /// Check for any content that does not already exist on the device.
        /// </summary>
        public async void CheckForNewContent()
        {
            if (string.IsNullOrWhiteSpace(checkForNewContentUrl))
            {
                // No URL - so no content to look for :)
                return;
            }

            try
            {
                if (NetworkService.CheckNetworkStatus())
                {
                    await DownloadInitialDataPack(ContentPublishingType.Feed);
                }
            }
            catch (Exception)
            {
                // Some reason, skip this step and don't let this nested exception escape bubbling to other levels in the logic chain
            }
        }

        /// <summary>
        /// A method to handle the retrieved data.
        /// This method coordinates the extract functionality and the update of the database and images.
        /// </summary>
        /// <param name="extractZip">Wether the response packet should be treated as a zip archive and have it's contents expanded into the sandbox folder</param>
        /// <param name="deleteSandbox">Should the sandbox be emtied</param>
        /// <param name="sqlCommandsFileName">The name of the sql command file (normally sync.json) to pick up from the sandbox and execute to update the DB records</param>
        private async Task<bool> HandleRetrievedData(bool deleteSandbox = true, bool extractZip = true, string sqlCommandsFileName = "", bool isUpdate = false)
        {
	        // Android first re-runs the structure rules from the sandbox's sync.json, then gathers
	        // files through the image handler before the shared handling below.
	        if (Device.OS == TargetPlatform.Android)
	        {
		        var imageHandler = new ImageHandler(downloadsFolder);

		        // StartNew with an async lambda returns a Task<Task>; this await only waits until
		        // the lambda reaches its first await, not until the SQL has run.
		        await Task.Factory.StartNew(async () =>
		        {
			        var updateSandboxPath = $"{downloadsFolder}/{syncDBSQLCommandsFile}";
			        if (GetFileExists(updateSandboxPath))
			        {
				        var contentSnippet = await imageHandler.ReadTextFile(updateSandboxPath);
				        var temp = new object();
				        temp = Newtonsoft.Json.JsonConvert.DeserializeObject<List<List<Structure>>>(contentSnippet);
				        // The file is parsed as a list of lists, so this type check is never true
				        // and the structure rules are not executed on this path.
				        if (temp is List<Structure>)
				        {
					        await _contentRepository.ParseAndExecuteNewContentStructureSQLRules(updateSandboxPath);
				        }
			        }
		        });

				await GetFiles(imageHandler);
	        }

			//<!--Update for issue content-->
			if (deleteSandbox && extractZip && sqlCommandsFileName == syncDBSQLCommandsFile && isUpdate)
            {
                try
                {
                    //<!--First clear out old issues from structure that are about to be updated - inserted again in the orders given by the server-->
                    var successfullyExecutedSQLCommands = await DeleteStructureNodesForUpdatingIssuesAndReturnThemAsBackup(downloadsFolder, syncDBSQLClearIssuesToUpdate);

                    // Null means the issues-to-update file was missing or did not parse. An empty
                    // list can also mean a delete failed part way, and that case carries on.
                    if (successfullyExecutedSQLCommands == null)
                    {
	                    return false;
                    }

                    //<!--SQL sttructure instructions in the required order - deep dive, in sequence-->
                    var structureUpdatedSuccessfully = await _contentRepository.ParseAndExecuteNewContentStructureSQLRules($"{downloadsFolder}/{syncDBSQLCommandsFile}");

                    // When restoring the backup succeeds this returns false. When restoring fails,
                    // execution carries on to the image copy as if the update had worked.
                    if (!structureUpdatedSuccessfully)
                    {
	                    if (RevertStructureNodesForUpdatingIssues(successfullyExecutedSQLCommands))
	                    {
		                    return false;
	                    }
                    }

	                //<!--Copy images to the images DIR-->
					var newImagesSaved = await
                        CopyNewImages(downloadsFolder);

                    if (!newImagesSaved)
                    {
                        if (RevertStructureNodesForUpdatingIssues(successfullyExecutedSQLCommands))
                        {
                            return false;
                        }
                    }
				}
                catch (Exception e)
                {
                    _errorLog.PostErrorMessage(_contentRepository, e.Message, e.StackTrace);

	                return false;
                }
			}
			//<!--Any other content-->
			else // There's not an existing issue or we're calling this method from the initial install.
			{
				//<!--If we can: delete the DIR with the old .json sql commands in it - preserving only the images DIR. Note, some content in these commands attempts to overwrite existing records - we don't do this, we just delete the individual node in question with its child nodes and then write it fresh from the json structure sql rules-->
				//Not sure it's explicitly required but deleting the node is probably the best thing to do to ensure a full update of the structure
				if (!await _contentRepository.ExecuteCommandOnFile(sqlCommandsFileName, _contentRepository.DeleteNodeAndChildren, downloadsFolder))
				{
					_errorLog.PostErrorMessage(_contentRepository, $"Repository.ExecuteCommandOnFile FAILED file name: {sqlCommandsFileName}", "content manager 713");
					return false;
				}

                //<!--SQL sttructure instructions in the required order - deep dive, in sequence-->
                if (!await _contentRepository.ParseAndExecuteNewContentStructureSQLRules($"{downloadsFolder}/{sqlCommandsFileName}"))
				{
					_errorLog.PostErrorMessage(_contentRepository, $"Repository.ParseAndExecuteNewContentStructureSQLRules FAILED file name: {sqlCommandsFileName}", "content manager 717");
					return false;
				}

                //<!--Copy images to the images DIR-->
                if (!await CopyNewImages(downloadsFolder))
                {
                    _errorLog.PostErrorMessage(_contentRepository, $"CopyNewImages FAILED file name: {sqlCommandsFileName}", "content manager 721");
	                return false;
                }
			}

            //<!--Remove any images if needs be-->
            //check for remove images file
            string remImagesUrl = $"{downloadsFolder}/{removeImagesJsonFile}";
            // Image removal comes after the new images are copied, and no result from it stops the
            // update; a count of 0 is only logged.
            if (GetFileExists(remImagesUrl))
            {
                int numImagesRemoved = await DeleteImages(downloadsFolder);

                if (numImagesRemoved == 0)
                {
                    //nothing to do
                    _errorLog.PostErrorMessage(_contentRepository, $"DeleteImages 0 num Images removed", "content manager 737");
                }
            }

            //<!--Do all the other helpful cleaning up and managing the App/Database, delete the old sql commands file, the information file, the sandbox etc-->
            if (!await Cleanup(downloadsFolder))
            {
                _errorLog.PostErrorMessage(_contentRepository, $"Cleanup FAILED file name: {sqlCommandsFileName}", "content manager 743");
	            return false;
            }

			//refresh UI
			Device.BeginInvokeOnMainThread(() =>
            {
                _eventAggregator.GetEvent<EventAggregatorEvent>().Publish(new InitialiseTopMenuStructureEvent());
            });

            return true;
        }

        /// <summary>
        /// Re-inserts the Structure rows saved before deletion. Only the Structure rows come back;
        /// the deleted node tables are not restored here.
        /// </summary>
        private bool RevertStructureNodesForUpdatingIssues(List<Structure> successfullyExecutedSQLCommands)
        {
            try
            {
                List<string> structureCacheModelSQL = new List<string>();

                foreach (Structure structureModel in successfullyExecutedSQLCommands)
                {
                    // INSERT OR REPLACE makes a repeated revert overwrite rows instead of failing
                    // on duplicates. Every value goes through SqlEscape so quotes inside values do
                    // not break the statement.
                    string structureRecordSql = $"INSERT OR REPLACE INTO Structure ([Id], [ParentId], [NodeId], [TableName])\r\n                                VALUES('{SqlEscape(structureModel.Id)}', '{SqlEscape(structureModel.ParentId)}','{SqlEscape(structureModel.NodeId)}', '{SqlEscape(structureModel.TableName)}')";
                    structureCacheModelSQL.Add(structureRecordSql);
                }

                _contentRepository.StandaloneBulkTransaction(structureCacheModelSQL);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the "issue to update" file and deletes the matching nodes, returning their -old Structure cache states
        /// </summary>
        /// <param name="updateSandboxPath">The directory that contains the updating records as the downloads sandbox</param>
        /// <param name="syncDBSQLClearIssuesToUpdate">The name of the issue-to-update file</param>
        private async Task<List<Structure>> DeleteStructureNodesForUpdatingIssuesAndReturnThemAsBackup(string updateSandboxPath, string syncDBSQLClearIssuesToUpdate)
        {
            var imageHandler = new ImageHandler(updateSandboxPath);

            if (File.Exists(_contentRepository.GetImageFullFilename(syncDBSQLClearIssuesToUpdate)))
            {
                var contentSnippet = await imageHandler.ReadTextFile(syncDBSQLClearIssuesToUpdate);

                object returnedObject = new object();

                if ((returnedObject = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Structure>>(contentSnippet)) is List<Structure>)
                {
                    var structuresToUpdate = (List<Structure>)returnedObject;

                    List<Structure> successfullyExecutedSQLCommands = new List<Structure>();

                    foreach (var structure in structuresToUpdate)
                    {
                        try
                        {
                            // Opens a separate repository on the database file for each node
                            // lookup.
                            Repository contentRepository = new Repository(App.GetDataBaseFilePath());

                            var oldStructure = contentRepository.FindObject<Structure>($"select * from structure where [NodeId] = '{SqlEscape(structure.NodeId)}' and [TableName] = '{SqlEscape(structure.TableName)}'", out object structureModel);

                            if (oldStructure != null)
                            {
                                // Awaited so the old node is gone before the article's data file
                                // is checked.
                                await Task.Run(() => DeleteNodeByTableAndId(structure.TableName, structure.NodeId));

                                if (structure.TableName.ToLower() == "article")
                                {
                                    var jsonArticleText = await imageHandler.ReadTextFile($"{structure.NodeId}-data.json");

                                    // An updated article that ships without a data file also loses
                                    // its image files. The returned task is not awaited.
                                    if (string.IsNullOrWhiteSpace(jsonArticleText))
                                    {
                                        DeleteArticleImages(structure.NodeId);
                                    }
                                }

                                successfullyExecutedSQLCommands.Add(oldStructure);
                            }
                        }
                        catch (Exception e)
                        {
                            _errorLog.PostErrorMessage(_contentRepository, e.Message, e.StackTrace);
                            // One failing node stops the loop and returns an empty backup, so
                            // nodes deleted before it cannot be restored from the return value.
                            return new List<Structure>();
                        }
                    }

                    return successfullyExecutedSQLCommands;
                }
            }
            return null;
        }

        private async Task<bool> CopyNewImages(string updateSandboxPath)
        {
            var imageHandler = new ImageHandler(updateSandboxPath);

            //<!--The list of images is compiled by the server and supplied in the pack to save us looking for it every time-->
            if (File.Exists(_contentRepository.GetImageFullFilename(getNewImageListJSONFileName)))
            {
                var contentSnippet = await imageHandler.ReadTextFile(getNewImageListJSONFileName);

                object returnedObject = new object();
                if ((returnedObject = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(contentSnippet)) is List<string>)
                {
                    var getNewImageList = (List<string>)returnedObject;

                    return await imageHandler.CopyImagesToFolder(getNewImageList);
                }
                else
                {
                    return false;
                }
            }
            
            return true;
        }

        private async Task<int> DeleteImages(string updateSandboxPath)
        {
            int numImagesDeleted = 0;

            //<!--The list of images is compiled by the server and supplied in the pack to save us looking for it every time-->
            var imageHandler = new ImageHandler(updateSandboxPath);

            // The existence check uses the sandbox-qualified path, but ReadTextFile gets the bare
            // name because the handler is rooted at the sandbox folder.
            string remImagesPath =$"{updateSandboxPath}/{removeImagesJsonFile}";

            if (GetFileExists(remImagesPath))
            {
                var contentSnippet = await imageHandler.ReadTextFile(removeImagesJsonFile);

                object returnedObject = new object();
                if ((returnedObject = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(contentSnippet)) is List<string>)
                {
                    var getNewImageList = (List<string>)returnedObject;

                    numImagesDeleted = await imageHandler.DeleteImages(getNewImageList);
                    return numImagesDeleted;
                }
            }
            // Returns 0 both when there is nothing to delete and when the list does not parse.
            return numImagesDeleted;
        }

        /// <summary>
        /// Clean up actions that follow an update or install
        /// E.g. removing temporaryfiles used to write to the db locally and restarting the app to refresh its main content
        /// </summary>
        /// <param name="updateSandboxPath">The downloads sandbox folder</param>
        private async Task<bool> Cleanup(string updateSandboxPath)
        {
            var imageHandler = new ImageHandler(updateSandboxPath);

            //<!--Delete the temp files that we've used - sync.json and any others-->
            if (!await imageHandler.DeleteTempFile(getNewImageListJSONFileName) || !await imageHandler.DeleteTempFile(syncDBSQLCommandsFile) || !await imageHandler.DeleteTempFile(syncDBSQLClearIssuesToUpdate))
            {
                return false;
            }

            if (!await imageHandler.DeleteSandbox())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Executes the SQL update commands from the given file, or the pending merge commands when no file is given.
        /// </summary>
        /// <param name="updateSandboxPath">The downloads sandbox folder</param>
        /// <param name="sqlCommandsFileName">The name of the sql command file</param>
        private async Task<bool> ExecuteQSLCommands(string updateSandboxPath, string sqlCommandsFileName = "")
        {
	        // Starts as true, so a failed merge or an exception still reports success.
	        bool success = true;
	        string fileName = $"{updateSandboxPath}/{sqlCommandsFileName}";
			try
            {
	            //<!--SQL update instructions for each node -->
                if (!String.IsNullOrWhiteSpace(sqlCommandsFileName) && await _contentRepository.ExecuteMergeSQLOperationsOnFile(fileName))
                {
                    success = true;
                }
                else if (String.IsNullOrWhiteSpace(sqlCommandsFileName))
                {
					var commands = GetNewContentExecuteMergeSQLCommands();

					// A null or empty pending command list counts as success without touching the
					// database.
					if (commands == null || commands.Count == 0 || await _contentRepository.ExecuteMergeSQLOperationsOnList(commands))
					{
						success = true;
					}
				}
			}
			catch (Exception ex)
			{
				_errorLog.PostErrorMessage(_contentRepository, ex.Message, ex.StackTrace);
			}

			return success;
		}

        /// <summary>
        /// Coordinating method to execute the SQL to update the database with a new content package (with in a transaction).
        /// </summary>
        /// <param name="updateSandboxPath">The downloads sandbox folder</param>
        /// <param name="sqlCommandsFileName">The name of the sql command file</param>
        private async Task<bool> ExecuteQSLCommandsTransaction(string updateSandboxPath, string sqlCommandsFileName = "")
        {
	        // Starts as false here, so unlike ExecuteQSLCommands a failed merge or an exception
	        // reports failure.
	        bool success = false;

			try
            {
                //<!--SQL update instructions for each node -->
                if (!String.IsNullOrWhiteSpace(sqlCommandsFileName) && await _contentRepository.ExecuteMergeSQLOperationsOnFile($"{updateSandboxPath}/{sqlCommandsFileName}"))
                {
                    success = true;
                }
                else if (String.IsNullOrWhiteSpace(sqlCommandsFileName))
                {
					var commands = GetNewContentExecuteMergeSQLCommands();

					if (commands == null || commands.Count == 0 || await _contentRepository.ExecuteMergeSQLOperationsOnList(commands))
                    {
						success = true;
					}
				}

                //<!--Remove any images if needs be-->
                if (success)
				{
					// Errors during image removal and cleanup are only logged and do not change
					// the result, because the SQL has already succeeded.
					try
					{
						var imageHandler = new ImageHandler(updateSandboxPath);

						string remImagesUrl = $"{updateSandboxPath}/{removeImagesJsonFile}";
						if (GetFileExists(remImagesUrl))
						{
							var contentSnippet = await imageHandler.ReadTextFile(remImagesUrl);

							object temp = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(contentSnippet);
							if (!(temp is List<string>))
							{
								//nothing to do
							}
							else
							{
								var getRemoveImagesList = (List<string>) temp;

								await imageHandler.DeleteImages(getRemoveImagesList);
							}
						}

						//<!--Do all the other helpful cleaning up and managing the App/Database, delete the old sql commands file, the information file, the sandbox etc-->
						await Cleanup(updateSandboxPath);

						//refresh UI
						Device.BeginInvokeOnMainThread(() =>
						{
							_eventAggregator.GetEvent<EventAggregatorEvent>()
								.Publish(new InitialiseTopMenuStructureEvent());
						});

					}
					catch (Exception ex)
					{
						_errorLog.PostErrorMessage(_contentRepository, ex.Message, ex.StackTrace);
					}
				}
            }
            catch (Exception ex)
            {
                _errorLog.PostErrorMessage(_contentRepository, ex.Message, ex.StackTrace);
            }

            return success;
        }

        /// <summary>
        /// Deletes the main container structure records
        /// </summary>
        /// <param name="folderId">The master folder to delete</param>
        public async Task<bool> DeleteMasterFolder(string folderId)
        {
            bool result = false;

            try
            {
                //<!--Delete SQL instructions for each published item-->
                var folder = _contentRepository.FindObject<Folder>($"select * from folder where Id = '{SqlEscape(folderId)}'", out object folderObject);

                if (folder != null)
                {
                    var structure = _contentRepository.FindObject<Structure>($"select * from structure where [NodeId] = '{SqlEscape(folderId)}' and [TableName] = 'folder'", out object structureObject);

                    // Deletes only when both the Folder row and its folder Structure row exist;
                    // otherwise it logs and returns false.
                    if (structure != null)
                    {
                        //<!--Find the root node of this Master folder and delete it - the rest will be cascaded-->
                        await Task<Model>.Run(() => DeleteNodeByTableAndId("Folder", folderId));
                        result = true;
                    }
                    else
                    {
                        _errorLog.PostErrorMessage(_contentRepository, $"Problem finding Master Folder {folderId}", "content manager 955");
                    }
                }
                else
                {
                    _errorLog.PostErrorMessage(_contentRepository, $"Problem finding Master Folder {folderId}", "content manager 960");
                }
            }
            catch (Exception ex)
            {
                _errorLog.PostErrorMessage(_contentRepository, ex.Message, ex.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// The model type is resolved by name from a fixed assembly name, so a table without a
        /// matching class in BRINOFEN.Base.Models gives a null type.
        /// </summary>
        private async Task DeleteNodeByTableAndId(string tableName, string id)
        {
            string className = $"{_modelsNamespace}.{tableName}";

            object structureObject;

            object matchedModelObject =
                _contentRepository.FindObject(
                    Type.GetType($"BRINOFEN.Base.Models.{tableName}, BRINOFEN.Base.Core.PCL, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null"), $"SELECT * from\r\n                                                                                {tableName.ToUpper()}\r\n                                                                                WHERE {tableName.ToUpper()}.Id = '{SqlEscape(id)}'",
                    out structureObject);

            if (matchedModelObject is Folder)
            {
                Folder folderMatchedModel = (matchedModelObject as Folder);

                foreach (Image image in folderMatchedModel.Images)
                {
                    _contentRepository.RunQueryForFilter($"select * from image where id = '{SqlEscape(image.Id)}'", (Func<Model, bool>)(matchedImageModelObject =>
                    {
                        if (matchedImageModelObject is Image)
                        {
                            var matchedImageModel = (matchedImageModelObject as Image);

	                        int imageReferenceCount =
		                        _contentRepository.ExecuteScalar<int>($"SELECT COUNT(*) FROM (SELECT NodeId from Structure WHERE NodeId='{SqlEscape(matchedImageModel.Id)}' UNION ALL SELECT NodeId FROM FolderImage WHERE NodeId='{SqlEscape(matchedImageModel.Id)}')");

							// The image file is deleted only when no Structure or FolderImage row
							// still refers to that image id.
							if (imageReferenceCount < 1)
                            {
                                // file delete could barf as the db could hold an image ids that have no associated image so wrap in try
                                try
                                {
                                    File.Delete((new DirectoryInfo(Xamarin.Forms.Application.Current.Properties["AppDataPath"] as string) + "/" + (matchedImageModel.ImageFilename ?? matchedImageModel.ExternalUrl)));
                                }
                                catch (Exception ex)
                                {
                                    _errorLog.PostErrorMessage(_contentRepository, $"Problem deleting image file {matchedImageModel.ImageFilename ?? matchedImageModel.ExternalUrl}", ex.StackTrace);
                                }
							}
                        }
                        // The filter always returns false and is used only for its side effects on
                        // each matched image.
                        return false;
                    }));
                }
            }

            if (matchedModelObject is Article)
            {
                // Get a list of associated images and remove if there are no remaining references to it 
                Article articleMatchedModel = (matchedModelObject as Article);

                for (int i = 0; i < articleMatchedModel.Images.Count; i++)
                {
                    Image image = articleMatchedModel.Images[i];

                    // Hero images are skipped, so their files stay on disk.
                    if (image.Relationship != null && image.Relationship == "HeroImage")
                    {
                        continue;
                    }

                    _contentRepository.RunQueryForFilter($"SELECT * FROM Image WHERE Id = '{SqlEscape(image.Id)}' AND Id NOT IN (SELECT NodeId FROM ArticleImage WHERE ArticleId <> '{SqlEscape(articleMatchedModel.Id)}') AND Id NOT IN (SELECT NodeId FROM FolderImage) AND ParentId NOT IN (SELECT NodeId FROM Structure WHERE NodeId == '{SqlEscape(articleMatchedModel.Id)}')",

                        (Model matchedImageModelObject) =>
                    {
                        if (matchedImageModelObject is Image)
                        {
                            var matchedImageModel = (matchedImageModelObject as Image);
                            var structure = _contentRepository.FindObject<Structure>($"select * from structure where NodeId = '{SqlEscape(matchedImageModel.Id)}' and [TableName] = 'image'", out object structureObj);

                            if (structure == null)
                            {

                                // file delete could barf as the db could hold an image ids that have no associated image so wrap in try
                                try
                                {
                                    // GetFileFromPathAsync is not awaited and deletes nothing; the
                                    // File.Delete fallback runs only if that call throws
                                    // synchronously.
                                    FileSystem.Current.GetFileFromPathAsync((new DirectoryInfo(Xamarin.Forms.Application.Current.Properties["AppDataPath"] as string) + "/" + (matchedImageModel.ImageFilename ?? matchedImageModel.ExternalUrl)));
                                    RemoveImageTitleCache(matchedImageModel.UpdateDate, matchedImageModel.ImageFilename ?? matchedImageModel.ExternalUrl);
                                }
                                catch (Exception ex)
                                {
                                    File.Delete((new DirectoryInfo(Xamarin.Forms.Application.Current.Properties["AppDataPath"] as string) + "/" + (matchedImageModel.ImageFilename ?? matchedImageModel.ExternalUrl)));

                                    _errorLog.PostErrorMessage(_contentRepository, $"Problem deleting article image file; {matchedImageModel.ExternalUrl ?? matchedImageModel.ExternalUrl}", ex.StackTrace);
                                }
                            }
                        }
                        return false;
                    });
                }
            }

            // The node and its children are removed only after the image checks above, because
            // those checks read the rows this deletes.
            await Task.Run(() => _contentRepository.DeleteNodeAndChildren(id));
        }

        private async Task DeleteArticleImages(string aticleId)
        {
            await _contentRepository.RunQueryAsync($"select * from image where id in (select imageId from articleImage where nodeId = '{SqlEscape(aticleId)}')", (Func<Model, bool>)(matchedImageModelObject =>
            {
                if (matchedImageModelObject is Image)
                {
                    var matchedImageModel = (matchedImageModelObject as Image);
                    
                    // if this is part of a structure item we can;t remove it.
                    var structure = _contentRepository.FindObject<Structure>($"select * from structure where NodeId = '{SqlEscape(matchedImageModel.Id)}' and [TableName] = 'image'", out object structureObj);

                    if (structure == null)
                    {
                        // file delete could barf as the db could hold an image ids that have no associated image so wrap in try
                        try
                        {
                            FileSystem.Current.GetFileFromPathAsync((new DirectoryInfo(Xamarin.Forms.Application.Current.Properties["AppDataPath"] as string) + "/" + (matchedImageModel.ImageFilename ?? matchedImageModel.ExternalUrl)));
                        }
                        catch (Exception ex)
                        {
                            File.Delete((new DirectoryInfo(Xamarin.Forms.Application.Current.Properties["AppDataPath"] as string) + "/" + (matchedImageModel.ImageFilename ?? matchedImageModel.ExternalUrl)));
                            _errorLog.PostErrorMessage(_contentRepository, $"Problem deleting article image file;{matchedImageModel.ExternalUrl ?? matchedImageModel.ExternalUrl}", ex.StackTrace);
                        }
                        RemoveImageTitleCache(matchedImageModel.UpdateDate, matchedImageModel.ImageFilename ?? matchedImageModel.ExternalUrl);
                    }
                }
                return false;
            }));

            // The Image rows are deleted only after the loop above has read their filenames.
            await Task.Run(() => _contentRepository.ExecuteSQLCommand($"delete from Image where Id in (select imageId from articleImage where nodeId = '{SqlEscape(aticleId)}')"));
        }

        /// <summary>
        /// Collects the descendant nodes of a given NodeId into childNodes
        /// </summary>
        /// <param name="nodeId">The node whose descendants are collected</param>
        /// <param name="childNodes">The list that receives the descendant nodes</param>
        private async Task CollectChildNodes(string nodeId, List<NodeBase> childNodes)
        {
            List<Structure> structures = null;
            object structureObject;

            // Walks the whole tree depth-first; each child's own descendants are added right after
            // it.
            await Task.Run(() => _contentRepository.FindObjects<Structure>($"SELECT Structure.* from Structure WHERE Structure.ParentId = '{SqlEscape(nodeId)}'", out structureObject, out structures));

            if (structures != null)
            {
                foreach (Structure structure in structures)
                {
                    var relatedItem = _contentRepository.FindObject(Type.GetType($"{structure.TableName}"), $"SELECT * from {structure.TableName.ToUpper()} WHERE {structure.TableName.ToUpper()}.Id = '{SqlEscape(structure.NodeId)}'");

                    var nodeBase = relatedItem as NodeBase;
                    // Only nodes belonging to this AppId are collected, but the walk still
                    // descends through nodes of other apps.
                    if (nodeBase != null && nodeBase.AppId == AppId)
                    {
                        childNodes.Add(nodeBase);
                    }

                    await Task.Run(() => CollectChildNodes(structure.NodeId, childNodes));
                }
            }
        }

        /// <summary>
        /// Wraps the download of publish report event
        /// </summary>
        /// <param name="folderId">The folder ID for Issue</param>
        private void PushEvent(string folderId)
        {
            var analyticsEvent = new BRINOFEN.Base.Models.Analytic.AnalyticsEvent();

            analyticsEvent.Key = "download_issue";
            analyticsEvent.Value = _contentRepository.GetFolder(folderId)?.Name;
            analyticsEvent.UserInfoKey = "user_authentication_id";
            analyticsEvent.UserInfoValue = _contentRepository.GetCurrentUserId();

            _analytics.PushEvent(analyticsEvent);
        }

        private bool ExtractDataPack()
        {
            return Compression.Extract(downloadsFolder, dataPackZipName, downloadsFolder);
        }

        /// <summary>
        /// Doubles single quotes for SQL string literals; null input gives null, which interpolates
        /// as an empty string.
        /// </summary>
        private static string SqlEscape(object value)
        {
            return value?.ToString().Replace("'", "''");
        }
    }
}
