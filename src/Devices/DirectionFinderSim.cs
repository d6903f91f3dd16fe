/*
 * Simulates a direction finder over a ComConnection: incoming messages are read as comma-separated
 * ASCII text and turned into bearing and S-meter values, while every setting, calibration and
 * reset override in this class does nothing.
 */
using System;
using System.Linq;
using System.Text;
using SolmeRix.Communications;
using SolmeRix.Data;

namespace SolmeRix.Devices
{
    class DirectionFinderSim : DirectionFinder
    {
        public DirectionFinderSim(ComConnection com)
            : base(com)
        {
        }

        /// <summary>
        /// Runs the base handler first, then looks for "Bearing" anywhere in the text; field 1 is
        /// parsed as the bearing and field 2 as the S-meter, and too few fields or a non-numeric
        /// field makes the indexing or Parse throw.
        /// </summary>
        protected override void OnMessageReceived(MessageEventArgs e)
        {
            base.OnMessageReceived (e);
            string rcvdData = Encoding.ASCII.GetString(e.Message.Data);
            if (rcvdData.Contains("Bearing"))
            {
                string[] bearingSplit = rcvdData.Split(new char[] { ',' });
                bearing = double.Parse(bearingSplit[1].Trim());

                // Only a positive bearing updates sMeter and raises the bearing event; a bearing
                // of 0 or below is still stored but no event fires. For example "Bearing,123.5,42"
                // gives bearing 123.5 and sMeter 42.
                if (bearing > 0)
                {
                    sMeter = int.Parse(bearingSplit[2].Trim());
                    OnBearingReceived();   
                }
            }
        }

        protected override void SetReceiver(Receiver.ReceiverType type)
        {
            return;
        }

        public override void SetFactoryDefaults()
        {
            return;
        }

        public override void ResetProcessor()
        {
            return;
        }

        public override void SetSerialPortParameters(int port, SerialPortParameters parms)
        {
            return;    
        }

        public override void CalBearing(double value)
        {
            return;
        }

        public override void CalSMeter(int value)
        {
            return;
        }

        protected override void SetAntenna(DirectionFinder.ANTENNA ant)
        {
            ;
        }

        protected override void SetAttenuator(bool atten)
        {
            return;
        }

        protected override void SetAverages(int averages)
        {
     
        }

        protected override void SetMode(DirectionFinder.DF_MODE mode)
        {
            ;
        }

        protected override void SetGatePulseWidth(int width)
        {
        }
    }
}
