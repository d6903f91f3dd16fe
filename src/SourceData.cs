/*
 * Holds the settings for one source: which equipment it has (GPS, radio modem, compass), how it is
 * drawn (size, color, bearing line width), its audio and primary flags, and its direction-finding
 * and connection configuration in GeoSourceData. Each public setter except GeoSourceData raises
 * IsDirty, so callers can tell the settings have changed. The constructor fills in defaults: MPT
 * direction finding, decoding and encoding, an AOR_SR2200 receiver, a fixed geo source and a TCP
 * connection to a preset host and port. All instances can be kept in one static dictionary keyed
 * by Guid.
 */
using System;
using SolmeRix;
using SolmeRix.Communications;
using SolmeRix.Devices;
using System.Xml.Serialization;
using System.Drawing;
using SolmeRix.Collectors;


namespace SolmeRix
{
    public class SourceData
    {
		private bool hasGPS;
		/// <summary>
		/// The three Has* setters mark the object dirty on every assignment, even when the value is
		/// unchanged; the setters further down mark it only on a real change.
		/// </summary>
		public bool HasGPS
		{
			get
			{
				return this.hasGPS;
			}
			set
			{
				this.hasGPS = value;
				this.IsDirty = true;
			}
		}

		private bool hasRadioModem;
		public bool HasRadioModem
		{
			get
			{
				return this.hasRadioModem;
			}
			set
			{
				this.hasRadioModem = value;
				this.IsDirty = true;
			}
		}

		private bool hasCompass;
		public bool HasCompass
		{
			get
			{
				return this.hasCompass;
			}
			set
			{
				this.hasCompass = value;
				this.IsDirty = true;
			}
		}
       
		/// <summary>
		/// Only the setters and the constructor in this class set this flag, and nothing here
		/// clears it.
		/// </summary>
		public bool IsDirty { get; set; }

		private int size = 12;
		public int Size
		{
			get { return this.size; }
			set
			{
				if (this.size != value)
				{
					this.size = value;
					this.IsDirty = true;
				}
			}
		}

		private ColorEx color = System.Drawing.Color.Black;
		public ColorEx Color
		{
			get { return this.color; }
			set
			{
				// Compares the underlying System.Drawing.Color values, so assigning a different
				// ColorEx that wraps the same color leaves the object clean.
				if (this.color.Color != (System.Drawing.Color)value)
				{
					this.color = value;
					this.IsDirty = true;
				}
			}
		}

		private int bearingLineWidth = 2;
		public int BearingLineWidth
		{
			get { return this.bearingLineWidth; }
			set
			{
				if (this.bearingLineWidth != value)
				{
					this.bearingLineWidth = value;
					this.IsDirty = true;
				}
			}
		}
        /// <summary>
        /// A plain auto-property, so replacing the geo configuration does not raise IsDirty.
        /// </summary>
        public GeoSourceData GeoSourceData { get; set; }

		private bool audioSource;
		public bool AudioSource
		{
			get { return this.audioSource; }
			set
			{
				if (this.audioSource != value)
				{
					this.audioSource = value;
					this.IsDirty = true;
				}
			}
		}

		private bool isPrimary;
		public bool IsPrimary
		{
			get { return this.isPrimary; }
			set
			{
				if (this.isPrimary != value)
				{
					this.isPrimary = value;
					this.IsDirty = true;
				}
			}
		}

		public SourceData()
        {

			this.GeoSourceData = new GeoSourceData()
			{
				DFType = DirectionFinder.DF_TYPE.MPT,
				RXType = Receiver.ReceiverType.AOR_SR2200,
				DecoderType = STDecoder.DecoderType.MPT,
				EncoderType = STEncoder.EncoderType.MPT,
				SourceType = GeoSource.GeoSourceType.FIXED
			};
			// The default TCP connection also gets a SerialPortParameters instance, so
			// serialPortParameters is never null after construction.
			this.GeoSourceData.ComParms = new ComConnectionParameters()
			{
				PortName = "10.0.0.100",
				PortNumber = 2101,
				Type = ComConnection.ConnectionType.TCP,
				URLName = string.Empty
			};
			this.GeoSourceData.ComParms.serialPortParameters = new SerialPortParameters();

			// A newly built instance always starts dirty, which the HasGPS and HasRadioModem
			// setters below would also cause.
			this.IsDirty = true;
			this.HasGPS = true;
			this.HasRadioModem = true;
			this.HasCompass = false;

        }

        public static SerializableDictionary<Guid, SourceData> SourceDictionary = new SerializableDictionary<Guid, SourceData>();

        
    }
}
