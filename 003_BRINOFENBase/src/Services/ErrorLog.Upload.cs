/*
 * Posts an exception message and stack trace, tagged with an app id, as a form to a configured
 * error-logging service. If the post does not come back as 200 or throws, it stores the same error
 * in the local content repository instead, so each error ends up either remote or local. The
 * caller only sees "OK" or "Not OK". The second method gathers user content data and the locally
 * stored error records into a text file, zips it in the logs folder, deletes the text file and
 * returns the zip's local path.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using ModernHttpClient;
using BRINOFEN.Base.Models;
using BRINOFEN.Base.Models.Logging;
using BRINOFEN.Base.Models.User;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.Services.UserData;
using Xamarin.Forms;

namespace BRINOFEN.Base.Services
{
    public partial class ErrorLog : IErrorLog
    {
        public async Task<string> OnError(string exceptionMessage, string stackTrace)
        {
            // The service URL and app id are application resources; appId goes both in the posted
            // form and in the local fallback record, so both paths carry the same identifier.
            string serviceUrl = (string)Application.Current.Resources["ErrorLoggingServiceUrl"];
            string appId = (string)Application.Current.Resources["RootParentId"];

            try
            {
                using (HttpClient httpClient = new HttpClient(new NativeMessageHandler()))
                {
                    httpClient.DefaultRequestHeaders.Add("ContentType", "application/x-www-form-urlencoded");
                    FormUrlEncodedContent content = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("ExceptionMessage", exceptionMessage),
                        new KeyValuePair<string, string>("StackTrace", stackTrace),
                        new KeyValuePair<string, string>("AppId", appId)
                    });

                    using (HttpResponseMessage response = await httpClient.PostAsync(serviceUrl, content))
                    {
                        // Only an exact 200 counts as success; any other status, including other
                        // 2xx codes, falls back to the local log.
                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            return "OK";
                        }
                        else
                        {
                            _contentRepository.LogLocalError(exceptionMessage, stackTrace, appId);
                            return "Not OK";
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Network and other failures take the same local fallback, so the result is never
                // an exception, only "Not OK".
                _contentRepository.LogLocalError(exceptionMessage, stackTrace, appId);
                return "Not OK";
            }
        }

        public async Task<string> CreateErrorLogFile()
        {
            // User data is loaded before the error records so that CompileLogContent can put both
            // in one text body.
            UserContentDataRequestModel userDataRequestModel = await new BaseUserDataManager(_contentRepository).GetUserContentData();
            List<ErrorLogModel> errorLogRecords = await _contentRepository.GetLocalErrorLogAsync();

            string content = CompileLogContent(userDataRequestModel, errorLogRecords);
            await FileManager.WriteTextFile(logsFolder, logTextFile, content);

            // The zip is built from the text file just written, so the write must finish first or
            // the archive would miss the content.
            await Compression.Compress(logsFolder, logTextFile, zipFile, logsFolder);

            bool fileExists = await FileManager.FileExists(logsFolder, logTextFile);

            // The plain text file is removed only when it is still there, leaving the zip as the
            // one artifact whose path is returned.
            if (fileExists)
            {
                await FileManager.DeleteFile(logsFolder, logTextFile);
            }

            return await FileManager.GetLocalFilePath(logsFolder, zipFile);
        }
    }
}
