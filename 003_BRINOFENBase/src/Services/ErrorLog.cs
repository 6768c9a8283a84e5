/*
 * Stores error messages as rows in the local ErrorLog table and later packages them into a zip.
 * LogError and LogMessage both go through PostErrorMessage, which makes sure the LogStore folder
 * exists and then inserts one row on the main thread. BuildLogFile reads all stored rows, writes
 * them together with the current user as JSON into LogFile.txt and zips the LogStore folder into
 * LogFile.zip. Once the zip exists it empties the table and deletes every other file in the
 * folder. PerformStackCleanup and MarkUpToDate hand off to the repository to prune old rows and to
 * record the last update time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BRINOFEN.Base.Models;
using BRINOFEN.Base.Models.Logging;
using BRINOFEN.Base.Models.User;
using BRINOFEN.Base.Services.Interfaces;
using Newtonsoft.Json;
using PCLStorage;
using Xamarin.Forms;
using FileSystem = PCLStorage.FileSystem;

namespace BRINOFEN.Base.Services
{
    public partial class ErrorLog : IErrorLog
    {
        private readonly Repository _contentRepository;

        public ErrorLog(Repository contentRepository)
        {
            _contentRepository = contentRepository;
        }

        public Task LogError(Exception exception)
        {
            // Message and stack trace are passed on as they are; PostErrorMessage doubles their
            // quotes before the insert.
            return PostErrorMessage(_contentRepository, exception.Message, exception.StackTrace);
        }

        public Task LogMessage(string message)
        {
            // Plain messages are stored with an empty string as their stack trace.
            return PostErrorMessage(_contentRepository, message, string.Empty);
        }

        private readonly string logsFolder = "LogStore";
        private readonly string logTextFile = "LogFile.txt";
        private readonly string zipFile = "LogFile.zip";

        /// <summary>
        /// Accepts the exception and saves it to the error log so it can be recovered later
        /// </summary>
        /// <param name="exceptionMessage">The exception message</param>
        /// <param name="stackTrace">The stack trace of the exception</param>
        public async Task<string> PostErrorMessage(Repository contentRepository, string exceptionMessage, string stackTrace)
        {
            // Folder creation and the insert both run inside InvokeOnMainThreadAsync, and the
            // outer await waits for that work to finish. The row gets a UTC timestamp with
            // milliseconds and the repository's AppId. Its table is created by the migration step
            // that takes the database to version 10. The returned task's result is always null.
            ImageHandler imageHandler = new ImageHandler(logsFolder);

            await Device.InvokeOnMainThreadAsync(
                async () =>
                {
                    bool isFolderEmptyOrNotExists = await imageHandler.FolderIsEmptyOrDoesntExist();

                    if (isFolderEmptyOrNotExists)
                    {
                        string folderPath = await imageHandler.CreateFolderIfItDoesNotExist();
                    }

                    //dump
                    await contentRepository.ExecuteSQLCommandAsync($"INSERT INTO ErrorLog (ExceptionMessage, StackTrace, DateStamp, AppId)\r\n                                                        VALUES('{exceptionMessage.Replace("'", "''")}', '{stackTrace.Replace("'", "''")}', '{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff")}', '{contentRepository.AppId}')");
                });

            return null;
        }

        public async Task<string> BuildLogFile(Repository contentRepository)
        {
            // Returns the zip path when stored rows exist, or null when there are none or no zip
            // file appears. The table is emptied only after the zip is found on disk, so the rows
            // are kept when zipping fails.
            ImageHandler imageHandler = new ImageHandler(logsFolder);

            //compile, dump and clean 
            string path = DependencyService.Get<IFileAccessService>().GetLocalFilePath(logsFolder);

            IFolder folder = await FileSystem.Current.LocalStorage.GetFolderAsync(logsFolder);

            // A null or empty list skips all file work and returns null.
            List<ErrorLogModel> localErrorLog = await contentRepository.GetErrorLogsAsync();

            if (localErrorLog?.Count > 0)
            {
                UserContentDataRequestModel userContent = new UserContentDataRequestModel
                {
                    User = contentRepository.GetCurrentUser()
                };

                string zippedFilePath = $"{path}/{zipFile}";

                // Without a current user Id nothing is written or zipped, but the zip path is
                // still returned.
                if (!String.IsNullOrWhiteSpace(userContent?.User?.Id))
                {
                    var logContent = CompileLogContent(userContent, localErrorLog);

                    string logFilePath = await imageHandler.WriteDebugLog(logTextFile, logContent);

                    if (File.Exists($"{path}/{logTextFile}"))
                    {
                        // Success is judged by the file check that follows, not by this flag.
                        var isZipGenerated = BRINOFEN.Base.Compression.Zip(logsFolder, logsFolder, zipFile);

                        if (File.Exists(zippedFilePath))
                        {
                            if (File.Exists(path + "/" + zipFile))
                            {
                                contentRepository.ExecuteSQLCommand("DELETE FROM ERRORLOG");
                            }
                        }
                        else
                        {
                            return null;
                        }

                        // OpenIfExists leaves the zip found above as it is.
                        await folder.CreateFileAsync(zipFile, CreationCollisionOption.OpenIfExists);

                        //clean up
                        var files = await folder.GetFilesAsync();

                        // Deletes every file except the zip, including the LogFile.txt just
                        // written. Files are matched by full path, built as path + "/" + zipFile.
                        foreach (IFile file in files)
                        {
                            if (file.Path != zippedFilePath)
                            {
                                await file.DeleteAsync();
                            }
                        }

                        // Leaves a new empty text file in place of the deleted log.
                        await folder.CreateFileAsync(logTextFile, CreationCollisionOption.GenerateUniqueName);
                    }
                }

                return zippedFilePath;
            }

            return null;
        }

        /// <summary>
        /// Builds the text body: a UTC timestamp header, the user request model as JSON, then the
        /// whole error list as one JSON array.
        /// </summary>
        private string CompileLogContent(UserContentDataRequestModel userContent, List<ErrorLogModel> localErrorLog)
        {
            var content = "DEBUG LOG - " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\n\n" + "USER CONTENT\n\n" + JsonConvert.SerializeObject(userContent); ;

            content += "\n\nLOCAL ERROR LOG\n\n" + JsonConvert.SerializeObject(localErrorLog);

            return content;
        }

        /// <summary>
        /// Drops the stored errors older than the log keeps.
        /// </summary>
        public void PerformStackCleanup()
        {
            _contentRepository.ClearOldLogs();
        }

        /// <summary>
        /// Notes in Settings when the log was last brought up to date.
        /// </summary>
        public async void MarkUpToDate()
        {
            // Stored in the same UTC millisecond format as ErrorLog.DateStamp. Because the method
            // is async void, callers cannot await the write or catch its errors.
            await _contentRepository.InsertOrUpdateSettingsData(MagicStrings.ERROR_LOG_UP_TO_DATE, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff"));
        }
    }
}
