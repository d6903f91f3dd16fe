using System;

namespace SolmeRix.Devices
{
    /// <summary>
    /// Event data of RadioModemMaster.UpdateReceived: the station whose data just arrived.
    /// </summary>
    public class RadioModemUpdateEventArgs : EventArgs
    {
        private int id;

        /// <summary>
        /// Network number of the station that sent the data.
        /// </summary>
        public int Id
        {
            get { return id; }
        }

        public RadioModemUpdateEventArgs(int id)
        {
            this.id = id;
        }
    }
}
