/*
 * Holds one station's user-entered settings: communication parameters, coder types, position,
 * device addresses and types, accuracy values, credentials and audio endpoint. Several setters set
 * IsDirty only when the stored value really changes, so callers can tell the settings were edited.
 * Auto-properties such as Name, Username or AudioIPPort never touch IsDirty.
 */
using SolmeRix.Communications;
using System;

namespace SolmeRix.Collectors
{
	[Serializable]
	public class GeoSourceData
	{

		/// <summary>
		/// Set by the change-tracking setters below; nothing in this class clears it.
		/// </summary>
		public bool IsDirty { get; set; }

		public GeoSource.GeoSourceType SourceType { get; set; }

		#region Parameters given by GUI user
		/// <summary>
		/// Describes properties of local communication device (e.g. serial port, channel number etc) 
		/// connected to this DF.
		/// </summary>
		public ComConnectionParameters ComParms { get; set; }

		public STEncoder.EncoderType EncoderType { get; set; }
		public STDecoder.DecoderType DecoderType { get; set; }
		private double latitude;
		public double Latitude
		{
			get
			{
				return latitude;
			}
			set
			{
				if (latitude != value)
				{
					// Mobile stations move all the time, so their position updates never mark the
					// data dirty; for other stations a change of 0.0001 or less is stored
					// silently, e.g. 45.00000 to 45.00005 updates the value but leaves IsDirty as
					// it was.
					if ((SourceType != GeoSource.GeoSourceType.MOBILE) && (Math.Abs(latitude - value) > 0.0001))
					{
						IsDirty = true;
					}
					latitude = value;
				}
			}
		}
		private double longitude;
		public double Longitude
		{
			get
			{
				return longitude;
			}
			set
			{
				if (longitude != value)
				{
					if ((SourceType != GeoSource.GeoSourceType.MOBILE) && (Math.Abs(longitude - value) > 0.0001))
					{
						IsDirty = true;
					}
					longitude = value;
				}
			}
		}
		/// <summary>
		/// Unlike latitude and longitude, this and the following tracked setters mark dirty on any
		/// change, whatever the source type.
		/// </summary>
		private int dFAddress;
		public int DFAddress
		{
			get
			{
				return dFAddress;
			}
			set
			{
				if (dFAddress != value)
				{
					dFAddress = value;
					IsDirty = true;
				}
			}
		}
		private int rXAddress;
		public int RXAddress
		{
			get
			{
				return rXAddress;
			}
			set
			{
				if (rXAddress != value)
				{
					IsDirty = true;
					rXAddress = value;
				}
			}
		}
		public SolmeRix.Devices.DirectionFinder.DF_TYPE DFType { get; set; }
		public SolmeRix.Devices.Receiver.ReceiverType RXType { get; set; }
		public string Name { get; set; }
		public Guid GUID { get; set; }
		public GeoSource.GeoSourceLocality Locality { get; set; }
		private double stdDev;
		public double StdDev
		{
			get
			{
				return stdDev;
			}
			set
			{
				if (stdDev != value)
				{
					stdDev = value;
					IsDirty = true;
				}
			}
		}
		/// <summary>
		/// Read back by the collector classes when building the device; zero there means "not set".
		/// </summary>
		double randomStdDevBase;
		public double RandomStdDevBase
		{
			get
			{
				return randomStdDevBase;
			}
			set
			{
				if (randomStdDevBase != value)
				{
					randomStdDevBase = value;
					IsDirty = true;
				}
			}
		}
		bool ignoreCompass;
		public bool IgnoreCompass
		{
			get
			{
				return ignoreCompass;
			}
			set
			{
				if (ignoreCompass != value)
				{
					ignoreCompass = value;
					IsDirty = true;
				}
			}
		}
		public string Username { get; set; }
		public string Password { get; set; }
		public string IncomingAudioIPAddress { get; set; }
		public int AudioIPPort { get; set; }
		#endregion
	}
}
