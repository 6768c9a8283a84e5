namespace FormsVideoLibrary
{
    /// <summary>
    /// What a VideoPlayer plays.
    /// </summary>
    public abstract class VideoSource
    {
        public static VideoSource FromUri(string uri)
        {
            return new UriVideoSource { Uri = uri };
        }
    }

    /// <summary>
    /// A video or audio stream at an address (or a video id the host resolves).
    /// </summary>
    public class UriVideoSource : VideoSource
    {
        public string Uri { get; set; }

        public override string ToString() => Uri;
    }
}
