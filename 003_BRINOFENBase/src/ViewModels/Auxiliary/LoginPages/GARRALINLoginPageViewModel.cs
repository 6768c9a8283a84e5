/*
 * Finishes a login for this login page and then routes the user. SaveNewUserData records the
 * attempt in preferences, replaces the stored user id and the account row in the content database,
 * and marks the last login type. It then refreshes credentials and chooses the next page from
 * network state and the returned status. The base view model supplies the repository, services and
 * helpers such as DeleteUserSettings and SendUserToDocumentListingPage. Two commands let the page
 * open an email composer or the phone dialler from a value passed in by the view.
 */
using System;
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
    public partial class GARRALINLoginPageViewModel : BaseLoginPageViewModel
    {
        /// <summary>
        /// Both commands take their argument from the view's command parameter: an email string for
        /// SendEmail, a phone number for CallNumber.
        /// </summary>
        public DelegateCommand<string> SendEmail { get; set; }
        public DelegateCommand<string> CallNumber { get; set; }

        public GARRALINLoginPageViewModel(INavigationService navigationService,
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
        /// Declared async void, so callers cannot await completion or see failures. Every step runs
        /// inside one try, and the first exception skips all later writes and the navigation.
        /// </summary>
        public async override void SaveNewUserData(AuthResponse authResponse, UserStatusResponse userStatus)
        {
            // The attempt time is written with DateTime.Now.ToString(), so its text format follows
            // the device's current culture.
            try
            {
                // Set the time of the last login attempt in preferences
                Preferences.Set("lastLoginAttempt", DateTime.Now.ToString());
                Preferences.Set("lastLoginType", authResponse.LoginType);

                // Delete any existing user data from the db and user preferences
                var sql = @"DELETE FROM Account WHERE Id = 'chkq'";
                // Clears the account row stored under this page's fixed id; the new row below is
                // keyed by authResponse.UserId instead.
                _contentRepository.ExecuteSQLCommand(sql);
                DeleteUserSettings();

                // Set user status in preferences
                Preferences.Set("userData_" + authResponse.UserId, (int)authResponse.Status);

                // The user-id setting is deleted and then re-inserted, so exactly the newly
                // returned id is left under the key name held in the userId resource.
                sql = @"DELETE FROM Settings WHERE [Key] = '" + (string)Application.Current.Resources["userId"] + "'";
                _contentRepository.ExecuteSQLCommand(sql);
                sql = @"INSERT OR REPLACE INTO Settings ([Key], [Value]) VALUES('" + (string)Application.Current.Resources["userId"] + "', '" + EscapeSql(authResponse.UserId) + "')";
                _contentRepository.ExecuteSQLCommand(sql);

                // Store new user data in the database
                sql = @"INSERT OR REPLACE INTO Account (Id, Type, Status, Features, Permissions) VALUES(";
                // Text values pass through EscapeSql so embedded quotes stay inside their SQL
                // literals. Status is written as its integer enum value. Features and Permissions
                // are stored as JSON text; a list holding a and b becomes ["a","b"], and a null
                // list becomes null.
                sql += "'" + EscapeSql(authResponse.UserId) + "', ";
                sql += "'" + EscapeSql(authResponse.LoginType) + "', ";
                sql += "'" + (int)authResponse.Status + "', ";
                sql += "'" + EscapeSql(JsonConvert.SerializeObject(userStatus.Features)) + "', ";
                sql += "'" + EscapeSql(JsonConvert.SerializeObject(userStatus.Permissions)) + "')";

                _contentRepository.ExecuteSQLCommand(sql);

                // Set the last login type in the settings
                sql = @"DELETE FROM Settings WHERE [Key] = 'LastLoginType'";
                _contentRepository.ExecuteSQLCommand(sql);
                // The stored login type is this page's fixed value, independent of
                // authResponse.LoginType.
                sql = @"INSERT OR REPLACE INTO Settings ([Key], [Value]) VALUES('LastLoginType', 'chkq')";
                _contentRepository.ExecuteSQLCommand(sql);

                // Awaited before the connectivity check, so credentials are refreshed even when
                // the offline branch abandons the onward navigation.
                await UpdateUserCredentials(authResponse);

                // Offline: show the alert, send the user to the login page and stop. None of the
                // routing below runs.
                if (!await _networkService.IsOnlineAsync())
                {
                    await _dialogService.DisplayAlertAsync("You're offline.",
                                                       "The next step in the onboarding process cannot be loaded at this time. Please try again once you are connected to the Internet.",
                                                       "BACK TO GETTING STARTED");

                    // Send the user back to the login screen
                    await _navigationService.NavigateAsync("NavigationPage/LoginPage");

                    return;
                }

                // AllowedToProgress is checked first, so a RenewPassword status with
                // AllowedToProgress true still goes to the document listing. Any other
                // non-progressing status goes to the incomplete registration page.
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
                // The exception stops here; the caller is not told that saving or routing failed.
                await ErrorLog.LogError(e);
            }
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a single-quoted SQL literal; for
        /// example it's becomes it''s. A null input returns null, which concatenates into the SQL
        /// as an empty string.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// On iOS the mailto: prefix is removed and the bare address goes to the platform email
        /// service. Elsewhere the whole string is opened as a URI, so it must be absolute. A null
        /// argument throws in both branches.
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
        /// Prefixes tel: to the value, so the view should pass the bare number. If the result is
        /// not a valid URI, new Uri throws.
        /// </summary>
        private void DoCallNumber(string phoneNumber)
        {
            // Open default app for phone
            Device.OpenUri(new Uri("tel:" + phoneNumber));
        }
    }
}
