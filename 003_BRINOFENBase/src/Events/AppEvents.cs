/*
 * Declares the channels that pages and view models use to notify each other through the event
 * aggregator without holding references to each other. A subscriber receives only what is
 * published on the same class, so two events with the same payload type never mix, and publisher
 * and subscriber must agree on that payload type.
 */
using BRINOFEN.Base.Messages;
using Prism.Events;

namespace BRINOFEN.Base.Events
{
    // Events published through Prism's event aggregator; the payload is the type argument.
    public class CurrentDownloadProgressEvent : PubSubEvent<double> { }
    public class ReloadCarouselContentEvent : PubSubEvent<bool> { }
    public class MenuResetEvent : PubSubEvent<bool> { }
    /// <summary>
    /// Has no payload, so subscribers get only the notification itself.
    /// </summary>
    public class DisplayRateThisAppPageEvent : PubSubEvent { }
    public class OpenVideoPlayerPageEvent : PubSubEvent<string> { }
    public class OpenExternalContentInNativeBrowserEvent : PubSubEvent<string> { }
    public class LoadExternalWebContentEvent : PubSubEvent<string> { }
    /// <summary>
    /// This event is internal, so only code in this assembly can publish or subscribe to it; the
    /// same holds for the next event.
    /// </summary>
    internal class LoadReferenceEvent : PubSubEvent<LoadReferenceMessage> { }
    internal class OpenImageGalleryEvent : PubSubEvent<ImageGalleryArticleAndSelectedImageIdsMessage> { }
    public class ImageGallerySwipedEvent : PubSubEvent<int> { }
    public class SetCarouselPositionByIndexEvent : PubSubEvent<int> { }
    public class UnsubscribeEvents : PubSubEvent { }
    public class MenuItemTappedEvent : PubSubEvent<ItemTappedMessage> { }
    public class ContentMenuNavigationEvent : PubSubEvent<ContentNavigationMessage> { }
    public class CarouselContentNavigationEvent : PubSubEvent<ContentNavigationMessage> { }
    public class ToggleMasterIsPresentedEvent : PubSubEvent<bool> { }
    public class SyncSelectedMenuItemToCarouselPosEvent : PubSubEvent<string> { }
    public class GoToRootEvent : PubSubEvent<string> { }
    public class GoToNodeInIssueEvent : PubSubEvent<string> { }
    public class UpdateRootTemplateAfterDownloadFromMenu : PubSubEvent { }
    public class ContentFolderTappedEvent : PubSubEvent<ContentNavigationMessage> { }
    public class ShouldGestureBeEnabledInsideCarousel : PubSubEvent { }
    public class ToggleIsGestureEnabledEvent : PubSubEvent<CarouselPositionMessage> { }
    public class ContentMenuNavigationAndPositionEvent : PubSubEvent<ContentNavigationAndPositionMessage> { }
    public class AuthenticationRequiredEvent : PubSubEvent<bool> { }
    /// <summary>
    /// Despite its Message suffix, this is an event type with no payload, not a message class.
    /// </summary>
    public class CPDYearChangedMessage : PubSubEvent { }
    public class ShowToast : PubSubEvent<string> { }
    public class SpinnerMessageEvent : PubSubEvent<string> { }
    public class UpdateUserInfoEvent : PubSubEvent { }
    public class UpdateArticleBookmarksEvent : PubSubEvent<int> { }
    public class ReloadPageEvent : PubSubEvent<int> { }
    public class HideUnHideAccruedPointsEvent : PubSubEvent<int> { }
    public class ViewAccruedPointsEvent : PubSubEvent { }
    /// <summary>
    /// This and the next event carry no payload; subscribers only react to the fact that they were
    /// published.
    /// </summary>
    public class LoginNotify : PubSubEvent { }
    public class NotifyDataSeeding : PubSubEvent { }
}
