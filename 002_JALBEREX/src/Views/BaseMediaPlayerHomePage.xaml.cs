/*
 * Shows the podcast playlists and hands a tapped playlist to the bound view model's LoadPlaylist.
 */
using BRINOFEN.Base.Models.Util;
using BRINOFEN.Base.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// The podcast playlists.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BaseMediaPlayerHomePage : ContentPage
    {
        public BaseMediaPlayerHomePage()
        {
            InitializeComponent();
        }

        void OnPlaylistTapped(object sender, ItemTappedEventArgs e)
        {
            // A tapped item of another type, or a binding context of another type, does nothing.
            if (e.Item is MediaPlayerItem playlist)
                (BindingContext as BaseMediaPlayerHomePageViewModel)?.LoadPlaylist(playlist);
        }
    }
}
