// Stand-in for Rg.Plugins.Popup: the namespaces Rg.Plugins.Popup.Extensions and
// Rg.Plugins.Popup.Popups, which the app's files import with "using" but from which they call
// nothing. A namespace only exists in an assembly when it holds a type, so each gets one
// internal marker and nothing else.
namespace Rg.Plugins.Popup.Extensions
{
    internal static class NamespaceMarker { }
}

namespace Rg.Plugins.Popup.Popups
{
    internal static class NamespaceMarker { }
}
