using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// An e-mail answer of a form question, typed twice.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EmailEditorPage : ContentPage
    {
        public EmailEditorPage()
        {
            InitializeComponent();
        }
    }
}
