using System;
using System.Collections.Generic;
using System.Linq;
using SolmeRix.Collectors;
using SolmeRix.Data;

namespace SolmeRix.Targeting {
  /// <summary>
  /// Keeps the current average bearing of each enabled site on frequency and tells its listeners
  /// whenever the set changes. Each average is a Bearing carrying its site's GeoSourceID.
  /// </summary>
  public static class TargetManager {
    /// <summary>
    /// Newest bearings of a site that go into its average.
    /// </summary>
    private const int AverageSamples = 10;

    private static readonly object averageLock = new object();
    private static List<Bearing> averageBearings = new List<Bearing>();

    /// <summary>
    /// Raised with the whole current list of average bearings after every change.
    /// </summary>
    public static event UpdateAverageBearingDisplayForTarget AverageBearingsUpdated;

    /// <summary>
    /// Recomputes the averages from the real-time bucket's enabled sites on frequency, after a
    /// site was deleted, enabled or disabled.
    /// </summary>
    public static void UpdateTargetsForDeletedOrDisabledSource() {
      SetAverages(CalculateAverages(SourceBucket.RealTimeSourceBucket.EnabledSourcesOnFrequency));
    }

    /// <summary>
    /// Recomputes the averages from the playback bucket's enabled sites, after a playback site was
    /// inserted or removed. Outside playback there is no playback bucket and nothing changes.
    /// </summary>
    public static void UpdatePlaybackTargetsForInsertedSource() {
      SourceBucket playback = SourceBucket.ActiveBucket;
      if (playback == null || playback == SourceBucket.RealTimeSourceBucket) {
        return;
      }
      List<GeoSource> sources = playback.EnabledSources.Where(s => s.BearingList != null && s.BearingList.Count > 0).ToList();
      if (sources.Count > 0) {
        DateTime end = sources.Max(s => s.BearingList.LatestBearing.SiteTimeStamp);
        sources = playback.GetSourcesToUse(end);
      }
      SetAverages(CalculateAverages(sources));
    }

    /// <summary>
    /// Drops the average bearing of one site.
    /// </summary>
    public static void RemoveAverageBearingsForSource(Guid sourceGuid) {
      List<Bearing> remaining;
      lock (averageLock) {
        remaining = averageBearings.Where(b => b.GeoSourceID != sourceGuid).ToList();
      }
      SetAverages(remaining);
    }

    /// <summary>
    /// Average over each site's newest bearings, taken at the time of its latest bearing; sites
    /// with no bearings give none.
    /// </summary>
    private static List<Bearing> CalculateAverages(IEnumerable<GeoSource> sources) {
      List<Bearing> averages = new List<Bearing>();
      foreach (GeoSource s in sources.ToList()) {
        if (s.BearingList == null) {
          continue;
        }
        Bearing latest = s.BearingList.LatestBearing;
        if (latest == null) {
          continue;
        }
        int nSamples = 0;
        double average = s.BearingList.CalculateAverage(latest.SiteTimeStamp, AverageSamples, ref nSamples);
        if (average < 0) {
          continue;
        }
        // The heading stays -1, so Value gives back the average unrotated.
        Bearing b = new Bearing();
        b.GeoSourceID = s.Guid;
        b.geoSourceType = s.Type;
        b.Value = average;
        b.Frequency = latest.Frequency;
        b.Location = latest.Location;
        b.SMeter = latest.SMeter;
        b.StdDev = latest.StdDev;
        b.RandomStdDev = latest.RandomStdDev;
        b.SiteTimeStamp = latest.SiteTimeStamp;
        averages.Add(b);
      }
      return averages;
    }

    private static void SetAverages(List<Bearing> averages) {
      lock (averageLock) {
        averageBearings = averages;
      }
      UpdateAverageBearingDisplayForTarget handler = AverageBearingsUpdated;
      if (handler != null) {
        handler(new AverageBearingArgs { AverageBearings = averages.ToList() });
      }
    }
  }
}
