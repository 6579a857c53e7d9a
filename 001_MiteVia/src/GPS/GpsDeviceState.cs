namespace MiteVia.GPS
{
    /// <summary>
    /// State of the GPS device, carried by DeviceStateChangedEventArgs.
    /// </summary>
    public class GpsDeviceState
    {
    }
}
