/*
 * Each test points one of the shared static loggers (bearing, target, text message or remote) at
 * its own temporary folder, starts a session at T0 and queues one item. It then pumps messages
 * until the file holds exactly the expected lines. The folder and Enabled flag are saved first and
 * restored in finally, because later tests use the same logger instances. Dispose deletes the
 * temporary folder.
 */
using System;
using System.IO;
using Doppler.GeoConversion;
using SolmeRix.Data;
using SolmeRix.Logging;
using SolmeRix.Targeting;
using Xunit;

namespace SolmeRix.Tests
{
	/// <summary>
	/// The bearing, target, text-message and remote loggers write their files in the folder
	/// they are given.
	/// </summary>
	public class LoggerTests : IDisposable
	{
		/// <summary>
		/// The start time names every file: 2011-07-20 13:24:48 gives the suffix 20110720-132448.
		/// </summary>
		private static readonly DateTime T0 = new DateTime(2011, 7, 20, 13, 24, 48);
		private readonly string folder = Path.Combine(Path.GetTempPath(), "LoggerTests-" + Guid.NewGuid().ToString("N"));

		public void Dispose()
		{
			// A file a logger still holds open makes the delete throw IOException; it is ignored
			// so cleanup cannot fail a test.
			try { Directory.Delete(folder, true); } catch (IOException) { }
		}

		/// <summary>
		/// The file's lines joined by '|', read while the logger may still hold it open.
		/// </summary>
		private static string ReadShared(string file)
		{
			// Sharing ReadWrite and Delete lets this open succeed while the logger's own stream
			// still has the file.
			using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			using (StreamReader r = new StreamReader(fs))
			{
				// Splitting on both line endings and dropping empty entries makes the comparison
				// ignore the line-ending style and any trailing newline: "A\r\nB\r\n" becomes
				// "A|B".
				return string.Join("|", r.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries));
			}
		}

		/// <summary>
		/// Header first, then one line per queued item, drained by the timer while the session runs
		/// and written to a file named by the kind and the start time.
		/// </summary>
		[Theory]
		[InlineData("Bearing", "Bearing20110720-132448.csv", "Date,Time,Bearing,RSSI,Frequency,Site Name,Location|07/20/2011,13:24:48.0,41.5,182,150.25,Site A,45.000000 7.500000")]
		[InlineData("Target", "Target20110720-132448.csv", "Date,Time,Target Name,Target Location,CEP (m)|07-20-2011,13:24:48.0,T1,45.000000 7.500000,153")]
		[InlineData("Text", "Text20110720-132448.csv", "Date,Time,From,To,Text|07-20-2011,13:24:48,Base,All,hello")]
		[InlineData("Remote", "Remote20110720-132448.txt", "<Status/>")]
		public void LoggerWritesHeaderAndOneLinePerItem(string kind, string fileName, string expected)
		{
			GeographicalLocation location = new GeographicalLocation(45, 7.5);
			DataLogger logger;
			Action queue;
			switch (kind)
			{
				case "Bearing":
					logger = BearingLogger.Logger;
					SourceData sd = new SourceData();
					sd.GeoSourceData.Name = "Site A";
					Guid guid = Guid.NewGuid();
					SourceData.SourceDictionary[guid] = sd;
					// The expected line's "Site A" comes from the SourceData registered under guid
					// just above.
					queue = () => new BearingList().Add(new Bearing { GeoSourceID = guid, Value = 41.5, SMeter = 182, Frequency = 150.25, SiteTimeStamp = T0, Location = location });
					break;
				case "Target":
					logger = TargetLogger.Logger;
					// The lock matches the one held while the queue is drained; a CEP of 152.7
					// shows up as 153 in the expected line.
					queue = () => { lock (TargetLog.TargetQueue) TargetLog.TargetQueue.Enqueue(new TargetLog("T1", new PositionEstimate(T0, location, 152.7))); };
					break;
				case "Text":
					logger = TextMessageLogger.Logger;
					TextMessageLog.MyTextMessageName = "Base";
					TextMessageLog.IsMaster = true;
					queue = () => { lock (TextMessageLog.TextMessageQueue) TextMessageLog.TextMessageQueue.Enqueue(new TextMessageLog(new TextMessage { Sent = true, To = 0, Text = "hello", TimeStamp = T0 })); };
					break;
				default:
					logger = RemoteLogger.remoteLogger;
					queue = () => RemoteLogger.remoteLogger.Log("<Status/>\r\n");
					break;
			}
			string savedFolder = logger.LogFileDirectory;
			bool savedEnabled = logger.Enabled;
			try
			{
				logger.LogFileDirectory = Path.Combine(folder, kind);
				logger.Enabled = true;
				logger.StartLogging(T0);
				string file = Path.Combine(folder, kind, fileName);
				queue();
				// WaitFor pumps messages so the logger's timer can drain the queue; the failure
				// message shows what the file actually held.
				Assert.True(MessageLoop.WaitFor(() => ReadShared(file) == expected, 3000), ReadShared(file));
				logger.StopLogging();
				// Checked again after stopping, so a stop must neither remove a file that got data
				// nor add lines.
				Assert.Equal(expected, ReadShared(file));
			}
			finally
			{
				logger.StopLogging();
				logger.LogFileDirectory = savedFolder;
				logger.Enabled = savedEnabled;
			}
		}

		/// <summary>
		/// A session that got no data leaves no file; a disabled logger opens none.
		/// </summary>
		[Fact]
		public void UnusedLogFileIsRemoved()
		{
			TargetLogger logger = TargetLogger.Logger;
			string savedFolder = logger.LogFileDirectory;
			bool savedEnabled = logger.Enabled;
			try
			{
				logger.LogFileDirectory = folder;
				logger.Enabled = true;
				logger.StartLogging(T0);
				string file = Path.Combine(folder, "Target20110720-132448.csv");
				Assert.True(File.Exists(file));
				logger.StopLogging();
				// The file existed while the session ran, but with nothing logged, stopping
				// deletes it.
				Assert.False(File.Exists(file));

				logger.Enabled = false;
				logger.StartLogging(T0);
				Assert.False(File.Exists(file));
			}
			finally
			{
				logger.StopLogging();
				logger.LogFileDirectory = savedFolder;
				logger.Enabled = savedEnabled;
			}
		}
	}
}
