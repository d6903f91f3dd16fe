/*
 * Extends the base client record with a settable frequency value.
 */
using SocketTools;

namespace SolmeRix.Communications
{
    public class ClientDataVPN:ClientData
    {
        public double Frequency {get; set;}
        
        public ClientDataVPN() : base()
        {
        }
    }
}
