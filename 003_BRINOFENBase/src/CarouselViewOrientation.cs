/*
 * Names the two axes a carousel view can use: horizontal or vertical.
 */
namespace BRINOFEN.Base
{
    public enum CarouselViewOrientation
    {
        Horizontal,
        Vertical
    }
}
