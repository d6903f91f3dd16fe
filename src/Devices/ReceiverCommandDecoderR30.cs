using SolmeRix.Communications;

namespace SolmeRix.Devices
{
    /// <summary>
    /// Decodes received commands for the IC-R30
    /// </summary>
    public class ReceiverCommandDecoderR30 : ReceiverCommandDecoderR9500
    {
        #region [ ReceiverCommandDecoderR9500 Members ]
        /// <summary>
        /// Decode the R30 command and set the state of the receiver class accordingly.
        /// </summary>
        public override bool DecodeCommand(byte[] rcvdBytes)
        {
            // An empty array throws here, because index 0 is read without a length check.
            if (rcvdBytes[0] == DecoderCIV.OK)   // R30 returns an OK (FB) on items such as squelch level
            {
                // FB is reported as handled without changing any receiver state.
                return true;
            }
            return base.DecodeCommand(rcvdBytes);	// Pass to R9500 decoder	
        }
        #endregion
    }
}
