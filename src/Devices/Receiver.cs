using System;
using System.ComponentModel;
using System.Xml.Linq;
using System.Linq;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;
using SolmeRix.Communications;
using Timer = System.Threading.Timer;

namespace SolmeRix.Devices
{
    public abstract class Receiver : Device
    {
        public enum ReceiverType { ICOM_R8500, ICOM_R1500, ICOM_R2500, AOR_AR5000, AOR_AR5001D, AOR_AR8600, AOR_SR2200, MCS_2000, ICOM_R9500, ICOM_R8600, AOR_DV1, ICOM_R30, OTHER, RCV_MPT }
        public enum ReceiveMode { UNDEFINED, AM, FM, LSB, USB, CW, WFM };

        private Timer checkFrequencyTimer;                  // continuously checks the frequency
        
        protected ReceiverType type = ReceiverType.OTHER;   // the type of receiver

        const int checkFrequencyFirstInterval = 100;        // the time in ms between opening port and checking frequency
        const int checkFrequencyRecurringInterval = 5000;   // time in ms to wait if no response frequency has been received (for scanning)
        const int checkFrequencyPollInterval = 500;         // time in ms between checkFrequency messages when getting continuous Frequency updates
        const int afterConnectionInterval = 100;            // time in ms between checking frequency after connecting

        private int channelDownloading = 0;                 // the last channel that was done

        private int nextChannelToDownload;                  // keeps track of the next channel that needs to be sent to the receiver to be read
        private int bankDownloading;                        // keeps track of which bank is being downloaded
        private Timer bankDownloadTimer;                    // used to download the bank memory one channel at a time
        private bool scanning = false;                      // true if the receiver is scanning
        private bool searching = false;                     // true if the receiver is searching
        private int passListsPending;                       // pass lists asked for and not yet ended by their "---"
        private RXMemDialogControl memoryDialog = null;     // the dialog that allows editing of the receiver memory

        public bool Scanning
        {
            get { return scanning; }
            set { scanning = value; }
        }

        public bool Searching
        {
            get { return searching; }
            set { searching = value; }
        }

        /// <summary>
        /// Shows or hides the Receiver memory dialog
        /// </summary>
        public RXMemDialogControl MemoryDialog
        {
            get
            {
                if (memoryDialog == null)
                {
                    memoryDialog = new RXMemDialogControl(this);
                }

                return memoryDialog;
            }
        }

        protected abstract void FormatAndSend(byte[] bytesToSend);  // Calls the Format and Send method of the receiver interface to send bytes

        private bool continuouslyPollForFrequency = false;  // if true the frequency of the receiver is continuously polled.

        /// <summary>
        /// Turns ContinuouslyPollForFrequency On/Off.
        /// NOTE: Currently only works for ICOM R series receivers 
        /// </summary>
        public bool ContinuouslyPollForFrequency
        {
            get { return continuouslyPollForFrequency; }
            set
            {
                if (value)
                {
                    // Polling is not started while scanning or searching, and the flag stays false
                    // in that case.
                    if ((scanning == false) && (searching == false))
                    {
                        continuouslyPollForFrequency = value;
                        checkFrequencyTimer.Change(checkFrequencyFirstInterval, checkFrequencyPollInterval);
                    }
                }
                else
                {
                    continuouslyPollForFrequency = value;
                    checkFrequencyTimer.Change(-1, -1);
                }
            }
        }

        /// <summary>
        /// An event indicating the frequency has changed
        /// </summary>
        public event EventHandler FrequencyChanged;

        /// <summary>
        /// An event indicating the complete RX Memory being downloaded iinto the receiveve
        /// </summary>
        public event EventHandler MemoryUploadCompleted;

        /// <summary>
        /// An Event indicating that the memory for a particular channel has been downloaded from the RX and is available. 
        /// Parameter of the event is a structure containing the bank and channel downloaded.  
        /// Note if the RX requires responses to a 'Send Memory Bank' req. the memory is sent back one channel at a time with these events generated.
        /// If the RX does not require responses, then all 50 channels are sent back without the response. In this case as each channel is read into the RX,
        /// such an event is generated for each channel.
        /// If bank is -2 this indicates an error   
        /// </summary>
        public event EventHandler<MemoryPositionEventArgs> MemoryChannelUploaded;

        /// <summary>
        /// An event indicating that a memory channel was downloaded.
        /// </summary>
        public event EventHandler<MemoryPositionEventArgs> MemoryChannelDownloaded;

        /// <summary>
        /// An event indicating that a search bank is being uploaded.
        /// </summary>
        public event EventHandler<MemoryPositionEventArgs> SearchBankUploaded;

        public event EventHandler<MemoryPositionEventArgs> AllPassFrequenciesUploaded;

        /// <summary>
        /// The bank memory data read from the receiver
        /// </summary>
        public List<BindingList<ChannelData>> BankMemory
        {
            get { return bankMemory; }
            set { bankMemory = value; }
        }
        private List<BindingList<ChannelData>> bankMemory;

        public List<SearchData> SearchMemory
        {
            get { return searchMemory; }
            set { searchMemory = value; }
        }
        private List<SearchData> searchMemory;

        protected ReceiverCommandEncoder cmdEncoder;        // Command Encoding Class 
        protected ReceiverCommandDecoder cmdDecoder;        // Command Decoder Class

        /// <summary>
        /// Returns the maximum number of banks 
        /// </summary>
        public int Banks
        {
            get { return cmdEncoder.Banks; }
        }

        /// <summary>
        /// Returns the max number of channels in a bank
        /// NB ids channel Numbers are 0 (zero) based
        /// </summary>
        public int Channels
        {
            get { return cmdEncoder.Channels; }
        }

        /// <summary>
        /// Returns the max number of search banks
        /// </summary>
        public int SearchBanks
        {
            get { return cmdEncoder.SearchBanks; }
        }

        /// <summary>
        /// Returns the Receiver type 
        /// </summary>
        public ReceiverType RcvType
        {
            get { return type; }
        }

        /// <summary>
        /// Returns an estimate of the Frequency this receiver is tuned to.
        /// Done by keeping track of responses. NB may not be accurate if scanning.
        /// </summary>
        private bool onFrequency = false;

        /// <summary>
        /// Returns the upper limit of the frequency that can be commanded
        /// </summary>
        public double MaximumFrequency
        {
            get { return maximumFrequency; }
        }
        private double maximumFrequency = 2000.0;        // Maximum Frequency for a 8500, 5000;


        /// <summary>
        /// Creates a receiver
        /// </summary>
        /// <param name="type">Type of receiver</param>
        /// <param name="connection">Connection to use for reading and writing</param>
        public Receiver(ReceiverType type, ComConnection connection) :
            base(connection)
        {
            // The encoder must exist before SetupBankMemory and SetupSearchMemory, which size
            // their lists from its Banks, Channels and SearchBanks.
            MakeEncoderAndDecoder(type);
            this.type = type;

            SetupBankMemory();
            SetupSearchMemory();

            // Created stopped; polling starts only through Frequency, RequestFrequency or
            // ContinuouslyPollForFrequency.
            checkFrequencyTimer = new Timer(CheckFrequency, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Instantiates stired data on search banks
        /// </summary>
        private void SetupSearchMemory()
        {
            searchMemory = new List<SearchData>();
            for (int i = 0; i < cmdEncoder.SearchBanks; i++)
            {
                // Placeholder limits until read from the receiver; INVALID makes GetSearchMemory
                // fetch them.
                SearchData sd = new SearchData
                {
                    LowerFrequency = 100.0,
                    UpperFrequency = 1000.0,
                    StepSize = 10.0,
                    Status = SearchData.SearchDataStatus.INVALID
                };
                searchMemory.Add(sd);
            }
        }

        /// <summary>
        /// Creates a MPT style receiver
        /// </summary>
        /// <param name="type">Type of receiver</param>
        /// <param name="connection">Connection to use for reading and writing</param>
        /// <param name="mptReceiverType">Type of receiver behind the MPT</param>
        public Receiver(ReceiverType type, ComConnection connection, ReceiverType mptReceiverType) :
            base(connection)
        {
            // The MPT casts below only hold when type is RCV_MPT; any other type throws
            // InvalidCastException.
            MakeEncoderAndDecoder(type);

            ((ReceiverCommandEncoderMPT)cmdEncoder).MakeReceiverCmdEncoder(mptReceiverType);
            ((ReceiverCommandDecoderMPT)cmdDecoder).MakeMPTReceiverDecoder(mptReceiverType);

            // Overrides the RequiresResponse set for RCV_MPT so downloads follow the behaviour of
            // the receiver behind the MPT.
            switch (mptReceiverType)
            {
                case ReceiverType.ICOM_R8500:
                    RequiresResponse = true;
                    break;
                case ReceiverType.ICOM_R2500:
                    RequiresResponse = false;
                    break;
                case ReceiverType.ICOM_R1500:
                    RequiresResponse = false;
                    break;
                case ReceiverType.AOR_SR2200:
                    RequiresResponse = true;
                    break;
                case ReceiverType.AOR_AR8600:
                    RequiresResponse = false;
                    break;
                case ReceiverType.AOR_AR5001D:
                    RequiresResponse = true;
                    break;
                case ReceiverType.AOR_AR5000:
                    RequiresResponse = false;
                    break;
                case ReceiverType.MCS_2000:
                    RequiresResponse = false;
                    break;
                case ReceiverType.ICOM_R9500:
                    RequiresResponse = true;
                    break;
                case ReceiverType.ICOM_R8600:
                    RequiresResponse = true;
                    break;
                case ReceiverType.AOR_DV1:
                    RequiresResponse = true;
                    break;
                case ReceiverType.ICOM_R30:
                    RequiresResponse = true;
                    break;
                case ReceiverType.OTHER:
                    RequiresResponse = false;
                    break;
                default:
                    break;
            }

            SetupBankMemory();
            // type is replaced with the type behind the MPT, so every type check in this class
            // follows that receiver rather than RCV_MPT.
            this.type = mptReceiverType;
            checkFrequencyTimer = new Timer(CheckFrequency, null, Timeout.Infinite, Timeout.Infinite);

            SetupSearchMemory();
        }

        /// <summary>
        /// Instantiates the stored data for bank memeory channels
        /// </summary>
        private void SetupBankMemory()
        {
            bankMemory = new List<BindingList<ChannelData>>();
            for (int i = 0; i < cmdEncoder.Banks; i++)
            {
                bankMemory.Add(new BindingList<ChannelData>());
                for (int j = 0; j < cmdEncoder.Channels; j++)
                {
                    // Every slot starts as an INVALID blank with frequency "0.0", so frequency
                    // lookups never see null.
                    bankMemory[i].Add(new ChannelData
                    {
                        Frequency = "0.0",
                        Name = string.Empty,
                        Status = ChannelData.ChannelStatus.INVALID
                    }
                    );
                }
            }
        }

        /// <summary>
        /// Makes the command encoder and decoder
        /// </summary>
        /// <param name="type">Type of receiver</param>
        private void MakeEncoderAndDecoder(ReceiverType type)
        {
            switch (type)
            {
                case ReceiverType.ICOM_R8500:
                    cmdEncoder = new ReceiverCommandEncoder8500();
                    cmdDecoder = new ReceiverCommandDecoder8500();
                    cmdDecoder.FrequencyReceived += new EventHandler(cmdDecoder_FrequencyReceived);
                    cmdDecoder.MemoryChannelReceived += new ReceiverCommandDecoder.MemChannelEventHandler(cmdDecoder_MemoryChannelReceived);
                    RequiresResponse = true;
                    break;
                case ReceiverType.ICOM_R1500:
                    cmdEncoder = new ReceiverCommandEncoderICOM_PCR2500();
                    cmdDecoder = new ReceiverCommandDecoderICOM_PCR2500();
                    ((ReceiverCommandDecoderICOM_PCR2500)cmdDecoder).R2500IsOff += new EventHandler(Receiver_R2500IsOff);

                    break;
                case ReceiverType.ICOM_R2500:
                    cmdEncoder = new ReceiverCommandEncoderICOM_PCR2500();
                    cmdDecoder = new ReceiverCommandDecoderICOM_PCR2500();
                    ((ReceiverCommandDecoderICOM_PCR2500)cmdDecoder).R2500IsOff += new EventHandler(Receiver_R2500IsOff);
                    break;
                case ReceiverType.AOR_AR5000:
                    cmdDecoder = new ReceiverCommandDecoderAOR_AR5000();
                    cmdEncoder = new ReceiverCommandEncoderAOR_AR5000();
                    cmdDecoder.FrequencyReceived += new EventHandler(cmdDecoder_FrequencyReceived);
                    cmdDecoder.MemoryChannelReceived += new ReceiverCommandDecoder.MemChannelEventHandler(cmdDecoder_MemoryChannelReceived);
                    break;
                case ReceiverType.AOR_AR5001D:
                    cmdDecoder = new ReceiverCommandDecoderAOR_AR5001();
                    cmdEncoder = new ReceiverCommandEncoderAOR_AR5001();
                    cmdDecoder.FrequencyReceived += new EventHandler(cmdDecoder_FrequencyReceived);
                    cmdDecoder.MemoryChannelReceived += new ReceiverCommandDecoder.MemChannelEventHandler(cmdDecoder_MemoryChannelReceived);
                    cmdDecoder.SearchMemoryReceived += new EventHandler<SearchBankEventArgs>(cmdDecoder_SearchMemoryReceived);
                    cmdDecoder.PassFrequencyReceived += new EventHandler<PassFrequencyEventArgs>(cmdDecoder_PassFrequencyReceived);

                    RequiresResponse = true;
                    break;
                case ReceiverType.AOR_AR8600:
                    cmdEncoder = new ReceiverCommandEncoderAOR_AR8600();
                    cmdDecoder = new ReceiverCommandDecoderAOR_AR8600();
                    cmdDecoder.FrequencyReceived += new EventHandler(cmdDecoder_FrequencyReceived);
                    cmdDecoder.MemoryChannelReceived += new ReceiverCommandDecoder.MemChannelEventHandler(cmdDecoder_MemoryChannelReceived);
                    RequiresResponse = false;
                    break;
                case ReceiverType.AOR_SR2200:
                    cmdDecoder = new ReceiverCommandDecoderAOR_SR2200();
                    cmdEncoder = new ReceiverCommandEncoderAOR_SR2200();
                    cmdDecoder.MemoryChannelReceived += new ReceiverCommandDecoder.MemChannelEventHandler(cmdDecoder_MemoryChannelReceived);
                    cmdDecoder.FrequencyReceived += new EventHandler(cmdDecoder_FrequencyReceived);
                    cmdDecoder.ModeReceived += new EventHandler(CmdDecoder_ModeReceived);
                    cmdDecoder.SearchMemoryReceived += new EventHandler<SearchBankEventArgs>(cmdDecoder_SearchMemoryReceived);
                    cmdDecoder.PassFrequencyReceived += new EventHandler<PassFrequencyEventArgs>(cmdDecoder_PassFrequencyReceived);
                    RequiresResponse = true;
                    break;
                case ReceiverType.RCV_MPT:
                    cmdEncoder = new ReceiverCommandEncoderMPT();
                    cmdDecoder = new ReceiverCommandDecoderMPT();
                    cmdDecoder.FrequencyReceived += new EventHandler(cmdDecoder_FrequencyReceived);
                    cmdDecoder.MemoryChannelReceived += new ReceiverCommandDecoder.MemChannelEventHandler(cmdDecoder_MemoryChannelReceived);
                    cmdDecoder.SearchMemoryReceived += new EventHandler<SearchBankEventArgs>(cmdDecoder_SearchMemoryReceived);
                    cmdDecoder.PassFrequencyReceived += new EventHandler<PassFrequencyEventArgs>(cmdDecoder_PassFrequencyReceived);
                    cmdDecoder.ModeReceived += new EventHandler(CmdDecoder_ModeReceived);
                    break;
                case ReceiverType.ICOM_R9500:
                    cmdEncoder = new ReceiverCommandEncoderICOM_R9500();
                    cmdDecoder = new ReceiverCommandDecoderR9500();
                    cmdDecoder.FrequencyReceived += new EventHandler(cmdDecoder_FrequencyReceived);
                    cmdDecoder.MemoryChannelReceived += new ReceiverCommandDecoder.MemChannelEventHandler(cmdDecoder_MemoryChannelReceived);
                    cmdDecoder.ModeReceived += new EventHandler(CmdDecoder_ModeReceived);
                    RequiresResponse = true;
                    break;
                case ReceiverType.ICOM_R8600:
                    cmdEncoder = new ReceiverCommandEncoderICOM_R8600();
                    cmdDecoder = new ReceiverCommandDecoderR8600();
                    cmdDecoder.FrequencyReceived += new EventHandler(cmdDecoder_FrequencyReceived);
                    cmdDecoder.MemoryChannelReceived += new ReceiverCommandDecoder.MemChannelEventHandler(cmdDecoder_R8600MemoryChannelReceived);
                    cmdDecoder.PassFrequencyReceived += new EventHandler<PassFrequencyEventArgs>(CmdDecoder_PassFrequencyReceivedR8600);
                    cmdDecoder.SearchMemoryReceived += new EventHandler<SearchBankEventArgs>(cmdDecoder_R8600SearchMemoryReceived);
                    cmdDecoder.ModeReceived += new EventHandler(CmdDecoder_ModeReceived);
                    RequiresResponse = true;
                    break;
                case ReceiverType.AOR_DV1:
                    cmdEncoder = new ReceiverCommandEncoderAOR_DV1();
                    cmdDecoder = new ReceiverCommandDecoderAOR_DV1();
                    cmdDecoder.FrequencyReceived += new EventHandler(cmdDecoder_FrequencyReceived);
                    cmdDecoder.MemoryChannelReceived += new ReceiverCommandDecoder.MemChannelEventHandler(cmdDecoder_MemoryChannelReceived);
                    cmdDecoder.SearchMemoryReceived += new EventHandler<SearchBankEventArgs>(cmdDecoder_SearchMemoryReceived);
                    cmdDecoder.PassFrequencyReceived += new EventHandler<PassFrequencyEventArgs>(cmdDecoder_PassFrequencyReceived);
                    cmdDecoder.ModeReceived += new EventHandler(CmdDecoder_ModeReceived);
                    break;
                case ReceiverType.ICOM_R30:
                    cmdEncoder = new ReceiverCommandEncoderICOM_R9500();
                    cmdDecoder = new ReceiverCommandDecoderR30();
                    cmdDecoder.FrequencyReceived += new EventHandler(cmdDecoder_FrequencyReceived);
                    cmdDecoder.MemoryChannelReceived += new ReceiverCommandDecoder.MemChannelEventHandler(cmdDecoder_MemoryChannelReceived);
                    RequiresResponse = true;
                    break;
                // MCS_2000 and OTHER have no commands of their own: the MPT encoder and decoder with
                // no receiver chosen give them no memories and ask them nothing.
                case ReceiverType.MCS_2000:
                case ReceiverType.OTHER:
                    cmdEncoder = new ReceiverCommandEncoderMPT();
                    cmdDecoder = new ReceiverCommandDecoderMPT();
                    break;
                default:
                    break;
            }
        }

        private void CmdDecoder_PassFrequencyReceivedR8600(object sender, PassFrequencyEventArgs e)
        {
            foreach (var sm in SearchMemory)
            {
                sm.InsertPassFrequency(e.Channel, e.Frequency);
            }
        }

        private void CmdDecoder_ModeReceived(object sender, EventArgs e)
        {
            mode = cmdDecoder.Mode;
        }

        private void Receiver_R2500IsOff(object sender, EventArgs e)
        {
            // An R2500 reported as off is sent a turn-on command at once.
            FormatAndSend(((ReceiverCommandEncoderICOM_PCR2500)cmdEncoder).MakeTurnOnCommand());
        }

        private void cmdDecoder_PassFrequencyReceived(object sender, PassFrequencyEventArgs e)
        {
            if (type == ReceiverType.ICOM_R8600)
            {
                CmdDecoder_PassFrequencyReceivedR8600(sender, e);
                return;
            }
            if (e.Frequency != 0)
            {
                // Decoder pass frequencies arrive in Hz and are stored in MHz to six places.
                // Example: 145500000 becomes 145.5.
                var freq = Math.Round(e.Frequency * 1E-6, 6);
                // Bank -1 means the reply doesn't name its bank, so it goes to the first active
                // search bank, or is dropped if none is active.
                if (e.Bank == -1)
                {
                    var sd = SearchMemory.Where(s => s.Active).FirstOrDefault();
                    if (sd != null)
                    {
                        sd.InsertPassFrequency(e.Channel, freq);
                    }
                }
                else
                {
                    SearchMemory[e.Bank].InsertPassFrequency(e.Channel, freq);
                }
            }
            else
            {
                // The bank stays active until the last pass list asked for has ended.
                if (!cmdEncoder.Searching && --passListsPending <= 0)
                {
                    foreach (var sd in SearchMemory)
                    {
                        sd.Active = false;
                    }
                }
                if (AllPassFrequenciesUploaded != null)
                {
                    AllPassFrequenciesUploaded(this, new MemoryPositionEventArgs { Bank = e.Bank });
                }
            }
        }

        private void cmdDecoder_SearchMemoryReceived(object sender, SearchBankEventArgs e)
        {
            var searchData = searchMemory[e.Bank];
            // A zero lower limit marks an empty bank for all receivers except the R8600, whose
            // limits arrive in two separate messages.
            if ((e.LowerFrequency == 0) && (type != ReceiverType.ICOM_R8600))
            {
                searchData.Status = SearchData.SearchDataStatus.EMPTY;
            }
            else if (type == ReceiverType.ICOM_R8600)
            {
                cmdDecoder_R8600SearchMemoryReceived(sender, e);
            }
            else
            {
                searchData.Status = SearchData.SearchDataStatus.VALID;
                // Limits arrive in Hz and are stored in MHz, and the step arrives in Hz and is
                // stored in kHz. Example: 25000 Hz becomes 25.0 kHz.
                searchData.LowerFrequency = Math.Round(e.LowerFrequency / 1000000, 6);
                searchData.UpperFrequency = Math.Round(e.UpperFrequency / 1000000, 6);
                searchData.StepSize = Math.Round(e.StepSize / 1000, 3);
                searchData.Name = e.Name;
            }

            if (SearchBankUploaded != null)
            {
                SearchBankUploaded(this, new MemoryPositionEventArgs { Bank = e.Bank });
            }
        }

        private void cmdDecoder_R8600SearchMemoryReceived(object sender, SearchBankEventArgs e)
        {
            var searchData = searchMemory[e.Bank];
            // Both limits zero means the bank is unused. Otherwise each message fills in one half;
            // the bank becomes VALID and is announced only when the upper half arrives.
            if ((e.LowerFrequency == 0) && (e.UpperFrequency == 0))
            {
                searchData.Status = SearchData.SearchDataStatus.EMPTY;
                return;
            }
            if (e.LowerFrequency != 0)
            {
                searchData.LowerFrequency = e.LowerFrequency;
                searchData.StepSize = e.StepSize;
                searchData.Name = e.Name;
            }
            if (e.UpperFrequency != 0)
            {
                searchData.UpperFrequency = e.UpperFrequency;
                searchData.Status = SearchData.SearchDataStatus.VALID;
                if (SearchBankUploaded != null)
                {
                    SearchBankUploaded(this, new MemoryPositionEventArgs { Bank = e.Bank });
                }
            }
        }

        /// <summary>
        /// Has to handle some odd conditions from the R8600
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cmdDecoder_R8600MemoryChannelReceived(object sender, MemChannelEventArgs e)
        {
            if ((e.Bank >= 0) && (e.Channel >= 0))
            {
                // Banks 0 to 99 are ordinary memory; 101 is ignored and 102 carries search-limit
                // pairs, two channels per search bank.
                if (e.Bank <= 99)
                {
                    bankMemory[e.Bank][e.Channel] = e.ChannelData;
                    e.ChannelData.Status = ChannelData.ChannelStatus.VALID;
                }
                else if (e.Bank == 101)
                {

                }
                else if (e.Bank == 102)
                {
                    // Channel 2n+2 holds the lower limit of search bank n and 2n+3 its upper one,
                    // as SetSearchMemory writes them. Example: channels 4 and 5 are search bank 1.
                    int sb = e.Channel / 2 - 1;
                    if ((e.Channel % 2) == 0)
                    {
                        searchMemory[sb].LowerFrequency = double.Parse(e.ChannelData.Frequency);
                    }
                    else
                    {
                        searchMemory[sb].UpperFrequency = double.Parse(e.ChannelData.Frequency);
                        searchMemory[sb].Name = e.ChannelData.Name;
                        searchMemory[sb].Active = true;
                        searchMemory[sb].Status = SearchData.SearchDataStatus.VALID;
                    }
                }
            }
            else if ((e.Bank == -1) && (e.Channel == -1))   // Empty Channel Response Check to see if channel should be blank 
            {
                bankMemory[bankDownloading][channelDownloading] = new ChannelData
                {
                    Frequency = "0",
                    Name = string.Empty,
                    Status = ChannelData.ChannelStatus.INVALID
                };
            }
            else if ((e.Bank == -2) && (e.Channel == -2))
            {
                FormatAndSend(cmdEncoder.MakeGetFrequencyCommand());
                return;
            }

            if (MemoryChannelUploaded != null)
            {
                MemoryChannelUploaded(this, new MemoryPositionEventArgs { Bank = e.Bank, Channel = e.Channel });
            }
            if (e.Channel == cmdEncoder.Channels - 1)   // last bank and channel in download set
            {
                if (MemoryUploadCompleted != null)
                {
                    MemoryUploadCompleted(this, null);
                }
            }
        }

        /// <summary>
        /// Has to handle some odd conditions from R8500/8600
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cmdDecoder_MemoryChannelReceived(object sender, MemChannelEventArgs e)
        {
            if ((e.Bank >= 0) && (e.Channel >= 0))
            {
                bankMemory[e.Bank][e.Channel] = e.ChannelData;
                e.ChannelData.Status = ChannelData.ChannelStatus.VALID;
            }
            else if ((e.Bank == -1) && (e.Channel == -1))   // Empty Channel Response Check to see if channel should be blank 
            {
                bankMemory[bankDownloading][channelDownloading] = new ChannelData
                {
                    Frequency = "0",
                    Name = string.Empty,
                    Status = ChannelData.ChannelStatus.INVALID
                };
            }
            else if ((e.Bank == -2) && (e.Channel == -2))
            {
                FormatAndSend(cmdEncoder.MakeGetFrequencyCommand());
                return;
            }
            if (MemoryChannelUploaded != null)
            {
                MemoryChannelUploaded(this, new MemoryPositionEventArgs { Bank = e.Bank, Channel = e.Channel });
            }

            // Channel index Channels-1 is treated as the end of a bank download, whichever bank it
            // belongs to.
            if (e.Channel == cmdEncoder.Channels - 1)   // last bank and channel in download set
            {
                if (MemoryUploadCompleted != null)
                {
                    MemoryUploadCompleted(this, null);
                }
            }
            // Only the no-response download path counts channels here; when channelDownloading
            // reaches Channels the bank is complete, so the paced timer is stopped.
            if (!RequiresResponse)
            {
                channelDownloading++;
                // MemoryUploadCompleted can fire twice on this path: once above when the last
                // channel index arrives and again here when the count reaches Channels.
                if (channelDownloading == cmdEncoder.Channels)
                {
                    if (MemoryUploadCompleted != null)
                    {
                        MemoryUploadCompleted(this, null);
                    }
                    // bankDownloadTimer is assumed to exist here; it is only created by
                    // RequestMemoryBankChannels on the no-response path.
                    bankDownloadTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    bankDownloadTimer.Dispose();

                    if (type == ReceiverType.AOR_AR8600)  // because download memory can take a while, change back to vfo mode now!
                    {
                        ((ReceiverCommandDecoderAOR_AR8600)cmdDecoder).VFOMode = ReceiverCommandDecoderAOR_AR8600.Mode8600.VFO;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if the receiver is currently commanded to the same frequency that it currently has
        /// </summary>
        public bool OnFrequency
        {
            get { return onFrequency; }
            set { onFrequency = value; }
        }

        double frequency = 0.0;

        /// <summary>
        /// The receiver frequency in MHz
        /// </summary>
        public double Frequency
        {
            get { return frequency; }
            set
            {
                if (value > 0.0)
                {
                    // R1500 and R2500 are tuned even while scanning or searching, and the
                    // frequency is taken as set without reading it back.
                    if ((type == ReceiverType.ICOM_R1500) || (type == ReceiverType.ICOM_R2500))
                    {
                        frequency = value;
                        onFrequency = true;
                        FormatAndSend(cmdEncoder.MakeFrequencyMessage(value));
                        if (FrequencyChanged != null)
                        {
                            FrequencyChanged(this, null);
                        }
                        return;
                    }

                    // Writes made while scanning or searching are ignored.
                    if (!scanning && !searching)
                    {
                        if (ConnectionStatus == ConnectionStatus.Ready)
                        {
                            lastSetFrequency = value;
                            // These types cannot report their frequency, so the commanded value is
                            // taken as current.
                            if ((type == ReceiverType.OTHER) || (type == ReceiverType.MCS_2000))  // no way to read back frequency
                            {
                                frequency = value;
                                onFrequency = true;
                                return;
                            }

                            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.ff ") + " Commanded Frequency to " + value.ToString());
                            // Polling is paused during the send and restarted afterwards, so the
                            // first re-check comes a full recurring interval later; a reply in
                            // cmdDecoder_FrequencyReceived cancels it. Continuous polling goes on
                            // at its own interval.
                            checkFrequencyTimer.Change(Timeout.Infinite, Timeout.Infinite);
                            FormatAndSend(cmdEncoder.MakeFrequencyMessage(value));
                            onFrequency = false;
                            if (!continuouslyPollForFrequency)
                            {
                                checkFrequencyTimer.Change(checkFrequencyRecurringInterval, checkFrequencyRecurringInterval);
                            }
                            else
                            {
                                checkFrequencyTimer.Change(checkFrequencyPollInterval, checkFrequencyPollInterval);
                            }
                            // 87.8 up to, but not including, 108.0 MHz switches to wide FM.
                            if ((value < 108.0) && (value >= 87.8))
                            {
                                Mode = ReceiveMode.WFM;
                            }
                        }
                        else
                        {
                            frequency = value;
                            onFrequency = true;
                        }
                    }
                }
            }
        }
        private double lastSetFrequency = 0.0;

        /// <summary>
        /// Called by checkFrequencyTimer to verify that the frequency is where you think it is.
        /// </summary>
        /// <param name="stateInfo">Not Used</param>
        void CheckFrequency(object stateInfo)
        {
            // An encoder with no frequency query returns null, and polling is stopped for good.
            if (cmdEncoder.MakeGetFrequencyCommand() == null)
            {
                checkFrequencyTimer.Change(Timeout.Infinite, Timeout.Infinite);
                return;
            }
            FormatAndSend(cmdEncoder.MakeGetFrequencyCommand());
        }

        /// <summary>
        /// Upon connection set the receiver to the present frequency, and get the squelch and volume values,
        /// </summary>
        protected override void OnConnectionReady()
        {
            base.OnConnectionReady();
            // Sends the frequency stored before connecting; a value of 0 or less is ignored by the
            // setter.
            Frequency = frequency;
            RequestSquelch();
            RequestVolume();
        }

        /// <summary>
        /// Sends a command to request the frequency from the receiver
        /// </summary>
        public void RequestFrequency()
        {
            if ((ConnectionStatus == ConnectionStatus.Ready) || (ConnectionStatus == ConnectionStatus.Connected))
            {
                onFrequency = false;
                if (!continuouslyPollForFrequency)
                {
                    checkFrequencyTimer.Change(checkFrequencyFirstInterval, checkFrequencyRecurringInterval);
                }
            }
        }

        /// <summary>
        /// Decodes the received frequency into the receiver object frequency
        /// </summary>
        void cmdDecoder_FrequencyReceived(object sender, EventArgs e)
        {
            onFrequency = true;
            if (!continuouslyPollForFrequency)
            {
                // One reply is enough unless continuous polling is on, in which case the timer
                // keeps running.
                checkFrequencyTimer.Change(-1, -1);             // we got a frequency so no need to keep checking.
            }
            if (!scanning && !searching)
            {
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.ff ") + "Receiver Frequency = " + cmdDecoder.Frequency.ToString());
            }

            // FrequencyChanged fires only on a real change, not on every poll reply.
            if (frequency != cmdDecoder.Frequency)
            {
                frequency = cmdDecoder.Frequency;
                if (FrequencyChanged != null)
                {
                    FrequencyChanged(this, null);
                }
            }
        }

        /// <summary>
        /// The current volume level. 0=min, 255=max. For the MCS2000 255 corresponds to max volume above a squelch setting of 5, but below this sq setting makeVolume allways returns 0
        /// </summary>
        public int Volume
        {
            get
            {
                // A negative decoder value means the receiver has not reported it yet, so the last
                // commanded value is returned.
                if (cmdDecoder.Volume >= 0)
                {
                    return cmdDecoder.Volume;
                }
                return volume;
            }
            set
            {
                // Unchanged values are not re-sent to the receiver.
                if (volume != value)
                {
                    volume = value;
                    cmdDecoder.Volume = value;      // a set may get no reply, so it stands as the last report
                    FormatAndSend(cmdEncoder.MakeVolumeCommand(value));
                }
            }
        }
        private int volume;

        /// <summary>
        /// The current squelch level. 0=min, 255=max
        /// </summary>
        public int Squelch
        {
            get
            {
                if (cmdDecoder.Squelch >= 0)
                {
                    return cmdDecoder.Squelch;
                }
                return squelch;
            }
            set
            {
                if (squelch != value)
                {
                    squelch = value;
                    cmdDecoder.Squelch = value;     // a set may get no reply, so it stands as the last report
                    FormatAndSend(cmdEncoder.MakeSquelchCommand(value));
                }
            }
        }
        private int squelch;

        ReceiveMode mode = ReceiveMode.UNDEFINED;

        /// <summary>
        /// The receiver mode.
        /// If set the Fm or AM will be set, USB, LSB, CW not allowed
        /// </summary>
        public ReceiveMode Mode
        {
            get
            {
                // A reported mode overrides the cached one. While it is still UNDEFINED, each read
                // sends a mode command with UNDEFINED to query it.
                if (cmdDecoder.Mode != ReceiveMode.UNDEFINED)
                {
                    mode = cmdDecoder.Mode;
                }
                if (mode == ReceiveMode.UNDEFINED)
                {
                    FormatAndSend(cmdEncoder.MakeModeCommand(mode));
                }
                return mode;
            }
            set
            {
                FormatAndSend(cmdEncoder.MakeModeCommand(value));
                // The cache is cleared after setting so the next read takes the receiver's
                // reported mode.
                mode = ReceiveMode.UNDEFINED;
            }
        }

        /// <summary>
        /// The IF bandwidth of the receiver. This doesn't do anythin for the MCS2000
        /// May not be supported on some radios.
        /// </summary>
        public int IFBandwidth
        {
            get
            {
                if (cmdDecoder.IFBandwidth > 0)
                {
                    ifBandwidth = cmdDecoder.IFBandwidth;
                }
                // A bandwidth of 0 means not yet known, so each read sends a query until the
                // receiver reports one.
                if (ifBandwidth == 0)
                {
                    FormatAndSend(cmdEncoder.MakeIFBWCommand(0));
                }
                return ifBandwidth;
            }
            set { FormatAndSend(cmdEncoder.MakeIFBWCommand(value)); }
        }
        private int ifBandwidth = 0;

        /// <summary>
        /// The amount of time to remain on a channel after a squelch event.
        /// May only apply to receivers with hold times in resolution of 1mS, like the Icom 8600.
        /// </summary>
        public double ScanHoldTime
        {
            get { return scanHoldTime; }
            set
            {
                if (scanHoldTime != value)
                {
                    scanHoldTime = value;
                    FormatAndSend(cmdEncoder.MakeSetScanHoldTimeCommand(value));
                }
            }
        }
        double scanHoldTime = 0.0;

        public double SearchHoldTime
        {
            get { return searchHoldTime; }
            set
            {
                if (searchHoldTime != value)
                {
                    searchHoldTime = value;
                    FormatAndSend(cmdEncoder.MakeSetSearchHoldTimeCommand(value));
                }
            }
        }
        double searchHoldTime = 0.0;

        /// <summary>
        /// Requests the volume setting from the receiver.
        /// </summary>
        public void RequestVolume()
        {
            // R2500 and R1500 get no volume or squelch query.
            if (type != ReceiverType.ICOM_R2500 && type != ReceiverType.ICOM_R1500)
            {
                FormatAndSend(cmdEncoder.MakeGetVolumeCommand());
            }
        }

        /// <summary>
        /// Requests the squelch setting from the receiver.
        /// </summary>
        public void RequestSquelch()
        {
            if (type != ReceiverType.ICOM_R1500 && type != ReceiverType.ICOM_R2500)
            {
                FormatAndSend(cmdEncoder.MakeGetSquelchCommand());
            }
        }

        /// <summary>
        /// Requests the entire memory for one of the banks to be sent from the receiver
        /// </summary>
        /// <param name="bank">The bank to read</param>
        public void RequestMemoryBankChannels(int bank)
        {
            if (RequiresResponse)
            {
                // Receivers that answer each request are sent all channel requests at once.
                for (int i = 0; i < cmdEncoder.Channels; i++)
                {
                    FormatAndSend(cmdEncoder.MakeMemoryRequestCommand(bank, i));
                }
            }
            else
            {
                bankDownloading = bank;
                channelDownloading = 0;
                nextChannelToDownload = 0;

                // The AR8600 decoder is switched to memory mode while reading; it goes back to VFO
                // when the last channel arrives.
                if (type == ReceiverType.AOR_AR8600)
                {
                    ((ReceiverCommandDecoderAOR_AR8600)cmdDecoder).VFOMode = ReceiverCommandDecoderAOR_AR8600.Mode8600.MemoryManual;
                }
                // Receivers that don't answer each request are read one channel per timer tick;
                // the timer is stopped and disposed in cmdDecoder_MemoryChannelReceived after the
                // last channel arrives.
                bankDownloadTimer = new Timer(bankDownLoadTimerCb, nextChannelToDownload, 0, 50);
            }
        }

        /// <summary>
        /// Used to download the bank text one channel at a time when it doesn't require a response
        /// </summary>
        /// <param name="stateInfo"></param>
        private void bankDownLoadTimerCb(Object stateInfo)
        {
            // Paces the download: the next channel is requested only after the decoder has
            // advanced channelDownloading for the previous reply, so at most one request is
            // outstanding. The 50 ms timer just polls for that condition.
            if (nextChannelToDownload == channelDownloading)
            {
                FormatAndSend(cmdEncoder.MakeMemoryRequestCommand(bankDownloading, nextChannelToDownload));
                nextChannelToDownload++;
            }
        }

        /// <summary>
        /// Requests a channel worth of memory 
        /// </summary>
        /// <param name="bank">The bank which contains the channel</param>
        /// <param name="channel">The channel within the bank.  Channel numbers start at 0</param>
        public void RequestMemoryBankChannel(int bank, int channel)
        {
            FormatAndSend(cmdEncoder.MakeMemoryRequestCommand(bank, channel));
        }

        /// <summary>
        /// Sends data to the Receiver memory to change the memory data for the specified bank/channel
        /// </summary>
        /// <param name="bank">The bank to write the change to</param>
        /// <param name="channel">The channel to change</param>
        /// <param name="frequency">The frequency to assign</param>
        /// <param name="name">The channel name</param>
        public void SetMemory(int bank, int channel, double frequency, string name)
        {
            FormatAndSend(cmdEncoder.MakeMemorySetCommand(bank, channel, frequency, name, 0.0));
            // The R8600 channel is read back so the stored copy takes what the receiver actually
            // saved.
            if (type == ReceiverType.ICOM_R8600)
            {
                RequestMemoryBankChannel(bank, channel);
            }
            if (MemoryChannelDownloaded != null)
            {
                MemoryChannelDownloaded(this, new MemoryPositionEventArgs { Bank = bank, Channel = channel });
            }
            // After a write the AOR_DV1 is stopped on the current frequency.
            if (type == ReceiverType.AOR_DV1)
            {
                StopScan(Frequency);
            }
        }

        /// <summary>
        /// Sets the scan bank
        /// </summary>
        /// <param name="bank">The bank to use</param>
        public void SetScanBank(int bank)
        {
            FormatAndSend(cmdEncoder.MakeSelectBankCommand(bank));
        }

        public void SetRXToVFOMode()
        {
            FormatAndSend(cmdEncoder.MakeSetVFOModeCommand());
        }

        /// <summary>
        /// Sets the search memory
        /// </summary>
        /// <param name="bank">The bank/memory to use</param>
        public void SetSearchMemory(int bank)
        {
            var sd = searchMemory[bank];
            if (type == ReceiverType.ICOM_R8600)
            {
                // R8600 search limits are stored as memory channel pairs in bank 102, lower limit
                // then upper limit, offset by 2. Example: search bank 3 writes channels 8 and 9.
                FormatAndSend(cmdEncoder.MakeMemorySetCommand(102, 2 * bank + 2, sd.LowerFrequency, sd.Name, sd.StepSize));
                FormatAndSend(cmdEncoder.MakeMemorySetCommand(102, 2 * bank + 3, sd.UpperFrequency, sd.Name, sd.StepSize));
            }
            else if (cmdEncoder is ReceiverCommandEncoderICOM_R9500)
            {
                // R9500-style encoders keep search limits in bank 12 as channel pairs: lower
                // limit at channel 2n and upper at 2n+1 for search bank n.
                FormatAndSend(cmdEncoder.MakeMemorySetCommand(12, 2 * bank, sd.LowerFrequency, sd.Name, sd.StepSize));
                FormatAndSend(cmdEncoder.MakeMemorySetCommand(12, 2 * bank + 1, sd.UpperFrequency, sd.Name, sd.StepSize));
            }
            else
            {
                FormatAndSend(cmdEncoder.MakeSetSearchBank(bank, sd.LowerFrequency, sd.UpperFrequency, sd.StepSize, sd.Name));
            }
        }

        /// <summary>
        /// Sends the tuning step matching the search step size to an R9500 style receiver
        /// </summary>
        /// <param name="sd"></param>
        private void SetR9500StepSize(SearchData sd)
        {
            byte ssByte = 8;

            // Maps the step size to the next equal or larger tuning-step code; anything over
            // 1000000 keeps the default code 8.
            if (sd.StepSize <= 1.0) ssByte = 0;
            else if (sd.StepSize <= 10.0) ssByte = 1;
            else if (sd.StepSize <= 100.0) ssByte = 2;
            else if (sd.StepSize <= 1000.0) ssByte = 3;
            else if (sd.StepSize <= 2500.0) ssByte = 4;
            else if (sd.StepSize <= 5000.0) ssByte = 5;
            else if (sd.StepSize <= 6250.0) ssByte = 6;
            else if (sd.StepSize <= 9000.0) ssByte = 7;
            else if (sd.StepSize <= 10000.0) ssByte = 8;
            else if (sd.StepSize <= 12500.0) ssByte = 9;
            else if (sd.StepSize <= 20000.0) ssByte = 10;
            else if (sd.StepSize <= 25000.0) ssByte = 11;
            else if (sd.StepSize <= 100000.0) ssByte = 12;
            else if (sd.StepSize <= 1000000.0) ssByte = 13;

            FormatAndSend(new byte[] { 0x10, ssByte });
        }
        /// <summary>
        /// Return the search memory.
        /// If this data is not currently available from the receiver, gets it and won't update until it arrives.
        /// </summary>
        /// <param name="bank"></param>
        /// <returns></returns>
        public SearchData GetSearchMemory(int bank)
        {
            var sd = searchMemory[bank];

            if (sd.Status == SearchData.SearchDataStatus.INVALID)
            {
                RequestSearchMemory(bank);
            }

            return sd;
        }

        public void GetPassFrequencies()
        {
            if (type == ReceiverType.ICOM_R8600)
            {
                // Requests pass-frequency slots 0 to 49 one by one; other receivers get nothing
                // from this call.
                for (int i = 0; i < 50; i++)
                {
                    FormatAndSend(cmdEncoder.MakeGetPassFrequencies(i));
                }
            }
        }

        /// <summary>
        /// Request the search memory from the receiver
        /// </summary>
        /// <param name="bank"></param>
        public void RequestSearchMemory(int bank)
        {
            if (type == ReceiverType.ICOM_R8600)
            {
                // The R8600 search bank is read as two halves, lower and upper limit, and is only
                // marked VALID when the upper half arrives in
                // cmdDecoder_R8600SearchMemoryReceived.
                FormatAndSend(cmdEncoder.MakeReadSearchBank(2 * bank));
                FormatAndSend(cmdEncoder.MakeReadSearchBank(2 * bank + 1));
            }
            else
            {
                // Each read is sent twice with 100 ms gaps to give the receiver time to respond.
                // These sleeps block the caller, including a UI thread.
                FormatAndSend(cmdEncoder.MakeReadSearchBank(bank));
                Thread.Sleep(100);                                                  // wait for aor to catch up
                FormatAndSend(cmdEncoder.MakeReadSearchBank(bank));
                Thread.Sleep(100);
                SearchMemory[bank].ClearPassFrequencies();
                // Marking the bank active before asking for pass frequencies lets replies with
                // bank -1 be filed under this bank in cmdDecoder_PassFrequencyReceived.
                SearchMemory[bank].Active = true;
                passListsPending = 2;
                FormatAndSend(cmdEncoder.MakeGetPassFrequencies(bank));
                Thread.Sleep(100);
                FormatAndSend(cmdEncoder.MakeGetPassFrequencies(bank));
            }
        }

        /// <summary>
        /// Returns true if there is a channel available for programming and the channel number
        /// </summary>
        /// <param name="bank"></param>
        /// <param name="channel"></param>
        /// <returns></returns>
        public bool GetNextAvailableChannelInBank(int bank, ref int channel)
        {
            int i = 0;
            // A channel with frequency 0 is free. Returns false and leaves channel unchanged when
            // the bank is full.
            while ((i < Channels) && (double.Parse(BankMemory[bank][i].Frequency) != 0.0))
            {
                i++;
            }

            if (i < Channels)
            {
                channel = i;
            }
            return i < Channels;
        }

        /// <summary>
        /// Returns true if the frequency is in the bank
        /// </summary>
        /// <param name="bank"></param>
        /// <param name="frequency"></param>
        /// <returns></returns>
        public bool FrequencyInBank(int bank, double frequency)
        {
            foreach (ChannelData cd in BankMemory[bank])
            {
                // Exact comparison of doubles parsed from text, so the same frequency written
                // differently still matches but rounding differences do not.
                if (frequency == double.Parse(cd.Frequency))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Downloads the bank memory into the receiver
        /// </summary>
        public void DownloadBankMemory()
        {
            for (int i = 0; i < cmdEncoder.Banks; i++)
            {
                DownloadMemoryBank(i);
            }
        }

        /// <summary>
        /// Downloads the channels of a bank that require download into the receiver
        /// </summary>
        /// <param name="bank"></param>
        public void DownloadMemoryBank(int bank)
        {
            for (int i = 0; i < cmdEncoder.Channels; i++)
            {
                ChannelData cd = BankMemory[bank][i];
                // Only channels marked REQUIRES_DOWNLOAD are sent; their status is not changed
                // here.
                if (cd.Status == ChannelData.ChannelStatus.REQUIRES_DOWNLOAD)
                {
                    SetMemory(bank, i, double.Parse(cd.Frequency), cd.Name);
                }
            }
        }

        /// <summary>
        /// Returns the number of -memories that require download to the receiver memory
        /// </summary>
        /// <param name="bank"></param>
        /// <returns></returns>
        public int GetNumberOfMemoriesRequiringDownload(int bank)
        {
            int count = 0;

            foreach (ChannelData cd in BankMemory[bank])
            {
                if (cd.Status == ChannelData.ChannelStatus.REQUIRES_DOWNLOAD)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// The most recently commanded bank to Scan, or 0 (0 based)
        /// </summary>
        public int ScanningBank { get; set; }

        /// <summary>
        /// Starts the receiver scanning using the specified bank
        /// </summary>
        /// <param name="scanBank"></param>
        public void StartScan(int scanBank)
        {
            ScanningBank = scanBank;
            StartScan();
        }

        /// <summary>
        /// Starts the receiver scanning using the previous scan bank.
        /// </summary>
        public void StartScan()
        {
            if (type == ReceiverType.ICOM_R8600)
            {
                FormatAndSend(cmdEncoder.MakeSelectBankCommand(ScanningBank));
                if (cmdEncoder is ReceiverCommandEncoderMPT)
                {
                    FormatAndSend(new byte[] { 0x17, 0x00, 0x0E, 0xD1 });
                    FormatAndSend(new byte[] { 0x17, 0x00, 0x14, 0x20, 0x02, 0x01 });
                }
                else
                {
                    FormatAndSend(new byte[] { 0x0E, 0xD1 });
                    FormatAndSend(new byte[] { 0x14, 0x20, 0x02, 0x01 });
                }
            }

            // The scanning flag is set even if the receiver never acts on the command; the
            // Frequency setter ignores writes while it is true.
            FormatAndSend(cmdEncoder.MakeStartScanCommand(ScanningBank));

            scanning = true;
        }

        /// <summary>
        /// The most recently commanded search bank to Search, or 0 (0 based)
        /// </summary>
        public int SearchingBank { get; set; }

        /// <summary>
        /// Starts the receiver searching.
        /// </summary>
        public void StartSearch()
        {
            StartSearch(SearchingBank);
        }

        /// <summary>
        /// Starts the receiver searching
        /// </summary>
        /// <param name="searchBank">The search bank to use, 0 (0) based</param>
        public void StartSearch(int searchBank)
        {
            SearchingBank = searchBank;
            if (type == ReceiverType.ICOM_R8600)
            {

                // An R8600 search bank that is not VALID gets no range setup, but the start
                // command below is still sent.
                if (searchMemory[searchBank].Status == SearchData.SearchDataStatus.VALID)
                {
                    if (type == ReceiverType.ICOM_R8600)
                    {
                        if (cmdEncoder is ReceiverCommandEncoderMPT)
                        {
                            FormatAndSend(new byte[] { 0x17, 0x00, 0x07 });

                            FormatAndSend(new byte[] { 0x17, 0x00, 0x0E, 0xD1 });

                            FormatAndSend(new byte[] { 0x17, 0x00, 0x14, 0x20, 0x02, 0x01 });
                        }
                        else
                        {
                            FormatAndSend(new byte[] { 0x07 });

                            FormatAndSend(new byte[] { 0x0E, 0xD1 });

                            FormatAndSend(new byte[] { 0x14, 0x20, 0x02, 0x01 });
                        }
                    }
                    // Limits are written into channels 0 and 1 of bank 0x66 before the start
                    // command.
                    var lowerFrequency = searchMemory[searchBank].LowerFrequency;
                    var upperFrequency = searchMemory[searchBank].UpperFrequency;
                    var stepSize = searchMemory[searchBank].StepSize;
                    FormatAndSend(cmdEncoder.MakeMemorySetCommand(0x66, 0, lowerFrequency, string.Empty, stepSize));
                    FormatAndSend(cmdEncoder.MakeMemorySetCommand(0x66, 1, upperFrequency, string.Empty, stepSize));
                }

            }
            else if (cmdEncoder is ReceiverCommandEncoderICOM_R9500)
            {
                SetR9500StepSize(SearchMemory[searchBank]);
            }
            FormatAndSend(cmdEncoder.MakeStartSearchCommand(searchBank));
            SearchMemory[searchBank].Active = true;
            searching = true;
        }

        /// <summary>
        /// Adds a pass frequency to the current active search bank
        /// </summary>
        public void AddPassFrequency(double frequency)
        {
            var sd = SearchMemory.Where(sm => sm.Active).FirstOrDefault();
            if (sd != null)
            {
                AddPassFrequency(SearchMemory.IndexOf(sd), frequency);
            }
        }

        /// <summary>
        /// Adds a pass frequency to the specified search bank
        /// </summary>
        public void AddPassFrequency(int bank, double frequency)
        {
            // A frequency already in the list is never added again.
            if (SearchMemory[bank].PassFrequencies.Where(pf => pf.PassFrequency == frequency).FirstOrDefault() == null)
            {
                if (type == ReceiverType.ICOM_R8600)
                {
                    int index;
                    // A zeroed entry is a free slot that gets reused; without one the new
                    // frequency is appended at the end of the list.
                    var sp = SearchMemory[bank].PassFrequencies.Where(pf => pf.PassFrequency == 0).FirstOrDefault();

                    if (sp == null)
                    {
                        index = SearchMemory[bank].PassFrequencies.Count;
                    }
                    else
                    {
                        index = SearchMemory[bank].PassFrequencies.IndexOf(sp);
                    }
                    FormatAndSend(cmdEncoder.MakeSetPassFrequencyCommand(index, frequency));
                    // The R8600 list is not updated locally; reading the slot back fills it in
                    // through the pass-frequency event.
                    FormatAndSend(cmdEncoder.MakeGetPassFrequencies(index));
                    if (type == ReceiverType.ICOM_R8600)
                    {
                        if (cmdEncoder is ReceiverCommandEncoderMPT)
                        {
                            FormatAndSend(new byte[] { 0x17, 0x00, 0x1A, 0x0B, 0x04 });
                        }
                        else
                        {
                            FormatAndSend(new byte[] { 0x1A, 0x0B, 0x04 });
                        }
                    }
                }
                else        // AOR_DV1
                {
                    SearchMemory[bank].AddPassFrequency(frequency);
                    FormatAndSend(cmdEncoder.MakeSetPassFrequencyCommand(bank, frequency));
                }
            }
        }

        /// <summary>
        /// Deletes a pass frequency forom the current search bank
        /// </summary>
        /// <param name="frequency">The frequency to delete</param>
        public void RemovePassFrequency(int bank, double frequency)
        {
            var sp = SearchMemory[bank].PassFrequencies.Where(pf => pf.PassFrequency == frequency).FirstOrDefault();
            int index = -1;

            if (sp != null)
            {
                index = SearchMemory[bank].PassFrequencies.IndexOf(sp);

                FormatAndSend(cmdEncoder.MakeDeletePassFrequency(bank, index));

                // Other receivers are updated locally at once; the R8600 removal is confirmed by
                // reading back the slot it cleared.
                if (type != ReceiverType.ICOM_R8600)
                {
                    SearchMemory[bank].DeletePassFrequency(frequency);
                }
                else
                {
                    FormatAndSend(cmdEncoder.MakeGetPassFrequencies(index));
                }
            }
        }

        /// <summary>
        /// Terminates a scan on the last commanded frequency
        /// </summary>
        public void StopScan()
        {
            // Stops on the last frequency set through Frequency, not on where the scan may have
            // halted.
            StopScan(lastSetFrequency);
        }

        /// <summary>
        /// Terminates a scan on the given frequency
        /// </summary>
        /// <param name="frequency">The frequency at which to stop the scan.</param>
        public void StopScan(double frequency)
        {
            scanning = false;

            FormatAndSend(cmdEncoder.MakeStopScanCommand(frequency));

            if (type == ReceiverType.ICOM_R8600)
            {
                if (cmdEncoder is ReceiverCommandEncoderMPT)
                {
                    FormatAndSend(new byte[] { 0x17, 0x00, 0x07 });
                }
                else
                {
                    FormatAndSend(new byte[] { 0x07 });
                }
            }

            // Re-reads the frequency so the stored value follows wherever the receiver ended up.
            FormatAndSend(cmdEncoder.MakeGetFrequencyCommand());
        }

        /// <summary>
        /// Terminates a search
        /// </summary>
        public void StopSearch()
        {
            searching = false;
            FormatAndSend(cmdEncoder.MakeStopSearchCommand());
            // Clearing Active stops later bank -1 pass-frequency replies from being filed under a
            // bank.
            foreach (var sd in SearchMemory)
            {
                sd.Active = false;
            }

            if (type == ReceiverType.ICOM_R8600)
            {
                if (cmdEncoder is ReceiverCommandEncoderMPT)
                {
                    FormatAndSend(new byte[] { 0x17, 0x00, 0x07 });
                }
                else
                {
                    FormatAndSend(new byte[] { 0x07 });
                }
            }
        }

        #region Files

        /// <summary>
        /// Writes the currently read receiver memories to the stream
        /// </summary>
        /// <param name="sw">The stream</param>
        /// <param name="receiver">The receiver containing the memories</param>
        public static void WriteReceiverMemoriesToStream(StreamWriter sw, Receiver receiver)
        {
            int maxBanks = receiver.Banks;
            int maxChannels = receiver.Channels;

            sw.WriteLine("Receiver Memory Frequencies");
            // Leading comma leaves the first column for the channel label, matching the "Channel
            // n" rows below.
            var line = ",";
            //write headers
            for (int j = 0; j < maxBanks; j++)
            {
                line += "Bank" + j.ToString() + ",Name,";
            }
            sw.WriteLine(line);
            //now write out the data
            for (int j = 0; j < maxChannels; j++)
            {
                var line2 = "Channel " + j.ToString();
                for (int i = 0; i < maxBanks; i++)
                {
                    var cd = receiver.BankMemory[i][j];
                    // A name containing a comma shifts every later column when read back, because
                    // names are written unquoted.
                    line2 += "," + cd.Frequency.ToString() + "," + cd.Name;
                }

                sw.WriteLine(line2);
            }
        }

        /// <summary>
        /// Reads the currently read receiver memories from the provided StreamReader
        /// </summary>
        /// <param name="reader">The StreamReader to read from</param>
        /// <param name="status">The status to assign to the loaded memory channels</param>
        /// <param name="receiver">The Receiver object which contains the memories.</param>
        public static void ReadReceiverMemoriesFromStream(StreamReader reader, ChannelData.ChannelStatus status, Receiver receiver)
        {
            reader.ReadLine();//skip Receiver Memory header
            int maxBanks;
            int maxChannels = receiver.Channels;

            var line = reader.ReadLine();

            var headerFields = line.TrimEnd(',').Split(',');

            // Two columns per bank after the leading label column; an odd leftover column still
            // counts as a bank. The trailing comma the writer ends the header with is dropped
            // first. Example: header ",Bank0,Name,Bank1,Name," splits into 5 fields, so
            // (5-1)/2 = 2 banks, and 4 > 4 does not add a third.
            maxBanks = (headerFields.Length - 1) / 2;
            if ((headerFields.Length - 1) > maxBanks * 2)
            {
                maxBanks++;
            }
            // Banks in the file beyond what this receiver holds are ignored rather than indexed
            // out of range.
            if (maxBanks > receiver.Banks)
            {
                maxBanks = receiver.Banks;
            }

            line = reader.ReadLine();
            var channel = 0;
            // Assumes at least one data row follows the header; a null line here throws on Split.
            // Reading stops at end of file or after Channels rows, whichever comes first.
            do
            {
                var fields = line.Split(',');

                for (int j = 0; j < maxBanks; j++)
                {
                    double frequency = 0.0;
                    string name = string.Empty;

                    // Field 0 is the channel label, so bank j's frequency is field 2j+1 and its
                    // name is field 2j+2. Example: bank 1 uses fields 3 and 4.
                    if ((2 * j + 1) < fields.Length)
                    {
                        // An empty frequency cell loads as 0.0, which the rest of the class treats
                        // as an unused channel.
                        if (fields[2 * j + 1] != string.Empty)
                        {
                            frequency = Math.Round(Convert.ToDouble(fields[2 * j + 1]), 6);
                        }

                        if ((2 * j + 2) < fields.Length)
                        {
                            name = fields[2 * j + 2];
                        }
                    }

                    // Negative frequencies leave the existing channel untouched; zero is still
                    // written so the channel is blanked.
                    if (frequency >= 0.0)
                    {

                        receiver.BankMemory[j][channel] = new ChannelData
                        {
                            Frequency = frequency.ToString(),
                            Name = name,
                            Status = status
                        };
                    }
                }

                line = reader.ReadLine();
                channel++;
            } while ((line != null) && (channel < maxChannels));
        }
        #endregion

        #region Data Classes
        /// <summary>
        /// Class containing the bank memory data
        /// </summary>
        public class ChannelData
        {
            /// <summary>
            /// Describes the validity of the ChannelData
            /// </summary>
            public enum ChannelStatus { INVALID, VALID, REQUIRES_DOWNLOAD }

            /// <summary>
            /// Returns the frequency of the channel in MHz
            /// </summary>
            public string Frequency { get; set; }

            string name;
            /// <summary>
            /// Returns the Channel Name
            /// </summary>
            public string Name
            {
                get
                {
                    return name;
                }
                set
                {
                    name = value;
                }
            }

            /// <summary>
            /// Returns the validity of the channel data
            /// </summary>
            public ChannelStatus Status { get; set; }
        }

        /// <summary>
        /// Stored data for the Searh Banks in a receiver capable of searching
        /// </summary>
        public class SearchData
        {
            public enum SearchDataStatus { INVALID, VALID, REQUIRES_DOWNLOAD, EMPTY }

            /// <summary>
            /// Indicates if there is valid data
            /// </summary>
            public SearchDataStatus Status { get; set; }

            /// <summary>
            /// The search lower frequency limit in MHz
            /// </summary>
            public double LowerFrequency { get; set; }

            /// <summary>
            /// The search upper frequency limit in MHz
            /// </summary>
            public double UpperFrequency { get; set; }

            /// <summary>
            /// The step size in kHz 
            /// </summary>
            public double StepSize { get; set; }

            /// <summary>
            /// The search bank name
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// True if this bank was selected programmed to be searched
            /// </summary>
            public bool Active { get; set; }

            private BindingList<SearchPassFrequency> passFrequencies = new BindingList<SearchPassFrequency>();
            /// <summary>
            /// A structure indicating the pass frequencies to be ignored during search mode
            /// </summary>
            public BindingList<SearchPassFrequency> PassFrequencies
            {
                get
                {
                    return passFrequencies;
                }
            }
            /// <summary>
            /// Adds a PassFrequency to the list
            /// </summary>
            /// <param name="frequency">The pass frequency</param>
            public void AddPassFrequency(double frequency)
            {
                passFrequencies.Add(new SearchPassFrequency { PassFrequency = frequency });
            }

            /// <summary>
            /// Inserts a PassFrequency to the list
            /// </summary>
            /// <param name="frequency">The pass frequency</param>
            public void InsertPassFrequency(int channel, double frequency)
            {
                // A slot past the end is appended, so slot numbers that skip ahead end up at a
                // lower index.
                if (channel >= passFrequencies.Count)
                {
                    passFrequencies.Add(new SearchPassFrequency { PassFrequency = frequency });
                }
                else
                {
                    // An existing slot is replaced, not inserted, so the list length stays the
                    // same.
                    passFrequencies[channel] = new SearchPassFrequency { PassFrequency = frequency };
                }
            }

            /// <summary>
            /// Clears the list of Search Frequencies
            /// </summary>
            public void ClearPassFrequencies()
            {
                passFrequencies.Clear();
            }

            public SearchData()
            {
                passFrequencies.AllowNew = true;
                passFrequencies.AllowRemove = true;
                passFrequencies.AllowEdit = true;
            }

            public void DeletePassFrequency(double frequency)
            {
                var sp = PassFrequencies.Where(s => s.PassFrequency == frequency).FirstOrDefault();

                if (sp != null)
                {
                    PassFrequencies.Remove(sp);
                }
            }
        }

        /// <summary>
        /// Data structure to keep track of decoded pass frequenceis
        /// </summary>
        public class SearchPassFrequency
        {
            public double PassFrequency { get; set; }
        }

        public class MemoryPositionEventArgs : EventArgs
        {
            /// <summary>
            /// The bank in question
            /// </summary>
            public int Bank { get; set; }

            /// <summary>
            /// The Channel in question
            /// </summary>
            public int Channel { get; set; }
        }
        #endregion
    }
}
