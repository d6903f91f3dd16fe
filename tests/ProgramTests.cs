using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SolmeRix.Collectors;
using SolmeRix.Data;
using SolmeRix.Logging;
using SolmeRix.Properties;
using Xunit;

namespace SolmeRix.Tests
{
	public class ProgramTests
	{
		/// <summary>
		/// The main window loads the shipped site file, shows the SIM site's marker, collects its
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

		/// <summary>
		/// The main window makes its servers before it loads the sites whose events they
		/// follow (the licence check refuses them here, and the status says so), and lets go of the
		/// receiver of its last site when that site is deleted.
		/// </summary>
		[Fact]
		public void MainWindowMakesItsServersBeforeTheSitesAndLetsGoOfADeletedPrimary()
		{
			MessageLoop.Run(() =>
			{
				Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
				// A copy: the window saves the changed sites at exit.
				string siteFile = Path.GetTempFileName();
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sites", "SimSite.xml"), siteFile, true);
				string statusAtLoad = null;
				bool enabledBefore, enabledAfter;
				using (MainForm form = new MainForm(siteFile))
				{
					BindingFlags field = BindingFlags.Instance | BindingFlags.NonPublic;
					EventHandler loading = (o, e) => statusAtLoad = (string)typeof(MainForm).GetField("serverStatus", field).GetValue(form);
					SourceBucket.RealTimeSourceBucket.PrimarySourceChanged += loading;
					Settings.Default.RemoteSitePort = 1;
					form.Show();
					Settings.Default.RemoteSitePort = 0;
					SourceBucket.RealTimeSourceBucket.PrimarySourceChanged -= loading;
					ToolStrip receiverStrip = (ToolStrip)typeof(MainForm).GetField("receiverToolStrip", field).GetValue(form);
					enabledBefore = receiverStrip.Enabled;
					SourceBucket.DeleteRealTimeSource(SourceBucket.PrimarySource);
					enabledAfter = receiverStrip.Enabled;
					TextMessageRemoteSiteControl.Instance.Parent.Controls.Remove(TextMessageRemoteSiteControl.Instance);
					form.Close();
				}
				File.Delete(siteFile);
				Assert.Equal("Servers not started: Socket failed to initialize", statusAtLoad);
				Assert.True(enabledBefore);
				Assert.False(enabledAfter);
			});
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
				SourceDisplay marker = SourceDisplayManager.GetSourceDisplayForSource(primary);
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
