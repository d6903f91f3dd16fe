// Stand-in for the SocketTools SocketWrench component: a small replacement on System.Net.Sockets
// with only the members the program uses. It does the real socket work; its runtime licence
// check accepts no key.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SocketTools
{
    /// <summary>
    /// One TCP or UDP socket: connects, listens, accepts, binds, reads and writes.
    /// </summary>
    public class SocketWrench
    {
        /// <summary>
        /// The socket protocol; HighLevelByteStream is a TCP byte stream.
        /// </summary>
        public enum SocketProtocol
        {
            SocketProtocolTcp,
            SocketProtocolUdp,
            HighLevelByteStream
        }

        /// <summary>
        /// Error number of a licence key that was not accepted.
        /// </summary>
        const int ErrorInvalidLicense = 10203;

        /// <summary>
        /// Error number of an operation on a socket that is not open.
        /// </summary>
        const int ErrorNotConnected = 10057;

        /// <summary>
        /// Listening sockets by handle, so that Accept on another instance can find them.
        /// </summary>
        static readonly Dictionary<int, Socket> listeners = new Dictionary<int, Socket>();

        Socket socket;
        bool blocking = true;
        int timeout;
        bool keepAlive;
        int lastError;
        string lastErrorString = String.Empty;

        public event EventHandler OnConnect;

        public SocketWrench()
        {
            HostName = String.Empty;
            HostAddress = String.Empty;
        }

        #region properties
        public SocketProtocol Protocol { get; set; }

        public string HostName { get; set; }

        public string HostAddress { get; set; }

        public int RemotePort { get; set; }

        /// <summary>
        /// Blocking mode of reads, writes and accepts.
        /// </summary>
        public bool Blocking
        {
            set
            {
                blocking = value;
                ApplyOptions();
            }
        }

        /// <summary>
        /// Time in milliseconds a blocking read or write waits; 0 waits without limit.
        /// </summary>
        public int Timeout
        {
            set
            {
                timeout = value;
                ApplyOptions();
            }
        }

        public bool KeepAlive
        {
            set
            {
                keepAlive = value;
                ApplyOptions();
            }
        }

        /// <summary>
        /// The last error number; setting it to 0 clears the error.
        /// </summary>
        public int LastError
        {
            set
            {
                lastError = value;
                if (value == 0)
                    lastErrorString = String.Empty;
            }
        }

        public string LastErrorString
        {
            get { return lastErrorString; }
        }

        /// <summary>
        /// An int naming this socket (the system handle), -1 when no socket is open.
        /// </summary>
        public int Handle
        {
            get
            {
                Socket s = socket;
                return s == null ? -1 : s.Handle.ToInt32();
            }
        }

        /// <summary>
        /// True when data is waiting, a connection is waiting to be accepted, or the peer closed.
        /// </summary>
        public bool IsReadable
        {
            get
            {
                Socket s = socket;
                if (s == null)
                    return false;
                try
                {
                    return s.Poll(0, SelectMode.SelectRead);
                }
                catch (Exception e)
                {
                    SetError(e);
                    return false;
                }
            }
        }

        public string PeerAddress
        {
            get
            {
                IPEndPoint ep = EndPoint(true);
                return ep == null ? String.Empty : ep.Address.ToString();
            }
        }

        public int PeerPort
        {
            get
            {
                IPEndPoint ep = EndPoint(true);
                return ep == null ? 0 : ep.Port;
            }
        }

        public string LocalAddress
        {
            get
            {
                IPEndPoint ep = EndPoint(false);
                return ep == null ? String.Empty : ep.Address.ToString();
            }
        }

        /// <summary>
        /// The address others reach this host on; here the local address of the socket.
        /// </summary>
        public string ExternalAddress
        {
            get { return LocalAddress; }
        }
        #endregion

        #region licence
        /// <summary>
        /// The library's runtime licence check. No key is accepted by this stand-in.
        /// </summary>
        public bool Initialize(string runtimeKey)
        {
            lastError = ErrorInvalidLicense;
            lastErrorString = "The runtime licence key was not accepted";
            return false;
        }
        #endregion

        #region methods
        /// <summary>
        /// Looks up the host name; gives its first IPv4 address, false when the lookup fails.
        /// </summary>
        public bool Resolve(string hostName, ref string hostAddress)
        {
            try
            {
                foreach (IPAddress a in Dns.GetHostAddresses(hostName))
                {
                    if (a.AddressFamily == AddressFamily.InterNetwork)
                    {
                        hostAddress = a.ToString();
                        return true;
                    }
                }
                lastError = (int)SocketError.HostNotFound;
                lastErrorString = "No IPv4 address for host " + hostName;
            }
            catch (Exception e)
            {
                SetError(e);
            }
            return false;
        }

        /// <summary>
        /// Starts a TCP connect to HostAddress (or HostName) and RemotePort and returns. OnConnect
        /// is raised on the synchronization context of the calling thread once the connection is
        /// made; a connect that fails raises nothing.
        /// </summary>
        public bool Connect()
        {
            CloseSocket();
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket = s;
            SynchronizationContext context = SynchronizationContext.Current;
            string host = String.IsNullOrEmpty(HostAddress) ? HostName : HostAddress;
            try
            {
                s.BeginConnect(host, RemotePort, ar => Connected(s, context, ar), null);
                return true;
            }
            catch (Exception e)
            {
                SetError(e);
                return false;
            }
        }

        void Connected(Socket s, SynchronizationContext context, IAsyncResult ar)
        {
            try
            {
                s.EndConnect(ar);
            }
            catch (Exception e)
            {
                if (socket == s)
                    SetError(e);
                return;
            }
            if (socket != s)
                return; // closed or replaced meanwhile
            ApplyOptions();
            if (context != null)
                context.Post(state => RaiseConnect(s), null);
            else
                RaiseConnect(s);
        }

        void RaiseConnect(Socket s)
        {
            if (socket == s && OnConnect != null)
                OnConnect(this, EventArgs.Empty);
        }

        /// <summary>
        /// Opens a UDP socket on the local address and port; each read then returns one datagram.
        /// </summary>
        public bool Bind(string localAddress, int localPort)
        {
            CloseSocket();
            try
            {
                Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket = s;
                s.Bind(new IPEndPoint(IPAddress.Parse(localAddress), localPort));
                ApplyOptions();
                return true;
            }
            catch (Exception e)
            {
                SetError(e);
                return false;
            }
        }

        /// <summary>
        /// Opens a TCP socket listening on the local address and port; Handle then names it for
        /// Accept.
        /// </summary>
        public bool Listen(string localAddress, int localPort)
        {
            CloseSocket();
            try
            {
                Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket = s;
                s.Bind(new IPEndPoint(IPAddress.Parse(localAddress), localPort));
                s.Listen((int)SocketOptionName.MaxConnections);
                lock (listeners)
                    listeners[s.Handle.ToInt32()] = s;
                return true;
            }
            catch (Exception e)
            {
                SetError(e);
                return false;
            }
        }

        /// <summary>
        /// Takes the next connection waiting on the listening socket with the given handle,
        /// waiting for one.
        /// </summary>
        public bool Accept(int handle)
        {
            Socket listener;
            lock (listeners)
                listeners.TryGetValue(handle, out listener);
            if (listener == null)
            {
                lastError = ErrorNotConnected;
                lastErrorString = "No listening socket with handle " + handle;
                return false;
            }
            try
            {
                Socket s = listener.Accept();
                CloseSocket();
                socket = s;
                ApplyOptions();
                return true;
            }
            catch (Exception e)
            {
                SetError(e);
                return false;
            }
        }

        /// <summary>
        /// The real library binds a socket to one thread; .NET sockets need no such binding, so
        /// this does nothing.
        /// </summary>
        public void AttachThread()
        {
        }

        /// <summary>
        /// Writes the buffer (UDP: one datagram to HostAddress and RemotePort); gives the bytes
        /// written, -1 on error.
        /// </summary>
        public int Write(byte[] buffer)
        {
            Socket s = socket;
            if (s == null)
                return NotConnected();
            try
            {
                if (s.SocketType == SocketType.Dgram)
                    return s.SendTo(buffer, new IPEndPoint(IPAddress.Parse(HostAddress), RemotePort));
                return s.Send(buffer);
            }
            catch (Exception e)
            {
                SetError(e);
                return -1;
            }
        }

        /// <summary>
        /// Reads into the buffer; gives the bytes read, 0 when the peer closed, -1 on error.
        /// </summary>
        public int Read(byte[] buffer)
        {
            Socket s = socket;
            if (s == null)
                return NotConnected();
            try
            {
                return s.Receive(buffer);
            }
            catch (Exception e)
            {
                SetError(e);
                return -1;
            }
        }

        /// <summary>
        /// Closes the socket.
        /// </summary>
        public bool Disconnect()
        {
            CloseSocket();
            return true;
        }

        public void Dispose()
        {
            CloseSocket();
        }
        #endregion

        #region helpers
        void CloseSocket()
        {
            Socket s = socket;
            socket = null;
            if (s == null)
                return;
            lock (listeners)
            {
                foreach (KeyValuePair<int, Socket> l in listeners)
                {
                    if (l.Value == s)
                    {
                        listeners.Remove(l.Key);
                        break;
                    }
                }
            }
            try
            {
                if (s.Connected)
                    s.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
            }
            s.Close();
        }

        void ApplyOptions()
        {
            Socket s = socket;
            if (s == null)
                return;
            try
            {
                s.Blocking = blocking;
                s.ReceiveTimeout = timeout;
                s.SendTimeout = timeout;
                if (s.SocketType == SocketType.Stream)
                    s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, keepAlive);
            }
            catch (Exception e)
            {
                SetError(e);
            }
        }

        IPEndPoint EndPoint(bool remote)
        {
            Socket s = socket;
            if (s == null)
                return null;
            try
            {
                return (IPEndPoint)(remote ? s.RemoteEndPoint : s.LocalEndPoint);
            }
            catch (Exception)
            {
                return null;
            }
        }

        int NotConnected()
        {
            lastError = ErrorNotConnected;
            lastErrorString = "The socket is not connected";
            return -1;
        }

        void SetError(Exception e)
        {
            SocketException se = e as SocketException;
            lastError = se != null ? se.ErrorCode : -1;
            lastErrorString = e.Message;
        }
        #endregion
    }
}
