using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Doppler.DopControls;
using SolmeRix.Communications;
using SolmeRix.Devices;
using SolmeRix.Properties;
using Xunit;

namespace SolmeRix.Tests
{
	/// <summary>
	/// RadioModemMasterST with TextMessageControlMaster and RadioModemSlaveST on the program's
	/// radio-modem link (ComConnectionRadioModemST: remote encoder, RadioModemST decoder), whose far
	/// end is a loopback stand-in writing frames as DecoderRemoteST reads them.
	/// </summary>
	public class RadioModemTests
	{
		#region link and frames
		/// <summary>
		/// The program's radio-modem link with only its serial port replaced by a loopback socket
		/// (Mono cannot raise DTR on a pseudo-terminal): encoder, decoder and worker are the link's own.
		/// </summary>
		class LoopbackRadioModemLink : ComConnectionRadioModemST
		{
			readonly TcpClient client;

			public LoopbackRadioModemLink(int port) : base("loopback")
			{
				client = new TcpClient("127.0.0.1", port);
			}

			public override bool Connect()
			{
				OnConnectionMade();
				return true;
			}

			protected override bool Send(byte[] data)
			{
				client.GetStream().Write(data, 0, data.Length);
				return true;
			}

			protected override bool Receive(ref byte[] data)
			{
				if (client.Available == 0)
					return false;
				data = new byte[client.Available];
				Array.Resize(ref data, client.GetStream().Read(data, 0, data.Length));
				return true;
			}
		}

		/// <summary>
		/// The stand-in radio modem: the far end of a loopback socket, and the link on its near end.
		/// </summary>
		sealed class FarEnd : IDisposable
		{
			readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			readonly NetworkStream stream;
			public readonly LoopbackRadioModemLink Link;

			public FarEnd()
			{
				listener.Start();
				Link = new LoopbackRadioModemLink(((IPEndPoint)listener.LocalEndpoint).Port);
				stream = listener.AcceptTcpClient().GetStream();
			}

			/// <summary>
			/// Writes data (type byte first) framed as DecoderRemoteST reads it: STX, ACK, type,
			/// length, rest, CRC over the 16-bit data length and the data, ETX.
			/// </summary>
			public void Write(byte[] data)
			{
				byte[] crcData = new byte[data.Length + 2];
				crcData[0] = (byte)data.Length;
				crcData[1] = (byte)(data.Length >> 8);
				Buffer.BlockCopy(data, 0, crcData, 2, data.Length);
				uint crc = Doppler.CRC.CRCCalculator.CalcCRC(crcData);
				var frame = new List<byte> { 0x02, 0x06, data[0], (byte)(data.Length - 1) };
				frame.AddRange(data.Skip(1));
				frame.AddRange(new byte[] { (byte)crc, (byte)(crc >> 8), 0x03 });
				WriteRaw(frame.ToArray());
			}

			public void WriteRaw(byte[] bytes)
			{
				stream.Write(bytes, 0, bytes.Length);
			}

			/// <summary>
			/// Reads count bytes while the test thread pumps messages.
			/// </summary>
			public byte[] Read(int count)
			{
				Task<byte[]> read = Task.Run(() => RemoteTests.ReadBytes(stream, count));
				Assert.True(MessageLoop.WaitFor(() => read.IsCompleted, 5000), "nothing sent");
				return read.Result;
			}

			public void Dispose()
			{
				Link.Disconnect(true);
				MessageLoop.WaitFor(() => Link.Status == ConnectionStatus.Idle, 2000);
				stream.Close();
				listener.Stop();
			}
		}

		static byte[] Hex(string hex)
		{
			return hex.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(h => Convert.ToByte(h, 16)).ToArray();
		}

		static byte Type(STRadioModemMessages m)
		{
			return (byte)m;
		}

		/// <summary>
		/// REGISTER from station id: heading 123.4, lat/long 3 bytes each.
		/// </summary>
		static byte[] Register(byte id)
		{
			return new byte[] { Type(STRadioModemMessages.REGISTER), id, 0xD2, 0x04, 1, 2, 3, 4, 5, 6 };
		}

		/// <summary>
		/// SLAVE_DATA from station id: heading, lat/long, frequency, no time stamp, two bearings
		/// (value lo/hi, S-meter, time step), then the text in UTF-16 with its byte length.
		/// </summary>
		static byte[] SlaveData(byte id, string text)
		{
			var data = new List<byte> { Type(STRadioModemMessages.SLAVE_DATA), id, 0xD2, 0x04, 1, 2, 3, 4, 5, 6, 0x40, 0x42, 0x0F, 0x00 };
			data.AddRange(new byte[] { 2, 0x10, 0x0E, 50, 0, 0x20, 0x0E, 60, 1 });
			byte[] textBytes = Encoding.Unicode.GetBytes(text);
			data.Add((byte)textBytes.Length);
			data.AddRange(textBytes);
			return data.ToArray();
		}
		#endregion

		#region probes
		class ProbeMaster : RadioModemMasterST
		{
			public ProbeMaster() : base(new ComConnectionRadioModemST(), 500, null) { }
			public bool Decode(byte[] data) { return DecodeReceivedMessage(data); }
		}

		class ProbeSlave : RadioModemSlaveST
		{
			public int Slots;
			public ProbeSlave(ComConnection link, ToolStripMLActivityIndicator[] indicators) : base(link, indicators) { }
			public string Text { get { return receivedTextMessage; } }
			public bool Decode(byte[] data) { return DecodeReceivedMessage(data); }
			protected override void OnSlotTimerExpired()
			{
				Slots++;
				base.OnSlotTimerExpired();
			}
		}
		#endregion

		[Fact]
		public void Master_RegistersStationOnce_AndItsTextShowsInTextMessageControlMaster()
		{
			MessageLoop.Install();
			TextMessageLog.TextMessageQueue.Clear();
			using (var far = new FarEnd())
			{
				var lamp = new ToolStripMLActivityIndicator("Master");
				var master = new RadioModemMasterST(far.Link, 500, new[] { lamp });
				var control = new TextMessageControlMaster { RadioModem = master };
				var updates = new List<int>();
				master.UpdateReceived += (s, e) => updates.Add(e.Id);
				far.Link.Connect();

				far.Write(Register(4));
				far.Write(Register(4));
				far.Write(SlaveData(4, "hello"));

				Assert.True(MessageLoop.WaitFor(() => TextMessageLog.TextMessageQueue.Count > 0), "no text arrived");
				Assert.Equal(new[] { 4, 4 }, updates);		// the second REGISTER is not an update
				control.ToFilter = -1;						// shows all again, logs nothing again
				TextMessage tm = TextMessageLog.TextMessageQueue.Single().TextMessage;
				Assert.Equal("hello", tm.Text);
				Assert.Equal(4, tm.From);
				Assert.False(tm.Sent);
				Assert.Contains("Remote 4>hello", TextMessageTests.Find<RichTextBox>(control).Text);
				Assert.Null(master.GetTextMessageForID(4));
			}
		}

		/// <summary>
		/// The stand-in radio carries the master's frame, as sent, to a slave on another link; a text
		/// longer than one frame holds is cut to 253 characters.
		/// </summary>
		[Fact]
		public void TextFromControlMaster_ReachesTheFilteredStation()
		{
			MessageLoop.Install();
			Settings.Default.RadioModemStation = 3;
			try
			{
				using (var toMaster = new FarEnd())
				using (var toSlave = new FarEnd())
				using (var form = new Form())
				{
					var slave = new ProbeSlave(toSlave.Link, null);
					var master = new RadioModemMasterST(toMaster.Link, 500, null);
					var control = new TextMessageControlMaster { RadioModem = master, ToFilter = 3 };
					form.Controls.Add(control);
					form.Show();
					toMaster.Link.Connect();
					toSlave.Link.Connect();

					TextMessageTests.Find<TextBox>(control).Text = "hi";
					TextMessageTests.Find<Button>(control).PerformClick();

					byte[] frame = toMaster.Read(11);
					Assert.Equal(new byte[] { 0x02, 0x06, Type(STRadioModemMessages.TEXT_MAS_TO_SLAVE), 4, 3, 2, (byte)'h', (byte)'i' }, frame.Take(8));
					Assert.Equal(0x03, frame[10]);
					Assert.Contains("Sent to Remote 3>hi", TextMessageTests.Find<RichTextBox>(control).Text);

					toSlave.WriteRaw(frame);
					Assert.True(MessageLoop.WaitFor(() => slave.Text == "hi"), "the slave did not take the text");

					TextMessageTests.Find<TextBox>(control).Text = new string('x', 254);
					TextMessageTests.Find<Button>(control).PerformClick();
					frame = toMaster.Read(262);
					Assert.Equal(new byte[] { 255, 3, 253 }, frame.Skip(3).Take(3));
					toSlave.WriteRaw(frame);
					Assert.True(MessageLoop.WaitFor(() => slave.Text == "hi" + new string('x', 253)), "the slave did not take the long text");
				}
			}
			finally
			{
				Settings.Default.RadioModemStation = 0;
			}
		}

		[Fact]
		public void Slave_KeepsTextForItsStationOrAll_AndSyncStartsItsSlot()
		{
			MessageLoop.Install();
			Settings.Default.RadioModemStation = 2;
			try
			{
				using (var far = new FarEnd())
				{
					var lamp = new ToolStripMLActivityIndicator("Station 2");
					var slave = new ProbeSlave(far.Link, new[] { lamp });
					far.Link.Connect();

					byte text = Type(STRadioModemMessages.TEXT_MAS_TO_SLAVE);
					far.Write(new byte[] { text, 2, 3, (byte)'o', (byte)'n', (byte)'e' });
					far.Write(new byte[] { text, 5, 3, (byte)'b', (byte)'a', (byte)'d' });
					far.Write(new byte[] { text, 0, 3, (byte)'a', (byte)'l', (byte)'l' });
					far.Write(new byte[] { Type(STRadioModemMessages.SYNC), 0 });

					Assert.True(MessageLoop.WaitFor(() => slave.Slots == 1), "slot never came");
					Assert.Equal("oneall", slave.Text);
				}
			}
			finally
			{
				Settings.Default.RadioModemStation = 0;
			}
		}

		[Theory]
		[InlineData(false, "")]											// nothing
		[InlineData(false, "7F 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F")]	// unknown type
		[InlineData(false, "11 04 D2 04 01 02 03 04 05")]				// REGISTER shorter than 10
		[InlineData(false, "12 04 D2 04 01 02 03 04 05 06 40 42 0F 00")]	// SLAVE_DATA shorter than 15
		[InlineData(false, "12 04 D2 04 01 02 03 04 05 06 40 42 0F 00 02 10 0E 32 00 00")]	// second bearing missing
		[InlineData(false, "12 04 D2 04 01 02 03 04 05 06 40 42 0F 00 00 04 41 00")]	// text shorter than its length
		[InlineData(true, "12 04 D2 04 01 02 03 04 05 06 40 42 0F 00 00 02 41 00")]		// well formed
		[InlineData(true, "11 07 D2 04 01 02 03 04 05 06")]				// new station registers
		public void Master_RefusesShortOrUnknownFrames(bool accepted, string hex)
		{
			Assert.Equal(accepted, new ProbeMaster().Decode(Hex(hex)));
		}

		[Fact]
		public void Slave_RefusesUnknownFrames()
		{
			Assert.False(new ProbeSlave(new ComConnectionRadioModemST(), null).Decode(Hex("12 02 03 41 42 43")));
		}
	}
}
