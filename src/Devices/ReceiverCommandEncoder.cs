namespace SolmeRix.Devices
{
    /// <summary>
    /// Builds the command bytes for one receiver model. A method returns null when the model has
    /// no such command: Receiver stops polling on a null frequency query and every FormatAndSend
    /// drops null.
    /// </summary>
    public abstract class ReceiverCommandEncoder
    {
        #region Variables
        /// <summary>
        /// True while the receiver has been commanded to search; set and cleared by the encoders'
        /// start and stop search commands.
        /// </summary>
        protected bool searching = false;
        #endregion

        #region Properties
        /// <summary>
        /// True while a search started by this encoder is running
        /// </summary>
        public bool Searching
        {
            get { return searching; }
        }

        /// <summary>
        /// The number of memory banks
        /// </summary>
        public abstract int Banks { get; }

        /// <summary>
        /// The number of channels in each memory bank
        /// </summary>
        public abstract int Channels { get; }

        /// <summary>
        /// The number of search banks
        /// </summary>
        public abstract int SearchBanks { get; }

        /// <summary>
        /// The number of pass frequency channels in each search bank
        /// </summary>
        public abstract int SearchChannels { get; }
        #endregion

        #region Make Commands
        /// <summary>
        /// Asks the receiver for the frequency it is tuned to
        /// </summary>
        public abstract byte[] MakeGetFrequencyCommand();

        /// <summary>
        /// Tunes the receiver to the frequency in MHz
        /// </summary>
        public abstract byte[] MakeFrequencyMessage(double frequency);

        /// <summary>
        /// Sets the volume, 0 to 255
        /// </summary>
        public abstract byte[] MakeVolumeCommand(int volLevel);

        /// <summary>
        /// Sets the squelch, 0 to 255
        /// </summary>
        public abstract byte[] MakeSquelchCommand(int squelchLevel);

        /// <summary>
        /// Sets the receive mode, or asks for it with UNDEFINED. Null: no mode command.
        /// </summary>
        public virtual byte[] MakeModeCommand(Receiver.ReceiveMode mode)
        {
            return null;
        }

        /// <summary>
        /// Sets the IF bandwidth in Hz, or asks for it with 0. Null: no bandwidth command.
        /// </summary>
        public virtual byte[] MakeIFBWCommand(int ifBW)
        {
            return null;
        }

        /// <summary>
        /// Sets the time the scan holds on a busy channel, in seconds
        /// </summary>
        public abstract byte[] MakeSetScanHoldTimeCommand(double holdTime);

        /// <summary>
        /// Sets the time the search holds on a busy frequency, in seconds
        /// </summary>
        public abstract byte[] MakeSetSearchHoldTimeCommand(double holdTime);

        /// <summary>
        /// Asks the receiver for its volume
        /// </summary>
        public abstract byte[] MakeGetVolumeCommand();

        /// <summary>
        /// Asks the receiver for its squelch
        /// </summary>
        public abstract byte[] MakeGetSquelchCommand();

        /// <summary>
        /// Asks the receiver for one memory channel
        /// </summary>
        public abstract byte[] MakeMemoryRequestCommand(int bank, int channel);

        /// <summary>
        /// Writes one memory channel; a frequency of 0 or less clears it
        /// </summary>
        public abstract byte[] MakeMemorySetCommand(int bank, int channel, double frequency, string name, double stepSize = 0);

        /// <summary>
        /// Selects the memory bank to scan. Null: no bank selection.
        /// </summary>
        public virtual byte[] MakeSelectBankCommand(int bank)
        {
            return null;
        }

        /// <summary>
        /// Selects a memory channel. Null: no channel selection.
        /// </summary>
        public virtual byte[] MakeSelectChannelCommand(int channel)
        {
            return null;
        }

        /// <summary>
        /// Puts the receiver back in VFO mode. Null: no such command.
        /// </summary>
        public virtual byte[] MakeSetVFOModeCommand()
        {
            return null;
        }

        /// <summary>
        /// Writes a search bank: limits in MHz, step and title
        /// </summary>
        public abstract byte[] MakeSetSearchBank(int bank, double startFreq, double endFreq, double step, string title);

        /// <summary>
        /// Asks for the pass frequencies of a search bank
        /// </summary>
        public abstract byte[] MakeGetPassFrequencies(int bank);

        /// <summary>
        /// Asks for a search bank
        /// </summary>
        public abstract byte[] MakeReadSearchBank(int bank);

        /// <summary>
        /// Starts a scan of a memory bank
        /// </summary>
        public abstract byte[] MakeStartScanCommand(int bank);

        /// <summary>
        /// Starts a search of a search bank
        /// </summary>
        public abstract byte[] MakeStartSearchCommand(int bank);

        /// <summary>
        /// Adds a pass frequency in MHz to a search bank
        /// </summary>
        public abstract byte[] MakeSetPassFrequencyCommand(int bank, double frequency);

        /// <summary>
        /// Deletes a pass frequency channel from a search bank
        /// </summary>
        public abstract byte[] MakeDeletePassFrequency(int bank, int channel);

        /// <summary>
        /// Stops a scan, leaving the receiver on the frequency in MHz
        /// </summary>
        public abstract byte[] MakeStopScanCommand(double frequency);

        /// <summary>
        /// Stops a search
        /// </summary>
        public abstract byte[] MakeStopSearchCommand();
        #endregion
    }
}
