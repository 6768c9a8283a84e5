using BRINOFEN.Base.ViewModels.Web;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// A web page opened from a link, inside the app, with its address as the title.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExternalWebContentPage : ContentPage
    {
        public ExternalWebContentPage()
        {
            InitializeComponent();
        }

        ExternalWebContentPageViewModel ViewModel => BindingContext as ExternalWebContentPageViewModel;

        void OnNavigating(object sender, WebNavigatingEventArgs e) => ViewModel?.DoWebViewNavigating(e.Url);

        void OnNavigated(object sender, WebNavigatedEventArgs e) => ViewModel?.DoWebViewNavigated();
    }
}
