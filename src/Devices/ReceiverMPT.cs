using System;
using System.Text;
using SolmeRix.Communications;

namespace SolmeRix.Devices
{
    /// <summary>
    /// Derives from Receiver Class, implements SendBytes for MPT. Passes the type that is actually
    /// connected on to the base receiver.
    /// </summary>
    public class ReceiverMPT : Receiver // Derived class of Receiver
    {
        #region [ Constructors ]
        /// <summary>
        /// Constructor
        /// </summary>
        public ReceiverMPT(ReceiverType type, SolmeRix.Communications.ComConnection connection)
            : base(ReceiverType.RCV_MPT, connection, type) // Delegate type type to base constructor as Receiver.ReceiverType
        {
        }
        #endregion

        #region [ ReceiverMPT Overridden Members ]

        /// <summary>
        /// Format/encode the raw data and send it to connection. Not all idvices communicate
        /// same way. In most cases encoding the data is required. used by SendBytes.
        /// </summary>
        protected override void FormatAndSend(Byte[] bytesToSend)
        {

            // A null array is dropped without sending anything.
            if (bytesToSend != null)
            {
                // MCS_2000 and OTHER receivers never get anything sent through this path.
                if (type != ReceiverType.MCS_2000 && type != ReceiverType.OTHER)
                {
                    MessageSend msgSnd;
                    // Only ICOM_R8600 payloads whose first byte is 0x17 and that its encoder has not
                    // framed as CI-V yet are wrapped. Any other payload goes out exactly as given.
                    if (type == ReceiverType.ICOM_R8600 && bytesToSend[0] == 0x17 && bytesToSend[2] != DecoderCIV.preChr)
                    {
                        //This command is built by inserting the FE FE preamble and addresses after the first two bytes and FD at the end
                        Byte[] sendingBytes = new Byte[bytesToSend.Length + 5];
                        sendingBytes[0] = bytesToSend[0];
                        sendingBytes[1] = bytesToSend[1];
                        sendingBytes[2] = DecoderCIV.preChr;
                        sendingBytes[3] = DecoderCIV.preChr;
                        sendingBytes[4] = 0x96;
                        sendingBytes[5] = DecoderCIV.compAdr;
                        // The source bytes from index 2 onward are copied to index 6 onward. The
                        // array is 5 bytes longer than the input, so the last slot stays free for
                        // FD. For example, a 4-byte input gives a 9-byte frame.
                        int j = 6;
                        // This needs at least two input bytes, because indexes 0 and 1 are read
                        // above.
                        for (int i = 2; i < bytesToSend.Length; i++)
                        {
                            sendingBytes[j++] = bytesToSend[i];
                        }
                        sendingBytes[sendingBytes.Length - 1] = DecoderCIV.endChr;
                        msgSnd = new MessageSend(sendingBytes, Message.MessageType.MPT);
                    }
                    else
                    {
                        msgSnd = new MessageSend(bytesToSend, Message.MessageType.MPT);
                    }

                    msgSnd.SentTo = "MPT";
                    // The hex text is built from the unwrapped input, not from the frame that is
                    // sent, and it is never read afterwards.
                    StringBuilder stringBuilder = new StringBuilder();

                    foreach (Byte b in bytesToSend)
                    {
                        stringBuilder.Append(b.ToString("X2") + " ");
                    }
                    SendMessage(msgSnd);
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
            // The base handler runs first, and only after that does the decoder decide Consumed.
            // Any Consumed value set by the base is overwritten.
            base.OnMessageReceived(e);
            e.Message.Consumed = cmdDecoder.DecodeCommand(e.Message.Data);
        }

        #endregion
    }
}
