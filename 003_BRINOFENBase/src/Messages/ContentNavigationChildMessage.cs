/*
 * Carries a node id and its title as a message payload.
 */
namespace BRINOFEN.Base.Messages
{
    public class ContentNavigationChildMessage
    {
        public string NodeId { get; set; }
        public string NodeTitle { get; set; }
    }
}
