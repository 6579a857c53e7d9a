/*
 * Carries a GpsDeviceState with an event; the value is set once in the constructor and only read
 * afterwards.
 */
using System;

namespace MiteVia.GPS
{
    public class DeviceStateChangedEventArgs : EventArgs
    {
        private GpsDeviceState deviceState;
        public DeviceStateChangedEventArgs(GpsDeviceState deviceState)
        {
            this.deviceState = deviceState;
        }

        public GpsDeviceState DeviceState
        {
            get { return deviceState; }
        }
    }
}
