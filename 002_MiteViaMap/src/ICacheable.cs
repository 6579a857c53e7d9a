using System;

namespace MiteVia.Map
{
    /// <summary>
    /// A value that Cache can hold: it tells its size in bytes.
    /// </summary>
    public interface ICacheable : IDisposable
    {
        int Size { get; }
    }
}
