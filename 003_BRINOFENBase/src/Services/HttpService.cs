/*
 * Wraps HTTP calls to a server for file downloads, user data sync, reports, sign-in and status
 * checks. Each method builds its own HttpClient, sends one request and catches exceptions from it,
 * turning every outcome into a return value. String-returning methods give "OK" or the response
 * body on success, and on failure text starting with "Error: " followed by a status code or
 * exception message. AuthUser and Get_Content return null on failure, and CheckUserStatus returns
 * a response holding a sentinel permission. Every failure path first posts an entry through the
 * shared IErrorLog, and DownloadFilePost alone retries, by inspecting the status string from
 * DownloadFilePostOnce.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using BRINOFEN.Base.Models.Auth;
using BRINOFEN.Base.Models.User;
using BRINOFEN.Base.Services.Interfaces;
using Newtonsoft.Json;

namespace BRINOFEN.Base.Services
{
    /// <summary>
    /// Class HttpService.
    /// </summary>
    public partial class HttpService
    {
        /// <summary>
        /// Called on every failure path in this class with no null check, always after the request
        /// has already failed.
        /// </summary>
        private readonly IErrorLog _errorLog;
        /// <summary>
        /// Only passed through to PostErrorMessage as its first argument; nothing in this class
        /// reads it, and it is null when the one-argument constructor is used.
        /// </summary>
        private readonly Repository _contentRepository;

        public HttpService(IErrorLog errorLog, Repository contentRepository)
        {
            _errorLog = errorLog;
            _contentRepository = contentRepository;
        }

        /// <summary>
        /// Chains to the main constructor with a null repository, so every error post from an
        /// instance built this way hands null to PostErrorMessage.
        /// </summary>
        public HttpService(IErrorLog errorLog) : this(errorLog, null)
        {
        }

        #region DownloadFilePost

        /// <summary>
        /// Downloads the file post.
        /// </summary>
        /// <param name="URL">The URL.</param>
        /// <param name="contentType">Type of the content.</param>
        /// <param name="dbVersion">The database version.</param>
        /// <param name="jsonObject">The json object.</param>
        /// <param name="downloadsFolder">The downloads folder.</param>
        /// <param name="dataPackZipName">Name of the data pack zip.</param>
        /// <returns>Task&lt;System.String&gt;.</returns>
        public async Task<string> DownloadFilePost(string URL, int contentType, int dbVersion, object jsonObject, string downloadsFolder, string dataPackZipName)
        {
            // Tries at most three times: the loop exits when DownloadFilePostOnce returns a status
            // without "Error: ", or with the last "Error: " status after the third attempt, posting
            // one error-log entry per failed attempt.
            var status = string.Empty;

            // Counts the attempts, so a server that keeps failing stops the retries after three.
            int tryingCounter = 0;

            do
            {
                status = await DownloadFilePostOnce(URL, contentType, dbVersion, jsonObject, downloadsFolder, dataPackZipName);

                // The counter is raised after each attempt, so the check below sees 1 after the
                // first try; after three failures it reaches 3 and the loop exits without a fourth
                // call.
                tryingCounter++;

                // The 4 second wait runs only between failed attempts; a first-try success returns
                // with no delay. Example: two failures then a success take about 8 seconds of
                // waiting plus request time.
                if (status.Contains("Error: ") && tryingCounter < 3)
                    await Task.Delay(4000);

            } while (status.Contains("Error: ") && tryingCounter < 3);

            // Returns "OK" on success; otherwise the status from the last attempt, such as "Error:
            // 500", not the first failure's status.
            return status;
        }

        /// <summary>
        /// Downloads the file post.
        /// </summary>
        /// <param name="URL">The URL.</param>
        /// <param name="contentType">Type of the content.</param>
        /// <param name="dbVersion">The database version.</param>
        /// <param name="jsonObject">The json object.</param>
        /// <param name="Directory">The directory.</param>
        /// <param name="FileName">Name of the file.</param>
        /// <returns>Task&lt;System.String&gt;.</returns>
        private async Task<string> DownloadFilePostOnce(string URL, int contentType, int dbVersion, object jsonObject, string Directory, string FileName)
        {
            string status = "Error";

            try
            {
                // A new client is created and disposed for each attempt, so nothing is shared
                // between retries.
                using (var client = new HttpClient())
                {
                    // Sets a two-minute limit on the request; when it runs out the post throws,
                    // the catch below turns that into an "Error: " status, and DownloadFilePost
                    // then retries. No other method here changes the client timeout.
                    client.Timeout = TimeSpan.FromMinutes(2);

                    string serializedPayload = string.Empty;
                    // A null jsonObject sends an empty "p" field rather than the JSON text "null"
                    // that SerializeObject would produce.
                    if (jsonObject != null)
                    {
                        serializedPayload = JsonConvert.SerializeObject(jsonObject);
                    }

                    // Sends form fields, not a JSON body: the serialized object goes inside "p"
                    // and the integers as decimal strings. For example contentType 3 and dbVersion
                    // 12 post p=<json>&contentType=3&DBVersion=12, URL-encoded.
                    var content = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("p", serializedPayload),
                        new KeyValuePair<string, string>("contentType", contentType.ToString()),
                        new KeyValuePair<string, string>("DBVersion", dbVersion.ToString())
                    });

                    // Post
                    using (var response = await client.PostAsync(URL, content))
                    {
                        // Good response
                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            // Get Content
                            using (HttpContent streamContent = response.Content)
                            {
                                // Write Binary File. Overwrite old.
                                await FileManager.WriteBinaryFile(Directory, FileName, streamContent.ReadAsByteArrayAsync().Result);

                                // Reached only after the whole body was read into a byte array and
                                // WriteBinaryFile finished without throwing; a throwing write
                                // falls to the catch and counts as a retryable failure.
                                status = "OK";
                            }
                        }
                        // Not good response
                        else
                        {
                            // Only status 200 reaches the write. Any other code, including other
                            // 2xx values such as 204, lands here.
                            await _errorLog.PostErrorMessage(_contentRepository, "DownloadFilePost() - Unable to communicate with the server.", "Status code: " + (int)response.StatusCode);

                            // DownloadFilePost checks for this "Error: " prefix with Contains to
                            // decide whether to retry, so changing the text would stop the
                            // retries.
                            status = "Error: " + (int)response.StatusCode;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Exceptions from the post, the timeout, the body read or the file write all end
                // here.
                await _errorLog.PostErrorMessage(_contentRepository, exception.Message, exception.StackTrace);

                // The exception message, not a status code, follows the prefix, so a timeout or
                // network failure is still retried by DownloadFilePost.
                status = "Error: " + exception.Message;
            }

            return status;
        }
        #endregion

        #region DownloadFilePostMD5Encoded

        /// <summary>
        /// Downloads the file post MD5 encoded.
        /// </summary>
        /// <param name="URL">The URL.</param>
        /// <param name="contentType">Type of the content.</param>
        /// <param name="dbVersion">The database version.</param>
        /// <param name="jsonObject">The json object.</param>
        /// <param name="isOnlyStructureRequest">if set to <c>true</c> [is only structure request].</param>
        /// <param name="hasImages">if set to <c>true</c> [has images].</param>
        /// <param name="hasData">if set to <c>true</c> [has data].</param>
        /// <param name="useFlatPlan">if set to <c>true</c> [use flat plan].</param>
        /// <param name="isBetaVersionRequest">if set to <c>true</c> [is beta version request].</param>
        /// <param name="Directory">The directory.</param>
        /// <param name="FileName">Name of the file.</param>
        /// <returns>Task&lt;System.String&gt;.</returns>
        public async Task<string> DownloadFilePostMD5Encoded(string URL, int contentType, int dbVersion, object jsonObject, bool isOnlyStructureRequest, bool hasImages, bool hasData, bool useFlatPlan, bool isBetaVersionRequest, string Directory, string FileName)
        {
            string status = "Error";

            try
            {
                // Uses ModernHttpClient's NativeMessageHandler instead of the default handler and
                // keeps the default timeout. No retry loop wraps this method, so one failure goes
                // straight back to the caller.
                using (var client = new HttpClient(new ModernHttpClient.NativeMessageHandler()))
                {
                    string serializedPayload = string.Empty;
                    if (jsonObject != null)
                    {
                        serializedPayload = JsonConvert.SerializeObject(jsonObject);
                    }

                    // Posts the same three fields as DownloadFilePostOnce plus five flags.
                    // bool.ToString gives "True" or "False", so hasImages true is sent as
                    // hasImages=True, and isOnlyStructureRequest travels under the field name
                    // "isJustStructureRequest".
                    var content = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("p", serializedPayload),
                        new KeyValuePair<string, string>("contentType", contentType.ToString()),
                        new KeyValuePair<string, string>("isJustStructureRequest", isOnlyStructureRequest.ToString()),
                        new KeyValuePair<string, string>("hasImages", hasImages.ToString()),
                        new KeyValuePair<string, string>("hasData", hasData.ToString()),
                        new KeyValuePair<string, string>("useFlatPlan", useFlatPlan.ToString()),
                        new KeyValuePair<string, string>("isBetaVersionRequest", isBetaVersionRequest.ToString()),
                        new KeyValuePair<string, string>("DBVersion", dbVersion.ToString())
                    });

                    // Post
                    using (var response = await client.PostAsync(URL, content))
                    {
                        // Good response
                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            // Get Content
                            using (HttpContent streamContent = response.Content)
                            {
                                // Write Binary File. Overwrite old.
                                await FileManager.WriteBinaryFile(Directory, FileName, streamContent.ReadAsByteArrayAsync().Result);

                                // Set only after the write succeeded, so the method returns "OK",
                                // "Error: <code>" for any non-200 status, or "Error: " plus an
                                // exception message.
                                status = "OK";
                            }
                        }
                        // Not good response
                        else
                        {
                            await _errorLog.PostErrorMessage(_contentRepository, "DownloadFilePostMD5Encoded() - Unable to communicate with the server.", "Status code: " + (int)response.StatusCode);

                            status = "Error: " + (int)response.StatusCode;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                await _errorLog.PostErrorMessage(_contentRepository, exception.Message, exception.StackTrace);

                status = "Error: " + exception.Message;
            }

            return status;
        }
        #endregion

        #region GetUserDataState

        /// <summary>
        /// Gets the state of the user data.
        /// </summary>
        /// <param name="URL">The URL.</param>
        /// <param name="userId">The user identifier.</param>
        /// <param name="timeStamp">The time stamp.</param>
        /// <returns>Task&lt;System.String&gt;.</returns>
        public async Task<string> GetUserDataState(string URL, string userId, string timeStamp)
        {
            try
            {
                using (var client = new HttpClient(new ModernHttpClient.NativeMessageHandler()))
                {
                    // DateTime.Parse uses the current culture, so which timeStamp text is accepted
                    // depends on the device settings. A null or unparsable value throws before any
                    // request is sent and returns "Error: " with the parse message.
                    var userInfoRequestModel = new UserInfoRequestModel
                    {
                        UserId = userId,
                        TimeStamp = DateTime.Parse(timeStamp)
                    };

                    var payload = JsonConvert.SerializeObject(userInfoRequestModel);

                    // Unlike the download methods, this sends the model as a UTF-8 JSON body with
                    // content type application/json.
                    var content = new StringContent(payload, Encoding.UTF8, "application/json");

                    using (var response = await client.PostAsync(URL, content))
                    {
                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            using (HttpContent streamContent = response.Content)
                            {
                                // Returns the raw response body on 200, and callers tell it apart
                                // from a failure only by the "Error: " prefix, since both are
                                // plain strings.
                                return await streamContent.ReadAsStringAsync();
                            }
                        }
                        else
                        {
                            // The log detail records the URL, the user id, the original timeStamp
                            // text and the numeric status code.
                            await _errorLog.PostErrorMessage(_contentRepository, "Unable to communicate with the server.", "GetUserDataState(string URL, string userId, string timeStamp) - URL:" + URL + ",  userId:" + userId + ",  timeStamp:" + timeStamp + ",  Status code: " + (int)response.StatusCode);

                            return "Error: " + (int)response.StatusCode;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                await _errorLog.PostErrorMessage(_contentRepository, exception.Message, exception.StackTrace);

                return "Error: " + exception.Message;
            }
        }
        #endregion

        #region SendUserDataModelToServer

        /// <summary>
        /// Sends the user data model to server.
        /// </summary>
        /// <param name="URL">The URL.</param>
        /// <param name="userLoginType">Type of the user login.</param>
        /// <param name="serializedPayload">The serialized payload.</param>
        /// <returns>Task&lt;System.String&gt;.</returns>
        public async Task<string> SendUserDataModelToServer(string URL, string userLoginType, string serializedPayload)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // Adds a custom header literally named "ContentType", separate from the
                    // standard Content-Type header; the real content type comes from the
                    // StringContent below.
                    client.DefaultRequestHeaders.Add("ContentType", "application/json");
                    // The FromApp and UserType headers go with this request, and userLoginType is
                    // sent verbatim as the UserType value.
                    client.DefaultRequestHeaders.Add("FromApp", "True");
                    client.DefaultRequestHeaders.Add("UserType", userLoginType);

                    // The payload is sent exactly as given, with no serialization here, so the
                    // caller supplies JSON text that is already serialized.
                    var content = new StringContent(serializedPayload, Encoding.UTF8, "application/json");

                    using (var response = await client.PostAsync(URL, content))
                    {
                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            // Success returns "OK" without reading the response body. Only status
                            // 200 counts, and other 2xx codes are reported as errors.
                            return "OK";
                        }
                        else
                        {
                            // The log detail repeats the full payload along with the URL and login
                            // type, so a large payload makes a large log entry.
                            await _errorLog.PostErrorMessage(_contentRepository, "Unable to communicate with the server.", "SendUserDataModelToServer(string URL, string userLoginType, string serializedPayload) URL:" + URL + ", userLoginType:" + userLoginType + ", serializedPayload:" + serializedPayload + ",   Status code: " + (int)response.StatusCode);

                            return "Error: " + (int)response.StatusCode;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                await _errorLog.PostErrorMessage(_contentRepository, exception.Message, exception.StackTrace);

                return "Error: " + exception.Message;
            }
        }
        #endregion

        #region GetUserDataModelFromServer

        /// <summary>
        /// Gets the user data model from server.
        /// </summary>
        /// <param name="URL">The URL.</param>
        /// <param name="serializedPayload">The serialized payload.</param>
        /// <returns>Task&lt;System.String&gt;.</returns>
        public async Task<string> GetUserDataModelFromServer(string URL, string serializedPayload)
        {
            try
            {
                // Follows the same flow as GetUserDataState, but the caller supplies the JSON body
                // directly.
                using (var client = new HttpClient(new ModernHttpClient.NativeMessageHandler()))
                {
                    var content = new StringContent(serializedPayload, Encoding.UTF8, "application/json");

                    using (var response = await client.PostAsync(URL, content))
                    {
                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            using (HttpContent streamContent = response.Content)
                            {
                                // On 200 returns the body text unchanged; any other status yields
                                // "Error: <code>", for example "Error: 404".
                                return await streamContent.ReadAsStringAsync();
                            }
                        }
                        else
                        {
                            await _errorLog.PostErrorMessage(_contentRepository, "Unable to communicate with the server.", "GetUserDataModelFromServer(string URL, string serializedPayload) URL:" + URL + ", serializedPayload:" + serializedPayload + ", Status code: " + (int)response.StatusCode);

                            return "Error: " + (int)response.StatusCode;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                await _errorLog.PostErrorMessage(_contentRepository, exception.Message, exception.StackTrace);

                return "Error: " + exception.Message;
            }
        }
        #endregion

        #region SendUserReport

        /// <summary>
        /// Sends the user report.
        /// </summary>
        /// <param name="URL">The URL.</param>
        /// <param name="jsonObject">The json object.</param>
        /// <returns>Task&lt;System.String&gt;.</returns>
        public async Task<string> SendUserReport(string URL, object jsonObject = null)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // The body is whatever jsonObject.ToString returns, not a JsonConvert
                    // serialization. A JSON string or a Newtonsoft JToken yields JSON text, while
                    // a plain object would yield its type name.
                    var content = new StringContent(jsonObject.ToString(), Encoding.UTF8, "application/json");

                    using (var response = await client.PostAsync(URL, content))
                    {
                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            return "OK";
                        }
                        else
                        {
                            // string.Format puts jsonObject's text in the {0} slot, and the status
                            // code is appended after the format call, so the detail ends like
                            // "Status code: 500".
                            await _errorLog.PostErrorMessage(_contentRepository, "Unable to communicate with the server.", string.Format("SendUserReport(string URL, object jsonObject = null) jsonObject:{0},  Status code: ", jsonObject) + (int)response.StatusCode);

                            return "Error: " + (int)response.StatusCode;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                await _errorLog.PostErrorMessage(_contentRepository, exception.Message, exception.StackTrace);

                return "Error: " + exception.Message;
            }
        }
        #endregion

        #region AuthenticateUser

        /// <summary>
        /// Authenticates the user.
        /// </summary>
        /// <param name="URL">The URL.</param>
        /// <param name="jsonObject">The json object.</param>
        /// <returns>Task&lt;AuthResponse&gt;.</returns>
        public async Task<AuthResponse> AuthUser(string URL, string jsonObject)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // jsonObject is already a string, so ToString returns it as is; the caller
                    // supplies the serialized request.
                    var content = new StringContent(jsonObject.ToString(), Encoding.UTF8, "application/json");
                    client.DefaultRequestHeaders.Add("ContentType", "application/json");

                    using (var response = await client.PostAsync(URL, content))
                    {
                        // Unlike the string-returning methods, any 2xx code counts as success
                        // here, since IsSuccessStatusCode covers 200 through 299.
                        if (response.IsSuccessStatusCode)
                        {
                            var result = await response.Content.ReadAsStringAsync();
                            var authResponse = JsonConvert.DeserializeObject<AuthResponse>(result);
                            // Copies Email into LoginType on every successful response, replacing
                            // whatever LoginType the server sent. If the body deserializes to
                            // null, this line throws and the catch returns null.
                            authResponse.LoginType = authResponse.Email;

                            return authResponse;
                        }
                        else
                        {
                            await _errorLog.PostErrorMessage(_contentRepository, "Unable to communicate with the server.", "AuthUser(string URL, string jsonObject) URL:" + URL + ",  Status code: " + (int)response.StatusCode);

                            // Null stands for both a non-success status and an exception, so the
                            // return value does not tell the two apart; only the error log does.
                            return null;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                await _errorLog.PostErrorMessage(_contentRepository, exception.Message, exception.StackTrace);

                return null;
            }
        }
        #endregion

        #region CheckUserStatus

        /// <summary>
        /// Checks the user status.
        /// </summary>
        /// <param name="URL">The URL.</param>
        /// <param name="jsonObject">The json object.</param>
        /// <returns>Task&lt;UserStatusResponse&gt;.</returns>
        public async Task<UserStatusResponse> CheckUserStatus(string URL, string jsonObject)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var content = new StringContent(jsonObject.ToString(), Encoding.UTF8, "application/json");
                    client.DefaultRequestHeaders.Add("ContentType", "application/json");
                    // Sends a User-Agent of "App" along with the custom ContentType header; no
                    // other method here sets User-Agent.
                    client.DefaultRequestHeaders.Add("User-Agent", "App");

                    using (var response = await client.PostAsync(URL, content))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            var result = await response.Content.ReadAsStringAsync();
                            // Returns whatever the body deserializes to, so an empty or "null"
                            // body gives null here rather than a sentinel response.
                            return JsonConvert.DeserializeObject<UserStatusResponse>(result);
                        }
                        else
                        {
                            await _errorLog.PostErrorMessage(_contentRepository, "Unable to communicate with the server.", "CheckUserStatus(string URL, string jsonObject) Status code: " + (int)response.StatusCode);

                            // A non-success status returns a response whose Permissions list holds
                            // the single sentinel "ServerProblem", so callers can tell it apart
                            // from the exception case below.
                            return new UserStatusResponse() { Permissions = new List<string>() { "ServerProblem" } };
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                await _errorLog.PostErrorMessage(_contentRepository, exception.Message, exception.StackTrace);

                // "ErrorCheckingConnection" marks an exception, such as a network failure or a
                // timeout, as opposed to a failing server status.
                return new UserStatusResponse() { Permissions = new List<string>() { "ErrorCheckingConnection" } };
            }
        }
        #endregion

        /// <summary>
        /// Gets the content.
        /// </summary>
        /// <param name="URL">The URL.</param>
        /// <param name="jsonObject">The json object.</param>
        /// <returns>Task&lt;System.String&gt;.</returns>
        public async Task<string> Get_Content(string URL, string jsonObject = "")
        {
            try
            {
                // Uses a plain HttpClient with the default handler and timeout, and sends a GET
                // request to URL.
                using (var client = new HttpClient())
                {
                    var content = new StringContent(jsonObject.ToString(), Encoding.UTF8, "application/json");
                    client.DefaultRequestHeaders.Add("ContentType", "application/json");

                    using (var response = await client.GetAsync(URL))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            // Any 2xx status returns the body text, which may be empty. Null means
                            // a non-success status or an exception.
                            return await response.Content.ReadAsStringAsync();
                        }
                        else
                        {
                            await _errorLog.PostErrorMessage(_contentRepository, "Unable to communicate with the server.", "GenericGetJsonRequest(string URL, string jsonObject = \"\"), Status code: " + (int)response.StatusCode);

                            return null;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                await _errorLog.PostErrorMessage(_contentRepository, exception.Message, exception.StackTrace);

                return null;
            }
        }
    }
}
