/*
 * Event data carrying the new GpsState, fixed at construction and exposed read-only.
 */
using System;

namespace MiteVia.GPS
{
    public class GpsStateChangedEventArgs : EventArgs
    {
        private GpsState state;
        public GpsState State
        {
            get { return state; }
        }

        public GpsStateChangedEventArgs(GpsState state)
        {
            this.state = state;
        }
    }
}
