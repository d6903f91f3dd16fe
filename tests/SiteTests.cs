using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using Doppler.GeoConversion;
using SolmeRix.Collectors;
using SolmeRix.Communications;
using SolmeRix.Data;
using SolmeRix.Devices;
using SolmeRix.SiteDialogs;
using SolmeRix.Targeting;
using Xunit;

namespace SolmeRix.Tests
{
	/// <summary>
	/// Sites added, edited, enabled, disabled, deleted, saved and loaded through
	/// SourceBucket and their markers, as the workstation drives them. The sites are SIM direction
	/// finders on a playback file link.
	/// </summary>
	public class SiteTests : IDisposable
	{
		private readonly string folder;
		private readonly string simFile;
		private readonly ToolStrip radioModemStrip = new ToolStrip();

		public SiteTests()
		{
			MessageLoop.Install();
			folder = Path.Combine(Path.GetTempPath(), "SiteTests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			simFile = Path.Combine(folder, "sim.txt");
			File.WriteAllLines(simFile, new[] { "Bearing, 41.5, 182", "$GPGGA,120000,4500.000,N,00730.000,E,1,08,0.9,300.0,M,47.0,M,,*45", "Bearing, 42.0, 176" });
			radioModemStrip.Hide();
			SourceBucket.RadioModemToolStrip = radioModemStrip;
			SourceBucket.DeleteAllRealTimeSources();
			SourceBucket.SetActiveSourceBucket(SourceBucket.SourceBucketType.RealTime);
		}

		public void Dispose()
		{
			SourceBucket.DeleteAllRealTimeSources();
			try { Directory.Delete(folder, true); } catch (IOException) { }
		}

		private GeoSourceWithDFandRX AddSimSite(string name, double randomStdDevBase = 0, string tcpAddress = null)
		{
			SourceData sd = new SourceData();
			GeoSourceData g = sd.GeoSourceData;
			g.Name = name;
			g.RandomStdDevBase = randomStdDevBase;
			g.Latitude = 45;
			g.Longitude = 7.5;
			g.DFType = DirectionFinder.DF_TYPE.SIM;
			g.RXType = Receiver.ReceiverType.AOR_AR8600;
			g.ComParms.Type = tcpAddress == null ? ComConnection.ConnectionType.FILE : ComConnection.ConnectionType.TCP;
			g.ComParms.PortName = tcpAddress ?? simFile;
			return SourceBucket.GetNewSourceWithDFandRX(g);
		}

		/// <summary>
		/// Runs the action while a Forms timer answers the dialogs it opens: a site dialog gets the
		/// address and OK, a message box is closed.
		/// </summary>
		private static void AnsweringDialogs(string address, Action action)
		{
			using (Timer timer = new Timer { Interval = 100 })
			{
				timer.Tick += (o, e) =>
				{
					foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
					{
						if (f is SourceDialog)
						{
							f.Controls.Find("addressBox", true).Single().Text = address;
							((Button)f.Controls.Find("okButton", true).Single()).PerformClick();
						}
						else
						{
							f.Close();
						}
					}
				};
				timer.Start();
				action();
			}
		}

		private static void ClickMarkerItem(GeoSource s, string text)
		{
			SourceDisplay marker = SourceDisplayManager.GetSourceDisplayForSource(s);
			marker.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick();
		}

		/// <summary>
		/// Primary choice and re-choice, markers, frequency following, enabling from the marker
		/// and the radio-modem tool strip.
		/// </summary>
		[Fact]
		public void SitesArePrimaryFollowTheirPrimaryAndKeepTheirMarkers()
		{
			int added = 0, removed = 0;
			EventHandler<SourceDisplayArgs> onAdded = (o, e) => added++, onRemoved = (o, e) => removed++;
			SourceDisplayManager.SourceDisplayAdded += onAdded;
			SourceDisplayManager.SourceDisplayRemoved += onRemoved;
			try
			{
				GeoSourceWithDFandRX a = AddSimSite("A");
				GeoSourceWithDFandRX b = AddSimSite("B");
				Assert.Same(a, SourceBucket.PrimarySource);
				Assert.True(SourceData.SourceDictionary[a.Guid].IsPrimary);
				Assert.Equal(2, added);
				Assert.NotNull(SourceDisplayManager.GetSourceDisplayForSource(b));
				Assert.True(radioModemStrip.Visible);

				// A bearing of the primary on a new frequency moves the workstation and the other site.
				a.Frequency = 150.25;
				a.AddNewBearing(42, -1, 100, DateTime.Now);
				Assert.Equal(150.25, SourceBucket.Frequency);
				Assert.Equal(150.25, b.Frequency);
				Assert.Single(SourceBucket.RealTimeSourceBucket.BearingDisplayList);

				// The radio-modem strip follows the primary's HasRadioModem.
				SourceData.SourceDictionary[b.Guid].HasRadioModem = false;
				SourceBucket.PrimarySource = b;
				Assert.False(radioModemStrip.Visible);
				SourceBucket.PrimarySource = a;
				Assert.True(radioModemStrip.Visible);

				ClickMarkerItem(b, "Enabled");
				Assert.False(b.Enabled);
				ClickMarkerItem(b, "Enabled");
				Assert.True(b.Enabled);

				ClickMarkerItem(a, "Delete");
				Assert.Same(b, SourceBucket.PrimarySource);
				Assert.Null(SourceDisplayManager.GetSourceDisplayForSource(a));
				Assert.Equal(1, removed);
				Assert.False(radioModemStrip.Visible);
			}
			finally
			{
				SourceDisplayManager.SourceDisplayAdded -= onAdded;
				SourceDisplayManager.SourceDisplayRemoved -= onRemoved;
			}
		}

		/// <summary>
		/// Enabling, disabling and deleting sites recomputes the average bearing of every
		/// enabled site on frequency and tells TargetManager's listeners.
		/// </summary>
		[Fact]
		public void EnabledSitesOnFrequencyGiveTheirAverageBearing()
		{
			GeoSourceWithDFandRX a = AddSimSite("A");
			GeoSourceWithDFandRX b = AddSimSite("B");
			List<Bearing> averages = null;
			UpdateAverageBearingDisplayForTarget onUpdate = e => averages = e.AverageBearings;
			TargetManager.AverageBearingsUpdated += onUpdate;
			try
			{
				// A DF site whose direction finder is not built yet takes its link's ready too.
				GeoSourceWithDF bare = new GeoSourceWithDF(new GeoSourceData { ComParms = new ComConnectionParameters { Type = ComConnection.ConnectionType.FILE, PortName = simFile } });
				bare.StartDataCollection();
				a.StartDataCollection();
				Assert.True(MessageLoop.WaitFor(() => a.BearingList.Count >= 2 && a.DFConnectionStatus == ConnectionStatus.Ready && bare.DFConnectionStatus == ConnectionStatus.Ready, 5000));
				bare.StopDataCollection();
				SourceData.SourceDictionary.Remove(bare.Guid);
				ClickMarkerItem(b, "Enabled");
				Assert.Equal(a.Guid, averages.Single().GeoSourceID);
				Assert.InRange(averages.Single().Value, 41.5, 42.0);
				SourceBucket.DeleteRealTimeSource(a);
				Assert.Empty(averages);
			}
			finally
			{
				TargetManager.AverageBearingsUpdated -= onUpdate;
			}
		}

		/// <summary>
		/// A new saved mobile takes the lowest free number of its kind, also with no bucket
		/// active; its bearing is shown even when its marker is gone. With no bearings, there
		/// are none of a type and no start time.
		/// </summary>
		[Fact]
		public void SavedMobileTakesTheLowestFreeNumber()
		{
			Assert.Empty(BearingBucket.GetBearingsOfTypeInTimeSpan(GeoSource.GeoSourceType.MOBILE, DateTime.MinValue, DateTime.MaxValue));
			GeoSourceWithDFandRX a = AddSimSite("A");
			Assert.Equal(DateTime.MaxValue, SourceBucket.StartCollectionTime);
			Bearing b = new Bearing { Location = new GeographicalLocation(45.1, 7.6), Value = 10 };
			GeoSource m1 = SourceBucket.GetNewSavedMobileSource(a, b);
			GeoSource m2 = SourceBucket.GetNewSavedMobileSource(a, b);
			GeoSource m3 = SourceBucket.GetNewSavedMobileSource(a, b);
			Assert.Equal(new[] { "Saved Mobile 1", "Saved Mobile 2", "Saved Mobile 3" }, new[] { m1.Name, m2.Name, m3.Name });
			Assert.NotNull(SourceDisplayManager.GetSourceDisplayForSource(m3));
			SourceBucket.DeleteRealTimeSource(m2);
			Assert.Equal("Saved Mobile 2", SourceBucket.GetNewSavedMobileSource(a, b).Name);
			SourceDisplayManager.RemoveDisplaySource(m1);
			SourceBucket.RealTimeSourceBucket.MarkBearingsForDisplayUsingLatest(DateTime.Now, SourceBucket.Frequency);
			Assert.Contains(SourceBucket.RealTimeSourceBucket.DisplayedBearings, d => d.GeoSourceID == m1.Guid);
			SourceBucket.SetActiveSourceBucket(SourceBucket.SourceBucketType.NullBucket);
			Assert.Equal("Saved Mobile 4", SourceBucket.GetNewSavedMobileSource(a, b).Name);
		}

		/// <summary>
		/// The site dialog writes back what was changed and asks for a new site only when the
		/// link or a device changed.
		/// </summary>
		[Theory]
		[InlineData("siteNameTextBox", "Renamed", false)]
		[InlineData("sizeComboBox", "3", false)]
		[InlineData("addressBox", "other.txt", true)]
		[InlineData("dfAddressBox", "7", true)]
		[InlineData("passwordBox", "secret", true)]
		public void SiteDialogAsksForANewSiteOnlyForLinkChanges(string control, string value, bool requiresNewSource)
		{
			SourceData sd = new SourceData();
			sd.GeoSourceData.Name = "Site";
			using (SourceDialog dialog = new SourceDialog(sd))
			{
				dialog.Shown += (o, e) =>
				{
					Control c = dialog.Controls.Find(control, true).Single();
					if (c is ComboBox) ((ComboBox)c).SelectedIndex = int.Parse(value);
					else if (c is NumericUpDown) ((NumericUpDown)c).Value = int.Parse(value);
					else c.Text = value;
					((Button)dialog.Controls.Find("okButton", true).Single()).PerformClick();
				};
				Assert.Equal(DialogResult.OK, dialog.ShowDialog());
				Assert.Equal(requiresNewSource, dialog.RequiresNewSource);
			}
			GeoSourceData g = sd.GeoSourceData;
			string written = control == "siteNameTextBox" ? g.Name : control == "sizeComboBox" ? sd.Size.ToString()
				: control == "addressBox" ? g.ComParms.PortName : control == "dfAddressBox" ? g.DFAddress.ToString() : g.Password;
			Assert.Equal(control == "sizeComboBox" ? "21" : value, written);
		}

		/// <summary>
		/// The site file brings the sites back with their settings, primary and markers.
		/// </summary>
		[Fact]
		public void SavedSitesComeBackWithTheirSettings()
		{
			GeoSourceWithDFandRX a = AddSimSite("A");
			AddSimSite("B");
			SourceData sdA = SourceData.SourceDictionary[a.Guid];
			sdA.Color = Color.Red;
			sdA.Size = 18;
			SourceBucket.UpdateSource(sdA);
			Assert.Equal(18, SourceDisplayManager.GetSourceDisplayForSource(a).Width);
			Assert.True(SourceBucket.RealTimeSourceBucket.IsDirty);
			string file = Path.Combine(folder, "sites.xml");
			Assert.True(SourceBucket.SaveLocalSources(file));
			SourceBucket.DeleteAllRealTimeSources();

			Assert.True(SourceBucket.RetrieveLocalSources(file));
			Assert.Equal(new[] { "A", "B" }, SourceBucket.RealTimeSourceBucket.SourceList.Select(s => s.Name).OrderBy(n => n));
			GeoSourceWithDFandRX primary = SourceBucket.PrimarySource;
			Assert.Equal("A", primary.Name);
			Assert.Equal(a.Guid, primary.Guid);
			SourceData sd = SourceData.SourceDictionary[primary.Guid];
			Assert.Equal(Color.Red.ToArgb(), ((Color)sd.Color).ToArgb());
			Assert.Equal(18, sd.Size);
			Assert.Equal(simFile, sd.GeoSourceData.ComParms.PortName);
			Assert.Equal(ComConnection.ConnectionType.FILE, sd.GeoSourceData.ComParms.Type);
			Assert.Equal(DirectionFinder.DF_TYPE.SIM, sd.GeoSourceData.DFType);
			Assert.Equal(18, SourceDisplayManager.GetSourceDisplayForSource(primary).Width);
			Assert.False(SourceBucket.RealTimeSourceBucket.IsDirty);
		}

		/// <summary>
		/// A site whose address another site has is refused, on load and on edit, and
		/// the others stay.
		/// </summary>
		[Fact]
		public void SiteWithTheAddressOfAnotherIsRefused()
		{
			GeoSourceWithDFandRX a = AddSimSite("A", tcpAddress: "127.0.0.1");
			GeoSourceWithDFandRX b = AddSimSite("B", tcpAddress: "127.0.0.2");
			SourceData.SourceDictionary[b.Guid].GeoSourceData.ComParms.PortName = "127.0.0.1";
			string file = Path.Combine(folder, "sites.xml");
			Assert.True(SourceBucket.SaveLocalSources(file));
			SourceBucket.DeleteAllRealTimeSources();
			AnsweringDialogs(null, () => Assert.True(SourceBucket.RetrieveLocalSources(file)));
			Assert.Equal("A", SourceBucket.RealTimeSourceBucket.SourceList.Single().Name);

			GeoSourceWithDFandRX c = AddSimSite("C", tcpAddress: "127.0.0.3");
			AnsweringDialogs("127.0.0.1", () => SourceBucket.EditSiteFromSource(c));
			Assert.Equal("A", SourceBucket.RealTimeSourceBucket.SourceList.Single().Name);
		}

		/// <summary>
		/// Bearings collected from the playback file, saved with their sites, come back for
		/// playback, and the sites' settings stay as they were; a saved mobile keeps its bearing
		/// through playbacks of a file with one bearing.
		/// </summary>
		[Fact]
		public void SavedBearingsComeBackForPlayback()
		{
			GeoSourceWithDFandRX a = AddSimSite("A", 25);
			a.StartDataCollection();
			Assert.True(MessageLoop.WaitFor(() => SourceBucket.RealTimeSourceBucket.BearingDisplayList.Count >= 2, 5000));
			a.StopDataCollection();
			Bearing[] collected = SourceBucket.RealTimeSourceBucket.BearingDisplayList.Select(d => d.Bearing).ToArray();
			Assert.Contains(41.5, collected.Select(b => b.Value));
			string file = Path.Combine(folder, "bearings.bin");
			Assert.True(SourceBucket.RealTimeSourceBucket.Save(file));
			Assert.Equal(25, SourceData.SourceDictionary[a.Guid].GeoSourceData.RandomStdDevBase);
			BinaryFormatter formatter = new BinaryFormatter();
			using (MemoryStream m = new MemoryStream())
			{
				formatter.Serialize(m, a);
				m.Position = 0;
				Assert.Equal(a.Guid, ((GeoSource)formatter.Deserialize(m)).Guid);
			}

			// A radio-modem fixed site this workstation does not know comes back at its size.
			GeoSource r = SourceBucket.GetNewRadioModemSource(GeoSource.GeoSourceType.FIXED);
			r.GeoLocation = new GeographicalLocation(45.2, 7.7);
			string other = Path.Combine(folder, "other.bin");
			Assert.True(SourceBucket.Save(other, SourceBucket.RealTimeSourceBucket.BearingDisplayList, new List<GeoSource> { r }));
			SourceData.SourceDictionary.Remove(r.Guid);
			Assert.True(new SourceBucket().LoadFromFile(other));
			Assert.Equal(17, SourceData.SourceDictionary[r.Guid].Size);

			SourceBucket.StartPlayback(file);
			SourceBucket.SetActiveSourceBucket(SourceBucket.SourceBucketType.PlayBack);
			try
			{
				SourceBucket playback = SourceBucket.ActiveBucket;
				Assert.Equal(25, playback.SourceList.Single().RandomStdDevBase);
				Assert.Equal(25, SourceData.SourceDictionary[a.Guid].GeoSourceData.RandomStdDevBase);
				SourceDisplayManager.UpdateSourceDisplays();
				Assert.Equal(SourceDisplay.MODE.Playback, SourceDisplayManager.GetSourceDisplayForSource(a).Mode);
				Assert.NotSame(SourceBucket.RealTimeSourceBucket, playback);
				Assert.Equal(collected.Select(b => b.Value), playback.BearingDisplayList.Select(d => d.Bearing.Value));
				Assert.Equal(collected.Select(b => b.SiteTimeStamp), playback.BearingDisplayList.Select(d => d.Bearing.SiteTimeStamp));
				Assert.All(playback.BearingDisplayList, d => Assert.True(Math.Abs((DateTime.Parse(d.DTG) - d.Bearing.SiteTimeStamp).TotalMilliseconds) < 1));
				Assert.Equal("A", playback.SourceList.Single().Name);
				Assert.Equal(collected.Length, playback.SourceList.Single().BearingList.ToList().Count);
				GeoSource mobile = SourceBucket.GetNewSavedMobileSource(playback.SourceList.Single(), collected[0]);
				string single = Path.Combine(folder, "single.bin");
				Assert.True(SourceBucket.Save(single, new BindingList<DisplayBearing> { playback.BearingDisplayList[0] }, new List<GeoSource>()));
				SourceBucket.StartPlayback(single);
				SourceBucket.StartPlayback(single);
				Assert.Single(mobile.BearingList);
			}
			finally
			{
				SourceBucket.SetActiveSourceBucket(SourceBucket.SourceBucketType.RealTime);
			}
		}
	}
}
