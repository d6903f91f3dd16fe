using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SolmeRix.Collectors;
using SolmeRix.Communications;
using SolmeRix.Data;
using SolmeRix.Devices;
using Xunit;

namespace SolmeRix.Tests
{
	/// <summary>
	/// Direction finders, GPS and compass, through GeoSourceWithDFandRX built from its
	/// GeoSourceData, on a loopback TCP stand-in for the unit or a playback file.
	/// </summary>
	public class DirectionFinderTests
	{
		private readonly List<IDisposable> cleanup = new List<IDisposable>();
		private readonly List<GeoSourceWithDFandRX> sites = new List<GeoSourceWithDFandRX>();

		/// <summary>
		/// Runs the test body in a Windows Forms message loop and stops the sites and stand-ins
		/// it made before the loop is left.
		/// </summary>
		private void InLoop(Action body)
		{
			MessageLoop.Run(() =>
			{
				try
				{
					body();
				}
				finally
				{
					foreach (GeoSourceWithDFandRX s in sites)
						s.StopDataCollection();
					MessageLoop.WaitFor(() => false, 200);
					foreach (IDisposable d in cleanup)
						d.Dispose();
				}
			});
		}

		#region stand-in and helpers
		/// <summary>
		/// The unit's end of a loopback TCP link: it accepts the site's connection and keeps what
		/// the site sends.
		/// </summary>
		private sealed class UnitStandIn : IDisposable
		{
			private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			private readonly List<byte> received = new List<byte>();
			private TcpClient client;

			public UnitStandIn()
			{
				listener.Start();
				new Thread(() =>
				{
					try
					{
						TcpClient c = listener.AcceptTcpClient();
						client = c;
						byte[] buf = new byte[4096];
						int n;
						while ((n = c.GetStream().Read(buf, 0, buf.Length)) > 0)
							lock (received) received.AddRange(buf.Take(n));
					}
					catch (Exception) { }
				}) { IsBackground = true }.Start();
			}

			public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
			public bool Connected { get { return client != null; } }
			public byte[] Received { get { lock (received) return received.ToArray(); } }
			public string Text { get { return Encoding.ASCII.GetString(Received); } }

			public void Send(byte[] b)
			{
				client.GetStream().Write(b, 0, b.Length);
			}

			public void Send(string s)
			{
				Send(Encoding.ASCII.GetBytes(s));
			}

			public void Dispose()
			{
				if (client != null) client.Close();
				listener.Stop();
			}
		}

		private GeoSourceWithDFandRX StartSite(DirectionFinder.DF_TYPE df, Receiver.ReceiverType rx, STEncoder.EncoderType enc,
			STDecoder.DecoderType dec, ComConnection.ConnectionType link, string portName, int port,
			GeoSource.GeoSourceType type = GeoSource.GeoSourceType.FIXED, string user = null, string password = null,
			double randomStdDevBase = 0)
		{
			GeoSourceData g = new SourceData().GeoSourceData;
			g.RandomStdDevBase = randomStdDevBase;
			g.Name = "DF test";
			g.SourceType = type;
			g.DFType = df;
			g.RXType = rx;
			g.DFAddress = 0x50;
			g.RXAddress = 0x4A;
			g.EncoderType = enc;
			g.DecoderType = dec;
			g.Username = user;
			g.Password = password;
			g.ComParms.Type = link;
			g.ComParms.PortName = portName;
			g.ComParms.PortNumber = port;
			GeoSourceWithDFandRX site = new GeoSourceWithDFandRX(g);
			sites.Add(site);
			site.StartDataCollection();
			return site;
		}

		private UnitStandIn StandIn()
		{
			UnitStandIn unit = new UnitStandIn();
			cleanup.Add(unit);
			return unit;
		}

		private static void Wait(Func<bool> condition, string what, int ms = 5000)
		{
			Assert.True(MessageLoop.WaitFor(condition, ms), "timed out waiting for " + what);
		}

		/// <summary>
		/// An MPT frame as the unit sends it: STX, length, id, data, CRC, ETX.
		/// </summary>
		internal static byte[] MptFrame(int id, byte[] data)
		{
			byte[] body = new byte[] { (byte)id, (byte)(id >> 8) }.Concat(data).ToArray();
			return new EncoderMPT().Encode(new MessageSend(body, Message.MessageType.MPT));
		}

		private static byte[] MptFrame(int id, string text)
		{
			return MptFrame(id, Encoding.ASCII.GetBytes(text));
		}

		/// <summary>
		/// The (id, data) of each well-formed MPT frame in the bytes the site sent.
		/// </summary>
		private static List<KeyValuePair<int, byte[]>> MptFrames(byte[] b)
		{
			List<KeyValuePair<int, byte[]>> frames = new List<KeyValuePair<int, byte[]>>();
			for (int i = 0; i + 3 < b.Length; i++)
			{
				int len = b[i + 1] | (b[i + 2] << 8);
				if (b[i] != 0x02 || len < 2 || i + len + 5 >= b.Length || b[i + len + 5] != 0x03)
					continue;
				uint crc = Doppler.CRC.CRCCalculator.CalcCRC(b, i + 1, (uint)len + 2);
				if ((b[i + len + 3] | (b[i + len + 4] << 8)) != crc)
					continue;
				frames.Add(new KeyValuePair<int, byte[]>(b[i + 3] | (b[i + 4] << 8), b.Skip(i + 5).Take(len - 2).ToArray()));
				i += len + 5;
			}
			return frames;
		}

		private static bool HasFrame(UnitStandIn unit, int id, params byte[] data)
		{
			return MptFrames(unit.Received).Any(f => f.Key == id && f.Value.SequenceEqual(data));
		}

		/// <summary>
		/// A sentence on a DDF6002 channel, as the unit tags it (channel byte, count, up to 15 bytes).
		/// </summary>
		private static byte[] OnChannel(string channel, string sentence)
		{
			return new Encoder6002().Encode(new MessageSend(Encoding.ASCII.GetBytes(sentence), Message.MessageType.NMEA) { SentTo = channel });
		}

		private static string Gga(DateTime utc)
		{
			return "$GPGGA," + utc.ToString("HHmmss") + ".00,4807.500,N,01131.250,W,1,08,0.9,545.4,M,46.9,M,,*47\r\n";
		}

		private UnitStandIn LoggedInMptSite(out GeoSourceWithDFandRX site)
		{
			UnitStandIn unit = StandIn();
			site = StartSite(DirectionFinder.DF_TYPE.MPT, Receiver.ReceiverType.AOR_AR8600, STEncoder.EncoderType.MPT,
				STDecoder.DecoderType.MPT, ComConnection.ConnectionType.TCP, "127.0.0.1", unit.Port, user: "op1", password: "secret");
			GeoSourceWithDFandRX s = site;
			Wait(() => unit.Connected, "the connection");
			unit.Send("MPT unit\r\nlogin:");
			Wait(() => unit.Text.EndsWith("op1\r\n"), "the user name");
			Assert.False(s.PasswordAccepted);
			unit.Send("password:");
			Wait(() => unit.Text.EndsWith("secret\r\n"), "the password");
			unit.Send("ready:");
			Wait(() => s.PasswordAccepted, "the login");
			Wait(() => s.DFConnectionStatus == ConnectionStatus.Ready, "the ready link");
			return unit;
		}
		#endregion

		/// <summary>
		/// The MPT logs in with the site's user name and password, takes the receiver type and
		/// volume, reads its identity, and two bearing messages give two bearings with S-meter, the
		/// unit's time and the GPS position it relays.
		/// </summary>
		[Fact]
		public void MptSiteLogsInAndStoresTwoBearingsWithSMeterAndTime()
		{
			InLoop(() =>
			{
				GeoSourceWithDFandRX site;
				UnitStandIn unit = LoggedInMptSite(out site);
				DirectionFinderMPT df = (DirectionFinderMPT)site.DirectionFinder;
				Wait(() => HasFrame(unit, 0x0006, 3), "the receiver type (AR8600 = 3)");
				df.ReceiverVolume = 30;
				Wait(() => HasFrame(unit, 0x0004, 30), "the audio volume");

				int hardware = 0, software = 0;
				df.HardwareVersionReceived += (o, e) => hardware++;
				df.SoftwareVersionReceived += (o, e) => software++;
				unit.Send(MptFrame(0x000E, "2.1"));
				unit.Send(MptFrame(0x000F, "4.07"));
				Wait(() => hardware == 1 && software == 1, "the hardware and software identity");

				DateTime utc = DateTime.UtcNow.AddSeconds(-5);
				utc = utc.AddTicks(-(utc.Ticks % TimeSpan.TicksPerSecond));
				byte[] gga = Encoding.ASCII.GetBytes(Gga(DateTime.UtcNow));
				unit.Send(MptFrame(0x0026, new byte[] { 1 }.Concat(gga.Take(20)).ToArray()));
				unit.Send(MptFrame(0x0026, new byte[] { 1 }.Concat(gga.Skip(20)).ToArray()));
				Wait(() => site.Gps.Location != null, "the GPS position inside serial-port data");

				unit.Send(MptFrame(0x0000, "123.4,200,2,512," + utc.ToString("HH:mm:ss")));
				unit.Send(MptFrame(0x0000, "45.5,87,2,300," + utc.AddSeconds(1).ToString("HH:mm:ss")));
				Wait(() => site.BearingList.Count == 2, "two bearings");
				Bearing[] b = site.BearingList.ToArray();
				Assert.Equal(new[] { 123.4, 45.5 }, b.Select(x => x.Value));
				Assert.Equal(new[] { 200, 87 }, b.Select(x => x.SMeter));
				Assert.Equal(DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime(), b[0].SiteTimeStamp);
				Assert.Equal(DateTime.SpecifyKind(utc.AddSeconds(1), DateTimeKind.Utc).ToLocalTime(), b[1].SiteTimeStamp);
				Assert.Equal(48.125, b[1].Location.latitude.Value, 6);
				Assert.Equal(-11.520833, b[1].Location.longitude.Value, 5);
			});
		}

		/// <summary>
		/// Setting the frequency tunes the receiver through the MPT and picks the antenna by band;
		/// calibration sends the bearing and starts and ends.
		/// </summary>
		[Fact]
		public void MptSiteFrequencyTunesReceiverPicksAntennaAndCalibrates()
		{
			InLoop(() =>
			{
				GeoSourceWithDFandRX site;
				UnitStandIn unit = LoggedInMptSite(out site);
				site.AntennaSwitchingEnabled = true;
				foreach (var band in new[] { Tuple.Create(150.0, 0), Tuple.Create(300.0, 1), Tuple.Create(600.0, 2) })
				{
					site.Frequency = band.Item1;
					byte[] hz = BitConverter.GetBytes((uint)(band.Item1 * 1e6));
					Wait(() => HasFrame(unit, 0x0014, hz), "the receiver frequency " + band.Item1);
					Wait(() => HasFrame(unit, 0x0030, (byte)band.Item2), "the antenna for " + band.Item1);
				}
				unit.Send(MptFrame(0x0014, BitConverter.GetBytes(300000000u)));
				Wait(() => site.Frequency == 300, "the receiver's frequency");

				int started = 0, ended = 0;
				site.CalibrationStarted += (o, e) => started++;
				site.CalibrationEnded += (o, e) => ended++;
				site.StartCalibration();
				Assert.Equal(1, started);
				Assert.True(site.Calibrating);
				site.Frequency = 150;
				unit.Send(MptFrame(0x0014, BitConverter.GetBytes(150000000u)));
				Wait(() => started == 2, "the calibration frequency");
				site.Calibrate(12.5);
				Wait(() => HasFrame(unit, 0x0031, 125, 0), "the calibration bearing");
				site.EndCalibration();
				Assert.Equal(1, ended);
				Wait(() => MptFrames(unit.Received).Count(f => f.Key == 0x0014 && f.Value.SequenceEqual(BitConverter.GetBytes(300000000u))) >= 2, "the restored frequency");
				unit.Send(MptFrame(0x0014, BitConverter.GetBytes(300000000u)));
				Wait(() => !site.Calibrating, "the end of calibration");
				Assert.Equal(300, site.Frequency);
			});
		}

		/// <summary>
		/// A DDF6002 stream, channel-tagged: DFBRG gives a bearing only when its flag is "1",
		/// whatever the culture; the parameters are polled with $997 and DFHW, DFSW and DFPNL are read.
		/// </summary>
		[Fact]
		public void Ddf6002SiteStoresBearingOnlyWhenFlagIsOneAndReadsParameters()
		{
			InLoop(() =>
			{
				UnitStandIn unit = StandIn();
				GeoSourceWithDFandRX site = StartSite(DirectionFinder.DF_TYPE.DDF6002, Receiver.ReceiverType.ICOM_R8500,
					STEncoder.EncoderType.DDF6002, STDecoder.DecoderType.DDF6002, ComConnection.ConnectionType.TCP, "127.0.0.1", unit.Port);
				DirectionFinder6000 df = (DirectionFinder6000)site.DirectionFinder;
				int hardware = 0, software = 0, parameters = 0;
				df.HardwareVersionReceived += (o, e) => hardware++;
				df.SoftwareVersionReceived += (o, e) => software++;
				df.ParametersReceived += (o, e) => parameters++;
				Wait(() => unit.Connected, "the connection");
				byte[] poll = OnChannel("F0", "$997\r");
				Wait(() => Encoding.ASCII.GetString(unit.Received).Contains(Encoding.ASCII.GetString(poll)), "the $997 poll on F0");

				unit.Send(OnChannel("F0", "$DFHW1.3*00\r"));
				unit.Send(OnChannel("F0", "$DFSW2.05*00\r"));
				unit.Send(OnChannel("F0", "$DFPNL,3,2,6*00\r"));
				Wait(() => hardware == 1 && software == 1 && parameters == 1, "versions and parameters");

				// The unit's dotted bearing is read the same under a culture with a decimal comma
				// (the link's threads take the default culture).
				CultureInfo culture = CultureInfo.DefaultThreadCurrentCulture;
				CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
				try
				{
					unit.Send(OnChannel("F0", "$DFBRG,10.5,120,0*00\r"));
					unit.Send(OnChannel("F0", "$DFBRG,271.5,140,1*00\r"));
					Wait(() => site.BearingList.Count == 1, "one bearing");
					MessageLoop.WaitFor(() => site.BearingList.Count > 1, 300);
				}
				finally
				{
					CultureInfo.DefaultThreadCurrentCulture = culture;
				}
				Bearing b = site.BearingList.Single();
				Assert.Equal(271.5, b.Value);
				Assert.Equal(140, b.SMeter);
			});
		}

		/// <summary>
		/// The DDF6001 on a CI-V link sends its commands to its address and takes only the
		/// messages from that address.
		/// </summary>
		[Fact]
		public void Ddf6001SiteTalksOnlyWithItsAddress()
		{
			InLoop(() =>
			{
				UnitStandIn unit = StandIn();
				GeoSourceWithDFandRX site = StartSite(DirectionFinder.DF_TYPE.DDF6001, Receiver.ReceiverType.ICOM_R8500,
					STEncoder.EncoderType.DDF6001, STDecoder.DecoderType.DDF6001, ComConnection.ConnectionType.TCP, "127.0.0.1", unit.Port);
				Wait(() => unit.Connected, "the connection");
				byte[] poll = EncoderUtilities.EncodeCIV(Encoding.ASCII.GetBytes("$997\r"), 0x50);
				Wait(() => Encoding.ASCII.GetString(unit.Received).Contains(Encoding.ASCII.GetString(poll)), "the $997 poll to address 0x50");

				unit.Send(new byte[] { 0xFE, 0xFE, 0xE0, 0x60 }.Concat(Encoding.ASCII.GetBytes("DFBRG,33.0,90,1*00\r")).Concat(new byte[] { 0xFD }).ToArray());
				unit.Send(new byte[] { 0xFE, 0xFE, 0xE0, 0x50 }.Concat(Encoding.ASCII.GetBytes("DFBRG,99.5,77,1*00\r")).Concat(new byte[] { 0xFD }).ToArray());
				Wait(() => site.BearingList.Count == 1, "the unit's bearing");
				MessageLoop.WaitFor(() => site.BearingList.Count > 1, 300);
				Assert.Equal(99.5, site.BearingList.Single().Value);
				Assert.Equal(DirectionFinder.DF_TYPE.DDF6001, site.DirectionFinder.Type);
			});
		}

		/// <summary>
		/// The SIM site fed by a playback file stores its bearings at the GPS position.
		/// </summary>
		[Fact]
		public void SimSiteFedByPlaybackFileStoresBearingsAtGpsPosition()
		{
			InLoop(() =>
			{
				string file = Path.GetTempFileName();
				File.WriteAllLines(file, new[] { "Bearing, 210.5, 180", "$GPGGA,120000,4500.000,S,00730.000,E,1,08,0.9,300.0,M,47.0,M,,*45" });
				GeoSourceWithDFandRX site = StartSite(DirectionFinder.DF_TYPE.SIM, Receiver.ReceiverType.AOR_AR8600,
					STEncoder.EncoderType.SimText, STDecoder.DecoderType.SimText, ComConnection.ConnectionType.FILE, file, 0, randomStdDevBase: 7);
				try
				{
					Wait(() => site.BearingList.Any(x => x.Location.latitude.Value == -45), "a bearing at the GPS position");
					Bearing b = site.BearingList.Last();
					Assert.Equal(210.5, b.Value);
					Assert.Equal(180, b.SMeter);
					Assert.Equal(7.5, b.Location.longitude.Value, 6);
					Assert.Equal(7, site.RandomStdDevBase);     // the site's setting, not the unit's default
					Assert.Equal(7, site.DirectionFinder.RandomStdDevBase);
					Assert.Equal(7, b.RandomStdDev);
				}
				finally
				{
					site.StopDataCollection();
					MessageLoop.WaitFor(() => false, 200);
					File.Delete(file);
				}
			});
		}

		/// <summary>
		/// A mobile site's bearings take the GPS position and the heading by the rules of
		/// compass_HeadingChanged and gps_HeadingChanged (compass below speed 4, GPS at 4 or more,
		/// GPS at 1 or more when the compass is ignored, compass heading minus the GPS's variation).
		/// </summary>
		[Fact]
		public void MobileSiteTakesHeadingFromGpsOrCompassBySpeed()
		{
			InLoop(() =>
			{
				UnitStandIn unit = StandIn();
				GeoSourceWithDFandRX site = StartSite(DirectionFinder.DF_TYPE.DDF6002, Receiver.ReceiverType.ICOM_R8500,
					STEncoder.EncoderType.DDF6002, STDecoder.DecoderType.DDF6002, ComConnection.ConnectionType.TCP, "127.0.0.1", unit.Port,
					GeoSource.GeoSourceType.MOBILE);
				Wait(() => unit.Connected, "the connection");
				Action<string, double> gps = (vtg, speed) =>
				{
					unit.Send(OnChannel("F3", vtg));
					Wait(() => site.Gps.Speed == speed, vtg);
				};
				Action<double> compass = heading =>
				{
					unit.Send(OnChannel("F4", "$HCHDM," + heading.ToString("0.0") + ",M*00\r"));
					Wait(() => site.Compass.MagneticHeading == heading, "the compass");
				};

				unit.Send(OnChannel("F3", Gga(DateTime.UtcNow)));
				gps("$GPVTG,90.0,T,100.0,M,4.0,N,7.4,K*00\r", 4.0);
				Assert.Equal(90, site.Heading);                  // no compass yet: GPS above 1
				compass(50);
				Assert.Equal(90, site.Heading);                  // compass ignored at speed 4
				gps("$GPVTG,180.0,T,190.0,M,1.0,N,1.9,K*00\r", 1.0);
				Assert.Equal(90, site.Heading);                  // good compass: GPS only from 4
				compass(5);
				Assert.Equal(355, site.Heading);                 // 5 - 10, wrapped
				gps("$GPVTG,270.0,T,280.0,M,4.5,N,8.3,K*00\r", 4.5);
				Assert.Equal(270, site.Heading);
				site.IgnoreCompass = true;
				gps("$GPVTG,10.0,T,20.0,M,1.0,N,1.9,K*00\r", 1.0);
				Assert.Equal(10, site.Heading);                  // compass ignored: GPS from 1
				compass(60);
				Assert.Equal(10, site.Heading);

				unit.Send(OnChannel("F0", "$DFBRG,20.0,150,1*00\r"));
				Wait(() => site.BearingList.Count == 1, "the bearing");
				Bearing b = site.BearingList.Single();
				Assert.Equal(10, b.Heading);
				Assert.Equal(30, b.Value);
				Assert.Equal(48.125, b.Location.latitude.Value, 6);
			});
		}

		/// <summary>
		/// The GPS's and compass's sentence rules: speed in knots (or from km/h), true heading and
		/// the variation's sign from VTG or RMC, the compass's HDG deviation.
		/// </summary>
		[Theory]
		[InlineData("$GPVTG,054.7,T,034.4,M,005.5,N,010.2,K*48", 5.5, 54.7, -20.3, -1)]
		[InlineData("$GPVTG,054.7,T,,M,,N,018.52,K", 10.0, 54.7, 0, -1)]
		[InlineData("$GPRMC,123519,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W*6A", 22.4, 84.4, 3.1, -1)]
		[InlineData("$GPRMC,123519,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,E*6A", 22.4, 84.4, -3.1, -1)]
		[InlineData("$HCHDG,101.1,2.0,W,,*00", 0, -1, 0, 99.1)]
		[InlineData("$HCHDG,359.0,2.0,E,,*00", 0, -1, 0, 1.0)]
		public void NmeaSentencesGiveSpeedHeadingAndVariation(string sentence, double speed, double heading, double error, double magnetic)
		{
			ComConnection link = new ComConnectionFile();
			NMEAGPS gps = new NMEAGPS(link);
			NMEACompass compass = new NMEACompass(link);
			MessageReceived m = new MessageReceived { Type = Message.MessageType.TEXT };
			m.AddData(Encoding.ASCII.GetBytes(sentence));
			m.CompleteMessage();
			link.OnReceiveComplete(m);
			Assert.Equal(speed, gps.Speed, 6);
			Assert.Equal(heading, gps.TrueHeading, 6);
			Assert.Equal(error, gps.HeadingError, 6);
			Assert.Equal(magnetic, compass.MagneticHeading, 6);
		}

		/// <summary>
		/// The MPT's bearing time stamp, in the forms it may take; none gives DateTime.MinValue.
		/// </summary>
		[Theory]
		[InlineData("10.0,100,2,512,07:08:09", true)]
		[InlineData("10.0,100,2,512,070809.00", true)]
		[InlineData("10.0,100,2,512", false)]
		public void MptBearingTimeIsTheUnitsUtcTime(string text, bool hasTime)
		{
			ComConnection link = new ComConnectionFile();
			DirectionFinderMPT df = new DirectionFinderMPT(link);
			MessageReceived m = new MessageReceived { Type = Message.MessageType.MPT };
			m.AddData(new byte[] { 0, 0 }.Concat(Encoding.ASCII.GetBytes(text)).ToArray());
			m.CompleteMessage();
			link.OnReceiveComplete(m);
			Assert.Equal(10.0, df.Bearing);
			DateTime expected = hasTime ? DateTime.SpecifyKind(DateTime.UtcNow.Date.AddHours(7).AddMinutes(8).AddSeconds(9), DateTimeKind.Utc).ToLocalTime() : DateTime.MinValue;
			Assert.Equal(expected, df.BearingTime);
		}
	}
}
