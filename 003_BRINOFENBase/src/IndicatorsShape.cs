/*
 * Shape choices for indicators: circle or square.
 */
namespace BRINOFEN.Base
{
    public enum IndicatorsShape
    {
        Circle,
        Square
    }
}
