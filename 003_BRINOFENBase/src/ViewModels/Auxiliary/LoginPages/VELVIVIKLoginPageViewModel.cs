/*
 * Drives a login page that combines a web view and a changing loader message with email and phone
 * commands. It saves logins that come from the server or from a user id found in the page's HTML.
 * OnNavigatingTo starts a ten-second timer that steps LoaderMessage through three texts. The web
 * view callbacks record the loading URL and swap the progress indicator for the content.
 * CheckUserValidationSecret extracts a user id and calls SaveNewUserData. That method writes
 * preferences, the account row, platform links from the first feature entry and analytics
 * properties, then refreshes credentials and routes the user.
 */
using System;
using System.Linq;
using System.Net.Http;
using BRINOFEN.Base.Models.Auth;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels.Auxiliary.LoginPages
{
    public partial class VELVIVIKLoginPageViewModel : BaseLoginPageViewModel
    {
        /// <summary>
        /// Starts true so the progress indicator shows until DoWebViewNavigated runs; ShowContent
        /// starts false.
        /// </summary>
        private bool _showProgress = true;

        public bool ShowProgress
        {
            get => _showProgress;
            set => SetProperty(ref _showProgress, value);
        }

        private bool _showContent;
        public bool ShowContent
        {
            get => _showContent;
            set => SetProperty(ref _showContent, value);
        }

        private string _sourceUrl;
        /// <summary>
        /// Set by DoWebViewNavigating for every non-blank URL the web view reports.
        /// </summary>
        public string SourceUrl
        {
            get => _sourceUrl;
            set => SetProperty(ref _sourceUrl, value);
        }

        private string _loaderMessage;
        /// <summary>
        /// Set to Loading... on arrival and later replaced by the timer's messages.
        /// </summary>
        public string LoaderMessage
        {
            get => _loaderMessage;
            set => SetProperty(ref _loaderMessage, value);
        }

        /// <summary>
        /// Both commands take their argument from the view's command parameter.
        /// </summary>
        public DelegateCommand<string> SendEmail { get; set; }
        public DelegateCommand<string> CallNumber { get; set; }

        public VELVIVIKLoginPageViewModel(INavigationService navigationService,
                                      Repository contentRepository,
                                      IEventAggregator eventAggregator,
                                      IAnalytics analytics,
                                      INetworkService networkService,
                                      IPageDialogService dialogService,
                                      IErrorLog errorLog)
            : base(navigationService, contentRepository, eventAggregator, analytics, networkService, dialogService, errorLog)
        {
            SendEmail = new DelegateCommand<string>(DoSendEmail);
            CallNumber = new DelegateCommand<string>(DoCallNumber);
        }

        /// <summary>
        /// Each arrival on the page starts another timer with its own captured counter.
        /// </summary>
        public override void OnNavigatingTo(INavigationParameters parameters)
        {
            try
            {
                LoaderMessage = "Loading...";
                // Captured by the timer delegate so the count survives between ticks.
                var iterations = 0;

                // Kick off the loader message timer
                Device.StartTimer(TimeSpan.FromSeconds(10), delegate
                {
                    // Ticks at 10, 20 and 30 seconds show Loading..., the waiting message and the
                    // problem message. The first tick repeats the text already set.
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

                    // The fourth tick, at 40 seconds, returns false, which ends the timer with the
                    // problem message still displayed.
                    iterations = 0;
                    return false;
                });
            }
            catch (Exception)
            {
                // Do nothing
            }
        }

        /// <summary>
        /// Declared async void, so callers cannot await it. One try covers every step, so an
        /// exception leaves earlier writes in place and skips later writes and navigation.
        /// </summary>
        public async override void SaveNewUserData(AuthResponse authResponse, UserStatusResponse userStatus)
        {
            try
            {
                // Set the time of the last login attempt in preferences
                Preferences.Set("lastLoginAttempt", DateTime.Now.ToString());
                // Preferences store the response's login type, while the LastLoginType setting
                // below stores this page's fixed value.
                Preferences.Set("lastLoginType", authResponse.LoginType);

                // Delete any existing user data from the db and user preferences
                var sql = @"DELETE FROM Account WHERE Id = 'anklehigh'";
                // Clears the account row stored under this page's fixed id; the new row is keyed
                // by authResponse.UserId.
                _contentRepository.ExecuteSQLCommand(sql);
                DeleteUserSettings();

                // Set user status in preferences
                Preferences.Set("userData_" + authResponse.UserId, (int)authResponse.Status);

                // Delete then insert leaves only the returned id under the key name held in the
                // userId resource.
                sql = @"DELETE FROM Settings WHERE [Key] = '" + (string)Application.Current.Resources["userId"] + "'";
                _contentRepository.ExecuteSQLCommand(sql);
                sql = @"INSERT OR REPLACE INTO Settings ([Key], [Value]) VALUES('" + (string)Application.Current.Resources["userId"] + "', '" + EscapeSql(authResponse.UserId) + "')";
                _contentRepository.ExecuteSQLCommand(sql);

                // Store new user data in the database
                sql = @"INSERT OR REPLACE INTO Account (Id, Type, Status, Features, Permissions) VALUES(";
                // Text values are quote-escaped; Status is written as its enum integer; the lists
                // are written as JSON arrays, or the text null when a list is null.
                sql += "'" + EscapeSql(authResponse.UserId) + "', ";
                sql += "'" + EscapeSql(authResponse.LoginType) + "', ";
                sql += "'" + (int)authResponse.Status + "', ";
                sql += "'" + EscapeSql(JsonConvert.SerializeObject(userStatus.Features)) + "', ";
                sql += "'" + EscapeSql(JsonConvert.SerializeObject(userStatus.Permissions)) + "')";

                // The account row is written before StoreSSOLinks parses the features, so a
                // malformed first feature throws after this point. The login type and credentials
                // are then not written.
                _contentRepository.ExecuteSQLCommand(sql);

                // Store popup links in the database Settings table
                StoreSSOLinks(userStatus.Features);

                // Push user properties to firebase
                PushUserProperty(authResponse.UserId, authResponse.LoginType.ToString());

                // Set the last login type in the settings
                sql = @"DELETE FROM Settings WHERE [Key] = 'LastLoginType'";
                // Delete before insert keeps one LastLoginType row, holding this page's fixed
                // value.
                _contentRepository.ExecuteSQLCommand(sql);
                sql = @"INSERT OR REPLACE INTO Settings ([Key], [Value]) VALUES('LastLoginType', 'anklehigh')";
                _contentRepository.ExecuteSQLCommand(sql);

                // Awaited before the connectivity check, so credentials are refreshed whether or
                // not navigation continues.
                await UpdateUserCredentials(authResponse);

                // Offline: alert, return to the login page and stop before the status routing.
                if (!await _networkService.IsOnlineAsync())
                {
                    await _dialogService.DisplayAlertAsync("You're offline.",
                                                       "The next step in the onboarding process cannot be loaded at this time. Please try again once you are connected to the Internet.",
                                                       "BACK TO GETTING STARTED");

                    // Send the user back to the login screen
                    await _navigationService.NavigateAsync("NavigationPage/LoginPage");

                    return;
                }

                // AllowedToProgress takes precedence over RenewPassword; every other
                // non-progressing case goes to incomplete registration.
                if (userStatus.AllowedToProgress)
                {
                    SendUserToDocumentListingPage(userStatus);
                }
                else if (authResponse.Status == RegistrationStatus.RenewPassword)
                {
                    // Send the user to the new password page
                    await _navigationService.NavigateAsync("NavigationPage/NewPasswordConfirmation");
                }
                else
                {
                    // Send the user to the incomplete registration page
                    await _navigationService.NavigateAsync("NavigationPage/IncompleteRegistrationPage");
                }
            }
            catch (Exception e)
            {
                // Logged and not rethrown; the caller cannot tell the save failed.
                await ErrorLog.LogError(e);
            }
        }

        /// <summary>
        /// Parses only the first feature string into Platforms, the class declared beside the SI
        /// login view model, and writes nothing for a null or empty list. Rows are written with
        /// INSERT OR REPLACE alone, with no delete first. Whether an earlier row for the same key
        /// is replaced therefore depends on a uniqueness constraint on Key in the Settings table.
        /// </summary>
        private void StoreSSOLinks(System.Collections.Generic.List<string> features)
        {
            if (features == null || features.Count == 0)
                return;

            // Invalid JSON throws here; a JSON null yields a null object, so the property reads
            // below throw. SaveNewUserData catches either.
            var platformAddresses = JsonConvert.DeserializeObject<Platforms>(features.FirstOrDefault());

            // Save the links in the mobile platform
            var sql = @"INSERT OR REPLACE INTO Settings ([Key], [Value]) VALUES('" + (string)Application.Current.Resources["securityinstitutePlatformKey"] + "', '" + EscapeSql(platformAddresses.securityinstitute) + "')";
            _contentRepository.ExecuteSQLCommand(sql);
            sql = @"INSERT OR REPLACE INTO Settings ([Key], [Value]) VALUES('" + (string)Application.Current.Resources["pdpPlatformKey"] + "', '" + EscapeSql(platformAddresses.pdp) + "')";
            _contentRepository.ExecuteSQLCommand(sql);
            sql = @"INSERT OR REPLACE INTO Settings ([Key], [Value]) VALUES('" + (string)Application.Current.Resources["pldPlatformKey"] + "', '" + EscapeSql(platformAddresses.pld) + "')";
            _contentRepository.ExecuteSQLCommand(sql);
        }

        /// <summary>
        /// Doubles single quotes so the value fits inside a SQL literal, for example it's becomes
        /// it''s; null passes through and concatenates as empty text.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Takes the text after the first value=", then after the first colon, up to the last
        /// closing brace, trimmed. Example: value="{id: 42}"&gt; gives 42. Any parsing failure,
        /// such as a missing brace, is caught below and ignored.
        /// </summary>
        public void CheckUserValidationSecret(string inputHtml)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(inputHtml) || !inputHtml.Contains("value"))
                    return;

                // Get us just the contents of the value attribute
                var tempDoc = inputHtml.Substring(inputHtml.IndexOf("value=\"") + 7);
                // An empty attribute at the end of the snippet, value="">, leaves exactly "> and
                // means no user.
                if (tempDoc == "\">")
                    return;

                var validatedUserData = tempDoc.Substring(tempDoc.IndexOf(":") + 1);
                var validatedUserId = validatedUserData.Substring(0, validatedUserData.LastIndexOf("}")).Trim();

                if (!string.IsNullOrWhiteSpace(validatedUserId))
                {
                    // The status is fixed to Complete and the login type to a constant, since the
                    // snippet supplies only the id.
                    var authData = new AuthResponse
                    {
                        UserId = validatedUserId,
                        Status = RegistrationStatus.Complete,
                        LoginType = "anklehigh"
                    };

                    // Empty lists make SaveNewUserData store [] for both columns, and
                    // StoreSSOLinks then writes no platform links.
                    var userStatus = new UserStatusResponse()
                    {
                        Features = new System.Collections.Generic.List<string>(),
                        Permissions = new System.Collections.Generic.List<string>()
                    };

                    // Not awaited: SaveNewUserData is async void, so this method returns before
                    // the save and navigation complete.
                    SaveNewUserData(authData, userStatus);
                }
            }
            catch (Exception)
            {
                // Do nothing
            }
        }

        /// <summary>
        /// On iOS the mailto: prefix is stripped before the address goes to the email service.
        /// Elsewhere the full string must parse as an absolute URI. A null argument throws in both
        /// branches.
        /// </summary>
        private void DoSendEmail(string email)
        {
            if (Device.RuntimePlatform == Device.iOS)
                // Open email composition sheet
                DependencyService.Get<IEmailService>().SendEmail(string.Empty, string.Empty, new[] { email.Replace("mailto:", "") });
            else
                // Open default app
                Device.OpenUri(new Uri(email));
        }

        /// <summary>
        /// The tel: scheme is added here, so the view should pass the bare number; a value that
        /// does not form a valid URI makes new Uri throw.
        /// </summary>
        private void DoCallNumber(string phoneNumber)
        {
            // Open default app for phone
            Device.OpenUri(new Uri("tel:" + phoneNumber));
        }

        /// <summary>
        /// Blank URLs are ignored, so SourceUrl keeps its last value.
        /// </summary>
        public void DoWebViewNavigating(string url)
        {
            if (!string.IsNullOrWhiteSpace(url))
                SourceUrl = url;
        }

        /// <summary>
        /// Nothing in this class resets these two flags, so after the first completed load the
        /// content stays shown and the progress indicator stays hidden.
        /// </summary>
        public void DoWebViewNavigated()
        {
            // Hide the progress and show the content;
            ShowContent = true;
            ShowProgress = false;
        }
    }
}
