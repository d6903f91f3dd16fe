/*
 * Drives a direction finder over a ComConnection using short ASCII commands and comma-separated
 * text replies. Outgoing commands are framed by SendDFCommand. Incoming messages first go to the
 * base handler, then are split into fields, have any '*' suffix cut from the last field and are
 * dispatched on the first field. Bearing, version and panel replies update inherited fields and
 * then raise the matching notification.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using SolmeRix.Communications;

namespace SolmeRix.Devices
{
    class DirectionFinder6002 : DirectionFinder6000
    {
        public DirectionFinder6002(ComConnection connection)
            : base(connection)
        {
            // Four default serial port parameter sets are allocated.
            serialPortParameters = new SerialPortParameters[4] { new SerialPortParameters(), new SerialPortParameters(),
                                                                 new SerialPortParameters(), new SerialPortParameters()};
        }

        override protected void SendDFCommand(int cmdNumber)
        {
            // Frames the command number, e.g. 997 becomes "$997\r".
            string s = "$" + cmdNumber.ToString() + "\r";
            MessageSend m = new MessageSend(Encoding.ASCII.GetBytes(s), Message.MessageType.TEXT);
            m.SentTo = "F0";
            SendMessage(m);
        }

        override protected void OnMessageReceived(MessageEventArgs e)
        {
            // The base handler runs before this class parses the message.
            base.OnMessageReceived(e);
            string[] tokens = ASCIIEncoding.ASCII.GetString(e.Message.Data).Split(',');
            int lastToken = tokens.Length - 1;
            // Text from an asterisk onward in the last field is dropped, e.g. "1*..." becomes "1";
            // an asterisk at position zero is left in place.
            int asteriskIndex = tokens[lastToken].IndexOf('*');
            if (asteriskIndex > 0)
                tokens[lastToken] = tokens[lastToken].Remove(asteriskIndex);

            switch (tokens[0])
            {
                case "DFBRG":
                    bearing = Double.Parse(tokens[1], CultureInfo.InvariantCulture);
                    sMeter = int.Parse(tokens[2]);
                    // Bearing and S-meter are always stored, but the bearing event fires only when
                    // the fourth field is "1".
                    if (tokens[3] == "1")
                        OnBearingReceived();
                    break;
                case "DFHW":
                    hardwareVersion = tokens[1];
                    OnHardwareVersionReceived();
                    break;
                case "DFSW":
                    softwareVersion = tokens[1];
                    OnSoftwareVersionReceived();
                    break;
                case "DFPNL":
                    int avIndex = Int32.Parse(tokens[1]);
                    // Maps the index to an averaging count; an unknown index keeps the previous
                    // value.
                    switch (avIndex)
                    {
                        case 0:
                            averages = 1;
                            break;
                        case 1:
                            averages = 2;
                            break;
                        case 2:
                            averages = 4;
                            break;
                        case 3:
                            averages = 10;
                            break;
                        case 4:
                            averages = 20;
                            break;
                        default:
                            break;
                    }

                    int srIndex = int.Parse(tokens[2]);
                    // Index 0 gives 0; each higher index doubles from 300, e.g. 1 gives 300 and 3
                    // gives 1200.
                    if (srIndex == 0)
                        sweepRate = 0;
                    else
                        sweepRate = 300 * (1 << (srIndex - 1));
                    // The first character is read as a hex digit, e.g. '6' (binary 110) gives
                    // dimmed, attenuator on, calibration on.
                    string p = tokens[3][0].ToString();
                    int intp = System.Convert.ToInt32(p, 16);
                    displayDimmed = (intp & 0x1)==0?true:false;
                    attenuator = (intp & 0x2) !=0;
                    calOn = (intp & 0x4) != 0;
                    OnParametersReceived();
                    break;
                default:
                    break;
            }

        }

        public override void PollForParameters()
        {
            SendDFCommand(997);
        }


    }
}
