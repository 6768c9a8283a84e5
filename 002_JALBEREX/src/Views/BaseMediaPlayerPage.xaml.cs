using BRINOFEN.Base.Models.Util;
using BRINOFEN.Base.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// A podcast playlist's tracks with the player.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BaseMediaPlayerPage : ContentPage
    {
        public BaseMediaPlayerPage()
        {
            InitializeComponent();
        }

        void OnTrackTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item is MediaPlayerItem track)
            {
                // The chosen track is the one "Retry connection" plays again.
                Application.Current.Properties["PodcastIdToBePlayed"] = track.Id;
                (BindingContext as BaseMediaPlayerPageViewModel)?.Play(track.Id);
            }
        }
    }
}
