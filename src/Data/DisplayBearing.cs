using System;
using System.Drawing;

namespace SolmeRix.Data
{
    /// <summary>
    /// A bearing wrapped for the bearing grid and the map: the name of the site that took it, its
    /// date-time group, the colour it is drawn in and whether it is shown now. The grid is saved
    /// with BinaryFormatter, so every field must be serializable.
    /// </summary>
    [Serializable]
    public class DisplayBearing
    {
        /// <summary>
        /// Date-time group format: sortable, with milliseconds, and read back by DateTime.Parse
        /// in any culture.
        /// </summary>
        private const string DTGFormat = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>
        /// Name of the site the bearing came from, as it was when the bearing arrived; saved with
        /// the grid.
        /// </summary>
        private readonly string sourceName;
        private readonly Bearing bearing;
        private bool displayed;
        private Color bearingColor = Color.Black;

        public DisplayBearing(string sourceName, Bearing bearing)
        {
            this.sourceName = sourceName;
            this.bearing = bearing;
        }

        /// <summary>
        /// The bearing's site time stamp as text.
        /// </summary>
        public string DTG
        {
            get { return bearing.SiteTimeStamp.ToString(DTGFormat, System.Globalization.CultureInfo.InvariantCulture); }
        }

        public Bearing Bearing
        {
            get { return bearing; }
        }

        public bool Displayed
        {
            get { return displayed; }
            set { displayed = value; }
        }

        public Color BearingColor
        {
            get { return bearingColor; }
            set { bearingColor = value; }
        }
    }
}
