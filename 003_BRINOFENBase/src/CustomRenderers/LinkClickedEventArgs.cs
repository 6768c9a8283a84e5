using System;

namespace BRINOFEN.Base.CustomRenderers
{
    /// <summary>
    /// The link that was tapped.
    /// </summary>
    public class LinkClickedEventArgs : EventArgs
    {
        public string Link { get; set; }
    }
}
