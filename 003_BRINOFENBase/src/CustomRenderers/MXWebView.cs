using System;
using Xamarin.Forms;

namespace BRINOFEN.Base.CustomRenderers
{
    /// <summary>
    /// WebView whose link taps are reported through LinkClickedEvent instead of being followed
    /// when OverrideUrls is set.
    /// </summary>
    public class MXWebView : WebView
    {
        Action<bool> _action;

        public bool OverrideUrls { get; set; }

        public event WebLinkClickDelegate LinkClickedEvent;

        public void RegisterAction(Action<bool> action)
        {
            _action = action;
        }

        /// <summary>
        /// Called by the platform when the user taps a link in the page.
        /// </summary>
        public void SendLinkClicked(string link)
        {
            LinkClickedEvent?.Invoke(new WebLinkClickedEventArgs { Link = link });
        }
    }
}
