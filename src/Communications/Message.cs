/*
 * Common shape of sent and received messages: a MessageType, the raw payload bytes, and free-form
 * sender and recipient strings whose format each encoder or decoder defines.
 */
using System;

namespace SolmeRix.Communications
{
    public class Message
    {
        public enum MessageType
        {
            NMEA,
            CIV,
            MPT,
            REMOTE,
            RADIO_MODEM,
            TEXT,
            PASSWORD
        };

        protected MessageType type;

        public MessageType Type
        {
            get { return this.type; }
            set { type = value; }
        }

        protected byte[] data;

        /// <summary>
        /// Read-only to callers. Subclasses fill it, and MessageReceived does so only in
        /// CompleteMessage.
        /// </summary>
        public byte[] Data
        {
            get { return this.data; }
        }

        private string sentFrom;
        public string SentFrom
        {
            get { return sentFrom; }
            set { sentFrom = value; }
        }

        private string sentTo;
        public string SentTo
        {
            get { return this.sentTo; }
            set { this.sentTo = value; }
        }
    }
}
