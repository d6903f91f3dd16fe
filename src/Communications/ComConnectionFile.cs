using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;

namespace SolmeRix.Communications
{
    /// <summary>
    /// ComConnectionFile handles almost all direct interfacing with the
    /// connected GeoSource.  It acts as both a StringBuilder (for turning incoming
    /// data into text), and a connector to other parts of the Application.
    /// Because this Connection object is derived from a ComConnection abstract,
    /// it provides a general interface to all types of serial connections.
    /// This ComConnectionFile specialization provides data to the ConnectionMaker by reading
    /// from a NMEA simulation file.
    /// </summary>
    class ComConnectionFile : ComConnection
    {
        // For reading from an NMEA Simulation file
        private string bearingSendString;// paired with bearingTimer
        private string locationSendString;
        private string headingSendString;
        private Timer bearingTimer;
        private Timer locationTimer;
        private Timer headingTimer;
        private string fileName;
        private List<string> bearingStrings = new List<string>(); //read from file
        private List<string> locationStrings = new List<string>(); // read from file
        private List<string> headingStrings = new List<string>(); //read from file
        private int bearingIndex = -1;
        private int headingIndex = -1;
        private int locationIndex = -1;

        /// <summary>
        /// ComConnectionFile is an STCom encapsulated type of file connection object. It is 
        /// used to provide data to various GeoSource objects.  It provides an easily observable
        /// "Produce-Consume" model for data array inputs and outputs.
        /// 
        /// ComConnectionFile uses the default SimText STEncoder/STDecoder
        /// for it's connection.
        /// </summary>
        public ComConnectionFile()
            : base(STEncoder.EncoderType.SimText, STDecoder.DecoderType.SimText)
        {
            // see CheckBearing() for explanation of timers
            headingTimer = new Timer(new TimerCallback(CheckHeading), null, Timeout.Infinite, Timeout.Infinite);
            bearingTimer = new Timer(new TimerCallback(CheckBearing), null, Timeout.Infinite, Timeout.Infinite);
            locationTimer = new Timer(new TimerCallback(CheckLocation), null, Timeout.Infinite, Timeout.Infinite);
        }

        // The next timer mimics asynchronous receipt of bearings, heading, and location from GeoSource
        // bearingTimer initialized to fire every 500 ms
        private void CheckBearing(Object stateInfo)
        {
            // send bearing when present and not being processed
            // i.e. !string.IsNullOrEmpty(bearingSendString)
            // get next string from the string list if there is one
            if (string.IsNullOrEmpty(bearingSendString))
            {
                // Throws if the list is empty; Connect starts this timer only when bearing strings
                // were read.
                bearingSendString = bearingStrings[++bearingIndex]; // send next bearing string from file
            }

            // After the last line, the index resets so that playback loops back to the first line.
            if (bearingIndex + 1 >= bearingStrings.Count)
            {// reached the maximum number of simulated bearings
                bearingIndex = -1; // reset
            }
        }

        private void CheckHeading(Object stateInfo)
        {
            if (string.IsNullOrEmpty(headingSendString) && headingStrings.Count > 0)
            {
                headingSendString = headingStrings[++headingIndex]; // send next heading string from file
            }
            if (headingIndex + 1 >= headingStrings.Count)
            {// reached the maximum number of simulated headings
                headingIndex = -1; // reset
            }
        }

        private void CheckLocation(Object stateInfo)
        {
            if (string.IsNullOrEmpty(locationSendString) && locationStrings.Count > 0)
            {
                locationSendString = locationStrings[++locationIndex]; // send next location string from file
            }
            if (locationIndex + 1 >= locationStrings.Count)
            {// reached the maximum number of simulated locations
                locationIndex = -1;// reset
            }
        }

        public string FileName
        {
            get
            {
                return fileName;
            }
            set
            {
                fileName = value;
            }
        }
        // This simulation Connection will connect if the file named by FileName holds bearing strings
        public override bool Connect()
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
                return false;
            // A new connect plays the file afresh, without the lines of an earlier one.
            bearingStrings.Clear();
            locationStrings.Clear();
            headingStrings.Clear();
            bearingIndex = headingIndex = locationIndex = -1;
            StreamReader sR = new StreamReader(fileName);
            string fileString = sR.ReadLine();
            // Reading stops at the first blank line, so lines after it are ignored.
            while (!string.IsNullOrEmpty(fileString))
            {
                // One line can match several categories and is then added to every list it
                // matches.
                if (fileString.Contains("Bearing"))
                    bearingStrings.Add(fileString); // add all bearing strings to it's list object
                if (fileString.Contains("GPGGA"))
                    locationStrings.Add(fileString);// add all location strings as well
                if (fileString.Contains("GPVTG"))
                    headingStrings.Add(fileString);// add all heading strings as well 
                fileString = sR.ReadLine();
            }
            sR.Close();
            if (bearingStrings.Count > 0) // should be more strings
            {
                // The different periods and start offsets stagger the three streams. Heading and
                // location play only if bearing lines exist.
                bearingTimer.Change(500, 500); //Timer will start at 500 ms after and every 500 ms after that.
                headingTimer.Change(600, 1000);
                locationTimer.Change(550, 1000);
                OnConnectionMade();// File has been found so simulation is ready to go
                return true;
            }
            else
                return false; // can't find simulation file
        }

        protected override bool Send(byte[] data)
        {
            return true;
        }

        protected override bool Receive(ref byte[] data)
        {
            // Checked in priority order, bearing then location then heading; each call returns at
            // most one line, ended with the carriage return that the text decoder completes on.
            if (!string.IsNullOrEmpty(bearingSendString))
            {
                data = System.Text.Encoding.ASCII.GetBytes(bearingSendString + "\r");
                bearingSendString = null; // no more until bearingTimer fires
                return true;
            }
            if (!string.IsNullOrEmpty(locationSendString))
            {
                data = System.Text.Encoding.ASCII.GetBytes(locationSendString + "\r");
                locationSendString = null;
                return true;
            }
            if (!string.IsNullOrEmpty(headingSendString))
            {
                data = System.Text.Encoding.ASCII.GetBytes(headingSendString + "\r");
                headingSendString = null;
                return true;
            }
            return false;
        }

        protected override void OnThreadStopped(System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            base.OnThreadStopped(e);
            // Stops the timers after the base class has handled the stop; the string lists and
            // indexes are kept as they are.
            bearingTimer.Change(Timeout.Infinite, Timeout.Infinite);
            headingTimer.Change(Timeout.Infinite, Timeout.Infinite);
            locationTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }
}
