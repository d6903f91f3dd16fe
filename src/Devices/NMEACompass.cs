using System;
using SolmeRix.Communications;

namespace SolmeRix.Devices
{
    /// <summary>
    /// The mobile site's electronic compass: HDM (or HDG, corrected by its deviation) gives the
    /// magnetic heading.
    /// </summary>
    public class NMEACompass : NMEADevice
    {
        /// <summary>
        /// A heading older than this is no longer good.
        /// </summary>
        private const double HEADING_TIMEOUT_SECONDS = 5;

        private double magneticHeading = -1;
        private DateTime lastHeadingTime = DateTime.MinValue;

        public event EventHandler HeadingChanged;

        public NMEACompass(ComConnection connection)
            : base(connection)
        {
        }

        public double MagneticHeading
        {
            get { return magneticHeading; }
        }

        /// <summary>
        /// True while headings keep arriving.
        /// </summary>
        public bool HeadingGood
        {
            get { return (DateTime.Now - lastHeadingTime).TotalSeconds < HEADING_TIMEOUT_SECONDS; }
        }

        /// <summary>
        /// HDM: heading, M. HDG: sensor heading, deviation, E/W, variation, E/W.
        /// </summary>
        protected override void OnSentence(string type, string[] fields)
        {
            if ((type != "HDM" && type != "HDG") || fields[1].Length == 0)
                return;
            double heading = ParseDouble(fields[1]);
            if (type == "HDG" && fields.Length > 3 && fields[2].Length > 0)
                heading += fields[3] == "W" ? -ParseDouble(fields[2]) : ParseDouble(fields[2]);
            magneticHeading = Wrap360(heading);
            lastHeadingTime = DateTime.Now;
            if (HeadingChanged != null)
                HeadingChanged(this, new EventArgs());
        }
    }
}
