/*
 * Completes a login for this app variant once the base login flow has produced the auth and status
 * responses. SaveNewUserData stores the user and reseeds form responses and the learning path. It
 * then saves sign-on data from the status features, publishes the login and data-seeding events,
 * and records an analytics login event. Values go both to the repository's settings storage and to
 * Application.Current.Properties, and the two commands open a mail composer or a phone dialler for
 * the contact links.
 */
using Prism.Commands;
using System.Collections.Generic;
using BRINOFEN.Base.Models.Auth;
using Prism.Navigation;
using Prism.Events;
using Xamarin.Forms;
using BRINOFEN.Base.Events;
using Prism.Services;
using Newtonsoft.Json;
using System;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;

namespace BRINOFEN.Base.ViewModels.Auxiliary.LoginPages
{
    public partial class ALVOFENLoginPageViewModel : BaseLoginPageViewModel
    {
        public ALVOFENLoginPageViewModel(INavigationService navigationService, Repository contentRepository, IEventAggregator eventAggregator, BRINOFEN.Base.Services.Interfaces.IAnalytics analytics, BRINOFEN.Base.Services.Interfaces.INetworkService networkService, IPageDialogService dialogService, BRINOFEN.Base.Services.Interfaces.IErrorLog errorLog) 
            : base(navigationService, contentRepository, eventAggregator, analytics, networkService, dialogService, errorLog)
        {
            SendEmail = new DelegateCommand<string>(DoSendEmail);
            CallNumber = new DelegateCommand<string>(DoCallNumber);

            // The ResourceDictionary indexer throws on a missing key, so a missing
            // "contactSupportLink" resource fails the constructor.
            ContactUsUrl = (string)Application.Current.Resources["contactSupportLink"];
        }

        public string ContactUsUrl { get; set; }

        public DelegateCommand<string> SendEmail { get; set; }

        public DelegateCommand<string> CallNumber { get; set; }

        /// <summary>
        /// This is async void, so the base flow cannot await it or catch its exceptions. Each step
        /// starts only after the previous await completes. The "JsonResponses" property must
        /// already exist and userStatus must be non-null, otherwise the method throws.
        /// </summary>
        public override async void SaveNewUserData(AuthResponse authResponse, UserStatusResponse userStatus)
        {
            await _contentRepository.InsertOrUpdateSettingsData(MagicStrings.CURRENT_USER, authResponse);
            await _contentRepository.SeedUserFormsData(((Dictionary<string, object>)Application.Current.Properties)["JsonResponses"] as Dictionary<KeyValuePair<string, string>, string>);

            // Only a non-null response replaces the in-memory current user. The settings write
            // above happens either way.
            if (authResponse != null)
            {
                ((Dictionary<string, object>)Application.Current.Properties)[MagicStrings.CURRENT_USER] = authResponse;
            }
          
            // Removing before each reseed stops rows from an earlier session mixing with the new
            // user's form responses and learning path.
            _contentRepository.RemoveFormResponse();
            await _contentRepository.SeedResponsesToTheDb();

            _contentRepository.RemoveLearningPath();
            await _contentRepository.SeedLearningPathToDb();

            StoreSSOLinks(userStatus.Features);

			SSOUrlBase url = new SSOUrlBase();

			var highWireUrlResource = (string)Application.Current.Resources["HighwireLink"];
			var publisherUrl = (string)Application.Current.Resources["PublisherUrl"];

			// Replaces the "[email]" placeholder in the link resource with the UserName property.
			// A missing UserName key throws. A non-string value gives null from the as-cast, and
			// Replace treats null as empty, so the placeholder is simply removed.
			url.hw_url_token_email = highWireUrlResource.Replace("[email]", ((Dictionary<string, object>)Application.Current.Properties)["UserName"] as string);

			((Dictionary<string, object>)Application.Current.Properties)["hw_url_token_email"] = url.hw_url_token_email;
			((Dictionary<string, object>)Application.Current.Properties)["publisherUrl"] = publisherUrl;

			await _contentRepository.InsertOrUpdateSettingsData((string)Application.Current.Resources["UserAccessToken"], url);

            _containerRegistry.RegisterInstance(_contentRepository);

            // Login subscribers are notified before the location check, and data-seeding
            // subscribers only after that check completes.
            _eventAggregator.GetEvent<LoginNotify>().Publish();

            await DoLocationFrequencyCheck();

			_eventAggregator.GetEvent<NotifyDataSeeding>().Publish();

			_errorLog.PerformStackCleanup();
            _errorLog.MarkUpToDate();

            _analytics.UpdateLoginId(false);

			string currentUser = string.Empty;
			// The analytics user id is read back from stored settings rather than taken from
			// authResponse. If nothing is stored, an empty id is sent.
			var userSettings = await _contentRepository.GetSettingsData(MagicStrings.CURRENT_USER);
			if (userSettings != null)
			{
				var currentLoggedInUser = JsonConvert.DeserializeObject<AuthResponse>(userSettings.Value);
				currentUser = currentLoggedInUser.UserId;
			}

			var currentSystemProperties = _analytics.SystemProperties(currentUser);
			await _analytics.TrackAnalyticEvent(AnalyticsConstants.LOGIN_EVENT_ID, AnalyticsConstants.LOGIN_EVENT_NAME, currentSystemProperties, false);
		}

        /// <summary>
        /// Only the third feature entry is used, so lists with one or two entries write nothing.
        /// Deleting first and then running INSERT OR REPLACE leaves a single row for the key. The
        /// raw value is also kept in Properties under "UserAccessToken".
        /// </summary>
        void StoreSSOLinks(List<string> features)
        {
            if (features == null || features.Count == 0)
            {
                return;
            }

            if (features.Count >= 3)
            {
				var hwJSON = features[2];

				var deleteStatement = "DELETE FROM Settings WHERE [Key] = '" + EscapeSqlLiteral((string)Application.Current.Resources["HighwireTokenKey"]) + "'";
				_contentRepository.ExecuteSQLCommand(deleteStatement);
                
                var insertStatement = "INSERT OR REPLACE INTO Settings ([Key], [Value]) VALUES('" + EscapeSqlLiteral((string)Application.Current.Resources["HighwireTokenKey"]) + "', '" + EscapeSqlLiteral(hwJSON) + "')";
                _contentRepository.ExecuteSQLCommand(insertStatement);

				((Dictionary<string, object>)Application.Current.Properties)["UserAccessToken"] = hwJSON;
			}
        }

        /// <summary>
        /// Doubles single quotes so the value stays inside its SQL string literal, for example it's
        /// becomes it''s. Convert.ToString turns null into an empty string.
        /// </summary>
        static string EscapeSqlLiteral(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// On iOS the address goes to the platform email service with the mailto: prefix stripped.
        /// On other platforms the whole string is opened as a URI, so it must be a valid absolute
        /// URI there or the Uri constructor throws.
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
        /// The tel: scheme hands the number to the dialler. A string that does not form a valid URI
        /// makes the Uri constructor throw.
        /// </summary>
        void DoCallNumber(string phoneNumber)
        {
            Device.OpenUri(new Uri("tel:" + phoneNumber));
        }
    }
}
