/*
 * Loads playlists for the media player home page from a remote API and exposes them through
 * MediaPlayerItems. GetMediaPlayerPlaylists awaits GetPlaylists, which builds the request URL from
 * the PodcastApiUrl application resource, fetches and deserializes the JSON, and maps each
 * PlaylistInfo to a MediaPlayerItem.
 */
namespace BRINOFEN.Base.ViewModels
{
  using System;
	using System.Collections.Generic;
	using System.Threading.Tasks;
	using Xamarin.Forms;
	using System.Collections.ObjectModel;
	using Prism.Events;
	using Prism.Navigation;
	using Prism.Services;

	using BRINOFEN.Base.Models.Util;
	using BRINOFEN.Base.Services;
	using BRINOFEN.Base.Services.Interfaces;
	using BRINOFEN.Base.ViewModels.Auxiliary.MediaPlayer;
	using BRINOFEN.Base.ViewModels.MasterDetailRoot;

	using Newtonsoft.Json;

	public partial class BaseMediaPlayerHomePageViewModel : BaseViewModel
	{
		private async Task GetMediaPlayerPlaylists()
		{
			// This replaces the whole collection instead of adding to it, so a failed load leaves
			// an empty or partial list bound to the page.
			MediaPlayerItems = await GetPlaylists();
		}

		private async Task<ObservableCollection<MediaPlayerItem>> GetPlaylists()
		{
			ObservableCollection<MediaPlayerItem> playlists = new ObservableCollection<MediaPlayerItem>();
			HttpService httpService = new HttpService(_errorLog, _contentRepository);
			List<PlaylistInfo> lstPlaylistsFromApi = new List<PlaylistInfo>();
			try
			{
				string apiUrl = (string)Application.Current.Resources["PodcastApiUrl"] + "/users/2277179/playlists";
				string playlistsJson = await httpService.Get_Content(apiUrl, "");
				List<PlaylistInfo> deserializedResponse = JsonConvert.DeserializeObject<List<PlaylistInfo>>(playlistsJson);
				foreach (PlaylistInfo playlistInfo in deserializedResponse)
				{
					// Subtitle is built from track_count, so 12 becomes "12 tracks", and the
					// numeric id is stored as a string.
					MediaPlayerItem playlist = new MediaPlayerItem()
					{
						Title = playlistInfo.title,
						Subtitle = string.Format("{0} tracks", playlistInfo.track_count),
						ImageUrl = playlistInfo.artwork_url,
						Id = playlistInfo.id.ToString()
					};

					playlists.Add(playlist);
				}

				return playlists;
			}
			catch (System.Exception)
			{
				// Any exception from the request, the deserialization or the loop comes here and
				// returns the items mapped so far. A response body of null deserializes to null,
				// which makes the foreach throw, so that case also ends here with an empty list.
				return playlists;
			}

		}
	}
}
