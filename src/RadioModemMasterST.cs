/*
 * Decodes frames that a radio modem master receives from network stations, using the first byte as
 * the message type. Register frames add a new station number to registeredNetworkNumbers. Slave
 * data frames carry heading, position, frequency, a start time, a list of bearings and an optional
 * text message, which is kept per station. Both accepted frame types record the sender in upDateID
 * and then pass the raw bytes to the base decoder, while short or unknown frames and repeat
 * registrations return false. The wait-for-response and sync timer overrides do nothing here.
 */
using System;
using System.Text;
using System.Timers;
using System.Windows.Forms;
using SolmeRix.Communications;
using SolmeRix.Data;
using SolmeRix.Devices;

using Doppler.DopControls;
using Doppler.GeoConversion;
using SolmeRix.Properties;

namespace SolmeRix
{
    public class RadioModemMasterST : RadioModemMaster
    {
        public RadioModemMasterST(ComConnection connection, int syncTime, ToolStripMLActivityIndicator[] activityIndicators)            
            : base(connection, syncTime, activityIndicators)
        {
            InitializeRadioModemMaster(syncTime);
        }

        /// <summary>
        /// Both timer callbacks return at once, so neither timer triggers any work in this class.
        /// </summary>
        protected override void WaitForResponseTimerFunction()
        {
            return;    
        }

        protected override void SyncTimerFunction()
        {
            return;
        }

        protected override bool DecodeReceivedMessage(byte[] rcvdData) 
        {
            byte stationID;
            // A null or empty frame has no type byte and is rejected.
            if (rcvdData == null || rcvdData.Length == 0)
            {
                return false;
            }
            STRadioModemMessages message = (STRadioModemMessages)rcvdData[0];

            switch (message)
            {
                case STRadioModemMessages.REGISTER:
                    // A register frame needs at least 10 bytes: the type, the station ID, two
                    // heading bytes and the position data that starts at offset 4.
                    if (rcvdData.Length < 10)
                    {
                        return false;
                    }
                    stationID = rcvdData[1];
                    upDateID = stationID;
                    // Only a station number not yet registered is added and passed to the base
                    // decoder; a repeat registration still updates upDateID but breaks out to
                    // return false.
                    if (!registeredNetworkNumbers.Contains(stationID))
                    {
                        registeredNetworkNumbers.Add(stationID);
                        Bearing lastBearingData = new Bearing();
                        lastBearingData.Value = -1;

                        // Heading is a little-endian 16-bit value in tenths, so bytes 0x84 0x03
                        // give 900 and a heading of 90.0.
                        int headingInt = rcvdData[2] | (rcvdData[3] << 8);
                        lastBearingData.Heading = (double)headingInt/10;

                        int dataPointer = 4;

                        // Each conversion advances dataPointer, so latitude and longitude are read
                        // back to back and any timestamp follows them.
                        double latitude = ByteConversion.ByteArrayToLatLong(rcvdData, ref dataPointer);
                        double longitude = ByteConversion.ByteArrayToLatLong(rcvdData, ref dataPointer);
                        lastBearingData.Location = new GeographicalLocation(latitude, longitude);
                        
                        // A frame longer than 10 bytes carries the station's own timestamp after
                        // the position; otherwise the local timestamp is used.
                        if (rcvdData.Length > 10)
                        {
                            lastBearingData.SiteTimeStamp = ByteConversion.ByteArrayToDateTime(rcvdData, ref dataPointer);
                        }
                        else 
                        {
                            lastBearingData.SiteTimeStamp = lastBearingData.LocalTimeStamp;
                        }
                        
                        return base.DecodeReceivedMessage(rcvdData);
                    }
                    break;

                // Slave data needs at least 15 bytes before any field is read; later checks guard
                // the variable-length bearing and text sections.
                case STRadioModemMessages.SLAVE_DATA:
                    //data recieved from registered network member
                
                    if (rcvdData.Length < 15)
                    {
                        return false;
                    }
                    stationID = rcvdData[1];
                    upDateID = stationID;
                    
                    double heading = (double)(rcvdData[2] | (rcvdData[3] << 8)) / 10;

                    int bytePointer = 4;


                    double lat = ByteConversion.ByteArrayToLatLong(rcvdData, ref bytePointer);
                    double lon = ByteConversion.ByteArrayToLatLong(rcvdData, ref bytePointer);

                    // The 32-bit frequency field is divided by 1e6, so 146520000 becomes 146.52.
                    double freq = ByteConversion.ByteArrayToUINT32(rcvdData, ref bytePointer) / 1e6;

                    DateTime measurementStartTime;

                    // A 0xFF marker byte announces an embedded start time. Any other byte is left
                    // in place and read next as the bearing count, with syncTimes[1] used as the
                    // start time.
                    if (rcvdData[bytePointer] == 0XFF)
                    {
                        bytePointer++;
                        //if timestamp from EDAC is present, use that, otherwise use master's timestsamp
                        measurementStartTime = ByteConversion.ByteArrayToDateTime(rcvdData, ref bytePointer);
                    }
                    else
                    {
                        measurementStartTime = syncTimes[1];
                    }
                    if (bytePointer >= rcvdData.Length)
                    {
                        return false;
                    }
                    byte numBearings = rcvdData[bytePointer];
                    // The count byte is followed by 4 bytes per bearing and then the text-length
                    // byte, so with 2 bearings and the count at offset 20 the frame must be longer
                    // than 29 bytes.
                    if (bytePointer + 4 * numBearings + 1 >= rcvdData.Length)
                    {
                        return false;
                    }
                    if (numBearings > 0)
                    {
                        for (int i = 0; i < numBearings; i++)
                        {
                            Bearing receivedBearing = new Bearing();
                            // Pre-increment reads each field from the byte after the last one
                            // used. Each bearing is a little-endian value in tenths, one S-meter
                            // byte and one time-offset byte.
                            int bearingValue = rcvdData[++bytePointer] | (rcvdData[++bytePointer] << 8);
                            receivedBearing.Value = (double)bearingValue / 10;

                            receivedBearing.SMeter = rcvdData[++bytePointer];

                            int timeDifference = rcvdData[++bytePointer];
                            receivedBearing.Heading = heading;
                            receivedBearing.Location = new GeographicalLocation(lat, lon);
                            // The time offset counts sampling intervals, so an offset of 3 with a
                            // SamplingInterval of 100 places the bearing 300 ms after the start
                            // time.
                            receivedBearing.SiteTimeStamp = measurementStartTime + TimeSpan.FromMilliseconds(timeDifference * Settings.Default.SamplingInterval);
                            receivedBearing.Frequency = freq;
                        }
                    }
                    else
                    {
                        // With no bearings, a bearing with Value -1 is built from the frame's
                        // position, heading, frequency and start time.
                        Bearing receivedBearing = new Bearing();
                        receivedBearing.Value = -1;
                        receivedBearing.SiteTimeStamp = measurementStartTime;
                        receivedBearing.Location = new GeographicalLocation(lat, lon);
                        receivedBearing.Frequency = freq;
                        receivedBearing.Heading = heading;
                    }

                    // Whether or not bearings were read, bytePointer now sits on the last byte
                    // used, so the next byte is the text length.
                    byte textMessageLength = rcvdData[++bytePointer];
                
                    if (textMessageLength > 0)
                    {
                        if (bytePointer + 1 + textMessageLength > rcvdData.Length)
                        {
                            return false;
                        }
                        // The length counts bytes, not characters, because the text is decoded as
                        // UTF-16. Each station keeps only its latest message.
                        string receivedText = Encoding.Unicode.GetString(rcvdData, ++bytePointer, textMessageLength);
                    
                        if (!receivedTextMessages.ContainsKey(stationID))
                        {
                            receivedTextMessages.Add(stationID, receivedText);
                        }
                        else
                        {
                            receivedTextMessages[stationID] = receivedText;
                        }
                        
                    }
                    return base.DecodeReceivedMessage(rcvdData);
            }
            // Unknown message types, and repeat registrations that reach the break, return false.
            return false;
        }
    }
}
