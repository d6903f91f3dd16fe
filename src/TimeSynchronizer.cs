/*
 * Keeps an offset between the computer clock and GPS time so that Now and UTCNow report
 * GPS-corrected time. Each CalculateTimeDifference call stores a fresh offset and re-arms a
 * one-shot 10-second timer. If no call arrives before the timer fires, the offset falls back to
 * zero and GPSUpdated turns false.
 */
using System;
using System.Threading;
using SolmeRix.Data;

namespace SolmeRix {
  public static class TimeSynchronizer {
    static Timer gpsCheckTimer = new Timer(gpsUpdateTimerCallback, null, 10000, Timeout.Infinite);
    static bool gpsUpdated = false;
    public static bool GPSUpdated {
      get { return gpsUpdated; }
    }

    static void gpsUpdateTimerCallback(object state) {
      gpsUpdated = false;
      System.Diagnostics.Debug.WriteLine("Calibration: NO GPS UPDATE!");
      timeDifference = TimeSpan.Zero;
    }

    static TimeSpan timeDifference = TimeSpan.Zero;
    public static TimeSpan TimeDifference {
      get { return timeDifference; }
    }

    public static void CalculateTimeDifference(int hour, int minute, int second) {
      gpsCheckTimer.Change(Timeout.Infinite, Timeout.Infinite); // Stop timer
      DateTime computerTime = DateTime.UtcNow;
      // Only the time of day comes from GPS; the date is taken from the UTC clock, so near
      // midnight the two can be a day apart.
      DateTime constructedGPSTime = new DateTime(computerTime.Year, computerTime.Month, computerTime.Day, hour, minute, second);

      try {
        timeDifference = constructedGPSTime - computerTime;
        //Account for midnight rollovers
        if (timeDifference.Hours > 12) timeDifference -= TimeSpan.FromHours(24);
        else if (timeDifference.Hours < -12) timeDifference += TimeSpan.FromHours(24);
      } catch {
        timeDifference = TimeSpan.Zero;
        System.Diagnostics.Debug.WriteLine("Calibration: ERROR CALCULATING TIME DIFERENCE!");
      }

      gpsUpdated = true;
      gpsCheckTimer.Change(10000, Timeout.Infinite); // Restart timer
      System.Diagnostics.Debug.WriteLine("Calibration: Difference {0}", TimeDifference.TotalMilliseconds);
    }

    public static DateTime Now {
      get { 
        return DateTime.Now + timeDifference; 
      }
    }

    public static DateTime UTCNow {
      get { 
        return DateTime.UtcNow + timeDifference;
      }
    }
  }
}
