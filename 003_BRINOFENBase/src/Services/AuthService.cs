/*
 * Sends login credentials to the auth endpoint and asks the user-status endpoint about an existing
 * user. Both URLs are read from the application's resource dictionary when the service is built.
 * AuthenticateAndAuthorizeUser packs the two credentials and the current database version into
 * JSON and passes it to a new HttpService. CheckUserStatus builds a path-style URL from the id and
 * token and parses the reply. A private helper maps publication ids to permission names through
 * pairs of resource keys.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using BRINOFEN.Base.Models.Auth;
using BRINOFEN.Base.Services.Interfaces;
using Newtonsoft.Json;
using Prism.Events;
using Xamarin.Essentials;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

namespace BRINOFEN.Base.Services
{
    public partial class AuthService : IAuthService
    {
        /// <summary>
        /// Passed to each HttpService created per call, and supplies the database version sent with
        /// every login request.
        /// </summary>
        private readonly Repository _contentRepository;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Only the five-argument constructor sets the navigation and dialog services; the
        /// three-argument constructor leaves both null.
        /// </summary>
        private readonly INavigationService _navigationService;
        private readonly IPageDialogService _dialogService;
        private readonly IErrorLog _errorLog;
        /// <summary>
        /// Field initializers run before either constructor body, so Application.Current and its
        /// resources must already exist when the service is constructed.
        /// </summary>
        string API_AUTH_URL = (string)Application.Current.Resources["AUTH_URL"];
        string API_AUTH_USER_STATUS_URL = (string)Application.Current.Resources["AUTH_USER_STATUS_URL"];

        public AuthService(Repository contentRepository,
                           IEventAggregator eventAggregator,
                           IErrorLog errorLog)
        {
            _contentRepository = contentRepository;
            _eventAggregator = eventAggregator;
            _errorLog = errorLog;
        }

        public AuthService(Repository contentRepository,
                           IEventAggregator eventAggregator,
                           INavigationService navigationService,
                           IPageDialogService dialogService,
                           IErrorLog errorLog)
        {
            _contentRepository = contentRepository;
            _eventAggregator = eventAggregator;
            _navigationService = navigationService;
            _dialogService = dialogService;
            _errorLog = errorLog;
        }

        /// <summary>
        /// There is no try/catch here. A failure while building the request, such as from
        /// GetCurrentDBVersion, or inside AuthUser reaches the caller, because the HttpService task
        /// is returned without being awaited.
        /// </summary>
        public Task<AuthResponse> AuthenticateAndAuthorizeUser(string credentialOne, string credentialTwo)
        {
            // Create our auth request and serialize it into json
            var authRequest = new AuthRequest
            {
                CredentialOne = credentialOne,
                CredentialTwo = credentialTwo,
                Version = _contentRepository.GetCurrentDBVersion().ToString()
            };

            var authJson = JsonConvert.SerializeObject(authRequest);

            // A fresh HttpService is made per call, sharing this service's error log and
            // repository.
            var httpService = new HttpService(_errorLog, _contentRepository);
            // Get our auth response from the server
            return httpService.AuthUser(API_AUTH_URL, authJson);
        }

        /// <summary>
        /// Never returns null. A blank id, the id "anonymous", a null parse result or any thrown
        /// exception all fall through to a new, empty UserStatusResponse.
        /// </summary>
        public async Task<UserStatusResponse> CheckUserStatus(string id, string userToken)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(id) && id != "anonymous")
                {
                    var httpService = new HttpService(_errorLog, _contentRepository);
                    // Example: id abc and token xyz append user_id/abc/token/xyz to the base URL,
                    // so the resource URL must end with a separator for the path to join. Neither
                    // value is URL-encoded.
                    var userStatusJson = await httpService.Get_Content(API_AUTH_USER_STATUS_URL + "user_id/" + id + "/token/" + userToken);
                    var userStatus = JsonConvert.DeserializeObject<UserStatusResponse>(userStatusJson);
                    if (userStatus != null)
                        return userStatus;
                }
            }
            catch (Exception e)
            {
                // The error is logged and swallowed so the caller still receives the empty
                // fallback below.
                await _errorLog.LogError(e);
            }

            return new UserStatusResponse();
        }

        /// <summary>
        /// Thin async wrapper that awaits CheckAuthenticationBeforeNavigation for the node id and
        /// returns its result unchanged.
        /// </summary>
        public async Task<bool> HandleUserAuthorizationAsync(string nodeId)
        {
            return await CheckAuthenticationBeforeNavigation(nodeId);
        }

        /// <summary>
        /// Compares the id with five resource-held node ids in order and returns the
        /// permission-name resource paired with the first match. It returns an empty string when
        /// none match. Example: an id equal to the NodeId_3 resource yields the
        /// NodeId_3_PermissionName resource. The resources are read again on every call.
        /// </summary>
        private string GetPermissionListPublicationNameForId(string publicationId)
        {
            switch (publicationId)
            {
                case var _ when publicationId == (string)Application.Current.Resources["NodeId_1"]:
                    return (string)Application.Current.Resources["NodeId_1_PermissionName"];
                case var _ when publicationId == (string)Application.Current.Resources["NodeId_2"]:
                    return (string)Application.Current.Resources["NodeId_2_PermissionName"];
                case var _ when publicationId == (string)Application.Current.Resources["NodeId_3"]:
                    return (string)Application.Current.Resources["NodeId_3_PermissionName"];
                case var _ when publicationId == (string)Application.Current.Resources["NodeId_4"]:
                    return (string)Application.Current.Resources["NodeId_4_PermissionName"];
                case var _ when publicationId == (string)Application.Current.Resources["NodeId_5"]:
                    return (string)Application.Current.Resources["NodeId_5_PermissionName"];
                default:
                    return string.Empty;
            }
        }
    }
}
