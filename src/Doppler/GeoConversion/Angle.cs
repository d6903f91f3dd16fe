using System;

namespace Doppler.GeoConversion
{
    /// <summary>
    /// An angle in degrees.
    /// </summary>
    [Serializable]
    public class Angle
    {
        double value;

        public Angle(double degrees)
        {
            value = degrees;
        }

        /// <summary>
        /// The angle in degrees.
        /// </summary>
        public double Value
        {
            get { return value; }
            set { this.value = value; }
        }
    }
}
