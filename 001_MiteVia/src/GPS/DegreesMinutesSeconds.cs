/*
 * Holds an angle as a sign, whole degrees, whole minutes and fractional seconds, and converts it
 * to and from decimal degrees.
 */
using System;

namespace MiteVia.GPS
{
    public class DegreesMinutesSeconds
    {
        bool isPositive;
        uint degrees;
        uint minutes;
        double seconds;

        public bool IsPositive
        {
            get { return isPositive; }
        }

        public uint Degrees
        {
            get { return degrees; }
        }

        public uint Minutes
        {
            get { return minutes; }
        }

        public double Seconds
        {
            get { return seconds; }
        }

        public DegreesMinutesSeconds(double decimalDegrees)
        {
            // Zero counts as not positive. For example, -12.5125 gives 12 degrees and a rest of
            // 0.5125 × 60 = 30.75, which splits into 30 minutes and about 45 seconds.
            this.isPositive = decimalDegrees > 0;
            this.degrees = (uint)Math.Abs(decimalDegrees);
            double rest = (Math.Abs(decimalDegrees) - Math.Abs(this.degrees)) * 60;
            this.minutes = (uint)rest;
            this.seconds = (rest - this.minutes) * 60;
        }

        public DegreesMinutesSeconds(bool isPositive, uint degrees, uint minutes, double seconds)
        {
            this.isPositive = isPositive;
            this.degrees = degrees;
            this.minutes = minutes;
            this.seconds = seconds;
        }

        public double ToDecimalDegrees()
        {
            double dd = this.degrees + this.minutes / 60.0 + this.seconds / 3600;
            // The sign is applied only after the magnitudes have been summed.
            dd = this.isPositive ? dd : dd * -1;
            return dd;
        }

        public override string ToString()
        {
            // The text carries no sign; read IsPositive for it.
            return this.degrees.ToString() + "d " + this.minutes.ToString() + "' " + this.seconds.ToString() + "\"";
        }
    }
}
