/*
 * Signature for handlers that receive a WebLinkClickedEventArgs when a web link is clicked.
 */
namespace BRINOFEN.Base.CustomRenderers
{
    public delegate void WebLinkClickDelegate(WebLinkClickedEventArgs args);
}
