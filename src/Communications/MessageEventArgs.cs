/*
 * Event payload carrying one MessageReceived to DecodeComplete handlers.
 */
namespace SolmeRix.Communications
{
    public class MessageEventArgs
    {
        private MessageReceived message;

        public MessageEventArgs(MessageReceived message)
        {
            this.message = message;
        }

        public MessageReceived Message
        {
            get { return message; }
        }
    }
}
