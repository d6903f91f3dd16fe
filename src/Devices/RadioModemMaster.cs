using System;
using System.Collections.Generic;
using System.Text;

using SolmeRix.Communications;
using Doppler.DopControls;

namespace SolmeRix.Devices
{
    /// <summary>
    /// Master station of the radio-modem network. It gives the time (a sync every syncTime ms),
    /// takes the registrations and data of the slave stations from the link and raises
    /// UpdateReceived for the station each decoded message came from. Subclasses decode the
    /// frames of their protocol and fill the protected state.
    /// </summary>
    public abstract class RadioModemMaster
    {
        #region Constants
        /// <summary>
        /// Sync times kept in syncTimes: [0] the latest sync, [1] the one before.
        /// </summary>
        private const int SyncTimesKept = 2;
        #endregion

        #region Member variables
        private ComConnection connection;
        private ToolStripMLActivityIndicator[] activityIndicators;
        private System.Windows.Forms.Timer syncTimer;
        private System.Windows.Forms.Timer waitForResponseTimer;

        /// <summary>
        /// Station (network number) of the message the subclass just decoded.
        /// </summary>
        protected int upDateID;

        /// <summary>
        /// Network numbers of the stations that have registered.
        /// </summary>
        protected List<int> registeredNetworkNumbers = new List<int>();

        /// <summary>
        /// The last sync times, latest first. The slaves report in one sync period the
        /// measurements of the period before, which began at syncTimes[1].
        /// </summary>
        protected DateTime[] syncTimes = new DateTime[SyncTimesKept];

        /// <summary>
        /// Text received from each station and not yet taken, by network number.
        /// </summary>
        protected Dictionary<int, string> receivedTextMessages = new Dictionary<int, string>();
        #endregion

        #region Events
        /// <summary>
        /// Raised, on the thread that connected the link, each time a message from a station has been decoded.
        /// </summary>
        public event EventHandler<RadioModemUpdateEventArgs> UpdateReceived;
        #endregion

        protected RadioModemMaster(ComConnection connection, int syncTime, ToolStripMLActivityIndicator[] activityIndicators)
        {
            this.connection = connection;
            this.activityIndicators = activityIndicators;
            this.connection.ReceiveComplete += new ComConnection.MessageEventHandler(connection_ReceiveComplete);
        }

        /// <summary>
        /// Starts the sync timer (every syncTime ms) and readies the response timer.
        /// </summary>
        protected void InitializeRadioModemMaster(int syncTime)
        {
            DateTime now = TimeSynchronizer.Now;
            for (int i = 0; i < syncTimes.Length; i++)
            {
                syncTimes[i] = now;
            }

            waitForResponseTimer = new System.Windows.Forms.Timer();
            waitForResponseTimer.Tick += new EventHandler(waitForResponseTimer_Tick);

            syncTimer = new System.Windows.Forms.Timer();
            syncTimer.Interval = syncTime;
            syncTimer.Tick += new EventHandler(syncTimer_Tick);
            syncTimer.Start();
        }

        private void syncTimer_Tick(object sender, EventArgs e)
        {
            for (int i = syncTimes.Length - 1; i > 0; i--)
            {
                syncTimes[i] = syncTimes[i - 1];
            }
            syncTimes[0] = TimeSynchronizer.Now;

            SyncTimerFunction();

            // The slaves answer in their slots after the sync; the response time ends after the
            // slot of the highest registered station (one slot when none has registered yet).
            int lastSlot = 0;
            foreach (int id in registeredNetworkNumbers)
            {
                lastSlot = Math.Max(lastSlot, id);
            }
            waitForResponseTimer.Stop();
            waitForResponseTimer.Interval = (lastSlot + 1) * RadioModemSlave.SlotTime;
            waitForResponseTimer.Start();
        }

        private void waitForResponseTimer_Tick(object sender, EventArgs e)
        {
            waitForResponseTimer.Stop();
            WaitForResponseTimerFunction();
        }

        private void connection_ReceiveComplete(object sender, MessageEventArgs e)
        {
            DecodeReceivedMessage(e.Message.Data);
        }

        /// <summary>
        /// Called once per sync period, after the sync times have moved on.
        /// </summary>
        protected abstract void SyncTimerFunction();

        /// <summary>
        /// Called when the time for the slaves' answers to the last sync has run out.
        /// </summary>
        protected abstract void WaitForResponseTimerFunction();

        /// <summary>
        /// Called by the subclass after it has decoded a message from station upDateID: marks the
        /// activity indicators and raises UpdateReceived for that station.
        /// </summary>
        protected virtual bool DecodeReceivedMessage(byte[] rcvdData)
        {
            MarkActivity();
            if (UpdateReceived != null)
            {
                UpdateReceived(this, new RadioModemUpdateEventArgs(upDateID));
            }
            return true;
        }

        private void MarkActivity()
        {
            if (activityIndicators != null)
            {
                foreach (ToolStripMLActivityIndicator indicator in activityIndicators)
                {
                    indicator.Activate();
                }
            }
        }

        /// <summary>
        /// The text received from station id and not yet taken; null when there is none.
        /// </summary>
        public string GetTextMessageForID(int id)
        {
            string text;
            if (receivedTextMessages.TryGetValue(id, out text))
            {
                return text;
            }
            return null;
        }

        /// <summary>
        /// Forgets the text received from station id.
        /// </summary>
        public void ResetTextMessageForID(int id)
        {
            receivedTextMessages.Remove(id);
        }

        /// <summary>
        /// Sends the text to station tm.To (0 = all) as a TEXT_MAS_TO_SLAVE frame: byte 1 the
        /// station, byte 2 the text length, the ASCII text from byte 3.
        /// </summary>
        public void SendTextMessage(TextMessage tm)
        {
            byte[] text = Encoding.ASCII.GetBytes(tm.Text);
            int textLength = Math.Min(text.Length, byte.MaxValue - 2); // the remote frame's length byte also counts station and length

            byte[] data = new byte[3 + textLength];
            data[0] = (byte)STRadioModemMessages.TEXT_MAS_TO_SLAVE;
            data[1] = (byte)tm.To;
            data[2] = (byte)textLength;
            Buffer.BlockCopy(text, 0, data, 3, textLength);

            connection.QueueSendMessage(new MessageSend(data, Message.MessageType.RADIO_MODEM));
        }
    }
}
