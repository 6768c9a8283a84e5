/*
 * Keeps the signed-in user's locally stored content records and profile in step with a server,
 * using the repository and two URLs read from application resources. New member records get
 * negative ids that count down from the smallest unsynced id. Upload gathers every local record
 * and the profile into one JSON request. Download deletes the user's local records and saves the
 * server's copy in their place. GetUserContentDataWhenNoContentExistsLocally runs a forced
 * download once, guarded by a flag kept in the repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Models.User;
using BRINOFEN.Base.Services.Interfaces;
using Newtonsoft.Json;
using Prism.Events;
using Xamarin.Forms;

namespace BRINOFEN.Base.Services.UserData
{
    public class VALMEMEXUserDataManager : BaseUserDataManager
    {
        /// <summary>
        /// Only a record with a null Id whose current user has login type "member" (compared
        /// case-insensitively via ToLower) gets a generated negative id. Any other record is saved
        /// with the Id it already has, including null.
        /// </summary>
        public async Task SaveUserContent(UserContent userContent)
        {
            var currentUser = _contentRepository.GetCurrentUser();
            if (userContent.Id == null && currentUser.LoginType.ToLower() == "member")
            {
                var nextAvailableId = await GetNextNegativeIdForNewRecord(userContent.UserId);
                userContent.Id = nextAvailableId.ToString();
            }
          
            _contentRepository.SaveUserContent(userContent);
        }

        /// <summary>
        /// Returns one below the smallest numeric id among the user's unsynced new records. For ids
        /// "-1", "-3" and "x", "x" is skipped, the minimum is -3 and the result is -4. With a null
        /// or empty list the result is -1.
        /// </summary>
        async Task<int> GetNextNegativeIdForNewRecord(string userId)
        {
            var allUnsyncedRecordsForUser = await _contentRepository.GetAllUnsyncedNewUserContentRecords(userId);
            if (allUnsyncedRecordsForUser != null && allUnsyncedRecordsForUser.Count > 0)
            {
                try
                {
                    // If no id is numeric, Min over an empty sequence throws, and the catch
                    // returns -100.
                    return allUnsyncedRecordsForUser.Where(x => IsNumericId(x.Id))
                                                    .Select(x => int.Parse(x.Id))
                                                    .Min() - 1;
                }
                catch (Exception)
                {
                    return -100;
                }
            }
            else
            {
                return -1;
            }
        }
     
        /// <summary>
        /// Offline, this returns an error string and sends nothing. Otherwise the reply string from
        /// HttpService is returned as it stands, and the login type goes with the payload.
        /// </summary>
        public async Task<string> UpdateUserContentDataAtServer()
        {
            if (!NetworkService.CheckNetworkStatus())
            {
                return "Error: No internet connection";
            }
            // GetUserContentData parses every record Id with int.Parse, so a non-numeric Id throws
            // here and nothing is sent.
            UserContentDataRequestModel userContentDataForServer = await GetUserContentData();
            var currentUser = _contentRepository.GetCurrentUser();
            return await new HttpService(_errorLog,this._contentRepository).SendUserDataModelToServer(_pushUserContentToServer,currentUser.LoginType, JsonConvert.SerializeObject(userContentDataForServer));
        }

        /// <summary>
        /// The flag only matters when the server reply is blank. In that case a forced download
        /// deletes all local content for the current user, and a normal download leaves it alone.
        /// </summary>
        public async Task GetUserContentFromServer(bool isCalledFromForceCPDDataDownload = false)
        {
            if (!NetworkService.CheckNetworkStatus())
            {
                return;
            }
            var currentUserId = _contentRepository.GetCurrentUserId();
            // The previous user id goes to the server with the current one, as DeprecatedUserId.
            var deprecatedUserId = _contentRepository.GetPreviousUserId();
            if (currentUserId == null)
            {
                return;
            }
            var data = new UserInfoRequestModel
                           {
                               AppId = (string)Application.Current.Resources["RootParentId"],
                               UserId = currentUserId,
                               DeprecatedUserId = deprecatedUserId
                           };
            var dataAsString = JsonConvert.SerializeObject(data);
            var userContentresult = await new HttpService(_errorLog,this._contentRepository).GetUserDataModelFromServer(_getUserContentFromServer, dataAsString);
            if (string.IsNullOrWhiteSpace(userContentresult))
            {
                if (isCalledFromForceCPDDataDownload)
                {
                    CleanupAllCurrentUserContent();
                }
                return;
            }
            // StoreUserContent is async void, so it is not awaited. This method can complete while
            // the profile update inside it is still running.
            StoreUserContent(userContentresult);
        }

        /// <summary>
        /// The flag is set after any return from the download, including the early return when
        /// offline. Once set, later calls skip the download.
        /// </summary>
        public async Task GetUserContentDataWhenNoContentExistsLocally()
        {
            if (_contentRepository.HasForcedUserContentDownloadOnInitialStart())
            {
                return;
            }
            await GetUserContentFromServer(true);
            _contentRepository.SetHasForcedUserContentDownloadOnInitialStart(true);
        }

        /// <summary>
        /// Replies that start with "Error: " leave local data as it is. The JSON is parsed before
        /// anything is deleted, so a parse failure keeps local records. An exception partway
        /// through the save loop is swallowed, and local content is then left only partly replaced.
        /// </summary>
        async void StoreUserContent(string userContentresult)
        {
            // An "Error: " reply from HttpService is treated as a failure, and local data is then
            // left as it is.
            if (!string.IsNullOrWhiteSpace(userContentresult) && !userContentresult.StartsWith("Error: "))
            {
                try
                {
                    TimeStampedUserContent allUserContent = JsonConvert.DeserializeObject<TimeStampedUserContent>(userContentresult);
                    //clean out all current user content before updating with data from server
                    CleanupAllCurrentUserContent();
                    //SYNC - set current user id here
                    var currentUserId = _contentRepository.GetCurrentUserId();
                    foreach (var cpdContent in allUserContent.UserContentData)
                    {
                        // A UserId longer than 80 characters is replaced with the current user id
                        // before saving.
                        if (cpdContent.UserId?.Length > 80)
                        {
                            //data from older webservice
                            cpdContent.UserId = currentUserId;
                        }
                        // UpdateDate is written with seven fractional-second digits, so
                        // DateTime.Parse in GetUserContentData reads back the full stored
                        // precision.
                        var userContent = new UserContent
                            {
                                Id = cpdContent.Id.ToString(),
                                ArticleId = cpdContent.ArticleId.ToString(),
                                CpdGuid = cpdContent.CpdGuid.ToString(),
                                Name = cpdContent.Name,
                                UserId = cpdContent.UserId,
                                UpdateDate = cpdContent.UpdateDate.ToString("yyyy-MM-dd HH:mm:ss.fffffff"),
                                ContentType = cpdContent.ContentType,
                                Content = JsonConvert.SerializeObject(cpdContent.Content)
                            };
                        
                        _contentRepository.SaveUserContent(userContent);
                    }
                    // Each profile field is overwritten from the server, null values included. A
                    // missing DateOfRegistration becomes default(DateTime), which is
                    // DateTime.MinValue.
                    if (allUserContent.UserInformation != null)
                    {
                        //adding lms user info
                        var appUser = await _contentRepository.GetCurrentUserAsync();
                        appUser.Name = allUserContent.UserInformation.Name;
                        appUser.ValmemexMembershipId = allUserContent.UserInformation.VALMEMEXMembershipNumber;
                        appUser.GphcNumber = allUserContent.UserInformation.GPhCRegistrationNumber;
                        appUser.PracticeArea = allUserContent.UserInformation.AreaOfPractice;
                        appUser.RegisteredDateTime = allUserContent.UserInformation.DateOfRegistration.GetValueOrDefault();
                        appUser.Location = allUserContent.UserInformation.Location;
                        appUser.UserEmail = allUserContent.UserInformation.Email;
                        appUser.VALMEMEXUserId = allUserContent.UserInformation.VALMEMEXUserId;
                        _contentRepository.SaveUserInfo(appUser);
                    }
                }
                catch (Exception)
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Builds the upload request from the current user's records and profile. Blank ArticleId
        /// or CpdGuid strings map to Guid.Empty, and a non-blank invalid GUID makes Guid.Parse
        /// throw. Each record's Deleted flag is carried over. The request Id is always "-1".
        /// </summary>
        async Task<UserContentDataRequestModel> GetUserContentData()
        {
           
            var user = await _contentRepository.GetCurrentUserAsync();
            var allUserContent = _contentRepository.GetUserContentForUserId(user.Id);
            var userInformation = new UserInformation
            {
                Name = user.Name,
                VALMEMEXMembershipNumber = user.ValmemexMembershipId,
                GPhCRegistrationNumber = user.GphcNumber,
                AreaOfPractice = user.PracticeArea,
                DateOfRegistration = new DateTime?(user.RegisteredDateTime),
                Location = user.Location,
                Email = user.UserEmail,
                VALMEMEXUserId = user.VALMEMEXUserId
            };
            var listOfUserContent = new List<UserContentModel>();
            foreach (var userContent in allUserContent)
            {
                var userContentModel = new UserContentModel
                {
                    Id = int.Parse(userContent.Id),
                    Deleted = userContent.Deleted,
                    ArticleId = (string.IsNullOrWhiteSpace(userContent.ArticleId)
                                              ? Guid.Empty
                                              : Guid.Parse(userContent.ArticleId)),
                    CpdGuid = (string.IsNullOrWhiteSpace(userContent.CpdGuid)
                                            ? Guid.Empty
                                            : Guid.Parse(userContent.CpdGuid)),
                    Content = userContent.Content,
                    UserId = userContent.UserId,
                    Name = userContent.Name,
                    UpdateDate = DateTime.Parse(userContent.UpdateDate), 
                    ContentType = userContent.ContentType
                };
                listOfUserContent.Add(userContentModel);
            }
            return new UserContentDataRequestModel
            {
                Id = "-1",
                AppId = (string)Application.Current.Resources["RootParentId"],
                AppVersion = _contentRepository.GetCurrentDBVersion(),
                ClientTimeStamp = _contentRepository.GetUserContentTimeStampForUserId(user.Id),
                Email = user.UserEmail,
                UserId = user.Id,
                UserContent = listOfUserContent,
                UserInfo = userInformation
            };
        }

        private readonly Repository _contentRepository;
        private readonly IErrorLog _errorLog;
        /// <summary>
        /// Both endpoint URLs are read from application resources once, when the manager is
        /// constructed.
        /// </summary>
        private readonly string _getUserContentFromServer = (string)Application.Current.Resources["GetUserContentUrl"];
        private readonly string _pushUserContentToServer = (string)Application.Current.Resources["PushUserContentUrl"];

        /// <summary>
        /// The repository and error log are kept in this class's own fields as well as being passed
        /// to the base class.
        /// </summary>
        public VALMEMEXUserDataManager(Repository contentRepository, IEventAggregator eventAggregator, IErrorLog errorLog)
            : base(contentRepository, eventAggregator, errorLog)
        {
            _contentRepository = contentRepository;
            _errorLog = errorLog;
        }

        /// <summary>
        /// Deletes every local record of the signed-in user, so the server's copy replaces them.
        /// </summary>
        void CleanupAllCurrentUserContent()
        {
            // With no current user, no records are deleted.
            var currentUserId = _contentRepository.GetCurrentUserId();
            if (currentUserId == null)
            {
                return;
            }
            _contentRepository.DeleteAllUserContent(_contentRepository.GetUserContentForUserId(currentUserId));
        }

        /// <summary>
        /// True for any string int.TryParse accepts, such as "-5". It is false for null, blank
        /// strings, non-numeric text, and numbers outside the int range.
        /// </summary>
        static bool IsNumericId(string id)
        {
            return int.TryParse(id, out _);
        }
    }
}
