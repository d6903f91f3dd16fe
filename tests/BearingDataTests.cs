using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Doppler.GeoConversion;
using SolmeRix.Collectors;
using SolmeRix.Data;
using Xunit;

namespace SolmeRix.Tests
{
	/// <summary>
	/// The rules written in BearingList and Bearing.
	/// </summary>
	public class BearingDataTests
	{
		private static readonly DateTime T0 = new DateTime(2011, 7, 20, 13, 24, 48);

		private static Bearing At(double value, int seconds)
		{
			return new Bearing { Value = value, SiteTimeStamp = T0.AddSeconds(seconds), LocalTimeStamp = T0.AddSeconds(seconds) };
		}

		/// <summary>
		/// Averages sum unit vectors, so they wrap across north; one bearing is its own average and
		/// none gives -1; only the newest maxSamples up to the time count.
		/// </summary>
		[Theory]
		[InlineData(new double[] { 350, 10 }, 10, 0.0, 2)]
		[InlineData(new double[] { 340, 350 }, 10, 345.0, 2)]
		[InlineData(new double[] { 10, 20, 30 }, 2, 25.0, 2)]
		[InlineData(new double[] { 42 }, 10, 42.0, 0)]
		[InlineData(new double[] { }, 10, -1.0, 0)]
		public void AverageWrapsAcrossNorth(double[] values, int maxSamples, double expected, int expectedSamples)
		{
			BearingList list = new BearingList();
			for (int i = 0; i < values.Length; i++)
			{
				list.Add(At(values[i], i));
			}
			int n = -5;
			double average = list.CalculateAverage(T0.AddMinutes(1), maxSamples, ref n);
			Assert.Equal(expected, average < 359.9999 ? average : average - 360, 6);
			Assert.Equal(expectedSamples, n);
		}

		/// <summary>
		/// A time span includes its start and excludes its end, and is a copy that the list may
		/// grow under; the enumerator walks every bearing; an empty batch adds nothing.
		/// </summary>
		[Fact]
		public void TimeSpanIncludesStartAndExcludesEnd()
		{
			BearingList list = new BearingList();
			for (int i = 0; i < 5; i++)
			{
				list.Add(At(i, i));
			}
			Assert.Equal(new double[] { 1, 2 }, list.GetBearingsInTimeSpan(T0.AddSeconds(1), T0.AddSeconds(3)).Select(b => b.Value));
			Assert.Equal(new double[] { 0, 1, 2, 3, 4 }, list.Select(b => b.Value));
			Assert.Equal(4, list.LatestBearing.Value);
			foreach (Bearing b in list.GetBearingsInTimeSpan(T0, T0.AddSeconds(2)))
			{
				list.Add(At(9, 9));
			}
			Assert.Equal(7, list.Count);
			Assert.Empty(new BearingList(new Bearing[0]));
		}

		/// <summary>
		/// Past its maximum the list moves its oldest bearings to a file, where ReadOverFlow finds
		/// them oldest first, at most as many as asked; later spills append after the last record;
		/// before any overflow ReadOverFlow gives null, and Clear deletes the file.
		/// </summary>
		[Fact]
		public void OverflowGoesToFileAndComesBack()
		{
			BearingList list = new BearingList(2);
			MethodInfo trim = typeof(BearingList).GetMethod("BearingAgeTimerDelegate", BindingFlags.NonPublic | BindingFlags.Instance);
			for (int i = 0; i < 5; i++)
			{
				list.Add(At(10 + i, i));
			}
			Assert.Null(list.ReadOverFlow(10));
			trim.Invoke(list, new object[] { null });
			Assert.Equal(new double[] { 13, 14 }, list.Select(b => b.Value));
			Assert.True(File.Exists(list.OverFlowFileName));
			Assert.Equal(new double[] { 10 }, list.ReadOverFlow(1).Select(b => b.Value));
			list.Add(At(15, 5));
			trim.Invoke(list, new object[] { null });
			Assert.Equal(new double[] { 10, 11, 12, 13 }, list.ReadOverFlow(10).Select(b => b.Value));
			list.Clear();
			Assert.False(File.Exists(list.OverFlowFileName));
			Assert.Equal(0, list.Count);
		}

		/// <summary>
		/// A bearing written to a file reads back whole: a mobile site's bearing still adds its
		/// heading.
		/// </summary>
		[Fact]
		public void BearingFileKeepsEveryField()
		{
			Bearing written = new Bearing { geoSourceType = GeoSource.GeoSourceType.MOBILE, Value = 300, Heading = 90, SMeter = 182, StdDev = 2, RandomStdDev = 3, Location = new GeographicalLocation(45, 7.5) };
			MemoryStream stream = new MemoryStream();
			written.WriteBearingToFile(new BinaryWriter(stream));
			stream.Position = 0;
			Bearing read = new Bearing();
			read.ReadBearingFromFile(new BinaryReader(stream));
			Assert.Equal(new double[] { 30, 182, 2, 3 }, new[] { read.Value, read.SMeter, read.StdDev, read.RandomStdDev });
		}

		/// <summary>
		/// A bearing times out once it is older than Timeout seconds; a Timeout of 0 never times out.
		/// </summary>
		[Theory]
		[InlineData(30, 30, false)]
		[InlineData(30, 31, true)]
		[InlineData(0, 100000, false)]
		public void TimeoutZeroNeverTimesOut(int timeout, int ageSeconds, bool timedOut)
		{
			int saved = Bearing.Timeout;
			Bearing.Timeout = timeout;
			try
			{
				Assert.Equal(timedOut, At(1, 0).TimedOut(T0.AddSeconds(ageSeconds)));
			}
			finally
			{
				Bearing.Timeout = saved;
			}
		}
	}
}
