/*
 * Encoders turn a MessageSend into the bytes written to the wire, each producing the framing one
 * of the decoders parses. Encode is the only operation. EncoderMPT also offers static helpers that
 * build little-endian command payloads, and EncoderRadioModemTT reuses the CRC and ETX tail writer
 * of EncoderRemote.
 */
using System;
using System.Text;

namespace SolmeRix.Communications
{
    public abstract class STEncoder
    {
        public enum EncoderType
        {
            DDF6001,
            DDF6002,
            MPT,
            RemoteComputer,
            RadioModemST,
            RadioModemTT,
            SimText,
            PassThrough,
            XML
        };

        public abstract byte[] Encode(MessageSend data);
    }

    public class EncodePassThrough : STEncoder
    {
        public override byte[] Encode(MessageSend data)
        {
            // Returns the payload array itself, unframed and uncopied.
            return data.Data;
        }
    }

    public class Encoder6001 : STEncoder
    {
        public override byte[] Encode(MessageSend data)
        {
            // SentTo holds the destination as a decimal number, the form DecoderCIV produces.
            return EncoderUtilities.EncodeCIV(data.Data, Byte.Parse(data.SentTo));
        }
    }

    public class Encoder6002 : STEncoder
    {
        public override byte[] Encode(MessageSend data)
        {
            byte[] rawData = null;
            Byte address;

            // SentTo gives the output channel in hex digits, and for CIV it is
            // "civAddress,channel". For example, "96,F1" sends a CIV frame to 96 (0x60) on channel
            // 0xF1, mirroring the tags Decoder6002 adds to SentFrom.
            switch (data.Type)
            {
                case Message.MessageType.CIV:                    
                    String[] address6002 = data.SentTo.Split(',');

                    rawData = EncoderUtilities.EncodeCIV(data.Data, Byte.Parse(address6002[0]));
                    address = Convert.ToByte(address6002[1], 16);
                    break;

                case Message.MessageType.NMEA:
                    rawData = data.Data;
                    address = Convert.ToByte(data.SentTo, 16);                    
                    break;

                case Message.MessageType.TEXT:
                    rawData = data.Data;
                    address = Convert.ToByte(data.SentTo, 16);
                    break;


                default:
                    rawData = data.Data;
                    address = Convert.ToByte(data.SentTo, 16);
                    break;
            }

            int length = rawData.Length;
            int i = 0;
            int j = 0;
            byte[] sendBytes = new byte[0];
            // Splits the frame into packets of at most 15 payload bytes, each led by the channel
            // byte and its length. For example, 20 bytes on 0xF2 become F2 0F plus 15 bytes, then
            // F2 05 plus 5 bytes, 24 in all. An empty payload yields an empty array.
            while (length > 0)
            {
                if (length > 15)
                {
                    Array.Resize<byte>(ref sendBytes, sendBytes.Length + 17);
                    sendBytes[j] = address;
                    sendBytes[j+1] = 15;
                    Buffer.BlockCopy(rawData, i, sendBytes, j+2, 15);
                    i += 15;
                    length -= 15;
                    j += 17;
                    
                }
                else
                {
                    Array.Resize<byte>(ref sendBytes, sendBytes.Length + length + 2);
                    sendBytes[j] = address;
                    sendBytes[j+1] = (byte)length;
                    Buffer.BlockCopy(rawData, i, sendBytes, j+2, length);
                    length = 0;                    
                }
            }
            return sendBytes;
        }
    }

    public class EncoderMPT : STEncoder
    {
        private const byte STX=0x02;
        private const byte ETX=0x03;

        /// <summary>
        /// PASSWORD text goes out as a raw copy, matching DecoderMPT, which reads prompts outside
        /// frames. Any other message becomes STX, length low and high, payload, CRC low and high,
        /// then ETX, six bytes longer than the payload.
        /// </summary>
        public override byte[] Encode(MessageSend data)
        {
            byte[] sendBytes;
            if (data.Type == Message.MessageType.PASSWORD)
            {
                //password
                sendBytes = new byte[data.Data.Length];
                Buffer.BlockCopy(data.Data, 0, sendBytes, 0, data.Data.Length);
                return sendBytes;
            }
            sendBytes = new byte[data.Data.Length + 6];

            sendBytes[0] = STX;
            sendBytes[1] = (byte)(data.Data.Length & 0xFF);
            sendBytes[2] = (byte)((data.Data.Length >> 8) & 0xFF);

            Buffer.BlockCopy(data.Data, 0, sendBytes, 3, data.Data.Length);
            
            // Starts at offset 1 and covers Length - 4 bytes, the two length bytes plus the
            // payload, which is the span MessageReceived rebuilds when checking.
            uint crc = Doppler.CRC.CRCCalculator.CalcCRC(sendBytes, 1, (uint)sendBytes.Length - 4);

            sendBytes[sendBytes.Length - 3] = (byte)(crc & 0xFF);
            sendBytes[sendBytes.Length - 2] = (byte)((crc >> 8) & 0xFF);
            sendBytes[sendBytes.Length - 1] = ETX;            

            return sendBytes;
        }

        /// <summary>
        /// The command number goes in two little-endian bytes, then the value: 0x0102 with 5 gives
        /// {0x02, 0x01, 0x05}.
        /// </summary>
        public static byte[] MakeByteCommand(int cmdNumber, byte cmd)
        {
            byte[] byteCmd = new byte[3];
            byteCmd[0] = (byte)(cmdNumber & 0xFF);
            byteCmd[1] = (byte)((cmdNumber >> 8) & 0xFF);
            byteCmd[2] = cmd;
            return byteCmd;
        }

        public static byte[] MakeByteCommand(int cmdNumber, int cmd)
        {
            // Only the low 8 bits of cmd survive, so 0x1234 sends 0x34.
            return MakeByteCommand(cmdNumber, (byte)(cmd & 0xFF));
        }

        public static byte[] MakeUint16Command(int cmdNumber, UInt16 cmd)
        {
            byte[] uint16Cmd = new byte[4];
            uint16Cmd[0] = (byte)(cmdNumber & 0xFF);
            uint16Cmd[1] = (byte)((cmdNumber >> 8) & 0xFF);
            uint16Cmd[2] = (byte)(cmd & 0xFF);
            uint16Cmd[3] = (byte)((cmd >> 8) & 0xFF);
            return uint16Cmd;
        }

        public static byte[] MakeUint16Command(int cmdNumber, int cmd)
        {
            // In the default unchecked context the cast keeps only the low 16 bits.
            return MakeUint16Command(cmdNumber, (UInt16)cmd);
        }

        public static byte[] MakeUint32Command(int cmdNumber, UInt32 cmd)
        {
            // BitConverter uses the machine's byte order, unlike the explicit little-endian split
            // above.
            byte[] tempByte = BitConverter.GetBytes(cmd);
            byte[] newByte = new byte[tempByte.Length + 2];
            Buffer.BlockCopy(tempByte, 0, newByte, 2, tempByte.Length);
            newByte[0] = (byte)(cmdNumber & 0xFF);
            newByte[1] = (byte)((cmdNumber >> 8) & 0xFF);
            return newByte;
        }

        public static byte[] MakeUint32Command(int cmdNumber, int cmd)
        {
            return MakeUint32Command(cmdNumber, (UInt32)cmd);
        }
    }

    public class EncoderRemote : STEncoder
    {
        protected const byte STX = 0x02;
        private const byte ACK = 0x06;
        protected const byte ETX = 0x03;

        /// <summary>
        /// Needs at least one payload byte, sent as the type byte after STX and ACK. The length
        /// byte counts the remaining bytes and keeps only the low 8 bits of that count. The CRC
        /// covers the full length as two little-endian bytes, then all of Data, type included.
        /// </summary>
        public override byte[] Encode(MessageSend data)
        {
            byte[] sendBytes = new byte[data.Data.Length + 6];
            sendBytes[0] = STX;
            sendBytes[1] = ACK;
            sendBytes[2] = data.Data[0];
            sendBytes[3] = (byte)((data.Data.Length - 1) & 0xFF);
            Buffer.BlockCopy(data.Data, 1, sendBytes, 4, data.Data.Length - 1);

            byte[] crcBytes = new byte[data.Data.Length + 2];
            crcBytes[0] = (byte)(data.Data.Length & 0xFF);
            crcBytes[1] = (byte)((data.Data.Length >> 8) & 0xFF);
            Buffer.BlockCopy(data.Data, 0, crcBytes, 2, data.Data.Length);
            uint crc = Doppler.CRC.CRCCalculator.CalcCRC(crcBytes);

            AddCRC(sendBytes, crc);

            return sendBytes;
        }

        /// <summary>
        /// Overwrites the last three bytes, so the caller must size sendBytes with room for them.
        /// </summary>
        protected static void AddCRC(byte[] sendBytes, uint crc)
        {
            sendBytes[sendBytes.Length - 3] = (byte)(crc & 0xFF);
            sendBytes[sendBytes.Length - 2] = (byte)((crc >> 8) & 0xFF);
            sendBytes[sendBytes.Length - 1] = ETX;
        }
    }

    public class EncoderRadioModemTT : EncoderRemote
    {
        /// <summary>
        /// Uses the same layout as an EncoderMPT frame, decoded by DecoderRemoteTT. The CRC count 3
        /// + length - 1 equals the two length bytes plus the payload.
        /// </summary>
        public override byte[] Encode(MessageSend data)
        {
            byte[] sendBytes = new byte[data.Data.Length + 6];

            sendBytes[0] = STX;
            sendBytes[1] = (byte)(data.Data.Length & 0xFF);
            sendBytes[2] = (byte)((data.Data.Length >> 8) & 0xFF);

            Buffer.BlockCopy(data.Data, 0, sendBytes, 3, data.Data.Length);

            uint length = (uint)data.Data.Length;
            uint crc = Doppler.CRC.CRCCalculator.CalcCRC(sendBytes, 1, 3 + length - 1);

            EncoderRemote.AddCRC(sendBytes, crc);

            return sendBytes;
        }
    }

    public class EncoderXML : STEncoder
    {
        private const int headerLength = 16;

        public override byte[] Encode(MessageSend data)
        {
            // GetBytes yields the 4-byte total length. Array.Resize pads with zeros, so header
            // bytes 4 to 15 are zero and the payload starts at 16; a 4-byte payload gives 20 bytes
            // that begin with the length 20.
            byte[] sendBytes = BitConverter.GetBytes(data.Data.Length + headerLength);
            Array.Resize<byte>(ref sendBytes, data.Data.Length + headerLength);
            Buffer.BlockCopy(data.Data, 0, sendBytes, headerLength, data.Data.Length);
            return sendBytes;
        }
    }
}
