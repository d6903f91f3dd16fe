/*
 * Decodes binary messages that begin with a 16-bit command ID, and for pass-through messages
 * forwards the embedded receiver reply to a device-specific decoder. MakeMPTReceiverDecoder picks
 * that inner decoder from the receiver type and subscribes to its events, which are re-raised or
 * copied onto this object. It must therefore be called before pass-through replies can be decoded.
 * The other commands set Frequency, Squelch and Volume directly, either from the message bytes or
 * from comma-separated text.
 */
using System;
using System.Text;
using SolmeRix.Communications;
using SolmeRix.Logging;

namespace SolmeRix.Devices 
{
    public class ReceiverCommandDecoderMPT : ReceiverCommandDecoder
    {
        /// <summary>
        /// The inner decoder for pass-through replies. It is null until MakeMPTReceiverDecoder has
        /// matched a receiver type, and while it is null, pass-through data is dropped.
        /// </summary>
        private ReceiverCommandDecoder mptReceiverCommandDecoder = null;

        public ReceiverCommandDecoderMPT()
        {
            
        }

        /// <summary>
        /// A receiver type not listed leaves the field as it was. When a decoder is set, its
        /// memory, frequency, search-bank, pass-frequency and mode events are wired to this
        /// object's handlers.
        /// </summary>
        public void  MakeMPTReceiverDecoder(Receiver.ReceiverType rxType)
        {
            switch (rxType)
            {
                case Receiver.ReceiverType.ICOM_R8500:
                    this.mptReceiverCommandDecoder = new ReceiverCommandDecoder8500();
                    break;
                case Receiver.ReceiverType.ICOM_R2500:
                    this.mptReceiverCommandDecoder = new ReceiverCommandDecoderICOM_PCR2500();
                    break;
                // The R1500 shares the PCR2500 decoder.
                case Receiver.ReceiverType.ICOM_R1500:
                    this.mptReceiverCommandDecoder = new ReceiverCommandDecoderICOM_PCR2500();
                    break;
                case Receiver.ReceiverType.AOR_SR2200:
                    this.mptReceiverCommandDecoder = new ReceiverCommandDecoderAOR_SR2200();
                    break;
                case Receiver.ReceiverType.AOR_AR8600:
                    this.mptReceiverCommandDecoder = new ReceiverCommandDecoderAOR_AR8600();
                    break;
                case Receiver.ReceiverType.AOR_AR5000:
                    this.mptReceiverCommandDecoder = new ReceiverCommandDecoderAOR_AR5000();
                    break;
                case Receiver.ReceiverType.AOR_AR5001D:
                    this.mptReceiverCommandDecoder = new ReceiverCommandDecoderAOR_AR5001();
                    break;
                case Receiver.ReceiverType.ICOM_R9500:
                    this.mptReceiverCommandDecoder = new ReceiverCommandDecoderR9500();
                    break;
                case Receiver.ReceiverType.ICOM_R8600:
                    this.mptReceiverCommandDecoder = new ReceiverCommandDecoderR8600();
                    break;
                case Receiver.ReceiverType.AOR_DV1:
                    this.mptReceiverCommandDecoder = new ReceiverCommandDecoderAOR_DV1();
                    break;
                case Receiver.ReceiverType.ICOM_R30:
                    this.mptReceiverCommandDecoder = new ReceiverCommandDecoderR30();
                    break;
            }
            if (this.mptReceiverCommandDecoder != null)
            {
                this.mptReceiverCommandDecoder.MemoryChannelReceived += this.mptReceiverCommandDecoder_MemoryChannelReceived;
                this.mptReceiverCommandDecoder.FrequencyReceived += this.mptReceiverCommandDecoder_FrequencyReceived;
                this.mptReceiverCommandDecoder.SearchMemoryReceived += this.mptReceiverCommandDecoder_SearchMemoryReceived;
                this.mptReceiverCommandDecoder.PassFrequencyReceived += this.mptReceiverCommandDecoder_PassFrequencyReceived;
                this.mptReceiverCommandDecoder.ModeReceived += this.MptReceiverCommandDecoder_ModeReceived;
            }
        }

        /// <summary>
        /// Mode and frequency events carry no payload, so the values are read back from the inner
        /// decoder.
        /// </summary>
        private void MptReceiverCommandDecoder_ModeReceived(object sender, EventArgs e)
        {
            this.Mode = this.mptReceiverCommandDecoder.Mode;
        }

        private void mptReceiverCommandDecoder_PassFrequencyReceived(object sender, PassFrequencyEventArgs e)
        {
            this.OnPassFrequencyReceived(e.Bank, e.Channel, e.Frequency);
        }

        private void mptReceiverCommandDecoder_SearchMemoryReceived(object sender, SearchBankEventArgs e)
        {
            this.OnSearchBankReceived(e.Bank, e.LowerFrequency, e.UpperFrequency, e.StepSize, e.Name);
        }

        private void mptReceiverCommandDecoder_FrequencyReceived(object sender, EventArgs e)
        {
            this.Frequency = ((ReceiverCommandDecoder)sender).Frequency;
        }

        /// <summary>
        /// Re-raises the inner decoder's memory channel as this object's own, keeping the bank,
        /// channel, frequency text and name.
        /// </summary>
        private void mptReceiverCommandDecoder_MemoryChannelReceived(object sender, MemChannelEventArgs e)
        {
            this.OnMemoryChannelReceived(e.Bank, e.Channel, e.ChannelData.Frequency, e.ChannelData.Name);
        }

        /// <summary>
        /// Messages shorter than two bytes are rejected. The first two bytes, read by BitConverter
        /// in machine byte order, choose the handler, and IDs other than 19 to 23 return false. A
        /// known ID yields true once its handler returns, even if the handler ignored a short
        /// message.
        /// </summary>
        public override bool DecodeCommand(byte[] rcvdBytes)
        {
            if (rcvdBytes == null || rcvdBytes.Length < 2)
            {
                return false;
            }
            int commandID = BitConverter.ToInt16(rcvdBytes, 0);
            bool decodeOK = false;
            switch (commandID)
            {
                case 19:
                    DFSettingsDecoder(rcvdBytes);
                    decodeOK = true;
                    break;
                case 20:
                    FrequencyDecoder(rcvdBytes);
                    decodeOK = true;
                    break;
                case 21:
                    SquelchDecoder(rcvdBytes);
                    decodeOK = true;
                    break;
                case 22:
                    ReceiverVolumeDecoder(rcvdBytes);
                    decodeOK = true;
                    break;
                case 23:
                    ReceiverPassThrough(rcvdBytes);
                    decodeOK = true;
                    break;
            }
            return decodeOK;
        }


        /// <summary>
        /// Settings arrive as text lines of the form "tag,value", separated by CR. Tag 21 sets
        /// Squelch, tag 22 sets Volume, and tag 20 sets Frequency, scaled by 1e-6, so
        /// "20,145500000" gives 145.5.
        /// </summary>
        private void DFSettingsDecoder(byte[] rcvdBytes)
        {
            // The text is taken from the first byte equal to ASCII '1', which skips the leading
            // command ID bytes. With no '1', the text is empty and nothing changes.
            var offset = 0;
            foreach (var b in rcvdBytes)
            {
                if (b == '1')
                {
                    break;
                }
                offset++;
            }

            var message = Encoding.ASCII.GetString(rcvdBytes, offset, rcvdBytes.Length - offset);
            foreach (var messageLine in message.Split(new[] { '\r' }))
            {
                try
                {
                    if (!string.IsNullOrEmpty(messageLine))
                    {
                        var tmpValuePair = messageLine.Split(new[] { ',' });

                        if (int.Parse(tmpValuePair[0]) == 21) this.Squelch = int.Parse(tmpValuePair[1]);
                        if (int.Parse(tmpValuePair[0]) == 22) this.Volume = int.Parse(tmpValuePair[1]);
                        if (int.Parse(tmpValuePair[0]) == 20)
                        {
                            int frequency = int.Parse(tmpValuePair[1]);
                            this.Frequency = Math.Round(frequency*1e-6, 6);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A malformed line is logged and skipped, and later lines are still applied.
                    ExceptionLogger.LogException(ex);
                }
            }
        }
        /// <summary>
        /// Needs six bytes: the two-byte ID, then a four-byte integer frequency scaled by 1e-6 and
        /// rounded to six places, so 145500000 becomes 145.5.
        /// </summary>
        private void FrequencyDecoder(byte[] rcvdBytes)
        {
            if (rcvdBytes.Length < 6)
            {
                return;
            }
            var fLng = BitConverter.ToInt32(rcvdBytes, 2);
            this.Frequency = Math.Round(fLng*1e-6, 6);
        }
        /// <summary>
        /// Squelch is the single byte after the ID, so it ranges from 0 to 255. Shorter messages
        /// are ignored.
        /// </summary>
        private void SquelchDecoder(byte[] rcvdBytes)
        {
            if (rcvdBytes.Length < 3)
            {
                return;
            }
            this.Squelch = (rcvdBytes[2]);
        }
        /// <summary>
        /// Volume is read the same way, from byte 2.
        /// </summary>
        private void ReceiverVolumeDecoder(byte[] rcvdBytes)
        {
            if (rcvdBytes.Length < 3)
            {
                return;
            }
            this.Volume = rcvdBytes[2];
        }
        /// <summary>
        /// Strips the MPT framing before handing the reply on. For the R8500 decoder, bytes from
        /// index 6 up to but not including the last byte are kept, so a 10-byte message yields 3
        /// bytes. For every other decoder, everything after the two-byte ID is kept.
        /// </summary>
        private void ReceiverPassThrough(byte[] rcvdBytes)
        {
            byte[] passData;
            if (this.mptReceiverCommandDecoder is ReceiverCommandDecoder8500)
            {
                if (rcvdBytes.Length < 7)
                {
                    return;
                }
                passData = new byte[rcvdBytes.Length - 7];
                Buffer.BlockCopy(rcvdBytes, 6, passData, 0, rcvdBytes.Length - 7);
            }
            else
            {
                passData = new byte[rcvdBytes.Length - 2];
                Buffer.BlockCopy(rcvdBytes, 2, passData, 0, rcvdBytes.Length - 2);
            }
            if (this.mptReceiverCommandDecoder != null)
            {
                // Volume and squelch raise no event, so the levels this reply reports are handed on.
                this.mptReceiverCommandDecoder.Volume = this.mptReceiverCommandDecoder.Squelch = -1;
                // The inner decoder's result is not used, and DecodeCommand still returns true for
                // a pass-through message.
                this.mptReceiverCommandDecoder.DecodeCommand(passData);
                // A level left at -1 means the reply did not set it, so this object's value is
                // kept.
                if (this.mptReceiverCommandDecoder.Volume >= 0) this.Volume = this.mptReceiverCommandDecoder.Volume;
                if (this.mptReceiverCommandDecoder.Squelch >= 0) this.Squelch = this.mptReceiverCommandDecoder.Squelch;
            }
        }
    }
}
