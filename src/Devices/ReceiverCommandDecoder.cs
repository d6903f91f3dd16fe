using System;

namespace SolmeRix.Devices
{
    /// <summary>
    /// Base of the receiver reply decoders. Keeps the decoded state of the receiver and raises
    /// the events Receiver follows: setting Frequency raises FrequencyReceived and setting Mode
    /// raises ModeReceived, so a decoder only assigns the properties.
    /// </summary>
    public class ReceiverCommandDecoder
    {
        #region Delegates and Events
        /// <summary>
        /// Handler of MemoryChannelReceived
        /// </summary>
        public delegate void MemChannelEventHandler(object sender, MemChannelEventArgs e);

        /// <summary>
        /// Raised each time a frequency reply is decoded
        /// </summary>
        public event EventHandler FrequencyReceived;

        /// <summary>
        /// Raised each time a mode reply is decoded
        /// </summary>
        public event EventHandler ModeReceived;

        /// <summary>
        /// Raised for each memory channel read from the receiver
        /// </summary>
        public event MemChannelEventHandler MemoryChannelReceived;

        /// <summary>
        /// Raised for each search bank read from the receiver (frequencies in Hz as received)
        /// </summary>
        public event EventHandler<SearchBankEventArgs> SearchMemoryReceived;

        /// <summary>
        /// Raised for each pass frequency read from the receiver
        /// </summary>
        public event EventHandler<PassFrequencyEventArgs> PassFrequencyReceived;
        #endregion

        #region Variables
        /// <summary>
        /// The last reported receive mode
        /// </summary>
        protected Receiver.ReceiveMode mode = Receiver.ReceiveMode.UNDEFINED;

        /// <summary>
        /// The last reported IF bandwidth in Hz, 0 until reported
        /// </summary>
        protected int ifBandwidth = 0;

        private double frequency = 0.0;
        private int volume = -1;
        private int squelch = -1;
        #endregion

        #region Constructor
        /// <summary>
        /// Creates a decoder with nothing reported yet
        /// </summary>
        protected ReceiverCommandDecoder()
        {
        }
        #endregion

        #region Properties
        /// <summary>
        /// The last reported frequency in MHz. Setting it raises FrequencyReceived.
        /// </summary>
        public double Frequency
        {
            get { return frequency; }
            set
            {
                frequency = value;
                if (FrequencyReceived != null)
                {
                    FrequencyReceived(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The last reported volume, -1 until reported
        /// </summary>
        public int Volume
        {
            get { return volume; }
            set { volume = value; }
        }

        /// <summary>
        /// The last reported squelch, -1 until reported
        /// </summary>
        public int Squelch
        {
            get { return squelch; }
            set { squelch = value; }
        }

        /// <summary>
        /// The last reported receive mode. Setting it raises ModeReceived.
        /// </summary>
        public Receiver.ReceiveMode Mode
        {
            get { return mode; }
            set
            {
                mode = value;
                if (ModeReceived != null)
                {
                    ModeReceived(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The last reported IF bandwidth in Hz, 0 until reported
        /// </summary>
        public int IFBandwidth
        {
            get { return ifBandwidth; }
        }
        #endregion

        #region Decoding
        /// <summary>
        /// Decodes one reply from the receiver. The base accepts any non-empty reply.
        /// </summary>
        /// <returns>true if the reply was handled</returns>
        public virtual bool DecodeCommand(byte[] rcvdBytes)
        {
            return (rcvdBytes != null) && (rcvdBytes.Length > 0);
        }
        #endregion

        #region Event Raisers
        /// <summary>
        /// Reports a memory channel: frequency in MHz as text, and its name
        /// </summary>
        protected void OnMemoryChannelReceived(int bank, int channel, string frequency, string name)
        {
            if (MemoryChannelReceived != null)
            {
                Receiver.ChannelData channelData = new Receiver.ChannelData
                {
                    Frequency = frequency,
                    Name = name,
                    Status = Receiver.ChannelData.ChannelStatus.VALID
                };
                MemoryChannelReceived(this, new MemChannelEventArgs(bank, channel, channelData));
            }
        }

        /// <summary>
        /// Reports a search bank
        /// </summary>
        protected void OnSearchBankReceived(int bank, double lowerFrequency, double upperFrequency, double stepSize, string name)
        {
            if (SearchMemoryReceived != null)
            {
                SearchMemoryReceived(this, new SearchBankEventArgs
                {
                    Bank = bank,
                    LowerFrequency = lowerFrequency,
                    UpperFrequency = upperFrequency,
                    StepSize = stepSize,
                    Name = name
                });
            }
        }

        /// <summary>
        /// Reports a pass frequency; bank -1 when the reply does not name its bank
        /// </summary>
        protected void OnPassFrequencyReceived(int bank, int channel, double frequency)
        {
            if (PassFrequencyReceived != null)
            {
                PassFrequencyReceived(this, new PassFrequencyEventArgs
                {
                    Bank = bank,
                    Channel = channel,
                    Frequency = frequency
                });
            }
        }

        /// <summary>
        /// The receiver acknowledged a command. Nothing waits for an acknowledgement, so nothing
        /// follows from it.
        /// </summary>
        protected void OnOkReceived()
        {
        }
        #endregion
    }
}
