using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// Export of the CPD year's records: the e-mail address, then the outcome message.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExportSummaryPage : ContentPage
    {
        public ExportSummaryPage()
        {
            InitializeComponent();
        }
    }
}
