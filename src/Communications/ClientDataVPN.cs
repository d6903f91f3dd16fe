using SocketTools;

namespace SolmeRix.Communications
{
    /// <summary>
    /// Per-session client data that keeps the queue of messages received from that remote site.
    /// </summary>
    public class ClientDataVPN:ClientData
    {
        /// <summary>
        /// Name lower-case and unit not stated by the code.
        /// </summary>
        public double frequency {get; set;}
        
        public ClientDataVPN() : base()
        {
        }
    }
}
