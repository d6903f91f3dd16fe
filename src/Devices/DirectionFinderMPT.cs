using System;
using System.Globalization;
using System.Text;
using SolmeRix.Communications;

namespace SolmeRix.Devices
{
    /// <summary>
    /// The MPT direction-finding unit. Its frames carry a two-byte message id (least significant
    /// byte first) and the data. Before it sends frames the unit may ask for a login in plain
    /// text; until it says "ready:" every send is dropped. The receiver's ids (0x0014-0x0017) and
    /// the serial-port data (0x0026) on the same link are left to ReceiverMPT and the GPS/compass.
    /// </summary>
    public class DirectionFinderMPT : DirectionFinder
    {
        #region MESSAGE IDS
        private const int MSG_BEARING = 0x0000;
        private const int MSG_HARDWARE_ID = 0x000E;
        private const int MSG_SOFTWARE_ID = 0x000F;

        private const int CMD_AVERAGES = 0x0002;
        private const int CMD_ATTENUATOR = 0x0003;
        private const int CMD_AUDIO_VOLUME = 0x0004;
        private const int CMD_RECEIVER_TYPE = 0x0006;

        // The unit's manual names no id for these commands. Each is held here, in one place, to
        // be corrected when the id is known.
        private const int CMD_ANTENNA = 0x0030;             // byte: ANTENNA value
        private const int CMD_CAL_BEARING = 0x0031;         // short: bearing in tenths of a degree
        private const int CMD_CAL_SMETER = 0x0032;          // short: S-meter level
        private const int CMD_MODE = 0x0033;                // byte: DF_MODE value
        private const int CMD_GATE_PULSE_WIDTH = 0x0034;    // short: width
        private const int CMD_RESET = 0x0035;               // no data
        private const int CMD_FACTORY_DEFAULTS = 0x0036;    // no data
        private const int CMD_SERIAL_PORT = 0x0037;         // ASCII "port,baud,data bits,stop bits,parity letter"
        private const int CMD_AUDIO_ENABLE = 0x0038;        // short: IP port, then the ASCII IP address
        private const int CMD_AUDIO_DISABLE = 0x0039;       // no data
        #endregion

        /// <summary>
        /// Bearing accuracy of the unit in degrees.
        /// </summary>
        private const double MPT_STD_DEV = 2.0;

        /// <summary>
        /// Ends each line of the login answers.
        /// </summary>
        private const string LOGIN_LINE_END = "\r\n";

        private int receiverVolume = 20;

        public DirectionFinderMPT(ComConnection connection)
            : base(connection, DF_TYPE.MPT, MPT_STD_DEV)
        {
        }

        #region PROPERTIES
        /// <summary>
        /// The unit's audio volume, 0 (loudest) to 96 (muted).
        /// </summary>
        public int ReceiverVolume
        {
            get { return receiverVolume; }
            set
            {
                receiverVolume = value;
                SendCommand(EncoderMPT.MakeByteCommand(CMD_AUDIO_VOLUME, value));
            }
        }
        #endregion

        #region RECEIVING
        protected override void OnMessageReceived(MessageEventArgs e)
        {
            base.OnMessageReceived(e);
            MessageReceived m = e.Message;
            if (m.Data == null)
                return;
            if (m.Type == Message.MessageType.PASSWORD)
            {
                AnswerLoginPrompt(Encoding.ASCII.GetString(m.Data));
            }
            else if (m.Type == Message.MessageType.MPT && m.Data.Length >= 2)
            {
                int id = m.Data[0] | (m.Data[1] << 8);
                string text = Encoding.ASCII.GetString(m.Data, 2, m.Data.Length - 2);
                switch (id)
                {
                    case MSG_BEARING:
                        DecodeBearing(text);
                        break;
                    case MSG_HARDWARE_ID:
                        hardwareVersion = text.Trim('\0', '\r', '\n', ' ');
                        OnHardwareVersionReceived();
                        break;
                    case MSG_SOFTWARE_ID:
                        softwareVersion = text.Trim('\0', '\r', '\n', ' ');
                        OnSoftwareVersionReceived();
                        break;
                }
            }
        }

        /// <summary>
        /// Answers "login:" with the user name and "password:" with the password; "ready:" means
        /// the unit accepted them.
        /// </summary>
        private void AnswerLoginPrompt(string prompt)
        {
            if (prompt.Contains("login:"))
                SendLoginLine(Username);
            else if (prompt.Contains("password:"))
                SendLoginLine(Password);
            else if (prompt.Contains("ready:"))
                PasswordAccepted();
        }

        private void SendLoginLine(string s)
        {
            byte[] data = Encoding.ASCII.GetBytes((s ?? string.Empty) + LOGIN_LINE_END);
            MessageSend m = new MessageSend(data, Message.MessageType.PASSWORD);
            m.SentTo = "MPT";
            SendMessageWithoutPasswordVerified(m);
        }

        /// <summary>
        /// "bearing,S-meter,averages,audio level[,UTC time]", for example "123.4,200,2,512,12:34:56".
        /// </summary>
        private void DecodeBearing(string text)
        {
            string[] fields = text.Trim('\0', '\r', '\n', ' ').Split(',');
            if (fields.Length < 2)
                return;
            bearing = double.Parse(fields[0], CultureInfo.InvariantCulture);
            sMeter = (int)double.Parse(fields[1], CultureInfo.InvariantCulture);
            bearingTime = fields.Length > 4 ? ParseUtcTime(fields[4].Trim()) : DateTime.MinValue;
            OnBearingReceived();
        }

        /// <summary>
        /// Reads the unit's UTC time stamp ("hh:mm:ss", "hhmmss" with or without fractions, or a
        /// full date and time) and gives it as local time, as the workstation stamps its bearings;
        /// a time without a date is taken on today's UTC date. DateTime.MinValue when there is none.
        /// </summary>
        private static DateTime ParseUtcTime(string s)
        {
            DateTime t;
            if (s.Length == 0)
                return DateTime.MinValue;
            if (s.IndexOf(':') < 0 && s.IndexOf('-') < 0 && s.IndexOf('/') < 0)
            {
                if (DateTime.TryParseExact(s, new[] { "HHmmss", "HHmmss.f", "HHmmss.ff", "HHmmss.fff" },
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out t))
                    return DateTime.SpecifyKind(DateTime.UtcNow.Date + t.TimeOfDay, DateTimeKind.Utc).ToLocalTime();
                return DateTime.MinValue;
            }
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture,
                    DateTimeStyles.NoCurrentDateDefault | DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t))
            {
                if (t.Date == DateTime.MinValue.Date)
                    t = DateTime.UtcNow.Date + t.TimeOfDay;
                return DateTime.SpecifyKind(t, DateTimeKind.Utc).ToLocalTime();
            }
            return DateTime.MinValue;
        }
        #endregion

        #region SENDING
        private void SendCommand(byte[] command)
        {
            MessageSend m = new MessageSend(command, Message.MessageType.MPT);
            m.SentTo = "MPT";
            SendMessage(m);
        }

        private static byte[] MakeCommand(int id, byte[] data)
        {
            byte[] command = new byte[data.Length + 2];
            command[0] = (byte)(id & 0xFF);
            command[1] = (byte)((id >> 8) & 0xFF);
            Buffer.BlockCopy(data, 0, command, 2, data.Length);
            return command;
        }

        /// <summary>
        /// Asks the unit to stream its audio to the given IP address and port.
        /// </summary>
        public void EnableAudioConnection(int ipPort, string incomingIPAddress)
        {
            byte[] address = Encoding.ASCII.GetBytes(incomingIPAddress ?? string.Empty);
            byte[] data = new byte[address.Length + 2];
            data[0] = (byte)(ipPort & 0xFF);
            data[1] = (byte)((ipPort >> 8) & 0xFF);
            Buffer.BlockCopy(address, 0, data, 2, address.Length);
            SendCommand(MakeCommand(CMD_AUDIO_ENABLE, data));
        }

        public void DisableAudioConnection()
        {
            SendCommand(MakeCommand(CMD_AUDIO_DISABLE, new byte[0]));
        }

        /// <summary>
        /// Only the receivers the unit knows are sent: R8500 0, PCR1500 1, PCR2500 2, AR8600 3,
        /// AR5000 4.
        /// </summary>
        protected override void SetReceiver(Receiver.ReceiverType type)
        {
            int code;
            switch (type)
            {
                case Receiver.ReceiverType.ICOM_R8500: code = 0; break;
                case Receiver.ReceiverType.ICOM_R1500: code = 1; break;
                case Receiver.ReceiverType.ICOM_R2500: code = 2; break;
                case Receiver.ReceiverType.AOR_AR8600: code = 3; break;
                case Receiver.ReceiverType.AOR_AR5000: code = 4; break;
                default: return;
            }
            SendCommand(EncoderMPT.MakeByteCommand(CMD_RECEIVER_TYPE, code));
        }

        protected override void SetAverages(int averages)
        {
            SendCommand(EncoderMPT.MakeByteCommand(CMD_AVERAGES, averages));
        }

        protected override void SetAttenuator(bool atten)
        {
            SendCommand(EncoderMPT.MakeByteCommand(CMD_ATTENUATOR, atten ? 1 : 0));
        }

        protected override void SetAntenna(ANTENNA ant)
        {
            SendCommand(EncoderMPT.MakeByteCommand(CMD_ANTENNA, (int)ant));
        }

        protected override void SetMode(DF_MODE mode)
        {
            SendCommand(EncoderMPT.MakeByteCommand(CMD_MODE, (int)mode));
        }

        public override void CalBearing(double value)
        {
            SendCommand(EncoderMPT.MakeUint16Command(CMD_CAL_BEARING, (int)Math.Round(value * 10)));
        }

        public override void CalSMeter(int value)
        {
            SendCommand(EncoderMPT.MakeUint16Command(CMD_CAL_SMETER, value));
        }

        protected override void SetGatePulseWidth(int width)
        {
            SendCommand(EncoderMPT.MakeUint16Command(CMD_GATE_PULSE_WIDTH, width));
        }

        public override void ResetProcessor()
        {
            SendCommand(MakeCommand(CMD_RESET, new byte[0]));
        }

        public override void SetFactoryDefaults()
        {
            SendCommand(MakeCommand(CMD_FACTORY_DEFAULTS, new byte[0]));
        }

        public override void SetSerialPortParameters(int port, SerialPortParameters parms)
        {
            string s = port.ToString() + "," + parms.BaudRate.ToString() + "," + parms.DataBits.ToString() + ","
                + (parms.StopBits == SerialPortParameters.STOP_BITS.TWO ? "2" : parms.StopBits == SerialPortParameters.STOP_BITS.ONEPT5 ? "1.5" : "1")
                + "," + parms.Parity.ToString().Substring(0, 1);
            SendCommand(MakeCommand(CMD_SERIAL_PORT, Encoding.ASCII.GetBytes(s)));
        }
        #endregion
    }
}
