using System;
using Prism.Navigation;

namespace BRINOFEN.Base.ViewModels.Auxiliary.User
{
    /// <summary>
    /// Page shown after a failed login. It offers the mobile-apps information page or a plain
    /// return.
    /// </summary>
    public class LoginErrorPageViewModel : MasterDetailRoot.BaseViewModel
    {
        public LoginErrorPageViewModel(Repository contentRepository, INavigationService navigationService)
            : base(navigationService)
        {
        }

        public void OnPopImpl()
        {
        }

        public async void GoToLogin()
        {
            var parameters = new NavigationParameters { { "url", "http://www.journal.example/information/mobile-apps" } };
            // Opens the information page in the external web content page, shown modally, then
            // takes this page off the stack beneath it, so closing the information page returns
            // to the login.
            await _navigationService.NavigateAsync("ExternalWebContentPage", parameters, useModalNavigation: true);
            await _navigationService.GoBackAsync();
        }

        public async void GoBack()
        {
            await _navigationService.GoBackAsync();
        }
    }
}
