// Stand-in for Prism.Forms: IPlatformInitializer, the hook through which the phone head
// registers its platform services before the app registers its own types.
using Prism.Ioc;

namespace Prism
{
    public interface IPlatformInitializer
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
    }
}
