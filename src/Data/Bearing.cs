using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using Doppler.GeoConversion;
using SolmeRix.Collectors;

namespace SolmeRix.Data
{
    [Serializable]
    public class Bearing : ISerializable
    {

        /// <summary>
        /// Minus one marks "no heading known"; Value then returns the raw bearing instead of adding
        /// a heading to it.
        /// </summary>
        private double heading = -1;
        /// <summary>
        /// Shared by every Bearing, in seconds; changing Timeout changes the age test for all
        /// bearings at once.
        /// </summary>
        private static int timeOut = 30;

        //optional argument default constructor (Serializable)
        public Bearing()
        {
            // The parameterless constructor uses TimeSynchronizer.Now, while the GeoSource
            // constructor below uses the machine clock DateTime.Now.
            LocalTimeStamp = TimeSynchronizer.Now;
        }

        /*  Creates a new Bearing object using a specific geoSource object.
         *  Depending on the geoSource object, the bearingvalue, site timestamp
         *  ,standard deviation of calibration, and geoSourceGUID are defined
         *  Bearing must recognize if the GeoSource is from a mobile platform.
         *  If so, accommodate cloning geo data from this geoSource so as
         *  to store it as a bearing
         */
        public Bearing(GeoSource c, double value, int sMeter, DateTime timeStamp)
        {
            // The type must be set before Value is read, because Value only adds the heading for
            // MOBILE sources.
            geoSourceType = c.Type;
            LocalTimeStamp = DateTime.Now;
            SiteTimeStamp = timeStamp;
            Value = value;
            // Copies the source position at this instant, so a mobile source moving later leaves
            // this bearing's location unchanged.
            Location = new GeographicalLocation(c.GeoLocation);
            SMeter = sMeter;
            StdDev = c.StdDev;
            Frequency = c.Frequency;
            RandomStdDev = c.RandomStdDevBase;
            GeoSourceID = c.Guid;
            // add Bearing to source's bearing list
            c.BearingList.Add(this);
        }

        public static int Timeout
        {
            get { return timeOut; }
            set { timeOut = value; }
        }
        // To determine if time stamp is too old
        public bool TimedOut(DateTime t)
        {
            // A timeout of zero disables the age test and every bearing counts as current.
            if (timeOut == 0)   // value of zero is interpretted as never timing out
                return false;
            // For example, with a 30 s timeout and t = 12:00:30, a bearing stamped 12:00:00 is
            // kept and one stamped 11:59:59 has timed out; exactly on the threshold is not timed
            // out.
            DateTime afterThreshold = t - TimeSpan.FromSeconds(timeOut);
            return DateTime.Compare(this.SiteTimeStamp, afterThreshold) < 0;
        }
        //Guid of the GeoSource object that generated this bearing
        public Guid GeoSourceID { get; set; }
        //type of object that generated this bearing
        public GeoSource.GeoSourceType geoSourceType { get; set; }

        /*bearing standard deviation, may arise from geoSource or doa method
         */
        private double stdDev;
        public double StdDev
        {
            get { return stdDev; }
            set { stdDev = value; }
        }

        // to accommodate DAdF random bearing error
        public double RandomStdDev { get; set; }

        /* Bearing value depending on GeoSource:
         * remote detection: relative bearing;
         * mobile detection: true bearing
         * */
        private double bearing;
        public double Value
        {
            get
            {
                if (geoSourceType == GeoSource.GeoSourceType.MOBILE)
                {
                    // A negative heading means none is known, so the stored value is returned
                    // unrotated.
                    if (heading >= 0)
                    {
                        // Example: a relative bearing of 300 on a heading of 90 gives 390, which
                        // wraps to 30. A single subtraction is enough only while both inputs are
                        // below 360.
                        double retValue = bearing + heading;
                        if (retValue >= 360)
                            retValue -= 360;
                        return retValue;
                    }
                    else
                        return bearing;
                }
                else
                    return bearing;
            }
            set { bearing = value; }
        }

        // is this an identified outlier?
        bool outlier;
        public bool Outlier
        {
            get { return outlier; }
            set { outlier = value; }
        }

        /// <summary>
        /// The stored value without the heading added, for mobile and fixed sources alike.
        /// </summary>
        public double RawValue
        {
            get
            {
                return bearing;
            }
        }

        /*S-Meter voltage (to be replaced by received power)
         */
        public int SMeter { get; set; }

        /*Timestamp of when Bearing object was created
        */
        public DateTime LocalTimeStamp { get; set; }

        /*Timestamp of calibration of Bearing estimation, typically GPS time
        */
        public DateTime SiteTimeStamp { get; set; }

        /*Location of GeoSource at SiteTimeStamp, necessary because GeoSource is 
         * mobile and can move at that time
         */
        public GeographicalLocation Location { get; set; }

        public double Frequency { get; set; }

        /*
         * Heading of mobile GeoSource, should be -1 for non-mobile
         */
        public double Heading
        {
            get { return heading; }
            set { heading = value; }
        }

        // used to impose a target identity on a bearing
        public Guid TargetID { get; set; }

        //Utility function to write a bearing object to a binary file stream
        //and read back.
        public void WriteBearingToFile(System.IO.BinaryWriter bw)
        {
            // ReadBearingFromFile reads these fields back in exactly this order, so both methods
            // must change together.
            bw.Write(bearing);
            bw.Write(Frequency);
            bw.Write(heading);
            bw.Write(LocalTimeStamp.ToBinary());
            bw.Write(Location.latitude.Value);
            bw.Write(Location.longitude.Value);
            bw.Write(SiteTimeStamp.ToBinary());
            bw.Write(GeoSourceID.ToString());
            bw.Write((int)geoSourceType);
            bw.Write(SMeter);
            bw.Write(StdDev);
            bw.Write(RandomStdDev);
        }
        public void ReadBearingFromFile(System.IO.BinaryReader bR)
        {
            bearing = bR.ReadDouble();
            Frequency = bR.ReadDouble();
            heading = bR.ReadDouble();

            LocalTimeStamp = DateTime.FromBinary(bR.ReadInt64());
            // The first double read is the latitude and the second the longitude, matching the
            // write order; C# evaluates the arguments left to right.
            Location = new GeographicalLocation(bR.ReadDouble(), bR.ReadDouble());
            SiteTimeStamp = DateTime.FromBinary(bR.ReadInt64());
            GeoSourceID = new Guid(bR.ReadString());
            geoSourceType = (GeoSource.GeoSourceType)bR.ReadInt32();
            SMeter = bR.ReadInt32();
            StdDev = bR.ReadDouble();
            RandomStdDev = bR.ReadDouble();
        }
        #region Serialization
        protected Bearing(SerializationInfo info, StreamingContext ctx)
            : base()
        {
            geoSourceType = (GeoSource.GeoSourceType)info.GetValue("gType", typeof(GeoSource.GeoSourceType));
            bearing = info.GetDouble("bearing");
            SMeter = info.GetInt32("sMeter");
            Frequency = info.GetDouble("freq");
            heading = info.GetDouble("heading");
            LocalTimeStamp = (DateTime)info.GetValue("LocalTime", typeof(DateTime));
            Location = (GeographicalLocation)info.GetValue("loc", typeof(GeographicalLocation));
            SiteTimeStamp = (DateTime)info.GetValue("siteTime", typeof(DateTime));
            GeoSourceID = new Guid(info.GetString("guid"));
            StdDev = info.GetDouble("StdDev");
            RandomStdDev = info.GetDouble("RandomStdDev");
            // Data written without a "targetGuid" entry makes this lookup throw; the bearing then
            // keeps an empty TargetID.
            try
            {
                TargetID = new Guid(info.GetString("targetGuid"));
            }
            catch (Exception)
            { }
        }

        // serialization
        public virtual void GetObjectData(SerializationInfo info, StreamingContext ctx)
        {
            // The keys here must match the names read in the serialization constructor above.
            info.AddValue("gType", geoSourceType);
            info.AddValue("bearing", bearing);
            info.AddValue("sMeter", SMeter);
            info.AddValue("freq", Frequency);
            info.AddValue("heading", heading);
            info.AddValue("LocalTime", LocalTimeStamp);
            info.AddValue("loc", Location, typeof(GeographicalLocation));
            info.AddValue("siteTime", SiteTimeStamp);
            info.AddValue("guid", GeoSourceID.ToString());
            info.AddValue("StdDev", StdDev);
            info.AddValue("RandomStdDev", RandomStdDev);
            info.AddValue("targetGuid", TargetID);
        }
        #endregion Serialization
    }

    public class BearingArgs : EventArgs
    {
        private Bearing value;
        public Bearing Value
        {
            get { return value; }
        }
        public BearingArgs(Bearing value)
        {
            this.value = value;
        }
    }
    // Static class that aggregates all the bearings of all sites
    public static class BearingBucket
    {
        // return bearings of all GeoSources in collection
        public static IEnumerable<Bearing> Bearings
        {
            get
            {
                // Starts empty so that the result is an empty sequence rather than null when there
                // are no sources.
                IEnumerable<Bearing> allBearings = new List<Bearing>();
                foreach (GeoSource c in SourceBucket.RealTimeSourceBucket.SourceList)
                {
                    allBearings = allBearings.Concat(c.BearingList);
                }
                return allBearings;
            }
        }
        // returns bearings from all Geo Sources within time bounds
        public static IEnumerable<Bearing> GetBearingsInTimeSpan(DateTime startTime, DateTime endTime)
        {
            // Stays null when there are no sources, unlike the Bearings property, so callers must
            // check for null.
            IEnumerable<Bearing> resultSet = null;
            foreach (GeoSource c in SourceBucket.RealTimeSourceBucket.SourceList)
            {
                if (resultSet == null)
                {
                    resultSet = c.BearingList.GetBearingsInTimeSpan(startTime, endTime);
                }
                else
                {
                    resultSet = resultSet.Concat(c.BearingList.GetBearingsInTimeSpan(startTime, endTime));
                }
            }
            return resultSet;
        }
        // Return all bearings from GeoSources in certain locality
        // within time bounds
        public static IEnumerable<Bearing> GetBearingsOfLocalityInTimeSpan(GeoSource.GeoSourceLocality bLocality,
            DateTime startTime, DateTime endTime)
        {
            IEnumerable<GeoSource> localitySources = SourceBucket.RealTimeSourceBucket.GetSourcesInLocality(bLocality);
            // Null when the locality has no sources.
            IEnumerable<Bearing> resultSet = null;
            foreach (GeoSource c in localitySources)
            {
                if (resultSet == null)
                {
                    resultSet = c.BearingList.GetBearingsInTimeSpan(startTime, endTime);
                }
                else
                {
                    resultSet = resultSet.Concat(c.BearingList.GetBearingsInTimeSpan(startTime, endTime));
                }
            }
            return resultSet;
        }
        // Return all bearings of a geoType in the bucket
        // within the specified time inteval
        public static IEnumerable<Bearing> GetBearingsOfTypeInTimeSpan(GeoSource.GeoSourceType type,
            DateTime startTime, DateTime endTime)
        {
            // GetBearingsInTimeSpan returns null when there are no sources; that gives an empty
            // sequence here.
            return (GetBearingsInTimeSpan(startTime, endTime) ?? Enumerable.Empty<Bearing>()).Where(b => b.geoSourceType == type);
        }

        public static IEnumerable<Bearing> GetLatestBearings()
        {
            List<Bearing> bList = new List<Bearing>();
            foreach (GeoSource c in SourceBucket.RealTimeSourceBucket.SourceList)
            {
                // A source with no bearings adds a null entry, so the result can contain nulls.
                bList.Add(c.BearingList.LatestBearing);
            }
            return bList;
        }

        // This method will get latest bearings that are newer than the specified time
        public static IEnumerable<Bearing> GetLatestBearingsNewerThan(DateTime t)
        {
            // Filters out the null entries from sources that have no bearings.
            return (from b in GetLatestBearings()
                    where b != null && b.SiteTimeStamp > t
                    select b).ToList();
        }

        public static IEnumerable<Bearing> GetBearingsOnFrequency(double frequency)
        {
            // Null when there are no sources. The frequency is matched by exact double equality.
            IEnumerable<Bearing> resultSet = null;
            foreach (GeoSource c in SourceBucket.RealTimeSourceBucket.SourceList)
            {
                IEnumerable<Bearing> collectorBearings =
                    from b in c.BearingList
                    where b.Frequency == frequency
                    select b;
                if (resultSet == null)
                {
                    resultSet = collectorBearings;
                }
                else
                {
                    resultSet = resultSet.Concat(collectorBearings);
                }
            }
            return resultSet;
        }
    }
}
