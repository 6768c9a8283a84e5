// Stand-in for Plugin.Share.Abstractions: the share interface and the message/options types the
// app fills in.
using System.Threading.Tasks;

namespace Plugin.Share.Abstractions
{
    public interface IShare
    {
        /// <summary>Shows the share sheet for the message; true when it was shown.</summary>
        Task<bool> Share(ShareMessage message, ShareOptions options = null);
    }

    public class ShareMessage
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public string Url { get; set; }
    }

    public class ShareOptions
    {
        /// <summary>Title of the Android app chooser.</summary>
        public string ChooserTitle { get; set; }

        /// <summary>Where an iPad popover would point; unused off a tablet.</summary>
        public ShareRectangle PopoverAnchorRectangle { get; set; }
    }

    public class ShareRectangle
    {
        public ShareRectangle(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
