using System;

namespace SolmeRix.Devices
{
    /// <summary>
    /// Event arguments for delivery search bank information
    /// </summary>
    public class SearchBankEventArgs: EventArgs
    {
        /// <summary>
        /// Bank of the search
        /// </summary>
        public int Bank { get; set; }
        
        /// <summary>
        /// Lower Frequency in the search
        /// </summary>
        public double LowerFrequency { get; set; }

        /// <summary>
        /// Upper Frequency in the search
        /// </summary>
        public double UpperFrequency { get; set; }

        /// <summary>
        /// Step Size of the search
        /// </summary>
        public double StepSize { get; set; }

        /// <summary>
        /// Name of the search
        /// </summary>
        public string Name { get; set; }
    }
}
