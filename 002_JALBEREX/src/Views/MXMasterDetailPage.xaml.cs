using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// The app's frame: the side menu (MenuPage) and the content navigated to as its Detail.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MXMasterDetailPage : MasterDetailPage
    {
        public MXMasterDetailPage()
        {
            InitializeComponent();
        }
    }
}
