using System;
using SolmeRix.Communications;

namespace SolmeRix.Devices
{
    /// <summary>
    /// Receiver wired through a DDF6002 DF unit (Encoder6002, Decoder6002). ICOM types are sent
    /// CI-V on the unit's receiver channel F1; the text-protocol types go on a text channel. Only
    /// the replies from that channel (and for CI-V from the receiver's address) are decoded; the
    /// rest of the traffic on the link belongs to the DF, GPS or compass.
    /// </summary>
    public class Receiver6002 : Receiver
    {
        #region [ Constants ]
        /// <summary>
        /// The DDF6002 channel of the CI-V receiver port
        /// </summary>
        private const string civChannel = "F1";

        /// <summary>
        /// The DDF6002 channel a text-protocol receiver is connected to
        /// </summary>
        private const string textChannel = "F2";

        // CI-V addresses of the ICOM receivers (the R8600 one is also used by its encoder).
        private const byte addressR8500 = 0x4A;
        private const byte addressR9500 = 0x72;
        private const byte addressR8600 = 0x96;
        private const byte addressR30 = 0x9C;
        #endregion

        #region [ Variables ]
        private readonly bool civ;          // true for the ICOM CI-V types
        private readonly byte address;      // CI-V address of the receiver
        #endregion

        #region [ Constructors ]
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="type">Type of receiver</param>
        /// <param name="connection">The DDF6002 link</param>
        public Receiver6002(ReceiverType type, ComConnection connection)
            : base(type, connection)
        {
            civ = true;
            switch (type)
            {
                case ReceiverType.ICOM_R8500:
                    address = addressR8500;
                    break;
                case ReceiverType.ICOM_R9500:
                    address = addressR9500;
                    break;
                case ReceiverType.ICOM_R8600:
                    address = addressR8600;
                    break;
                case ReceiverType.ICOM_R30:
                    address = addressR30;
                    break;
                default:
                    civ = false;
                    break;
            }
        }
        #endregion

        #region [ Receiver Class Overridden Members ]
        /// <summary>
        /// Sends the command on the receiver's channel. A null array is dropped.
        /// </summary>
        protected override void FormatAndSend(Byte[] bytesToSend)
        {
            if (bytesToSend != null)
            {
                MessageSend msgSnd;
                if (civ)
                {
                    msgSnd = new MessageSend(StripCIVFrame(bytesToSend), Message.MessageType.CIV);
                    msgSnd.SentTo = address.ToString() + "," + civChannel;
                }
                else
                {
                    msgSnd = new MessageSend(bytesToSend, Message.MessageType.TEXT);
                    msgSnd.SentTo = textChannel;
                }
                SendMessage(msgSnd);
            }
        }
        #endregion

        #region [ Local Class Virtual Member Methods ]
        /// <summary>
        /// Decodes the replies from the receiver's channel and marks them consumed when the
        /// decoder handled them.
        /// </summary>
        protected override void OnMessageReceived(MessageEventArgs e)
        {
            base.OnMessageReceived(e);
            string from = e.Message.SentFrom;
            bool fromReceiver;
            if (civ)
            {
                fromReceiver = (from == address.ToString() + "," + civChannel);
            }
            else
            {
                // A link without channels (no sender named) carries only this receiver's text.
                fromReceiver = (from == null) || from.EndsWith("," + textChannel);
            }
            if (fromReceiver)
            {
                e.Message.Consumed = cmdDecoder.DecodeCommand(e.Message.Data);
            }
        }
        #endregion

        #region [ Helpers ]
        /// <summary>
        /// Returns the command of a command the encoder has already framed as CI-V (FE FE address
        /// E0 ... FD), so the link's encoder frames it once; any other command as it is.
        /// </summary>
        internal static byte[] StripCIVFrame(byte[] bytesToSend)
        {
            if ((bytesToSend.Length > 5) && (bytesToSend[0] == DecoderCIV.preChr) && (bytesToSend[1] == DecoderCIV.preChr)
                && (bytesToSend[bytesToSend.Length - 1] == DecoderCIV.endChr))
            {
                byte[] command = new byte[bytesToSend.Length - 5];
                Buffer.BlockCopy(bytesToSend, 4, command, 0, command.Length);
                return command;
            }
            return bytesToSend;
        }
        #endregion
    }
}
