using BRINOFEN.Base.Messages;
using Prism.Events;

namespace BRINOFEN.Base.Events
{
    // Events published through Prism's event aggregator; the payload is the type argument.
    public class CurrentDownloadProgressEvent : PubSubEvent<double> { }
    public class ReloadCarouselContentEvent : PubSubEvent<bool> { }
    public class MenuResetEvent : PubSubEvent<bool> { }
    public class DisplayRateThisAppPageEvent : PubSubEvent { }
    public class OpenVideoPlayerPageEvent : PubSubEvent<string> { }
    public class OpenExternalContentInNativeBrowserEvent : PubSubEvent<string> { }
    public class LoadExternalWebContentEvent : PubSubEvent<string> { }
    internal class LoadReferenceEvent : PubSubEvent<LoadReferenceMessage> { }
    internal class OpenImageGalleryEvent : PubSubEvent<ImageGalleryArticleAndSelectedImageIdsMessage> { }
    public class SetCarouselPositionByIndexEvent : PubSubEvent<int> { }
}
