using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SolmeRix.Communications;
using Xunit;

namespace SolmeRix.Tests
{
	/// <summary>
	/// The connection classes on loopback links (the IP ones through the
	/// SocketTools stand-in), with a stand-in device of the test at the far end.
	/// </summary>
	public class ConnectionTests
	{
		/// <summary>
		/// Records what a connection raises, in order.
		/// </summary>
		class Recorder
		{
			public readonly List<string> Events = new List<string>();
			public readonly List<string> Texts = new List<string>();
			public int ReceiveThread;
			public CloseEventArgs Closed;

			public Recorder(ComConnection c)
			{
				c.ConnectionMade += (s, e) => Events.Add("made");
				c.ConnectionReady += (s, e) => Events.Add("ready");
				c.ConnectionClosed += (s, e) => { Events.Add("closed"); Closed = e; };
				c.ReceiveComplete += (s, e) =>
				{
					Texts.Add(Encoding.ASCII.GetString(e.Message.Data));
					ReceiveThread = Thread.CurrentThread.ManagedThreadId;
				};
			}

			public int Count(string name)
			{
				return Events.FindAll(x => x == name).Count;
			}
		}

		static MessageSend Text(string s)
		{
			return new MessageSend(Encoding.ASCII.GetBytes(s), Message.MessageType.TEXT);
		}

		/// <summary>
		/// Reads what the connection sent to the stand-in device, up to the given length.
		/// </summary>
		static string ReadText(Socket device, int length)
		{
			device.ReceiveTimeout = 3000;
			byte[] buffer = new byte[length];
			int got = 0;
			while (got < length)
			{
				int n = device.Receive(buffer, got, length - got, SocketFlags.None);
				if (n == 0)
					break;
				got += n;
			}
			return Encoding.ASCII.GetString(buffer, 0, got);
		}

		/// <summary>
		/// Reads what the connection sent to the stand-in device on a serial link.
		/// </summary>
		static byte[] ReadBytes(FileStream device, int length)
		{
			byte[] read = new byte[length];
			for (int got = 0; got < length; )
				got += device.Read(read, got, length - got);
			return read;
		}

		static ComConnectionIPTCPClient ConnectClient(TcpListener listener, string host, out Recorder r)
		{
			ComConnectionIPTCPClient client = new ComConnectionIPTCPClient(STEncoder.EncoderType.PassThrough, STDecoder.DecoderType.Text);
			r = new Recorder(client);
			client.SetIPParameters(host, ((IPEndPoint)listener.LocalEndpoint).Port);
			Assert.True(client.Connect());
			Recorder rec = r;
			Assert.True(MessageLoop.WaitFor(() => rec.Count("made") == 1));
			return client;
		}

		/// <summary>
		/// The client connects, sends a queued message, delivers the host's lines on the
		/// connecting thread with ConnectionMade then ConnectionReady; a message queued just
		/// before Disconnect still goes out, then the link closes normally.
		/// </summary>
		[Fact]
		public void TcpClientSendsQueuedMessagesAndDeliversReceivedLines()
		{
			MessageLoop.Install();
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try
			{
				Recorder r;
				ComConnectionIPTCPClient client = ConnectClient(listener, "127.0.0.1", out r);
				Socket device = listener.AcceptSocket();

				client.QueueSendMessage(Text("PING\r"));
				Assert.Equal("PING\r", ReadText(device, 5));
				device.Send(Encoding.ASCII.GetBytes("ONE\r\nTWO\r\n"));
				Assert.True(MessageLoop.WaitFor(() => r.Texts.Count == 2 && r.Count("ready") == 1));
				Assert.Equal(new[] { "ONE", "TWO" }, r.Texts);
				Assert.Equal(new[] { "made", "ready" }, r.Events);
				Assert.Equal(Thread.CurrentThread.ManagedThreadId, r.ReceiveThread);
				Assert.Equal(ConnectionStatus.Ready, client.Status);

				client.QueueSendMessage(Text("BYE\r"));
				client.Disconnect(true);
				Assert.Equal("BYE\r", ReadText(device, 8));
				Assert.True(MessageLoop.WaitFor(() => r.Closed != null));
				Assert.Equal(CloseEventArgs.CloseReason.NORMAL, r.Closed.Reason);
				device.Close();
			}
			finally
			{
				listener.Stop();
			}
		}

		/// <summary>
		/// When the host closes the link the client reports the close, connects again (to the
		/// host named, resolved), and then delivers each line once.
		/// </summary>
		[Fact]
		public void TcpClientReportsHostCloseAndConnectsAgain()
		{
			MessageLoop.Install();
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try
			{
				Recorder r;
				ComConnectionIPTCPClient client = ConnectClient(listener, "localhost", out r);
				Assert.Equal("127.0.0.1", client.HostAddress);
				listener.AcceptSocket().Close();

				Assert.True(MessageLoop.WaitFor(() => r.Closed != null && r.Count("made") == 2));
				Assert.Equal(CloseEventArgs.CloseReason.ERROR, r.Closed.Reason);
				Socket device = listener.AcceptSocket();
				device.Send(Encoding.ASCII.GetBytes("AGAIN\r"));
				Assert.True(MessageLoop.WaitFor(() => r.Texts.Count > 0));
				MessageLoop.WaitFor(() => r.Texts.Count > 1, 300);
				Assert.Equal(new[] { "AGAIN" }, r.Texts);

				client.Disconnect(true);
				Assert.True(MessageLoop.WaitFor(() => r.Count("closed") == 2));
				device.Close();
			}
			finally
			{
				listener.Stop();
			}
		}

		/// <summary>
		/// A host that does not answer raises nothing until the client's timer reports the
		/// time-out; the client then tries again and connects once the host listens.
		/// </summary>
		[Fact]
		public void TcpClientTimesOutOnSilentHostAndTriesAgain()
		{
			MessageLoop.Install();
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			ComConnectionIPTCPClient client = new ComConnectionIPTCPClient(STEncoder.EncoderType.PassThrough, STDecoder.DecoderType.Text);
			Recorder r = new Recorder(client);
			int timedOut = 0;
			client.ConnectionTimedOut += (s, e) => timedOut++;
			Assert.True(client.Connect("127.0.0.1", port));
			MessageLoop.WaitFor(() => r.Events.Count > 0, 300);
			Assert.Empty(r.Events);
			Assert.Equal(ConnectionStatus.Connecting, client.Status);

			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			try
			{
				Assert.True(MessageLoop.WaitFor(() => r.Count("made") == 1, 6000));
				Assert.Equal(1, timedOut);
				listener.AcceptSocket().Close();
				client.Disconnect(true);
				Assert.True(MessageLoop.WaitFor(() => r.Closed != null));
			}
			finally
			{
				listener.Stop();
			}
		}

		/// <summary>
		/// A UDP link set up as the sites do (SetIPParameters, Connect) delivers a datagram sent
		/// to its port, sends a queued message (SIM site's SimText encoder) to the address and port
		/// it was given, here its own; Disconnect frees the port.
		/// </summary>
		[Fact]
		public void UdpConnectionDeliversDatagramSentToItsPort()
		{
			MessageLoop.Install();
			int port;
			using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
				port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
			ComConnectionIPUDP udp = new ComConnectionIPUDP(STEncoder.EncoderType.SimText, STDecoder.DecoderType.SimText);
			Recorder r = new Recorder(udp);
			udp.SetIPParameters("127.0.0.1", port);
			Assert.True(udp.Connect());
			Assert.Equal(new[] { "made" }, r.Events);

			using (UdpClient device = new UdpClient())
			{
				byte[] datagram = Encoding.ASCII.GetBytes("$GPGGA,1\r\n");
				device.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, port));
			}
			Assert.True(MessageLoop.WaitFor(() => r.Texts.Count == 1));
			Assert.Equal("$GPGGA,1", r.Texts[0]);
			udp.QueueSendMessage(Text("PING\r\n"));
			Assert.True(MessageLoop.WaitFor(() => r.Texts.Count == 2));
			Assert.Equal("PING", r.Texts[1]);

			udp.Disconnect(true);
			Assert.True(MessageLoop.WaitFor(() => r.Closed != null));
			new UdpClient(port).Close();
		}


		/// <summary>
		/// A serial link on a pseudo-terminal pair, connected by port name alone, delivers the
		/// device's lines and sends a queued message; Disconnect closes it, and leaves it idle when
		/// called again. The TT radio modem's link frames what it sends for the TT radio modem.
		/// </summary>
		[Fact]
		public void SerialConnectionOnPseudoTerminalDeliversLinesAndSends()
		{
			MessageLoop.Install();
			ProcessStartInfo psi = new ProcessStartInfo("socat", "-d -d pty,raw,echo=0 pty,raw,echo=0")
			{
				UseShellExecute = false,
				RedirectStandardError = true
			};
			using (Process socat = Process.Start(psi))
			{
				try
				{
					List<string> ptys = new List<string>();
					while (ptys.Count < 2)
					{
						string line = socat.StandardError.ReadLine();
						int at = line.IndexOf("PTY is ");
						if (at >= 0)
							ptys.Add(line.Substring(at + 7).Trim());
					}
					ComConnectionSerial serial = new ComConnectionSerial(STEncoder.EncoderType.PassThrough, STDecoder.DecoderType.Text);
					Recorder r = new Recorder(serial);
					Assert.True(serial.Connect(ptys[0]));
					using (FileStream device = new FileStream(ptys[1], FileMode.Open, FileAccess.ReadWrite))
					{
						byte[] line = Encoding.ASCII.GetBytes("$HCHDG,12.5\r\n");
						device.Write(line, 0, line.Length);
						device.Flush();
						Assert.True(MessageLoop.WaitFor(() => r.Texts.Count == 1));
						Assert.Equal("$HCHDG,12.5", r.Texts[0]);

						serial.QueueSendMessage(Text("PING\r"));
						Assert.Equal(Encoding.ASCII.GetBytes("PING\r"), ReadBytes(device, 5));
					}
					serial.Disconnect(true);
					Assert.True(MessageLoop.WaitFor(() => r.Closed != null));
					Assert.Equal(CloseEventArgs.CloseReason.NORMAL, r.Closed.Reason);
					serial.Disconnect(true);
					Assert.Equal(ConnectionStatus.Idle, serial.Status);

					ComConnectionRadioModemTT modem = new ComConnectionRadioModemTT();
					r = new Recorder(modem);
					Assert.True(modem.Connect(ptys[0]));
					using (FileStream device = new FileStream(ptys[1], FileMode.Open, FileAccess.ReadWrite))
					{
						MessageSend data = new MessageSend(new byte[] { 0x12, 0x01 }, Message.MessageType.REMOTE);
						modem.QueueSendMessage(data);
						Assert.Equal(new EncoderRadioModemTT().Encode(data), ReadBytes(device, 8));
					}
					modem.Disconnect(true);
					Assert.True(MessageLoop.WaitFor(() => r.Closed != null));
				}
				finally
				{
					socat.Kill();
				}
			}
		}
	}
}
