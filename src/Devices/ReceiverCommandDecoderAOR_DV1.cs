/*
 * Decodes ASCII replies from an AOR DV1 receiver on top of the SR2200 decoder it extends.
 * DecodeCommand checks the DV1-specific tagged replies in a fixed order and passes anything else
 * to the SR2200 DecodeCommand. Any exception along the way is printed and becomes false.
 * Search-bank and pass-frequency values are scaled before they are reported, and the mode override
 * reads a different character position from the SR2200 one.
 */
using System;
using System.Text;

namespace SolmeRix.Devices
{
    // ReSharper disable once InconsistentNaming
    public class ReceiverCommandDecoderAOR_DV1 : ReceiverCommandDecoderAOR_SR2200
    {
        public override bool DecodeCommand(byte[] rcvdBytes)
        {
            try
            {
                var tmpString = Encoding.ASCII.GetString(rcvdBytes);
                // Search-bank reply: it has the same fixed-width SE, SL, SU, ST and TT fields as
                // the other AOR decoders. Here, though, the limits are multiplied by 1e6 and the
                // step by 1e3, so a limit field that parses to 118.5 is reported as 118500000.
                if (tmpString.Contains("20SE"))
                {
                    var tmpIndex = tmpString.IndexOf("SE");
                    var tmpBankNo = tmpString.Substring(tmpIndex + 2, 2);
                    tmpIndex = tmpString.IndexOf("SL");
                    var tmpLowFreq = tmpString.Substring(tmpIndex + 2, 10);
                    tmpIndex = tmpString.IndexOf("SU");
                    var tmpHighFreq = tmpString.Substring(tmpIndex + 2, 10);
                    tmpIndex = tmpString.IndexOf("ST");
                    var tmpStepSize = tmpString.Substring(tmpIndex + 2, 6);
                    tmpIndex = tmpString.IndexOf("TT");
                    var length = tmpString.Length;
                    var tmpTitle = tmpString.Substring(tmpIndex + 2, length - tmpIndex - 2);
                    // Unlike the SR2200 title, spaces are trimmed here as well as CR and LF.
                    tmpTitle = tmpTitle.Trim(new[]{'\r', '\n', ' '});
                    this.OnSearchBankReceived(int.Parse(tmpBankNo),
                        double.Parse(tmpLowFreq)*1e6,
                        double.Parse(tmpHighFreq)*1e6,
                        double.Parse(tmpStepSize)*1e3, tmpTitle);
                    return true;
                }

                if (tmpString.Contains("20PR"))
                {
                    // The reply may hold several CRLF-separated lines. The character before
                    // "20PR" flags whether the entry holds data.
                    var messages = tmpString.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var message in messages)
                    {
                        var tmpIndex = message.IndexOf("PR");
                        var flag = message[tmpIndex - 3];
                        if (flag == '1')
                        {
                            // The fields after PR are two bank digits, two channel digits, one
                            // skipped character, and then a ten-character frequency scaled by 1e6.
                            var bank = message.Substring(tmpIndex + 2, 2);
                            var channel = message.Substring(tmpIndex + 4, 2);
                            var frequency = message.Substring(tmpIndex + 7, 10);
                            this.OnPassFrequencyReceived(int.Parse(bank), int.Parse(channel), double.Parse(frequency) * 1e6);
                        }
                        else
                        {
                            // The first line not flagged '1' ends the decode with true. Entries on
                            // earlier lines have already been reported.
                            return true;
                        }
                    }
                    return false;    
                }
                if (tmpString.Contains("SR") && tmpString.Contains("---"))
                {
                    // DV1 search banks are not offset, unlike the SR2200's.
                    var tmpIndex = tmpString.IndexOf("SR");
                    this.OnSearchBankReceived(int.Parse(tmpString.Substring(tmpIndex + 2, 2)), 0.0, 0.0, 0.0, string.Empty);
                    return true;
                }
                if (tmpString.Contains("20MX"))
                {
                    // Memory reply: the bank and channel are two digits each after "MX". The
                    // frequency is the ten characters after "RF" with the first one removed,
                    // passed on as a string without parsing, or "0" when RF is absent.
                    var tmpIndex = tmpString.IndexOf("MX");
                    var bankString = tmpString.Substring(tmpIndex + 2, 2);
                    var channelString = tmpString.Substring(tmpIndex + 4, 2);
                    tmpIndex = tmpString.IndexOf("RF");
                    var freqString = "0";
                    if (tmpIndex > 0)
                    {
                        freqString = tmpString.Substring(tmpIndex + 2, 10);
                        freqString = freqString.Remove(0, 1);
                    }
                    tmpIndex = tmpString.IndexOf("TT");
                    var tagString = string.Empty;
                    if (tmpIndex > 0)
                    {
                        // The tag is the seven characters after "TT", with NULs and spaces trimmed
                        // from both ends.
                        tagString = tmpString.Substring(tmpIndex + 2, 7);
                        tagString = tagString.Trim(new []{'\0', ' '});
                    }
                    this.OnMemoryChannelReceived(int.Parse(bankString), int.Parse(channelString), freqString, tagString);
                    return true;
                }
                if (tmpString.Contains("20IF"))
                {
                    var tmpIndex = tmpString.IndexOf("IF");
                    // The character after "IF" only matters while the current mode is FM: '0'
                    // switches to WFM, and any other character keeps FM. In other modes the reply
                    // is consumed without any change.
                    var filterChar = tmpString[tmpIndex + 2];
                    if (this.mode == Receiver.ReceiveMode.FM)
                    {
                        if (filterChar == '0')
                        {
                            this.Mode = Receiver.ReceiveMode.WFM;
                        }
                        else
                        {
                            this.Mode = Receiver.ReceiveMode.FM;
                        }
                    }
                    return true;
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
        /// Reads the demodulation code four characters after the start of "MD", skipping the two
        /// characters right after the tag. '0' is FM and '1' is AM; anything else returns false and
        /// leaves Mode unchanged.
        /// </summary>
        protected override bool DecodeMode(string msgString)
        {
            var tmpIndex = msgString.IndexOf("MD");
            var demodChar = msgString[tmpIndex + 4];
            if (demodChar == '0')
            {
                this.Mode = Receiver.ReceiveMode.FM;
                return true;
            }
            if (demodChar == '1')
            {
                this.Mode = Receiver.ReceiveMode.AM;
                return true;
            }
            return false;
        }
    }
}
