/*
 * Serializable settings record naming a connection's type, target, port number, URL and serial
 * port options.
 */
using System;

namespace SolmeRix.Communications
{
    [Serializable]
    public class ComConnectionParameters
    {
        public ComConnection.ConnectionType Type { get; set; }
        public string PortName { get; set; } //serial=port TCP/UDP = IPAddress, sim = path\textfilename
        public int PortNumber { get; set; } //serial=0 udp/tcp=port #, else 0
        public string URLName { get; set; }
        public SerialPortParameters serialPortParameters { get; set; }       
    }
}
