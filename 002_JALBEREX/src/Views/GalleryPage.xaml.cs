using BRINOFEN.Base.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// An article's images, one at a time, titled "n of m".
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GalleryPage : ContentPage
    {
        public GalleryPage()
        {
            InitializeComponent();
        }

        void OnPositionChanged(object sender, PositionChangedEventArgs e)
        {
            (BindingContext as GalleryPageViewModel)?.HandlePositionChanged(e.CurrentPosition);
        }
    }
}
