using System;
using System.Globalization;

namespace Doppler.GeoConversion
{
    /// <summary>
    /// A position on the earth: latitude and longitude in decimal degrees, north and east positive.
    /// </summary>
    [Serializable]
    public class GeographicalLocation
    {
        public Angle latitude;
        public Angle longitude;

        public GeographicalLocation(double latitude, double longitude)
        {
            this.latitude = new Angle(latitude);
            this.longitude = new Angle(longitude);
        }

        /// <summary>
        /// Copies the other location's values; the new location shares no Angle with it.
        /// </summary>
        public GeographicalLocation(GeographicalLocation other)
            : this(other.latitude.Value, other.longitude.Value)
        {
        }

        public override bool Equals(object obj)
        {
            GeographicalLocation other = obj as GeographicalLocation;
            return other != null && other.latitude.Value == latitude.Value && other.longitude.Value == longitude.Value;
        }

        public override int GetHashCode()
        {
            return latitude.Value.GetHashCode() ^ (longitude.Value.GetHashCode() * 397);
        }

        /// <summary>
        /// The position as "latitude longitude" in decimal degrees, with no comma so that it can
        /// stand unquoted in a CSV log.
        /// </summary>
        public override string ToString()
        {
            return latitude.Value.ToString("F6", CultureInfo.InvariantCulture) + " " + longitude.Value.ToString("F6", CultureInfo.InvariantCulture);
        }
    }
}
