/*
 * Builds the full server addresses for the content endpoints and holds small helpers used around
 * content downloads: writing Structure rows back, reporting an issue download to analytics,
 * unpacking the downloaded data pack and quoting values for hand-built SQL. Every constructor
 * reads the current database version from the repository once into _dbVersion. The two
 * constructors that take services also call BuildContentUrls, which turns the endpoint paths below
 * into absolute URLs. The repository-only constructor skips that call, so there the paths stay
 * relative and the event, analytics, dialog and error-log fields are null.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Reflection;
using PCLStorage;
using Xamarin.Forms;
using BRINOFEN.Base.Models;
using BRINOFEN.Base.Models.Structure;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.Models.Enums;
using Prism.Services;

namespace BRINOFEN.Base.Services
{
    public partial class ContentManager : IContentManager
    {
        /// <summary>
        /// Set only in the constructors and not read again from the repository afterwards.
        /// </summary>
        private int _dbVersion = 0;

        private readonly Repository _contentRepository;
	    private readonly Prism.Events.IEventAggregator _eventAggregator;
	    private readonly IAnalytics _analytics;
	    private readonly IPageDialogService _dialogService;
        private readonly IErrorLog _errorLog;

        /// <summary>
        /// Settings key whose value, when present and not blank, replaces the ContentServerUrl
        /// resource as the domain for all four endpoints.
        /// </summary>
        private string dataDomainKey = "CDNUrl";
        private string downloadsFolder = "DownloadsSandbox";
        private string newContentDownloadsSandbox = "NewContentDownloadsSandbox ";
        private string dataPackZipName = "dataPack.zip";
        private string syncDBSQLCommandsFile = "sync.json";
        private string syncDBSQLClearIssuesToUpdate = "issuesToUpdate.json";
        private string limitedSyncDBSQLCommandsFile = "syncLimited.json";
        private string allRemainingSyncDBSQLCommandsFile = "syncRemaining.json";
        private string removeImagesJsonFile = "remimages.json";
        /// <summary>
        /// A path only until BuildContentUrls prepends the chosen domain. The domain is joined as
        /// it is, so a domain ending in "/" gives a double slash.
        /// </summary>
        private string getInitialContentUrl = "/services/ContentEndpoint/GetInitialAppContentPack/";
        private string updateContentUrl = "/services/ContentEndpoint/GetAppUpdatesPack";
        private string getIssueContentUrl = "/services/ContentEndpoint/GetIssuePack/";
        private string checkForNewContentUrl = "/services/ContentEndpoint/GetNewAppContentPack/";
	    private static readonly string _modelsNamespace = "BRINOFEN.Base.Models";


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

        /// <summary>
        /// Takes the domain from the CDNUrl setting, or from the app's ContentServerUrl resource
        /// when the setting is missing or blank, then prefixes it to the four endpoint paths. The
        /// paths are overwritten in place, so a second call on the same instance would prefix the
        /// domain twice.
        /// </summary>
        private void BuildContentUrls(Repository contentRepository)
        {
            BRINOFEN.Base.Models.Structure.Settings dataUrlSetting = _contentRepository.GetSettingsForKey(dataDomainKey);

            string dataDomain = string.Empty;

            if (dataUrlSetting == null || string.IsNullOrWhiteSpace(dataUrlSetting.Value))
            {
                dataDomain = (string)Application.Current.Resources["ContentServerUrl"];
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
        /// Writes each Structure model back with INSERT OR REPLACE, so rows with an existing key
        /// are overwritten and missing ones are added, all in one bulk transaction. Returns false
        /// if building or running the batch throws, and true otherwise.
        /// </summary>
        private bool RevertStructureNodesForUpdatingIssues(List<Structure> successfullyExecutedSQLCommands)
        {
            try
            {
                List<string> structureCacheModelSQL = new List<string>();

                foreach (Structure structureModel in successfullyExecutedSQLCommands)
                {
                    // Each value goes through SqlEscape, so a null property is written as an empty
                    // string, not as NULL.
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
        /// Wraps the download of publish report event
        /// </summary>
        /// <param name="folderId">The folder ID for Issue</param>
        private void PushEvent(string folderId)
        {
            var analyticsEvent = new BRINOFEN.Base.Models.Analytic.AnalyticsEvent();

            analyticsEvent.Key = "download_issue";
            // The name is null when the repository has no folder for this id; the event is pushed
            // anyway.
            analyticsEvent.Value = _contentRepository.GetFolder(folderId)?.Name;
            analyticsEvent.UserInfoKey = "user_authentication_id";
            analyticsEvent.UserInfoValue = _contentRepository.GetCurrentUserId();

            _analytics.PushEvent(analyticsEvent);
        }

        /// <summary>
        /// Unzips dataPack.zip from the downloads sandbox into that same folder and returns
        /// Compression.Extract's result.
        /// </summary>
        private bool ExtractDataPack()
        {
            return Compression.Extract(downloadsFolder, dataPackZipName, downloadsFolder);
        }

        /// <summary>
        /// Doubles single quotes for use inside a quoted SQL literal, so O'Neil becomes O''Neil;
        /// null in gives null out.
        /// </summary>
        private static string SqlEscape(object value)
        {
            return value?.ToString().Replace("'", "''");
        }
    }
}
