using System;
using BRINOFEN.Base.Models.Util;
using BRINOFEN.Base.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// The options of a list question; the tapped one goes back to the form.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectListPage : ContentPage
    {
        public SelectListPage()
        {
            InitializeComponent();
        }

        void OnItemTapped(object sender, EventArgs e)
        {
            if (BindingContext is SelectListPageViewModel viewModel && (sender as BindableObject)?.BindingContext is SelectListItem item)
                viewModel.DoItemSelected(item);
        }
    }
}
