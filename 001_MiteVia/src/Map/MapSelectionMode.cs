/*
 * Three zoom-matching modes for map selection; EqualZoom is the zero default.
 */
namespace MiteVia.Map
{
    public enum MapSelectionMode
    {
        EqualOrLowerZoom = -1,
        EqualZoom = 0,
        EqualOrHigherZoom = 1,
    }
}
