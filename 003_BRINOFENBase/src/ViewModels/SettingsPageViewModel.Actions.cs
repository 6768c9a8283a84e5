/*
 * Implements the settings screen's actions: opening the login page, restoring a purchase,
 * resetting the app, managing storage, updating content, logging out and handling login results.
 * Each action works through the injected navigation, dialog, repository and purchase services,
 * plus app-wide flags held in Application.Current.Properties and Resources. Login results pass
 * from OnLoginValidated into SaveNewUserData, which either shows an error page or saves the user
 * and goes back. Confirmation prompts go through ConfirmEvent, which turns a dialog failure into a
 * logged "no".
 */
using BRINOFEN.Base.Services;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Navigation;
using System;
using System.Threading.Tasks;
using Prism.AppModel;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Events;
using Prism.Navigation;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels
{
    public partial class SettingsPageViewModel : BaseViewModel
    {
        async Task GoToLogin()
        {
            // A missing key counts as "not open"; if the flag is true, a second login page is not
            // pushed.
            if (Application.Current.Properties.ContainsKey("IsLoginPageOpen")
                && (bool)Application.Current.Properties["IsLoginPageOpen"])
                return;

            // The flag is set before navigating, so repeated taps during the navigation return
            // early.
            Application.Current.Properties["IsLoginPageOpen"] = true;


            // The resource must exist and hold a bool; it chooses which of the two login pages to
            // open.
            if ((bool)Application.Current.Resources["SupportInAppPurchases"])
                await _navigationService.NavigateAsync("LoginWithInAppPurchasePage");
            else
                await _navigationService.NavigateAsync("LoginPage");
        }

        async Task ResubscribeToService()
        {
            var wasItemPurchasedAndStillActive = await _inAppPurchaseService.WasItemPurchasedAndStillActive();

            // If no purchase is active, nothing happens and no message is shown.
            if (wasItemPurchasedAndStillActive)
            {
                RestoreUserPurchaseAndLogin();
            }
        }

        async Task ClearContentInformation()
        {
            // ConfirmEvent also returns false when the dialog fails, so a failed prompt cancels
            // the reset.
            if (!await ConfirmEvent("Warning!",
                                    (string)Application.Current.Resources["ResetAppWarningMessage"],
                                    "Reset app",
                                    "Cancel"))
                return;

            _navigationService.GoBackAsync();
            // The database is reset before the loading page opens, so that page starts from empty
            // content.
            _contentRepository.ResetAppDatabase();

            await _navigationService.NavigateAsync("InitialDataLoadingPage");
        }


        async Task ManageAppStorage()
        {
            await _navigationService.NavigateAsync("ManageLocalDownloads");
        }


        async Task UpdateContent()
        {
            // When offline, only the message is set and IsLoading is left unchanged.
            if (!networkService.IsConnected())
            {
                ContentUpdateMessage = "Please connect to the internet";
                return;
            }

            IsLoading = true;

            var contentManager = new ContentManager(_contentRepository, _eventAggregator, _analytics, _errorLog);
           
            // This app-wide flag is passed straight to ContentManager to decide whether new
            // content is checked for during the update.
            var shouldCheckForNewContentOnUpdate = (bool)Application.Current.Resources["ShouldCheckForNewContentOnUpdate"];
            
            var appContentIsUpdated = await contentManager.UpdateContent(shouldCheckForNewContentOnUpdate);

            IsLoading = false;

            AppContentIsUpdated = appContentIsUpdated;

            //Let user know if content is updated
            ContentUpdateMessage = AppContentIsUpdated ? "All content is up to date" : "We couldn't update the content.";
            AppContentIsUpdated = appContentIsUpdated; 
        }

        async Task DoLogout()
        {
            var user = _contentRepository.GetCurrentUser();

            // With no current user, nothing is saved and the method only navigates back.
            if (user != null)
            {
                try
                {
                    // The user is marked neither authorized nor current and saved again, rather
                    // than deleted.
                    user.IsAuthorized = false;
                    user.IsCurrentUser = false;
                    _contentRepository.SaveUserInfo(user);
                }
                catch (Exception)
                {
                    throw;
                }
            }

            await _navigationService.GoBackAsync();
        }


        async Task OnLoginValidated(Models.Auth.AuthResponse result)
        {
            // SaveNewUserData returns void, so the task from this method completes once
            // SaveNewUserData reaches its first await.
            SaveNewUserData(result);
        }


        async void SaveNewUserData(Models.Auth.AuthResponse result)
        {
            // A null or empty UserId is treated as failed credentials.
            if (string.IsNullOrEmpty(result.UserId))
            {
                var parameters = new NavigationParameters
                {
                    {"key_message", "We could not verify the credentials you have input. Please, try again."},
                    {"key_title", "Invalid Credentials"}
                };

                // The action entries are added only when the matching resource flag is true.
                if ((bool) Application.Current.Resources["HasPrimaryAction"])
                {
                    parameters.Add("HasPrimaryAction", true);
                    parameters.Add("PrimaryActionTitle",
                        (string) Application.Current.Resources["PrimaryActionTitle"]);
                    parameters.Add("PrimaryActionParameter",
                        (string) Application.Current.Resources["PrimaryActionParameter"]);
                }

                if ((bool) Application.Current.Resources["HasSecondaryAction"])
                {
                    parameters.Add("HasSecondaryAction", true);
                    parameters.Add("SecondaryActionTitle",
                        (string) Application.Current.Resources["SecondaryActionTitle"]);
                    parameters.Add("SecondaryActionParameter",
                        (string) Application.Current.Resources["SecondaryActionParameter"]);
                }


                await _navigationService.NavigateAsync("GenericInfoPage", parameters);
            }
            else
            {
                //Create an app user and send to DB to persist user info (credentials/Login Type) and user ID
                var appUser = new Models.Profile.AppUser
                {
                    Id = result.UserId,
                    IsAuthorized = result.Status == 1,
                    IsCurrentUser = true,
                    LastAuth = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff"),
                    LoginType = result.LoginType
                };

                // IsAuthorized is true only when Status equals 1, and LastAuth is stored as UTC
                // text with seven fractional-second digits.
                _contentRepository.SaveUserInfo(appUser);

                // The login type is published before going back to the previous page.
                PushTypeEvent(result.LoginType);

                await _navigationService.GoBackAsync();
            }
        }


        async Task GoBack()
        {
            await _navigationService.GoBackAsync();
        }


        /// <summary>
        /// Returns true when the user picks yesWord; on any exception the error is logged and false
        /// is returned.
        /// </summary>
        async Task<bool> ConfirmEvent(string header, string message, string yesWord, string noWord)
        {
            try
            {
                return await _dialogService.DisplayAlertAsync(header, message, yesWord, noWord);
            }
            catch (Exception e)
            {
                await _errorLog.PostErrorMessage(_contentRepository, e.Message, e.StackTrace);
                return false;
            }
        }
    }
}
