// Stand-in for Prism.Forms: the namespaces Prism.AppModel and Prism.Modularity, which the app's
// files import with "using" but from which they call nothing. A namespace only exists in an
// assembly when it holds a type, so each gets one internal marker and nothing else.
namespace Prism.AppModel
{
    internal static class NamespaceMarker { }
}

namespace Prism.Modularity
{
    internal static class NamespaceMarker { }
}
