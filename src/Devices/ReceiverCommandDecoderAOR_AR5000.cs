/*
 * Turns ASCII replies from the AR5000 into receiver state and memory, search-bank and squelch
 * updates. DecodeCommand tests the text for "---" (bank listing lines) first, then "RQ" (squelch),
 * and otherwise hands the raw bytes to the AOR base decoder. DecodeMemoryChannel overrides the
 * base parser for memory lines and reads channel, frequency and name from tagged fields of one
 * line.
 */
using System;
using SolmeRix.Communications;

namespace SolmeRix.Devices
{
    /// <summary>
    /// Decodes received commands for the AOR AR5000
    /// </summary>
    public class ReceiverCommandDecoderAOR_AR5000 : ReceiverCommandDecoderAOR
    {
        #region [ ReceiverCommandDecoderAOR_AR5000 Members]
        protected override bool DecodeMemoryChannel(string msgString)
        {
            string name = string.Empty;
            double frequency = 0.0;

            // Three digits follow MX, and the division and subtraction below split them, so
            // "MX007" gives bank 0, channel 7.
            int index = msgString.IndexOf("MX");
            Int32 chanNum = Convert.ToInt32(msgString.Substring(index + 2, 3));
            Int32 bankNum = chanNum / 100;
            chanNum -= (bankNum * 100);

            // The whole message also goes to the base frequency decoder before the memory fields
            // are read.
            this.DecodeFrequency(msgString);
            index = msgString.IndexOf("RF");

            try
            {
                // Without an RF field no event is raised and false is returned. An RF field
                // shorter than 10 characters throws in Substring, and the outer catch returns
                // false.
                if (index >= 0)
                {
                    string freqStr = msgString.Substring(index + 2, 10);
                    try
                    {
                        // The ten RF digits are scaled by 1e-6 and rounded to six places, so
                        // "0145500000" gives 145.5. A non-numeric field only zeroes the frequency,
                        // and the event still fires.
                        frequency = Convert.ToDouble(freqStr) * 1e-6;
                        frequency = Math.Round(frequency, 6);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Memory channel decode error");
                        Console.WriteLine(ex.Message);
                        Console.WriteLine(ex.StackTrace);
                        frequency = 0.0;
                    }
                    index = msgString.IndexOf("TM");
                    if (index >= 0)
                    {
                        // Everything after TM, trimmed, is the channel name; with no TM the name
                        // stays empty.
                        name = msgString.Substring(index + 2);
                        name = name.Trim();
                    }
                    OnMemoryChannelReceived(bankNum, chanNum, frequency.ToString(), name);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Memory channel decode error");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                return false;
            }
        }

        public override bool DecodeCommand(byte[] rcvdBytes)
        {
            string msgString = System.Text.Encoding.ASCII.GetString(rcvdBytes);
            // The "---" test runs before the RQ test, so a line containing both is decoded as a
            // bank listing and its squelch is ignored.
            if (msgString.Contains("---"))
            {
                int index = msgString.IndexOf("MX");
                if (index >= 0)
                {
                    // Memory Bank and memory channel: the number after MX is the bank times 100
                    // plus the channel, as in DecodeMemoryChannel; "MX213" gives bank 2, channel 13.
                    Int32 chanNum = Int32.Parse(msgString.Substring(index + 2).Split(' ')[0]);
                    // Bank listing lines carry no frequency or name, so "0" and an empty name are
                    // sent.
                    OnMemoryChannelReceived(chanNum / 100, chanNum % 100, "0", string.Empty);
                }
                index = msgString.IndexOf("SR");
                if (index >= 0)
                {
                    // Search Bank and Search Bank Channel
                    string sBank = msgString.Substring(index + 2, 2);
                    // The two characters after SR are the search bank number, and edges and step
                    // are sent as zero. This branch returns true even when neither MX nor SR is
                    // found.
                    OnSearchBankReceived(Int32.Parse(sBank), 0, 0, 0, string.Empty);
                }
                return true;
            }
            else if (msgString.Contains("RQ"))
            {
                return DecodeSquelch(msgString);
            }
            return base.DecodeCommand(rcvdBytes);
        }

        //"RQ"
        protected virtual bool DecodeSquelch(string sqStr)
        {
            int index = sqStr.IndexOf("RQ");
            
            if (index >= 0)
            {
                try
                {
                    string sqStrVal = sqStr.Substring(index + 2, 3);
                    // The three digits after RQ are inverted against 255, so "RQ055" sets Squelch
                    // to 200. A missing RQ or non-numeric digits returns false and leaves Squelch
                    // unchanged.
                    this.Squelch = 255 - Int32.Parse(sqStrVal);
                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Squelch decode error");
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        #endregion
    }

}
