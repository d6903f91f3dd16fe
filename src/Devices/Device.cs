/*
 * Wraps a ComConnection for derived device classes. It turns the connection's events into
 * overridable On... hooks and a single ConnectionStatusChanged event. Outgoing messages go
 * straight to the connection's send queue unless RequiresResponse is on. In that mode they wait in
 * a local queue, and a timer hands them over one at a time, holding the next until a received
 * message is consumed or the wait runs past maxWaitTime. SendMessage also requires the
 * connection's PasswordAccepted flag. The timer callback runs on thread-pool threads, so every
 * access to messageQueue takes a lock on it.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using SolmeRix.Communications;



namespace SolmeRix.Devices
{
    public abstract class Device
    {
        #region EVENTS
        public event System.EventHandler ConnectionStatusChanged;
        #endregion
        #region MEMBER VARIABLES
        private ComConnection connection = null;
        /// <summary>
        /// Limit compared against timeSpentWaiting, which grows by 50 on each timer tick spent
        /// waiting. With 2000, the 40th tick reaches exactly 2000 and is not over the limit, so the
        /// wait is abandoned on the 41st tick, at 2050.
        /// </summary>
        private int maxWaitTime = 2000;
        /// <summary>
        /// The requiresResponse member variables are used to allow a device to queue messages to be sent when a 
        /// response to the last message has been received. This will work with grids or USB devices that require
        /// a response before permitting more data to be sent.
        /// </summary>
        bool requiresResponse = false;
        /// <summary>
        /// Set when the timer hands a queued message to the connection. Cleared by
        /// Message_MessageConsumed or by the timeout in ResponseTimerCheck.
        /// </summary>
        bool waitingForResponse = false;
        System.Threading.Timer responseTimer = null;
        Queue<MessageSend> messageQueue = null;
        int timeSpentWaiting = 0;
        /// <summary>
        /// Only assigned, by the timer, with each message it hands to the connection.
        /// </summary>
        MessageSend lastMessageSent = null;
        #endregion
        #region PROPERTIES
        /// <summary>
        /// Reads through connection, which stays null when the constructor was given null; Password
        /// and Username depend on it the same way.
        /// </summary>
        public ConnectionStatus ConnectionStatus
        {
            get
            {
                return connection.Status;
            }
        }
        protected ComConnection Connection
        {
            get
            {
                return this.connection;
            }
        }
        public string Password
        {
            get { return connection.Password; }
            set { connection.Password = value; }
        }
        public string Username
        {
            get { return connection.Username; }
            set { connection.Username = value; }
        }
        protected bool RequiresResponse
        {
            get
            {
                return requiresResponse;
            }
            set
            {
                // Acts only on a real change, so setting the same value twice does not create a
                // second timer or queue.
                if (requiresResponse != value)
                {
                    if (value)
                    {
                        requiresResponse = true;
                        TimerCallback callBack = new TimerCallback(ResponseTimerCheck);
                        // The first tick comes after 20 ms, then one every 50 ms. The queue is
                        // created after the timer, and the callback uses messageQueue before that
                        // assignment only through its try/catch.
                        responseTimer = new System.Threading.Timer(callBack, null, 20, 50);
                        messageQueue = new Queue<MessageSend>();
                    }
                    else
                    {
                        // The queue object is kept and only emptied, so later locks on
                        // messageQueue still have an object to lock.
                        requiresResponse = false;
                        if (responseTimer != null)
                        {
                            responseTimer.Change(Timeout.Infinite, Timeout.Infinite);
                            responseTimer.Dispose();
                            responseTimer = null;
                        }
                        if (messageQueue != null)
                        {
                            lock (messageQueue)
                            {
                                messageQueue.Clear();
                            }
                        }
                    }
                }
            }
        }
        #endregion
        #region CLASS CONSTRUCTORS
        public Device(ComConnection connection)
        {
            // With a null connection no handlers are installed and connection stays null.
            if (connection != null)
            {
                this.connection = connection;
                InstallEventHandlers(connection);
            }
        }
        #endregion
        #region EVENT HANDLERS
        private void InstallEventHandlers(ComConnection connection)
        {
            connection.ReceiveComplete += new ComConnection.MessageEventHandler(connection_ReceiveComplete);
            connection.ConnectionClosed += new ComConnection.CloseEventHandler(connection_ConnectionClosed);
            connection.ConnectionMade += new EventHandler(connection_ConnectionMade);
            connection.ConnectionTimedOut += new EventHandler(connection_ConnectionTimedOut);
            connection.ConnectionReady += new EventHandler(connection_ConnectionReady);
            connection.ConnectionDisconnecting += new EventHandler(Connection_ConnectionDisconnecting);
        }
        private void Connection_ConnectionDisconnecting(object sender, System.EventArgs e)
        {
            // The timer is paused rather than disposed, so a later ConnectionReady can restart it.
            // Pending messages are dropped.
            if (responseTimer != null)
            {
                responseTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            if (messageQueue != null)
            {
                lock (messageQueue)
                {
                    messageQueue.Clear();
                }
            }
            // Raise the connection status changed event.
            if (ConnectionStatusChanged != null)
            {
                ConnectionStatusChanged(this, null);
            }
        }
        private void connection_ConnectionReady(object sender, System.EventArgs e)
        {
            if (responseTimer != null)
            {
                // Restarts ticking: the first tick comes after 50 ms, then one every 20 ms, while
                // timeSpentWaiting still adds 50 per tick.
                responseTimer.Change(50, 20);
            }
            OnConnectionReady();
        }
        private void connection_ConnectionTimedOut(object sender, EventArgs e)
        {
            OnConnectionTimedOut();
        }
        protected virtual void OnConnectionReady()
        {
            if (ConnectionStatusChanged != null)
            {
                ConnectionStatusChanged(this, null);
            }
        }
        protected virtual void OnConnectionTimedOut()
        {
        }
        /// <summary>
        /// This call makes it easier for derived classes to have a password exchange protocol
        /// before allowing access to the ConnectionMade protocol.
        /// </summary>
        public void PasswordAccepted()
        {
            // Setting the flag lets SendMessage pass and lets later ConnectionMade events through.
            // OnConnectionMade is raised here directly, because the connection's own
            // ConnectionMade may already have fired.
            connection.PasswordAccepted = true;
            OnConnectionMade();
        }
        private void connection_ConnectionMade(object sender, EventArgs e)
        {
            // Before the password is accepted, a made connection is not reported; PasswordAccepted
            // reports it instead.
            if (connection.PasswordAccepted)
            {
                OnConnectionMade();
            }
        }
        protected virtual void OnConnectionMade()
        {
            if (ConnectionStatusChanged != null)
            {
                ConnectionStatusChanged(this, null);
            }
        }
        private void connection_ConnectionClosed(object sender, CloseEventArgs e)
        {
            OnConnectionClosed(e);

        }
        protected virtual void OnConnectionClosed(CloseEventArgs e)
        {
            if (ConnectionStatusChanged != null)
            {
                ConnectionStatusChanged(this, null);
            }
        }
        private void connection_ReceiveComplete(object sender, MessageEventArgs e)
        {
            OnMessageReceived(e);
        }
        /// <summary>
        /// Overrides should call this base method. Otherwise, in response mode, nothing clears
        /// waitingForResponse and each queued message waits for the full timeout.
        /// </summary>
        protected virtual void OnMessageReceived(MessageEventArgs e)
        {
            if(requiresResponse)
            {
                // Only a received message that is later consumed releases the next queued send.
                e.Message.MessageConsumed += new EventHandler(Message_MessageConsumed);
            }
        }
        private void Message_MessageConsumed(object sender, EventArgs e)
        {
            waitingForResponse = false;
        }
        #endregion
        #region PUBLIC METHODS
        protected void SendMessageWithoutPasswordVerified(MessageSend msg)
        {
            // A null message or null Data is silently ignored, as is any status other than Ready
            // or Connected.
            if ((msg != null) && (msg.Data != null))
            {
                if ((ConnectionStatus == ConnectionStatus.Ready) || (ConnectionStatus == ConnectionStatus.Connected))
                {
                    if (requiresResponse)
                    {
                        // The queue is shared with the timer's thread-pool thread.
                        lock (messageQueue)
                        {
                            messageQueue.Enqueue(msg);
                        }
                    }
                    else
                    {
                        connection.QueueSendMessage(msg);
                    }
                }
            }
        }
        #endregion
        #region PROTECTED/PRIVATE METHODS
        protected void SendMessage(MessageSend msg)
        {
             // Without an accepted password the message is dropped without notice; subclasses
             // running a login exchange use SendMessageWithoutPasswordVerified.
             if(connection.PasswordAccepted)
             {
                 SendMessageWithoutPasswordVerified(msg);
             }
        }
        /*
         * The ResponseTimerCheck method is called every 50ms and checks to see if the device can
         * accept new messages for transmittal.
         */
        private void ResponseTimerCheck(object statusInfo)
        {
            // A thrown exception is swallowed so the thread-pool callback ends quietly. A message
            // already dequeued is not put back, and waitingForResponse keeps its earlier value.
            try
            {
                // Read outside the lock; only the timer sets it to true.
                if (!waitingForResponse)
                {
                    lock (messageQueue)
                    {
                        if (messageQueue.Count > 0)
                        {
                            // The order is dequeue, send, reset the counter, then mark as waiting,
                            // so each wait starts counting from zero for the message just sent.
                            lastMessageSent = messageQueue.Dequeue();
                            connection.QueueSendMessage(lastMessageSent);
                            timeSpentWaiting = 0;
                            waitingForResponse = true;
                        }
                    }
                }
                else
                {
                    // Example: after 41 waiting ticks the total is 2050, which is greater than
                    // 2000, so the flag is cleared and the next tick may send again.
                    timeSpentWaiting += 50;
                    if (timeSpentWaiting > maxWaitTime)
                    {
                        waitingForResponse = false;
                        timeSpentWaiting = 0;
                    }
                }
            }
            catch (Exception)
            {
                // on a failed send, something else will wait for the response or will fail.
            }
        }
        #endregion
    }
}
