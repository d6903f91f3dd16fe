/*
 * Decodes ASCII replies from an AOR SR2200 receiver, adding gain, search-bank, pass-frequency,
 * mode and memory-channel handling on top of the ReceiverCommandDecoderAOR base. DecodeCommand
 * turns the reply into a string and tries its own branches before deferring to the base
 * DecodeCommand. Any exception there is printed and returned as false. Bank numbers in search-bank
 * replies are reduced by one, and pass frequencies are reported with bank -1. The DV1 decoder
 * extends this class and intercepts its own replies first.
 */
using System;
using System.Text;

namespace SolmeRix.Devices 
{
    // ReSharper disable once InconsistentNaming
    public class ReceiverCommandDecoderAOR_SR2200 : ReceiverCommandDecoderAOR
    {
        /// <summary>
        /// The branches are checked in order, and the gain check runs first so that later tags
        /// inside a gain reply are ignored; a memory line (MX) is left to the memory decode.
        /// </summary>
        public override bool DecodeCommand(byte[] rcvdBytes)
        {
            var rcvdString = Encoding.ASCII.GetString(rcvdBytes);
            try
            {
                if (rcvdString.Contains("AG") && !rcvdString.Contains("MX"))
                {
                    var index = rcvdString.IndexOf("AG");
                    while (rcvdString[index + 1] <= '0' && rcvdString[index + 1] > '9')
                    {
                        rcvdString.Remove(index + 1, 1);
                    }
                    // Volume is the two digits right after "AG".
                    var gainStr = rcvdString.Substring(index + 2, 2);
                    Volume = int.Parse(gainStr);

                    return true;
                }
                
                // An empty search bank carries "---". Its two-digit number minus one is reported
                // with zero limits and an empty title, so "SR01---" gives bank 0.
                if (rcvdString.Contains("---"))
                {
                    var tmpIndex = rcvdString.IndexOf("SR");
                    if (tmpIndex >= 0)
                    {
                        var tmpBankStr = rcvdString.Substring(tmpIndex + 2, 2);
                        OnSearchBankReceived(int.Parse(tmpBankStr) - 1, 0.0, 0.0, 0.0,
                            string.Empty);
                        return true;
                    }
                }
                // A full search-bank reply in fixed-width fields. The limits and step are passed
                // on unscaled, while the bank is again reduced by one.
                if (rcvdString.Contains("SR"))
                {
                    var tmpIndex = rcvdString.IndexOf("SR");
                    var tmpBankStr = rcvdString.Substring(tmpIndex + 2, 2);
                    tmpIndex = rcvdString.IndexOf("SL");
                    var tmpLowerFreqStr = rcvdString.Substring(tmpIndex + 2, 10);
                    tmpIndex = rcvdString.IndexOf("SU");
                    var tmpUpperFreqStr = rcvdString.Substring(tmpIndex + 2, 10);
                    tmpIndex = rcvdString.IndexOf("ST");
                    var tmpStepSize = rcvdString.Substring(tmpIndex + 2, 6);

                    tmpIndex = rcvdString.IndexOf("TT");
                    var length = rcvdString.Length;
                    var tmpTitle = rcvdString.Substring(tmpIndex + 2, length - tmpIndex - 2);
                    tmpTitle = tmpTitle.Trim(new[] { '\r', '\n' });

                    OnSearchBankReceived(int.Parse(tmpBankStr) - 1,
                        double.Parse(tmpLowerFreqStr),
                        double.Parse(tmpUpperFreqStr),
                        double.Parse(tmpStepSize), tmpTitle);
                    return true;
                }
                if (rcvdString.Contains("PR"))
                {
                    // A pass-frequency reply must split on spaces into exactly two parts. Other
                    // shapes fall through to the base decoder.
                    var messages = rcvdString.Split(new[] { ' ' });
                    var tmpIndex = messages[0].IndexOf("PR");
                    var bank = rcvdString.Substring(tmpIndex + 2, 2);
                    // Only digits are kept from the two characters after PR.
                    bank = ExtractGoodString(bank);
                    if (messages.Length == 2)
                    {
                        if (messages[1].Contains("---"))
                        {
                            // The number after PR goes into the channel argument, with -1 as the
                            // bank. A "---" entry carries frequency 0.0.
                            this.OnPassFrequencyReceived(-1, int.Parse(bank), 0.0);
                        }
                        else
                        {
                            this.OnPassFrequencyReceived(-1,
                                                         int.Parse(bank),
                                                         double.Parse(ExtractGoodString(messages[1])));
                        }
                        return true;
                    }
                }
                return base.DecodeCommand(rcvdBytes);
            }
            catch (Exception ex)
            {
                Console.WriteLine("SR2200 decode error");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// The character right after "MD" selects the mode: '0' is FM, '1' is WFM and '2' is AM.
        /// Anything else returns false and leaves Mode unchanged.
        /// </summary>
        protected override bool DecodeMode(string msgString)
        {
            var tmpIndex = msgString.IndexOf("MD");
            var demodChar = msgString[tmpIndex + 2];
            if (demodChar == '0')
            {
                this.Mode = Receiver.ReceiveMode.FM;
                return true;
            }
            if (demodChar == '1')
            {
                this.Mode = Receiver.ReceiveMode.WFM;
                return true;
            }
            if (demodChar == '2')
            {
                this.Mode = Receiver.ReceiveMode.AM;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps only the ASCII digits 0 to 9, in their original order. Input with no digits yields
        /// an empty string, which int.Parse then rejects.
        /// </summary>
        private static string ExtractGoodString(string messyStr)
        {
            var cleanStr = new StringBuilder();

            foreach (var c in messyStr)
            {
                if (c >= '0' && c <= '9')
                {
                    cleanStr.Append(c);
                }
            }
            return cleanStr.ToString();
        }

        /// <summary>
        /// Reports one memory channel from the three-digit number after "MX": the hundreds digit is
        /// the bank and the rest is the channel, so "MX215" gives bank 2, channel 15. An empty slot
        /// ("---") is reported as "0.0" with no name. A line with neither "---" nor "RF", or
        /// without "MX", returns false.
        /// </summary>
        protected override bool DecodeMemoryChannel(string msgString)
        {
            try
            {
                if (msgString.Contains("MX"))
                {
                    var tmpIndex = msgString.IndexOf("MX");
                    var channelNo = Convert.ToInt32(msgString.Substring(tmpIndex + 2, 3));
                    var bank = channelNo/100;
                    var channel = channelNo - (bank*100);

                    if (msgString.Contains("---"))
                    {
                        this.OnMemoryChannelReceived(bank, channel, "0.0", string.Empty);
                        return true;
                    }
                    if (msgString.Contains("RF"))
                    {
                        tmpIndex = msgString.IndexOf("RF");
                        var freqString = msgString.Substring(tmpIndex + 2, 10);
                        // The ten-character field is divided by 1e6 and rounded to six places, so
                        // "0145500000" becomes 145.5.
                        var frequency = Convert.ToDouble(freqString)/1e6;
                        frequency = Math.Round(frequency, 6);

                        tmpIndex = msgString.IndexOf("TM");
                        string name;
                        if (tmpIndex >= 0)
                        {
                            // The name is all text after "TM", trimmed.
                            name = msgString.Substring(tmpIndex + 2);
                            name = name.Trim();
                        }
                        else
                        {
                            name = string.Empty;
                        }
                        this.OnMemoryChannelReceived(bank, channel, frequency.ToString(), name);
                        return true;
                    }
                    return false;
                }
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Memory decode error");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                return false;
            }
        }
    }
}
