using System;
using System.Drawing;

namespace MiteVia.Map
{
    /// <summary>
    /// A source of map tiles. GetTile may return null for a tile that is not there yet; the
    /// fetcher raises NeedInvalidation when it has more to show.
    /// </summary>
    public interface ITileFetcher : IDisposable
    {
        event EventHandler NeedInvalidation;

        Image GetTile(Point position, int zoom);
    }
}
