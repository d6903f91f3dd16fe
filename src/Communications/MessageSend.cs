/*
 * Outgoing message whose payload array is stored by reference, not copied.
 */
namespace SolmeRix.Communications
{
    public class MessageSend : Message         
    {
        public MessageSend(byte[] dataToSend, MessageType type)
        {
            data = dataToSend;
            this.type = type;
        }
    }
}
