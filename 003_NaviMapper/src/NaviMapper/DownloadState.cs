/*
 * Holds a status text and two percentage values, all set through the constructor and changeable
 * afterwards through plain read-write properties.
 */
using System.Windows.Forms;
using MiteVia.Map;

namespace NaviMapper
{
	internal class DownloadState
	{
		private string text;
		private int percentage;
		private int totalPercentage;

		public string Text
		{
			get { return text; }
			set { text = value; }
		}

		public int Percentage
		{
			get { return percentage; }
			set { percentage = value; }
		}

		public int TotalPercentage
		{
			get { return totalPercentage; }
			set { totalPercentage = value; }
		}

		/// <summary>
		/// Values are stored as given, with no clamping to any range.
		/// </summary>
		public DownloadState(string text, int percentage, int totalPercentage)
		{
			this.text = text;
			this.percentage = percentage;
			this.totalPercentage = totalPercentage;
		}
	}
}
