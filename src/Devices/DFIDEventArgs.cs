/*
 * Carries a direction-finder identifier as the payload of an event.
 */
using System;

namespace SolmeRix.Devices
{
    public class DFIDEventArgs : EventArgs
    {
        public DFIdentifyControl.DFIdentifier dfIdentifier { get; set; }


    }

}
