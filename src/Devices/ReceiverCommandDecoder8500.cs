using System;
using System.Text;
using SolmeRix.Communications;

namespace SolmeRix.Devices
{
    /// <summary>
    /// Decodes the ICOM CI-V replies of the IC-R8500 as they reach a decoder: the command byte
    /// first, the CI-V preamble, addresses and end byte already removed. The R9500, R30 and
    /// R8600 decoders pass what they don't handle to it.
    /// </summary>
    public class ReceiverCommandDecoder8500 : ReceiverCommandDecoder
    {
        #region Constants
        const byte transceiveFreqCmd = 0x00;    // frequency sent by the receiver when tuned from its panel
        const byte transceiveModeCmd = 0x01;    // mode sent by the receiver when changed from its panel
        const byte getFreqCmd = 0x03;           // reply to the read frequency command
        const byte getModeCmd = 0x04;           // reply to the read mode command
        const byte setFreqCmd = 0x05;           // frequency as set
        const byte levelCmd = 0x14;             // volume and squelch levels
        const byte volumeLevel = 0x01;
        const byte squelchLevel = 0x03;
        const byte memoryCmd = 0x1A;            // memory contents
        const byte emptyMemory = 0xFF;          // in place of the frequency of an empty channel
        const int memoryNameOffset = 17;        // the 8 name bytes follow the frequency and settings
        const int memoryNameLength = 8;
        #endregion

        #region Constructor
        /// <summary>
        /// Creates the decoder
        /// </summary>
        public ReceiverCommandDecoder8500()
        {
        }
        #endregion

        #region Decoding
        /// <summary>
        /// Decodes frequency, mode, level and memory replies and the OK (FB) and NG (FA) answers.
        /// An NG is reported as memory channel -2/-2, on which Receiver reads the frequency again.
        /// </summary>
        public override bool DecodeCommand(byte[] rcvdBytes)
        {
            if ((rcvdBytes == null) || (rcvdBytes.Length == 0))
            {
                return false;
            }

            switch (rcvdBytes[0])
            {
                case transceiveFreqCmd:
                case getFreqCmd:
                case setFreqCmd:
                    {
                        // Five BCD bytes, least significant first, in Hz.
                        double frequencyHz = EncoderUtilities.bcd2freq(rcvdBytes, 1);
                        if (frequencyHz > 0)
                        {
                            Frequency = Math.Round(frequencyHz / 1000000, 6);
                            return true;
                        }
                        return false;
                    }
                case transceiveModeCmd:
                case getModeCmd:
                    {
                        if (rcvdBytes.Length < 2)
                        {
                            return false;
                        }
                        Mode = ModeFromCode(rcvdBytes[1]);
                        return true;
                    }
                case levelCmd:
                    {
                        if (rcvdBytes.Length < 4)
                        {
                            return false;
                        }
                        // Two BCD bytes, hundreds first: 01 28 is 128.
                        int level = (int)EncoderUtilities.bcd2Int(rcvdBytes[2]) * 100 + (int)EncoderUtilities.bcd2Int(rcvdBytes[3]);
                        switch (rcvdBytes[1])
                        {
                            case volumeLevel:
                                Volume = level;
                                return true;
                            case squelchLevel:
                                Squelch = level;
                                return true;
                            default:
                                return false;
                        }
                    }
                case memoryCmd:
                    return DecodeMemory(rcvdBytes);
                case DecoderCIV.OK:
                    OnOkReceived();
                    return true;
                case DecoderCIV.NG:
                    OnMemoryChannelReceived(-2, -2, "0", string.Empty);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Memory contents, laid out as ReceiverCommandEncoder8500 writes them: sub-command, BCD
        /// bank, two BCD channel bytes, five BCD frequency bytes (or FF for an empty channel), the
        /// settings and the 8-byte name.
        /// </summary>
        private bool DecodeMemory(byte[] rcvdBytes)
        {
            if (rcvdBytes.Length < 6)
            {
                return false;
            }
            int bank = (int)EncoderUtilities.bcd2Int(rcvdBytes[2]);
            int channel = (int)EncoderUtilities.bcd2Int(rcvdBytes[3]) * 100 + (int)EncoderUtilities.bcd2Int(rcvdBytes[4]);

            if (rcvdBytes[5] == emptyMemory)
            {
                OnMemoryChannelReceived(bank, channel, "0", string.Empty);
                return true;
            }
            if (rcvdBytes.Length < 10)
            {
                return false;
            }
            double frequency = Math.Round(EncoderUtilities.bcd2freq(rcvdBytes, 5) / 1000000, 6);
            string name = string.Empty;
            if (rcvdBytes.Length >= memoryNameOffset + memoryNameLength)
            {
                name = Encoding.ASCII.GetString(rcvdBytes, memoryNameOffset, memoryNameLength).Trim();
            }
            OnMemoryChannelReceived(bank, channel, frequency.ToString(), name);
            return true;
        }

        /// <summary>
        /// The CI-V mode codes
        /// </summary>
        private static Receiver.ReceiveMode ModeFromCode(byte code)
        {
            switch (code)
            {
                case 0x00:
                    return Receiver.ReceiveMode.LSB;
                case 0x01:
                    return Receiver.ReceiveMode.USB;
                case 0x02:
                    return Receiver.ReceiveMode.AM;
                case 0x03:
                    return Receiver.ReceiveMode.CW;
                case 0x05:
                    return Receiver.ReceiveMode.FM;
                case 0x06:
                    return Receiver.ReceiveMode.WFM;
                default:
                    return Receiver.ReceiveMode.UNDEFINED;
            }
        }
        #endregion
    }
}
