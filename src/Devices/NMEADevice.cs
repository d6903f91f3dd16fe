using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using SolmeRix.Communications;

namespace SolmeRix.Devices
{
    /// <summary>
    /// A device whose NMEA sentences come over a shared link, either one sentence per NMEA or
    /// text message, or, with ConnectedViaMPT, as the bytes of the MPT unit's serial-port-data
    /// messages, which are gathered per port into lines.
    /// </summary>
    public abstract class NMEADevice : Device
    {
        /// <summary>
        /// MPT message id of the data that arrived on one of the unit's serial ports: byte 0 is
        /// the port number, the rest the data.
        /// </summary>
        private const int MPT_SERIAL_PORT_DATA = 0x0026;

        private bool connectedViaMPT;
        private readonly Dictionary<int, StringBuilder> portLines = new Dictionary<int, StringBuilder>();

        protected NMEADevice(ComConnection connection)
            : base(connection)
        {
        }

        public bool ConnectedViaMPT
        {
            get { return connectedViaMPT; }
            set { connectedViaMPT = value; }
        }

        protected override void OnMessageReceived(MessageEventArgs e)
        {
            base.OnMessageReceived(e);
            MessageReceived m = e.Message;
            if (m.Data == null)
                return;
            if (connectedViaMPT)
            {
                if (m.Type == Message.MessageType.MPT && m.Data.Length > 3
                    && (m.Data[0] | (m.Data[1] << 8)) == MPT_SERIAL_PORT_DATA)
                {
                    StringBuilder line;
                    if (!portLines.TryGetValue(m.Data[2], out line))
                    {
                        line = new StringBuilder();
                        portLines[m.Data[2]] = line;
                    }
                    for (int i = 3; i < m.Data.Length; i++)
                    {
                        char c = (char)m.Data[i];
                        if (c == '\r' || c == '\n')
                        {
                            if (line.Length > 0)
                                ParseSentence(line.ToString());
                            line.Length = 0;
                        }
                        else
                            line.Append(c);
                    }
                }
            }
            else if (m.Type == Message.MessageType.NMEA || m.Type == Message.MessageType.TEXT)
            {
                ParseSentence(Encoding.ASCII.GetString(m.Data));
            }
        }

        /// <summary>
        /// Cuts off the '$', the checksum and the line end, and hands the fields on by the
        /// sentence's last three letters (GGA of GPGGA, for example).
        /// </summary>
        private void ParseSentence(string sentence)
        {
            string s = sentence.Trim();
            if (s.StartsWith("$"))
                s = s.Substring(1);
            int asterisk = s.IndexOf('*');
            if (asterisk >= 0)
                s = s.Remove(asterisk);
            string[] fields = s.Split(',');
            if (fields[0].Length != 5)
                return;
            try
            {
                OnSentence(fields[0].Substring(2), fields);
            }
            catch (FormatException)
            {
                // a garbled sentence is dropped
            }
            catch (IndexOutOfRangeException)
            {
            }
        }

        /// <summary>
        /// Handles one sentence: its type (GGA, VTG, ...) and its fields, fields[0] being its name.
        /// </summary>
        protected abstract void OnSentence(string type, string[] fields);

        protected static double ParseDouble(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Puts an angle into 0 to 360.
        /// </summary>
        protected static double Wrap360(double angle)
        {
            angle %= 360;
            return angle < 0 ? angle + 360 : angle;
        }
    }
}
