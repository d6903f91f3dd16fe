/*
 * Holds three TCP roles: a client connection that retries on timeout or error, a server base that
 * accepts sessions in a background loop, and a remote-control server that trades XML status
 * documents with its clients. The server base forwards session events to the thread that started
 * it, through ReportProgress for received data and closures and through
 * SynchronizationContext.Send for new connections, so the remote server's client dictionary is
 * changed and read on one thread. The remote server keeps a ClientDataRemote per session, parses
 * each incoming "status" message into name, frequency, collect and update flags, grants collection
 * only when no other client holds it, and answers with a status document that may carry the map
 * image and buffered bearings. ClientDataRemote buffers bearings per source and prunes those more
 * than ten seconds older than the newest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.ComponentModel;
using System.Xml;
using System.Xml.Linq;
using SolmeRix.Collectors;
using SolmeRix.Data;
using System.IO;
using System.Windows.Forms;
using SolmeRix.Logging;
using Doppler.GeoConversion;

namespace SolmeRix.Communications
{
    /// <summary>
    /// Starts a connect and waits for the socket's OnConnect event to finish it; if the timer ticks
    /// first the attempt counts as failed and is retried with a longer wait, and a worker that
    /// stopped with an error rebuilds the socket and reconnects to the same host.
    /// </summary>
    class ComConnectionIPTCPClient : ComConnectionIPTCP
    {
        /// <summary>
        /// A Windows Forms timer, so its Tick is raised through the message loop of the thread that
        /// created it.
        /// </summary>
        System.Windows.Forms.Timer connectionTimer;

        public ComConnectionIPTCPClient(STEncoder.EncoderType encoderType, STDecoder.DecoderType decoderType) : base(encoderType, decoderType)
        {
            connectionTimer = new System.Windows.Forms.Timer();
            // The first attempt allows 4000 ms; each timeout adds 500 ms, so waits run 4000, 4500,
            // 5000 ms until Connect(name, port) resets it.
            connectionTimer.Interval = 4000;
            connectionTimer.Tick += new EventHandler(connectionTimer_Tick);
        }

        protected override void PrepareSocket()
        {
            base.PrepareSocket();
            // Runs on every PrepareSocket, including the one after an error in OnThreadStopped, so
            // each prepared socket gets the handler.
            socket.OnConnect += new EventHandler(socket_OnConnect);
        }

        public override bool Connect()
        {
            // When base.Connect returns false no socket connect is issued and the timer is not
            // started.
            if (base.Connect())
            {
                if (String.IsNullOrEmpty(socket.HostName))
                    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.ff ") + " Attempting connection on IP address: " + socket.HostAddress + " on port: " + socket.RemotePort);
                else
                    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.ff ") + " Attempting connection on URL: " + socket.HostName + " on port: " + socket.RemotePort);

                socket.Connect();
                // socket_OnConnect stops this timer on success; if it ticks first,
                // connectionTimer_Tick treats the attempt as failed.
                connectionTimer.Start();

                // Disconnect checks this state to know the timer may be running.
                status = ConnectionStatus.Connecting;
                return true;
            }

            return false;
        }

        public override void Disconnect(bool delOnClose)
        {
            if (status == ConnectionStatus.Connecting)
            {
                connectionTimer.Stop();
            }

            base.Disconnect(delOnClose);
        }

        protected override void OnThreadStopped(RunWorkerCompletedEventArgs e)
        {
            base.OnThreadStopped(e);

            // A connection closed for deletion disposes its socket and never reconnects.
            if (deleteOnClose)
            {
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.ff ") + " Socket at IP address " + socket.HostAddress + " is closed");
                socket.Dispose();
                return;
            }

            // Only a worker that ended with an error reconnects; a normal stop leaves the socket
            // as it is.
            if (e.Error != null)
            {
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.ff ") + " Socket error " + e.Error.Message + " caused connection close of " + socket.HostAddress);

                // Host, name and port are copied out before Dispose, since they are read from the
                // socket being disposed.
                string hostAddress = socket.HostAddress;
                string hostName = socket.HostName;
                int remotePort = socket.RemotePort;

                socket.Dispose();
                // PrepareSocket runs again so the reconnect uses a prepared socket with the
                // OnConnect handler attached.
                PrepareSocket();

                // A host name, when one was set, is preferred over the numeric address.
                if (!string.IsNullOrEmpty(hostName))
                {
                    Connect(hostName, remotePort);
                    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.ff ") + "Attempting to reconnect to " + hostName + " on port " + remotePort.ToString());
                }
                else
                {
                    Connect(hostAddress, remotePort);
                    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.ff ") + "Attempting to reconnect to " + hostAddress + " on port " + remotePort.ToString());
                }
            }
        }

        public override bool Connect(string name, int port)
        {
            // Resets the interval that connectionTimer_Tick grows, so a new target, and each
            // reconnect after an error, starts again at 4000 ms.
            connectionTimer.Interval = 4000;
            SetIPParameters(name, port);
            return Connect();
        }

        protected override void InitializeThread()
        {
            base.InitializeThread();
            socket.KeepAlive = true;
        }

        void socket_OnConnect(object sender, EventArgs e)
        {
            // Stopping the timer first keeps a pending Tick from treating a made connection as
            // failed.
            connectionTimer.Stop();
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.ff ") +  " Connection made with site IP address: " + socket.HostAddress + " on port: " + socket.RemotePort);
            // The addresses are stored before OnConnectionMade so they are available to it.
            localIPAddress = socket.LocalAddress;
            externalAddress = socket.ExternalAddress;
            this.OnConnectionMade();
        }

        void connectionTimer_Tick(object sender, EventArgs e)
        {
            // Stopped before the retry; Connect starts it again with the increased interval.
            connectionTimer.Stop();

            if (string.IsNullOrEmpty(socket.HostName))
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.ff ") + " Failed connection attempt on IP address: " + socket.HostAddress + " on port: " + socket.RemotePort);
            else
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.ff ") + " Failed connection attempt on URL: " + socket.HostName + " on port: " + socket.RemotePort);

            OnConnectionTimedOut();
            // The parameterless Connect keeps the interval, so 4000 becomes 4500 for the second
            // try and 5000 for the third.
            connectionTimer.Interval += 500;
            Connect();
        }
    }

    /// <summary>
    /// Listens on one port from a BackgroundWorker and creates a new session for each accept.
    /// Sessions report data and closures through ReportProgress and new connections through
    /// SynchronizationContext.Send, so OnProgressChanged and OnClientConnectionMade run on the
    /// thread that called StartServer when it has a context.
    /// </summary>
    public abstract class ComConnectionIPTCPServer
    {
        /// <summary>
        /// Progress codes carried in ReportProgress's percentage argument to tell OnProgressChanged
        /// what happened to the session.
        /// </summary>
        protected const int dataReceived = 0;
        protected const int clientClosed = 1;

        int portNumber;
        protected SocketTools.SocketWrench socket;
        BackgroundWorker serverThread;
        SynchronizationContext clientThread; // the starting thread, where the progress reports that use the client lists run

        public ComConnectionIPTCPServer()
        {
            socket = new SocketTools.SocketWrench();

            // A failed Initialize throws, so no server object exists with an uninitialized socket.
            if (!socket.Initialize("YOUR_SOCKETTOOLS_LICENSE_KEY"))
            {
                throw new Exception("Socket failed to initialize");
            }

            socket.Blocking = true;
        }

        public virtual void StartServer(int portNumber)
        {
            this.portNumber = portNumber;
            // Captured before the worker starts, so it is the caller's context; it is null on a
            // thread without one, which session_ClientConnectionMade allows for.
            clientThread = SynchronizationContext.Current;
            serverThread = new BackgroundWorker();
            serverThread.DoWork += new DoWorkEventHandler(bw_DoWork);
            serverThread.WorkerReportsProgress = true;
            serverThread.WorkerSupportsCancellation = true;
            serverThread.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
            serverThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            serverThread.RunWorkerAsync();
        }

        public virtual void StopServer()
        {
            if (serverThread != null)
            {
                // CancelAsync only sets CancellationPending; the accept loop reads it after each
                // StartSession returns, so the server stops once one more accept has returned.
                serverThread.CancelAsync();
            }
        }

        void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs on the context thread of the caller of StartServer, so the socket is attached
            // to that thread before Disconnect.
            socket.AttachThread();
            socket.Disconnect();
        }

        void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // UserState is the session passed to ReportProgress by the session handlers below.
            ComConnectionIPTCPServerSession client = (ComConnectionIPTCPServerSession)e.UserState;
            OnProgressChanged(client, e.ProgressPercentage);
        }

        void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            // The listening socket is used from the worker thread from here on, so it is attached
            // to it before Listen.
            socket.AttachThread();
            socket.Blocking = true;
            socket.Listen("0.0.0.0", portNumber);

            do
            {
                // Handlers are wired before StartSession so the connection-made event of this
                // accept is received.
                ComConnectionIPTCPServerSession session = new ComConnectionIPTCPServerSession(STEncoder.EncoderType.XML, STDecoder.DecoderType.XML);
                session.ClientConnectionMade += new EventHandler<SessionEventArgs>(session_ClientConnectionMade);
                session.ClientIsDisconnecting += new EventHandler<SessionEventArgs>(session_ClientIsDisconnecting);
                session.ReceiveComplete += new ComConnection.MessageEventHandler(session_ReceiveComplete);
                // Whether or not the accept succeeds, the loop goes on to create another session.
                session.StartSession(socket.Handle);
                // Setting e.Cancel from CancellationPending ends the loop and marks the run as
                // cancelled.
                e.Cancel = worker.CancellationPending;
            } while (!e.Cancel);
        }

        void session_ClientIsDisconnecting(object sender, SessionEventArgs e)
        {
            ComConnectionIPTCPServerSession session = (ComConnectionIPTCPServerSession)sender;
            serverThread.ReportProgress(clientClosed, session);
        }

        void session_ReceiveComplete(object sender, MessageEventArgs e)
        {
            ComConnectionIPTCPServerSession session = (ComConnectionIPTCPServerSession)sender;
            // The received bytes go to the override, which may queue them before progress is
            // reported.
            this.OnSessionReceiveComplete(session, e.Message.Data);
        }

        protected virtual void OnSessionReceiveComplete (ComConnectionIPTCPServerSession client, byte[] data)
        {
            // Reports dataReceived so OnProgressChanged drains the queued messages on the starting
            // thread.
            serverThread.ReportProgress(dataReceived, client);
        }

        void session_ConnectionClosed(object sender, CloseEventArgs s)
        {
            ComConnectionIPTCPServerSession session = (ComConnectionIPTCPServerSession)sender;
            serverThread.ReportProgress(clientClosed, session);
        }

        void session_ClientConnectionMade(object sender, SessionEventArgs e)
        {
            // When the starting thread had no context, a plain SynchronizationContext runs the
            // callback synchronously on the session's thread.
            ComConnectionIPTCPServerSession client = (ComConnectionIPTCPServerSession)sender;
            // A new client joins the lists on the thread that also removes closed clients, so
            // neither changes a list while the other walks it.
            (clientThread ?? new SynchronizationContext()).Send(c => this.OnClientConnectionMade(client, e), null);
        }

        protected virtual void OnClientConnectionMade(ComConnectionIPTCPServerSession client, SessionEventArgs e)
        {
        }

        protected abstract void OnProgressChanged(ComConnectionIPTCPServerSession client, int progress);

        /// <summary>
        /// Saves the document, declaration included, through a UTF-8 StreamWriter, decodes the
        /// bytes back to a string and drops its first character before encoding again, so the bytes
        /// sent start at the declaration with no byte-order mark.
        /// </summary>
        protected static void SendXDocToClient(ComConnectionIPTCPServerSession client, XDocument docToSend)
        {
            string msgString = docToSend.ToString();

            using (System.IO.MemoryStream mStream = new System.IO.MemoryStream())
            {
                // Save to memory stream, but trim the BOM, that we don't want.
                using (StreamWriter wr2 = new StreamWriter(mStream, Encoding.UTF8))
                {
                    docToSend.Save(wr2);
                    msgString = Encoding.UTF8.GetString(mStream.ToArray());
                }

                byte[] msg = Encoding.UTF8.GetBytes(msgString.Substring(1)); // a character may take several bytes
                client.QueueSendMessage(new MessageSend(msg, Message.MessageType.TEXT));
            }
        }
    }

    /// <summary>
    /// Keeps per-client state for remote controllers, buffers bearings for collecting clients and
    /// answers each "status" request with the client's status, an optional map and any buffered
    /// bearings.
    /// </summary>
    public class ComConnectionIPTCPServerRemote : ComConnectionIPTCPServer
    {
        /// <summary>
        /// One entry per connected session, added in OnClientConnectionMade and removed on
        /// clientClosed, both on the starting thread.
        /// </summary>
        Dictionary<ComConnectionIPTCPServerSession, ClientDataRemote> clientConnections;
        /// <summary>
        /// Null until UpdateCurrentMap is called; SendStatus omits the map while it is null.
        /// </summary>
        MapDescription currentMap = null;

        public ComConnectionIPTCPServerRemote() : base()
        {
            // Subscribed in the constructor so bearings from every real-time source added later
            // reach collecting clients.
            SourceBucket.RealTimeSourceBucket.RealTimeSourceAdded += new EventHandler(RealTimeSourceBucket_RealTimeSourceAdded);
            clientConnections = new Dictionary<ComConnectionIPTCPServerSession, ClientDataRemote>();
        }

        public event EventHandler<RemoteIPControlEventArgs> FrequencyChanged;
        public event EventHandler<RemoteIPControlEventArgs> CollectStatusChanged;

        public override void StartServer(int portNumber)
        {
            RemoteLogger.remoteLogger.StartLogging(DateTime.Now);
            SourceBucket.AllSourcesOnFrequency += new EventHandler(SourceBucket_AllSourcesOnFrequency);
            base.StartServer(portNumber);
        }

        void RealTimeSourceBucket_RealTimeSourceAdded(object sender, EventArgs e)
        {
            GeoSource source = (GeoSource)sender;
            // Each new source's bearings are routed to s_BearingAdded.
            source.BearingAdded += new EventHandler<BearingArgs>(s_BearingAdded);
        }

        void s_BearingAdded(object sender, BearingArgs e)
        {
            foreach (KeyValuePair<ComConnectionIPTCPServerSession, ClientDataRemote> client in clientConnections)
            {
                // Only clients with Collect set buffer bearings; bearings made while a client is
                // not collecting are not kept for it.
                if (client.Value.Collect)
                {
                    client.Value.AddBearing(e.Value);
                }
            }
        }

        void SourceBucket_AllSourcesOnFrequency(object sender, EventArgs e)
        {
            foreach (KeyValuePair<ComConnectionIPTCPServerSession, ClientDataRemote> client in clientConnections)
            {
                if (client.Value.Collect)
                {
                    // A status is pushed only to collecting clients.
                    SendStatus(client.Key);
                }
            }
        }

        public override void StopServer()
        {
            RemoteLogger.remoteLogger.StopLogging();
            base.StopServer();
        }

        public void UpdateCurrentMap(System.Drawing.Image mapImage, GeographicalLocation upLeft, GeographicalLocation botRight)
        {
            // The previous image is disposed here, so each image passed in belongs to the server
            // from then on.
            if (currentMap != null && currentMap.MapImage != null)
                currentMap.MapImage.Dispose();
            currentMap = new MapDescription() { MapImage = mapImage, UpperLeft = upLeft, LowerRight = botRight };

            foreach (KeyValuePair<ComConnectionIPTCPServerSession, ClientDataRemote> client in clientConnections)
                client.Value.MapHasChanged = true;
        }

        protected override void OnSessionReceiveComplete(ComConnectionIPTCPServerSession client, byte[] data)
        {
            string message = Encoding.UTF8.GetString(data);

            // The message is queued on the session's thread; the base call then reports
            // dataReceived so it is parsed on the starting thread.
            clientConnections[client].EnqueueMessage(message);

            base.OnSessionReceiveComplete(client, data);
        }

        protected override void OnClientConnectionMade(ComConnectionIPTCPServerSession client, SessionEventArgs e)
        {
            base.OnClientConnectionMade(client, e);

            // Name stays empty until the client's first status message names it; MapHasChanged
            // starts true so the first status reports a map is available.
            ClientDataRemote clData = new ClientDataRemote()
            {
                Name = string.Empty,
                IPAddress = e.Socket.PeerAddress,
                Handle = e.Socket.Handle,
                MapHasChanged = true
            };

            clientConnections.Add(client, clData);
            RemoteLogger.remoteLogger.Log("Connection made on " + e.Socket.PeerAddress + " at " + DateTime.Now.ToString() + "\r\n");
            System.Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.ff") + "Remote Connection made on " + e.Socket.PeerAddress + " Port " + e.Socket.PeerPort);
        }

        protected override void OnProgressChanged(ComConnectionIPTCPServerSession client, int progress)
        {
            // Looked up before the switch so the clientClosed case still has the data after the
            // entry is removed.
            ClientDataRemote clData = clientConnections[client];

            switch (progress)
            {
                case dataReceived:
                    {
                            
                        // One dataReceived report drains every queued message, so a later report
                        // may find the queue empty.
                        while (!clData.MessageQueueEmpty)
                        {
                            String msg = clData.DequeueMessage();

                            RemoteLogger.remoteLogger.Log("\r\nMessage received " + DateTime.Now.ToString() + "\r\n");
                            RemoteLogger.remoteLogger.Log(msg + "\r\n");

                            StringReader messageReader = new StringReader(msg);
                            try
                            {
                                // -1 is kept when no frequency element arrives.
                                long intFreq = -1;
                                bool collect = false;
                                bool mapUpdate = false;

                                // DTDs are refused and no resolver is set, so the reader fetches
                                // no external entities; whitespace-only nodes are skipped.
                                XmlReaderSettings readerSettings = new XmlReaderSettings()
                                {
                                    DtdProcessing = DtdProcessing.Prohibit,
                                    XmlResolver = null,
                                    IgnoreWhitespace = true
                                };
                                XElement xElMessage;
                                using (XmlReader xmlReader = XmlReader.Create(messageReader, readerSettings))
                                    xElMessage = XElement.Load(xmlReader);

                                // Only a root named "status" is acted on; any other root is parsed
                                // and ignored.
                                if (xElMessage.Name.LocalName == "status")
                                {
                                    // Descendants walks nested elements at any depth, and a later
                                    // element of the same name overwrites an earlier one.
                                    List<XElement> children = xElMessage.Descendants().ToList<XElement>();

                                    foreach (XElement xElChild in children)
                                    {
                                        switch (xElChild.Name.LocalName)
                                        {
                                            case "name":
                                                clData.Name = (string)xElChild;
                                                break;
                                            case "frequency":
                                                // The explicit conversion throws on non-integer
                                                // text, which lands in the catch and is sent back as
                                                // an error message.
                                                intFreq = (long)xElChild;
                                                break;
                                            case "collect":
                                                collect = (bool)xElChild;
                                                break;
                                            case "mapupdate":
                                                mapUpdate = (bool)xElChild;
                                                clData.MapUpdateRequest = mapUpdate;
                                                break;
                                            case "bearingupdate":
                                                clData.BearingUpdateRequest = (bool)xElChild;
                                                break;
                                        }                                        
                                    }                                    

                                    // Collection is granted only when no client holds it or the
                                    // requester already does; a frequency of 0 asks for status
                                    // only.
                                    if (collect)
                                    {
                                        ComConnectionIPTCPServerSession cSession = FindCollectedClient();
                                        if (cSession == null)
                                        {
                                            // Nobody collects and the frequency is 0, so a reply
                                            // of not collecting at 0 is sent without changing
                                            // clData.
                                            if (intFreq == 0)
                                            {
                                                ClientDataRemote tmpClData = new ClientDataRemote()
                                                {
                                                    Name = clData.Name,
                                                    Frequency = 0.0,
                                                    Collect = false
                                                };
                                                SendStatus(client, tmpClData);
                                            }
                                            else
                                            {
                                                UpdateAndSendStatus(client, clData, intFreq, collect);
                                            }
                                        }
                                        else if (intFreq == 0)
                                        {
                                            // Another client holds collection, so the requester is
                                            // sent that client's status.
                                            if (client != cSession)
                                            {
                                                SendStatus(client, clientConnections[cSession]);
                                            }
                                            else
                                            {
                                                SendStatus(client);
                                            }
                                        }
                                        else
                                        {
                                            if (client != cSession)
                                            {
                                                // The requester keeps the frequency it asked for but
                                                // is refused collection, e.g. 145500000 becomes
                                                // 145.5.
                                                clData.Frequency = Math.Round(intFreq * 1.0E-06, 6);
                                                clData.Collect = false;
                                                SendStatus(client);
                                            }
                                            else
                                            {
                                                UpdateAndSendStatus(client, clData, intFreq, collect);
                                            }
                                        }                                        
                                    }
                                    else
                                    {
                                        // Compared before Collect is assigned so the change can
                                        // still be seen.
                                        bool collectChanged = (collect != clData.Collect);
                                        // Scales by 1e-6 and rounds to six places, e.g. 145500000
                                        // becomes 145.5; a missing frequency gives -0.000001.
                                        clData.Frequency = Math.Round(intFreq * 1.0E-06, 6);
                                        clData.Collect = collect;
                                        if (collectChanged && this.CollectStatusChanged != null)
                                            CollectStatusChanged(this, new RemoteIPControlEventArgs() { ClientData = clData });
                                        
                                        SendStatus(client);
                                    }                                    
                                }                            
                            }
                            catch (Exception e)
                            {
                                // Parse, conversion and handler errors are answered with an error
                                // status, and the loop goes on with the next queued message.
                                System.Console.WriteLine("Remote server error");
                                ExceptionLogger.LogException(e);
                                SendErrorMessage(client, e.Message);
                            }
                        }
                    } break;

                case clientClosed:
                    {
                        // Removed first so Count reflects only the remaining clients.
                        clientConnections.Remove(client);

                        // CollectStatusChanged fires with Collect false when the leaving client
                        // was collecting or no clients remain.
                        if (clData.Collect || clientConnections.Count == 0)
                        {
                            clData.Collect = false;
                            if (CollectStatusChanged != null)
                                CollectStatusChanged(this, new RemoteIPControlEventArgs() { ClientData = clData });
                        }
                        Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.ff") + "\r\nRemote Connection Closed by Client " + clData.IPAddress);
                        RemoteLogger.remoteLogger.Log("Connection closed by client " + clData.IPAddress + " at " + DateTime.Now.ToString() + "\r\n");
                    } break;
            }
        }

        void UpdateAndSendStatus(ComConnectionIPTCPServerSession client, ClientDataRemote clData, long intFreq, bool collect)
        {
            // Same scaling as in OnProgressChanged, e.g. 145500000 becomes 145.5.
            double newFreq = Math.Round(intFreq * 1.0E-06, 6);
            // Compared before the assignment so the old value is still seen.
            bool frequencyChanged = (clData.Frequency != newFreq);
            clData.Frequency = newFreq;
            // True when the primary source's frequency equals the requested value exactly after
            // rounding.
            bool singleRemote = SourceBucket.PrimarySource.Frequency == clData.Frequency;

            // A change of Collect takes priority over a change of frequency, so one call fires at
            // most one event.
            if (clData.Collect != collect)
            {
                clData.Collect = collect;
                if (CollectStatusChanged != null)
                    CollectStatusChanged(this, new RemoteIPControlEventArgs() { ClientData = clData });

                if (singleRemote)            // Only update the clients if the freq is the same.
                    SendStatus(client);
            }
            else if (frequencyChanged && FrequencyChanged != null)
            {
                FrequencyChanged(this, new RemoteIPControlEventArgs() { ClientData = clData });
                if (singleRemote)            // Only update the clients if the freq is the same.
                    SendStatus(client);
            }
            else
            {
                SendStatus(client);
            }
        }

        /// <summary>
        /// Returns the first collecting session in the dictionary's enumeration order, or null when
        /// none collects.
        /// </summary>
        ComConnectionIPTCPServerSession FindCollectedClient()
        {
            ComConnectionIPTCPServerSession cSession = null;

            foreach (KeyValuePair<ComConnectionIPTCPServerSession, ClientDataRemote> client in clientConnections)
            {
                if (client.Value.Collect)
                {
                    cSession = client.Key;
                    break;
                }
            }
            return cSession;
        }

        /// <summary>
        /// Encodes the image in the given format and returns the bytes as a Base64 string.
        /// </summary>
        String ImageToBase64(System.Drawing.Image image, System.Drawing.Imaging.ImageFormat format)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Convert Image to byte[]
                image.Save(ms, format);
                // Convert byte[] to Base64 String
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        XDocument MapToXML()
        {
            XDocument doc = new XDocument(
                                new XDeclaration("1.0", "utf-8", "yes"),
                                GetXMLMapElement());

            return doc;
        }

        XElement GetXMLMapElement()
        {
            // Needs currentMap to be set; the map is sent as JPEG inside the img element.
            String imCode = ImageToBase64(currentMap.MapImage, System.Drawing.Imaging.ImageFormat.Jpeg);

            XElement mapElem =
                        new XElement("map",
                            new XElement("upperleft",
                                new XAttribute("latitude", currentMap.UpperLeft.latitude.Value),
                                new XAttribute("longitude", currentMap.UpperLeft.longitude.Value)),
                            new XElement("lowerright",
                                new XAttribute("latitude", currentMap.LowerRight.latitude.Value),
                                new XAttribute("longitude", currentMap.LowerRight.longitude.Value)),
                            new XElement("img", imCode)
                        );
            return mapElem;
        }

        void SendStatus(ComConnectionIPTCPServerSession client, ClientDataRemote clData)
        {
            // Builds a "status" root tagged with xml:lang "en", to which the parts below are added
            // in order.
            XDocument statusDoc = new XDocument(
                                    new XDeclaration("1.0", "utf-8", "yes"),
                                    new XElement("status",
                                         new XAttribute(XNamespace.Xml + "lang", "en")));

            // Before any map is set the request is answered without one.
            if (clData.MapUpdateRequest)
            {
                if (currentMap != null)
                    statusDoc.Element("status").Add(GetXMLMapElement());
                // Both flags are cleared even when no map was attached, so mapupdate goes to false
                // in this reply.
                clData.MapUpdateRequest = false;
                clData.MapHasChanged = false;
            }

            if (clData.BearingUpdateRequest)
            {
                clData.BearingUpdateRequest = false;
                // GetBearingXMLList empties the buffered lists, so each bearing is sent once.
                List<XElement> bearingElements = clData.GetBearingXMLList();

                foreach (XElement bearingElement in bearingElements)
                {
                    statusDoc.Element("status").Add(bearingElement);
                }
            }

            // Converts back to an integer, e.g. 145.5 becomes 145500000, rounding halves away from
            // zero.
            long intFreq = (long)Math.Round(clData.Frequency * 1.0E+06, MidpointRounding.AwayFromZero);

            // Lowercased so the text reads "true" or "false" rather than "True" or "False".
            statusDoc.Element("status").Add(new XElement("collect", clData.Collect.ToString().ToLower()));
            statusDoc.Element("status").Add(new XElement("frequency", intFreq));
            statusDoc.Element("status").Add(new XElement("name", clData.Name));
            statusDoc.Element("status").Add(new XElement("mapupdate", clData.MapHasChanged));
            // Read after GetBearingXMLList cleared the lists, so it is false after bearings were
            // sent unless new ones arrived since.
            statusDoc.Element("status").Add(new XElement("bearingupdate", clData.BearingsAvailable));

            SendXDocToClient(client, statusDoc);
        }

        void SendStatus(ComConnectionIPTCPServerSession client)
        {
            ClientDataRemote clData = clientConnections[client];
            SendStatus(client, clData);
        }

        void SendErrorMessage(ComConnectionIPTCPServerSession client, string errMessage)
        { 
            // Remove any embedded zeros from the message as these will cause the xml load to fail.
            // This has only been known to be a problem with the XML decode errors.
            for (int n = errMessage.IndexOf('\0'); n >= 0; n = errMessage.IndexOf('\0'))
            {
                // Each removal shortens the string and the search restarts from the start, so
                // every NUL is removed.
                errMessage = errMessage.Remove(n, 1);
            }
                
            // Errors while building or sending the reply are swallowed, so they do not leave the
            // catch in OnProgressChanged.
            try
            {
                XDocument statusDoc = new XDocument(
                                        new XDeclaration("1.0", "utf-8", "yes"),
                                        new XElement("status",
                                            new XElement("error",
                                                new XAttribute(XNamespace.Xml + "lang","en"),
                                                 errMessage)));
                SendXDocToClient(client, statusDoc);
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Per-client state: requested frequency and collect flag with change markers, map and bearing
    /// request flags, and buffered bearings keyed by source ID.
    /// </summary>
    public class ClientDataRemote : ClientData
    {
        /// <summary>
        /// In seconds; AddBearing drops bearings older than this relative to the newest one.
        /// </summary>
        const int maxAgeOfBearings = 10;
        bool collect;
        bool collectionStatusChanged;
        double frequency;
        bool frequencyChanged;

        Dictionary<Guid, List<Bearing>> bearingDictionary = new Dictionary<Guid, List<Bearing>>();

        public bool MapHasChanged { get; set; }
        public bool MapUpdateRequest { get; set; }
        public bool BearingUpdateRequest { get; set; }

        public bool Collect
        {
            set
            {
                // Compared before the assignment, so every set refreshes the flag, and setting the
                // same value clears it.
                collectionStatusChanged = (collect != value);
                collect = value;
            }
            get
            {
                return collect;
            }
        }

        public bool CollectionStatusChanged
        {
            set { collectionStatusChanged = value; }
            get { return collectionStatusChanged; }
        }

        /// <summary>
        /// True when any source has at least one buffered bearing.
        /// </summary>
        public bool BearingsAvailable
        {
            get
            {
                foreach (KeyValuePair<Guid, List<Bearing>> sBearings in bearingDictionary)
                {
                    if (sBearings.Value.Count > 0)
                        return true;
                }

                return false;
            }
        }

        public double Frequency 
        {
            get { return frequency; }
            set
            {
                // Like Collect, every set refreshes the change flag, and setting the same value
                // clears it.
                frequencyChanged = (frequency != value);
                frequency = value;
            }
        }

        public bool FrequencyChanged
        {
            set { frequencyChanged = value; }
            get { return frequencyChanged; }
        }

        public void AddBearing(Bearing b)
        {
            List<Bearing> listBearings;

            // A list per GeoSourceID is created on the first bearing from that source.
            if (!bearingDictionary.TryGetValue(b.GeoSourceID, out listBearings))
            {
                listBearings = new List<Bearing>();
                bearingDictionary.Add(b.GeoSourceID, listBearings);
            }

            listBearings.Add(b);

            List<Bearing> delBearings = new List<Bearing>();

            foreach (Bearing oldBearing in listBearings)
            {
                // Age is measured against the new bearing's timestamp, not the clock, e.g. a new
                // bearing at 12 s drops one at 1 s (11 > 10) and keeps one at 2 s (exactly 10).
                if (b.LocalTimeStamp - oldBearing.LocalTimeStamp > TimeSpan.FromSeconds(maxAgeOfBearings))
                    delBearings.Add(oldBearing);
            }

            // Removed in a separate loop because the list cannot change while it is being
            // enumerated.
            foreach (Bearing delBearing in delBearings)
            {
                listBearings.Remove(delBearing);
            }
        }

        public List<XElement> GetBearingXMLList()
        {
            List<XElement> xElements = new List<XElement>();

            // One site element is made per source, even when its list is already empty.
            foreach(KeyValuePair<Guid, List<Bearing>> sBearings in bearingDictionary)
            {
                XElement xSite = new XElement("site", 
                    new XAttribute("siteid", sBearings.Key.ToString()));

                foreach(Bearing b in sBearings.Value)
                {
                    // Frequency is written as an integer, e.g. 145.5 becomes 145500000.
                    long intFreq = (long)Math.Round(b.Frequency * 1.0E+06, MidpointRounding.AwayFromZero);

                    XElement xBearing = new XElement("bearing",
                        new XAttribute("time", b.LocalTimeStamp),
                        new XElement("value", b.Value),
                        new XElement("frequency", intFreq),
                        new XElement("location", new XAttribute("latitude", b.Location.latitude.Value),
                                                 new XAttribute("longitude", b.Location.longitude.Value)));

                    xSite.Add(xBearing);
                }

                xElements.Add(xSite);

                // Clear out the bearings since we've stored them in the XML.
                sBearings.Value.Clear();
            }                
            return xElements;
        }
    }

    /// <summary>
    /// Holds a map image and its upper-left and lower-right corner locations.
    /// </summary>
    public class MapDescription
    {
        public GeographicalLocation UpperLeft { get; set; }
        public GeographicalLocation LowerRight { get; set; }
        public System.Drawing.Image MapImage { get; set; }
    }

    /// <summary>
    /// Carries the client state whose frequency or collect flag changed.
    /// </summary>
    public class RemoteIPControlEventArgs : EventArgs
    {
        public ClientDataRemote ClientData { get; set; }
    }
}
