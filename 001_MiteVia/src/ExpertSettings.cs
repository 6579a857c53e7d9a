/*
 * Holds two tunable integers that serialize as a unit: a recording interval that defaults to 5 and
 * a limit of 1000 displayed track points.
 */
using System;

namespace MiteVia
{
    [Serializable()]
    public class ExpertSettings
    {
        private int recordingIntervall = 5;
        private int maxDisplayTrackpoints = 1000;


        public int RecordingIntervall
        {
            get { return recordingIntervall; }
            set { recordingIntervall = value; }
        }
        public int MaxDisplayTrackpoints
        {
            get { return maxDisplayTrackpoints; }
            set { maxDisplayTrackpoints = value; }
        }
    }
}
