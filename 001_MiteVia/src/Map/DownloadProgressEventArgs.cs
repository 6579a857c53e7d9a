using System;

namespace MiteVia.Map
{
	/// <summary>
	/// Progress report from NmapMapper. Percentage is for the current zoom level pass and
	/// TotalPercentage is for all tiles.
	/// </summary>
	public class DownloadProgressEventArgs : EventArgs
	{
		/// <summary>
		/// True only on the final report, whether the download finished, was cancelled or could
		/// not start. Those reports give 100/100 or 0/0.
		/// </summary>
		private bool finished;
		public bool Finished
		{
			get { return this.finished; }
			set { this.finished = value; }
		}
		private int percentage;
		public int Percentage
		{
			get { return this.percentage; }
			set { this.percentage = value; }
		}
		private string text;
		public string Text
		{
			get { return this.text; }
			set { this.text = value; }
		}
		private int totalPercentage;
		public int TotalPercentage
		{
			get { return this.totalPercentage; }
			set { this.totalPercentage = value; }
		}

		public DownloadProgressEventArgs(string text, int percentage, int totalPercentage, bool finished)
		{
			this.text = text;
			this.percentage = percentage;
			this.totalPercentage = totalPercentage;
			this.finished = finished;
		}
	}
}
