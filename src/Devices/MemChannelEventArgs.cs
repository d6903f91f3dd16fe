using System;

namespace SolmeRix.Devices
{
    /// <summary>
    /// Event data of ReceiverCommandDecoder.MemoryChannelReceived: the bank and channel read and
    /// their contents. Bank and channel -1 mean an empty channel reply, -2 an error reply.
    /// </summary>
    public class MemChannelEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the event data
        /// </summary>
        public MemChannelEventArgs(int bank, int channel, Receiver.ChannelData channelData)
        {
            Bank = bank;
            Channel = channel;
            ChannelData = channelData;
        }

        /// <summary>
        /// The memory bank, 0 based
        /// </summary>
        public int Bank { get; private set; }

        /// <summary>
        /// The channel in the bank, 0 based
        /// </summary>
        public int Channel { get; private set; }

        /// <summary>
        /// The frequency (MHz, as text) and name stored in the channel
        /// </summary>
        public Receiver.ChannelData ChannelData { get; private set; }
    }
}
