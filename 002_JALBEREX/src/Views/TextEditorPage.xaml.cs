using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// The text answer of a form question, within its character limit.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TextEditorPage : ContentPage
    {
        public TextEditorPage()
        {
            InitializeComponent();
        }
    }
}
