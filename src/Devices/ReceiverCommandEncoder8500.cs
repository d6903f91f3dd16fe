/*
 * Builds the command bytes for one receiver type: each Make method returns the bytes of a single
 * command, with numeric values packed by EncoderUtilities helpers. Level commands share the 0x14
 * prefix followed by a sub-command for squelch or volume, and memory commands share 0x1a. Bank and
 * channel counts are reported as zero. Search-bank, pass-frequency and hold-time operations return
 * null instead of bytes.
 */
using SolmeRix.Communications;
using System;
using System.Text;

namespace SolmeRix.Devices 
{
    public class ReceiverCommandEncoder8500 : ReceiverCommandEncoder
    {
        #region Variables

        const byte freqCommand = 5;
        const byte squelchCommand = 3;
        const byte volumeCommand = 1;
        const byte levelCommand = 0x14;

        const byte getFreq = 0x03;

        protected const byte memRequestCmd = 0x1a;
        
        #endregion

        #region Properties
        public override int Banks
        {
            get { return 0; }
        }

        public override int Channels
        {
            get { return 0; }
        }
        #endregion

        #region Make Commands

        /// <summary>
        /// Six bytes: the command byte 5 followed by five bytes from freq2bcd. The frequency is
        /// encoded as given, with no scaling, unlike in MakeMemorySetCommand.
        /// </summary>
        public override byte[] MakeFrequencyMessage(double frequency)
        {
            byte[] messageBytes = new byte[6];
            messageBytes[0] = freqCommand;
            byte[] bcdBytes = EncoderUtilities.freq2bcd(frequency, 5);
            Buffer.BlockCopy(bcdBytes, 0, messageBytes, 1, bcdBytes.Length);
            return messageBytes;
        }

        public override byte[] MakeSquelchCommand(int squelch)
        {
            // The two bytes from short2bcd are written in reverse order, element 1 first and then
            // element 0, after the 0x14 prefix and the sub-command.
            var messageBytes = new byte[] { levelCommand, squelchCommand, 0, 0 };
            var tmpBytes = EncoderUtilities.short2bcd((short)squelch);
            messageBytes[2] = tmpBytes[1];
            messageBytes[3] = tmpBytes[0];
            return messageBytes;
        }
        public override byte[] MakeVolumeCommand(int volLevel)
        {
            var messageBytes = new byte[] { levelCommand, volumeCommand, 0, 0 };
            var tmpBytes = EncoderUtilities.short2bcd((short)volLevel);
            messageBytes[2] = tmpBytes[1];
            messageBytes[3] = tmpBytes[0];

            return messageBytes;

        }
        /// <summary>
        /// The get commands are the set commands without their value bytes.
        /// </summary>
        public override byte[] MakeGetFrequencyCommand()
        {
            return new byte[] { getFreq };
        }
        public override byte[] MakeGetVolumeCommand()
        {
            return new byte[] { levelCommand, volumeCommand };
        }
        public override byte[] MakeGetSquelchCommand()
        {
            return new byte[] { levelCommand, squelchCommand };
        }
        /// <summary>
        /// Read request: 0x1a, 0x01, the bank as one BCD byte, then the channel as two BCD bytes
        /// from int2bcd.
        /// </summary>
        public override byte[] MakeMemoryRequestCommand(int bank, int channel)
        {
            var sndData = new byte[] { memRequestCmd, 0x01, EncoderUtilities.bcd((uint)bank), 0x00, 0x00 };
            var bytes = EncoderUtilities.int2bcd((uint)channel, 2);
            sndData[3] = bytes[0];
            sndData[4] = bytes[1];

            return sndData;
        }
        /// <summary>
        /// A frequency above zero builds a 25-byte write: five header bytes, five frequency bytes,
        /// seven fixed bytes and eight name bytes. Zero or a negative frequency builds a six-byte
        /// message ending in 0xff instead. stepSize is not used.
        /// </summary>
        public override byte[] MakeMemorySetCommand(int bank, int channel, double frequency, string name, double stepSize = 0.0)
        {
            // dataIndex starts at -1 because each write pre-increments it, so the first byte lands
            // at index 0.
            var dataIndex = -1;
            byte[] sndData;

            if (frequency > 0)
            {
                sndData = new byte[25];
                sndData[++dataIndex] = memRequestCmd;
                sndData[++dataIndex] = 0x00;
                sndData[++dataIndex] = EncoderUtilities.bcd((uint)bank);
                var bytes = EncoderUtilities.int2bcd((uint)channel, 2);
                sndData[++dataIndex] = bytes[0];
                sndData[++dataIndex] = bytes[1];

                // Here the frequency is multiplied by 1e6 before encoding, which
                // MakeFrequencyMessage does not do.
                foreach (var aByte in EncoderUtilities.freq2bcd((frequency) * 1e6, 5))
                {
                    sndData[++dataIndex] = aByte;
                }
                sndData[++dataIndex] = 0x05;
                sndData[++dataIndex] = 0x01;
                sndData[++dataIndex] = EncoderUtilities.bcd(3);
                sndData[++dataIndex] = 0x00;
                sndData[++dataIndex] = 0x05;
                sndData[++dataIndex] = 0x00;
                sndData[++dataIndex] = 0x00;


                int numSpaces = 0;
                if (string.IsNullOrEmpty(name))
                {
                    numSpaces = 8;
                }
                else
                {
                    var tmpTitleArray = Encoding.ASCII.GetBytes(name);
                    // At most eight characters are copied. ASCII encoding turns each character
                    // into one byte, so name.Length matches the byte count.
                    var copyLength = Math.Min(8, name.Length);
                    Array.Copy(tmpTitleArray, 0, sndData, ++dataIndex, copyLength);
                    numSpaces = 8 - copyLength;
                    // The pre-increment in Array.Copy already advanced dataIndex by one, so only
                    // copyLength - 1 is added. For "AIR", the name fills indices 17 to 19 and
                    // dataIndex ends at 19.
                    dataIndex += copyLength - 1;
                }

                // The remaining name bytes are padded with spaces (0x20), all eight of them when
                // the name is null or empty, so the array is always filled to index 24.
                for (int i = 0; i < numSpaces; i++)
                {
                    sndData[++dataIndex] = 0x20;
                }

            }
            else
            {
                sndData = new byte[6];
                sndData[0] = memRequestCmd;
                sndData[1] = 0x00;
                sndData[2] = EncoderUtilities.bcd((uint)bank);
                var bytes = EncoderUtilities.int2bcd((uint)channel, 2);
                sndData[3] = bytes[0];
                sndData[4] = bytes[1];
                sndData[5] = 0xff;
            }
            return sndData;
        }

        /// <summary>
        /// The bank argument is ignored, and the same two bytes are sent for any bank.
        /// </summary>
        public override byte[] MakeStartScanCommand(int bank)
        {
            return new byte[] { 0x0e, 0x22 };
        }

        public override byte[] MakeSelectBankCommand(int bank)
        {
            return new byte[] { 0x08, 0xA0, EncoderUtilities.bcd((uint)bank) };
        }

        /// <summary>
        /// Stop scan ignores the frequency and sends the same bytes as MakeStopSearchCommand.
        /// </summary>
        public override byte[] MakeStopScanCommand(double frequency)
        {
            return new byte[] { 0x0e, 0x00 };
        }

        public override byte[] MakeSetScanHoldTimeCommand(double holdTime)
        {
            return null;
        }

        public override byte[] MakeSetSearchHoldTimeCommand(double holdTime)
        {
            return null;
        }

        public override byte[] MakeGetPassFrequencies(int bank)
        {
            return null;
        }

        public override byte[] MakeSetPassFrequencyCommand(int bank, double frequency)
        {
            return null;
        }

        public override byte[] MakeDeletePassFrequency(int bank, int channel)
        {
            return null;
        }

        public override byte[] MakeReadSearchBank(int bank)
        {
            return null;
        }

        public override byte[] MakeSetSearchBank(int bank, double startFreq, double endFreq, double step, string title)
        {
            return null;
        }

        public override int SearchBanks
        {
            get { return 0; }
        }

        public override int SearchChannels
        {
            get { return 0; }
        }

        public override byte[] MakeStartSearchCommand(int bank)
        {
            return new byte[] { 0x0e, 0x02 };
        }

        public override byte[] MakeStopSearchCommand()
        {
            return new byte[] { 0x0e, 0x00 };
        }

        /// <summary>
        /// Only FM and WFM have a command; any other mode returns null.
        /// </summary>
        public override byte[] MakeModeCommand(Receiver.ReceiveMode mode)
        {
            switch (mode)
            {
                case Receiver.ReceiveMode.FM:
                    return new byte[] { 0x06, 0x05, 0x01 };
                case Receiver.ReceiveMode.WFM:
                    return new byte[] { 0x06, 0x06, 0x01 };
                default:
                    return null;
            }
        }
        #endregion
    }
}
