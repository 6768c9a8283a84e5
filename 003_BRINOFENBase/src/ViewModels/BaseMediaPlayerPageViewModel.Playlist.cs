/*
 * Loads a podcast playlist's tracks into the media player view model. Both initializers set Title
 * and CoverArtwork, then append tracks to MediaPlayerItems through GetPlaylists. The SoundCloud
 * initializer uses the id, title and imageUrl navigation parameters when all three are present,
 * and otherwise falls back to the playlist set in application resources. GetPlaylists downloads
 * the track JSON, stores the next page link in NextPlaylistHref and maps each track to a
 * MediaPlayerItem.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Prism.Navigation;
using BRINOFEN.Base.Models.Structure;
using Xamarin.Forms;
using BRINOFEN.Base.Models.Util;
using BRINOFEN.Base.Services;
using Newtonsoft.Json;
using BRINOFEN.Base.ViewModels.Auxiliary.MediaPlayer;
using PCLStorage;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;

namespace BRINOFEN.Base.ViewModels
{
    /// <summary>
    /// Base de datos para mostrar informaciones de reproductor de musica
    /// </summary>
    public partial class BaseMediaPlayerPageViewModel : BaseViewModel
    {

        /// <summary>
        /// Inicializar informaciones de reproductor de audio
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public async Task InitializeMediaPlayer(NavigationParameters parameters)
        {
            // HasConnection is only recorded here and does not stop the load, so the fetch is
            // attempted even when offline.
            HasConnection = _networkService.IsConnected();
            await LoadPlaylistItems();
        }

        /// <summary>
        /// Inicializar informaciones de reproductor de musica ligado a soundcloud
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public async Task InitializeSoundCloudMediaPlayer(NavigationParameters parameters)
        {
            // All three keys must be present; null parameters or any missing key leads to the
            // resource-configured playlist instead.
            if (parameters != null && parameters.ContainsKey("id") && parameters.ContainsKey("title") && parameters.ContainsKey("imageUrl"))
            {
                Title = (string)parameters["title"];
                CoverArtwork = (string)parameters["imageUrl"];
                var id = (string)parameters["id"];
                var url = (string)Application.Current.Resources["PodcastApiUrl"] + $"/playlists/{id}/tracks";
                // AddRange appends rather than replaces, so calling an initializer twice
                // accumulates duplicate items.
                MediaPlayerItems.AddRange(await this.GetPlaylists(url, 20));
            }
            else
            {
                await LoadPlaylistItems();
            }
        }

        /// <summary>
        /// Inicializar la lista de IDs de musicas disponibles
        /// </summary>
        /// <returns></returns>
        private async Task LoadPlaylistItems()
        {
            Title = (string)Xamarin.Forms.Application.Current.Resources["PodcastPlaylistTitle"];
            CoverArtwork = (string)Xamarin.Forms.Application.Current.Resources["PodcastPlaylistArtworkUrl"];
            var id = (string)Xamarin.Forms.Application.Current.Resources["PodcastPlaylistId"];
            // The query asks for at most 20 tracks in the paged form whose next_href GetPlaylists
            // reads.
            var url = (string)Application.Current.Resources["PodcastApiUrl"] + $"/playlists/{id}/tracks?limit=20&linked_partitioning=1";
            // Failures are swallowed here, leaving MediaPlayerItems as it was.
            try
            {
                MediaPlayerItems.AddRange(await this.GetPlaylists(url, 20));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Recuperar as playlists
        /// Url para consultar as playlists
        /// </summary>
        /// <returns></returns>
        private async Task<ObservableCollectionFast<MediaPlayerItem>> GetPlaylists(string url, int limit)
        {
            var playlistItems = new ObservableCollectionFast<MediaPlayerItem>();
            var httpService = new HttpService(_errorLog, _contentRepository);
            try
            {
                var playlistResult = await httpService.Get_Content(url, string.Empty);
                var playlistCollections = JsonConvert.DeserializeObject<PlaylistCollections>(playlistResult);

                // A null or blank next_href becomes String.Empty, so an empty NextPlaylistHref
                // marks the last page.
                if (string.IsNullOrWhiteSpace(playlistCollections.next_href))
                    NextPlaylistHref = String.Empty;
                else
                {
                    NextPlaylistHref = playlistCollections.next_href;
                }

                foreach (var item in playlistCollections.collection)
                {
                    // The numeric track id is turned into a string for MediaPlayerItem.Id.
                    var mediaPlayerItem = new MediaPlayerItem
                    {
                        Id = item.id.ToString(),
                        Title = item.title,
                        ImageUrl = item.artwork_url
                    };
                    playlistItems.Add(mediaPlayerItem);
                }
            }
            catch (Exception) { }
            // Because exceptions are swallowed, a failed download returns an empty list and a
            // failure partway through the loop returns only the items mapped so far.
            return playlistItems;
        }
    }
}
