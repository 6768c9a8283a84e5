/*
 * Connects the info popup's three buttons to the bound view model. The two link buttons both call
 * BackAction, each with its own parameter, and OK calls OkTapped.
 */
using System;
using BRINOFEN.Base.ViewModels.GenericPages;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// The info popup: a title, a message, up to two links (support, password reset) and OK.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GenericInfoPage : PopupPage
    {
        public GenericInfoPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This is a hard cast, so the binding context must be a GenericInfoPageViewModel when a
        /// button is clicked.
        /// </summary>
        GenericInfoPageViewModel ViewModel => (GenericInfoPageViewModel)BindingContext;

        async void OnPrimaryActionClicked(object sender, EventArgs e)
        {
            // The primary and secondary buttons differ only in the parameter they pass.
            await ViewModel.BackAction(ViewModel.PrimaryActionParameter);
        }

        async void OnSecondaryActionClicked(object sender, EventArgs e)
        {
            await ViewModel.BackAction(ViewModel.SecondaryActionParameter);
        }

        async void OnOkClicked(object sender, EventArgs e)
        {
            await ViewModel.OkTapped();
        }
    }
}
