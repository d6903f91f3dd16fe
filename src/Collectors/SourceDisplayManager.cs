using SolmeRix.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolmeRix.Collectors
{
    /// <summary>
    /// Houses collection of source display panels and methods to add, remove and toggle params of a source display.
    /// A new source display panel is created for every new source found in the source bucket as these cannot be determined until run time.
    /// Each source display panel has its enable property change handled so that the matching sources are enabled or disabled.
    /// </summary>
    public static class SourceDisplayManager
    {
        static readonly object sourceDisplayListLock = new object();//used to ensure that thread always makes read/write synchronously

        private static List<SourceDisplay> sourceDisplayList = new List<SourceDisplay>();

        public static event EventHandler<SourceDisplayArgs> SourceDisplayRemoved;
        public static event EventHandler<SourceDisplayArgs> SourceDisplayAdded;

        public static List<SourceDisplay> SourceDisplayList
        {
            get
            {
                return sourceDisplayList;
            }
        }

        public static SourceDisplay AddSourceToSourceDisplay(GeoSource s)
        {
            SourceDisplay sd = GetSourceDisplayForGuid(s.Guid);
            if (sd == null)
            {
                sd = AddNewDisplaySource(s);
            }

            // The panel's enabled state wins over the incoming source, so a source seen again
            // inherits the earlier on/off choice.
            s.Enabled = sd.Source.Enabled;
            return sd;
        }

        private static void sourceDisplay_SourceDisplayEnableChange(object sender, EventArgs e)
        {
			// The sender is the panel, and its Source holds the flag just toggled; all sources
			// sharing that Guid in the bucket follow it.
			GeoSource sourceFromSourceList = ((SourceDisplay)sender).Source;

            if (sourceFromSourceList.Enabled)
            {
                SourceBucket.EnableSourcesWithSiteID(sourceFromSourceList.Guid); 
            }
            else
            {
                SourceBucket.DisableSourcesWithSiteID(sourceFromSourceList.Guid);
            }
        }

        private static SourceDisplay AddNewDisplaySource(GeoSource s)
        {
            // this is a new site.....add display picture and assign mouse events...
            SourceDisplay newSD = new SourceDisplay(s);
            lock (sourceDisplayListLock)
            {
                sourceDisplayList.Add(newSD);
            }

            newSD.SourceDisplayEnableChange += sourceDisplay_SourceDisplayEnableChange;
            newSD.MouseClick += sourceDisplay_MouseClick;
            
            // Only local sources can be selected with a click.
            if (s.Locality == GeoSource.GeoSourceLocality.LOCAL)
            {
                newSD.Selectable = true;
            }

            // The added event is raised with a null sender, because the manager is static.
            if (SourceDisplayAdded != null)
                SourceDisplayAdded(null, new SourceDisplayArgs(newSD));


            return newSD;
        }

        private static void sourceDisplay_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            SourceDisplay sd = (SourceDisplay)sender;

            // A click without Shift clears every other selection first, so the panel ends up
            // selected alone; with Shift the clicked panel toggles and the rest stay as they are.
            // Shift combined with other modifier keys counts as no Shift.
            if (System.Windows.Forms.Control.ModifierKeys != System.Windows.Forms.Keys.Shift)
            {
                DeselectAllSourceDisplays();
            }

            // toggle the selection state...
            sd.Selected = !sd.Selected;
            sd.Invalidate();
        }

        public static void DeselectAllSourceDisplays()
        {
            List<SourceDisplay> list;
            // Copies the list under the lock so that setting Selected and repainting run outside
            // it.
            lock (sourceDisplayListLock)
            {
                list = sourceDisplayList.ToList();
            }

            foreach (SourceDisplay sd in list)
            {
                if (sd.Selected)
                {
                    sd.Selected = false;
                    sd.Invalidate();
                }
            }
        }

        private static void DisablePlaybackSource(Guid sourceGuid)
        {
            GeoSource pbsource = SourceBucket.ActiveBucket.GetSourceWithID(sourceGuid);
            if (pbsource != null)
            {
                pbsource.Enabled = false;
            }
        }

        private static void EnablePlaybackSource(Guid sourceGuid)
        {
            GeoSource pbsource = SourceBucket.ActiveBucket.GetSourceWithID(sourceGuid);
            if (pbsource != null)
            {
                pbsource.Enabled = true;
            }
        }

        public static List<SourceDisplay> UpdateSourceDisplays()
        {
            // Live data is used when no bucket is active or the active one is the real-time
            // bucket; otherwise the active bucket holds playback sources.
            if (SourceBucket.ActiveBucket == SourceBucket.RealTimeSourceBucket || SourceBucket.ActiveBucket == null)
            {
                return UpdateSourceDisplays(SourceBucket.RealTimeSourceBucket, SourceDisplay.MODE.RealTime);
            }
            else
            {
                // if we are playing back a file then the active bucket will not be the real-time bucket...
                return UpdateSourceDisplays(SourceBucket.ActiveBucket, SourceDisplay.MODE.Playback);
            }
        }

        public static List<SourceDisplay> UpdateSourceDisplays(SourceBucket bucket, SourceDisplay.MODE newMode)
        {
            // this method updates the displayed sites ..
            List<SourceDisplay> newSourceDisplays = new List<SourceDisplay>();
            List<SourceDisplay> list;
            lock (sourceDisplayListLock)
            {
                list = sourceDisplayList.ToList();
            }

            // clear all previous ...flag as no longer valid
			foreach (SourceDisplay sDisplay in list)
			{
				// make sure all source displays are clear ...
				if (sDisplay.InvokeRequired)
				{
					// Off the UI thread the change is queued with BeginInvoke and may land after
					// this method returns, so callers cannot rely on Visible having changed yet.
					Action r = () =>
					{
						sDisplay.Visible = false;
					};
					sDisplay.BeginInvoke(r);
				}
				else
				{
					sDisplay.Visible = false;
				}
			}

            // Iterates a snapshot of the bucket's list, so sources added or removed elsewhere
            // during this pass do not break the enumeration.
            foreach (var s in bucket.SourceList.ToList())
            {
                // enable display panel (add if it does not already exist)
				SourceDisplay disp;
				lock (sourceDisplayListLock)
				{
					disp = sourceDisplayList.FirstOrDefault(x => x.Source.Guid == s.Guid);
				}

				if (disp == null)
                {
                    // this is a new site.....add display picture and assign mouse events...
                    disp = AddNewDisplaySource(s);
					// This list holds only the panels newly created during this call, and it is
					// what the method returns.
					newSourceDisplays.Add(disp);
				}
                else
                {
                    // An existing panel keeps the user's on/off choice, so a source that reappears
                    // takes the panel's enabled state rather than its own.
                    s.Enabled = disp.Source.Enabled;
                }

                // make sure that source's geolocation is set....
                if (disp.GeoLocation == null)
                {
                    disp.GeoLocation = s.GeoLocation;
                }

                if (disp.InvokeRequired)
                {
                    Action r = () =>
                    {
                        disp.Visible = true;
                    };
                    disp.BeginInvoke(r);
                }
                else
                {
                    disp.Visible = true;
                }
                disp.Mode = newMode;

                disp.Invalidate();
            }
            return newSourceDisplays;
        }

        public static SourceDisplay GetSourceDisplayForSource(GeoSource s)
        {
            SourceDisplay toret;
            lock (sourceDisplayListLock)
            {
                // Matches by reference, not by Guid, so a different GeoSource instance with the
                // same Guid finds nothing and returns null.
                toret = sourceDisplayList.FirstOrDefault(x => x.Source == s);
            }
            return toret;
        }

        /// <summary>
        /// Finds the marker whose source has this Guid, under the list lock; null if there is none.
        /// </summary>
        private static SourceDisplay GetSourceDisplayForGuid(Guid guid)
        {
            lock (sourceDisplayListLock)
            {
                return sourceDisplayList.FirstOrDefault(x => x.Source.Guid == guid);
            }
        }

        private static void RemoveDisplaySource(SourceDisplay sd)
        {
			if (sd != null)
			{
				lock (sourceDisplayListLock)
				{
					sourceDisplayList.Remove(sd);
				}

				// The event is raised before Dispose, so handlers can still use the panel while
				// detaching it from the screen.
				if (SourceDisplayRemoved != null)
				{
					SourceDisplayRemoved(null, new SourceDisplayArgs(sd));
				}

				sd.Dispose();
			}
        }

        public static void UpdateDisplaySource(GeoSource s)
        {
            SourceDisplay sd = GetSourceDisplayForGuid(s.Guid);
            // Throws if no panel has this source's Guid, since FirstOrDefault then returns null.
            sd.Source = s;            
        }

        public static void RemoveDisplaySource(GeoSource s)
        {
            SourceDisplay sd = GetSourceDisplayForGuid(s.Guid);
            // A Guid with no panel passes null, which the private overload ignores.
            RemoveDisplaySource(sd);
        }

        public static void RemoveAllDisplaySources()
        {
            // Takes the first panel under the lock, then removes it outside the lock, because
            // RemoveDisplaySource raises an event and disposes the panel, which should not run
            // while the lock is held.
            while (true)
            {
                SourceDisplay sd=null;
                lock (sourceDisplayListLock)
                {
                    if (sourceDisplayList.Count == 0)
                    {
                        break;
                    }
                    sd = sourceDisplayList[0];
                }
                SourceDisplayManager.RemoveDisplaySource(sd);
            }
        }
    }

    public class SourceDisplayArgs : EventArgs
    {
        private SourceDisplay sourceDisplay;
        public SourceDisplay SourceDisplay
        {
            get
            {
                return sourceDisplay;
            }
        }
        public SourceDisplayArgs(SourceDisplay sd)
        {
            sourceDisplay = sd;
        }
    }
}
