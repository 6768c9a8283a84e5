using BRINOFEN.Base.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// The side menu, shown as the master of MXMasterDetailPage.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuPage : ContentPage
    {
        public MenuPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A tapped row goes to the view model; the selection is then cleared so the same row can
        /// be tapped again.
        /// </summary>
        void OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
            {
                return;
            }

            (BindingContext as MenuPageViewModel)?.HandleMenuItemSelected(sender, e);
            ((ListView)sender).SelectedItem = null;
        }
    }
}
