using Rg.Plugins.Popup.Pages;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// The rate-app prompt, shown as a popup: rate now (store review) or no, thanks.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RateAppPopupPage : PopupPage
    {
        public RateAppPopupPage()
        {
            InitializeComponent();
        }
    }
}
