using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// Plays an audio stream given as its video link.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AudioPlayerPage : ContentPage
    {
        public AudioPlayerPage()
        {
            InitializeComponent();
        }
    }
}
