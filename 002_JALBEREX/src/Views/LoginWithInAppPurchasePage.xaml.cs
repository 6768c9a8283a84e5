using BRINOFEN.Base.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginWithInAppPurchasePage : ContentPage
    {
        public LoginWithInAppPurchasePage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The purchase button reads RESTORE SUBSCRIPTION when the store still holds an active one.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            if (BindingContext is LoginWithInAppPurchasePageViewModel viewModel)
            {
                await viewModel.UpdateButtonTextIfHavePreviousPurchased();
            }
        }
    }
}
