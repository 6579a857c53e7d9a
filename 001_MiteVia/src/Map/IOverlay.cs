using System.Drawing;

namespace MiteVia.Map
{
    /// <summary>
    /// Something drawn on top of the map: it draws itself with the parent map's conversions and
    /// may react to a tap.
    /// </summary>
    public interface IOverlay
    {
        IMapControl ParentMap { get; set; }

        void Render(Graphics g);

        bool ClickTest(Point clickLocation);
    }
}
