/*
 * Connects a station to a direction-finding device. MakeDF reads the station's settings from
 * SourceData.SourceDictionary by guid, builds the DF class matching DFType over the existing
 * dfConnection and subscribes to its BearingReceived event. Each received bearing updates location
 * and heading from the device and, once a location is known, AddNewBearing fills a Bearing from
 * the device's values and passes it to OnBearingAdded. Mobile stations also get a
 * CompassRoseDisplay that is fed every bearing. The audio methods use directionFinder without a
 * null check, so MakeDF must have succeeded first.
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

	public class GeoSourceWithDF : GeoSourceWithConnection
	{
		/// <summary>
		/// Null until MakeDF succeeds.
		/// </summary>
		private DirectionFinder directionFinder;
		private CompassRoseDisplay compassRose;

		public GeoSourceWithDF(GeoSourceData sd) : base(sd)
		{
		}

		protected GeoSourceWithDF(SerializationInfo info, StreamingContext ctx) : base(info, ctx)
		{
		}

		public DirectionFinder DirectionFinder
		{
			get { return directionFinder; }
		}
		public CompassRoseDisplay CompassRose
		{
			get { return compassRose; }
		}
		/// <summary>
		/// Returns false when there is no DF connection or DFType matches none of the four cases.
		/// </summary>
		public bool MakeDF()
		{
			DirectionFinder.DF_TYPE dfType = SourceData.SourceDictionary[guid].GeoSourceData.DFType;
			// The cast keeps only the low eight bits, e.g. an address of 300 becomes 44.
			byte dfAddress = (byte)SourceData.SourceDictionary[guid].GeoSourceData.DFAddress;
			if (dfConnection == null)
				return false;

			switch (dfType)
			{
				case DirectionFinder.DF_TYPE.DDF6001:
					 {
						 // Only this device type is given the address.
						 directionFinder = new DirectionFinder6001(dfConnection, dfAddress);
						 directionFinder.BearingReceived += new EventHandler(directionFinder_BearingReceived);
						 break;
					 }

				case DirectionFinder.DF_TYPE.DDF6002:
					{
						directionFinder = new DirectionFinder6002(dfConnection);
						directionFinder.BearingReceived += new EventHandler(directionFinder_BearingReceived);
						break;

					}

				case DirectionFinder.DF_TYPE.MPT:
					{

						directionFinder = new DirectionFinderMPT(dfConnection);
						directionFinder.BearingReceived += new EventHandler(directionFinder_BearingReceived);
						// Credentials come from the station settings.
						directionFinder.Password = SourceData.SourceDictionary[guid].GeoSourceData.Password;
						directionFinder.Username = SourceData.SourceDictionary[guid].GeoSourceData.Username;

						break;
					}
				case DirectionFinder.DF_TYPE.SIM:
					{
						directionFinder = new DirectionFinderSim(dfConnection);
						directionFinder.BearingReceived += new EventHandler(directionFinder_BearingReceived);
						 break;

					}
			}
			if (directionFinder != null)
			{
				if (Type == GeoSource.GeoSourceType.MOBILE)
				{
					compassRose = new CompassRoseDisplay();
					compassRose.SourceGuid = Guid;
				}
				// A zero station value is treated as unset and taken from the device default; a
				// nonzero RandomStdDevBase is instead pushed to the device.
				if (StdDev == 0)
					StdDev = directionFinder.StdDev;
				if (randomStdDevBase == 0)
					randomStdDevBase = directionFinder.RandomStdDevBase;
				else
					directionFinder.RandomStdDevBase = randomStdDevBase;
				return true;
			}
			else
				return false;
		}

		/// <summary>
		/// A negative device heading means none is available and keeps the previous one; a bearing
		/// is recorded only once a location is known, from the device or from earlier.
		/// </summary>
		void directionFinder_BearingReceived(object sender, EventArgs e)
		{
			if (directionFinder.GeoLocation != null)
			{
				GeoLocation = directionFinder.GeoLocation;
			}
			if (directionFinder.Heading >= 0.0)
			{
				Heading = directionFinder.Heading;
			}
			if (GeoLocation != null)
			{
				AddNewBearing();
			}
		}

		/// <summary>
		/// Prefers the device's value once it exists, so the field may lag behind it.
		/// </summary>
		public override double RandomStdDevBase
		{
			get
			{
				if (directionFinder != null)
					return DirectionFinder.RandomStdDevBase;
				else
					return randomStdDevBase;
			}

			set
			{
				randomStdDevBase = value;
				if (DirectionFinder != null)
					DirectionFinder.RandomStdDevBase = value;
			}
		}

		/// <summary>
		/// The base creates the Bearing; this override copies the device's bearing, signal level
		/// and random deviation into it.
		/// </summary>
		protected override Bearing AddNewBearing()
		{
			Bearing b = base.AddNewBearing();
			b.Value = directionFinder.Bearing;
			b.SMeter = directionFinder.SMeter;
			b.RandomStdDev = directionFinder.RandomStdev;
			b.StdDev = StdDev;
			// The device time is used only when it supplied one and GPS time has been
			// synchronized; otherwise the synchronizer clock stamps the bearing.
			if (directionFinder.BearingTime == DateTime.MinValue || !TimeSynchronizer.GPSUpdated)
			{
				b.SiteTimeStamp = TimeSynchronizer.Now;
			}
			else
			{

				b.SiteTimeStamp = directionFinder.BearingTime;
			}
			// Fixed stations get -1 as a "no heading" marker.
			if (Type == GeoSource.GeoSourceType.MOBILE)
				b.Heading = Heading;
			else
				b.Heading = -1;
			if (compassRose != null)
				compassRose.SetBearing(b.RawValue, b.SMeter, b.SiteTimeStamp);
			OnBearingAdded(b);
			return b;
		}

		/// <summary>
		/// Only MPT devices carry audio; other types return false and nothing changes.
		/// </summary>
		public bool EnableAudioStreaming(int ipPort, string incomingIPAddress)
		{
			if (directionFinder.Type == DirectionFinder.DF_TYPE.MPT)
			{
				((DirectionFinderMPT)directionFinder).EnableAudioConnection(ipPort, incomingIPAddress);
				return true;
			}
			else
				return false;
		}


		protected override void OnConnectionChanged(object sender)
		{
			// The receiver type is pushed to the device only when the DF connection becomes ready,
			// a direction finder was built and this station is still in the source dictionary.
			if ((sender == dfConnection) && (dfConnection.Status == ConnectionStatus.Ready) && (directionFinder != null))
			{
				if (SourceData.SourceDictionary.ContainsKey(guid))
				{
					directionFinder.ReceiverType = SourceData.SourceDictionary[guid].GeoSourceData.RXType;
					// For an AOR_DV1 receiver the device volume is set to zero.
					if (directionFinder.ReceiverType == SolmeRix.Devices.Receiver.ReceiverType.AOR_DV1)
						((DirectionFinderMPT)directionFinder).ReceiverVolume = 0;
				}
			}
			// The base handling runs for every connection change, after the device update.
			base.OnConnectionChanged(sender);
		}

		public bool DisableAudioStreaming()
		{
			if (directionFinder.Type == DirectionFinder.DF_TYPE.MPT)
			{
				((DirectionFinderMPT)directionFinder).DisableAudioConnection();
				return true;
			}
			else
				return false;
		}

	}

}
