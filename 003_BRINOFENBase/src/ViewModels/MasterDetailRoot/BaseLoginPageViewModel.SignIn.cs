/*
 * Handles the login page's sign-in steps. DoLoginAsync first checks network and input: if the
 * device is offline or either credential is empty, it shows a GenericInfoPage through ShowInfoPage
 * and returns null. Otherwise it has an AuthService check the trimmed credentials and returns the
 * AuthService response. SaveNewUserData uses that response's id and token to fetch the user's
 * status from a second AuthService. ShowLogin raises PushEvent(false) and, if credentials were
 * entered, shows a failure page whose optional buttons are configured from application resources.
 */
using System;




using System.Threading.Tasks;

using BRINOFEN.Base.Models.Auth;

using BRINOFEN.Base.Services;

using Plugin.InAppBilling;

using Prism.Commands;

using Prism.Navigation;

using Prism.Services;

using Xamarin.Forms;



namespace BRINOFEN.Base.ViewModels.MasterDetailRoot

{
    public abstract partial class BaseLoginPageViewModel : BaseViewModel

    {

        /// <summary>
        /// The title and message are passed under "key_title" and "key_message", the same keys
        /// ShowLogin uses for GenericInfoPage.
        /// </summary>
        async Task ShowInfoPage (string title, string message)

        {

            NavigationParameters parameters = new NavigationParameters();



            parameters.Add ("key_message", message);

            parameters.Add ("key_title", title);



            await _navigationService.NavigateAsync ("GenericInfoPage", parameters);

        }





        async Task<AuthResponse> DoLoginAsync ()

        {

            // The offline check runs first, so an offline user with blank fields sees only the
            // offline message.
            if (!_networkService.IsConnected ()) {

                ShowInfoPage ("Offline", "You appear to be offline, please connect to the internet to login");

            } else if (string.IsNullOrEmpty(CredentialOne) || string.IsNullOrEmpty(CredentialTwo))

            {

                ShowInfoPage ("Empty Fields", "Please fill in both fields in order to login.");

            } else {



                // CanLogin stays false while authentication runs; if the call throws, the reset
                // below is skipped and CanLogin remains false.
                CanLogin = false;



                AuthService service = new AuthService (_contentRepository,

                    _eventAggregator,

                    _navigationService,

                    _dialogService,

					_errorLog);



				// Trimming happens after the emptiness check, so a credential of only spaces
				// passes that check and is sent as an empty string.
				var authResponse = await service.AuthenticateAndAuthorizeUser (CredentialOne.Trim(), CredentialTwo.Trim());



                CanLogin = true;



                return authResponse;

            }



            // Only the offline and empty-field branches reach this line, so null means no
            // authentication was attempted.
            return null;

        }



        async Task SaveNewUserData (AuthResponse authResponse)

        {

            AuthService service = new AuthService (_contentRepository,

				_eventAggregator,

				_navigationService,

				_dialogService,

				_errorLog);



            // authResponse must be non-null here; a null result from DoLoginAsync would throw when
            // its UserId is read.
            var userStatus = await service.CheckUserStatus (authResponse.UserId, authResponse.UserToken);



            SaveNewUserData (authResponse, userStatus);

        }





        protected async virtual Task ShowLogin()

        {

            PushEvent (false);



            // If either credential is empty, only PushEvent(false) takes effect and no page is
            // shown.
            if (!string.IsNullOrEmpty (CredentialOne) && !string.IsNullOrEmpty (CredentialTwo)) {

                NavigationParameters parameters = new NavigationParameters();



                parameters.Add ("key_message", "We could not verify the credentials you have input. Please, try again.");

                parameters.Add ("key_title", "Problems logging in?");



                // These resource keys must exist with the cast types, bool for the flags and
                // string for titles and parameters, or the lookup or cast throws.
                if ((bool) Application.Current.Resources["HasPrimaryAction"]) {

                    parameters.Add ("HasPrimaryAction", true);

                    parameters.Add ("PrimaryActionTitle", (string) Application.Current.Resources["PrimaryActionTitle"]);

                    parameters.Add ("PrimaryActionParameter", (string) Application.Current.Resources["PrimaryActionParameter"]);

                }



                if ((bool) Application.Current.Resources["HasSecondaryAction"]) {

                    parameters.Add ("HasSecondaryAction", true);

                    parameters.Add ("SecondaryActionTitle", (string) Application.Current.Resources["SecondaryActionTitle"]);

                    parameters.Add ("SecondaryActionParameter", (string) Application.Current.Resources["SecondaryActionParameter"]);

                }



                await _navigationService.NavigateAsync ("GenericInfoPage", parameters);

            }

        }

    }

}
