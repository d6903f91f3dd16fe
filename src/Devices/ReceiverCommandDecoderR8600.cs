/*
 * Decodes binary CI-V replies from the IC-R8600, whose first byte is the command number, into
 * receiver properties and into memory, pass-frequency and search-bank events. Memory reads (0x1A
 * 0x00) are routed by bank number: bank 101 raises pass-frequency events, bank 102 holds search
 * edges, and any other bank is an ordinary memory channel. Frequency, volume, squelch, OK and NG
 * replies are handled here, and other commands go to the R9500 decoder. Any exception during
 * decoding is logged with the message bytes and gives a false result.
 */
using System;
using SolmeRix.Communications;

namespace SolmeRix.Devices
{
    /// <summary>
    /// Decodes received commands for the IC-R8600
    /// </summary>
    public class ReceiverCommandDecoderR8600 : ReceiverCommandDecoderR9500
    {
        #region [ ReceiverCommandDecoderR8600 Overridden Members ]

        /// <summary>
        /// This maps the step code to a step size. Codes 0x00, 0x13 and any unknown code all give
        /// 100. There are no entries for 0x0A to 0x0F.
        /// </summary>
        public static double R8600StepSize(byte stepIncrement)
        {
            // Used for the step byte of search-edge entries in bank 102.
            switch (stepIncrement)
            {
                case 0x00:
                    return 100;
                case 0x01:
                    return .1;
                case 0x02:
                    return 1;
                case 0x03:
                    return 2.5;
                case 0x04:
                    return 3.125;
                case 0x05:
                    return 5;
                case 0x06:
                    return 6.25;
                case 0x07:
                    return 8.33;
                case 0x08:
                    return 9;
                case 0x09:
                    return 10;
                case 0x10:
                    return 12.5;
                case 0x11:
                    return 20;
                case 0x12:
                    return 25;
                case 0x13:
                    return 100;
                default:
                    return 100;
            }
        }


        /// <summary>
        /// Decode the R8600 command and set the state of the receiver class accordingly
        /// </summary>
        public override bool DecodeCommand(byte[] rcvdBytes)
        {
            try
            {
                // An empty array throws here, and the catch at the end then returns false.
                byte cmdNum = rcvdBytes[0];
                switch (cmdNum)
                {
                    case 0x1A:      // Get Scan Edges or Memory Bank
                        if (rcvdBytes[1] == 0x00)
                        {
                            // Bank and channel are each two BCD bytes combined as hundreds and
                            // units, so bytes 0x01 0x02 give bank 102.
                            uint bankNum = EncoderUtilities.bcd2Int(rcvdBytes[2]) * 100 + EncoderUtilities.bcd2Int(rcvdBytes[3]);
                            uint chanNum = EncoderUtilities.bcd2Int(rcvdBytes[4]) * 100 + EncoderUtilities.bcd2Int(rcvdBytes[5]);
                            double freqMHz = 0.0;

                            string name = string.Empty;
                            // A 0xFF in byte 6 marks an empty slot. The slot is still reported,
                            // with frequency 0 and an empty name.
                            if (rcvdBytes[6] == 0xFF)
                            {
                                if (bankNum == 101)
                                {
                                    OnPassFrequencyReceived((int)bankNum, (int)chanNum, freqMHz);
                                }
                                else
                                {
                                    OnMemoryChannelReceived((int)bankNum, (int)chanNum, freqMHz.ToString(), name);
                                }
                                return true;
                            }
                            else
                            {
                                // A slot with a frequency but fewer than 12 bytes is rejected
                                // without raising an event.
                                if (rcvdBytes.Length < 12)
                                {
                                    return false;
                                }
                                else
                                {
                                    // The BCD frequency from byte 7 is scaled by a millionth, the
                                    // same factor the 0x03 reply uses to reach MHz.
                                    freqMHz = EncoderUtilities.bcd2freq(rcvdBytes, 7) * 0.000001;
                                    // The 16-character name at bytes 27 to 42 is read only when
                                    // the message reaches that far; otherwise the name stays
                                    // empty.
                                    if (rcvdBytes.Length >= 43)
                                    {
                                        name = System.Text.Encoding.ASCII.GetString(rcvdBytes, 27, 16);
                                        name = name.Trim();
                                    }
                                    if (bankNum == 102)
                                    {
                                        if (rcvdBytes.Length >= 21)
                                        {
                                            double stepSize = R8600StepSize(rcvdBytes[20]);
                                            // Search edges use two channels per bank. Even
                                            // channels carry the lower edge, odd channels the
                                            // upper, and the bank index is channel/2 - 1. Channel
                                            // 4 gives the lower edge of bank 1, channel 5 its
                                            // upper edge, and the other edge is sent as 0.
                                            int bankInd = (int)chanNum / 2;
                                            if (((int)chanNum % 2) == 0)
                                            {
                                                OnSearchBankReceived(bankInd - 1, freqMHz, 0, stepSize, name);
                                            }
                                            else
                                            {
                                                OnSearchBankReceived(bankInd - 1, 0, freqMHz, stepSize, name);
                                            }
                                            return true;
                                        }
                                        else
                                        {
                                            return false;
                                        }                                        
                                    }
                                    else if (bankNum == 101)
                                    {
                                        // Bank 101 entries go out as pass frequencies, without the
                                        // name.
                                        OnPassFrequencyReceived(101, (int)chanNum, freqMHz);
                                    }
                                    else
                                    {
                                        OnMemoryChannelReceived((int)bankNum, (int)chanNum, freqMHz.ToString(), name);
                                    }
                                    return true;                                    
                                }
                            }
                        }
                        else
                        {
                            // Other 0x1A subcommands are not passed to the R9500 decoder: break
                            // leaves the switch, and the method returns false.
                            break;
                        }

                    case 0x03:   // Read Operating Frequency or VFO
                        
                        // The frequency is in hertz, so 145500000 becomes 145.5 MHz. A value of
                        // zero or less returns false and leaves Frequency unchanged.
                        double rxFrequency = EncoderUtilities.bcd2freq(rcvdBytes, 1);
                        if (rxFrequency > 0)
                        {
                            this.Frequency = rxFrequency / 1000000; // frequency in MHz
                            return true;
                        }
                        else
                        {
                            return false;
                        }


                    case 0x05:   // Set operating frequency or VFO
                        
                        // A set-frequency echo is decoded the same way as the 0x03 reply.
                        double setFrequency = EncoderUtilities.bcd2freq(rcvdBytes, 1);
                        if (setFrequency > 0)
                        {
                            this.Frequency = setFrequency / 1000000; // frequency in MHz
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    case 0x14: // Volume, squelch level
                        {
                            // The subcommand is in byte 1 and a two-byte BCD level is in bytes 2
                            // and 3, so at least 4 bytes are needed. Bytes 0x02 0x55 give 255.
                            if (rcvdBytes.Length >= 4)
                            {
                                switch (rcvdBytes[1])
                                {
                                    case 0x01: // Volume Level
                                        this.Volume = (int)EncoderUtilities.bcd2Int(rcvdBytes[2]) * 100 + (int)EncoderUtilities.bcd2Int(rcvdBytes[3]);
                                        break;
                                    case 0x03: // Squelch Level
                                        this.Squelch = (int)EncoderUtilities.bcd2Int(rcvdBytes[2]) * 100 + (int)EncoderUtilities.bcd2Int(rcvdBytes[3]);
                                        break;
                                    default:
                                        return false;
                                }
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    // OK raises its own event. NG is accepted as handled but raises nothing.
                    case DecoderCIV.OK:
                        OnOkReceived();
                        return true;
                    case DecoderCIV.NG:
                        return true;
                    default:
                        // Every other command, including the mode replies 0x04 and 0x06, falls
                        // through to the R9500 decoder.
                        return base.DecodeCommand(rcvdBytes);
                }
            }
            catch (Exception)
            {
                // Any exception, such as an index past the end of a short message, is logged with
                // the bytes as hyphen-separated hex, and the method returns false.
                Console.WriteLine("Error in R8600 decode");
                Console.WriteLine(BitConverter.ToString(rcvdBytes));
            }
            return false;
        }
        #endregion

    }

}
