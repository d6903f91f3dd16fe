/*
 * Wraps one accepted TCP client connection for the server: StartSession accepts a pending
 * connection on the handle it is given, records the local and external addresses, raises
 * ClientConnectionMade and then runs OnConnectionMade. A failed accept raises ErrorOnAccept, logs
 * the peer and returns false. When the session's worker thread stops, ClientIsDisconnecting is
 * raised and then the socket is disconnected.
 */
using System;
using SocketTools;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using SolmeRix.Logging;

namespace SolmeRix.Communications
{
    public class ComConnectionIPTCPServerSession : ComConnectionIPTCP
    {
        /// <summary>
        /// Holds the handle passed to StartSession; the server's accept loop passes its listening
        /// socket's handle, which Accept takes the pending connection from.
        /// </summary>
        public int handle;

        public event EventHandler<SessionEventArgs> ClientConnectionMade;
        public event EventHandler<SessionEventArgs> ErrorOnAccept;
        public event EventHandler<SessionEventArgs> ClientIsDisconnecting;

        public ComConnectionIPTCPServerSession (STEncoder.EncoderType encoderType, STDecoder.DecoderType decoderType) : base(encoderType, decoderType)
        {
        }

        protected override void PrepareSocket()
        {
            base.PrepareSocket();

            // Change the protocol of the socket to HighLevelByteStream to prevent .NET from converting to strings.

            socket.Protocol = SocketWrench.SocketProtocol.HighLevelByteStream;
            socket.Timeout = int.MaxValue; // Let's be sure to wait until the next packet arrives if we are connected.
        }

        public bool StartSession(int handle)
        {
            this.handle = handle;
            // On a failed accept the addresses are not read and ClientConnectionMade never fires
            // for this session.
            if (!socket.Accept(this.handle))
            {
                if (this.ErrorOnAccept != null)
                    ErrorOnAccept(this,  new SessionEventArgs() { Socket = socket });

                RemoteLogger.remoteLogger.Log("Error on accept + " + socket.PeerAddress + "\r\n");
                return false;
            }                

            this.localIPAddress = socket.LocalAddress;
            this.externalAddress = socket.ExternalAddress;

            if (this.ClientConnectionMade != null)
                ClientConnectionMade(this, new SessionEventArgs() { Socket = this.socket });

            // Handlers of ClientConnectionMade see the session before OnConnectionMade runs.
            this.OnConnectionMade();
            return true;
        }

        protected override void OnThreadStopped(RunWorkerCompletedEventArgs e)
        {
            // The socket is attached to the thread running this handler before it is used here.
            socket.AttachThread();

            if (ClientIsDisconnecting != null)
                ClientIsDisconnecting(this, new SessionEventArgs() { Socket = socket });

            // Disconnect comes after the event, so handlers can still read the socket.
            socket.Disconnect();
        }
    }

    public class SessionEventArgs: EventArgs
    {
        public SocketWrench Socket { get; set; }
    }
}
