using System;
using System.Globalization;
using System.Text;

namespace SolmeRix.Devices
{
    /// <summary>
    /// Base decoder of the AOR text protocol. A reply holds one or more lines; a line with a
    /// memory ("MX") goes whole to DecodeMemoryChannel, any other line is split into its
    /// space-separated fields and each field goes to the decoder of its command letters:
    /// RF frequency, MD mode, BW IF bandwidth, VL volume, RQ or LQ squelch.
    /// </summary>
    public abstract class ReceiverCommandDecoderAOR : ReceiverCommandDecoder
    {
        #region Decoding
        /// <summary>
        /// Decodes each line of the reply.
        /// </summary>
        /// <returns>true if any line was handled</returns>
        public override bool DecodeCommand(byte[] rcvdBytes)
        {
            if ((rcvdBytes == null) || (rcvdBytes.Length == 0))
            {
                return false;
            }
            bool handled = false;
            string text = Encoding.ASCII.GetString(rcvdBytes);
            foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (DecodeLine(line.Trim()))
                {
                    handled = true;
                }
            }
            return handled;
        }

        /// <summary>
        /// Hands one reply line, trimmed, to the decoder of its command letters
        /// </summary>
        protected virtual bool DecodeLine(string line)
        {
            if (line.Contains("MX"))
            {
                return DecodeMemoryChannel(line);
            }
            bool handled = false;
            foreach (string field in line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                bool fieldHandled = false;
                if (field.StartsWith("RF"))
                {
                    fieldHandled = DecodeFrequency(field);
                }
                // A bare MD or BW carries no value and is left alone.
                else if (field.StartsWith("MD") && (field.Length > 2))
                {
                    fieldHandled = DecodeMode(field);
                }
                else if (field.StartsWith("BW") && (field.Length > 2))
                {
                    fieldHandled = DecodeIFBandwidth(field);
                }
                else if (field.StartsWith("VL"))
                {
                    fieldHandled = DecodeLevel(field, false);
                }
                else if (field.StartsWith("RQ") || field.StartsWith("LQ"))
                {
                    fieldHandled = DecodeLevel(field, true);
                }
                handled |= fieldHandled;
            }
            return handled;
        }

        /// <summary>
        /// Decodes the memory channel in a reply line holding "MX"
        /// </summary>
        protected abstract bool DecodeMemoryChannel(string msgString);

        /// <summary>
        /// Decodes the frequency after "RF": ten digits in Hz (RF0145500000) or MHz with a
        /// decimal point (RF0145.50000). Sets Frequency in MHz.
        /// </summary>
        protected bool DecodeFrequency(string msgString)
        {
            double frequency = ReadFrequency(msgString, "RF");
            if (frequency > 0)
            {
                Frequency = frequency;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Decodes the mode number after "MD": 0 FM, 1 WFM, 2 AM.
        /// </summary>
        protected virtual bool DecodeMode(string msgString)
        {
            int code;
            if (!ReadNumber(msgString, "MD", out code))
            {
                return false;
            }
            switch (code)
            {
                case 0:
                    Mode = Receiver.ReceiveMode.FM;
                    break;
                case 1:
                    Mode = Receiver.ReceiveMode.WFM;
                    break;
                case 2:
                    Mode = Receiver.ReceiveMode.AM;
                    break;
                default:
                    Mode = Receiver.ReceiveMode.UNDEFINED;
                    break;
            }
            return true;
        }

        /// <summary>
        /// Decodes the IF bandwidth number after "BW" into Hz; an unknown number leaves the
        /// bandwidth unchanged.
        /// </summary>
        protected virtual bool DecodeIFBandwidth(string msgString)
        {
            int code;
            if (!ReadNumber(msgString, "BW", out code))
            {
                return false;
            }
            if ((code >= 0) && (code < ifBandwidths.Length))
            {
                ifBandwidth = ifBandwidths[code];
            }
            return true;
        }

        /// <summary>
        /// The IF bandwidths in Hz of the BW numbers
        /// </summary>
        private static readonly int[] ifBandwidths = { 500, 3000, 6000, 15000, 30000, 110000, 220000 };

        /// <summary>
        /// Decodes a volume (VL) or squelch (RQ, LQ) level, 0 to 255. A bare query echo has no
        /// number and is not handled.
        /// </summary>
        private bool DecodeLevel(string field, bool isSquelch)
        {
            int level;
            if (!ReadNumber(field, field.Substring(0, 2), out level))
            {
                return false;
            }
            if (isSquelch)
            {
                Squelch = level;
            }
            else
            {
                Volume = level;
            }
            return true;
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Reads the whole number that follows the tag
        /// </summary>
        private static bool ReadNumber(string text, string tag, out int value)
        {
            value = 0;
            string digits = ReadNumberText(text, tag);
            return (digits.Length > 0) && int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Reads the frequency that follows the tag, in MHz; 0 if there is none
        /// </summary>
        protected static double ReadFrequency(string text, string tag)
        {
            string number = ReadNumberText(text, tag);
            double value;
            if ((number.Length == 0) || !double.TryParse(number, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value))
            {
                return 0.0;
            }
            // Without a decimal point the value is in Hz.
            if (!number.Contains("."))
            {
                value = value * 1e-6;
            }
            return Math.Round(value, 6);
        }

        /// <summary>
        /// The digits (and decimal point) right after the tag, spaces after the tag skipped
        /// </summary>
        private static string ReadNumberText(string text, string tag)
        {
            int index = text.IndexOf(tag);
            if (index < 0)
            {
                return string.Empty;
            }
            index += tag.Length;
            while ((index < text.Length) && (text[index] == ' '))
            {
                index++;
            }
            int start = index;
            while ((index < text.Length) && (char.IsDigit(text[index]) || (text[index] == '.')))
            {
                index++;
            }
            return text.Substring(start, index - start);
        }
        #endregion
    }
}
