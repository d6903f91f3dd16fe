using System;
using SolmeRix.Communications;

namespace SolmeRix.Devices
{
    /// <summary>
    /// The DDF6000 series. Every command is a number sent as "$&lt;number&gt;\r"; a command with a
    /// setting is the command's first number plus the setting. The unit answers with DFBRG, DFHW,
    /// DFSW and DFPNL sentences, decoded by the subclasses.
    /// </summary>
    public abstract class DirectionFinder6000 : DirectionFinder
    {
        #region COMMAND NUMBERS
        // Only $997 (DirectionFinder6002.PollForParameters) is known from the unit's files. The
        // other numbers are not documented: each is held here, in one place, to be corrected when
        // the unit's list is at hand.
        protected const int CMD_AVERAGES = 900;             // + index 0..4 (1, 2, 4, 10, 20 averages)
        protected const int CMD_ATTENUATOR_OFF = 910;
        protected const int CMD_ATTENUATOR_ON = 911;
        protected const int CMD_ANTENNA = 920;              // + ANTENNA value
        protected const int CMD_MODE = 930;                 // + DF_MODE value
        protected const int CMD_RECEIVER = 940;             // + Receiver.ReceiverType value
        protected const int CMD_SERIAL_PORT = 960;          // + port 0..3
        protected const int CMD_RESET = 980;
        protected const int CMD_FACTORY_DEFAULTS = 981;
        protected const int CMD_CAL_BEARING = 1000;         // + bearing in whole degrees 0..359
        protected const int CMD_CAL_SMETER = 2000;          // + S-meter level 0..255
        protected const int CMD_GATE_PULSE_WIDTH = 3000;    // + width
        #endregion

        /// <summary>
        /// Bearing accuracy of the series in degrees.
        /// </summary>
        private const double SERIES_STD_DEV = 3.0;

        /// <summary>
        /// The averaging counts the unit offers, in the order of its averaging index.
        /// </summary>
        private static readonly int[] averagingCounts = { 1, 2, 4, 10, 20 };

        #region MEMBER VARIABLES
        protected SerialPortParameters[] serialPortParameters;
        protected int averages;
        protected bool attenuator;
        protected int sweepRate;
        protected bool displayDimmed;
        protected bool calOn;
        #endregion

        public event EventHandler ParametersReceived;

        #region CLASS CONSTRUCTORS
        protected DirectionFinder6000(ComConnection connection)
            : base(connection, DF_TYPE.DDF6002, SERIES_STD_DEV)
        {
        }
        #endregion

        #region PROTECTED METHODS
        /// <summary>
        /// Sends the numbered command as "$&lt;number&gt;\r" on the unit's link.
        /// </summary>
        protected abstract void SendDFCommand(int cmdNumber);

        protected void OnParametersReceived()
        {
            if (ParametersReceived != null)
                ParametersReceived(this, new EventArgs());
        }

        /// <summary>
        /// The unit's parameters are read as soon as the link is ready.
        /// </summary>
        protected override void OnConnectionReady()
        {
            base.OnConnectionReady();
            PollForParameters();
        }
        #endregion

        #region SET-UP COMMANDS
        public abstract void PollForParameters();

        public override void CalBearing(double value)
        {
            int degrees = (int)Math.Round(value) % 360;
            if (degrees < 0)
                degrees += 360;
            SendDFCommand(CMD_CAL_BEARING + degrees);
        }

        public override void CalSMeter(int value)
        {
            SendDFCommand(CMD_CAL_SMETER + value);
        }

        public override void SetFactoryDefaults()
        {
            SendDFCommand(CMD_FACTORY_DEFAULTS);
        }

        public override void ResetProcessor()
        {
            SendDFCommand(CMD_RESET);
        }

        public override void SetSerialPortParameters(int port, SerialPortParameters parms)
        {
            if (serialPortParameters != null && port >= 0 && port < serialPortParameters.Length)
                serialPortParameters[port] = parms;
            SendDFCommand(CMD_SERIAL_PORT + port);
        }

        protected override void SetReceiver(Receiver.ReceiverType type)
        {
            SendDFCommand(CMD_RECEIVER + (int)type);
        }

        protected override void SetAntenna(ANTENNA ant)
        {
            SendDFCommand(CMD_ANTENNA + (int)ant);
        }

        protected override void SetAttenuator(bool atten)
        {
            SendDFCommand(atten ? CMD_ATTENUATOR_ON : CMD_ATTENUATOR_OFF);
        }

        /// <summary>
        /// The unit takes the nearest count it offers at or above the one asked for (20 at most).
        /// </summary>
        protected override void SetAverages(int averages)
        {
            int index = 0;
            while (index < averagingCounts.Length - 1 && averagingCounts[index] < averages)
                index++;
            SendDFCommand(CMD_AVERAGES + index);
        }

        protected override void SetMode(DF_MODE mode)
        {
            SendDFCommand(CMD_MODE + (int)mode);
        }

        protected override void SetGatePulseWidth(int width)
        {
            SendDFCommand(CMD_GATE_PULSE_WIDTH + width);
        }
        #endregion
    }
}
