/*
 * Decodes CI-V replies from the IC-R9500 by command byte. Mode replies (0x04 and 0x06) set Mode
 * and, for FM, the IF bandwidth. 0x1A replies become memory-channel events, and every other
 * command goes to the 8500 decoder. The R8600 decoder derives from this class and handles 0x1A
 * itself, so its 0x1A replies never reach this memory layout.
 */
using System;
using SolmeRix.Communications;

namespace SolmeRix.Devices
{
    /// <summary>
    /// Decodes received commands for the IC-R9500
    /// </summary>
    public class ReceiverCommandDecoderR9500 : ReceiverCommandDecoder8500
    {
        #region [ Local Constants ]
        /// <summary>
        /// Both mode command numbers are parsed by the same helper.
        /// </summary>
        private const byte modeCmd = 0x06;
        private const byte modeCmd2 = 0x04;
        #endregion

        #region [ ReceiverCommandDecoderR9500 Members ]
        /// <summary>
        /// Decode the R9500 command and set the state of the receiver class accordingly, passing
        /// all other responses to the 8500 decoder.
        /// </summary>
        public override bool DecodeCommand(byte[] rcvdBytes)
        {
            // Only the 0x1A branch sets this; every other case returns directly.
            bool commandHandled;

            byte cmdNum = rcvdBytes[0];
            switch (cmdNum)
            {
                case modeCmd2:  // Mode
                    {
                        return ExtractModeAndIFBW(rcvdBytes);                            
                    }                        
                case modeCmd:    // Mode    
                    {
                        return ExtractModeAndIFBW(rcvdBytes);
                    }
                case 0x1A:      // Get Memory Bank
                    {
                        try
                        {
                            string freqStr;
                            string name = string.Empty;
                            // Bank and channel are single BCD bytes at positions 2 and 3, and byte
                            // 1 is not checked.
                            uint bankNum = EncoderUtilities.bcd2Int(rcvdBytes[2]);
                            uint chanNum = EncoderUtilities.bcd2Int(rcvdBytes[3]);
                            // A 0xFF in byte 4 marks an empty channel, which is reported with
                            // frequency "0.0" and no name.
                            if (rcvdBytes[4] == 0xFF)
                            {
                                freqStr = "0.0";
                            }
                            else
                            {
                                // The frequency is read from five BCD bytes starting at byte 5 and
                                // divided by a million. The 10-byte name at byte 44 is not
                                // trimmed. A message too short for these reads throws, is caught,
                                // and gives false.
                                double freqHz = EncoderUtilities.bcd2double(rcvdBytes, 5, 5, true)/ 1000000;
                                freqStr = freqHz.ToString();
                                name = System.Text.Encoding.ASCII.GetString(rcvdBytes, 44, 10);
                            }
                            OnMemoryChannelReceived((int)bankNum, (int)chanNum, freqStr, name);
                            commandHandled = true;
                        }
                        catch (Exception)
                        {
                            commandHandled = false;
                        }
                        break;
                    }
                default:
                    {
                        return base.DecodeCommand(rcvdBytes);	// Pass to 8500 decoder	
                    }
            }
            return commandHandled;
        }

        #endregion

        #region [ Helper Functions ]

        private bool ExtractModeAndIFBW(byte[] rcvdBytes)
        {
            // Byte 1 is the mode code. Nothing guards the indexing, so a reply shorter than 2
            // bytes (3 for FM) throws to the caller. An unknown code sets UNDEFINED yet still
            // returns true, so the reply counts as handled.
            byte val = rcvdBytes[1];
            switch (val)
            {
                case 00: // LSB
                    {
                        Mode = Receiver.ReceiveMode.LSB;
                        return true;
                    }
                case 01: // UBS
                    {
                        Mode = Receiver.ReceiveMode.USB;
                        return true;
                    }
                case 02: // AM
                    {
                        Mode = Receiver.ReceiveMode.AM;
                        return true;
                    }
                case 03: // CW
                    {
                        Mode = Receiver.ReceiveMode.CW;
                        return true;
                    }
                case 04: // FM
                    {
                        Mode = Receiver.ReceiveMode.FM;
                        // Byte 2 selects the filter. Codes 0 to 2 give 50000, 15000 and 7000, and
                        // any other code leaves ifBandwidth unchanged.
                        switch (rcvdBytes[2])
                        {
                            case 0:
                                this.ifBandwidth = 50000;
                                break;
                            case 1:
                                this.ifBandwidth = 15000;
                                break;
                            case 2:
                                this.ifBandwidth = 7000;
                                break;
                        }
                        return true;
                    }
                case 05: // FM-N
                    {
                        Mode = Receiver.ReceiveMode.FM;
                        // FM-N also sets Mode to FM, but its filter codes are shifted by one.
                        // Codes 1, 2 and 3 give 50000, 15000 and 7000, and code 0 leaves
                        // ifBandwidth unchanged.
                        switch (rcvdBytes[2])
                        {
                            case 1:
                                this.ifBandwidth = 50000;
                                break;
                            case 2:
                                this.ifBandwidth = 15000;
                                break;
                            case 3:
                                this.ifBandwidth = 7000;
                                break;
                        }
                        return true;
                    }
                case 06: // WFM
                    {
                        Mode = Receiver.ReceiveMode.WFM;
                        return true;
                    }
                default:
                    Mode = Receiver.ReceiveMode.UNDEFINED;
                    return true;
            }
        }

        #endregion
    }
}
