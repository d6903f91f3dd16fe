/*
 * Holds a client's handle, name and IP address with a queue of text messages. EnqueueMessage and
 * DequeueMessage lock the queue, so different threads can add and take messages.
 */
using System.Net;
using System.Collections.Generic;
using System.Net.Sockets;

namespace SolmeRix.Communications
{
    public class ClientData
    {
        Queue<string> messages;

        public int Handle { get; set; }
        public string Name { get; set; }
        public string IPAddress { get; set; }

        public ClientData()
        {
            messages = new Queue<string>();
        }
        public void EnqueueMessage(string message)
        {
            lock (messages)
            {
                messages.Enqueue(message);
            }
        }
        public string DequeueMessage()
        {
            lock (messages)
            {
                if (messages.Count > 0)
                    return messages.Dequeue();
            }
            // An empty queue gives string.Empty rather than null.
            return string.Empty;
        }
        public bool MessageQueueEmpty
        {
            get { return messages.Count == 0; }
        }
    }
}
