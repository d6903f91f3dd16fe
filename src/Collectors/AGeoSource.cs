/*
 * Models a located source of bearings and mirrors its settings into a shared
 * SourceData.SourceDictionary entry keyed by its Guid. Constructors adopt an existing
 * GeoSourceData, build a fresh entry from type and locality, copy another source, or load from
 * serialized data. After that, the setters for name, IDs, std deviations and location push each
 * change into that entry, so the entry must exist before most of them run. Bearings are stamped
 * with the source's current type, location, frequency and std deviation, appended to its
 * BearingList and announced through BearingAdded. GeoSourceWithConnection adds DF and receiver
 * links built from connection parameters, forwards their events as DeviceConnectionChanged, and
 * connects or disconnects them.
 */
using System;

using System.Text;
using System.Runtime.Serialization;
using Doppler.GeoConversion;
using SolmeRix.Data;
using SolmeRix.Communications;



namespace SolmeRix.Collectors
{
    [Serializable()]
    public class GeoSource : ISerializable
    {
        /// <summary>
        /// Serialized as a number and read back with GetInt16, so the order of members fixes what
        /// saved data loads as; inserting or reordering members changes how older data is read.
        /// </summary>
        public enum GeoSourceType
        {
            FIXED,
            MOBILE,
            VIRTUAL,
            SAVED_MOBILE,
            BEACON,
            PLAYBACK_SAVED_MOBILE,
            POTENTIAL_SITE,
            REMOTE_MOBILE,
            REMOTE_FIXED
        }

        /// <summary>
        /// Saved as a short, so reordering these members changes how older saved data loads.
        /// </summary>
        public enum GeoSourceLocality
        {
            LOCAL,REMOTE,RADIO_MODEM
        }

        /// <summary>
        /// NetworkID and SourceID each call UpdateSourceData on set, which creates the shared entry
        /// if needed and rewrites Name there; when no explicit name is stored, Name is derived from
        /// both IDs, so the stored label follows them.
        /// </summary>
        private int networkID;
        public int NetworkID { get { return networkID; } set { networkID = value;UpdateSourceData(); } }
        private int sourceID;
        public int SourceID { get { return sourceID; } set { sourceID = value;UpdateSourceData(); } }

        /// <summary>
        /// Set by the constructors, by ChangeType and by the Heading setter; ChangeType is the path
        /// that also updates the shared entry and its size.
        /// </summary>
        GeoSourceType type;
        public GeoSourceType Type { get {return type; } }

        /// <summary>
        /// Plain storage here; GeoSourceWithConnection overrides the getters of both status
        /// properties to report the live connection state instead.
        /// </summary>
        private ConnectionStatus receiverConnectionStatus;
        public virtual ConnectionStatus ReceiverConnectionStatus { get { return receiverConnectionStatus; } set { receiverConnectionStatus = value; } }        

        private ConnectionStatus dfConnectionStatus;
        

        public virtual ConnectionStatus DFConnectionStatus { get { return dfConnectionStatus; } set { dfConnectionStatus = value; } }


		GeoSourceLocality locality;
        public GeoSourceLocality Locality { get { return locality; } }

        protected Guid guid;
        public Guid Guid { get { return guid;} }

		/// <summary>
		/// Starts at -1, the same value AddNewBearing() gives bearings before a caller supplies a
		/// heading.
		/// </summary>
		double heading = -1;
        public virtual double Heading { get { return heading; }
                              set
                              {
                                  // Only a real change runs the rest, so assigning the same
                                  // heading again neither changes the type nor raises
                                  // HeadingChanged.
                                  if (value != heading)
                                  {
                                      heading = value;

                                      // A non-local FIXED source that reports a heading becomes
                                      // MOBILE; only the type field changes here, while the shared
                                      // entry's SourceType and Size stay as they were until
                                      // ChangeType is called.
                                      if (type == GeoSourceType.FIXED && locality != GeoSourceLocality.LOCAL)
                                      {
                                          type = GeoSourceType.MOBILE;
                                      }

                                      OnHeadingChanged();
                                  }
                              }
        }

        /// <summary>
        /// Base sources always report true for these; subclasses can override them with device
        /// state, as GeoSourceWithConnection does for PasswordAccepted.
        /// </summary>
        public virtual bool HeadingGood { get { return true; } }

        /// <summary>
        /// False until a location is set: the type-and-locality constructor leaves geoLocation
        /// null, while the GeoSourceData and copy constructors fill it.
        /// </summary>
        public bool LocationGood { get { return geoLocation != null; } }

        public virtual bool PasswordAccepted { get { return true; } }

        protected double stdDev;
        public virtual double StdDev
        {
            get { return stdDev; }
            set
            {
                stdDev = value;
                // The field is always updated, but the shared entry only when it already exists,
                // so this setter can run before the source is registered.
                if (SourceData.SourceDictionary.ContainsKey(guid))
                {
                    SourceData.SourceDictionary[guid].GeoSourceData.StdDev = value;
                }
            }
        }

        protected double randomStdDevBase;
        /// <summary>
        /// Represents the standard deviation to be considered in calculating Location of an emitter
        /// </summary>
        public virtual double RandomStdDevBase
        {
            get
            {
                return randomStdDevBase;
            }
            set
            {
                randomStdDevBase = value;
                // Same rule as StdDev: the entry is written only if it is present.
                if (SourceData.SourceDictionary.ContainsKey(guid))
                {
                    SourceData.SourceDictionary[guid].GeoSourceData.RandomStdDevBase = value;
                }
            }
        }

        double frequency;
        public virtual double Frequency
        {
            get { return frequency; }
            set
            {
                // While disabled, new frequencies are dropped, not queued; re-enabling does not
                // bring them back.
                if (enabled)
                {
                    // Only a change calls OnFrequencyChange, so FrequencyChanged fires once per
                    // distinct value.
                    if (frequency != value)
                    {
                        frequency = value;
                        OnFrequencyChange();
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the Heading setter, this keeps the shared entry in step: it writes the new
        /// SourceType there and recomputes Size. The entry must already exist, as the dictionary is
        /// indexed directly.
        /// </summary>
        public void ChangeType(GeoSourceType newType)
        {
            type = newType;
            SourceData.SourceDictionary[this.guid].GeoSourceData.SourceType = newType;
            SetSize(newType, locality);
        }

        protected void OnFrequencyChange()
        {
            // Below 30 the std deviations are reset, each only when the shared entry disagrees
            // with this object. Example: local stdDev 5 and entry StdDev 8 gives StdDev = 10,
            // written to both; if both hold 5 nothing changes.
            if (Frequency < 30)
            {
                if (SourceData.SourceDictionary[guid].GeoSourceData.StdDev != stdDev)
                {
                    StdDev = 10;
                }

                // RandomStdDevBase returns the local field, so a mismatch with the entry sets both
                // to 30 through the setter.
                if (SourceData.SourceDictionary[guid].GeoSourceData.RandomStdDevBase != RandomStdDevBase)
                {
                    RandomStdDevBase = 30;
                }
            }

            if (FrequencyChanged != null)
            {
                FrequencyChanged(this, null);
            }
        }

        /// <summary>
        /// Null for POTENTIAL_SITE sources built from type and locality; AddBearings then creates
        /// it.
        /// </summary>
        protected BearingList bearingList;
        public BearingList BearingList { get { return bearingList; } }

        private string name;
        public string Name
        {
            get 
            {
                // With no stored name a label is derived from the IDs on each read, so a later
                // change to NetworkID or SourceID changes the label.
                if (string.IsNullOrEmpty(name))
                {
                    string s = "";
                    // Example: NetworkID 2 and SourceID 5 give id 2005, shown as "Remote 2005" or
                    // "Rem Mobile 2005" depending on type.
                    int id = 1000 * NetworkID + SourceID;

                    if (type == GeoSourceType.SAVED_MOBILE)
                    {
                        // Saved mobiles take 100 off the id, so the same IDs give "Rem Saved
                        // Mobile 1905".
                        id = 1000 * NetworkID + SourceID - 100;
                        s = "Rem Saved Mobile " + id.ToString();
                    }
                    else if (type == GeoSourceType.MOBILE)
                    {
                        s = "Rem Mobile " + id.ToString();
                    }
                    else
                    {
                        s = "Remote " + id.ToString();
                    }

                    return s;                    
                }
                else
                {
                    return name;
                }
            }
            set
            {
                // A null or empty value makes the getter fall back to the derived label; the entry
                // receives the raw value only if it already exists.
                name = value;
                if (SourceData.SourceDictionary.ContainsKey(guid))
                {
                    SourceData.SourceDictionary[guid].GeoSourceData.Name = value;
                }
            }
        }
		bool enabled = true;
        public bool Enabled
        {
            get { return enabled; }
            set
            {
                // Only a real change raises EnableChanged; while false, the Frequency setter
                // ignores assignments.
                if (enabled != value)
                {
                    enabled = value;
                    if (EnableChanged != null)
                    {
                        EnableChanged(this, null);
                    }
                }
            }
        } 

        private GeographicalLocation geoLocation;
        public GeographicalLocation GeoLocation
        {
            set
            {
                // The first location is copied into a new object; later ones overwrite latitude
                // and longitude in place, so code holding the GeoLocation reference sees the new
                // values. LocationChanged fires only on the first set or a real change.
                if (geoLocation == null)
                {
                    geoLocation = new GeographicalLocation(value);
                    OnLocationChanged();
                }
                else if (!geoLocation.Equals(value))
                {
                    geoLocation.latitude.Value = value.latitude.Value;
                    geoLocation.longitude.Value = value.longitude.Value;
                     OnLocationChanged();
                }

                // The entry is written on every assignment, even an unchanged one, and must
                // already exist because it is indexed directly.
                SourceData.SourceDictionary[guid].GeoSourceData.Latitude = geoLocation.latitude.Value;
                SourceData.SourceDictionary[guid].GeoSourceData.Longitude = geoLocation.longitude.Value;

              

            }
            get { return geoLocation; }
        }

        public event EventHandler LocationChanged;
        public event EventHandler HeadingChanged;
        public event EventHandler<BearingArgs> BearingAdded;
		public event EventHandler DeviceConnectionChanged;
        public event EventHandler EnableChanged;
        public event EventHandler FrequencyChanged;

        /// <summary>
        /// Every entry starts at 12. MOBILE, SAVED_MOBILE and REMOTE_MOBILE then take 21, and
        /// BEACON, REMOTE_FIXED and a FIXED source with RADIO_MODEM locality take 17. Example:
        /// FIXED with LOCAL locality stays at 12. The entry must exist.
        /// </summary>
        private void SetSize(GeoSourceType type, GeoSourceLocality locality)
        {
            SourceData.SourceDictionary[guid].Size = 12;
            switch (type)
            {
                case GeoSourceType.MOBILE:
                    SourceData.SourceDictionary[guid].Size = 21;
                    break;
                case GeoSourceType.FIXED:
                    if (locality == GeoSourceLocality.RADIO_MODEM)
                    {
                        SourceData.SourceDictionary[guid].Size = 17;
                    }

                    break;
                case GeoSourceType.BEACON:
                    SourceData.SourceDictionary[guid].Size = 17;

                    break;
                case GeoSourceType.SAVED_MOBILE:
                    SourceData.SourceDictionary[guid].Size = 21;
                    break;
                case GeoSourceType.REMOTE_FIXED:
                    SourceData.SourceDictionary[guid].Size = 17;
                    break;
                case GeoSourceType.REMOTE_MOBILE:
                    SourceData.SourceDictionary[guid].Size = 21;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Pushes every mirrored field into the entry, creating it first if missing. Name goes
        /// through the getter, so when no explicit name is set the derived label is what gets
        /// stored.
        /// </summary>
        private void UpdateSourceData()
        {
            CheckForSourceInDictionary();


            SourceData.SourceDictionary[guid].GeoSourceData.SourceType = type;
            SourceData.SourceDictionary[guid].GeoSourceData.GUID = guid;
            SourceData.SourceDictionary[guid].GeoSourceData.Locality = locality;
            SourceData.SourceDictionary[guid].GeoSourceData.StdDev = stdDev;
            SourceData.SourceDictionary[guid].GeoSourceData.RandomStdDevBase = RandomStdDevBase;
            SourceData.SourceDictionary[guid].GeoSourceData.Name = Name;
        }

        /// <summary>
        /// Only a newly created entry gets its Size set here; an existing one keeps its size.
        /// </summary>
        private void CheckForSourceInDictionary()
        {
            if (!SourceData.SourceDictionary.ContainsKey(guid))
            {
                SourceData.SourceDictionary.Add(guid, new SourceData());
                SetSize(type, locality);
            }
        }


        /// <summary>
        /// Adopts the caller's GeoSourceData object as the entry's data, replacing a different
        /// object if the guid is already present. An entry created here gets no Size, unlike with
        /// the parameterless overload.
        /// </summary>
        private void CheckForSourceInDictionary(GeoSourceData sd)
        {
            if (SourceData.SourceDictionary.ContainsKey(guid))
            {
                if (SourceData.SourceDictionary[guid].GeoSourceData != sd) SourceData.SourceDictionary[guid].GeoSourceData = sd;
            }
            else
            {
                SourceData sdd = new SourceData();

                sdd.GeoSourceData = sd;
                SourceData.SourceDictionary.Add(guid, sdd);
            }
        }

        public GeoSource(GeoSourceData sd)
        {
            bearingList = new BearingList();

            // An empty GUID in the data makes the source generate a fresh one; the data's own GUID
            // field is left as it was.
            if (sd.GUID.Equals(Guid.Empty))
                guid = Guid.NewGuid();
            else
                guid = sd.GUID;

            // Registers the entry before the Name setter below, which writes into it; after this
            // the entry's GeoSourceData is the same object as sd.
            CheckForSourceInDictionary(sd);


            type = sd.SourceType;
            locality = sd.Locality;
            this.Name = sd.Name;
            // Fields are set directly rather than through the setters, since the entry already
            // holds these values from sd.
            this.stdDev = sd.StdDev;
            this.geoLocation = new GeographicalLocation(sd.Latitude, sd.Longitude);
            this.randomStdDevBase = sd.RandomStdDevBase;
        }

        public GeoSource(GeoSourceType type, GeoSourceLocality locality)
        {
            this.type = type;
            this.locality = locality;            
            guid = Guid.NewGuid();

            // POTENTIAL_SITE sources get neither a bearing list nor a shared entry here.
            if (type != GeoSourceType.POTENTIAL_SITE)
            {

                bearingList = new BearingList();
                // UpdateSourceData already sizes a newly created entry; the SetSize call after it
                // assigns the same value again.
                UpdateSourceData();
                SetSize(type, locality);
            }
            

            
        }

        public GeoSource(GeoSource s)
        {
            // The copy shares the guid, and with it the same shared entry, plus the same
            // BearingList object as the original, so bearings added to either appear in both.
            guid = s.Guid;
            name = s.Name;
            type = s.Type;
            randomStdDevBase = s.RandomStdDevBase;
            // Set through the property while enabled still holds its default true, so the value is
            // applied and OnFrequencyChange runs and reads the entry for this guid; enabled is
            // copied only afterwards.
            Frequency = s.Frequency;
            geoLocation = new GeographicalLocation(s.geoLocation);
            this.locality = s.Locality;
            // Type and locality are assigned above so the UpdateSourceData calls from these two
            // setters write this copy's values. StdDev comes after them because UpdateSourceData
            // pushes the stdDev field, still 0 here, which the StdDev setter then overwrites.
            NetworkID = s.NetworkID;
            SourceID = s.SourceID;
            StdDev = s.StdDev;
            enabled = s.Enabled;
            this.bearingList = s.bearingList;
            this.ReceiverConnectionStatus = s.ReceiverConnectionStatus;
            this.DFConnectionStatus = s.DFConnectionStatus;
        }

        /// <summary>
        /// Builds a bearing from the current state: type, a copy of the location so later moves
        /// leave it untouched, frequency, std deviation and this guid. Heading is -1 until a caller
        /// sets it, and the bearing is not added to the list here.
        /// </summary>
        protected virtual SolmeRix.Data.Bearing AddNewBearing()
        {
            SolmeRix.Data.Bearing b = new Bearing();
            b.geoSourceType = this.Type;
            b.Location = new GeographicalLocation(GeoLocation);
            b.Frequency = Frequency;
            b.Heading = -1;
            b.StdDev = StdDev;
            b.GeoSourceID = guid;

            return b;
        }

        public void AddBearings(BearingList bList)
        {
            // A null list, as on POTENTIAL_SITE sources, is replaced by a new list built from
            // bList; otherwise the bearings are appended.
            if (bearingList == null)
            {
                bearingList = new BearingList(bList);

            }
            else
            {
                this.bearingList.AddBearings(bList);
            }
        }

        public void AddNewBearing(double value, double heading, Int32 sMeter, DateTime timeStamp)
        {
            // Starts from the current-state template, then overwrites the value, signal reading,
            // heading and site time.
            SolmeRix.Data.Bearing b = AddNewBearing();
            b.Value = value;
            b.SMeter = sMeter;
            b.Heading = heading;
            b.SiteTimeStamp = timeStamp;
          
			
			
			OnBearingAdded(b);
        }

        public void AddNewBearing(double value)
        {
            SolmeRix.Data.Bearing b = AddNewBearing();
            b.Value = value;
            // No heading is given, so the template's -1 stays; the signal reading is fixed at 255
            // and the site time comes from TimeSynchronizer.Now.
            b.SMeter = 255;
            b.SiteTimeStamp = TimeSynchronizer.Now;

			
			OnBearingAdded(b);
        }

        public void AddNewBearing(Bearing b)
        {
			// Copies the given bearing field by field into a new object, so the caller's instance
			// is not stored. Location, frequency and std deviations come from b, but GeoSourceID
			// and type are replaced by this source's.
			SolmeRix.Data.Bearing bb = new Bearing();

            bb.Location = new GeographicalLocation(b.Location);
            bb.Frequency = b.Frequency;
            bb.GeoSourceID = guid;
            bb.geoSourceType = Type;
            bb.Heading = b.Heading;
            bb.LocalTimeStamp = b.LocalTimeStamp;
            bb.RandomStdDev = b.RandomStdDev;
            bb.SiteTimeStamp = b.SiteTimeStamp;
            bb.SMeter = b.SMeter;
            bb.StdDev = b.StdDev;
            bb.Value = b.Value;
			
			OnBearingAdded(bb);
            

        }

        /// <summary>
        /// Appends before raising BearingAdded, so handlers already find the bearing in
        /// BearingList; every AddNewBearing overload ends here.
        /// </summary>
        protected void OnBearingAdded(Bearing b)
        {
			bearingList.Add(b);

            if (BearingAdded != null)
            {
                BearingAdded(this, new BearingArgs(b));
            }
        }

        private void OnHeadingChanged()
        {
            if (HeadingChanged != null)
            {
                HeadingChanged(this, null);
            }
        }

        private void OnLocationChanged()
        {
            if (LocationChanged != null)
            {

                LocationChanged(this, null);
            }
        }

        /// <summary>
        /// Raises DeviceConnectionChanged with this source as sender, whichever connection
        /// reported; the sender argument is not passed on.
        /// </summary>
        protected virtual void OnConnectionChanged(object sender)
        {
            
            if (DeviceConnectionChanged != null)
            {
                DeviceConnectionChanged(this, null);
            }
        }

        protected GeoSource(SerializationInfo info, StreamingContext ctx)
        {
            // The guid, type and locality are read first because CheckForSourceInDictionary needs
            // them to create the entry and set its size. The setters that follow write into that
            // entry.
            guid = new Guid(info.GetString("guid"));
            type = (GeoSourceType)info.GetInt16("type");
            locality = (GeoSourceLocality)info.GetInt16("locality");

            CheckForSourceInDictionary();

            // Read after the entry exists because the Name setter writes into it; a null saved
            // name leaves the getter to derive the label again.
            this.Name = info.GetString("name");
            geoLocation = (GeographicalLocation)info.GetValue("loc", typeof(GeographicalLocation));
            StdDev = info.GetDouble("stdDev");
            // Older saved data may not hold the location error base; it then stays 0.
            try
            {
                RandomStdDevBase = info.GetDouble("randomStdDevBase");
            }
            catch (SerializationException)
            {
            }
            // Enabled is not part of the saved data and is still true here, so the frequency is
            // applied and OnFrequencyChange may reset std deviations below 30.
            Frequency = info.GetDouble("freq");
            // These setters rewrite the entry through UpdateSourceData, including the derived
            // Name.
            NetworkID = info.GetInt32("rID");
            SourceID = info.GetInt32("sID");
            bearingList = (BearingList)info.GetValue("bList", typeof(BearingList));
            // Connection statuses fall back to Ready on any exception here, not only when older
            // data lacks the keys.
            try
            {
                DFConnectionStatus = (ConnectionStatus)info.GetInt16("dfConnect");
                ReceiverConnectionStatus = (ConnectionStatus)info.GetInt16("rxConnect");
            }
            catch (Exception)
            {
                DFConnectionStatus = ConnectionStatus.Ready;
                ReceiverConnectionStatus = ConnectionStatus.Ready;
            }
            
            
            
            
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext ctx)
        {
            info.AddValue("guid", guid.ToString());
            // The raw field is saved, not the Name getter, so an unset name stays unset and is
            // derived again after loading.
            info.AddValue("name", name);
            info.AddValue("type", Type);
            info.AddValue("loc", geoLocation, typeof(GeographicalLocation));
            info.AddValue("stdDev", StdDev);
            info.AddValue("randomStdDevBase", RandomStdDevBase);
            info.AddValue("locality", (short)locality);
            info.AddValue("freq", Frequency);
            info.AddValue("rID", NetworkID);
            info.AddValue("sID", SourceID);
            info.AddValue("bList", bearingList);
            info.AddValue("dfConnect", (short)DFConnectionStatus);
            info.AddValue("rxConnect", (short)ReceiverConnectionStatus);
           
        }
    }


    /// <summary>
    /// Adds DF and receiver connections to a GeoSource, held either as one shared object or as two.
    /// A MakeComConnection overload must run before StartDataCollection or StopDataCollection; the
    /// GeoSourceData constructor runs the parameterless one.
    /// </summary>
    [Serializable()]
    public class GeoSourceWithConnection : GeoSource
    {
        protected ComConnection dfConnection;
        public ComConnection DFConnection { get { return dfConnection; } }
        protected ComConnection rxConnection;

        /// <summary>
        /// Reports Down when no receiver connection exists and the live status otherwise; assigning
        /// still reaches only the base field, which this getter ignores.
        /// </summary>
        public override ConnectionStatus ReceiverConnectionStatus { get { if (rxConnection != null) return rxConnection.Status; 
            else return ConnectionStatus.Down; } }


        /// <summary>
        /// Idle when no DF connection exists, unlike the receiver getter, which reports Down.
        /// </summary>
        public override ConnectionStatus DFConnectionStatus { get { if (dfConnection == null) return ConnectionStatus.Idle; return dfConnection.Status; } }

        protected ComConnection gpsConnection;
        protected ComConnection compassConnection;
       



        public override bool PasswordAccepted
        {
            // Requires dfConnection to be set.
            get { return dfConnection.PasswordAccepted; }
        }

        public GeoSourceWithConnection(GeoSourceData sd)
            : base(sd)
        {
            // The base constructor has made sd the entry's data, so this builds connections from
            // sd.ComParms and its encoder and decoder types.
            MakeComConnection();
        }

        /// <summary>
        /// No connection is built when loading; call a MakeComConnection overload before starting
        /// data collection.
        /// </summary>
        protected GeoSourceWithConnection(SerializationInfo info, StreamingContext ctx)
            : base(info, ctx)
        {
        }

         

        /// <summary>
        /// Builds the DF and receiver connections separately, each from its own type and
        /// parameters, sharing the encoder and decoder types. Only SERIAL, TCP and UDP are handled;
        /// any other type leaves that field as it was, and the subscriptions below need both fields
        /// set. The parameters are not stored in the entry, so the parameterless overload cannot
        /// rebuild them.
        /// </summary>
        public void MakeComConnection(ComConnection.ConnectionType dfConnectionType, ComConnectionParameters dfConnectionParameters, ComConnection.ConnectionType rxConnectionType, ComConnectionParameters rxConnectionParameters, STEncoder.EncoderType encoderType, STDecoder.DecoderType decoderType)
        {


            switch (dfConnectionType)
            {
                case ComConnection.ConnectionType.SERIAL:
                    ComConnectionSerial serialConnection = new ComConnectionSerial(encoderType, decoderType);
                    serialConnection.SetSerialParameters(dfConnectionParameters.serialPortParameters.ComPortName, dfConnectionParameters.serialPortParameters.BaudRate);
                    this.dfConnection = serialConnection;

                    break;
                case ComConnection.ConnectionType.TCP:
                    ComConnectionIPTCPClient ipConnection = new ComConnectionIPTCPClient(encoderType, decoderType);
                    ipConnection.SetIPParameters(dfConnectionParameters.PortName, dfConnectionParameters.PortNumber);
                    this.dfConnection = ipConnection;
                    break;
                case ComConnection.ConnectionType.UDP:
                    ComConnectionIPUDP udpConnection = new ComConnectionIPUDP(encoderType, decoderType);
                    udpConnection.SetIPParameters(dfConnectionParameters.PortName, dfConnectionParameters.PortNumber);
                    this.dfConnection = udpConnection;
                    break;
                default:
                    break;
            }

            switch (rxConnectionType)
            {
                case ComConnection.ConnectionType.SERIAL:
                    ComConnectionSerial serialConnection = new ComConnectionSerial(encoderType, decoderType);
                    serialConnection.SetSerialParameters(rxConnectionParameters.serialPortParameters.ComPortName, rxConnectionParameters.serialPortParameters.BaudRate);
                    this.rxConnection = serialConnection;
                    break;
                case ComConnection.ConnectionType.TCP:
                    ComConnectionIPTCPClient ipConnection = new ComConnectionIPTCPClient(encoderType, decoderType);
                    ipConnection.SetIPParameters(rxConnectionParameters.PortName, rxConnectionParameters.PortNumber);
                    this.rxConnection = ipConnection;
                    break;
                case ComConnection.ConnectionType.UDP:
                    ComConnectionIPUDP udpConnection = new ComConnectionIPUDP(encoderType, decoderType);
                    udpConnection.SetIPParameters(rxConnectionParameters.PortName, rxConnectionParameters.PortNumber);
                    this.rxConnection = udpConnection;
                    break;
                default:
                    break;
            }

            dfConnection.ConnectionReady += this.device_ConnectionChanged;
            dfConnection.ConnectionMade += this.device_ConnectionChanged;
            dfConnection.ConnectionClosed += this.dfConnection_ConnectionClosed;

            // The receiver connection reports made and closed events, but not ready.
            rxConnection.ConnectionMade += this.device_ConnectionChanged;
            rxConnection.ConnectionClosed += this.dfConnection_ConnectionClosed;

            // The GPS and compass fields both point at the DF connection.
            this.compassConnection = this.dfConnection;
            this.gpsConnection = this.dfConnection; 
           
            
        }

        /// <summary>
        /// Both handlers drop their event arguments and funnel into OnConnectionChanged.
        /// </summary>
        private void dfConnection_ConnectionClosed(object sender, CloseEventArgs s)
        {
            OnConnectionChanged(sender);
        }


        private void device_ConnectionChanged(object sender, EventArgs s)
        {
            
            OnConnectionChanged(sender);
        }

        /// <summary>
        /// Rebuilds one connection from the parameters stored in the shared entry and uses it as
        /// both DF and receiver link. For TCP a non-empty URLName is used as the host instead of
        /// PortName; FILE uses PortName as the file name. Subscribing to DF events covers both
        /// fields because they hold the same object.
        /// </summary>
        public void MakeComConnection()
        {
            ComConnectionParameters connection = SourceData.SourceDictionary[Guid].GeoSourceData.ComParms;
            STEncoder.EncoderType encoderType = SourceData.SourceDictionary[Guid].GeoSourceData.EncoderType;
            STDecoder.DecoderType decoderType = SourceData.SourceDictionary[Guid].GeoSourceData.DecoderType;

            switch (connection.Type)
            {
                case ComConnection.ConnectionType.SERIAL:
                    ComConnectionSerial serialConnection = new ComConnectionSerial(encoderType, decoderType);
                    serialConnection.SetSerialParameters(connection.serialPortParameters.ComPortName, connection.serialPortParameters.BaudRate);
                    this.dfConnection = serialConnection;
                    this.rxConnection = serialConnection;
                    break;
                case ComConnection.ConnectionType.TCP:
                    ComConnectionIPTCPClient ipConnection = new ComConnectionIPTCPClient(encoderType, decoderType);
                    if (string.IsNullOrEmpty(connection.URLName))
                    {
                        ipConnection.SetIPParameters(connection.PortName, connection.PortNumber);
                    }
                    else
                    {
                        ipConnection.SetIPParameters(connection.URLName, connection.PortNumber);
                    }
                    this.dfConnection = ipConnection;
                    this.rxConnection = ipConnection;
                    break;
                case ComConnection.ConnectionType.UDP:
                    ComConnectionIPUDP udpConnection = new ComConnectionIPUDP(encoderType, decoderType);
                    udpConnection.SetIPParameters(connection.PortName, connection.PortNumber);
                    this.dfConnection = udpConnection;
                    this.rxConnection = udpConnection;
                    break;
                case ComConnection.ConnectionType.FILE:
                    ComConnectionFile fileConnection = new ComConnectionFile();
                    fileConnection.FileName = connection.PortName;
                    this.dfConnection = fileConnection;
                    this.rxConnection = fileConnection;

                    break;
                default:
                    break;
            }

            dfConnection.ConnectionReady += this.device_ConnectionChanged;
            dfConnection.ConnectionMade += this.device_ConnectionChanged;
            dfConnection.ConnectionClosed+=this.dfConnection_ConnectionClosed;
            this.gpsConnection = dfConnection;
            this.compassConnection = dfConnection;
             
            
           
        }



        /// <summary>
        /// Stores a copy of the parameters and coder types in the shared entry so the parameterless
        /// overload can rebuild the link later, then builds one shared connection the same way. The
        /// copy carries PortNumber, PortName, Type and the serial settings but not URLName, and TCP
        /// here always uses PortName.
        /// </summary>
        public void MakeComConnection(ComConnectionParameters dfConnectionParameters,STEncoder.EncoderType encoderType, STDecoder.DecoderType decoderType)
        {
            SourceData.SourceDictionary[Guid].GeoSourceData.ComParms = new ComConnectionParameters()
            {                
                PortNumber = dfConnectionParameters.PortNumber,
                PortName = dfConnectionParameters.PortName,
                Type = dfConnectionParameters.Type,
                serialPortParameters = new SerialPortParameters() { BaudRate = dfConnectionParameters.serialPortParameters.BaudRate, StopBits = dfConnectionParameters.serialPortParameters.StopBits, DataBits = dfConnectionParameters.serialPortParameters.DataBits, Parity = dfConnectionParameters.serialPortParameters.Parity, ComPortName = dfConnectionParameters.serialPortParameters.ComPortName }
            };

            SourceData.SourceDictionary[Guid].GeoSourceData.EncoderType = encoderType;
            SourceData.SourceDictionary[Guid].GeoSourceData.DecoderType = decoderType;

            


            switch (dfConnectionParameters.Type)
            {
                case ComConnection.ConnectionType.SERIAL:
                    ComConnectionSerial serialConnection = new ComConnectionSerial(encoderType, decoderType);
                    serialConnection.SetSerialParameters(dfConnectionParameters.serialPortParameters.ComPortName, dfConnectionParameters.serialPortParameters.BaudRate);
                    this.dfConnection = serialConnection;
                    this.rxConnection = serialConnection;

                    break;
                case ComConnection.ConnectionType.TCP:
                    ComConnectionIPTCPClient ipConnection = new ComConnectionIPTCPClient(encoderType, decoderType);
                    ipConnection.SetIPParameters(dfConnectionParameters.PortName, dfConnectionParameters.PortNumber);
                    this.dfConnection = ipConnection;
                    this.rxConnection = ipConnection;
                    break;
                case ComConnection.ConnectionType.UDP:
                    ComConnectionIPUDP udpConnection = new ComConnectionIPUDP(encoderType, decoderType);
                    udpConnection.SetIPParameters(dfConnectionParameters.PortName, dfConnectionParameters.PortNumber);
                    this.dfConnection = udpConnection;
                    this.rxConnection = udpConnection;
                    break;
                case ComConnection.ConnectionType.FILE:
                    ComConnectionFile fileConnection = new ComConnectionFile();
                    fileConnection.FileName = dfConnectionParameters.PortName;
                    this.dfConnection = fileConnection;
                    this.rxConnection = fileConnection;

                    break;
                default:
                    break;
            }

            dfConnection.ConnectionReady += this.device_ConnectionChanged;
            dfConnection.ConnectionMade += this.device_ConnectionChanged;
            dfConnection.ConnectionClosed += this.dfConnection_ConnectionClosed;
            this.gpsConnection = dfConnection;
            this.compassConnection = dfConnection;                
            
        }

        public void StartDataCollection()
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.ff ") + " Site " + this.Name + " connecting");
            
            dfConnection.Connect();
            // A shared DF and receiver object is connected once; separate ones are each connected.
            if (rxConnection != dfConnection)
            {
                rxConnection.Connect();
            }
        }

        public void StopDataCollection()
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.ff ") + " Closing connection with site " + this.Name );
            dfConnection.Disconnect(true);
            // Mirrors StartDataCollection: a shared connection is disconnected only once.
            if (dfConnection != rxConnection)
                rxConnection.Disconnect(true);
        }
    }

}
