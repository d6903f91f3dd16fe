using System;

namespace SolmeRix.Devices
{
    /// <summary>
    /// Event Argument class for Pass Frequency
    /// </summary>
    public class PassFrequencyEventArgs: EventArgs
    {
        /// <summary>
        /// Bank of the pass frequency
        /// </summary>
        public int Bank { get; set; }

        /// <summary>
        /// Channel of the pass frequency
        /// </summary>
        public int Channel { get; set; }

        /// <summary>
        /// Frequency of the pass
        /// </summary>
        public double Frequency { get; set; }
    }
}
