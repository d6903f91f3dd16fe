namespace SolmeRix.Communications
{
    /// <summary>
    /// Message type in byte 0 of the data of an ST radio-modem frame (the byte the remote encoder
    /// sends first and the RadioModemST decoder hands back first).
    /// </summary>
    public enum STRadioModemMessages : byte
    {
        /// <summary>
        /// Master to all slaves: start of a sync period; each slave answers in its own slot.
        /// </summary>
        SYNC = 0x10,
        /// <summary>
        /// Slave to master: station number, heading and position of a slave joining the network.
        /// </summary>
        REGISTER = 0x11,
        /// <summary>
        /// Slave to master: heading, position, frequency, bearings and text of one sync period.
        /// </summary>
        SLAVE_DATA = 0x12,
        /// <summary>
        /// Master to slave: byte 1 the slave's station number (0 = all), byte 2 the text length,
        /// the text from byte 3.
        /// </summary>
        TEXT_MAS_TO_SLAVE = 0x13
    }
}
