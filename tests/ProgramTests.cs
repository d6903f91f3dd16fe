using System;
using System.IO;
using System.Linq;
using SolmeRix.Collectors;
using SolmeRix.Data;
using SolmeRix.Logging;
using Xunit;

namespace SolmeRix.Tests
{
	public class ProgramTests
	{
		/// <summary>
		/// J2: the main window loads the shipped site file, shows the SIM site's marker, collects its
		/// playback bearings at the primary site and writes them to the bearing log.
		/// </summary>
		[Fact]
		public void MainWindowCollectsAndLogsTheShippedSitesBearings()
		{
			MessageLoop.Run(() => RunMainWindow());
			string log = new DirectoryInfo(BearingLogger.Logger.LogFileDirectory).GetFiles("Bearing*.csv")
				.OrderByDescending(f => f.LastWriteTimeUtc).First().FullName;
			string[] lines = File.ReadAllLines(log);
			Assert.Equal("Date,Time,Bearing,RSSI,Frequency,Site Name,Location", lines[0]);
			Assert.True(lines.Length >= 4);
			Assert.Contains("SIM site", lines[1]);
		}

		private static void RunMainWindow()
		{
			// As Program does: link files in the site settings are relative to the program.
			Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
			string siteFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sites", "SimSite.xml");
			using (MainForm form = new MainForm(siteFile))
			{
				form.Show();
				Assert.True(MessageLoop.WaitFor(() => SourceBucket.PrimarySource != null && SourceBucket.PrimarySource.BearingList.Count >= 3, 15000));
				GeoSourceWithDFandRX primary = SourceBucket.PrimarySource;
				SourceDisplay marker = SourceDisplayManager.GetSourceDisplayForsource(primary);
				Assert.NotNull(marker);
				Assert.Same(form, marker.FindForm());
				// The remote-site text control is the program's one instance, which later tests use:
				// it leaves the window before the window is disposed with its controls.
				TextMessageRemoteSiteControl.Instance.Parent.Controls.Remove(TextMessageRemoteSiteControl.Instance);
				form.Close();
				SourceBucket.DeleteRealTimeSource(primary);
			}
		}
	}
}
