/*
 * Keeps the program's sets of direction-finding sources and their bearings: one static real-time
 * bucket fed by live sites, and a playback bucket loaded from a saved bearings file, with one of
 * them (or neither) active. Factory methods build each kind of source, add it to the real-time or
 * playback list, create its source display and hook its bearing, location, heading, frequency,
 * connection and enable events. Matching delete paths remove the display, display bearings and
 * list entry. The first entry of the real-time list, when it has DF and receiver, is the primary
 * source: its bearings prompt virtual sources to re-add their latest bearing, and its frequency is
 * copied to the other DF sites. Display bearings are marked for showing by time queries, local
 * site settings are saved and restored as XML, and bearing sessions use binary serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Drawing;
using Doppler.GeoConversion;
using SolmeRix.Communications;
using SolmeRix.Targeting;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using SolmeRix.Collectors;
using SolmeRix.SiteDialogs;
using SolmeRix.Logging;
using SolmeRix.Devices;
using System.Windows.Forms;

namespace SolmeRix.Data
{
	/// <summary>
	/// Instances hold one list of sources and one list of display bearings. The static members hold
	/// the shared state (primary source, active bucket, tuning frequency) and route work to the
	/// real-time or playback instance.
	/// </summary>
	public class SourceBucket
	{
		#region Constants and Enums

		/// <summary>
		/// Selects which bucket SetActiveSourceBucket makes active; NullBucket leaves none active
		/// while the displays stay in real-time mode.
		/// </summary>
		public enum SourceBucketType { RealTime, PlayBack, NullBucket };

		#endregion

		#region Private Variables

		/// <summary>
		/// Display entries for this bucket's bearings, placed by time in
		/// AddDisplayBearingFromSource. LoadFromFile replaces the object rather than its contents,
		/// so anything holding the old reference keeps the old list.
		/// </summary>
		private BindingList<DisplayBearing> bearingDisplayList = new BindingList<DisplayBearing>();
        /// <summary>
        /// Taken only by AddRealTimeSource, around the add and the SourceID choice; other readers
        /// and writers of sourceList do not take it.
        /// </summary>
        private readonly Object sourceListLock = new Object();
        /// <summary>
        /// In the real-time bucket, index 0 is the primary source when it is a
        /// GeoSourceWithDFandRX; PrimarySource and InsertPrimarySource depend on that position.
        /// </summary>
        private List<GeoSource> sourceList = new List<GeoSource>();
        /// <summary>
        /// Index into ColorEx.DefaultColors of the colour last handed to a saved mobile; it is
        /// static, so all saved mobiles cycle through one shared sequence.
        /// </summary>
        private static int savedMobileColor = 0;
        /// <summary>
        /// Shown or hidden whenever a primary source is set, edited or removed, with no null check,
        /// so it must be assigned through RadioModemToolStrip before those paths run.
        /// </summary>
        private static ToolStrip radioModemToolStrip;
        /// <summary>
        /// Bucket-level dirty flag; the IsDirty getter also consults the per-source flags in
        /// SourceData.
        /// </summary>
        private bool isDirty;

        #endregion

        #region Static Variables

        /// <summary>
        /// Raised with null sender and arguments after SetActiveSourceBucket switches the active
        /// bucket.
        /// </summary>
        public static event EventHandler SourceBucketChanged;
        /// <summary>
        /// Created at type initialization, so it exists before any source is added; every real-time
        /// factory and delete path works on this instance.
        /// </summary>
        public static SourceBucket RealTimeSourceBucket = new SourceBucket();
        private static SourceBucket playbackSourceBucket;
        /// <summary>
        /// Null when no bucket is active; changed only through the ActiveBucket setter.
        /// </summary>
        private static SourceBucket activeBucket;
        /// <summary>
        /// Shared tuning frequency; compared with exact double equality against source and bearing
        /// frequencies.
        /// </summary>
        private static double frequency;
        /// <summary>
        /// Sources retuned by the last Frequency set; s_FrequencyChanged checks this list to decide
        /// when every one of them has reached the frequency.
        /// </summary>
        private static List<GeoSource> activeLocalSources;

        #endregion

        #region Events

        public event EventHandler RealTimeSourceAdded;
        public event EventHandler RealTimeSourceRemoved;
        /// <summary>
        /// Raised by RemovePrimarySource with EventArgs and by RemoveRealTimeSource with null
        /// arguments, so a handler must accept both.
        /// </summary>
        public event EventHandler PrimarySourceRemoved;
        /// <summary>
        /// The sender is the new primary, or null when a removed primary leaves no
        /// GeoSourceWithDFandRX to take its place.
        /// </summary>
        public event EventHandler PrimarySourceChanged;
        /// <summary>
        /// Raised with null sender and arguments once every source retuned by the Frequency setter
        /// reports the new frequency.
        /// </summary>
        public static event EventHandler AllSourcesOnFrequency;

        #endregion

        #region Delegates

        #endregion

        #region Properties

        #region Static Properties

        /// <summary>
        /// Write-only: the bucket only ever shows and hides this strip.
        /// </summary>
        public static ToolStrip RadioModemToolStrip
        {
            set { radioModemToolStrip = value; }
        }


        /// <summary>
        /// Backed by an application setting in whole milliseconds; the setter truncates fractions
        /// (2.7 ms is stored as 2) and saves the settings on every set.
        /// </summary>
        public static TimeSpan SamplingInterval
        {
            get { return TimeSpan.FromMilliseconds(Properties.Settings.Default.SamplingInterval); }

            set
            {
                Properties.Settings.Default.SamplingInterval = (int)value.TotalMilliseconds;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Advances before reading and wraps to 1, so index 0 is never returned: with five colours
        /// the sequence is 1, 2, 3, 4, 1, 2 and so on.
        /// </summary>
        private static Color NextSavedMobileColor
        {
            get
            {
                if (++savedMobileColor == ColorEx.DefaultColors.Length)
                {
                    savedMobileColor = 1;
                }

                return ColorEx.DefaultColors[savedMobileColor];
            }
        }


        private static bool InPlayback 
        {
            get { return playbackSourceBucket != null && playbackSourceBucket == activeBucket; }
        }


        /// <summary>
        /// Always read from the real-time bucket, whichever bucket is active; null when the list is
        /// empty or its first entry has no DF and receiver.
        /// </summary>
        public static GeoSourceWithDFandRX PrimarySource
        {
            get
            {
                if (RealTimeSourceBucket.SourceList.Count > 0)
                {
                    if (RealTimeSourceBucket.SourceList[0] is GeoSourceWithDFandRX)
                    {
                        return (GeoSourceWithDFandRX)RealTimeSourceBucket.SourceList[0];
                    }
                    else return null;
                }
                else return null;
            }
            // Does nothing when the list is empty or value is already first. Otherwise the old
            // primary is unhooked but left in the list, moving down one place, and value is taken
            // out of wherever it was and reinserted at index 0.
            set
            {
                if (RealTimeSourceBucket.SourceList.Count > 0 && value != RealTimeSourceBucket.SourceList[0])
                {
                    if (RealTimeSourceBucket.SourceList[0] is GeoSourceWithDFandRX)
                    {
                        // Remove the existing saved Source
                        RemovePrimarySource();
                    }
                    // Move the new source to the first location in the SourceList;
                    RealTimeSourceBucket.SourceList.Remove(value);
                    InsertPrimarySource(value);
                }
            }
        }

        /// <summary>
        /// Unhooks the virtual-source relay and clears the IsPrimary flag without moving the
        /// source; the caller decides where it goes. The cast requires index 0 to hold a
        /// GeoSourceWithDFandRX.
        /// </summary>
        private static void RemovePrimarySource()
        {
            GeoSourceWithDFandRX s = (GeoSourceWithDFandRX)RealTimeSourceBucket.SourceList[0];
            s.BearingAdded -= primarySource_BearingAdded;
            if (SourceData.SourceDictionary.ContainsKey(s.Guid))
            {
                SourceData.SourceDictionary[s.Guid].IsPrimary = false;
            }
            InvalidateSourceDisplay(SourceDisplayManager.GetSourceDisplayForSource(s));
            RealTimeSourceBucket.PrimarySourceRemoved?.Invoke(s, new EventArgs());
        }


        /// <summary>
        /// Replaces the primary SourcePoint.
        /// </summary>
        /// <param name="value"></param>
        private static void InsertPrimarySource(GeoSourceWithDFandRX value)
        {
            // Index 0 is what makes this source primary; callers must not already have it in the
            // list, or it would appear twice.
            RealTimeSourceBucket.SourceList.Insert(0, value);
            // From now on each bearing from this source prompts the virtual sources to repeat
            // their latest bearing.
            value.BearingAdded += primarySource_BearingAdded;

            // This section is in case a source is removed and later re-instated
            if (SourceData.SourceDictionary.ContainsKey(value.Guid))
            {
                SourceData sourceData = SourceData.SourceDictionary[value.Guid];
                sourceData.IsPrimary = true;
                // The radio modem strip follows the new primary's settings; a source without a
                // SourceData entry leaves the strip as it was.
                if (sourceData.HasRadioModem)
                {
                    radioModemToolStrip.Show();
                }
                else
                {
                    radioModemToolStrip.Hide();
                }
            }
            InvalidateSourceDisplay(SourceDisplayManager.GetSourceDisplayForSource(value));
            // Changing the primary counts as an unsaved change.
            RealTimeSourceBucket.IsDirty = true;
            if (RealTimeSourceBucket.PrimarySourceChanged != null)
            {
                RealTimeSourceBucket.PrimarySourceChanged(value, new EventArgs());
            }
        }

        // Is performed on the UI so we need to Invoke.
        private static void InvalidateSourceDisplay(SourceDisplay sd)
        {
            // A null display is ignored; from a worker thread the repaint is queued with
            // BeginInvoke so the caller does not wait for the UI thread.
            if (sd != null)
            {
                if (sd.InvokeRequired)
                {
                    Action a = new Action(() => sd.Invalidate());
                    sd.BeginInvoke(a);
                }
                else
                {
                    sd.Invalidate();
                }
            }
        }

        /// <summary>
        /// Runs on every bearing from the primary: each VIRTUAL source re-adds the value of its own
        /// latest bearing stamped with the primary's site time, so virtual sources get a fresh
        /// bearing at the primary's pace. A virtual source with no bearing yet is skipped.
        /// </summary>
        private static void primarySource_BearingAdded(object sender, BearingArgs e)
        {
            foreach (GeoSource s in RealTimeSourceBucket.SourceList.Where(s => s.Type == GeoSource.GeoSourceType.VIRTUAL).ToList())
            {
                if (s.BearingList.LatestBearing != null)
                {
                    s.AddNewBearing(s.BearingList.LatestBearing.Value, -1, 255, e.Value.SiteTimeStamp);
                }
            }
        }

        #region Internal Use Properties

        #region Changing Bearing Derivatives

        /// <summary>
        /// Set only through SetActiveSourceBucket. Leaving a bucket for null un-marks its displayed
        /// bearings; switching straight to another bucket leaves the old bucket's marks as they
        /// are.
        /// </summary>
        public static SourceBucket ActiveBucket
        {
            get { return activeBucket; }
            private set
            {
                if (activeBucket != value )
                {
                    if (value == null && activeBucket != null)
                    {
                        // Clear the displayed bearings from the realtime bucket
                        foreach (DisplayBearing b in activeBucket.CurrentlyDisplayedBearings)
                        {
                            b.Displayed = false;
                        }
                    }

                    activeBucket = value;
                }
            }
        }
        
        /// <summary>
        /// True if the bucket flag is set or any LOCAL source has a dirty SourceData or
        /// GeoSourceData. Every local source needs an entry in SourceData.SourceDictionary, as the
        /// indexer is used without a check.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                if (isDirty) return true;

                foreach (GeoSource s in GetSourcesInLocality(GeoSource.GeoSourceLocality.LOCAL))
                {
                    if (SourceData.SourceDictionary[s.Guid].IsDirty)
                    {
                        return true;
                    }
                    if (SourceData.SourceDictionary[s.Guid].GeoSourceData.IsDirty)
                    {
                        return true;
                    }
                }

                return false;
            }

            // Setting true marks only the bucket; setting false also clears both flags on every
            // local source, as RetrieveLocalSources does after loading.
            set
            {
                isDirty = value;
                if (!isDirty)
                {
                    foreach (GeoSource s in GetSourcesInLocality(GeoSource.GeoSourceLocality.LOCAL))
                    {
                        SourceData.SourceDictionary[s.Guid].IsDirty = false;
                        SourceData.SourceDictionary[s.Guid].GeoSourceData.IsDirty = false;
                    }
                }
            }
        }

        /// <summary>
        /// Setting it retunes the real-time bucket's enabled LOCAL FIXED and MOBILE sources whose
        /// frequency differs, and records them in activeLocalSources. Playback and saved mobile
        /// sources are never retuned here. If no source differs, AllSourcesOnFrequency is not
        /// raised.
        /// </summary>
        public static double Frequency
        {
            get { return frequency; }
            set
            {
                frequency = value;
                // We don't care if any sources in Playback or SavedMobile are not on frequency
                activeLocalSources = RealTimeSourceBucket.GetSourcesOfType(GeoSource.GeoSourceType.FIXED)
                                        .Concat(RealTimeSourceBucket.GetSourcesOfType(GeoSource.GeoSourceType.MOBILE))
                                        .Where(s => s.Locality == GeoSource.GeoSourceLocality.LOCAL)
                                        .Where(s => s.Frequency != frequency)
                                        .Where(s => s.Enabled)
                                        .ToList();

                // The handler is attached before each set, so a FrequencyChanged raised during the
                // set is still caught; it removes itself on the first change it sees.
                foreach (GeoSource s in activeLocalSources.ToList())
                {
                    s.FrequencyChanged += s_FrequencyChanged;
                    s.Frequency = value;
                }

            }
        }

        /// <summary>
        /// Detaches itself from the sender, then checks the whole retune list. Example: with A and
        /// B retuned to 150.0, A's change finds B still off frequency and does nothing; B's change
        /// finds both on 150.0 and raises AllSourcesOnFrequency.
        /// </summary>
        private static void s_FrequencyChanged(object sender, EventArgs e)
        {
            ((GeoSource)sender).FrequencyChanged -= s_FrequencyChanged;
            bool allOnFrequency = true;
            foreach (GeoSource s in activeLocalSources)
            {
                if (s.Frequency != frequency)
                {
                    allOnFrequency = false;
                    break;
                }
            }
            if (allOnFrequency && AllSourcesOnFrequency != null)
            {
                AllSourcesOnFrequency(null, null);
            }
        }

        /// <summary>
        /// Only SAVED_MOBILE sources of the real-time bucket are checked. Matches are gathered
        /// first and deleted afterwards, because DeleteRealTimeSource removes from the same list
        /// being filtered.
        /// </summary>
        public static void RemoveSavedMobileSourcesNotOnFrequency()
        {
            IEnumerable<GeoSource> savedMobileSources = RealTimeSourceBucket.GetSourcesOfType(GeoSource.GeoSourceType.SAVED_MOBILE);

            List<GeoSource> mobiles = new List<GeoSource>();
            foreach (GeoSource s in savedMobileSources.ToList())
            {
                if (s.Frequency != frequency)
                {
                    mobiles.Add(s);
                }
            }
            foreach (GeoSource s in mobiles)
            {
                SourceBucket.DeleteRealTimeSource(s);
            }
        }

        /// <summary>
        /// Points ActiveBucket at the chosen bucket, rebuilds the source displays for it and raises
        /// SourceBucketChanged. PlayBack before any StartPlayback leaves ActiveBucket null, as
        /// NullBucket does, though the displays are updated in playback mode.
        /// </summary>
        public static void SetActiveSourceBucket(SourceBucketType type)
        {
            switch (type)
            {
                case SourceBucketType.PlayBack:
                    SourceBucket.ActiveBucket = SourceBucket.playbackSourceBucket;
                    SourceDisplayManager.UpdateSourceDisplays(SourceBucket.playbackSourceBucket, SourceDisplay.MODE.Playback);
                    break;
                case SourceBucketType.RealTime:
                    SourceBucket.ActiveBucket = SourceBucket.RealTimeSourceBucket;
                    SourceDisplayManager.UpdateSourceDisplays(SourceBucket.RealTimeSourceBucket, SourceDisplay.MODE.RealTime);
                    break;
                // No bucket is active, but the real-time sources stay on screen.
                case SourceBucketType.NullBucket:
                    SourceBucket.ActiveBucket = null;
                    SourceDisplayManager.UpdateSourceDisplays(SourceBucket.RealTimeSourceBucket, SourceDisplay.MODE.RealTime);
                    break;
            }
            if (SourceBucketChanged != null)
            {
                SourceBucketChanged(null, null);
            }
        }

        /// <summary>
        /// Earliest bearing site time across all sources of the active bucket; DateTime.MaxValue
        /// when no bucket is active or no source has bearings.
        /// </summary>
        public static DateTime StartCollectionTime
        {
            get
            {
                DateTime startTime = DateTime.MaxValue;

                if (ActiveBucket != null)
                {
                    foreach (GeoSource s in ActiveBucket.SourceList)
                    {
                        // DefaultIfEmpty keeps Min from throwing on a source with no bearings.
                        DateTime t = s.BearingList.Select(b => b.SiteTimeStamp).DefaultIfEmpty(DateTime.MaxValue).Min();
                        if (t < startTime)
                        {
                            startTime = t;
                        }
                    }
                }

                return startTime;
            }
        }

        #endregion

        #endregion

        #endregion

        #region Instance Properties

        public BindingList<DisplayBearing> BearingDisplayList
        {
            get { return bearingDisplayList; }
        }

        public List<GeoSource> SourceList
        {
            get { return sourceList; }
        }

        /// <summary>
        /// Evaluated again on each enumeration, so it reflects the Displayed flags at that moment.
        /// </summary>
        private IEnumerable<DisplayBearing> CurrentlyDisplayedBearings
        {
            get { return bearingDisplayList.Where(bd => bd.Displayed); }
        }

        public IEnumerable<Bearing> DisplayedBearings
        {
            get { return bearingDisplayList.Where(bd => bd.Displayed).Select(bd => bd.Bearing);}
        }

        /// <summary>
        /// Beacons are never included, even when enabled.
        /// </summary>
        public IEnumerable<GeoSource> EnabledSources
        {
            get
            {
                return sourceList.Where(s => s.Enabled && s.Type != GeoSource.GeoSourceType.BEACON);
            }
        }

        public IEnumerable<GeoSource> RemoteSiteSources
        {
            get { return sourceList.Where(s => s.Type == GeoSource.GeoSourceType.REMOTE_FIXED || s.Type == GeoSource.GeoSourceType.REMOTE_MOBILE); }
        }

        /// <summary>
        /// Uses the shared static frequency; only the list searched depends on the instance.
        /// </summary>
        public IEnumerable<GeoSource> EnabledSourcesOnFrequency
        {
            get { return GetEnabledSourcesOnFrequency(frequency); }
        }
        /// <summary>
        /// Needs a Ready DF connection, Enabled, not a beacon, and an exact frequency match, so
        /// 146.52 does not match 146.520001.
        /// </summary>
        public IEnumerable<GeoSource> GetEnabledSourcesOnFrequency(double frequency)
        {
            return sourceList.Where(s => (s.DFConnectionStatus == ConnectionStatus.Ready && s.Enabled && s.Frequency == frequency && s.Type != GeoSource.GeoSourceType.BEACON));
        }

        #endregion

        #endregion

        #region Exposed Instance Methods
        #region Playback Source Methods

        /// <summary>
        /// Replaces the playback bucket with one loaded from fileName. Saved mobiles created during
        /// the previous playback carry over: each is moved to the new bucket and given its last
        /// bearing again across the new file's time span. Nothing carries over on the first
        /// playback or when the new file yields no display bearings, which includes a failed load.
        /// </summary>
        public static void StartPlayback(string fileName)
        {
            SourceBucket sb = SourceBucket.playbackSourceBucket;
            SourceBucket.playbackSourceBucket = new SourceBucket();
            SourceBucket.playbackSourceBucket.LoadFromFile(fileName);

            if (sb != null && SourceBucket.playbackSourceBucket.BearingDisplayList.Count > 0)
            {
                // The first and last display entries are taken as the file's time range.
                DateTime pbBegin = SourceBucket.playbackSourceBucket.BearingDisplayList[0].Bearing.SiteTimeStamp;
                DateTime pbEnd = SourceBucket.playbackSourceBucket.BearingDisplayList.Last().Bearing.SiteTimeStamp;

                // Create a list of all mobile sources
                foreach (GeoSource mobile in sb.SourceList.Where(s => s.Type == GeoSource.GeoSourceType.PLAYBACK_SAVED_MOBILE).ToList())
                {
                    // Save the last bearing for the source
                    Bearing savedBearing = mobile.BearingList.LatestBearing;

                    // Move the source from sb to SourceBucket.playbackSourceBucket
                    sb.RemovePlaybackSource(mobile);
                    SourceBucket.playbackSourceBucket.AddPlaybackSource(mobile);

                    // Add the saved bearing at every mobile sampling interval, and at least once,
                    // so that the source keeps a bearing for the next playback
                    for (DateTime t = pbBegin; t <= pbEnd; t += SamplingInterval)
                    {
                        // Example: a range of 10:00:00 to 10:00:05 with a 2 s interval gives
                        // stamps 10:00:00, 10:00:02 and 10:00:04.
                        savedBearing.SiteTimeStamp = t;
                        mobile.AddNewBearing(savedBearing);
                    }
                }
            }
        }

        #endregion


        /// <summary>
        /// Builds a live DF and receiver site and adds it to the real-time bucket, where it becomes
        /// primary if there is none. A site whose port name matches the TCP host address of an
        /// existing local FIXED or MOBILE site is refused: its SourceData is dropped, the user is
        /// told and null returned, so callers must check. Handlers are attached after the add, so
        /// they miss events raised during it.
        /// </summary>
        public static GeoSourceWithDFandRX GetNewSourceWithDFandRX(GeoSourceData sourceData)
        {
            if (SourceBucket.GetSourceWithIPAddress(sourceData.ComParms.PortName) != null)
            {
                SourceData.SourceDictionary.Remove(sourceData.GUID);
                TopMostMessageBox.Show("A site with " + sourceData.ComParms.PortName + " already exists.", "Duplicate Site");
                return null;
            }
            GeoSourceWithDFandRX geoSource = new GeoSourceWithDFandRX(sourceData);
            RealTimeSourceBucket.AddRealTimeSource(geoSource);
            // Only receivers of type OTHER are given the shared frequency here; the others take
            // the primary's frequency in realTimeSource_ConnectionChanged once connected.
            if (sourceData.RXType == Receiver.ReceiverType.OTHER)
            {

                geoSource.Frequency = Frequency;
            }
            geoSource.DeviceConnectionChanged += realTimeSource_ConnectionChanged;
            geoSource.FrequencyChanged += realTimeSource_FrequencyChanged;
            geoSource.EnableChanged += s_EnableChanged;

            return geoSource;
        }

        /// <summary>
        /// Only a positive frequency from an enabled primary is copied. A FrequencyChanged raised
        /// by a secondary in response comes back here and is ignored, because its sender is not the
        /// primary.
        /// </summary>
        private static void realTimeSource_FrequencyChanged(object sender, EventArgs e)
        {
            // If PrimarySource changed, set secondary sources to same frequency
            if (sender == PrimarySource)
            {
                foreach (GeoSource s in RealTimeSourceBucket.SourceList)
                {
                    if (s is GeoSourceWithDFandRX && s != PrimarySource && PrimarySource.Frequency > 0 && PrimarySource.Enabled)
                    {
                        s.Frequency = PrimarySource.Frequency;
                    }
                }
            }
        }

        /// <summary>
        /// When a site's DF connection becomes Ready, the primary asks its receiver for the current
        /// frequency, while any other site copies the primary's frequency if that is positive.
        /// Other connection states are ignored.
        /// </summary>
        private static void realTimeSource_ConnectionChanged(object sender, EventArgs e)
        {
            GeoSourceWithDFandRX geoSource = (GeoSourceWithDFandRX)sender;
            if (geoSource.DFConnectionStatus == ConnectionStatus.Ready)
            {
                // Set the receiver to VFO mode before requesting the frequency
                if (geoSource.Receiver.RcvType == Receiver.ReceiverType.ICOM_R8600 && !geoSource.Receiver.Scanning &&
                    !geoSource.Receiver.Searching)
                {
                    geoSource.Receiver.SetRXToVFOMode();
                }
                if (geoSource == PrimarySource)
                {
                    geoSource.Receiver.RequestFrequency();
                }
                else
                {
                    if (PrimarySource.Frequency > 0)
                    {
                        geoSource.Frequency = PrimarySource.Frequency;
                    }
                }
            }
        }


        /// <summary>
        /// Builds a remote network site, disabled at first, adds it to the real-time bucket and
        /// attaches a RemoteDF device on the site's DF connection.
        /// </summary>
        public static GeoSourceRemoteSite GetRemoteNetworkSource(GeoSourceData sourceData)
        {
            GeoSourceRemoteSite geoSource = new GeoSourceRemoteSite(sourceData);
            geoSource.Enabled = false;
            RealTimeSourceBucket.AddRealTimeSource(geoSource);
            RemoteDF dfDevice = new RemoteDF(geoSource, geoSource.DFConnection);
            geoSource.RemoteDF = dfDevice;

            geoSource.EnableChanged += s_EnableChanged;
            geoSource.DeviceConnectionChanged += remoteSite_DeviceConnectionChanged;
            
            return geoSource;
        }

        /// <summary>
        /// On Idle the site is taken off the text messaging control and reconnected from scratch: a
        /// new com connection, a new RemoteDF on it, then Connect. On Ready it is added to text
        /// messaging. Other states change nothing.
        /// </summary>
        private static void remoteSite_DeviceConnectionChanged(object sender, EventArgs e)
        {
            GeoSourceRemoteSite geoSource = (GeoSourceRemoteSite)sender;
			switch (geoSource.DFConnectionStatus)
			{
				case ConnectionStatus.Idle:
	                TextMessageRemoteSiteControl.Instance.RemoveSite(geoSource);
	                geoSource.MakeComConnection();
	                RemoteDF dfDevice = new RemoteDF(geoSource, geoSource.DFConnection);
	                geoSource.RemoteDF = dfDevice;
	                geoSource.DFConnection.Connect();
					break;

	            case ConnectionStatus.Ready:
	                TextMessageRemoteSiteControl.Instance.AddSite(geoSource);
					break;
			}
		}


        /// <summary>
        /// Shared handler for enable changes, also called directly by DeleteRealTimeSource: targets
        /// are recomputed, and a DF and receiver site that is enabled but off the shared frequency
        /// is retuned.
        /// </summary>
        private static void s_EnableChanged(object sender, EventArgs e)
        {
            TargetManager.UpdateTargetsForDeletedOrDisabledSource();
            if (sender is GeoSourceWithDFandRX)
			{
				GeoSourceWithDFandRX geoSource = (GeoSourceWithDFandRX)sender;
				if (geoSource.Enabled && geoSource.Frequency != Frequency)
				{
					geoSource.Frequency = Frequency;
				}
			}
        }


        /// <summary>
        /// Creates a saved mobile from source s and bearing b: a new SourceData under a new GUID
        /// takes s's size and spread settings, b's position and the next saved-mobile colour. In
        /// real time or with no active bucket it becomes a SAVED_MOBILE in the real-time bucket at
        /// the shared frequency; in playback a PLAYBACK_SAVED_MOBILE with s's frequency. Bearing b,
        /// its heading and location and s's network ID are then copied in.
        /// </summary>
        public static GeoSource GetNewSavedMobileSource(GeoSource s, Bearing b)
        {
            SourceData sourceData = new SourceData();
            sourceData.GeoSourceData.GUID = Guid.NewGuid();
            SourceData.SourceDictionary.Add(sourceData.GeoSourceData.GUID, sourceData);
            // s must have an entry in SourceData.SourceDictionary, as its size is read from there.
            sourceData.Size = SourceData.SourceDictionary[s.Guid].Size;
            sourceData.GeoSourceData.Latitude = b.Location.latitude.Value;
            sourceData.GeoSourceData.Longitude = b.Location.longitude.Value;
            sourceData.GeoSourceData.Locality = GeoSource.GeoSourceLocality.LOCAL;
            sourceData.Color = NextSavedMobileColor;
            sourceData.GeoSourceData.StdDev = s.StdDev;
            sourceData.GeoSourceData.RandomStdDevBase = s.RandomStdDevBase;
            GeoSource geoSource = null;
            // If realtime or no bucket, create a real time source
            if (ActiveBucket == RealTimeSourceBucket || ActiveBucket == null)
            {
                geoSource = MakeRealTimeSavedMobile(sourceData);
            }
            // If playback, create a playback source
            else if (ActiveBucket != null && ActiveBucket == playbackSourceBucket)
            {
                geoSource = MakePlaybackSavedMobile(sourceData);
                geoSource.Frequency = s.Frequency;
            }
            geoSource.AddNewBearing(b);
            geoSource.Heading = b.Heading;
            geoSource.GeoLocation = b.Location;
            geoSource.NetworkID = s.NetworkID;
            return geoSource;
        }


        private static GeoSource MakeRealTimeSavedMobile(SourceData sd)
        {
            // Change the GeoSourceType to SavedMobile so we don't maintain connections, etc.
            sd.GeoSourceData.SourceType = GeoSource.GeoSourceType.SAVED_MOBILE;
            // The type must be set before this call, because MakeNewSourceFromSourceData chooses
            // naming and setup from it.
            GeoSource mobile = GetNewRealTimeSource(sd.GeoSourceData);
            return mobile;
        }


        private static GeoSource MakePlaybackSavedMobile(SourceData sd)
        {
            // Change the GeoSourceType to SavedMobile so we don't maintain connections, etc.
            sd.GeoSourceData.SourceType = GeoSource.GeoSourceType.PLAYBACK_SAVED_MOBILE;
            // The playback bucket must already exist, that is, StartPlayback must have run.
            GeoSource mobile = GetNewPlaybackSource(sd.GeoSourceData);
            return mobile;
        }


        private static GeoSource GetNewPlaybackSource(GeoSourceData sourceData)
        {
            GeoSource geoSource = MakeNewSourceFromSourceData(sourceData);
            playbackSourceBucket.AddPlaybackSource(geoSource);
            return geoSource;
        }


        public static GeoSource GetNewRealTimeSource(GeoSourceData sourceData)
        {
            // Creates a source with no device wiring from sourceData and adds it to the real-time
            // bucket.
            GeoSource geoSource = MakeNewSourceFromSourceData(sourceData);
            RealTimeSourceBucket.AddRealTimeSource(geoSource);
            return geoSource;
        }


        /// <summary>
        /// Builds a plain GeoSource at the data's latitude and longitude, then applies per-type
        /// setup. Beacons and virtual sources keep a stored name or get a numbered one; both saved
        /// mobile types are always numbered afresh. Virtual and saved mobile sources are marked
        /// Ready, which GetEnabledSourcesOnFrequency requires, and hooked for enable changes. Types
        /// not listed get only the location.
        /// </summary>
        private static GeoSource MakeNewSourceFromSourceData(GeoSourceData sourceData)
        {
            GeoSource geoSource = new GeoSource(sourceData);
            geoSource.GeoLocation = new GeographicalLocation(sourceData.Latitude, sourceData.Longitude);

            switch (geoSource.Type)
            {
                case GeoSource.GeoSourceType.BEACON:
                    if (string.IsNullOrEmpty(sourceData.Name))
                    {
                        AssignSiteNameAndNumber(geoSource);
                    }
                    else
                    {
                        geoSource.Name = sourceData.Name;
                    }
                    break;
                case GeoSource.GeoSourceType.VIRTUAL:
                    if (string.IsNullOrEmpty(sourceData.Name))
                    {
                        AssignSiteNameAndNumber(geoSource);
                    }
                    else
                    {
                        geoSource.Name = sourceData.Name;
                    }
                    geoSource.Frequency = frequency;
                    geoSource.EnableChanged += s_EnableChanged;
                    geoSource.DFConnectionStatus = ConnectionStatus.Ready;
                    break;
                case GeoSource.GeoSourceType.SAVED_MOBILE:
                    AssignSiteNameAndNumber(geoSource);
                    geoSource.Frequency = frequency;
                    geoSource.EnableChanged += s_EnableChanged;
                    geoSource.DFConnectionStatus = ConnectionStatus.Ready;
                    break;
                case GeoSource.GeoSourceType.PLAYBACK_SAVED_MOBILE:
                    AssignSiteNameAndNumber(geoSource);
                    // No frequency for playback sources
                    geoSource.EnableChanged += s_EnableChanged;
                    geoSource.DFConnectionStatus = ConnectionStatus.Ready;
                    break;
            }
            return geoSource;
        }


        /// <summary>
        /// Names s with its type's prefix and the lowest positive number not used by real-time
        /// sources of the same type, found by stripping the prefix from each existing name. Names
        /// that do not parse are skipped. Example: existing Virtual 1 and Virtual 3 give Virtual 2.
        /// Playback saved mobiles are numbered against the real-time bucket too.
        /// </summary>
        private static void AssignSiteNameAndNumber(GeoSource s)
        {
            string siteName = String.Empty;
            switch (s.Type)
            {
                case GeoSource.GeoSourceType.BEACON:
                    siteName = "Beacon ";
                    break;
                case GeoSource.GeoSourceType.VIRTUAL:
                    siteName = "Virtual ";
                    break;
                case GeoSource.GeoSourceType.SAVED_MOBILE:
                    siteName = "Saved Mobile ";
                    break;
                case GeoSource.GeoSourceType.PLAYBACK_SAVED_MOBILE:
                    siteName = "PB Saved Mobile ";
                    break;
            }
            IEnumerable<GeoSource> sources = RealTimeSourceBucket.GetSourcesOfType(s.Type);
            if (sources.Count() > 0)
            {
                List<int> siteNumbers = new List<int>();
                foreach (GeoSource moSite in sources.ToList())
                {
                    string moSiteNumStr = moSite.Name.Replace(siteName, String.Empty).Trim();
                    try
                    {
                        siteNumbers.Add(int.Parse(moSiteNumStr));
                    }
                    catch { }       // Nothing to do here; goes to next one
                }
                int siteNum = 0;
                // Counts up from 1 until a number is not in the list.
                while (++siteNum > 0)
                {
                    if (!siteNumbers.Contains(siteNum))
                    {
                        s.Name = siteName + siteNum.ToString();
                        break;
                    }
                }
            }
            else
            {
                s.Name = siteName + "1";
            }
        }


        /// <summary>
        /// A plain GeoSource in RADIO_MODEM locality, so it gets no SourceID and, not being a
        /// GeoSourceWithDFandRX, never becomes primary.
        /// </summary>
        public static GeoSource GetNewRadioModemSource(GeoSource.GeoSourceType type)
        {
            GeoSource geoSource = new GeoSource(type, GeoSource.GeoSourceLocality.RADIO_MODEM);
            RealTimeSourceBucket.AddRealTimeSource(geoSource);
            return geoSource;
        }


        /// <summary>
        /// Removed through RemoveRealTimeSource rather than DeleteRealTimeSource, so SourceData
        /// GUIDs are kept and s_EnableChanged is not run; the ToList copy lets the list shrink
        /// during the loop.
        /// </summary>
        public static void RemoveAllRadioModemSources()
        {
            //Remove a RadioModem source if one exists.
            foreach (GeoSource s in RealTimeSourceBucket.SourceList.Where(s => s.Locality == GeoSource.GeoSourceLocality.RADIO_MODEM).ToList())
            {
                RemoveRealTimeSource(s);
            }
        }


        /// <summary>
        /// Unlike AddRealTimeSource, no lock is taken, no SourceID is assigned, and neither a
        /// heading hook nor a site-edit handler is attached.
        /// </summary>
        private void AddPlaybackSource(GeoSource s)
        {
            sourceList.Add(s);
            SourceDisplay sDisp = SourceDisplayManager.AddSourceToSourceDisplay(s);
            sDisp.DeleteRequested += source_DeleteRequested;
            sDisp.Visible = true;
            sDisp.Mode = SourceDisplay.MODE.Playback;
            s.LocationChanged += s_LocationChanged;
            s.BearingAdded += source_BearingAdded;
            return;
        }

        /// <summary>
        /// While no primary exists, the first GeoSourceWithDFandRX is kept out of the list so
        /// InsertPrimarySource can place it at index 0 after the lock; every other source is
        /// appended. A LOCAL source then gets the lowest positive SourceID not held by a local
        /// source in the list: with 1, 2 and 4 present it gets 3. The display is hidden while
        /// playback is active.
        /// </summary>
        private void AddRealTimeSource(GeoSource s)
        {
            bool isPrimarySource = false;
            int sID = -1;
            lock (sourceListLock)
            {
                if (PrimarySource == null)
                {
                    if (s is GeoSourceWithDFandRX)
                    {
                        isPrimarySource = true;
                    }
                    else
                    {
                        sourceList.Add(s);
                    }
                }
                else
                {
                    sourceList.Add(s);
                }
                if (s.Locality == GeoSource.GeoSourceLocality.LOCAL)
                {
                    List<int> sIDs = sourceList.Where(source => source.Locality == GeoSource.GeoSourceLocality.LOCAL)
                        .Select(source => source.SourceID)
                        .ToList();
                    int i = 0;
                    while (++i >= 0)
                    {
                        if (!sIDs.Contains(i))
                        {
                            sID = i;
                            break;
                        }
                    }
                    s.SourceID = sID;
                }
            }
            if (isPrimarySource)
            {
                InsertPrimarySource((GeoSourceWithDFandRX)s);
            }

            s.BearingAdded += source_BearingAdded;

            s.LocationChanged += s_LocationChanged;
            s.HeadingChanged += s_HeadingChanged;

            var sDisp = SourceDisplayManager.AddSourceToSourceDisplay(s);
            sDisp.SiteEditRequired += source_SiteEditRequired;
            sDisp.DeleteRequested += source_DeleteRequested;
            sDisp.Visible = true;
            sDisp.Mode = SourceDisplay.MODE.RealTime;
            sDisp.Name = s.Name;
            if (playbackSourceBucket != null && ActiveBucket != null && ActiveBucket == playbackSourceBucket)
            {
                // if in playback, it shouldn't be visible now (we're looking at playback sites).
                // Will be set visible when realtime destination is selected
                sDisp.Visible = false;
            }
            // Raised with null arguments only after the source is fully wired, display included.
            if (RealTimeSourceAdded != null)
			{
				RealTimeSourceAdded(s, null);
			}
        }

        /// <summary>
        /// Routes a delete from a display to the active bucket; with no bucket active it is treated
        /// as real time.
        /// </summary>
        void source_DeleteRequested(object sender, EventArgs e)
        {
            SourceDisplay sourceDisplay = (SourceDisplay)sender;
            if (ActiveBucket == RealTimeSourceBucket || ActiveBucket == null)
            {
                SourceBucket.DeleteRealTimeSource(sourceDisplay.Source);
            }
            else if (ActiveBucket != null && ActiveBucket == playbackSourceBucket)
            {
                SourceBucket.DeletePlaybackSource(sourceDisplay.Source);
            }
        }

        /// <summary>
        /// Display edit requests land here; the display's source is cast to GeoSourceWithDFandRX.
        /// </summary>
        private static void source_SiteEditRequired(object sender, EventArgs e)
        {
            EditSiteFromSource((GeoSourceWithDFandRX)((SourceDisplay)sender).Source);
        }

        /// <summary>
        /// Opens the site dialog on the source's SourceData. When a new source is needed, the old
        /// one is removed and rebuilt from the same GeoSourceData. The primary and audio flags are
        /// captured first because the removal clears them, and restored before collection restarts.
        /// Name, colour and size are then applied to the display.
        /// </summary>
        public static void EditSiteFromSource(GeoSourceWithDFandRX source)
        {
            SourceData sd = SourceData.SourceDictionary[source.Guid];
            SourceDialog siteOp = new SourceDialog(sd);
            if (siteOp.ShowDialog() == DialogResult.OK)
            {
                if (siteOp.RequiresNewSource)
                {
                    bool isPrimarySource = sd.IsPrimary;
                    bool isAudioSource = sd.AudioSource;
                    SourceBucket.RemoveRealTimeSource(source);
                    source = SourceBucket.GetNewSourceWithDFandRX(sd.GeoSourceData);
                    if (source != null)
                    {
                        if (isPrimarySource)
                        {
                            // Moves the rebuilt site back to index 0 if another site took the
                            // primary role during the removal.
                            SourceBucket.PrimarySource = source;
                            sd.AudioSource = isAudioSource;
                        }
                        source.StartDataCollection();
                    }
                }
                // No source when the new one was refused as a duplicate
                if (source != null)
                {
                    SourceBucket.UpdateSource(sd);
                }
            }
            #region Add/Remove RadioModem Toolstrip from parent when operations changes.
            // Runs even when the dialog was cancelled, so the strip always matches the radio-modem
            // setting of a primary site.
            if (sd.IsPrimary)
            {
                if (sd.HasRadioModem)
                {
                    radioModemToolStrip.Show();
                }
                else
                {
                    radioModemToolStrip.Hide();
                }
            }
            #endregion
        }
        
        /// <summary>
        /// While a bucket is active, a LOCAL source's display heading is left to
        /// MarkBearingsForDisplayUsingLatest; otherwise the display follows the source directly.
        /// </summary>
        private void s_HeadingChanged(object sender, EventArgs e)
        {
            GeoSource s = (GeoSource)sender;
            SourceDisplay sDisp = SourceDisplayManager.GetSourceDisplayForSource(s);
            if (s.Locality != GeoSource.GeoSourceLocality.LOCAL || ActiveBucket == null)
            {
                if (sDisp != null)
                {
                    sDisp.Heading = s.Heading;
                }
            }
        }

        /// <summary>
        /// Same rule as for heading, except that beacon and virtual displays always follow the
        /// source's location.
        /// </summary>
        private void s_LocationChanged(object sender, EventArgs e)
        {
            GeoSource s = (GeoSource)sender;
            SourceDisplay sDisp = SourceDisplayManager.GetSourceDisplayForSource(s);
            if (s.Locality != GeoSource.GeoSourceLocality.LOCAL || ActiveBucket == null)
            {
                if (sDisp != null)
                {
                    sDisp.GeoLocation = s.GeoLocation;
                }
            }
            if (s.Type == GeoSource.GeoSourceType.BEACON || s.Type == GeoSource.GeoSourceType.VIRTUAL)
            {
                if (sDisp != null)
                {
                    sDisp.GeoLocation = s.GeoLocation;
                }
            }
        }

        private void source_BearingAdded(object sender, BearingArgs e)
        {
            var s = (GeoSource)sender;
            // for now, don't add mobile bearings if we aren't in real time mode
            if (s.Type == GeoSource.GeoSourceType.MOBILE &&
                activeBucket != RealTimeSourceBucket)
            {
                return;
            }
            // A MOBILE bearing is also dropped while its heading is not good; all others go to
            // this instance's display list.
            if (s.Type == GeoSource.GeoSourceType.MOBILE && !s.HeadingGood)
            {
                return;
            }
            AddDisplayBearingFromSource(s, e.Value);
        }

        /// <summary>
        /// Inserts a display entry right after the last entry timed at or before the bearing, or
        /// appends it when there is none. Example: entries at 10:00, 10:02 and 10:04 and a bearing
        /// at 10:03 give previousDB at index 1, so the new entry goes in at index 2. Disabled
        /// sources and bearings already listed are skipped.
        /// </summary>
        private void AddDisplayBearingFromSource(GeoSource s, Bearing b)
        {
            if (s.Enabled)
            {
                if (!bearingDisplayList.Select(bd => bd.Bearing).Contains(b))
                {
                    IEnumerable<DisplayBearing> bearingsBeforeTime = bearingDisplayList.Where(bd => bd.Bearing.SiteTimeStamp <= b.SiteTimeStamp);
                    if (bearingsBeforeTime.Count() > 0)
                    {
                        // OrderBy keeps list order among equal times, so a bearing with the same
                        // time as existing entries goes after all of them.
                        DisplayBearing previousDB = bearingsBeforeTime.OrderBy(bd => bd.Bearing.SiteTimeStamp).Last();
                        int i = bearingDisplayList.IndexOf(previousDB);
                        bearingDisplayList.Insert(i + 1, new DisplayBearing(s.Name, b));
                    }
                    else
                    {
                        bearingDisplayList.Add(new DisplayBearing(s.Name, b));
                    }
                    // A new frequency seen on a real-time primary bearing goes through the
                    // Frequency setter, which retunes the other local sites.
                    if (activeBucket == SourceBucket.RealTimeSourceBucket && s == SourceBucket.PrimarySource)
                    {
                        if (frequency != b.Frequency)
                        {
                            Frequency = b.Frequency;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Matches entries to the source's bearings with ==, removing at most one entry per
        /// bearing.
        /// </summary>
        public void RemoveDisplayedBearingsForSource(GeoSource source)
        {
            foreach (Bearing bearing in source.BearingList)
            {
                var displayBearing = bearingDisplayList.Where(bd => bd.Bearing == bearing).FirstOrDefault();
                if (displayBearing != null)
                {
                    bearingDisplayList.Remove(displayBearing);
                }
            }
        }

        /// <summary>
        /// Goes through the same checks and insert, so bearings already listed are skipped and a
        /// disabled source adds nothing.
        /// </summary>
        public void AddDisplayedBearingsForSource(GeoSource source)
        {
            foreach (Bearing b in source.BearingList)
            {
                AddDisplayBearingFromSource(source, b);
            }
        }

        /// <summary>
        /// Always deletes the first entry until the list is empty; each deleted primary first hands
        /// the role to the next DF and receiver site. Any display entries still left are cleared
        /// afterwards.
        /// </summary>
        public static void DeleteAllRealTimeSources()
        {
            while (RealTimeSourceBucket.SourceList.Count > 0)
            {
                SourceBucket.DeleteRealTimeSource(RealTimeSourceBucket.SourceList[0]);
            }
            RealTimeSourceBucket.BearingDisplayList.Clear();
        }

        /// <summary>
        /// Asks only when real-time SAVED_MOBILE sources exist; the lazy query is copied to a list
        /// before deleting, since deleting shrinks SourceList.
        /// </summary>
        public static void DeleteSavedMobileSources()
        {
            IEnumerable<GeoSource> savedMobiles = RealTimeSourceBucket.SourceList.Where(s => s.Type == GeoSource.GeoSourceType.SAVED_MOBILE);
            if (savedMobiles.Count() > 0 && TopMostMessageBox.Show("Would you like to delete all saved mobile sources?", "Delete All Saved Mobiles", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                List<GeoSource> mobiles = new List<GeoSource>();
                foreach (GeoSource s in savedMobiles.ToList())
                {
                    mobiles.Add(s);
                }
                foreach (GeoSource s in mobiles)
                {
                    SourceBucket.DeleteRealTimeSource(s);
                }
            }
        }

        /// <summary>
        /// Deletes the sources whose displays are selected. In real time, selected saved mobiles go
        /// without asking and other selected sites only after the user agrees. In playback only
        /// PLAYBACK_SAVED_MOBILE sources are deleted, and targets are recomputed once if any were.
        /// </summary>
        public static void DeleteSelectedSources()
        {
            if (ActiveBucket == RealTimeSourceBucket || ActiveBucket == null)
            {
                IEnumerable<GeoSource> selectedSources = SourceDisplayManager.SourceDisplayList.Where(sd => sd.Selected).Select(sd => sd.Source);
                IEnumerable<GeoSource> savedMobile = selectedSources.Where(s => s.Type == GeoSource.GeoSourceType.SAVED_MOBILE);
                IEnumerable<GeoSource> notSavedMobile = selectedSources.Where(s => s.Type != GeoSource.GeoSourceType.SAVED_MOBILE);
                List<GeoSource> sList = new List<GeoSource>();
                foreach (GeoSource s in savedMobile.ToList())
                {
                    sList.Add(s);
                }
                if (notSavedMobile.Count() > 0 && TopMostMessageBox.Show("Would you like to delete the selected sites?", "Delete Selected Sites", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    foreach (GeoSource s in notSavedMobile)
                    {
                        sList.Add(s);
                    }
                }
                // Deletions run only after both groups are collected, because deleting removes
                // displays and would change the lazy selection queries.
                foreach (GeoSource s in sList)
                {
                    SourceBucket.DeleteRealTimeSource(s);
                }
            }
            else if (ActiveBucket != null && ActiveBucket == playbackSourceBucket)
            {
                List<GeoSource> sList = SourceDisplayManager.SourceDisplayList.Where(sd => sd.Selected)
                                                                              .Select(sd => sd.Source)
                                                                              .Where(s => s.Type == GeoSource.GeoSourceType.PLAYBACK_SAVED_MOBILE)
                                                                              .ToList();
                foreach (GeoSource s in sList.ToList())
                {
                    SourceBucket.DeletePlaybackSource(s);
                }
                if (sList.Count > 0)
                {
                    TargetManager.UpdatePlaybackTargetsForInsertedSource();
                }
            }
        }

        private static void DeletePlaybackSource(GeoSource s)
        {
            // Display entries are removed before the bearing list is cleared, since they are
            // matched against that list.
            SourceBucket.playbackSourceBucket.RemoveDisplayedBearingsForSource(s);
            s.BearingList.Clear();
            SourceBucket.playbackSourceBucket.SourceList.Remove(s);
            SourceDisplayManager.RemoveDisplaySource(s);
        }

        /// <summary>
        /// After removal, s_EnableChanged recomputes targets and the SourceData GUID is set to
        /// Guid.Empty. The entry stays in the dictionary, so SaveLocalSources still writes it, but
        /// RetrieveLocalSources skips empty GUIDs and the site does not come back.
        /// </summary>
        public static void DeleteRealTimeSource(GeoSource s)
        {           
            RemoveRealTimeSource(s);
            SourceBucket.s_EnableChanged(s, new EventArgs());
            SourceData.SourceDictionary[s.Guid].GeoSourceData.GUID = Guid.Empty;
        }

        /// <summary>
        /// A DF and receiver site stops collecting first. If it was primary, its flags are cleared,
        /// the strip hidden and a new primary chosen while s is still in the list; the
        /// PrimarySource setter then also unhooks s as the outgoing entry at index 0. Display, list
        /// entry and average bearings go last, and the bucket is marked dirty.
        /// </summary>
        private static void RemoveRealTimeSource(GeoSource s)
        {
            bool wasPrimarySource = false;
            if (s is GeoSourceWithDFandRX)
            {
                GeoSourceWithDFandRX rtSiteWithDF = (GeoSourceWithDFandRX)s;
                rtSiteWithDF.StopDataCollection();

                // Fixed 200 ms pause on the calling thread between stopping collection and tearing
                // down the source.
                System.Threading.Thread.Sleep(200);

                if (rtSiteWithDF == PrimarySource)
                {
                    wasPrimarySource = true;
                    if (SourceData.SourceDictionary.ContainsKey(rtSiteWithDF.Guid))
                    {
                        SourceData sd = SourceData.SourceDictionary[rtSiteWithDF.Guid];
                        sd.AudioSource = false;
                        sd.IsPrimary = false;
                        radioModemToolStrip.Hide();
                    }
                    if (RealTimeSourceBucket.PrimarySourceRemoved != null)
                    {
                        RealTimeSourceBucket.PrimarySourceRemoved(rtSiteWithDF, null);
                    }
                }
            }
            // Display entries are removed before BearingList is cleared, because they are matched
            // against it.
            RealTimeSourceBucket.RemoveDisplayedBearingsForSource(s);
            s.BearingList.Clear();
            // SourceData.SourceDictionary must hold an entry for s here.
            SourceData.SourceDictionary[s.Guid].AudioSource = false;
            if (wasPrimarySource)
            {
                AssignNewPrimarySource(s);
            }
            SourceDisplayManager.RemoveDisplaySource(s);
            RealTimeSourceBucket.SourceList.Remove(s);
            TargetManager.RemoveAverageBearingsForSource(s.Guid);
            RealTimeSourceBucket.IsDirty = true;
			if (RealTimeSourceBucket.RealTimeSourceRemoved != null)
			{
				RealTimeSourceBucket.RealTimeSourceRemoved(s, null);
			}
        }


        /// <summary>
        /// Works on whichever bucket it is called on; StartPlayback uses it to take a saved mobile
        /// out of the previous playback bucket.
        /// </summary>
        private void RemovePlaybackSource(GeoSource s)
        {
            RemoveDisplayedBearingsForSource(s);
            s.BearingList.Clear();
            SourceList.Remove(s);
            SourceDisplayManager.RemoveDisplaySource(s);
        }

        /// <summary>
        /// Picks the first GeoSourceWithDFandRX in list order other than the outgoing source. With
        /// none, only PrimarySourceChanged is raised, with a null sender, and the outgoing source
        /// stays at index 0 until its caller removes it.
        /// </summary>
        private static void AssignNewPrimarySource(GeoSource notThisSource)
        {
            GeoSourceWithDFandRX newSource = null;
            foreach (GeoSource s in RealTimeSourceBucket.SourceList)
            {
                if (s is GeoSourceWithDFandRX && s != notThisSource)
                {
                    newSource = (GeoSourceWithDFandRX)s;
                    break;
                }
            }
            if (newSource != null)
            {
                PrimarySource = newSource;
            }
            else
            {
                if (RealTimeSourceBucket.PrimarySourceChanged != null)
                {
                    RealTimeSourceBucket.PrimarySourceChanged(null, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Single throws unless exactly one real-time source has the GUID, so this serves only
        /// sources of the real-time bucket. The display is made square at the stored size.
        /// </summary>
        public static void UpdateSource(SourceData sd)
        {
            // Get the source that matches the GUID of the source data object
            var source = RealTimeSourceBucket.SourceList.Single(s => s.Guid == sd.GeoSourceData.GUID);
            SourceDisplay sDisp = SourceDisplayManager.GetSourceDisplayForSource(source);
            source.Name = sd.GeoSourceData.Name;
            sDisp.BackColor = sd.Color;
            sDisp.Width = sd.Size;
            sDisp.Height = sd.Size;
            if (sDisp.InvokeRequired)
            {
                Action a = new Action(() => sDisp.Invalidate());
                sDisp.BeginInvoke(a);
            }
            else
            {
                sDisp.Invalidate();
            }
        }

        public static void UpdateSource(GeoSource s)
        {
            UpdateSource(SourceData.SourceDictionary[s.Guid]);
        }

        /// <summary>
        /// Drops the sources only; display bearings and the handlers attached to the sources
        /// remain.
        /// </summary>
        public void Clear()
        {
            sourceList.Clear();
        }

        /// <summary>
        /// Empties each source's bearings and the display list together, leaving the sources in
        /// place.
        /// </summary>
        public void ClearBearings()
        {
            foreach (GeoSource s in sourceList)
            {
                s.BearingList.Clear();
            }
            bearingDisplayList.Clear();
        }

        public GeoSource GetSourceWithID(Guid id)
        {
            return sourceList.Where(s => s.Guid == id).FirstOrDefault();
        }

        public IEnumerable<GeoSource> GetSourcesOfType(GeoSource.GeoSourceType type)
        {
            return sourceList.Where(s => s.Type == type);
        }

        /// <summary>
        /// Returns a new list of the real-time bucket's LOCAL sources that are
        /// GeoSourceWithConnection, so the caller holds a list separate from SourceList.
        /// </summary>
        public static List<GeoSourceWithConnection> SourcesWithConnections()
        {
            IEnumerable<GeoSource> gs = RealTimeSourceBucket.SourceList.
                                        Where(s => s.Locality == GeoSource.GeoSourceLocality.LOCAL).
                                        Where(s => s is GeoSourceWithConnection);
            List<GeoSourceWithConnection> sByConnections = new List<GeoSourceWithConnection>();
            foreach (GeoSourceWithConnection g in gs.ToList())
            {
                sByConnections.Add(g);
            }
            return sByConnections;
        }

        /// <summary>
        /// The OrderBy is on the same key as the filter, so list order is kept.
        /// </summary>
        public IEnumerable<GeoSource> GetSourcesInLocality(GeoSource.GeoSourceLocality locality)
        {
            return sourceList.Where(s => s.Locality == locality).OrderBy(s => s.Locality);
        }

        public IEnumerable<GeoSource> GetSavedMobileSources()
        {
            return sourceList.Where(s => s.Type == GeoSource.GeoSourceType.SAVED_MOBILE);
        }
        public IEnumerable<GeoSource> GetSourcesOnFrequency(double frequency)
        {
            return sourceList.Where(s => s.Frequency == frequency);
        }

        public IEnumerable<GeoSource> GetSourcesWithRemoteNetworkID(int id)
        {
            return sourceList.Where(s => s.NetworkID == id);
        }

        /// <summary>
        /// Both IDs must match; the first match in list order is returned, or null.
        /// </summary>
        public GeoSource GetSourceWithSiteID(int remoteNetworkID, int remoteSiteID)
        {
            return sourceList.Where(s => s.NetworkID == remoteNetworkID && s.SourceID == remoteSiteID).FirstOrDefault();
        }

        /// <summary>
        /// Searches both buckets by GUID; with no playback bucket an empty bucket is searched
        /// instead, so only real-time sources change.
        /// </summary>
        public static void DisableSourcesWithSiteID(Guid guid)
        {
            foreach (GeoSource s in (SourceBucket.playbackSourceBucket ?? new SourceBucket()).SourceList.Where(s => s.Guid == guid).Concat(
                SourceBucket.RealTimeSourceBucket.SourceList.Where(s => s.Guid == guid)))
            {
                s.Enabled = false;
            }
        }

        public static void EnableSourcesWithSiteID(Guid guid)
        {
            foreach (GeoSource s in (SourceBucket.playbackSourceBucket ?? new SourceBucket()).SourceList.Where(s => s.Guid == guid).Concat(
                SourceBucket.RealTimeSourceBucket.SourceList.Where(s => s.Guid == guid)))
            {
                s.Enabled = true;
            }
        }

        /// <summary>
        /// For each enabled source in use at time, marks one display bearing: the latest in the
        /// sampling window just before time, else the last qualifying bearing in list order. A
        /// bearing qualifies when timed at or before time and not timed out; saved mobile bearings
        /// skip the timeout. The display is shown, coloured and moved to that bearing's location
        /// and heading.
        /// </summary>
        public void MarkBearingsForDisplayUsingLatest(DateTime time, double frequency)
        {
            // Clear the current displayed bearings
            foreach (DisplayBearing db in CurrentlyDisplayedBearings.ToList())
            {
                db.Displayed = false;
            }
            List<GeoSource> activeSources;
            activeSources = GetSourcesToUse(time);
            foreach (GeoSource source in activeSources)
            {
                if (source.Enabled)
                {
                    IEnumerable<Bearing> bearings = source.BearingList.Where(b => (b.SiteTimeStamp <= time) && (!b.TimedOut(time) || b.geoSourceType == GeoSource.GeoSourceType.SAVED_MOBILE));
                    var sourcePoint = SourceDisplayManager.SourceDisplayList.Where(sDisp => sDisp.Source.Guid == source.Guid).FirstOrDefault();
                    if (bearings.Count() > 0)
                    {
                        // Example: time 10:00:10 with a 2 s interval searches [10:00:08,
                        // 10:00:10); a bearing stamped exactly 10:00:10 can only be picked by the
                        // fallback.
                        DateTime tLow = time - SourceBucket.SamplingInterval;
                        Bearing latestBearing = bearings.Where(b => ((b.SiteTimeStamp < time) && (b.SiteTimeStamp >= tLow)))
                            .OrderBy(b => b.SiteTimeStamp).LastOrDefault();
                        if (latestBearing == null)
                        {
                            latestBearing = bearings.Last();
                        }
                        if (latestBearing != null)
                        {
                            // The entry is found by site time and source ID rather than by
                            // reference; when several match, the last one is marked.
                            DisplayBearing db = bearingDisplayList.Where(bd => bd.Bearing.SiteTimeStamp == latestBearing.SiteTimeStamp && bd.Bearing.GeoSourceID == latestBearing.GeoSourceID).LastOrDefault();
                            if (db != null)
                            {
                                db.Displayed = true;
                                if (sourcePoint != null)
                                {
                                    db.BearingColor = sourcePoint.BackColor;
                                }
                            }
                            if (sourcePoint != null)
                            {
                                ShowHideSourceDisplay(sourcePoint, true);
                                sourcePoint.GeoLocation = latestBearing.Location;
                                sourcePoint.Heading = latestBearing.Heading;
                            }
                        }
                    }
                    else
                    {
                        // A saved mobile with nothing at or before time is hidden; other sources
                        // keep their display as it was.
                        if (source.Type == GeoSource.GeoSourceType.SAVED_MOBILE && sourcePoint != null)
                        {
                            ShowHideSourceDisplay(sourcePoint, false);
                        }
                    }
                }
            }
        }

        private void ShowHideSourceDisplay(SourceDisplay sourceDisplay, bool show)
        {
            // From a worker thread the change is queued on the UI thread with BeginInvoke, without
            // waiting.
            if (sourceDisplay.InvokeRequired)
            {
                Action a = new Action(() => sourceDisplay.Visible = show);
                sourceDisplay.BeginInvoke(a);
            }
            else
            {
                sourceDisplay.Visible = show;
            }
        }

        /// <summary>
        /// Checks only LOCAL FIXED and MOBILE real-time sources, casting each to
        /// GeoSourceWithDFandRX, and compares only TCP client connections' host address; other
        /// connection kinds never match.
        /// </summary>
        public static GeoSourceWithDFandRX GetSourceWithIPAddress(string ipAddr)
        {
            foreach (GeoSource s in RealTimeSourceBucket.sourceList.Where(s => (s.Type == GeoSource.GeoSourceType.FIXED ||
                                                                               s.Type == GeoSource.GeoSourceType.MOBILE) &&
                                                                               s.Locality == GeoSource.GeoSourceLocality.LOCAL).ToList())
            {
                ComConnection c = ((GeoSourceWithDFandRX)s).DFConnection;
                if (c is ComConnectionIPTCPClient)
                {
                    if (((ComConnectionIPTCPClient)c).HostAddress == ipAddr)
                    {
                        return (GeoSourceWithDFandRX)s;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// In playback, sources count when enabled, not a beacon, and holding a live bearing at
        /// time on the frequency GetFrequencyToUse picks; otherwise the enabled Ready sources on
        /// the shared frequency.
        /// </summary>
        public List<GeoSource> GetSourcesToUse(DateTime time)
        {
            if (ActiveBucket != null && ActiveBucket == playbackSourceBucket)
            {
                List<GeoSource> gs = new List<GeoSource>();
                double freq = GetFrequencyToUse(time);
                foreach (GeoSource s in EnabledSources)
                {
                    if (s.BearingList.Where(b => b.SiteTimeStamp <= time && !b.TimedOut(time)).Where(b => b.Frequency == freq).Count() > 0)
                    {
                        gs.Add(s);
                    }
                }
                return gs;
            }
            else
            {
                return GetEnabledSourcesOnFrequency(frequency).ToList();
            }
        }

        /// <summary>
        /// In playback, each enabled source votes with the frequency of its last live bearing at
        /// time, and the most votes win. Example: votes 146.5, 146.5 and 150.0 give 146.5. A tie
        /// goes to whichever frequency the dictionary enumerates first, and no votes gives 0.
        /// Outside playback the shared frequency is returned.
        /// </summary>
        public double GetFrequencyToUse(DateTime time)
        {
            double freq = 0;
            if (ActiveBucket != null && ActiveBucket == playbackSourceBucket)
            {
                //Find the most commonly used frequency
                Dictionary<double, int> freqCounts = new Dictionary<double, int>();
                foreach (GeoSource s in EnabledSources.ToList())
                {
                    IEnumerable<Bearing> bearings = s.BearingList.Where(b => b.SiteTimeStamp <= time && !b.TimedOut(time));
                    if (bearings.Count() > 0)
                    {
                        double f = bearings.Last().Frequency;
                        if (freqCounts.ContainsKey(f))
                        {
                            freqCounts[f]++;
                        }
                        else
                        {
                            freqCounts.Add(f, 1);
                        }
                    }
                }
                int maxCount = int.MinValue;
                foreach (KeyValuePair<double, int> p in freqCounts)
                {
                    if (p.Value > maxCount)
                    {
                        freq = p.Key;
                        maxCount = p.Value;
                    }
                }
            }
            else
            {
                freq = frequency;
            }

            return freq;
        }


        /// <summary>
        /// Marks every entry in the window (time - span, time], read by parsing each entry's DTG
        /// text. Example: 10:05:00 with a 60 s span marks entries after 10:04:00 up to and
        /// including 10:05:00. Everything is unmarked first, so earlier marks never linger.
        /// </summary>
        public void MarkBearingsForDisplayInTimeSpan(DateTime time, TimeSpan span)
        {
            // Clear the current displayed bearings
            foreach (DisplayBearing db in CurrentlyDisplayedBearings)
            {
                db.Displayed = false;
            }
            DateTime tStart = time - span;
            DateTime tEnd = time;
            foreach (DisplayBearing db in bearingDisplayList.Where(bd => DateTime.Parse(bd.DTG) <= tEnd && DateTime.Parse(bd.DTG) > tStart).ToList())
            {
                db.Displayed = true;
            }
        }

        public IEnumerable<Bearing> GetDisplayedBearingsForSource(GeoSource s)
        {
            // Matched by the bearing's GeoSourceID against the source's GUID.
            return DisplayedBearings.Where(b => b.GeoSourceID == s.Guid);
        }


        /// <summary>
        /// Display-list positions of the marked entries in ascending order; IndexOf gives the first
        /// position of each entry.
        /// </summary>
        public List<int> GetIndicesOfDisplayedBearings()
        {
            List<int> indicesToReturn = new List<int>();
            foreach (DisplayBearing db in CurrentlyDisplayedBearings.ToList())
            {
                indicesToReturn.Add(bearingDisplayList.IndexOf(db));
            }
            indicesToReturn.Sort();
            return indicesToReturn;
        }

        #region Load and Save Local Sources

        /// <summary>
        /// Writes the whole SourceData dictionary as XML, overwriting fileName. Entries of deleted
        /// sites (empty GUID) and non-local sites are written as well; they are filtered out on
        /// load. Any failure is logged and gives false.
        /// </summary>
        public static bool SaveLocalSources(String fileName)
        {
            try
            {
                XmlSerializer x = new XmlSerializer(typeof(SerializableDictionary<Guid, SourceData>));
                using (FileStream s = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    x.Serialize(s, SourceData.SourceDictionary);
                    return true;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.ff ") + "Unable to serialize the local sources");
                ExceptionLogger.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Replaces SourceData.SourceDictionary with the file's contents and rebuilds a real-time
        /// source for each LOCAL entry with a non-empty GUID: fixed and mobile as DF and receiver
        /// sites, virtual and beacon as plain sources, remote types as network sites. Other types
        /// stay in the dictionary only. Sources already in the bucket are kept. The saved primary
        /// is applied last, then everything is marked clean.
        /// </summary>
        public static bool RetrieveLocalSources(String fileName)
        {
            try
            {
                GeoSourceWithDFandRX primarySource = null;
                XmlSerializer x = new XmlSerializer(typeof(SerializableDictionary<Guid, SourceData>));
                // DTDs are refused and no resolver is set, so the reader loads nothing beyond the
                // file itself.
                XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (FileStream s = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (XmlReader reader = XmlReader.Create(s, readerSettings))
                {
                    SourceData.SourceDictionary = (SerializableDictionary<Guid, SourceData>)(x.Deserialize(reader));
                    // A copy, as a duplicate site is removed from the dictionary while this loop runs
                    foreach (KeyValuePair<Guid, SourceData> p in SourceData.SourceDictionary.ToList())
                    {
                        // Only dealing with Local sources
                        if (p.Value.GeoSourceData.GUID != Guid.Empty && p.Value.GeoSourceData.Locality == GeoSource.GeoSourceLocality.LOCAL)
                        {
                            // Need to keep the Size of the displayed source
                            int size = p.Value.Size;
                            GeoSource geoSource = null;
                            switch (p.Value.GeoSourceData.SourceType)
                            {
                                case GeoSource.GeoSourceType.FIXED:
                                    if (p.Value.IsPrimary)
                                    {
                                        // A refused duplicate returns null here, which also clears
                                        // primarySource.
                                        geoSource = primarySource = GetNewSourceWithDFandRX(p.Value.GeoSourceData);
                                    }
                                    else
                                    {
                                        geoSource = GetNewSourceWithDFandRX(p.Value.GeoSourceData);
                                    }
                                    break;
                                case GeoSource.GeoSourceType.MOBILE:
                                    if (p.Value.IsPrimary)
                                    {
                                        geoSource = primarySource = GetNewSourceWithDFandRX(p.Value.GeoSourceData);
                                    }
                                    else
                                    {
                                        geoSource = GetNewSourceWithDFandRX(p.Value.GeoSourceData);
                                    }
                                    break;
                                case GeoSource.GeoSourceType.VIRTUAL:
                                    geoSource = GetNewRealTimeSource(p.Value.GeoSourceData);
                                    break;
                                case GeoSource.GeoSourceType.BEACON:
                                    geoSource = GetNewRealTimeSource(p.Value.GeoSourceData);
                                    break;
                                case GeoSource.GeoSourceType.REMOTE_FIXED:
                                    geoSource = GetRemoteNetworkSource(p.Value.GeoSourceData);
                                    break;
                                case GeoSource.GeoSourceType.REMOTE_MOBILE:
                                    geoSource = GetRemoteNetworkSource(p.Value.GeoSourceData);
                                    break;
                            }
                            // Set the size of the displayed source
                            p.Value.Size = size;
                            // A refused duplicate has no source and no display to resize.
                            if (geoSource != null)
                            {
                                var sDisp = SourceDisplayManager.SourceDisplayList.Where(sd => sd.Source == geoSource).FirstOrDefault();
                                if (sDisp != null)
                                {
                                    if (sDisp.InvokeRequired)
                                    {
                                        Action a = new Action(() => sDisp.Size = new System.Drawing.Size(size, size));
                                        sDisp.BeginInvoke(a);
                                    }
                                    else
                                    {
                                        sDisp.Size = new System.Drawing.Size(size, size);
                                    }
                                }
                            }
                        }
                    }
                }
                // Applied after all sources exist, so the saved primary moves to index 0 even if
                // another DF and receiver site was added first and took the role.
                if (primarySource != null)
                {
                    PrimarySource = primarySource;
                }
                // Clears the bucket flag and every local source's flags, so a freshly loaded set
                // counts as saved.
                RealTimeSourceBucket.IsDirty = false;
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.ff ") + "Unable to deserialize local sources");
                ExceptionLogger.LogException(e);
                return false;
            }
        }


        #endregion


        #region Save and Load Bearings and Sources

        public bool Save(string fileName)
        {
            return Save(fileName, bearingDisplayList, sourceList);
        }

        /// <summary>
        /// Writes two objects in sequence to one stream, the display list then copies of every
        /// non-beacon source; LoadFromFile reads them back in that order. With no display bearings
        /// nothing is written and false is returned.
        /// </summary>
        public static bool Save(String fileName, BindingList<DisplayBearing> displayList, List<GeoSource> sList)
        {
            try
            {
                if (displayList.Count > 0)
                {
                    IFormatter formatter = new BinaryFormatter();
                    using (FileStream s = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        formatter.Serialize(s, displayList);
                        List<GeoSource> saveSourceList = new List<GeoSource>();
                        foreach (GeoSource source in sList)
                        {
                            if (source.Type != GeoSource.GeoSourceType.BEACON)
                            {
                                // Each source is saved as a new GeoSource built from it, so
                                // subclasses are written as the base type, which SavedFileBinder
                                // admits.
                                saveSourceList.Add(new GeoSource(source));
                            }
                        }
                        formatter.Serialize(s, saveSourceList);
                    }
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                System.Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.ff ") + "Unable to save file");
                ExceptionLogger.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Empties the source list, then replaces both lists with what the file holds; the loaded
        /// sources get no displays or event hooks here. A failure is logged and gives false.
        /// </summary>
        public bool LoadFromFile(string fileName)
        {
            try
            {
                Clear();
                IFormatter formatter = new BinaryFormatter();
                // Every type named in the stream goes through SavedFileBinder, so the file can
                // only rebuild the listed types.
                formatter.Binder = new SavedFileBinder();
                using (Stream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    bearingDisplayList = (BindingList<DisplayBearing>)formatter.Deserialize(stream);
                    sourceList = (List<GeoSource>)formatter.Deserialize(stream);
                }
                return true;
            }
            catch (Exception e)
            {
                System.Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.ff ") + "Unable to load file");
                ExceptionLogger.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Binds only the types that Save writes, so a file from elsewhere cannot make the
        /// formatter build any other type; LoadFromFile then fails as for a damaged file.
        /// </summary>
        private sealed class SavedFileBinder : SerializationBinder
        {
            /// <summary>
            /// Must cover every type reachable from what Save writes; a field of a new type in
            /// DisplayBearing, Bearing or GeoSource makes loading fail until that type is listed
            /// here.
            /// </summary>
            private static readonly Type[] savedTypes = { typeof(BindingList<DisplayBearing>), typeof(List<DisplayBearing>),
                typeof(DisplayBearing), typeof(Color), typeof(Bearing), typeof(GeoSource.GeoSourceType), typeof(Guid),
                typeof(GeographicalLocation), typeof(Angle), typeof(List<GeoSource>), typeof(GeoSource), typeof(BearingList),
                typeof(List<Bearing>) };

            /// <summary>
            /// Resolves the name with Type.GetType and accepts only an exact match with a listed
            /// type; a derived or unresolvable type throws SerializationException, which
            /// LoadFromFile catches and logs.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if (type == null || Array.IndexOf(savedTypes, type) < 0)
                {
                    throw new SerializationException("A saved bearings file does not hold " + typeName);
                }
                return type;
            }
        }
    	#endregion

        #endregion
    }
}
