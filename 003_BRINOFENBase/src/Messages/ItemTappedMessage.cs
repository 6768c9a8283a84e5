/*
 * Carries a single node id as a message payload.
 */
namespace BRINOFEN.Base.Messages
{
    public class ItemTappedMessage
    {
        public string NodeId { get; set; }
    }
}
