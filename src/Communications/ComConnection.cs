/*
 * Runs a message link to a device on a BackgroundWorker. Callers queue outgoing messages, and each
 * pass of the worker loop sends at most one of them, encoded by the encoder picked at
 * construction, through the subclass Send. The same pass then polls the subclass Receive and hands
 * any bytes to the decoder. Decoded messages are queued and reported as progress, and
 * BackgroundWorker raises ProgressChanged in the synchronization context of the thread that called
 * RunWorkerAsync, where the queue is drained into ReceiveComplete. A subclass Connect first calls
 * the base Connect, which waits for Idle, and then calls OnConnectionMade to start the worker;
 * Disconnect cancels the worker, which stops once the send queue is empty.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using System.Linq;


namespace SolmeRix.Communications
{
    /// <summary>
    /// Send and Receive are called only from the worker thread; an exception from either ends the
    /// worker and closes the link with reason ERROR.
    /// </summary>
    public abstract class ComConnection
    {
        public enum ConnectionType
        {
            SERIAL,
            TCP,
            UDP,
            FILE
        }
        /// <summary>
        /// Created on the first OnConnectionMade and reused for later connections; Disconnect
        /// treats null as never started.
        /// </summary>
        protected BackgroundWorker comThread;
        /// <summary>
        /// Locked on itself by QueueSendMessage and by the worker, which also holds the lock while
        /// Send runs.
        /// </summary>
        private Queue<MessageSend> SendQueue;
        /// <summary>
        /// Filled on the worker thread by decoder_DecodeComplete and emptied by
        /// comThread_ProgressChanged, both under a lock on the queue itself.
        /// </summary>
        private Queue<MessageReceived> ReceiveQueue;

        private bool responseRequired;
        protected abstract bool Send(byte[] data);
        /// <summary>
        /// Returns true with data set to the bytes read, which then go to the decoder; false means
        /// nothing was read on this pass.
        /// </summary>
        protected abstract bool Receive(ref byte[] data);

        public delegate void MessageEventHandler(object sender, MessageEventArgs e);
        public event MessageEventHandler ReceiveComplete;

        public delegate void CloseEventHandler(object sender, CloseEventArgs s);

        public event EventHandler ConnectionTimedOut; 
        public event EventHandler ConnectionMade; 
        public event EventHandler ConnectionReady; 
        public event EventHandler ConnectionDisconnecting; 

        public event CloseEventHandler ConnectionClosed; 

        /// <summary>
        /// Created stopped; it runs at a 100 ms period only while IsComDeviceReady waits.
        /// </summary>
        System.Threading.Timer connectTimer;
        /// <summary>
        /// Auto-reset, so each successful wait consumes one signal from ComDeviceReady.
        /// </summary>
        System.Threading.AutoResetEvent portBusyEvent;

        /// <summary>
        /// Read by ComConnectionIP.OnThreadStopped to decide whether to dispose the socket; it
        /// keeps the value from the most recent Disconnect, false if there was none.
        /// </summary>
        protected bool deleteOnClose; // pass the value from the disconnect into the worker cancel result

        private STEncoder encoder;
        private STDecoder decoder;
        /// <summary>
        /// Moves from Idle to Connected in OnConnectionMade, to Ready a second later, to
        /// Disconnecting in Disconnect, and back to Idle when the worker completes or a timeout is
        /// reported.
        /// </summary>
        protected ConnectionStatus status; // receive thread needs to access

        public ConnectionStatus Status
        {
            get { return status; }
        }

        /// <summary>
        /// Set true by Connect when Password is null or empty, and cleared by every Disconnect.
        /// </summary>
        public bool PasswordAccepted { get; set; }
        public string Password { get; set; }
        public string Username { get; set; }

        public bool ResponseRequired
        {
            get { return responseRequired; }
            set { responseRequired = value; }
        }

        private TimeSpan responseTime;

        public TimeSpan ResponseTime
        {
            get { return responseTime; }
            set { responseTime = value; }
        }

        public ComConnection(STEncoder.EncoderType encoderType, STDecoder.DecoderType decoderType)
        {
            MakeEncoder(encoderType);
            MakeDecoder(decoderType);
            status = ConnectionStatus.Idle;
            SendQueue = new Queue<MessageSend>();
            ReceiveQueue = new Queue<MessageReceived>();
            connectTimer = new System.Threading.Timer(ComDeviceReady, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            portBusyEvent = new System.Threading.AutoResetEvent(false);
        }

        #region Decoder and Encoder helpers
        private void MakeDecoder(STDecoder.DecoderType decoderType)
        {
            switch (decoderType)
            {
                // DDF6001 and CIV both get DecoderCIV, and SimText and Text both get DecoderText.
                case STDecoder.DecoderType.DDF6001:
                    decoder = new DecoderCIV();
                    break;

                case STDecoder.DecoderType.DDF6002:
                    decoder = new Decoder6002();
                    break;

                case STDecoder.DecoderType.MPT:
                    decoder = new DecoderMPT();
                    break;

                case STDecoder.DecoderType.RadioModemST:
                    decoder = new DecoderRemoteST();
                    break;

                case STDecoder.DecoderType.RadioModemTT:
                    decoder = new DecoderRemoteTT();
                    break;

                case STDecoder.DecoderType.SimText:
                    decoder = new DecoderText();
                    break;

                case STDecoder.DecoderType.CIV:
                    decoder = new DecoderCIV();
                    break;

                case STDecoder.DecoderType.Text:
                    decoder = new DecoderText();
                    break;

                case STDecoder.DecoderType.DFIdentifier:
                    decoder = new DecoderDFIdentify();
                    break;

                case STDecoder.DecoderType.XML:
                    decoder = new DecoderXML();
                    break;

                // Any other type leaves decoder null, so InitializeDecoder in Connect would throw
                // a NullReferenceException.
                default:
                    return;
            }

        }

        private void MakeEncoder(STEncoder.EncoderType encoderType)
        {
            switch (encoderType)
            {
                case STEncoder.EncoderType.DDF6001:
                    encoder = new Encoder6001();
                    break;

                case STEncoder.EncoderType.DDF6002:
                    encoder = new Encoder6002();
                    break;

                case STEncoder.EncoderType.MPT:
                    encoder = new EncoderMPT();
                    break;

                case STEncoder.EncoderType.RemoteComputer:
                    encoder = new EncoderRemote();
                    break;

                case STEncoder.EncoderType.RadioModemTT:
                    encoder = new EncoderRadioModemTT();
                    break;

                case STEncoder.EncoderType.SimText:
                case STEncoder.EncoderType.PassThrough:
                    encoder = new EncodePassThrough(); // does nothing..
                    break;

                case STEncoder.EncoderType.XML:
                    encoder = new EncoderXML();
                    break;

               // An unmatched type leaves encoder null, so the first queued message fails in
               // COMThreadWorker and ends the worker with an error.
               default:
                    return;
            }

        }
        #endregion

        #region Access control
        /// <summary>
        /// Runs on a thread-pool thread. It signals only while the link is Idle, so a Connect
        /// issued while the previous connection is still Connected, Ready or Disconnecting keeps
        /// waiting.
        /// </summary>
        private void ComDeviceReady(object statusInfo)
        {
            if (status == ConnectionStatus.Idle)
                portBusyEvent.Set(); 
        }

        /// <summary>
        /// The timer fires at once and then every 100 ms, and the wait lasts up to 10 s. If the
        /// previous link reaches Idle after about 3 s, the result is true at the next tick; if it
        /// never does, the result is false after 10 s. Either way the timer is stopped afterwards.
        /// </summary>
        private bool IsComDeviceReady()
        {
            connectTimer.Change(0, 100);
            bool portIsReady = portBusyEvent.WaitOne(10000); //blocks for port availability - allow up to 10 seconds
            connectTimer.Change(Timeout.Infinite, Timeout.Infinite);
            return portIsReady;
        }
        #endregion

        /// <summary>
        /// Connect overloads: initialize the decoder and wait for the device to become ready.
        /// </summary>

        #region Connection (com connection abstract) connect overloads
        public virtual bool Connect()
        {
            // Opens nothing itself; overrides do the transport work and call OnConnectionMade.
            return InitializeComConnection();
        }

        private bool InitializeComConnection()
        {
            // The decoder is reset on every attempt, even one that then times out.
            decoder.InitializeDecoder();
            if (String.IsNullOrEmpty(Password))
                PasswordAccepted = true;

            return IsComDeviceReady();
        }

        public virtual bool Connect(string name)
        {
            return InitializeComConnection();
        }

        /// <summary>
        /// name and port are ignored here and are used only by overrides.
        /// </summary>
        public virtual bool Connect(string name, int port)
        {
            return InitializeComConnection();
        }
        #endregion

        public virtual void Disconnect(bool delOnClose)
        {
            if (comThread != null)
            {
                // Status changes before the worker is cancelled; the worker keeps running until
                // the send queue is empty. A worker that already stopped leaves the link idle.
                status = ConnectionStatus.Disconnecting;
                // Raised on the caller's thread before cancellation, while Status already reads
                // Disconnecting.
                if (ConnectionDisconnecting != null)
                    ConnectionDisconnecting(this, new EventArgs());            
                // Stored before CancelAsync so that the completion path sees the value for this
                // disconnect.
                deleteOnClose = delOnClose;
                if (comThread.IsBusy) comThread.CancelAsync();
                else status = ConnectionStatus.Idle;
            }
            else // fail safe   
                status = ConnectionStatus.Idle;

            PasswordAccepted = false;
        }

        public void QueueSendMessage(MessageSend msg)
        {
            if (msg != null)
            {
                lock (SendQueue)
                {
                    SendQueue.Enqueue(msg);
                    // When the first byte is 40, a debug line prints an Int16 from bytes 0–1, an
                    // Int16 from bytes 2–3 and, if that second value is nonzero, an Int32 from
                    // bytes 4–7. An empty or too-short Data array throws here after the message
                    // has already been queued.
                    if (msg.Data[0] == 40) //print command in non demodulating mode
                    {
                        Int16 a = BitConverter.ToInt16(msg.Data, 0);
                        Int16 b = BitConverter.ToInt16(msg.Data, 2);
                        if (b != 0)
                        {
                            Int32 c = BitConverter.ToInt32(msg.Data, 4);
                            System.Diagnostics.Debug.Print(a + " " + b + " " + c + "Hz");
                        }
                    }
                }
            }
        }



        #region thread methods
        // raised from this class/thread (progress changed)
        public void OnReceiveComplete(MessageReceived message)
        {
            ReceiveComplete?.Invoke(this, new MessageEventArgs(message));
        }

        /// <summary>
        /// Status becomes Idle before handlers run, so a Connect they issue is not held up by this
        /// link; handlers get null EventArgs.
        /// </summary>
        protected void OnConnectionTimedOut()
        {
            status = ConnectionStatus.Idle;
            if (ConnectionTimedOut != null)
                ConnectionTimedOut(this, null);
        }

        /// <summary>
        /// Status is Connected before the worker starts, and ConnectionMade is raised before the
        /// one-shot 1000 ms timer. That Windows Forms timer ticks through the calling thread's
        /// message loop, so reaching Ready needs a thread that pumps messages.
        /// </summary>
        protected void OnConnectionMade()
        {
            status = ConnectionStatus.Connected;
            StartComThread();            
            if (ConnectionMade != null)
                ConnectionMade(this, null);

            System.Windows.Forms.Timer connectionReadyTimer = new System.Windows.Forms.Timer() { Interval = 1000 };
            connectionReadyTimer.Tick += new EventHandler(connectionReadyTimer_Tick);
            connectionReadyTimer.Start();

            
        }

        void connectionReadyTimer_Tick(object sender, EventArgs e)
        {
            // The timer stops and disposes itself on its first tick, so each OnConnectionMade
            // raises ConnectionReady once.
            System.Windows.Forms.Timer temporaryReadyTimer = (System.Windows.Forms.Timer)sender;
            temporaryReadyTimer.Stop();
            OnConnectionReady();
            System.Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.ff") + " Connection ready ");
            temporaryReadyTimer.Dispose();
        }

        private void OnConnectionReady()
        {
            status = ConnectionStatus.Ready;
            if (ConnectionReady != null)
                ConnectionReady(this, new EventArgs());
        }

        /// <summary>
        /// Handlers are attached only when the worker is created, so reconnects add no duplicates.
        /// RunWorkerAsync is skipped while a previous run is still busy, because BackgroundWorker
        /// throws if started twice.
        /// </summary>
        private void StartComThread()
        {
            if (comThread == null)
            {
                comThread = new BackgroundWorker();
                comThread.WorkerReportsProgress = true;
                comThread.WorkerSupportsCancellation = true;
                comThread.ProgressChanged += new ProgressChangedEventHandler(comThread_ProgressChanged);
                comThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(comThread_RunWorkerCompleted);
                comThread.DoWork += new DoWorkEventHandler(comThread_DoWork);
            }
            if (!comThread.IsBusy)
                comThread.RunWorkerAsync();
        }

        /// <summary>
        /// A cancelled run closes with reason NORMAL. A run that threw closes with reason ERROR and
        /// the exception's message.
        /// </summary>
        private void comThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            CloseEventArgs closeArgs = null;
            if (e.Cancelled)
            {
                closeArgs = new CloseEventArgs("Communications closed normally", CloseEventArgs.CloseReason.NORMAL);
            }
            else if (e.Error != null)
            {
                //eg, drop the USB while plugged in..
                closeArgs = new CloseEventArgs(e.Error.Message, CloseEventArgs.CloseReason.ERROR);
            }

            // Going Idle lets a pending Connect's wait succeed; unsent and undelivered messages
            // are dropped with the cleared queues.
            status = ConnectionStatus.Idle;
            SendQueue.Clear();
            ReceiveQueue.Clear();
            if ((ConnectionClosed != null) && (closeArgs != null))
                ConnectionClosed(this, closeArgs);

            OnThreadStopped(e);
        }

        protected virtual void OnThreadStopped(RunWorkerCompletedEventArgs e) { }//overloaded on subclass

        //comThread manages the event queue - following is called in the main thread context
        private void comThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Handlers run while the lock is held, so a slow ReceiveComplete handler delays the
            // worker's next enqueue. One report may deliver several messages, and a later report
            // may find the queue empty.
            lock (ReceiveQueue)
            {
                while (ReceiveQueue.Count > 0)
                    OnReceiveComplete(ReceiveQueue.Dequeue());
            }
        }

        private void comThread_DoWork(object sender, DoWorkEventArgs e)
        {
            // A worker that ended on an error skipped CleanupThread, so its handler is still
            // registered; it is removed first so that each message is delivered once.
            decoder.DecodeComplete -= new MessageEventHandler(decoder_DecodeComplete);
            decoder.DecodeComplete += new MessageEventHandler(decoder_DecodeComplete);

            // Runs on the worker thread before the first pass.
            InitializeThread();

            while (!e.Cancel)
            {
                COMThreadWorker();
                // Cancellation waits for the send queue. With two messages queued when cancel is
                // requested, the next pass sends one and leaves one, and the pass after that sends
                // the last and ends the loop.
                e.Cancel = comThread.CancellationPending & SendQueue.Count == 0;
                // The 10 ms pause limits the loop to about 100 passes a second, so at most about
                // 100 messages are sent per second.
                System.Threading.Thread.Sleep(10);
            }
            // Skipped when a pass throws, which leaves the decoder handler attached in that case.
            CleanupThread();
        }

        /// <summary>
        /// Send runs inside the send-queue lock, so QueueSendMessage callers wait for it. Decode
        /// runs synchronously on this thread and may raise DecodeComplete any number of times.
        /// </summary>
        protected void COMThreadWorker()
        {
            byte[] data;
            
            lock (SendQueue)
            {
                if (SendQueue.Count > 0)
                {
                    MessageSend message = SendQueue.Dequeue();
                    Send(encoder.Encode(message));
                }
            }//process a control port message as queued by the main thread
            data = null;
            if (Receive(ref data)) //data is handed back as reference from subclass
                decoder.Decode(data);

        }

        /// <summary>
        /// Runs on the worker thread inside Decode and reports progress once per message.
        /// </summary>
        void decoder_DecodeComplete(object Sender, MessageEventArgs e)
        {
            lock (ReceiveQueue)
            {
                ReceiveQueue.Enqueue(e.Message);
            }
            comThread.ReportProgress(0);
        }



        protected virtual void InitializeThread()
        {

        }

        /// <summary>
        /// Reached only on a normal loop exit; ComConnectionIPTCP disconnects its socket before
        /// calling this.
        /// </summary>
        protected virtual void CleanupThread()
        {
            decoder.DecodeComplete -= new MessageEventHandler(decoder_DecodeComplete);

        }
        #endregion
    }

    /// <summary>
    /// Read-only description of why a link closed, set only by the constructor; ComConnection
    /// raises it with NORMAL or ERROR.
    /// </summary>
    public class CloseEventArgs : EventArgs
    {
        public enum CloseReason
        {
            NORMAL,
            HOST_CLOSED,
            ERROR
        }
        private string reasonString;
        public string ReasonString
        {
            get { return reasonString; }
        }
        CloseReason reason;
        public CloseReason Reason
        {
            get { return reason; }
        }
        public CloseEventArgs(string reasonString, CloseReason reason)
        {
            this.reason = reason;
            this.reasonString = reasonString;
        }
    }

} //ns SolmeRix.Communications
