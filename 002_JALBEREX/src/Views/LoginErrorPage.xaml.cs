/*
 * Connects the failed-login page's two buttons to GoToLogin and GoBack on the bound
 * LoginErrorPageViewModel.
 */
using System;
using BRINOFEN.Base.ViewModels.Auxiliary.User;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// Shown after a failed login: the mobile-apps information page, or back.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginErrorPage : ContentPage
    {
        public LoginErrorPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This is a hard cast, so the binding context must be a LoginErrorPageViewModel when
        /// either button is clicked.
        /// </summary>
        LoginErrorPageViewModel ViewModel => (LoginErrorPageViewModel)BindingContext;

        void OnGoToLoginClicked(object sender, EventArgs e)
        {
            ViewModel.GoToLogin();
        }

        void OnGoBackClicked(object sender, EventArgs e)
        {
            ViewModel.GoBack();
        }
    }
}
