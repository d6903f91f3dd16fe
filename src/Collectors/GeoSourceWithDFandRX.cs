/*
 * Extends a DF station with a receiver, a GPS and, for mobile stations, an NMEA compass. The
 * constructor copies IgnoreCompass and calls MakeRXandDF, which builds the DF through MakeDF, then
 * a receiver chosen by DF type, then the GPS and compass, wiring their events. GPS location events
 * set GeoLocation, while heading comes from the compass or GPS depending on speed and
 * IgnoreCompass. Calibration state lives in savedFrequency: 0 is idle, positive means calibrating,
 * and -100 means ended and waiting for the receiver's next frequency-change event, which raises
 * CalibrationEnded and resets it to 0.
 */
using Doppler.GeoConversion;
using SolmeRix.Communications;
using SolmeRix.Data;
using SolmeRix.Devices;
using System;
using System.Runtime.Serialization;

namespace SolmeRix.Collectors
{
	[Serializable]
	public class GeoSourceWithDFandRX : GeoSourceWithDF
	{
		private Receiver receiver;
		/// <summary>
		/// Turned on by the constructor for mobile stations.
		/// </summary>
		bool antennaSwitchingEnabled;
		private double savedFrequency;
		private NMEACompass compass;
		private NMEAGPS gps;
		/// <summary>
		/// Kept here for the event handlers; the setter mirrors it into the station settings.
		/// </summary>
		private bool ignoreCompass;
		public event EventHandler CalibrationStarted;
		public event EventHandler CalibrationEnded;

		public Receiver Receiver
		{
			get { return receiver; }
		}

		public bool AntennaSwitchingEnabled
		{
			get { return antennaSwitchingEnabled; }
			set { antennaSwitchingEnabled = value; }
		}

		public NMEACompass Compass
		{
			get { return compass;}
		}

		public NMEAGPS Gps
		{
			get { return gps;}
		}

		public bool IgnoreCompass
		{
			get { return ignoreCompass; }
			set
			{
				ignoreCompass = value;
				SourceData.SourceDictionary[guid].GeoSourceData.IgnoreCompass = value;
			}
		}

		/// <summary>
		/// True if either the GPS or the compass reports a good heading; false when neither exists.
		/// </summary>
		public override bool HeadingGood
		{
			get
			{
				bool good = false;
				if (gps != null)
				{
					good |= gps.HeadingGood;
				}
				if (compass != null)
					good |= compass.HeadingGood;
				return good;
			}
		}

		public override double Frequency
		{
			get
			{
				if (receiver != null)
				{
					return receiver.Frequency;
				}
				else
					return 0;
			}
			// Ignored while the station is disabled or has no receiver. The receiver is tuned first,
			// then the antenna band is chosen: above 500 THF, above 250 UHF, otherwise VHF; for
			// example 300 selects UHF.
			set
			{
				if (Enabled && receiver != null)
				{
					if (receiver.RcvType == Receiver.ReceiverType.ICOM_R8600)
					{
						receiver.SetRXToVFOMode(); // must be in VFO mode
					}
					receiver.Frequency = value;
					if (antennaSwitchingEnabled)
					{
						if (value > 500)
							DirectionFinder.Antenna = DirectionFinder.ANTENNA.THF;
						else if (value > 250)
							DirectionFinder.Antenna = DirectionFinder.ANTENNA.UHF;
						else
							DirectionFinder.Antenna = DirectionFinder.ANTENNA.VHF;
					}
				}
			}
		}

		public bool Calibrating
		{
			get
			{
				return savedFrequency != 0;
			}

		}
		public void StartCalibration()
		{
			// Without a receiver Frequency is 0, so savedFrequency stays 0 and Calibrating remains
			// false.
			savedFrequency = Frequency;
			if (CalibrationStarted != null)
				CalibrationStarted(this, new EventArgs());
		}

		public void EndCalibration()
		{
			// The restore is ignored while the station is disabled; -100 then marks "ended,
			// awaiting frequency change", and Calibrating still reads true until that event.
			Frequency = savedFrequency;
			savedFrequency = -100;
			if (CalibrationEnded != null)
				CalibrationEnded(this, new EventArgs());

		}
		public void Calibrate(double bearing)
		{
			DirectionFinder.CalBearing(bearing);
		}

		/// <summary>
		/// While calibrating, every frequency change raises CalibrationStarted again.
		/// </summary>
		void receiver_FrequencyChanged(object sender, EventArgs e)
		{
			if (savedFrequency > 0)
			{
				if (CalibrationStarted != null)
					CalibrationStarted(this, new EventArgs());
			}
			if (savedFrequency < 0)
			{
				if (CalibrationEnded != null)
					CalibrationEnded(this, new EventArgs());
				savedFrequency = 0;
			}
			OnFrequencyChange();

		}

		/// <summary>
		/// The result of MakeRXandDF is ignored, so the receiver, GPS or compass may stay null.
		/// </summary>
		public GeoSourceWithDFandRX(GeoSourceData sd) : base(sd)
		{
			ignoreCompass = sd.IgnoreCompass;
			MakeRXandDF();
			if (sd.SourceType == GeoSource.GeoSourceType.MOBILE)
			{
				antennaSwitchingEnabled = true;
			}
		}

		protected GeoSourceWithDFandRX(SerializationInfo info, StreamingContext ctx) : base(info, ctx)
		{
		}

		protected virtual void FillInHeading(Bearing b)
		{
			b.Heading = -1;
		}

		/// <summary>
		/// Uses fixed addresses 1 for the DF and 74 for the receiver.
		/// </summary>
		public bool MakeRXandDF(DirectionFinder.DF_TYPE dfType, Receiver.ReceiverType rxType)
		{
			return MakeRXandDF(dfType, 1, rxType, 74);
		}

		/// <summary>
		/// Returns false if either connection is missing or MakeDF fails; in that case no receiver,
		/// GPS or compass is built.
		/// </summary>
		public bool MakeRXandDF()
		{
			DirectionFinder.DF_TYPE dfType = SourceData.SourceDictionary[guid].GeoSourceData.DFType;
			Receiver.ReceiverType rxType = SourceData.SourceDictionary[guid].GeoSourceData.RXType;
			byte rxAddress = (byte)SourceData.SourceDictionary[guid].GeoSourceData.RXAddress;
			if ((dfConnection == null) || (rxConnection == null))
				return false;
			if (MakeDF())
			{

				switch (dfType)
				{
					case DirectionFinder.DF_TYPE.DDF6001:
						{
							receiver = new Receiver6001(rxAddress, rxType, rxConnection);
							receiver.FrequencyChanged += new EventHandler(receiver_FrequencyChanged);
							break;
						}

					case DirectionFinder.DF_TYPE.DDF6002:
						{

							receiver = new Receiver6002(rxType, rxConnection);
							receiver.FrequencyChanged += new EventHandler(receiver_FrequencyChanged);
							break;
						}

					case DirectionFinder.DF_TYPE.MPT:
						{
							receiver = new ReceiverMPT(rxType, rxConnection);
							receiver.FrequencyChanged += new EventHandler(receiver_FrequencyChanged);
							break;
						}
					case DirectionFinder.DF_TYPE.SIM:
						{
							// The simulator ignores the configured receiver type and has no
							// FrequencyChanged subscription, so calibration events and
							// OnFrequencyChange never fire for it.
							receiver = new Receiver6002(Receiver.ReceiverType.AOR_AR8600, rxConnection);
							break;
						}
				}
				gps = new NMEAGPS(gpsConnection);
				gps.ConnectedViaMPT = dfType == DirectionFinder.DF_TYPE.MPT;
				gps.LocationChanged += new EventHandler(gps_LocationChanged);
				gps.HeadingChanged += new EventHandler(gps_HeadingChanged);
				if (Type == GeoSource.GeoSourceType.MOBILE)
				{
					compass = new NMEACompass(compassConnection);
					compass.HeadingChanged += new EventHandler(compass_HeadingChanged);
					compass.ConnectedViaMPT = dfType == DirectionFinder.DF_TYPE.MPT;
				}

				return true;
			}
			else
				return false;
		}

		/// <summary>
		/// The settings are written before the connection check, so they persist even when nothing
		/// is built; the address setters also mark the data dirty if changed.
		/// </summary>
		public bool MakeRXandDF(DirectionFinder.DF_TYPE dfType, byte dfAddress, Receiver.ReceiverType rxType, byte rxAddress)
		{
			SourceData.SourceDictionary[guid].GeoSourceData.DFType = dfType;
			SourceData.SourceDictionary[guid].GeoSourceData.RXType = rxType;
			SourceData.SourceDictionary[guid].GeoSourceData.DFAddress = dfAddress;
			SourceData.SourceDictionary[guid].GeoSourceData.RXAddress = rxAddress;
			if ((dfConnection == null) || (rxConnection == null))
				return false;
			return MakeRXandDF();
		}


		/// <summary>
		/// The compass is used only below speed 4 and when not ignored; the GPS heading error is
		/// subtracted and a single wrap keeps the result in [0, 360), e.g. 10 - 15 = -5 becomes
		/// 355.
		/// </summary>
		void compass_HeadingChanged(object sender, EventArgs e)
		{
			if (!ignoreCompass && gps.Speed < 4)
			{
				double result = compass.MagneticHeading - gps.HeadingError;
				if (result < 0)
					result += 360;
				else if (result >= 360)
					result -= 360;
				Heading = result;
			}
		}



		/// <summary>
		/// With a good compass, GPS heading takes over at speed 4 or more, or at 1 or more when the
		/// compass is ignored; without a good compass, any speed above 1 is enough.
		/// </summary>
		void gps_HeadingChanged(object sender, EventArgs e)
		{
			if (Type == GeoSource.GeoSourceType.MOBILE)
			{
				if (compass.HeadingGood)
				{
					if (ignoreCompass)
					{
						if (gps.Speed >= 1)
						{
							Heading = gps.TrueHeading;
						}
					}
					else if (gps.Speed >= 4)
					{
						Heading = gps.TrueHeading;
					}
				}
				else if (gps.Speed > 1)
				{
					Heading = gps.TrueHeading;
				}
			}
		}

		void gps_LocationChanged(object sender, EventArgs e)
		{
			// Every GPS fix replaces the station location, which AddNewBearing requires before
			// bearings are recorded.
			GeoLocation = new GeographicalLocation(gps.Location.latitude.Value, gps.Location.longitude.Value);
		}


	}
}
