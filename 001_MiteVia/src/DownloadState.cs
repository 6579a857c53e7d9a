/*
 * Holds one progress report: a message, a step percentage and an overall percentage, set together
 * by the constructor and individually changeable through the properties.
 */
namespace MiteVia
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
        /// Values are stored as given, with no range check on either percentage.
        /// </summary>
        public DownloadState(string text, int percentage, int totalPercentage)
        {
            this.text = text;
            this.percentage = percentage;
            this.totalPercentage = totalPercentage;
        }
    }
}
