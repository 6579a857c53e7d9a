/*
 * Declares the GPS service states and the GPS fix selection, type and quality enums, plus
 * SystemTime and FileTime structs. Sequential layout keeps their fields in declared order for
 * marshaling. GpsServiceState sits outside the namespace and uses -1 for Unknown, while the fix
 * enums use 0.
 */
using System.Runtime.InteropServices;

public enum GpsServiceState
{
    Off = 0,
    On = 1,
    StartingUp = 2,
    ShuttingDown = 3,
    Unloading = 4,
    Uninitialized = 5,
    Unknown = -1
}

namespace MiteVia.GPS
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct SystemTime
    {
        internal short year;
        internal short month;
        internal short dayOfWeek;
        internal short day;
        internal short hour;
        internal short minute;
        internal short second;
        internal short millisecond;
    } 

    [StructLayout(LayoutKind.Sequential)]
    internal struct FileTime
    {
        int dwLowDateTime;
        int dwHighDateTime;
    }

    internal enum FixSelection
    {
        Unknown = 0,
        Auto = 1,
        Manual = 2,
    }

    internal enum FixType
    {
        Unknown = 0,
        XyD = 1,
        XyzD = 2,
    }

    internal enum FixQuality
    {
        Unknown = 0,
        Gps = 1,
        DGps = 2,
    }

    public enum GpsState
    {
        Off = 0,
        Waiting = 1,
        Fixed = 2,
        Error = 3,
    }
}
