/*
 * Builds the ASCII command text for an AOR AR-5001D receiver and returns each command as ASCII
 * bytes. Each line of a command ends in CR LF, and several commands append a query line after the
 * setting line. It extends the AR5000 encoder, replacing the bank and channel counts and most
 * message formats. Two calls share state: MakeStartSearchCommand sets the inherited searching flag
 * and records the bank, and MakeStopSearchCommand clears the flag.
 */
using System;
using System.Text;

namespace SolmeRix.Devices
{
    //AR-5001D
	public class ReceiverCommandEncoderAOR_AR5001 : ReceiverCommandEncoderAOR_AR5000
	{
        /// <summary>
        /// Holds the bank last passed to MakeStartSearchCommand; it is 0 until a search starts.
        /// </summary>
        private int currentSearchBank = 0;

        public override int Banks
        {
	        get { return 40; }
        }
        
        public override int Channels
        {
	        get { return 50; }
        }
        
        public override int SearchBanks
        {
	        get { return 40; }
        }
        
        public override int SearchChannels
        {
	        get { return 30; }
        }
	
        public override byte[] MakeFrequencyMessage(double frequency)
        {
            // The frequency is written with four integer and five decimal digits, after an AU0
            // line, so 145.5 gives "AU0\r\nRF0145.50000\r\n".
            string msg = "AU0\r\n" + "RF" + frequency.ToString("0000.00000") + "\r\n";
            return Encoding.ASCII.GetBytes(msg);
        }

        public override byte[] MakeMemoryRequestCommand(int bank, int channel)
        {
            // "d2" pads to at least two digits without truncating, so bank 3, channel 7 gives
            // "MA0307", but a value over 99 widens the field.
            string ch = channel.ToString("d2");
            string bk = bank.ToString("d2");
            string outMessage = "MA" + bk + ch + "\r\n";

            return Encoding.ASCII.GetBytes(outMessage);
        }

        public override byte[] MakeMemorySetCommand(
            int bank, int channel, double frequency, string name, double stepSize = 0)
        {
            string outMessage = String.Empty;
            // A frequency of zero or below takes the MQ branch instead of writing the channel.
            if (frequency > 0)
            {
                string bk = bank.ToString("00");
                string ch = channel.ToString("00");

                // Scaling by 1e6 and formatting to ten digits rounds away the fraction, so 145.5
                // becomes "RF0145500000".
                outMessage = "MX" + bk + ch + " RF" + (frequency * 1e6).ToString("0000000000") + " AU0 MD24";
                // A null name is not equal to String.Empty, so it takes this branch; concatenating
                // null adds nothing and leaves just " TM".
                if (name != String.Empty)
                {
                    outMessage += " TM" + name;
                }
                else
                {
                    outMessage += " TM ";
                }
                outMessage += "\r\n";

            }
            else
            {
                outMessage = "MQ" + bank.ToString("00") + channel.ToString("00") + "\r\n";
            }

            // An MA request for the same bank and channel is appended after either branch, so the
            // bytes always hold two lines.
            outMessage += "MA" + bank.ToString("00") + channel.ToString("00") + "\r\n";

            return Encoding.ASCII.GetBytes(outMessage);
        }

        public override byte[] MakeStartScanCommand(int bank)
        {
            string bk = bank.ToString("00");

            string outCommand = "MS" + bk + "\r\n";
            return Encoding.ASCII.GetBytes(outCommand);
        }

        public override byte[] MakeSquelchCommand(int squelchLevel)
        {
            // Pads the level to three digits, so 5 becomes "RQ005".
            string sLevel = squelchLevel.ToString("d3");
            
            //First issue the command to select squelch level, second to set squelch level
            string outCommand = "RQ" + sLevel + "\r\n" + "RQ\r\n";

            return Encoding.ASCII.GetBytes(outCommand);
        }

        public override byte[] MakeSetSearchBank(
            int bank, double startFreq, double endFreq, double step, string title)
        {
            //Frequencies come in as MHz and must be in Hz when passed to receiver
            double start = Math.Round(startFreq * 1e6, System.MidpointRounding.AwayFromZero);
            double end = Math.Round(endFreq * 1e6, System.MidpointRounding.AwayFromZero);
            // The step is scaled by 1000 and rounded away from zero, so 0.0125 gives 12.5 and then
            // 13.
            double s = Math.Round(step * 1000, System.MidpointRounding.AwayFromZero);

            // For bank 2 from 118 to 137 with step 0.025, this gives "SE02 SL0118000000
            // SU0137000000 ST000025 ..." followed by the fixed settings and the title.
            string outCommand = "SE" + bank.ToString("00") +
                " SL" + start.ToString("0000000000") +
                " SU" + end.ToString("0000000000") +
                " ST" + s.ToString("000000") +
                " SH000000 AU0 MD24 BW5 AT0 TT" + title + "\r\n";

            return Encoding.ASCII.GetBytes(outCommand);
        }

        public override byte[] MakeReadSearchBank(int bank)
        {
            string outCommand = "SR" + bank.ToString("00") + "\r\n";

            return Encoding.ASCII.GetBytes(outCommand);
        }

        public override byte[] MakeSetPassFrequencyCommand(int bank, double frequency)
        {
            double freq = Math.Round(frequency * 1e6, System.MidpointRounding.AwayFromZero);

            // The "00 " format carries a literal trailing space, so bank 3 and 145.5 give "PW03
            // 0145500000".
            string outCommand = "PW" + bank.ToString("00 ") + freq.ToString("0000000000") + "\r\n";              

            return Encoding.ASCII.GetBytes(outCommand);
        }

        public override byte[] MakeDeletePassFrequency(int bank, int channel)
        {
            string outCommand = "PD" + bank.ToString("00") + channel.ToString("00") + "\r\n";

            return Encoding.ASCII.GetBytes(outCommand);
        }

        public override byte[] MakeStartSearchCommand(int bank)
        {
            // Sets the flag inherited from the base encoder; MakeStopSearchCommand clears it
            // again.
            searching = true;
            //Remember the search bank. Can set it when the VA command stops search. 
            currentSearchBank = bank;

            string outCommand = "SS" + bank.ToString("00") + "\r\n";

            return Encoding.ASCII.GetBytes(outCommand);
        }

        public override byte[] MakeStopSearchCommand()
        {
            searching = false;
            string outCommand = "VA\r\n";

            return Encoding.ASCII.GetBytes(outCommand);
        }

        public override byte[] MakeGetPassFrequencies(int bank)
        {
            string outCommand = "PR" + bank.ToString("00") + "\r\n";

            return Encoding.ASCII.GetBytes(outCommand);
        }
        public override byte[] MakeModeCommand(Receiver.ReceiveMode mode)
        {
            // The request always ends with "BW\r\nMD\r\n". UNDEFINED sends a bare "MD" first.
            string outCommand = "MD";
            
            switch (mode)
            {
                case Receiver.ReceiveMode.UNDEFINED:
                    outCommand += "\r\n";
                    break;

                // AM, for example, produces "MD02\r\nBW\r\nMD\r\n" once the trailing queries are
                // appended.
                case Receiver.ReceiveMode.AM:
                    outCommand += "02\r\n";
                    break;

                case Receiver.ReceiveMode.FM:
                    outCommand += "00\r\n";
                    break;

                case Receiver.ReceiveMode.WFM:
                    outCommand += "01\r\n";
                    break;

                case Receiver.ReceiveMode.LSB:
                    outCommand += "05\r\n";
                    break;

                case Receiver.ReceiveMode.USB:
                    outCommand += "04\r\n";
                    break;
                case Receiver.ReceiveMode.CW:
                    outCommand += "06\r\n";
                    break;
            }
            outCommand += "BW\r\nMD\r\n";
            
            return Encoding.ASCII.GetBytes(outCommand);
        }
		
		public override byte[] MakeIFBWCommand(int ifBW)
        {
            string outCommand = "BW";                
            // The thresholds are tested from largest to smallest and the first match picks the
            // digit, so 12000 fails 22500, passes 10500 and sends "BW5".
            if (ifBW >= 250000)
            {
                outCommand += "9\r\n";
            }
            else if (ifBW >= 150000)
            {
                outCommand += "8\r\n";
            }
            else if (ifBW >= 65000)
            {
                outCommand += "7\r\n";
            }
            else if (ifBW >= 22500)
            {
                outCommand += "6\r\n";
            }
            else if (ifBW >= 10500)
            {
                outCommand += "5\r\n";
            }
            else if (ifBW >= 4500)
            {
                outCommand += "4\r\n";
            }
            else if (ifBW >= 2000)
            {
                outCommand += "3\r\n";
            }
            else if (ifBW >= 750)
            {
                outCommand += "2\r\n";
            }
            else if (ifBW >= 350)
            {
                outCommand += "1\r\n";
            }
            else if (ifBW > 0)
            {
                outCommand += "0\r\n";
            }
            else
            {
                // A width of zero or below sends only a bare "BW" line.
                outCommand += "\r\n";
            }
            // The trailing bare BW line is added only when a width code was sent.
            if (ifBW > 0)
            {
                outCommand += "BW\r\n";
            }
            return Encoding.ASCII.GetBytes(outCommand);
        }
		
	}
}
