using System;
using System.Globalization;

namespace SolmeRix.Devices
{
    /// <summary>
    /// Decodes the replies of the AOR AR8600 to the commands ReceiverCommandEncoderAOR_AR8600
    /// sends. Receiver puts it in MemoryManual while memories are read one by one (MR) and back
    /// in VFO when the bank is done.
    /// </summary>
    public class ReceiverCommandDecoderAOR_AR8600 : ReceiverCommandDecoderAOR
    {
        /// <summary>
        /// What the receiver is doing, which tells how its replies are read
        /// </summary>
        public enum Mode8600 { VFO, MemoryManual }

        /// <summary>
        /// Bank letters in bank order, as the encoder names them
        /// </summary>
        private const string bankLetters = "ABCDEFGHIJabcdefghij";

        private Mode8600 vfoMode = Mode8600.VFO;

        /// <summary>
        /// Creates the decoder, in VFO mode
        /// </summary>
        public ReceiverCommandDecoderAOR_AR8600()
        {
        }

        /// <summary>
        /// VFO: replies are the tuned frequency and settings. MemoryManual: replies answer the
        /// memory requests, and a "---" reply is an empty channel.
        /// </summary>
        public Mode8600 VFOMode
        {
            get { return vfoMode; }
            set { vfoMode = value; }
        }

        /// <summary>
        /// Decodes one reply line: in MemoryManual a memory read (MR) or an empty channel ("---",
        /// reported as channel -1/-1, which Receiver puts in the channel being read), the squelch
        /// level (DB), and everything else as the AOR base decodes it.
        /// </summary>
        protected override bool DecodeLine(string line)
        {
            if ((vfoMode == Mode8600.MemoryManual) && line.Contains("---"))
            {
                OnMemoryChannelReceived(-1, -1, "0", string.Empty);
                return true;
            }
            if ((vfoMode == Mode8600.MemoryManual) && line.StartsWith("MR") && line.Contains("RF"))
            {
                return DecodeMemoryChannel(line);
            }
            if (line.StartsWith("DB"))
            {
                return DecodeSquelch(line);
            }
            return base.DecodeLine(line);
        }

        /// <summary>
        /// A memory in the form the encoder writes it: "MX" or "MR", the bank letter and two
        /// channel digits, RF with the frequency, and TM with the name to the end of the line.
        /// </summary>
        protected override bool DecodeMemoryChannel(string msgString)
        {
            int index = msgString.IndexOf("MX");
            if (index < 0)
            {
                index = msgString.IndexOf("MR");
            }
            if (index < 0)
            {
                return false;
            }
            index += 2;
            while ((index < msgString.Length) && (msgString[index] == ' '))
            {
                index++;
            }
            if (index + 3 > msgString.Length)
            {
                return false;
            }
            int bank = bankLetters.IndexOf(msgString[index]);
            int channel;
            if ((bank < 0) || !int.TryParse(msgString.Substring(index + 1, 2), NumberStyles.None, CultureInfo.InvariantCulture, out channel))
            {
                return false;
            }
            double frequency = ReadFrequency(msgString, "RF");
            string name = string.Empty;
            int nameIndex = msgString.IndexOf("TM");
            if (nameIndex >= 0)
            {
                name = msgString.Substring(nameIndex + 2).Trim();
            }
            OnMemoryChannelReceived(bank, channel, frequency.ToString(), name);
            return true;
        }

        /// <summary>
        /// The squelch level after "DB"
        /// </summary>
        private bool DecodeSquelch(string msgString)
        {
            int level;
            string digits = msgString.Substring(2).Trim();
            if (int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out level))
            {
                Squelch = level;
                return true;
            }
            return false;
        }
    }
}
