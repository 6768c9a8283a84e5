/*
 * Drives a sign-in page hosted in a web view for another app variant. While the page loads, a
 * 10-second timer steps the loader message through three stages. The web view's navigation
 * callbacks update SourceUrl and then swap the progress indicator for the content. When a user id
 * is pulled from loaded text by CheckUserValidationSecret or CheckUserValidationSecretSSO, a
 * minimal AuthResponse is built and passed to SaveNewUserData. SaveNewUserData stores the user,
 * reseeds data, saves auto-submitting HTML forms for two platforms, publishes the login events and
 * logs analytics.
 */
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using BRINOFEN.Base.Models.Auth;
using System.Collections.Generic;
using Prism.Events;
using Xamarin.Forms;
using BRINOFEN.Base.Events;
using System;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Linq;
using System.Net;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;

namespace BRINOFEN.Base.ViewModels.Auxiliary.LoginPages
{
    public partial class TalraRenLoginPageViewModel : BaseLoginPageViewModel
    {
        private readonly IErrorLog _errorLog;
        private readonly IPageDialogService _dialogService;
        /// <summary>
        /// Starts as true so the progress indicator shows until DoWebViewNavigated turns it off.
        /// </summary>
        private bool _showProgress = true;
        bool _showContent;
        public bool ShowProgress
        {
            get
            {
                return _showProgress;
            }
            set
            {
                SetProperty(ref _showProgress, value);
            }
        }

        public bool ShowContent
        {
            get
            {
                return _showContent;
            }
            set
            {
                SetProperty(ref _showContent, value);
            }
        }

        string _sourceUrl;
        public string SourceUrl
        {
            get
            {
                return _sourceUrl;
            }
            set
            {
                SetProperty(ref _sourceUrl, value);
            }
        }

        string _loaderMessage;
        public string LoaderMessage
        {
            get
            {
                return _loaderMessage;
            }
            set
            {
                SetProperty(ref _loaderMessage, value);
            }
        }

        public TalraRenLoginPageViewModel(INavigationService navigationService, Repository contentRepository, IEventAggregator eventAggregator, BRINOFEN.Base.Services.Interfaces.IAnalytics analytics, BRINOFEN.Base.Services.Interfaces.INetworkService networkService, IPageDialogService dialogService, IErrorLog errorLog)
            : base(navigationService, contentRepository, eventAggregator, analytics, networkService, dialogService, errorLog)
        {
            _errorLog = errorLog;
            _dialogService = dialogService;
            SendEmail = new DelegateCommand<string>(DoSendEmail);
            CallNumber = new DelegateCommand<string>(DoCallNumber);
        }

		public DelegateCommand<string> SendEmail { get; set; }

        public DelegateCommand<string> CallNumber { get; set; }

        public override void OnNavigatingTo(INavigationParameters parameters)
        {
            try
            {
                LoaderMessage = "Loading...";
                int iterations = 0;
                // The callback first runs 10 seconds after start and repeats while it returns
                // true. At 10 s it keeps "Loading...", at 20 s it shows the waiting message, and
                // at 30 s the problem message. At 40 s it resets the counter and returns false,
                // which stops the timer. Nothing here stops it earlier, so it runs all four ticks
                // even after the content is shown.
                Device.StartTimer(new TimeSpan(0, 0, 10),  () =>
                {
                    if (iterations == 0)
                    {
                        LoaderMessage = "Loading...";
                        iterations++;
                        return true;
                    }

                    if (iterations == 1)
                    {
                        LoaderMessage = "We’re working on connecting you to this service. Please wait…";
                        iterations++;
                        return true;
                    }

                    if (iterations == 2)
                    {
                        LoaderMessage = "We seem to be having problems connecting you to this service. Please continue waiting or try again shortly.";
                        iterations++;
                        return true;
                    }
                    iterations = 0;
                    return false;

				});
            }
            catch (Exception) 
			{
			}
        }

		/// <summary>
		/// Runs the same sequence as the other login variant's save, but inside a try, so any
		/// failure ends the method without reaching the caller.
		/// </summary>
		public override async void SaveNewUserData(AuthResponse authResponse, UserStatusResponse userStatus)
        {
            try
            {
                await _contentRepository.InsertOrUpdateSettingsData("CurrentUser", authResponse);
                await _contentRepository.SeedUserFormsData(((Dictionary<string, object>)Application.Current.Properties)["JsonResponses"] as Dictionary<KeyValuePair<string, string>, string>);

                if (authResponse != null)
                {
                    ((Dictionary<string, object>)Application.Current.Properties)["CurrentUser"] = authResponse;
                }

                _contentRepository.RemoveFormResponse();
                await _contentRepository.SeedResponsesToTheDb();

                _contentRepository.RemoveLearningPath();
                await _contentRepository.SeedLearningPathToDb();

                // The minimal status built by the validation methods has an empty Features list,
                // so this call writes nothing for them.
                StoreSSOLinks(userStatus.Features);

				SSOUrlBase url = new SSOUrlBase();
				// HtmlEncode escapes quotes and angle brackets so the id, email and URLs stay
				// inside their attribute values; a double quote, for example, becomes &quot;.
				// authResponse is dereferenced here, so a null response throws and the catch below
				// ends the save.
				var encodedUserId = WebUtility.HtmlEncode(authResponse.UserId);
				var encodedUserEmail = WebUtility.HtmlEncode(((Dictionary<string, object>)Application.Current.Properties)["UserName"] as string);
				var encodedPldUrl = WebUtility.HtmlEncode((string)Application.Current.Resources["pldUrl"]);
				var encodedPdpUrl = WebUtility.HtmlEncode((string)Application.Current.Resources["pdpUrl"]);
				// Each form posts UserID, Platform and UserEmail to its URL and submits itself
				// from the body's onLoad handler. Loading the stored HTML in a web view therefore
				// performs the POST without any user action. The two pages differ only in form id,
				// function name, target URL and Platform value.
				url.pld_url_token_part1 = "<html lang=\"en\"><body onLoad=\"javascript:pld_url_token_part1()\"><form id=\"pldfrm1\" method=\"post\" action=\"" + encodedPldUrl + "\">User id: <input name=\"UserID\" id=\"txtUserId\" type=\"text\" value=\"" + encodedUserId + "\">Platform: <input name=\"Platform\" id=\"txtPlatform\" type=\"text\" value=\"PLD\"><input name=\"UserEmail\" id=\"txtUserEmail\" type=\"text\" value=\"" + encodedUserEmail + "\"></form><script type=\"text/javascript\">function pld_url_token_part1() {document.getElementById(\"pldfrm1\").submit();}</script></body></html>";
				url.pdp_url_token_part1 = "<html lang=\"en\"><body onLoad=\"javascript:pdp_url_token_part1()\"><form id=\"pdpfrm1\" method=\"post\" action=\"" + encodedPdpUrl + "\">User id: <input name=\"UserID\" id=\"txtUserId\" type=\"text\" value=\"" + encodedUserId + "\">Platform: <input name=\"Platform\" id=\"txtPlatform\" type=\"text\" value=\"PDP\"><input name=\"UserEmail\" id=\"txtUserEmail\" type=\"text\" value=\"" + encodedUserEmail + "\"></form><script type=\"text/javascript\">function pdp_url_token_part1() {document.getElementById(\"pdpfrm1\").submit();}</script></body></html>";
				// The header goes into the same settings object, which is stored under the key
				// held in the "UserAccessToken" resource.
				url.highwire_url_token_header = (string)Application.Current.Resources["HighwireHeader"];

				await _contentRepository.InsertOrUpdateSettingsData((string)Application.Current.Resources["UserAccessToken"], url);

                _containerRegistry.RegisterInstance(_contentRepository);

                _eventAggregator.GetEvent<LoginNotify>().Publish();

                await DoLocationFrequencyCheck();

				_eventAggregator.GetEvent<NotifyDataSeeding>().Publish();

				_errorLog.PerformStackCleanup();
                _errorLog.MarkUpToDate();

				_analytics.UpdateLoginId(false);

				string currentUser = string.Empty;
				// Reads the id back from stored settings, the same way as the other login variant.
				// If nothing is stored, an empty id goes to analytics.
				var userSettings = await _contentRepository.GetSettingsData(MagicStrings.CURRENT_USER);
				if (userSettings != null)
				{
					var currentLoggedInUser = JsonConvert.DeserializeObject<AuthResponse>(userSettings.Value);
					currentUser = currentLoggedInUser.UserId;
				}

				var currentSystemProperties = _analytics.SystemProperties(currentUser);
				await _analytics.TrackAnalyticEvent(AnalyticsConstants.LOGIN_EVENT_ID, AnalyticsConstants.LOGIN_EVENT_NAME, currentSystemProperties, false);
            }
            catch (Exception)
            {
                // Callers cannot catch what this async void method throws, so a failed save
                // ends here.
            }
		}

		/// <summary>
		/// Reads only the first feature, as JSON for a Platforms object, and saves its
		/// securityinstitute, pdp and pld values under their resource keys with INSERT OR REPLACE.
		/// Invalid JSON throws, and SaveNewUserData's catch absorbs it. A JSON null makes platforms
		/// null, so the first insert throws.
		/// </summary>
		void StoreSSOLinks(List<string> features)
        {
            if (features == null || features.Count == 0)
            {
                return;
            }

            var platforms = JsonConvert.DeserializeObject<Platforms>(features.FirstOrDefault());
               
			var insertSecurityInstituteKey = "INSERT OR REPLACE INTO Settings ([Key], [Value]) VALUES('" + EscapeSqlLiteral((string)Application.Current.Resources["securityinstitutePlatformKey"]) + "', '" + EscapeSqlLiteral(platforms.securityinstitute) + "')";
			_contentRepository.ExecuteSQLCommand(insertSecurityInstituteKey);

			var insertPDPKey = "INSERT OR REPLACE INTO Settings ([Key], [Value]) VALUES('" + EscapeSqlLiteral((string)Application.Current.Resources["pdpPlatformKey"]) + "', '" + EscapeSqlLiteral(platforms.pdp) + "')";
			_contentRepository.ExecuteSQLCommand(insertPDPKey);

			var insertPLDKey = "INSERT OR REPLACE INTO Settings ([Key], [Value]) VALUES('" + EscapeSqlLiteral((string)Application.Current.Resources["pldPlatformKey"]) + "', '" + EscapeSqlLiteral(platforms.pld) + "')";
			_contentRepository.ExecuteSQLCommand(insertPLDKey);
        }

        /// <summary>
        /// Doubles single quotes for SQL literals in the same way as the other login view model. A
        /// null value becomes an empty string.
        /// </summary>
        static string EscapeSqlLiteral(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// Takes everything after the first colon and before the last closing brace, then trims it,
        /// as the user id. For example, {"u": 42 } yields 42, while a quoted value keeps its
        /// quotes. Text with no colon is read from the start. Text with no closing brace makes
        /// Substring throw, and the catch swallows that.
        /// </summary>
        public void CheckUserValidationSecret(string inputHtml)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(inputHtml))
                {
                    return;
                }

                var mainString = inputHtml.Substring(inputHtml.IndexOf(":") + 1);
                var userId = mainString.Substring(0, mainString.LastIndexOf("}")).Trim();

                if (!string.IsNullOrWhiteSpace(userId))
                {
                    // The built response carries only the id, a status of 1 and a fixed login
                    // type. Its status object has empty Features and Permissions lists.
                    var dummyUser = new AuthResponse
                    {
                        UserId = userId,
                        Status = 1,
                        LoginType = "kneehigh"
                    };

					var dummyUserStatus = new UserStatusResponse
					{
                        Features = new List<string>(),
                        Permissions = new List<string>()
					};

                    // SaveNewUserData is async void, so this returns before saving finishes and
                    // any of its errors never reach this catch.
                    SaveNewUserData(dummyUser, dummyUserStatus);
                }
            }
            catch(Exception)
			{
			}
        }

        /// <summary>
        /// Reads only the last 128 characters as Base64 and decodes them as UTF-8 to get the user
        /// id, so the result is at most 96 bytes. Input shorter than 128 characters is ignored.
        /// Invalid Base64 throws FormatException out of this method, because the decode is outside
        /// any try.
        /// </summary>
        public async Task CheckUserValidationSecretSSO(string inputHtml)
        {
            if (string.IsNullOrWhiteSpace(inputHtml) || inputHtml.Length < 128)
            {
                return;
            }

            var safeToBase64String = inputHtml.Substring(inputHtml.Length - 128);
            var stringBytes = Convert.FromBase64String(safeToBase64String);
            var userId = System.Text.Encoding.UTF8.GetString(stringBytes);

            if (!string.IsNullOrWhiteSpace(userId))
            {
                var dummyUser = new AuthResponse
                {
                    UserId = userId,
                    Status = 1,
                    LoginType = "kneehigh"
                };

                var dummyUserStatus = new UserStatusResponse
                {
                    Features = new List<string>(),
                    Permissions = new List<string>()
                };

                // SaveNewUserData is async void and catches its own exceptions, so this catch gets
                // nothing from it. This method's Task completes before the save does.
                try
                {
                    SaveNewUserData(dummyUser, dummyUserStatus);
                }
                catch (Exception)
                {
                }
            }
        }


        /// <summary>
        /// Behaves the same as the other login variant. On iOS the mailto: prefix is stripped, and
        /// on other platforms the whole string must be a valid URI.
        /// </summary>
        void DoSendEmail(string email)
        {
            if(Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
            {
                Xamarin.Forms.DependencyService.Get<IEmailService>().SendEmail("", "", new string[]{ email.Replace("mailto:","") });
            }
            else
            {
                Device.OpenUri(new Uri(email));
            }
        }

        /// <summary>
        /// Prefixes tel: so the number opens in the dialler. An invalid URI string throws.
        /// </summary>
        void DoCallNumber(string phoneNumber)
        {
            Device.OpenUri(new Uri("tel:" + phoneNumber));
        }

        /// <summary>
        /// Blank URLs are skipped, so SourceUrl keeps the last non-blank address.
        /// </summary>
        public void DoWebViewNavigating(string url)
        {
            if (!string.IsNullOrWhiteSpace(url))
            {
               SourceUrl = url;
            }
        }

        /// <summary>
        /// Swaps the loader for the web content once a page finishes loading. Later navigations set
        /// the same values again, and SetProperty raises no change notification for them.
        /// </summary>
        public void DoWebViewNavigated()
        {
			ShowContent = true;
			ShowProgress = false;
        }
    }
}
