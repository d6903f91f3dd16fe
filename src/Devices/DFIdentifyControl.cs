using System.Windows.Forms;

namespace SolmeRix.Devices
{
    /// <summary>
    /// Control that identifies the direction-finding units on a link.
    /// </summary>
    public class DFIdentifyControl : UserControl
    {
        /// <summary>
        /// The identifier of one direction-finding unit.
        /// </summary>
        public class DFIdentifier
        {
        }
    }
}
