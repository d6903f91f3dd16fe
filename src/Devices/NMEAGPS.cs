using System;
using Doppler.GeoConversion;
using SolmeRix.Communications;

namespace SolmeRix.Devices
{
    /// <summary>
    /// The site's GPS. GGA gives the position and sets the workstation clock; VTG or RMC give the
    /// true heading, the speed in knots and, where the sentence carries it, the magnetic variation.
    /// </summary>
    public class NMEAGPS : NMEADevice
    {
        /// <summary>
        /// A heading older than this is no longer good.
        /// </summary>
        private const double HEADING_TIMEOUT_SECONDS = 5;

        /// <summary>
        /// Above this speed in knots the GPS's heading follows the movement.
        /// </summary>
        private const double MOVING_SPEED = 1;

        private const double KNOTS_PER_KMH = 1 / 1.852;

        private GeographicalLocation location;
        private double trueHeading = -1;
        private double speed;
        private double headingError;
        private DateTime lastHeadingTime = DateTime.MinValue;

        public event EventHandler LocationChanged;
        public event EventHandler HeadingChanged;

        public NMEAGPS(ComConnection connection)
            : base(connection)
        {
        }

        public GeographicalLocation Location
        {
            get { return location; }
        }

        /// <summary>
        /// Course over ground in degrees from true north.
        /// </summary>
        public double TrueHeading
        {
            get { return trueHeading; }
        }

        /// <summary>
        /// Speed over ground in knots.
        /// </summary>
        public double Speed
        {
            get { return speed; }
        }

        /// <summary>
        /// The magnetic variation, positive west, so that a magnetic heading minus it is the true
        /// heading.
        /// </summary>
        public double HeadingError
        {
            get { return headingError; }
        }

        /// <summary>
        /// True when a heading arrived recently and the GPS is moving.
        /// </summary>
        public bool HeadingGood
        {
            get
            {
                return speed > MOVING_SPEED
                    && (DateTime.Now - lastHeadingTime).TotalSeconds < HEADING_TIMEOUT_SECONDS;
            }
        }

        protected override void OnSentence(string type, string[] fields)
        {
            switch (type)
            {
                case "GGA":
                    DecodeGGA(fields);
                    break;
                case "VTG":
                    DecodeVTG(fields);
                    break;
                case "RMC":
                    DecodeRMC(fields);
                    break;
            }
        }

        /// <summary>
        /// GGA: time hhmmss.ss, latitude ddmm.mmmm, N/S, longitude dddmm.mmmm, E/W, fix quality
        /// (0 = no fix), ...
        /// </summary>
        private void DecodeGGA(string[] f)
        {
            if (f[6].Length == 0 || f[6] == "0" || f[2].Length == 0 || f[4].Length == 0)
                return;
            double latitude = ParseDegrees(f[2], 2);
            if (f[3] == "S")
                latitude = -latitude;
            double longitude = ParseDegrees(f[4], 3);
            if (f[5] == "W")
                longitude = -longitude;
            location = new GeographicalLocation(latitude, longitude);
            if (f[1].Length >= 6)
            {
                TimeSynchronizer.CalculateTimeDifference(int.Parse(f[1].Substring(0, 2)),
                    int.Parse(f[1].Substring(2, 2)), int.Parse(f[1].Substring(4, 2)));
            }
            if (LocationChanged != null)
                LocationChanged(this, new EventArgs());
        }

        /// <summary>
        /// VTG: true course, T, magnetic course, M, speed in knots, N, speed in km/h, K.
        /// </summary>
        private void DecodeVTG(string[] f)
        {
            if (f[1].Length == 0)
                return;
            if (f[5].Length > 0)
                speed = ParseDouble(f[5]);
            else if (f.Length > 7 && f[7].Length > 0)
                speed = ParseDouble(f[7]) * KNOTS_PER_KMH;
            double course = ParseDouble(f[1]);
            if (f[3].Length > 0)
            {
                double error = Wrap360(ParseDouble(f[3]) - course);
                headingError = error > 180 ? error - 360 : error;
            }
            SetHeading(course);
        }

        /// <summary>
        /// RMC: time, status A/V, latitude, N/S, longitude, E/W, speed in knots, true course,
        /// date, magnetic variation, E/W.
        /// </summary>
        private void DecodeRMC(string[] f)
        {
            if (f[2] != "A" || f[8].Length == 0)
                return;
            speed = ParseDouble(f[7]);
            if (f.Length > 11 && f[10].Length > 0)
            {
                double variation = ParseDouble(f[10]);
                headingError = f[11].StartsWith("E") ? -variation : variation;
            }
            SetHeading(ParseDouble(f[8]));
        }

        private void SetHeading(double course)
        {
            trueHeading = Wrap360(course);
            lastHeadingTime = DateTime.Now;
            if (HeadingChanged != null)
                HeadingChanged(this, new EventArgs());
        }

        /// <summary>
        /// Degrees and minutes (ddmm.mmmm, the degrees having degreeDigits digits) to degrees.
        /// </summary>
        private static double ParseDegrees(string s, int degreeDigits)
        {
            return int.Parse(s.Substring(0, degreeDigits)) + ParseDouble(s.Substring(degreeDigits)) / 60.0;
        }
    }
}
