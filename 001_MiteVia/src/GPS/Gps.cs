using System;

namespace MiteVia.GPS
{
    /// <summary>
    /// A GPS receiver as the views use it: opened and closed by the user, it reports each position
    /// and each change of its state. The events may come on another thread than the UI.
    /// </summary>
    public abstract class Gps
    {
        public event EventHandler<LocationChangedEventArgs> LocationChanged;
        public event EventHandler<GpsStateChangedEventArgs> GpsStateChanged;

        private bool opened;

        public bool Opened
        {
            get { return opened; }
            protected set { opened = value; }
        }

        /// <summary>
        /// Returns false when the receiver cannot be opened.
        /// </summary>
        public abstract bool Open();

        public abstract void Close();

        protected virtual void OnLocationChanged(GpsPosition position)
        {
            EventHandler<LocationChangedEventArgs> handler = LocationChanged;
            if (handler != null)
                handler(this, new LocationChangedEventArgs(position));
        }

        protected virtual void OnGpsStateChanged(GpsState state)
        {
            EventHandler<GpsStateChangedEventArgs> handler = GpsStateChanged;
            if (handler != null)
                handler(this, new GpsStateChangedEventArgs(state));
        }
    }
}
