/*
 * Decodes ASCII replies from an AOR receiver model, overriding parts of the AR5000 decoder it
 * inherits. DecodeCommand handles search-bank and pass-frequency replies itself and hands every
 * other reply to the AR5000 DecodeCommand, which may in turn call the mode, bandwidth, memory and
 * squelch overrides here. Parsed values are stored on inherited members such as Mode, ifBandwidth
 * and Squelch, or reported through the inherited On...Received methods. Most fields are read at
 * fixed character offsets after a two-letter tag, so a reply shorter than expected throws from
 * Substring or Parse unless the method catches it.
 */
using System;

namespace SolmeRix.Devices 
{
    // ReSharper disable once InconsistentNaming
    public class ReceiverCommandDecoderAOR_AR5001 : ReceiverCommandDecoderAOR_AR5000
    {
        public ReceiverCommandDecoderAOR_AR5001()
        {
            
        }
        /// <summary>
        /// Maps the numeric mode code after "MD" onto a ReceiveMode, and several codes share one
        /// mode. The text after the tag is trimmed and parsed, so "MD04\r\n" gives 4 and sets USB.
        /// A code not listed leaves Mode unchanged, yet true is still returned. A non-numeric code
        /// throws to the caller, because nothing in this method catches it.
        /// </summary>
        protected override bool DecodeMode(string msgString)
        {
            var tmpIndex = msgString.IndexOf("MD");
            switch (int.Parse(msgString.Remove(0, tmpIndex + 2).Trim()))
            {
                case 0:
                    this.Mode = Receiver.ReceiveMode.FM;
                    break;
                case 1:
                    this.Mode = Receiver.ReceiveMode.FM;
                    break;
                case 2:
                    this.Mode = Receiver.ReceiveMode.AM;
                    break;
                case 3:
                    this.Mode = Receiver.ReceiveMode.AM;
                    break;
                case 4:
                    this.Mode = Receiver.ReceiveMode.USB;
                    break;
                case 5:
                    this.Mode = Receiver.ReceiveMode.LSB;
                    break;
                case 6:
                    this.Mode = Receiver.ReceiveMode.CW;
                    break;
                case 7:
                    this.Mode = Receiver.ReceiveMode.LSB;
                    break;
                case 8:
                    this.Mode = Receiver.ReceiveMode.UNDEFINED;
                    break;
                case 21:
                   this.Mode = Receiver.ReceiveMode.FM;
                    break;
                case 22:
                    this.Mode = Receiver.ReceiveMode.FM;
                    break;
                case 23:
                    this.Mode = Receiver.ReceiveMode.FM;
                    break;
                case 24:
                    this.Mode = Receiver.ReceiveMode.FM;
                    break;
                case 25:
                    this.Mode = Receiver.ReceiveMode.FM;
                    break;
                case 26:
                    this.Mode = Receiver.ReceiveMode.AM;
                    break;
                case 27:
                    this.Mode = Receiver.ReceiveMode.AM;
                    break;
                case 28:
                    this.Mode = Receiver.ReceiveMode.AM;
                    break;
                case 29:
                    this.Mode = Receiver.ReceiveMode.AM;
                    break;
                case 30:
                    this.Mode = Receiver.ReceiveMode.USB;
                    break;
                case 31:
                    this.Mode = Receiver.ReceiveMode.LSB;
                    break;
                case 32:
                    this.Mode = Receiver.ReceiveMode.CW;
                    break;
                case 33:
                    this.Mode = Receiver.ReceiveMode.CW;
                    break;
                case 34:
                    this.Mode = Receiver.ReceiveMode.LSB;
                    break;
                case 35:
                    this.Mode = Receiver.ReceiveMode.UNDEFINED;
                    break;
            }
            return true;
        }
        
        /// <summary>
        /// Turns the code after "BW" into an ifBandwidth value, so "BW3" sets 3000. int.Parse
        /// accepts surrounding white space, so a trailing CR/LF does not break it. A parse failure
        /// returns false. A number outside 0 to 9 returns true and leaves ifBandwidth as it was.
        /// </summary>
        protected override bool DecodeIFBandwidth(string msgString)
        {
            var tmpIndex = msgString.IndexOf("BW");
            var tmpString = msgString.Remove(0, tmpIndex + 2);
            try
            {
                switch (int.Parse(tmpString))
                {
                    case 0:
                        this.ifBandwidth = 200;
                        break;
                    case 1:
                        this.ifBandwidth = 500;
                        break;
                    case 2:
                        this.ifBandwidth = 1000;
                        break;
                    case 3:
                        this.ifBandwidth = 3000;
                        break;
                    case 4:
                        this.ifBandwidth = 6000;
                        break;
                    case 5:
                        this.ifBandwidth = 15000;
                        break;
                    case 6:
                        this.ifBandwidth = 30000;
                        break;
                    case 7:
                        this.ifBandwidth = 100000;
                        break;
                    case 8:
                        this.ifBandwidth = 200000;
                        break;
                    case 9:
                        this.ifBandwidth = 300000;
                        break;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The branches depend on their order: an empty search bank is matched by its "---" before
        /// the fixed-width search-bank branch could try to parse dashes as numbers.
        /// </summary>
        public override bool DecodeCommand(byte[] rcvdBytes)
        {
            var rcvString = System.Text.Encoding.ASCII.GetString(rcvdBytes);
            // A "---" reply without "SR" falls through to the later checks.
            if (rcvString.Contains("---"))
            {
                var tmpIndex = rcvString.IndexOf("SR");
                if (tmpIndex >= 0)
                {
                    var tmpBankStr = rcvString.Substring(tmpIndex + 2, 2);
                    // An empty bank is reported with zero limits, a zero step and an empty title.
                    this.OnSearchBankReceived(int.Parse(tmpBankStr), 0.0, 0.0, 0.0, 
                        string.Empty);
                    return true;
                }
            }
            // A full search-bank reply holds fixed-width fields: two bank digits after SR, ten
            // characters each after SL and SU, six after ST, and a title running to the end after
            // TT. Replies that also contain "RF" skip this branch and reach the later checks.
            if (rcvString.Contains("SR") && !rcvString.Contains("RF"))
            {
                var tmpIndex = rcvString.IndexOf("SR");
                var tmpBankStr = rcvString.Substring(tmpIndex + 2, 2);
                tmpIndex = rcvString.IndexOf("SL");
                var tmpLowerFreqStr = rcvString.Substring(tmpIndex + 2, 10);
                tmpIndex = rcvString.IndexOf("SU");
                var tmpUpperFreqStr = rcvString.Substring(tmpIndex + 2, 10);
                tmpIndex = rcvString.IndexOf("ST");
                var tmpStepSize = rcvString.Substring(tmpIndex + 2, 6);

                tmpIndex = rcvString.IndexOf("TT");
                var length = rcvString.Length;
                // Takes everything after "TT"; a trailing CR/LF is trimmed.
                var tmpTitle = rcvString.Substring(tmpIndex + 2, length - tmpIndex - 2);
                tmpTitle = tmpTitle.Trim(new[]{'\r', '\n'});
                // The limits and the step are parsed and passed on without scaling, and the bank
                // number is not offset.
                this.OnSearchBankReceived(int.Parse(tmpBankStr), 
                    double.Parse(tmpLowerFreqStr), 
                    double.Parse(tmpUpperFreqStr),
                    double.Parse(tmpStepSize), tmpTitle);
                
                return true;
            }
            if (rcvString.Contains("PR"))
            {
                // A pass-frequency reply is expected to have three space-separated parts: the tag
                // with its bank, a channel number, and a frequency or "---".
                var messages = rcvString.Split(new[] {' '});
                // messages[0] begins at the start of rcvString, so an index found in it is also
                // valid in rcvString.
                var tmpIndex = messages[0].IndexOf("PR");
                var bank = rcvString.Substring(tmpIndex + 2, 2);
                // With any other number of parts this branch does nothing and the reply goes to
                // the base decoder.
                if (messages.Length == 3)
                {
                    if (messages[2].Trim() == "---")
                    {
                        // A "---" entry is reported with frequency 0.0.
                        this.OnPassFrequencyReceived(int.Parse(bank), int.Parse(messages[1]), 0.0);
                    }
                    else
                    {
                        this.OnPassFrequencyReceived(int.Parse(bank),
                                                     int.Parse(messages[1]),
                                                     double.Parse(messages[2]));
                    }
                    return true;
                }
            }
            // Every reply not handled above is decoded by the AR5000 logic, including a PR reply
            // that does not split into three parts.
            return base.DecodeCommand(rcvdBytes);
        }

        /// <summary>
        /// Reports one memory channel: two bank digits and two channel digits after "MX", then the
        /// ten-character "RF" frequency and an optional name after "TM". The bank, channel and
        /// DecodeFrequency steps run before the try, so a failure there reaches the caller. Without
        /// "RF", nothing is reported and false is returned.
        /// </summary>
        protected override bool DecodeMemoryChannel(string msgString)
        {
            var name = string.Empty;
            double frequency = 0;
            var tmpIndex = msgString.IndexOf("MX");
            var bankStr = msgString.Substring(tmpIndex + 2, 2);
            var channel = int.Parse(msgString.Substring(tmpIndex + 4, 2));
            var bank = int.Parse(bankStr);
            this.DecodeFrequency(msgString);

            tmpIndex = msgString.IndexOf("RF");
            try
            {
                if (tmpIndex >= 0)
                {
                    var tmpStr = msgString.Substring(tmpIndex + 2, 10);
                    try
                    {
                        // The ten digits are scaled by 1e-6 and rounded to six places, so
                        // "0145500000" becomes 145.5.
                        frequency = Convert.ToDouble(tmpStr)*.000001;
                        frequency = Math.Round(frequency, 6);
                    }
                    catch (Exception freqEx)
                    {
                        Console.WriteLine("Frequency decode error");
                        Console.WriteLine(freqEx.Message);
                        Console.WriteLine(freqEx.StackTrace);
                        // A bad frequency field is printed and sent as 0, so the channel is still
                        // reported rather than dropped.
                        frequency = 0;
                    }
                    tmpIndex = msgString.IndexOf("TM");
                    if (tmpIndex >= 0)
                    {
                        // The name is everything after "TM", trimmed of white space. Without "TM"
                        // it stays empty.
                        name = msgString.Substring(tmpIndex + 2);
                        name = name.Trim();
                    }
                    this.OnMemoryChannelReceived(bank, channel, frequency.ToString(), name);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Reached when fewer than ten characters follow "RF" or the report throws. The
                // error is printed and false is returned.
                Console.WriteLine("Frequency decode error");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                return false;
            } 
        }

        /// <summary>
        /// Reads squelch from the three characters that start one character past the end of "RQ",
        /// so "RQ0123" gives 123. A missing tag, or a short or non-numeric field, returns false and
        /// leaves Squelch unchanged.
        /// </summary>
        protected override bool DecodeSquelch(string sqStr)
        {
            var tmpIndex = sqStr.IndexOf("RQ");
            if (tmpIndex >= 0)
            {
                try
                {
                    var tmpStr = sqStr.Substring(tmpIndex + 3, 3);
                    this.Squelch = int.Parse(tmpStr);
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
            return false;
        }
    }
}
