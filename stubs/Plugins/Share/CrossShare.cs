// Stand-in for Plugin.Share: there is no share sheet here, so it prints what the app asked to
// share and reports success.
using System;
using System.Threading.Tasks;
using Plugin.Share.Abstractions;

namespace Plugin.Share
{
    public static class CrossShare
    {
        public static IShare Current { get; } = new ShareImplementation();
    }

    public class ShareImplementation : IShare
    {
        public Task<bool> Share(ShareMessage message, ShareOptions options = null)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            Console.WriteLine("[share] share sheet asked to share:"
                + (message.Title != null ? " title=\"" + message.Title + "\"" : "")
                + (message.Text != null ? " text=\"" + message.Text + "\"" : "")
                + (message.Url != null ? " url=" + message.Url : "")
                + (options?.ChooserTitle != null ? " (chooser \"" + options.ChooserTitle + "\")" : ""));
            return Task.FromResult(true);
        }
    }
}
