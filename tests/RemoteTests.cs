/*
 * Tests for a remote-network site and the two XML TCP servers, run over loopback sockets. A
 * RemoteSite opens a loopback listener, has SourceBucket build a remote site aimed at it, accepts
 * the site's connection and waits until the link is Ready. Tests then push framed XML with Frame
 * and read replies with ReadFrame. Each server is created without running its constructor, given a
 * socket and a client dictionary by reflection, started on a FreePort port, reached through
 * ConnectTo, and shut down with Stop. The tests share SourceBucket's real-time list and
 * SourceData.SourceDictionary, so every AddPrimary has a RemovePrimary in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using SocketTools;
using SolmeRix.Collectors;
using SolmeRix.Communications;
using SolmeRix.Data;
using SolmeRix.Devices;
using Xunit;

namespace SolmeRix.Tests
{
	/// <summary>
	/// A remote-network site (GeoSourceRemoteSite with its RemoteDF) against a loopback
	/// stand-in of the other workstation's remote-site server, the remote-site text control, and
	/// the two XML servers, started behind their licence check.
	/// </summary>
	public class RemoteTests
	{
		/// <summary>
		/// Flags for private instance members. They are used to set fields on uninitialized
		/// servers, to clear GeoSource's event field and to find MainForm's private handlers.
		/// </summary>
		const BindingFlags Field = BindingFlags.Instance | BindingFlags.NonPublic;

		#region framing and sockets
		/// <summary>
		/// Frames the declaration followed by the element text, as UTF-8, into one TEXT message
		/// through EncoderXML. A document built without a declaration concatenates a null, so only
		/// the element text is sent.
		/// </summary>
		static byte[] Frame(XDocument doc)
		{
			byte[] payload = Encoding.UTF8.GetBytes(doc.Declaration + doc.ToString());
			return new EncoderXML().Encode(new MessageSend(payload, SolmeRix.Communications.Message.MessageType.TEXT));
		}

		/// <summary>
		/// Reads one frame as EncoderXML writes it (total length, 16-byte header, payload) while the
		/// test thread pumps messages.
		/// </summary>
		static XElement ReadFrame(NetworkStream stream)
		{
			// The blocking reads run on a worker task, so the test thread stays free to pump
			// messages inside WaitFor while the frame is produced.
			Task<byte[]> read = Task.Run(() =>
			{
				byte[] head = ReadBytes(stream, 16);
				// The first four header bytes hold the total length, including the header. A
				// 100-byte payload arrives as 116, so 116 - 16 = 100 payload bytes are read.
				return ReadBytes(stream, BitConverter.ToInt32(head, 0) - 16);
			});
			// After five seconds the test fails here, before read.Result could block.
			Assert.True(MessageLoop.WaitFor(() => read.IsCompleted, 5000), "no frame arrived");
			return XElement.Parse(Encoding.UTF8.GetString(read.Result));
		}

		/// <summary>
		/// Loops because Read may return fewer bytes than asked for. A zero return means the peer
		/// closed, and that is raised as an IOException instead of returning a short buffer.
		/// </summary>
		internal static byte[] ReadBytes(NetworkStream stream, int count)
		{
			byte[] buffer = new byte[count];
			for (int n = 0; n < count; )
			{
				int r = stream.Read(buffer, n, count - n);
				if (r <= 0)
					throw new IOException("closed");
				n += r;
			}
			return buffer;
		}

		/// <summary>
		/// Binding port 0 lets the OS pick a free loopback port. The listener is stopped again so
		/// the server under test can bind that port.
		/// </summary>
		static int FreePort()
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		/// <summary>
		/// Retries for up to five seconds. A refused connect (SocketException) counts as "not
		/// listening yet". The read timeout keeps later reads from hanging forever.
		/// </summary>
		static TcpClient ConnectTo(int port)
		{
			TcpClient client = null;
			Assert.True(MessageLoop.WaitFor(() =>
			{
				try { client = new TcpClient("127.0.0.1", port); return true; }
				catch (SocketException) { return false; }
			}, 5000), "server not listening");
			client.GetStream().ReadTimeout = 5000;
			return client;
		}
		#endregion

		#region sites
		/// <summary>
		/// This workstation's primary site (a SIM DF site on a file link, never connected; an
		/// R1500 behind a DDF6001 reports each frequency it is set to).
		/// </summary>
		static GeoSourceWithDFandRX AddPrimary(DirectionFinder.DF_TYPE df = DirectionFinder.DF_TYPE.SIM, Receiver.ReceiverType rx = Receiver.ReceiverType.AOR_AR8600)
		{
			// A fixed local site on a file link. Its name and its coordinates 51.5 / -0.25 are
			// what the servers later report for the primary.
			GeoSourceData sd = new GeoSourceData()
			{
				SourceType = GeoSource.GeoSourceType.FIXED,
				Locality = GeoSource.GeoSourceLocality.LOCAL,
				Name = "Home",
				Latitude = 51.5,
				Longitude = -0.25,
				DFType = df,
				RXType = rx,
				ComParms = new ComConnectionParameters() { Type = ComConnection.ConnectionType.FILE, PortName = "remote-tests.txt" }
			};
			GeoSourceWithDFandRX primary = new GeoSourceWithDFandRX(sd);
			// Placed at the head of the real-time list. RemovePrimary takes it out of that list
			// and drops its SourceDictionary entry, so a later test expecting no primary starts
			// clean.
			SourceBucket.RealTimeSourceBucket.SourceList.Insert(0, primary);
			return primary;
		}

		static void RemovePrimary(GeoSource primary)
		{
			SourceBucket.RealTimeSourceBucket.SourceList.Remove(primary);
			SourceData.SourceDictionary.Remove(primary.Guid);
		}

		/// <summary>
		/// A remote-network site made as the program makes it, connected to a loopback listener
		/// standing in for the other workstation's remote-site server, and waited on until ready.
		/// </summary>
		sealed class RemoteSite : IDisposable
		{
			/// <summary>
			/// The OS picks the port, and it becomes the remote site's TCP PortNumber.
			/// </summary>
			public TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
			public GeoSourceRemoteSite Site;
			public TcpClient Peer;

			public RemoteSite()
			{
				// Installed first, so the waits below can pump messages on this thread.
				MessageLoop.Install();
				Listener.Start();
				GeoSourceData sd = new GeoSourceData()
				{
					SourceType = GeoSource.GeoSourceType.REMOTE_FIXED,
					Locality = GeoSource.GeoSourceLocality.REMOTE,
					Name = "Far",
					EncoderType = STEncoder.EncoderType.XML,
					DecoderType = STDecoder.DecoderType.XML,
					ComParms = new ComConnectionParameters() { Type = ComConnection.ConnectionType.TCP, PortName = "127.0.0.1", PortNumber = ((IPEndPoint)Listener.LocalEndpoint).Port }
				};
				Site = SourceBucket.GetRemoteNetworkSource(sd);
				// The accept is pending before collection starts, because StartDataCollection is
				// what makes the site connect.
				Task<TcpClient> accept = Listener.AcceptTcpClientAsync();
				Site.StartDataCollection();
				Assert.True(MessageLoop.WaitFor(() => accept.IsCompleted, 5000), "site did not connect");
				Peer = accept.Result;
				Peer.GetStream().ReadTimeout = 5000;
				// A TCP connection alone is not enough; the site's own DF status must also reach
				// Ready.
				Assert.True(MessageLoop.WaitFor(() => Site.DFConnectionStatus == ConnectionStatus.Ready, 4000), "link not ready");
			}

			/// <summary>
			/// Wraps one site element in a UTF-8-declared document and writes it to the site as a
			/// single frame.
			/// </summary>
			public void Send(XElement site)
			{
				byte[] frame = Frame(new XDocument(new XDeclaration("1.0", "utf-8", "yes"), site));
				Peer.GetStream().Write(frame, 0, frame.Length);
			}

			public void Dispose()
			{
				// The program reconnects a remote site whose link drops; the test's site must not.
				typeof(GeoSource).GetField("DeviceConnectionChanged", Field).SetValue(Site, null);
				// The text control is a shared singleton, so the site is taken off it before
				// collection stops and the site is deleted.
				TextMessageRemoteSiteControl.Instance.RemoveSite(Site);
				Site.StopDataCollection();
				SourceBucket.DeleteRealTimeSource(Site);
				// The peer and listener are closed last, after the site has stopped using them.
				Peer.Close();
				Listener.Stop();
			}
		}
		#endregion

		[Fact]
		public void RemoteSite_PrintsErrorAndTakesPositionFrequencyAndBearingFromSiteDocument()
		{
			// Console output is captured because the site prints remote errors there; the original
			// writer is restored in finally.
			TextWriter console = Console.Out;
			StringWriter printed = new StringWriter();
			using (RemoteSite r = new RemoteSite())
			try
			{
				// A synchronized wrapper serializes writes that come from any thread.
				Console.SetOut(TextWriter.Synchronized(printed));
				// A document carrying only an error, which the site prints as "Remote site Far
				// error: " followed by the text.
				r.Send(new XElement("site", new XElement("error", new XAttribute(XNamespace.Xml + "lang", "en"), "No direction finder connected at 0.0.0.0")));
				DateTime time = new DateTime(2026, 12, 13, 10, 20, 30, DateTimeKind.Utc);
				// Site position, frequency in Hz, heading, enabled flag and one bearing with its
				// own time, frequency, s-meter, deviation and location.
				r.Send(new XElement("site",
					new XAttribute("siteid", Guid.NewGuid().ToString()),
					new XAttribute("name", "Far"),
					new XAttribute("type", (int)GeoSource.GeoSourceType.FIXED),
					new XElement("location", new XAttribute("latitude", 48.125), new XAttribute("longitude", 11.5)),
					new XElement("frequency", 145500000L),
					new XElement("heading", -1.0),
					new XElement("enabled", true),
					new XElement("bearing",
						new XAttribute("time", time),
						new XElement("value", 123.5),
						new XElement("frequency", 145512500L),
						new XElement("smeter", 42),
						new XElement("stddev", 2.5),
						new XElement("location", new XAttribute("latitude", 48.25), new XAttribute("longitude", 11.75)))));

				// Waits only for the bearing to be stored; everything it carries is checked
				// afterwards.
				Assert.True(MessageLoop.WaitFor(() => r.Site.BearingList.Count == 1, 5000), "no bearing stored");
				Assert.True(r.Site.Enabled);
				Assert.Equal(48.125, r.Site.GeoLocation.latitude.Value);
				Assert.Equal(11.5, r.Site.GeoLocation.longitude.Value);
				// 145500000 Hz is stored as MHz: 145.5. The bearing's 145512500 Hz likewise
				// becomes 145.5125.
				Assert.Equal(145.5, r.Site.Frequency);

				Bearing b = r.Site.BearingList.LatestBearing;
				Assert.Equal(123.5, b.Value);
				Assert.Equal(145.5125, b.Frequency);
				Assert.Equal(42, b.SMeter);
				Assert.Equal(2.5, b.StdDev);
				Assert.Equal(48.25, b.Location.latitude.Value);
				Assert.Equal(11.75, b.Location.longitude.Value);
				// Compared in UTC, so the check holds whatever DateTimeKind the stored timestamp
				// has.
				Assert.Equal(time, b.SiteTimeStamp.ToUniversalTime());
				// The bearing is tagged with the local site's Guid, not the fresh siteid sent in
				// the document.
				Assert.Equal(r.Site.Guid, b.GeoSourceID);
				Assert.Contains("Remote site Far error: No direction finder connected at 0.0.0.0", printed.ToString());
			}
			finally
			{
				Console.SetOut(console);
			}
		}

		[Fact]
		public void RemoteSite_TextMessagesGoBothWaysThroughTheTextControl()
		{
			// A primary is required because the outgoing reply carries the primary's Guid and
			// name.
			GeoSourceWithDFandRX primary = AddPrimary();
			Form form = new Form();
			try
			{
				using (RemoteSite r = new RemoteSite())
				{
					TextMessageRemoteSiteControl control = TextMessageRemoteSiteControl.Instance;
					RichTextBox shown = (RichTextBox)control.Controls.Find("richTextBox1", true)[0];

					r.Send(new XElement("site", new XAttribute("name", "Far"), new XElement("textmsg", "hello there")));
					// Incoming text is shown as sender name, "->", then the message.
					Assert.True(MessageLoop.WaitFor(() => shown.Text.Contains("Far->hello there"), 5000), "text not shown");

					// The control is hosted in a shown form first, because Button.PerformClick
					// does nothing on a button that cannot be selected.
					form.Controls.Add(control);
					form.Show();
					control.Controls.Find("sendTextBox", true)[0].Text = "reply";
					((Button)control.Controls.Find("sendButton", true)[0]).PerformClick();

					// The reply reaches the peer as a site document sent from this workstation's
					// primary.
					XElement sent = ReadFrame(r.Peer.GetStream());
					Assert.Equal("site", sent.Name.LocalName);
					Assert.Equal(primary.Guid.ToString(), (string)sent.Attribute("siteid"));
					Assert.Equal("Home", (string)sent.Attribute("name"));
					Assert.Equal("reply", (string)sent.Element("textmsg"));
				}
			}
			finally
			{
				// The singleton is detached before the form is disposed, since disposing a form
				// disposes its child controls.
				form.Controls.Remove(TextMessageRemoteSiteControl.Instance);
				form.Dispose();
				RemovePrimary(primary);
			}
		}

		/// <summary>
		/// Makes a server without its constructor (whose licence check throws here), setting what
		/// the constructor sets.
		/// </summary>
		static T ServerBehindLicenceCheck<T>(string clientField, object clients, out SocketWrench socket) where T : ComConnectionIPTCPServer
		{
			// Confirms that normal construction fails with this inner message before the
			// constructor is bypassed.
			TargetInvocationException refused = Assert.Throws<TargetInvocationException>(() => Activator.CreateInstance(typeof(T)));
			Assert.Equal("Socket failed to initialize", refused.InnerException.Message);
			// GetUninitializedObject runs no constructor and no field initializers, so the socket
			// and the client dictionary must be set by hand. The socket field is looked up on the
			// base type, because GetField on the derived type does not return private base fields.
			T server = (T)FormatterServices.GetUninitializedObject(typeof(T));
			socket = new SocketWrench() { Blocking = true };
			typeof(ComConnectionIPTCPServer).GetField("socket", Field).SetValue(server, socket);
			typeof(T).GetField(clientField, Field).SetValue(server, clients);
			return server;
		}

		/// <summary>
		/// Waits until the server has dropped its closed clients (a session that closes after the
		/// server stopped reports to a finished worker), then stops it and closes its listener.
		/// </summary>
		static void Stop(ComConnectionIPTCPServer server, SocketWrench socket, System.Collections.ICollection clients)
		{
			// The wait result is ignored, so stopping goes ahead even if a client is still listed
			// after five seconds.
			MessageLoop.WaitFor(() => clients.Count == 0, 5000);
			server.StopServer();
			socket.Disconnect();
		}

		/// <summary>
		/// A frequency a client asks of either server, or collects on, tunes the primary site
		/// through the main window's handlers, hooked here to the servers as the window hooks them to its own.
		/// </summary>
		[Fact]
		public void Servers_FrequencyRequestsTuneThePrimarySiteThroughTheMainWindow()
		{
			MessageLoop.Install();
			GeoSourceWithDFandRX primary = AddPrimary(DirectionFinder.DF_TYPE.DDF6001, Receiver.ReceiverType.ICOM_R1500);
			MainForm form = new MainForm("none.xml");
			SocketWrench siteSocket, controlSocket;
			var siteClients = new Dictionary<ComConnectionIPTCPServerSession, ClientDataVPN>();
			var controlClients = new Dictionary<ComConnectionIPTCPServerSession, ClientDataRemote>();
			var siteServer = ServerBehindLicenceCheck<ComConnectionIPTCPServerRemoteSite>("vpnClientDictionary", siteClients, out siteSocket);
			var controlServer = ServerBehindLicenceCheck<ComConnectionIPTCPServerRemote>("clientConnections", controlClients, out controlSocket);
			// The private handlers are bound to this MainForm instance, as the window binds them
			// to its own servers.
			siteServer.FrequencyChanged += (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), form, typeof(MainForm).GetMethod("remoteSiteServer_FrequencyChanged", Field));
			controlServer.FrequencyChanged += (EventHandler<RemoteIPControlEventArgs>)Delegate.CreateDelegate(typeof(EventHandler<RemoteIPControlEventArgs>), form, typeof(MainForm).GetMethod("remoteControlServer_FrequencyChanged", Field));
			controlServer.CollectStatusChanged += (EventHandler<RemoteIPControlEventArgs>)Delegate.CreateDelegate(typeof(EventHandler<RemoteIPControlEventArgs>), form, typeof(MainForm).GetMethod("remoteControlServer_CollectStatusChanged", Field));
			int sitePort = FreePort(), controlPort = FreePort();
			siteServer.StartServer(sitePort);
			controlServer.StartServer(controlPort);
			try
			{
				using (TcpClient client = ConnectTo(sitePort))
				{
					// The site server greets each new client with a frame; it is read and
					// discarded before the request is sent.
					ReadFrame(client.GetStream());
					byte[] ask = Frame(new XDocument(new XElement("site", new XAttribute("siteid", Guid.NewGuid()), new XElement("frequency", 433000000L))));
					client.GetStream().Write(ask, 0, ask.Length);
					// 433000000 Hz is expected to tune the primary to 433.0 MHz.
					Assert.True(MessageLoop.WaitFor(() => primary.Frequency == 433.0), "remote-site request not tuned");
				}
				// A collecting client (on the primary's frequency) asks for another.
				using (TcpClient client = ConnectTo(controlPort))
				{
					// The first request matches the primary's current 433 MHz. The second asks for
					// 145.5 MHz.
					foreach (long hz in new[] { 433000000L, 145500000L })
					{
						byte[] ask = Frame(XDocument.Parse("<status><frequency>" + hz + "</frequency><collect>true</collect></status>"));
						client.GetStream().Write(ask, 0, ask.Length);
					}
					Assert.True(MessageLoop.WaitFor(() => primary.Frequency == 145.5), "remote-control request not tuned");

					// It stops collecting, which changes no frequency; another client starts
					// collecting on another frequency and is answered once the sites are on it.
					byte[] stop = Frame(XDocument.Parse("<status><frequency>433000000</frequency><collect>false</collect></status>"));
					client.GetStream().Write(stop, 0, stop.Length);
					// controlClients is the very dictionary injected into the server, so its
					// Collect flags show the server's view of each client.
					Assert.True(MessageLoop.WaitFor(() => !controlClients.Values.Any(c => c.Collect)), "collecting not stopped");
					Assert.Equal(145.5, primary.Frequency);
					using (TcpClient other = ConnectTo(controlPort))
					{
						byte[] ask = Frame(XDocument.Parse("<status><name>Ops-2</name><frequency>433000000</frequency><collect>true</collect></status>"));
						other.GetStream().Write(ask, 0, ask.Length);
						// This answer arrives only once the sites are on 433 MHz, so the frequency
						// check that follows needs no wait.
						XElement status = ReadFrame(other.GetStream());
						Assert.Equal(433.0, primary.Frequency);
						Assert.Equal("true", (string)status.Element("collect"));
						Assert.Equal(433000000L, (long)status.Element("frequency"));
					}
				}
			}
			finally
			{
				Stop(siteServer, siteSocket, siteClients);
				Stop(controlServer, controlSocket, controlClients);
				// The shared text control is detached from its parent before the form is disposed,
				// so the singleton survives.
				TextMessageRemoteSiteControl.Instance.Parent.Controls.Remove(TextMessageRemoteSiteControl.Instance);
				form.Dispose();
				RemovePrimary(primary);
			}
		}

		/// <summary>
		/// Cases: a non-ASCII name round-trips; an extra mapupdate element does not appear in the
		/// answer; mismatched tags are answered with an error element.
		/// </summary>
		[Theory]
		[InlineData("<status><name>Opé</name><frequency>145500000</frequency><collect>false</collect></status>", "collect=false frequency=145500000 name=Opé")]
		[InlineData("<status><name>Ops</name><frequency>145500000</frequency><collect>false</collect><mapupdate>true</mapupdate></status>", "collect=false frequency=145500000 name=Ops")]
		[InlineData("<status><name>Ops</frequency></status>", "error")]
		public void RemoteControlServer_AnswersStatusRequestAndMalformedInput(string request, string expected)
		{
			MessageLoop.Install();
			SocketWrench socket;
			var clients = new Dictionary<ComConnectionIPTCPServerSession, ClientDataRemote>();
			ComConnectionIPTCPServerRemote server = ServerBehindLicenceCheck<ComConnectionIPTCPServerRemote>("clientConnections", clients, out socket);
			int port = FreePort();
			server.StartServer(port);
			try
			{
				using (TcpClient client = ConnectTo(port))
				{
					// The raw request bytes are framed without a declaration, so the malformed
					// case reaches the server unparsed.
					byte[] frame = new EncoderXML().Encode(new MessageSend(Encoding.UTF8.GetBytes(request), SolmeRix.Communications.Message.MessageType.TEXT));
					client.GetStream().Write(frame, 0, frame.Length);

					XElement answer = ReadFrame(client.GetStream());
					Assert.Equal("status", answer.Name.LocalName);
					if (expected == "error")
						Assert.False(string.IsNullOrEmpty((string)answer.Element("error")));
					else
						Assert.Equal(expected, string.Join(" ", new[] { "collect", "frequency", "name" }.Select(n => n + "=" + (string)answer.Element(n))));
				}
			}
			finally
			{
				Stop(server, socket, clients);
			}
		}

		[Fact]
		public void RemoteSiteServer_SendsNewClientErrorWithoutPrimarySiteAndSiteDocumentWithIt()
		{
			MessageLoop.Install();
			// Depends on no primary being left behind by earlier tests.
			Assert.Null(SourceBucket.PrimarySource);
			SocketWrench socket;
			var clients = new Dictionary<ComConnectionIPTCPServerSession, ClientDataVPN>();
			ComConnectionIPTCPServerRemoteSite server = ServerBehindLicenceCheck<ComConnectionIPTCPServerRemoteSite>("vpnClientDictionary", clients, out socket);
			int port = FreePort();
			server.StartServer(port);
			GeoSourceWithDFandRX primary = null;
			try
			{
				using (TcpClient client = ConnectTo(port))
				{
					XElement answer = ReadFrame(client.GetStream());
					Assert.Equal("site", answer.Name.LocalName);
					// With no primary, the greeting is a site document whose error text starts
					// with this phrase.
					Assert.StartsWith("No direction finder connected", (string)answer.Element("error"));
				}

				primary = AddPrimary();
				// A non-ASCII name checks that the greeting is UTF-8 encoded.
				primary.Name = "Höme";
				using (TcpClient client = ConnectTo(port))
				{
					XElement answer = ReadFrame(client.GetStream());
					Assert.Equal("site", answer.Name.LocalName);
					Assert.Null(answer.Element("error"));
					Assert.Equal(primary.Guid.ToString(), (string)answer.Attribute("siteid"));
					Assert.Equal("Höme", (string)answer.Attribute("name"));
					Assert.Equal(51.5, (double)answer.Element("location").Attribute("latitude"));
					Assert.Equal(-0.25, (double)answer.Element("location").Attribute("longitude"));
				}
			}
			finally
			{
				Stop(server, socket, clients);
				// primary stays null if the first connection's checks failed before AddPrimary
				// ran.
				if (primary != null)
					RemovePrimary(primary);
			}
		}
	}
}
