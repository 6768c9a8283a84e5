using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// The navigation stack shown as the Detail of MXMasterDetailPage.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BaseNavigationPage : NavigationPage
    {
        public BaseNavigationPage()
        {
            InitializeComponent();
        }
    }
}
