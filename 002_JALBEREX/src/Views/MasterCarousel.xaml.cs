using System.ComponentModel;
using BRINOFEN.Base.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// The carousel of the current node's pages (MasterCarouselViewModel).
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MasterCarousel : ContentPage
    {
        public MasterCarousel()
        {
            InitializeComponent();
            // A new set of pages is shown from its current position, as a phone's carousel
            // reports its first page.
            Carousel.PropertyChanged += OnCarouselPropertyChanged;
        }

        void OnPositionChanged(object sender, PositionChangedEventArgs e)
        {
            (BindingContext as MasterCarouselViewModel)?.HandlePositionChanged(e.CurrentPosition);
        }

        void OnCarouselPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == ItemsView.ItemsSourceProperty.PropertyName)
            {
                (BindingContext as MasterCarouselViewModel)?.HandlePositionChanged(Carousel.Position);
            }
        }
    }
}
