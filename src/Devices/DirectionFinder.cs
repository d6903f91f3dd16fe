using System;
using Doppler.GeoConversion;
using SolmeRix.Communications;

namespace SolmeRix.Devices
{
    /// <summary>
    /// A direction-finding unit on its connection. A subclass decodes the unit's messages, sets
    /// bearing and sMeter and calls OnBearingReceived; the set-up members send the unit's commands.
    /// </summary>
    public abstract class DirectionFinder : Device
    {
        #region ENUMS
        public enum DF_TYPE
        {
            DDF6001,
            DDF6002,
            MPT,
            SIM
        }

        /// <summary>
        /// Antenna bands: VHF up to 250 MHz, UHF above 250 MHz, THF above 500 MHz.
        /// </summary>
        public enum ANTENNA
        {
            VHF,
            UHF,
            THF
        }

        public enum DF_MODE
        {
            NORMAL,
            GATED
        }
        #endregion

        #region EVENTS
        public event EventHandler BearingReceived;
        public event EventHandler HardwareVersionReceived;
        public event EventHandler SoftwareVersionReceived;
        #endregion

        #region MEMBER VARIABLES
        /// <summary>
        /// Default bearing accuracy in degrees of a unit class that names none.
        /// </summary>
        private const double DEFAULT_STD_DEV = 5.0;

        protected double bearing;
        protected int sMeter;
        protected DateTime bearingTime = DateTime.MinValue;
        protected GeographicalLocation geoLocation = null;
        protected double heading = -1;
        protected string hardwareVersion;
        protected string softwareVersion;
        private readonly DF_TYPE type;
        private readonly double stdDev;
        private double randomStdDevBase;
        private Receiver.ReceiverType receiverType = Receiver.ReceiverType.OTHER;
        private ANTENNA antenna = ANTENNA.VHF;
        #endregion

        #region CLASS CONSTRUCTORS
        /// <summary>
        /// A unit built without a type is the simulated one.
        /// </summary>
        protected DirectionFinder(ComConnection connection)
            : this(connection, DF_TYPE.SIM, DEFAULT_STD_DEV)
        {
        }

        /// <param name="stdDev">the unit class's bearing accuracy in degrees</param>
        protected DirectionFinder(ComConnection connection, DF_TYPE type, double stdDev)
            : base(connection)
        {
            this.type = type;
            this.stdDev = stdDev;
            this.randomStdDevBase = stdDev;
        }
        #endregion

        #region PROPERTIES
        public virtual DF_TYPE Type
        {
            get { return type; }
        }

        public double Bearing
        {
            get { return bearing; }
        }

        public int SMeter
        {
            get { return sMeter; }
        }

        /// <summary>
        /// The unit's own time of the last bearing; DateTime.MinValue when the unit gives none.
        /// </summary>
        public DateTime BearingTime
        {
            get { return bearingTime; }
        }

        /// <summary>
        /// The unit's own position; null when it has none.
        /// </summary>
        public GeographicalLocation GeoLocation
        {
            get { return geoLocation; }
        }

        /// <summary>
        /// The unit's own heading; negative when it has none.
        /// </summary>
        public double Heading
        {
            get { return heading; }
        }

        /// <summary>
        /// The unit class's bearing standard deviation in degrees.
        /// </summary>
        public double StdDev
        {
            get { return stdDev; }
        }

        /// <summary>
        /// The unit's current bearing accuracy in degrees, the one RandomStdDevBase sets.
        /// </summary>
        public double RandomStdev
        {
            get { return randomStdDevBase; }
        }

        public double RandomStdDevBase
        {
            get { return randomStdDevBase; }
            set { randomStdDevBase = value; }
        }

        /// <summary>
        /// Setting it tells the unit which receiver it works with.
        /// </summary>
        public Receiver.ReceiverType ReceiverType
        {
            get { return receiverType; }
            set
            {
                receiverType = value;
                SetReceiver(value);
            }
        }

        /// <summary>
        /// Setting it switches the unit to that antenna.
        /// </summary>
        public ANTENNA Antenna
        {
            get { return antenna; }
            set
            {
                antenna = value;
                SetAntenna(value);
            }
        }
        #endregion

        #region PROTECTED METHODS
        protected void OnBearingReceived()
        {
            if (BearingReceived != null)
                BearingReceived(this, new EventArgs());
        }

        protected void OnHardwareVersionReceived()
        {
            if (HardwareVersionReceived != null)
                HardwareVersionReceived(this, new EventArgs());
        }

        protected void OnSoftwareVersionReceived()
        {
            if (SoftwareVersionReceived != null)
                SoftwareVersionReceived(this, new EventArgs());
        }
        #endregion

        #region SET-UP COMMANDS
        public abstract void CalBearing(double value);
        public abstract void CalSMeter(int value);
        public abstract void SetFactoryDefaults();
        public abstract void ResetProcessor();
        public abstract void SetSerialPortParameters(int port, SerialPortParameters parms);
        protected abstract void SetReceiver(Receiver.ReceiverType type);
        protected abstract void SetAntenna(ANTENNA ant);
        protected abstract void SetAttenuator(bool atten);
        protected abstract void SetAverages(int averages);
        protected abstract void SetMode(DF_MODE mode);
        protected abstract void SetGatePulseWidth(int width);
        #endregion
    }
}
