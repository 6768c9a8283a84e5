/*
 * Settings object whose single property holds a carousel's parent id.
 */
namespace BRINOFEN.Base.Models
{
    public class CarouselWidgetSettings
    {
        public string CarouselParentId { get; set; }
    }
}
