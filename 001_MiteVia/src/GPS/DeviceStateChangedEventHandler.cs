/*
 * Handler signature for GPS device state changes, carrying DeviceStateChangedEventArgs.
 */
namespace MiteVia.GPS
{
    public delegate void DeviceStateChangedEventHandler(object sender, DeviceStateChangedEventArgs args);
}
