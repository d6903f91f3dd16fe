using System;
using SolmeRix.Communications;

namespace SolmeRix.Devices
{
    /// <summary>
    /// Receiver wired through a DDF6001 DF unit: commands go out as CI-V to the receiver's
    /// address (Encoder6001), and only the CI-V replies from that address are decoded; the rest
    /// of the traffic on the link belongs to the DF.
    /// </summary>
    public class Receiver6001 : Receiver
    {
        #region [ Variables ]
        private readonly byte address;      // CI-V address of the receiver
        #endregion

        #region [ Constructors ]
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="address">CI-V address of the receiver</param>
        /// <param name="type">Type of receiver</param>
        /// <param name="connection">The DDF6001 link</param>
        public Receiver6001(byte address, ReceiverType type, ComConnection connection)
            : base(type, connection)
        {
            this.address = address;
        }
        #endregion

        #region [ Receiver Class Overridden Members ]
        /// <summary>
        /// Sends the command as a CI-V message to the receiver's address. A null array is dropped.
        /// </summary>
        protected override void FormatAndSend(Byte[] bytesToSend)
        {
            if (bytesToSend != null)
            {
                MessageSend msgSnd = new MessageSend(Receiver6002.StripCIVFrame(bytesToSend), Message.MessageType.CIV);
                msgSnd.SentTo = address.ToString();
                SendMessage(msgSnd);
            }
        }
        #endregion

        #region [ Local Class Virtual Member Methods ]
        /// <summary>
        /// Decodes the replies sent from the receiver's address and marks them consumed when the
        /// decoder handled them.
        /// </summary>
        protected override void OnMessageReceived(MessageEventArgs e)
        {
            base.OnMessageReceived(e);
            if ((e.Message.Type == Message.MessageType.CIV) && (e.Message.SentFrom == address.ToString()))
            {
                e.Message.Consumed = cmdDecoder.DecodeCommand(e.Message.Data);
            }
        }
        #endregion
    }
}
