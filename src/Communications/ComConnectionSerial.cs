/*
 * Serial-port transport for the connection framework. ComConnectionSerial passes its encoder and
 * decoder types to ComConnection and implements the Connect, Send, Receive and cleanup overrides
 * over one System.IO.Ports.SerialPort. Port name, baud rate and stop bits live in fields and reach
 * the port through one private setter, which reopens the port when the name changes.
 * ComConnectionRadioModemTT is the same transport preset to 9600 baud with the RadioModemTT
 * encoder and decoder, and SerialPortParameters is a separate serializable settings holder.
 */
using System;
using System.IO.Ports;

namespace SolmeRix.Communications
{
    public class ComConnectionRadioModemTT : ComConnectionSerial
    {
        /// <summary>
        /// Setting BaudRate runs the parameter setter with the default name, so this creates an
        /// unopened SerialPort on COM1 at 9600 baud.
        /// </summary>
        public ComConnectionRadioModemTT()
            : base(STEncoder.EncoderType.RadioModemTT, STDecoder.DecoderType.RadioModemTT)
        {
            BaudRate = 9600;
        }

        public ComConnectionRadioModemTT(string portName)
            : base(STEncoder.EncoderType.RadioModemTT, STDecoder.DecoderType.RadioModemTT)
        {
            // PortName runs first and creates an unopened port at the inherited 4800 baud. The
            // BaudRate assignment then finds the same name and only changes the rate. An empty
            // name is ignored, which leaves no port object until Connect.
            PortName = portName;
            BaudRate = 9600;
        }
    }

    [Serializable]
    public class SerialPortParameters
    {
        /// <summary>
        /// Unlike PARITY, these numbers do not match System.IO.Ports.StopBits, where One is 1 and
        /// OnePointFive is 3, so a plain cast between the two enums changes the meaning.
        /// </summary>
        public enum STOP_BITS
        {
            /// <summary>
            /// ONE = 0
            /// </summary>
            ONE = 0,
            /// <summary>
            /// ONEPT5 = 1
            /// </summary>
            ONEPT5 = 1,
            /// <summary>
            /// TWO = 2
            /// </summary>
            TWO = 2
        };

        public enum PARITY
        {
            /// <summary>
            /// NONE = 0
            /// </summary>
            NONE = 0,//same as Parity.None
            /// <summary>
            /// ODD = 1
            /// </summary>
            ODD = 1,//same as Parity.Odd
            /// <summary>
            /// EVEN = 2
            /// </summary>
            EVEN = 2,//same as Parity.Even
            /// <summary>
            /// MARK = 3
            /// </summary>
            MARK = 3,//same as Parity.Mark
            /// <summary>
            /// SPACE = 4
            /// </summary>
            SPACE = 4//same as Parity.Space
        };

        private int baudRate = 4800;
        private STOP_BITS stopBits = STOP_BITS.ONE;
        private PARITY parity = PARITY.NONE;
        private int dataBits = 8;
        private string comPortName = String.Empty;


        public SerialPortParameters(int baudRate, int dataBits, STOP_BITS stopBits, PARITY parity)
        {
            this.baudRate = baudRate;
            this.dataBits = dataBits;
            this.stopBits = stopBits;
            this.parity = parity;
        }


        /// <summary>
        /// Keeps the field defaults: 4800 baud, 8 data bits, one stop bit, no parity and an empty
        /// port name.
        /// </summary>
        public SerialPortParameters()
        {
            
        }

        public int BaudRate
        {
            get { return baudRate; }
            set { baudRate = value; }
        }

        public STOP_BITS StopBits
        {
            get { return stopBits; }
            set { stopBits = value; }
        }

        public PARITY Parity
        {
            get { return parity; }
            set { parity = value; }
        }

        public int DataBits
        {
            get { return dataBits; }
            set { dataBits = value; }
        }

        public string ComPortName
        {
            get { return comPortName; }
            set { comPortName = value; }
        }
    }

    public class ComConnectionSerial : ComConnection
    {
        private String portName = "COM1";
        private SerialPort comPort;
        private int baudRate = 4800;
        private StopBits stopBits = StopBits.One;

        public String PortName
        {
            get { return portName; }
            set { SetSerialParameters(value, baudRate); }
        }

        public int BaudRate
        {
            get { return baudRate; }
            set { SetSerialParameters(portName, value); }
        }

        public StopBits StopBits
        {
            get { return stopBits; }
            set { SetSerialParameters(portName, baudRate, value); }
        }

        public ComConnectionSerial(STEncoder.EncoderType encoderType, STDecoder.DecoderType decoderType)
            : base(encoderType, decoderType)
        {
        }

       

        /// <summary>
        /// A null or empty name turns the whole call into a no-op, so the baud and stop-bit values
        /// are dropped too. With no port yet, one is created closed. With the same name, the rate
        /// and stop bits change on the existing port. A new name renames the port and reconnects.
        /// </summary>
        private void SetSerialParameters(String portName, int baudRate, StopBits stopBits)
        {
            if (!String.IsNullOrEmpty(portName))
            {
                this.baudRate = baudRate;
                this.portName = portName;
                this.stopBits = stopBits;
                if (comPort == null)
                {
                    comPort = new SerialPort(portName, baudRate);
                    comPort.StopBits = stopBits;
                    return;
                }
                if (comPort.PortName == portName)
                {
                    comPort.BaudRate = baudRate;
                    comPort.StopBits = stopBits;
                    return;
                }
                // SerialPort refuses a PortName change while open, so the port is disconnected
                // first. Connect below then runs whether or not the port was open before.
                if (comPort.IsOpen)
                {
                    Disconnect(false);
                }
                comPort.PortName = portName;
                comPort.BaudRate = baudRate;
                comPort.StopBits = stopBits;
                Connect();
            }
        }


        public void SetSerialParameters(String portName, int baudRate)
        {
            this.SetSerialParameters(portName, baudRate, this.stopBits);
        }

        /// <summary>
        /// Opens only when the base class allows it, taking baud rate and name from the fields and
        /// raising DTR before Open. Any exception is logged, reported through OnConnectionTimedOut
        /// and returned as false.
        /// </summary>
        public override bool Connect()
        {

            if (base.Connect())
            {
                try
                {
                    if (comPort == null)
                        comPort = new SerialPort();
                    comPort.BaudRate = baudRate;
                    comPort.PortName = portName;
                    comPort.DtrEnable = true;
                    comPort.Open();
                    OnConnectionMade();
                    return true;
                }
                catch (Exception e)
                {
                    Console.WriteLine("Exception when trying to connect to serial port");
                    Logging.ExceptionLogger.LogException(e);
                    OnConnectionTimedOut();
                    return false;
                }
            }
            return false;
        }

        public override bool Connect(String name)
        {
            if (base.Connect(name))
            {
                // Writes the field directly rather than through the PortName setter, so nothing
                // reopens here; Connect() applies the name.
                portName = name;
                return Connect();
            }
            return false;
        }



        /// <summary>
        /// A synchronous write of the whole frame. It needs a port object, which a setter or
        /// Connect creates.
        /// </summary>
        protected override bool Send(byte[] data)
        {
            comPort.Write(data, 0, data.Length);
            return true;
        }

        /// <summary>
        /// Non-blocking poll. It reads exactly the bytes waiting at that moment into a new array.
        /// When nothing is waiting, rcvBytes is left untouched.
        /// </summary>
        protected override bool Receive(ref byte[] rcvBytes)
        {
            int bytes = comPort.BytesToRead;
            if (bytes > 0)
            {
                rcvBytes = new Byte[bytes];
                comPort.Read(rcvBytes, 0, bytes);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Closes the port before the base class runs its own cleanup.
        /// </summary>
        protected override void CleanupThread()
        {
            comPort.Close();
            base.CleanupThread();
        }
    }
}
