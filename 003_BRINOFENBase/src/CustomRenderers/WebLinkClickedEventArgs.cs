using System;

namespace BRINOFEN.Base.CustomRenderers
{
    /// <summary>
    /// The link that was tapped in an MXWebView.
    /// </summary>
    public class WebLinkClickedEventArgs : EventArgs
    {
        public string Link { get; set; }
    }
}
