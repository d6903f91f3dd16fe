/*
 * Serial link preset that pairs the RemoteComputer encoder with the RadioModemST decoder at 9600
 * baud, optionally on a given port name.
 */
namespace SolmeRix.Communications
{
    public class ComConnectionRadioModemST : ComConnectionSerial
    {
        public ComConnectionRadioModemST() : base(STEncoder.EncoderType.RemoteComputer, STDecoder.DecoderType.RadioModemST)
        {
            this.BaudRate = 9600;
        }

        public ComConnectionRadioModemST(string portName) : base(STEncoder.EncoderType.RemoteComputer, STDecoder.DecoderType.RadioModemST)
        {
            this.PortName = portName;
            this.BaudRate = 9600;
        }
    }
}
