/*
 * Byte-at-a-time decoders that turn a received stream into MessageReceived objects. Each subclass
 * is a state machine over the shared state field. When a frame is whole, the subclass calls
 * OnDecodeComplete, which finalizes the message, raises DecodeComplete and drops the reference so
 * the next frame gets a fresh object. Decoder6002 nests other decoders per channel and re-raises
 * their messages. DecoderRemoteTT relies on the underrun timer to reset a stalled frame.
 */
using System;
using System.Text;
using Doppler;


namespace SolmeRix.Communications
{
    public abstract class STDecoder
    {
        public enum DecoderType
        {
            DDF6001,
            DDF6002,
            MPT,
            RadioModemST,
            RadioModemTT,
            SimText,
            CIV,
            Text,
            DFIdentifier,
            XML
        };
        /// <summary>
        /// State-machine position; 0 is the idle position that the subclasses and the underrun
        /// timer reset to.
        /// </summary>
        protected int state = 0;
        /// <summary>
        /// The message being assembled. It is null between frames, and several subclasses create it
        /// lazily on the first byte.
        /// </summary>
        protected MessageReceived rcvdMessage = null;
        private System.Threading.Timer underrunTimer = null;
        protected byte[] rcvBuffer = new byte[2048];

        public abstract bool Decode(byte data);

        public STDecoder()
        {
            this.state = 0;
        }

        /// <summary>
        /// Must run before StartUnderRunTimer or StopUnderRunTimer, because the timer is only
        /// created here. A timer built from just a callback starts disarmed.
        /// </summary>
        public void InitializeDecoder()
        {
            this.state = 0;
            underrunTimer = new System.Threading.Timer(new System.Threading.TimerCallback(underRunRecover));
        }

        /// <summary>
        /// One-shot: after expire milliseconds the callback resets state to 0, abandoning a partly
        /// received frame.
        /// </summary>
        protected void StartUnderRunTimer(int expire)
        {
            underrunTimer.Change(expire, System.Threading.Timeout.Infinite);
        }

        protected void StopUnderRunTimer()
        {
            underrunTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Runs on a thread-pool thread, not the one calling Decode. It only resets state; the
        /// partial rcvdMessage is replaced when the next frame starts.
        /// </summary>
        private void underRunRecover(Object stateInfo)
        {
            this.state = 0;
        }

        public bool Decode(byte[] data)
        {
            return Decode(data, data.Length);
        }

        /// <summary>
        /// Ignores the per-byte results and always returns false, so completed messages are only
        /// visible through DecodeComplete.
        /// </summary>
        public bool Decode(byte[] data, int length)
        {
            for (int i = 0; i < length; i++)
            {
                Decode(data[i]);
            }
            return false;
        }

        public event ComConnection.MessageEventHandler DecodeComplete;

        protected virtual void OnDecodeComplete()
        {
            // Data is already set when Decoder6002 re-raises a message its channel decoder
            // completed. Completing again would overwrite it with an empty array, because
            // CompleteMessage reset Index to 0.
            if (rcvdMessage.Data == null)
            {
                rcvdMessage.CompleteMessage();
            }

            // fire off the event...
            if (DecodeComplete != null)
                DecodeComplete(this, new MessageEventArgs(rcvdMessage));
                
            // dereference the message so if/when this decoder does produce another message, it doesn't overwrite
            // the one we just turned over to the network for processing.
            this.rcvdMessage = null;
        }

        public MessageReceived RcvdMessage
        {
            get { return rcvdMessage; }
        }

    }

    public class DecoderCIV : STDecoder
    {
        public const byte preChr = 0xFE;
        public const byte endChr = 0xFD;
        public const byte compAdr = 0xE0;
        public const byte NG = 0xFA;
        public const byte OK = 0xFB;

        /// <summary>
        /// The frame is two 0xFE bytes, destination, source, payload, then 0xFD. The addresses are
        /// stored as decimal strings, so 0xE0 becomes "224", the form Byte.Parse reads in the CIV
        /// encoders. Returns true on the byte that ends a frame.
        /// </summary>
        public override bool Decode(byte data)
        {
            switch (this.state)
            {
                case 0:
                    if (data == preChr) state = 1;
                    break;
                case 1:
                    // A single 0xFE not followed by another returns to hunting.
                    if (data == preChr)
                    {
                        state = 2;
                        rcvdMessage = new MessageReceived();
                        rcvdMessage.Type = Message.MessageType.CIV;
                    }
                    else state = 0;
                    break;
                case 2:
                    rcvdMessage.SentTo = data.ToString();
                    state = 3;
                    break;
                case 3:
                    rcvdMessage.SentFrom = data.ToString();
                    state = 4;
                    break;
                case 4:
                    if (data == endChr)
                    {
                        OnDecodeComplete();
                        state = 0;
                        return true;
                    }
                    else rcvdMessage.AddByte( data);
                    break;
            }
            return false;
        }
    }

    public class DecoderNMEA : STDecoder
    {
        private System.Text.StringBuilder NMEAMessageID;

        /// <summary>
        /// A sentence starts with '$' and ends with '\r'. The '$' is not stored, but every later
        /// byte is, '\r' included. The text before the first comma becomes SentFrom: "$GPGGA,1,2\r"
        /// gives SentFrom "GPGGA" and data "GPGGA,1,2\r". Always returns false.
        /// </summary>
        public override bool Decode(byte data)
        {
            switch (state)
            {
                case 0:
                    if (data == '$')
                    {
                        state = 1;
                        rcvdMessage = new MessageReceived();
                        rcvdMessage.Type = Message.MessageType.NMEA;
                        NMEAMessageID = new System.Text.StringBuilder();
                    }
                    else
                    {
                        // Bytes outside a sentence are still gathered and emitted at '\r' once at
                        // least one byte precedes it. A bare '\r' is therefore never emitted
                        // alone, and a '\n' kept after a sentence is discarded when the next '$'
                        // replaces the message.
                        if (rcvdMessage == null)
                        {
                            rcvdMessage = new MessageReceived();
                            rcvdMessage.Type = Message.MessageType.NMEA;
                        }
                        rcvdMessage.AddByte(data);
                        if (data == '\r' && rcvdMessage.Index > 1)
                        {
                            OnDecodeComplete();
                            state = 0;
                        }
                    }
                    break;
                case 1:
                    rcvdMessage.AddByte(data);
                    // A line that ends before any comma completes with SentFrom unset.
                    if (data == '\r')
                    {
                        OnDecodeComplete();
                        state = 0;
                    }
                    else if (data == ',')
                    {
                        rcvdMessage.SentFrom = NMEAMessageID.ToString();
                        state = 2;
                    }
                    else
                    {
                        NMEAMessageID.Append((char)data);

                        String msgName = NMEAMessageID.ToString();

                        if ((msgName == "DFSW") || (msgName == "DFHW"))
                        {
                            // rather than ignore this message, process it.  This is a 
                            // Doppler only NMEA type that reports software or hardware version info.
                            //
                            // So... set the senderID property of the message received, set the decoder state
                            // and then save a comma character so that state 2 of the decoder knows what 
                            // to do with the incoming stream.
                            //
                            rcvdMessage.SentFrom = msgName;
                            state = 2;
                            rcvdMessage.AddByte((byte)',');  // kludge - adds the separator we're normally parsing for

                        }
                    }
                    break;
                case 2:
                    rcvdMessage.AddByte(data);
                    if (data == '\r')
                    {
                        OnDecodeComplete();
                        state = 0;
                    }
                    break;

            }
            return false;
        }
    }

    public class DecoderText : STDecoder
    {
        /// <summary>
        /// Each line ends at '\r', and '\n' bytes are dropped anywhere, so both \r and \r\n endings
        /// work. An empty line still emits a message with empty Data.
        /// </summary>
        public override bool Decode(byte data)
        {
            if (rcvdMessage == null)
            {
                rcvdMessage = new MessageReceived();
                rcvdMessage.Type = Message.MessageType.TEXT;
            }
            if (data == '\r')
            {
                OnDecodeComplete();
            }
            else if (data != '\n')
            {
                rcvdMessage.AddByte(data);
            }
            return false;
        }
    }

    public class Decoder6002 : STDecoder
    {
        /// <summary>
        /// Sub-decoders are indexed by packet ID minus 0xF0. Slot 0 (NMEA) and slot 1 (CIV) are
        /// fixed, and slots 2 to 4 are filled on demand. Each keeps its own state between packets,
        /// so one sentence can arrive spread over several packets.
        /// </summary>
        STDecoder[] deviceDecoders;

        private Byte workingMsgID;
        private Int32 workingMsgLen;

        public Decoder6002()
        {
            deviceDecoders = new STDecoder[5];
            deviceDecoders[0] = new DecoderNMEA();
            deviceDecoders[0].DecodeComplete += new ComConnection.MessageEventHandler(Decoder6002_DecodeComplete);
            deviceDecoders[1] = new DecoderCIV();
            deviceDecoders[1].DecodeComplete += new ComConnection.MessageEventHandler(Decoder6002_DecodeComplete);
        }

        /// <summary>
        /// Tags the message with the channel as two hex digits, so SentFrom "GPGGA" from packet ID
        /// 0xF0 becomes "GPGGA,F0". It then re-raises the message through this decoder's own
        /// DecodeComplete.
        /// </summary>
        private void Decoder6002_DecodeComplete(object sender, MessageEventArgs e)
        {
            MessageReceived message = e.Message;
            message.SentFrom += "," + workingMsgID.ToString("X2");
            rcvdMessage = e.Message;
            OnDecodeComplete();
        }

        /// <summary>
        /// A packet is an ID byte 0xF0 to 0xF4, a length byte, then that many payload bytes routed
        /// to the channel's decoder. Other bytes between packets are skipped. Always returns false.
        /// </summary>
        public override bool Decode(byte data)
        {
            switch (state)
            {
                case 0:
                    if (data == 0xF0 || data == 0xF1 || data == 0xF2 || data == 0xF3 || data == 0xF4)
                    {
                        workingMsgID = data;
                        workingMsgLen = -1;
                        state = 1;
                        
                    }
                    break;

                case 1:
                    workingMsgLen = data;
                    // A packet with no payload ends at its length byte.
                    state = (workingMsgLen == 0) ? 0 : 2;
                    break;

                case 2:
                    // Channels 0xF2 to 0xF4 choose a decoder from the content of every payload
                    // byte. A '$' installs an NMEA decoder in an empty or text slot, discarding
                    // any text gathered there. Any other byte creates a text decoder only in an
                    // empty slot, so an installed NMEA decoder stays.
                    if (workingMsgID > 0xF1)
                    {
                        if (data == '$')
                        {
                            if ((deviceDecoders[workingMsgID - 0xF0] == null) || (deviceDecoders[workingMsgID - 0xF0] is DecoderText))
                            {
                                deviceDecoders[workingMsgID - 0xF0] = new DecoderNMEA();
                                deviceDecoders[workingMsgID - 0xF0].DecodeComplete += new ComConnection.MessageEventHandler(Decoder6002_DecodeComplete);
                            }
                        }
                        else
                        {
                            if (deviceDecoders[workingMsgID - 0xF0] == null)
                            {
                                deviceDecoders[workingMsgID - 0xF0] = new DecoderText();
                                deviceDecoders[workingMsgID - 0xF0].DecodeComplete += new ComConnection.MessageEventHandler(Decoder6002_DecodeComplete);
                            }
                        }
                    }
                    deviceDecoders[workingMsgID - 0xF0].Decode(data);
                    if (--workingMsgLen == 0)
                    {
                        state = 0;
                    }
                    break;                    
            }
            return false;
        }
    }

    public class DecoderMPT : STDecoder
    {
        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        private byte[] pwData = new byte[0];

        private Int32 length;
        private UInt32 crc;

        /// <summary>
        /// Outside frames, bytes are scanned as ASCII for the prompts "login:", "password:" or
        /// "ready:". Once one appears, everything gathered is emitted as a PASSWORD message. A
        /// frame is STX, a little-endian 16-bit length, the payload, a little-endian CRC, then ETX.
        /// </summary>
        public override bool Decode(byte data)
        {
            switch (state)
            {
                case 0:
                    if (data == STX)
                    {
                        state = 1;
                    }
                    else
                    {
                        // The buffer grows by one byte per byte and is re-read as text each time
                        // until a prompt matches; an STX does not clear it.
                        Array.Resize<byte>(ref pwData, pwData.Length + 1);
                        pwData[pwData.Length - 1] = data;

                        //we're trying to get pw's from prompts so check the data
                        String s = Encoding.ASCII.GetString(pwData);
                        if (s.Contains("login:") || s.Contains("password:") || s.Contains("ready:"))
                        {
                            rcvdMessage = new MessageReceived();
                            rcvdMessage.Type = Message.MessageType.PASSWORD;
                            rcvdMessage.AddData(pwData);
                            OnDecodeComplete();

                            //trunc the password array for memory's sake.
                            Array.Resize<byte>(ref pwData, 0);
                        }
                    }
                    break;

                case 1:
                    length = data;
                    state = 2;
                    break;

                case 2:
                    // For example, bytes 0x05 then 0x01 give length 0x0105 = 261; a length below 2
                    // drops the frame.
                    length |= data << 8;
                    if (length < 2)
                    {
                        state = 0;
                    }
                    else
                    {
                        state = 3;
                        rcvdMessage = new MessageReceived();
                        rcvdMessage.Type = Message.MessageType.MPT;
                    }
                    break;

                case 3:
                    rcvdMessage.AddByte(data);
                    if (--length == 0)
                    {
                        state = 4;
                    }
                    break;

                case 4:
                    crc = data;
                    state = 5;
                    break;

                case 5:
                    crc |= (UInt32)data << 8;
                    // The CRC covers the two length bytes and the payload, the span EncoderMPT
                    // feeds its calculator, and a mismatch drops the frame silently. It must run
                    // before OnDecodeComplete, since CheckCRC reads Index and CompleteMessage
                    // resets it.
                    if (rcvdMessage.CheckCRC(crc))
                    {
                        state = 6;
                    }
                    else
                    {
                        state = 0;
                    }
                    break;

                case 6:
                    // A wrong trailing byte drops an otherwise valid frame; either way hunting
                    // resumes.
                    if (data == ETX)
                    {
                        OnDecodeComplete();
                    }
                    state = 0;
                    break;
            }
            return false;
        }
    }

    public class DecoderRemoteST : STDecoder
    {
        private const byte STX = 0x02;
        private const byte ACK = 0x06;
        private const byte ETX = 0x03;

        private Int32 length = 0;
        private UInt16 crc = 0;

        /// <summary>
        /// The frame is STX, ACK, a type byte, a one-byte length, that many payload bytes, a
        /// little-endian CRC and ETX, as EncoderRemote builds it. The type byte is stored as the
        /// first message byte, so the CRC check covers it. Type 0x10 with payload AA BB arrives as
        /// 02 06 10 02 AA BB, CRC, 03.
        /// </summary>
        public override bool Decode(byte data)
        {
            switch (state)
            {
                case 0:
                    if (data == STX)
                    {
                        state = 1;
                    }
                    break;

                case 1:
                    // Anything other than ACK right after STX aborts the frame.
                    if (data == ACK)
                    {
                        state = 2;
                    }
                    else
                    {
                        state = 0;
                    }
                    break;

                case 2:
                    rcvdMessage = new MessageReceived();
                    rcvdMessage.Type = Message.MessageType.REMOTE;
                    rcvdMessage.AddByte(data);
                    state = 3;
                    break;

                case 3:
                    length = data;
                    // A frame of the type byte alone goes straight on to its CRC.
                    state = (length == 0) ? 5 : 4;
                    break;

                case 4:
                    rcvdMessage.AddByte(data);
                    if (--length == 0)
                    {
                        state = 5;
                    }
                    break;

                case 5:
                    crc = data;
                    state = 6;
                    break;

                case 6:
                    crc |= (UInt16)(data << 8);
                    if (rcvdMessage.CheckCRC(crc))
                    {

                        state = 7;
                    }
                    else
                    {
                        state = 0;
                    }
                    break;

                case 7:
                    if (data == ETX)
                    {
                        OnDecodeComplete();
                    }
                    state = 0;
                    break;
                    
            }

            return false;
        }
    }

    public class DecoderRemoteTT : STDecoder
    {
        private const byte STX = 0x02;
        private const byte ETX = 0x03;

        private Int32 length = 0;
        private UInt16 crc = 0;

        /// <summary>
        /// The frame is STX, a little-endian 16-bit length, the payload, a little-endian CRC and
        /// ETX, the layout EncoderRadioModemTT builds. The timer armed at STX gives the frame 200
        /// ms before state returns to 0. InitializeDecoder must run first, because it creates the
        /// timer.
        /// </summary>
        public override bool Decode(byte data)
        {
            switch (state)
            {
                case 0:
                    if (data == STX)
                    {
                        state = 1;
                        StartUnderRunTimer(200);
                    }
                    break;

                case 1:
                    length = data;
                    state = 2;
                    break;

                case 2:
                    length |= (data << 8);
                    // A header claiming more than 500 payload bytes is rejected.
                    if (length > 500)
                    {
                        state = 0;
                    }
                    else
                    {
                        state = 3;

                        rcvdMessage = new MessageReceived();
                        rcvdMessage.Type = Message.MessageType.REMOTE;
                    }
                    break;

                case 3:
                    rcvdMessage.AddByte(data);
                    if (--length == 0)
                    {
                        state = 4;
                    }
                    break;

                case 4:
                    crc = data;
                    state = 5;
                    break;

                case 5:
                    crc |= (UInt16)(data << 8);
                    if (rcvdMessage.CheckCRC(crc))
                    {

                        state = 6;
                    }
                    else
                    {
                        state = 0;
                        StopUnderRunTimer();
                    }
                    break;

                case 6:
                    StopUnderRunTimer();
                    if (data == ETX)
                    {
                        OnDecodeComplete();
                    }
                    state = 0;
                    break;

            }
            return false;
        }
    }

    public class DecoderDFIdentify : STDecoder
    {
        /// <summary>
        /// Collects a fixed-length identification reply. After 20 bytes, if the first 15 differ
        /// from one specific identifier string, those 20 are emitted; otherwise collection
        /// continues to 27 bytes. Returns true on the emitting byte, and the next byte starts a new
        /// message. Type stays at its default.
        /// </summary>
        public override bool Decode(byte data)
        {
            if (rcvdMessage == null)
            {
                rcvdMessage = new MessageReceived();
            }
            
            rcvdMessage.AddByte(data);
            if (rcvdMessage.Index == 20)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int i = 0; i < 15; i++)
                {
                    sb.Append((char)rcvdMessage.RcvBuffer[i]);
                }
                if (sb.ToString() != "Doppler DDF6280")
                {
                    OnDecodeComplete();
                    return true;
                }
            }
            if (rcvdMessage.Index == 27)
            {
                OnDecodeComplete();
                return true;
            }
            return false;
        }
    }

    public class DecoderXML : STDecoder
    {
        private byte[] lenBytes = new byte[4];
        private int msgLength;
        private int index;
        private const int headerLength = 16;
        
        /// <summary>
        /// The first 4 bytes hold, in BitConverter machine order, a length that counts the whole
        /// 16-byte header. Header bytes 4 to 15 are ignored, then the body follows. A length of 20
        /// yields a 4-byte body, emitted with true on its last byte; EncoderXML produces this
        /// layout.
        /// </summary>
        public override bool Decode(byte data)
        {
            if (rcvdMessage == null)
            {
                rcvdMessage = new MessageReceived();
                index = 0;
            }
            if (index < 4)
            {
                lenBytes[index] = data;
                index++;
                return false;
            }
            else if (index == 4)
            {
                // The byte at index 4 is the first ignored header byte and falls through to the
                // skip below.
                msgLength = BitConverter.ToInt32(lenBytes, 0);
                if (msgLength <= headerLength)
                {
                    // A length of 16 or less abandons the message, and the next byte starts a new
                    // one, read again as a length byte.
                    rcvdMessage = null;
                    return false;
                }
            }
            if (index < headerLength)
            {
                index++;
                return false;
            }
            else
            {
                rcvdMessage.AddByte(data);
                if (++index == msgLength)
                {
                    OnDecodeComplete();
                    return true;
                }
            }
            return false;
        }
    }
}
