using BRINOFEN.Base.ViewModels.Content;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// An article's reference, shown as a popup: copy it, go to the article, close. Links in the
    /// reference go to the view model's navigating handlers.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ViewReferencePopupPage : PopupPage
    {
        public ViewReferencePopupPage()
        {
            InitializeComponent();
        }

        ViewReferencePopupPageViewModel ViewModel => BindingContext as ViewReferencePopupPageViewModel;

        async void OnCopyClicked(object sender, System.EventArgs e)
        {
            if (ViewModel != null)
                await ViewModel.CopyTextToClipboard();
        }

        async void OnNavigating(object sender, WebNavigatingEventArgs e)
        {
            if (ViewModel == null)
                return;
            ViewModel.OnNavigatingHandler(sender, e);
            await ViewModel.Navigating(e);
        }
    }
}
