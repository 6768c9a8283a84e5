/*
 * Carries a node id, title and group name. BackCover sets only NodeId and NodeTitle, so
 * NodeGroupName stays null there.
 */
namespace BRINOFEN.Base.Messages
{
    public class ContentNavigationMessage
    {
        public string NodeId { get; set; }
        public string NodeTitle { get; set; }
        public string NodeGroupName { get; set; }
    }
}
