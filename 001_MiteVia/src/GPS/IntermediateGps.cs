/*
 * Opens the GPS Intermediate Driver without event handles and runs a background thread that polls
 * it. Roughly once a second, the thread copies the current position out of the driver, raises
 * LocationChanged, and derives a state of Waiting, Fixed or Error. Open starts the thread, and
 * Close stops it before releasing the driver handle. State and location events are raised on the
 * polling thread, and a state is reported only when it changes.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace MiteVia.GPS
{
    /// <summary>
    /// The receiver behind the GPS Intermediate Driver (gpsapi.dll). A background thread asks the
    /// driver for the position about once a second.
    /// </summary>
    public class IntermediateGps : Gps
    {
        [DllImport("gpsapi.dll")]
        private static extern IntPtr GPSOpenDevice(IntPtr hNewLocationData, IntPtr hDeviceStateChange, [MarshalAs(UnmanagedType.LPWStr)] string szDeviceName, int dwFlags);

        [DllImport("gpsapi.dll")]
        private static extern int GPSCloseDevice(IntPtr hGPSDevice);

        [DllImport("gpsapi.dll")]
        private static extern int GPSGetPosition(IntPtr hGPSDevice, IntPtr pGPSPosition, int dwMaximumAge, int dwFlags);

        /// <summary>
        /// Positions older than this (ms) are not returned by the driver.
        /// </summary>
        private const int MaximumAge = 2000;

        private IntPtr gpsHandle = IntPtr.Zero;
        private Thread pollThread;
        private ManualResetEvent stopEvent = new ManualResetEvent(false);
        private GpsState state = GpsState.Off;

        public override bool Open()
        {
            if (Opened)
                return true;

            // Without event handles the driver is polled.
            gpsHandle = GPSOpenDevice(IntPtr.Zero, IntPtr.Zero, null, 0);
            if (gpsHandle == IntPtr.Zero)
                return false;

            Opened = true;
            SetState(GpsState.Waiting);
            // Clears a stop signal left set by an earlier Close, so the new thread does not exit
            // after its first poll.
            stopEvent.Reset();
            pollThread = new Thread(new ThreadStart(PollPositions));
            pollThread.IsBackground = true;
            pollThread.Start();
            return true;
        }

        public override void Close()
        {
            if (!Opened)
                return;

            // Join waits until the loop sees the signal, so GPSCloseDevice never runs while a poll
            // may still use gpsHandle.
            stopEvent.Set();
            pollThread.Join();
            pollThread = null;
            GPSCloseDevice(gpsHandle);
            gpsHandle = IntPtr.Zero;
            Opened = false;
            SetState(GpsState.Off);
        }

        private void PollPositions()
        {
            do
            {
                GpsPosition position = GetPosition();
                if (position == null)
                {
                    SetState(GpsState.Error);
                    // In a do-while, continue jumps to the wait. A failing driver is therefore
                    // retried once a second, and Error is reported only once.
                    continue;
                }

                OnLocationChanged(position);
                // A fix needs both coordinates flagged valid and a fix quality above Unknown;
                // anything less falls back to Waiting.
                if (position.LatitudeValid && position.LongitudeValid && position.fixQuality > FixQuality.Unknown)
                    SetState(GpsState.Fixed);
                else
                    SetState(GpsState.Waiting);
            }
            while (!stopEvent.WaitOne(1000, false));
        }

        /// <summary>
        /// Returns null when the driver fails.
        /// </summary>
        private GpsPosition GetPosition()
        {
            GpsPosition position = new GpsPosition();
            IntPtr buffer = Utils.LocalAlloc(position.dwSize);
            try
            {
                // Copying the fresh object first puts dwVersion and dwSize into the buffer before
                // the driver reads it.
                Marshal.StructureToPtr(position, buffer, false);
                if (GPSGetPosition(gpsHandle, buffer, MaximumAge, 0) != 0)
                    return null;
                Marshal.PtrToStructure(buffer, position);
                return position;
            }
            finally
            {
                // Runs on the failure return as well, so the native buffer is released on every
                // path.
                Utils.LocalFree(buffer);
            }
        }

        private void SetState(GpsState newState)
        {
            if (state != newState)
            {
                state = newState;
                OnGpsStateChanged(newState);
            }
        }
    }
}
