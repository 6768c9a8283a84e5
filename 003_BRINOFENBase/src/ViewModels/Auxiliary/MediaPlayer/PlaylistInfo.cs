using System.Collections.Generic;

namespace BRINOFEN.Base.ViewModels.Auxiliary.MediaPlayer
{
    /// <summary>
    /// A playlist or track as the podcast host's JSON gives it.
    /// </summary>
    public class PlaylistInfo
    {
        public long id { get; set; }
        public string title { get; set; }
        public int track_count { get; set; }
        public string artwork_url { get; set; }
    }

    /// <summary>
    /// One page of a playlist's tracks; next_href is the address of the next page, if any.
    /// </summary>
    public class PlaylistCollections
    {
        public List<PlaylistInfo> collection { get; set; }
        public string next_href { get; set; }
    }
}
