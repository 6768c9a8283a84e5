using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// The result of the article's MCQ test: the score, passed or not, and the way back to the article.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class McqResultPage : ContentPage
    {
        public McqResultPage()
        {
            InitializeComponent();
        }
    }
}
