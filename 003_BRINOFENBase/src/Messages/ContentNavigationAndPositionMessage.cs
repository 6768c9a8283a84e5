/*
 * Carries a node's id and title, plus a second node id used to pick a position.
 */
namespace BRINOFEN.Base.Messages
{
    public class ContentNavigationAndPositionMessage
    {
        public string NodeId { get; set; }
        public string NodeTitle { get; set; }
        public string NodeIdForPosition { get; set; }
    }
}
