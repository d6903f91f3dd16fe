/*
 * Extends the base receiver decoder so that, after the base decode succeeds, an exact "H100" reply
 * also raises R2500IsOff.
 */
using System;
using System.Text;

namespace SolmeRix.Devices 
{
    public class ReceiverCommandDecoderICOM_PCR2500 : ReceiverCommandDecoder
    {
        public event EventHandler R2500IsOff;
        public ReceiverCommandDecoderICOM_PCR2500()
        {

        }

        public override bool DecodeCommand(byte[] rcvdBytes)
        {
            if (base.DecodeCommand(rcvdBytes))
            {
                // Only a reply that is exactly these four ASCII characters matches. The event gets
                // null arguments, and the result is still true.
                if (Encoding.ASCII.GetString(rcvdBytes) == "H100")
                {
                    if (R2500IsOff != null)
                    {
                        R2500IsOff(this, null);
                    }                    
                    return true;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

    }
}
