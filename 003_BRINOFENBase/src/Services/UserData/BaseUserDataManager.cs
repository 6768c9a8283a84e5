/*
 * Keeps the signed-in user's saved content and profile in step with the server.
 * CheckAndSyncUserData asks CheckLocalUserDataState whether local data is older, newer or current.
 * That check weighs the local timestamp against the server's answer. It then either downloads
 * content through GetUserContentFromServer and StoreUserContent, or uploads it through
 * UploadUserContentToServer, which builds its payload with GetUserContentData. The repository is
 * the shared store for the current user id, per-user timestamps, content rows and the user record,
 * and every HTTP call goes through a fresh HttpService.
 */
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Models.User;
using Newtonsoft.Json;
using PCLStorage;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace BRINOFEN.Base.Services.UserData
{
    public partial class BaseUserDataManager
    {
        /// <summary>
        /// Source of the current user id, the per-user content timestamp, the stored content rows
        /// and the user record; both download and upload read and write through it.
        /// </summary>
        private readonly Repository _contentRepository;
        private readonly Prism.Events.IEventAggregator _eventAggregator;
        private readonly IErrorLog _errorLog;

        /// <summary>
        /// Endpoint URLs are read from application resources when the instance is built, so
        /// Application.Current and these resource keys must already be available at that point.
        /// </summary>
        private readonly string _compareUserContentVersionsUrl = (string)Application.Current.Resources["CompareUserContentVersionsUrl"];
        private readonly string _getUserContentFromServer = (string)Application.Current.Resources["GetUserContentUrl"];
        private readonly string _pushUserContentToServer = (string)Application.Current.Resources["PushUserContentUrl"];
        private readonly string _exportSummaryUrl = (string)Application.Current.Resources["ExportSummaryUrl"];

        /// <summary>
        /// Builds its own ErrorLog over the same repository; the event aggregator stays null with
        /// this constructor.
        /// </summary>
        public BaseUserDataManager(Repository contentRepository)
        {
            _contentRepository = contentRepository;
            _errorLog = new ErrorLog(contentRepository);
        }

        /// <summary>
        /// Takes every dependency from the caller, for use with dependency injection.
        /// </summary>
        public BaseUserDataManager(Repository contentRepository, Prism.Events.IEventAggregator eventAggregator, IErrorLog errorLog)
        {
            _contentRepository = contentRepository;
            _eventAggregator = eventAggregator;
            _errorLog = errorLog;
        }

#region Sync User Data

#region Check User Data State
        /// <summary>
        /// async void, so callers cannot await it; a failure anywhere in the sync, the fetch or
        /// upload it awaits included, is logged through the error log and the next call tries again.
        /// </summary>
        public async void CheckAndSyncUserData()
        {
            try
            {
                // Sync is skipped while the migration flag is set; if the key is absent, sync goes
                // ahead.
                if (Application.Current.Properties.ContainsKey("IsDataMigrationInProgress") && (bool)Application.Current.Properties["IsDataMigrationInProgress"])
                {
                    return;
                }

                LocalUserDataState localUserDataState = await CheckLocalUserDataState();

                if (localUserDataState == LocalUserDataState.UserNotLoggedIn ||
                    localUserDataState == LocalUserDataState.UpToDate)
                {
                    return;
                }

                // An Older state pulls server data down; Newer pushes local data up. Any other
                // value, such as an undefined number cast from the server reply, does nothing.
                if (localUserDataState == LocalUserDataState.Older)
                {
                    await GetUserContentFromServer(false);
                }

                else if (localUserDataState == LocalUserDataState.Newer)
                {
                    await UploadUserContentToServer();
                }
            }
            catch (Exception ex)
            {
                await _errorLog.LogError(ex);
            }
        }

        /// <summary>
        /// The checks run in order: signed-in user, local timestamp, network, server comparison.
        /// With no local timestamp the result is Older even when offline. GetUserContentFromServer
        /// then does its own network check and returns without a download. Offline with local data
        /// counts as UpToDate, so nothing is attempted.
        /// </summary>
        private async Task<LocalUserDataState> CheckLocalUserDataState()
        {
            string userId = _contentRepository.GetCurrentUserId();

            // User not logged in
            if (string.IsNullOrWhiteSpace(userId))
            {
                return LocalUserDataState.UserNotLoggedIn;
            }

            string timeStamp = _contentRepository.GetUserContentTimeStampForUserId(userId);


            // User has no data in phone so Older
            if (string.IsNullOrWhiteSpace(timeStamp))
            {
                return LocalUserDataState.Older;
            }

            if (!NetworkService.CheckNetworkStatus())
            {
                return LocalUserDataState.UpToDate;
            }

            HttpService httpService = new HttpService(_errorLog, _contentRepository);
            // The server compares the local timestamp for this user and answers with the state as
            // integer text.
            string result = await httpService.GetUserDataState(_compareUserContentVersionsUrl, userId, timeStamp);

            int parsedvalue;

            // A reply that is not an integer, such as an error message, falls back to UpToDate, so
            // the sync stops quietly.
            if (int.TryParse(result, out parsedvalue))
            {
                // The cast does not check the range, so a number with no matching enum member is
                // passed through unchanged.
                return (LocalUserDataState)parsedvalue;
            }

            return LocalUserDataState.UpToDate;
        }
        #endregion

        #region Get User Data From Server
        private async Task GetUserContentFromServer(bool isForced)
        {
            if (!NetworkService.CheckNetworkStatus())
            {
                return;
            }

            string userId = _contentRepository.GetCurrentUserId();
            // The request names the app through the RootParentId resource and the current user id.
            string model = JsonConvert.SerializeObject(new UserInfoRequestModel() { AppId = (string)Application.Current.Resources["RootParentId"], UserId = userId });

            HttpService httpService = new HttpService(_errorLog, _contentRepository);
            string userContentresult = await httpService.GetUserDataModelFromServer(_getUserContentFromServer, model);
            
            if (!string.IsNullOrWhiteSpace(userContentresult))
            {
                // StoreUserContent is async void and runs synchronously up to its first await. The
                // content rows are saved before this returns, but the profile update may finish
                // later, and its errors never reach the caller.
                StoreUserContent(userContentresult);
            }
        }

        /// <summary>
        /// Takes the raw server JSON; empty or blank text, or an "Error: " reply from HttpService,
        /// is dropped without touching local storage.
        /// </summary>
        private async void StoreUserContent(string userContentresult)
        {
            if (string.IsNullOrWhiteSpace(userContentresult) || userContentresult.StartsWith("Error: "))
            {
                return;
            }

            try
            {
                // Each server item becomes a local row. Ids become strings, Content is stored as
                // serialized JSON text, and UpdateDate is written with seven fractional-second
                // digits, which DateTime.Parse reads back in GetUserContentData.
                TimeStampedUserContent model = JsonConvert.DeserializeObject<TimeStampedUserContent>(userContentresult);

                string userId = _contentRepository.GetCurrentUserId();
                foreach (var item in model.UserContentData)
                {
                    UserContent userContent = new UserContent()
                    {
                        Id = item.Id.ToString(),
                        ArticleId = item.ArticleId.ToString(),
                        Name = item.Name,
                        Deleted = item.Deleted,
                        UserId = item.UserId,
                        UpdateDate = item.UpdateDate.ToString("yyyy-MM-dd HH:mm:ss.fffffff"),
                        ContentType = item.ContentType,
                        Content = JsonConvert.SerializeObject(item.Content)
                    };

                    // Rows are saved one at a time. If a later step throws, the rows already saved
                    // stay saved and the rest are dropped by the catch below.
                    _contentRepository.SaveUserContent(userContent);

                }

                // Server profile fields overwrite the local user. A null CPDYear or ActiveCPDYear
                // keeps the local value, and a missing DateOfRegistration becomes the default
                // DateTime.
                if (model.UserInformation != null)
                {
                    AppUser appUser = await _contentRepository.GetCurrentUserAsync();

                    appUser.Name = model.UserInformation.Name;
                    appUser.ValmemexMembershipId = model.UserInformation.VALMEMEXMembershipNumber;
                    appUser.GphcNumber = model.UserInformation.GPhCRegistrationNumber;
                    appUser.PracticeArea = model.UserInformation.AreaOfPractice;
                    appUser.RegisteredDateTime = model.UserInformation.DateOfRegistration.GetValueOrDefault();
                    appUser.Location = model.UserInformation.Location;
                    appUser.UserEmail = model.UserInformation.Email;
                    appUser.CPDYear = model.UserInformation.CPDYear ?? appUser.CPDYear;
                    appUser.ActiveCPDYear = model.UserInformation.ActiveCPDYear ?? appUser.ActiveCPDYear;
                    _contentRepository.SaveUserInfo(appUser);
                }
                model = null;

            }
            catch (Exception)
            {

            }
        }
        #endregion

        #region Push User Data To Server
        /// <summary>
        /// When offline, this returns an "Error: " string instead of throwing; otherwise it returns
        /// the server's reply text. The user's LoginType is sent along with the serialized payload.
        /// </summary>
        public async Task<string> UploadUserContentToServer()
        {
            if (!NetworkService.CheckNetworkStatus())
            {
                return "Error: No internet connection";
            }
            else
            {
                UserContentDataRequestModel userContentDataRequestModel = await GetUserContentData();
                AppUser user = await _contentRepository.GetCurrentUserAsync();
                HttpService httpService = new HttpService(_errorLog, _contentRepository);
                return await httpService.SendUserDataModelToServer(_pushUserContentToServer, user.LoginType, JsonConvert.SerializeObject(userContentDataRequestModel));
            }
        }


        /// <summary>
        /// Returns null when there is no current user. Otherwise it turns every stored row for that
        /// user, deleted ones included, into upload models, with the profile alongside.
        /// </summary>
        internal async Task<UserContentDataRequestModel> GetUserContentData()
        {
            AppUser user = await _contentRepository.GetCurrentUserAsync();

            if (user == null)
            {
                return null;
            }

            List<UserContent> clientUserContent = _contentRepository.GetUserContentForUserId(user.Id);

            UserInformation userInformation = new UserInformation()
            {
                Name = user.Name,
                VALMEMEXMembershipNumber = user.ValmemexMembershipId,
                GPhCRegistrationNumber = user.GphcNumber,
                AreaOfPractice = user.PracticeArea,
                DateOfRegistration = user.RegisteredDateTime,
                Location = user.Location,
                Email = user.UserEmail,
                VALMEMEXUserId = user.VALMEMEXUserId,
                CPDYear = user.CPDYear,
                ActiveCPDYear = user.ActiveCPDYear
            };

            List<UserContentModel> serverUserContent = new List<UserContentModel>();

            foreach (var item in clientUserContent)
            {
                UserContentModel userContentModel = new UserContentModel()
                {
                    Id = int.Parse(item.Id),
                    ArticleId = string.IsNullOrWhiteSpace(item.ArticleId) ? new Guid() : Guid.Parse(item.ArticleId),
                    CpdGuid = string.IsNullOrWhiteSpace(item.CpdGuid) ? new Guid() : Guid.Parse(item.CpdGuid),
                    Content = item.Content,
                    UserId = item.UserId,
                    Name = item.Name,
                    UpdateDate = DateTime.Parse(item.UpdateDate),
                    ContentType = item.ContentType,                        
                    Deleted = item.Deleted
                };


                serverUserContent.Add(userContentModel);
            }


            UserContentDataRequestModel uploadModel = new UserContentDataRequestModel()
            {
                AppId = (string)Application.Current.Resources["RootParentId"],
                AppVersion = _contentRepository.GetCurrentDBVersion(),
                ClientTimeStamp = _contentRepository.GetUserContentTimeStampForUserId(user.Id),
                Email = user.UserEmail,
                UserId = user.Id,
                UserContent = serverUserContent,
                UserInfo = userInformation
            };

            return uploadModel;
        }
        #endregion

        #region User Activity
        /// <summary>
        /// Posts the caller's JSON unchanged to the export summary endpoint and returns the reply.
        /// Unlike the sync methods, it does not check the network first.
        /// </summary>
        public async Task<string> SendUserActivity(string json)
        {
            HttpService httpService = new HttpService(_errorLog, _contentRepository);
            return await httpService.SendUserReport(_exportSummaryUrl, json);
        }
        #endregion
        #endregion

    }
}
