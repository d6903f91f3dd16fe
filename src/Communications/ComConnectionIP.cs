/*
 * Carries the ComConnection worker over a SocketTools SocketWrench socket. The socket is created
 * and initialized in the constructor through the virtual PrepareSocket, which the TCP and UDP
 * subclasses extend to pick the protocol. When the worker starts, the socket is attached to the
 * worker thread and made blocking. After the worker stops, it is attached on the completion
 * thread, made non-blocking and disposed if the last Disconnect asked for it. The base IP Send and
 * Receive just return true, and the TCP and UDP overrides do the socket Write and Read only after
 * that check.
 */
using System;
using System.ComponentModel;
using SocketTools;
using System.Windows;


namespace SolmeRix.Communications
{
    public class ComConnectionIP:ComConnection
    {
        /// <summary>
        /// Assigned during base construction through PrepareSocket, so a subclass override runs
        /// before the subclass constructor body.
        /// </summary>
        protected SocketWrench socket;
        /// <summary>
        /// The numeric address passed to or resolved by SetIPParameters; empty if resolution
        /// failed.
        /// </summary>
        string ipHostAddress;

        public string HostName
        { get { if (socket != null) return socket.HostName; return String.Empty; } }

        public string HostAddress
        { get { if (socket != null) return ipHostAddress; return String.Empty; } }

        public ComConnectionIP(STEncoder.EncoderType encoderType, STDecoder.DecoderType decoderType)
            : base(encoderType, decoderType) 
        {
            PrepareSocket();
         }

        public override void Disconnect(bool delOnClose)
        {
            // The base call runs first, so deleteOnClose is stored and cancellation is requested
            // before IsBusy is checked; with no worker started, the socket is disposed at once.
            base.Disconnect(delOnClose);
            // With a worker running, the socket is disposed once it has drained the send queue
            // and stopped (OnThreadStopped).
            if (delOnClose && (comThread == null || !comThread.IsBusy))
                socket.Dispose();
        }

        #region blocking methods overload to use different socket protocols
        protected virtual void PrepareSocket()
        {
            socket = new SocketWrench();
            // A failed Initialize is only written to the console, and construction carries on with
            // that socket.
            if (!socket.Initialize("YOUR-SOCKETTOOLS-RUNTIME-KEY"))
            {
                System.Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.ff ") + "Socket failed to initialize");
                System.Console.WriteLine(socket.LastErrorString);
            }
            socket.Blocking = false;
        }        

        /// <summary>
        /// Runs on the worker thread. Neither subclass overrides it, so TCP and UDP sockets both
        /// become blocking here.
        /// </summary>
        protected override void InitializeThread()
        {
            base.InitializeThread();
            socket.AttachThread();
            socket.Blocking = true;
        }

        protected override bool Send(byte[] data)
        {
            return true; // socket.Write() is sub-class overloaded
        }

        protected override bool Receive(ref byte[] data)
        {
            return true; // socket.Read() is sub-class overloaded
        }

        /// <summary>
        /// Runs where RunWorkerCompleted is raised, after ConnectionClosed. LastError is cleared
        /// after any error has been logged, and the socket returns to non-blocking mode.
        /// </summary>
        protected override void OnThreadStopped(RunWorkerCompletedEventArgs e)
        {
            base.OnThreadStopped(e);
            socket.AttachThread();
            if (e.Error != null)
            {
                System.Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.ff ") + "IP communications thread stopped");
                System.Console.WriteLine("Socket protocol is " + socket.Protocol.ToString());
                System.Console.WriteLine("Thread error = " + e.Error.Message);
                System.Console.WriteLine("Socket error = " + socket.LastErrorString);
            } //something went wrong close the connection
            socket.LastError = 0;
            socket.Blocking = false;
            if (deleteOnClose)
                socket.Dispose();
        }



        #endregion
        /// <summary>
        /// The address path is taken only for exactly four dot-separated parts that all parse as
        /// int. The parts are not range-checked, so any four integers take it, while any other part
        /// count or any non-numeric part is treated as a host name.
        /// </summary>
        public void SetIPParameters(string ipAddress, int ipPort)
        {
            // had issues with socket calling gethostbyname if it got an IP address
            bool isIPAddress = true;
            string[] components = ipAddress.Split('.');
            if (components.Length == 4)
            {
                foreach (string s in components)
                {
                    int val = 0;
                    if (!(int.TryParse(s, out val)))
                    {
                        isIPAddress = false;
                        break;
                    }
                }
            }
            else
                isIPAddress = false;


            if (isIPAddress)
            {
                socket.HostAddress = ipAddress;
                ipHostAddress = ipAddress;
            }
            else // assume its a DNS name
            {
                socket.HostName = ipAddress;
                // A failed lookup leaves HostAddress empty while socket.HostName keeps the name.
                if (!socket.Resolve(ipAddress, ref ipHostAddress))
                    ipHostAddress = String.Empty;
            }
            // Stored on the socket, where the parameterless UDP Connect reads it back.
            socket.RemotePort = ipPort;
        }
    }

    public class ComConnectionIPTCP: ComConnectionIP
    {
        //  ip/port addressing is handled in base connection; TCP sub-class knows about local options
        protected string localIPAddress;
        protected string externalAddress;
        public string LocalIPAddress 
        { get { if (socket != null) return localIPAddress; return String.Empty; } }

        /// <summary>
        /// Falls back to socket.ExternalAddress while the field is null or empty.
        /// </summary>
        public string ExternalAddress
        {
            get { if (socket != null)
                if (String.IsNullOrEmpty(externalAddress))
                    return socket.ExternalAddress;
                else
                    return externalAddress;
            return String.Empty; }
        }

        public ComConnectionIPTCP(STEncoder.EncoderType encoderType, STDecoder.DecoderType decoderType):base(encoderType, decoderType){ }


        protected override void PrepareSocket()
        {
            base.PrepareSocket();
            socket.Protocol = SocketWrench.SocketProtocol.SocketProtocolTcp;
        }

        protected override bool Send(byte[] data)
        {
            // The base check always passes, and the result of Write is not checked.
            if (base.Send(data))
            {
                socket.Write(data);
                return true;
            }
            return false;
        }       

        /// <summary>
        /// Reads up to 2048 bytes and trims the array to the count, so 300 bytes read gives a
        /// 300-byte array. A count of 0 or -1 throws, which ends the worker and closes with reason
        /// ERROR. When nothing is readable it returns false, and the loop polls again 10 ms later.
        /// </summary>
        protected override bool Receive(ref byte[] data)
        {
            if (base.Receive(ref data))
            {
                if (socket.IsReadable)
                {
                    data = new byte[2048];
                    int byteCount = socket.Read(data); // returns 0 if disconnected by the host; -1 if error occurs
                    if (byteCount == -1)
                        throw new Exception(socket.LastErrorString);
                    if (byteCount == 0)
                        throw new Exception("Socket was closed by the host");
                    
                    Array.Resize(ref data, byteCount);
                    return true;
                }
                else
                    return false; // socket has no data to read
            }
            return false; // base calls abstract class that fails until sub-classed
        }

        #region thread events
        /// <summary>
        /// Runs on the worker thread only after a normal loop exit; the socket is disconnected
        /// before the decoder handler is removed.
        /// </summary>
        protected override void CleanupThread()
        {
            socket.Disconnect();
            base.CleanupThread();
        }
        #endregion
    }

    public class ComConnectionIPUDP : ComConnectionIP
    {
        #region constructors
        public ComConnectionIPUDP(STEncoder.EncoderType encoderType, STDecoder.DecoderType decoderType)
            : base(encoderType, decoderType)
        {
        }
        #endregion


        #region blocking methods
        protected override void PrepareSocket()
        {
            base.PrepareSocket();
            socket.Protocol = SocketWrench.SocketProtocol.SocketProtocolUdp;
            socket.Blocking = false;
        }

        protected override bool Send(byte[] data)
        {
            if (base.Send(data))
            {
                socket.Write(data);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads into a 4096-byte buffer trimmed to the count. Unlike TCP, a read of 0 bytes
        /// returns false instead of closing the link; only -1 throws.
        /// </summary>
        protected override bool Receive(ref byte[] data)
        {
            
            if (base.Receive(ref data))
            {
                if (socket.IsReadable)
                {
                    data = new byte[4096];
                    int byteCount = socket.Read(data);
                    if (byteCount == -1)
                        throw new Exception(socket.LastErrorString);
                    else if (byteCount > 0)
                    {
                        Array.Resize(ref data, byteCount);
                        return true;
                    }

                    
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Connects on the port given to SetIPParameters, as the sites call it.
        /// </summary>
        public override bool Connect()
        {
            // HostAddress is empty when resolution failed in SetIPParameters.
            return Connect(HostAddress, socket.RemotePort);
        }

        /// <summary>
        /// Binds on all local interfaces using the same port number as the remote port, then starts
        /// the worker. Nothing is bound or started if the base Connect's 10-second wait for Idle
        /// fails.
        /// </summary>
        public override bool Connect(string name, int port)
        {
            if (base.Connect(name, port))
            {
                socket.Bind("0.0.0.0", port);
                OnConnectionMade(); // inherited base class thread controller
                return true;
            }

            return false;
        }

        #endregion
    }
} //ns SolmeRix.Communications
