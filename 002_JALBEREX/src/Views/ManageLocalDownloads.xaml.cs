using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// Lists the downloaded issues, each with a delete button.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageLocalDownloads : ContentPage
    {
        public ManageLocalDownloads()
        {
            InitializeComponent();
        }
    }
}
