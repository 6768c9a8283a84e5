using Rg.Plugins.Popup.Pages;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// The export of the CPD year's records shown as a popup: the e-mail address, then the outcome.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExportSummaryPopupPage : PopupPage
    {
        public ExportSummaryPopupPage()
        {
            InitializeComponent();
        }
    }
}
