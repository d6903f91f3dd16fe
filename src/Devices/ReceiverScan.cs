using System;
using SolmeRix.Communications;

namespace SolmeRix.Devices
{
    /// <summary>
    /// Scan receiver class. Sends commands as text messages and decodes the received responses.
    /// </summary>
    public class ReceiverScan : Receiver // Derived class of Receiver
    {
        #region [ Constructors ]
        /// <summary>
        /// Constructor
        /// </summary>
        public ReceiverScan(ReceiverType type, SolmeRix.Communications.ComConnection connection)
            : base(type, connection)
        {
        }
        #endregion

        #region [ Receiver Class Overridden Members ]
        /// <summary>
        /// Format/encode the raw data and send it to connection. Not all idvices communicate
        /// same way. used by SendBytes.
        /// </summary>
        protected override void FormatAndSend(Byte[] bytesToSend)
        {
            // A null array is ignored silently.
            if (bytesToSend != null)
            {
                // Any exception from building or sending the message is swallowed. The caller gets
                // no signal that the send failed.
                try
                {
                    MessageSend msgSnd = new MessageSend(bytesToSend, Message.MessageType.TEXT);
                    msgSnd.SentTo = "Scan";
                    SendMessage(msgSnd);
                }
                catch (Exception)
                {
                }
            }
        }
        #endregion

        #region [ Local Class Virtual Member Methods ]
        /// <summary>
        ///  Passes the received message to the command decoder and marks it consumed
        ///  when the decoder handled it.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMessageReceived(MessageEventArgs e)
        {
            // The base handler runs before decoding. Consumed reflects only whether the decoder
            // returned true.
            base.OnMessageReceived(e);
            e.Message.Consumed = cmdDecoder.DecodeCommand(e.Message.Data);
        }
        #endregion
    }
}
