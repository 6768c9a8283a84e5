/*
 * Signature for handlers that receive a LinkClickedEventArgs when a link is clicked.
 */
namespace BRINOFEN.Base.CustomRenderers
{
    public delegate void LinkClickDelegate(LinkClickedEventArgs args);
}
