namespace BRINOFEN.Base.Messages
{
    /// <summary>
    /// Asks the carousel to show the page of this node.
    /// </summary>
    public class GoToCarouselPositionMessage
    {
        public string NodeId { get; set; }
    }
}
