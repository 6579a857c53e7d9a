using System;
namespace MiteVia.GPS
{
	/// <summary>
	/// Provides data for the LocationChanged event.
	/// </summary>
	public class LocationChangedEventArgs : EventArgs
	{
		// Member variables
		private GpsPosition position;

		// Constructor
		/// <summary>
		/// Initializes a new LocationChangedEventArgs instance.
		/// </summary>
		/// <param name="position">The new location data.</param>
		public LocationChangedEventArgs(GpsPosition position)
		{
			// Position returns this same instance unchanged.
			this.position = position;
		}

		// Properties
		/// <summary>
		/// Gets the new location data associated with this event.
		/// </summary>
		public GpsPosition Position
		{
			get { return this.position; }
		}
	}
}
