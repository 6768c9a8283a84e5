/*
 * Holds one integer carousel position as a message payload.
 */
namespace BRINOFEN.Base.Messages
{
    public class CarouselPositionMessage
    {
        public int CarouselPosition { get; set; }
    }
}
