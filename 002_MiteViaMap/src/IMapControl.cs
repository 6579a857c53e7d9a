using System.Drawing;

namespace MiteVia.Map
{
    /// <summary>
    /// What an overlay needs of the map it is drawn on.
    /// </summary>
    public interface IMapControl
    {
        int ZoomLevel { get; }

        Rectangle ClientRectangle { get; }

        Point PositionPixelToScreenPixel(Point p);
    }
}
