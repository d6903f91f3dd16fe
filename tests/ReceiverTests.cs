/*
 * Runs receiver classes and their command encoders and decoders against simulated receivers over
 * `ReceiverTestLink`. That class is an in-memory `ComConnection`: `Send` records each encoded
 * frame, passes it to a far-end function, and queues that function's reply for `Receive`, so the
 * reply comes back through the link's decoder. Helpers build AOR text answerers, CI-V frames, the
 * DDF6002 channel framing and an ICOM state object. `Connected` builds a receiver, connects and
 * waits for Ready. `Wait` and `Settle` pump the message loop until a condition holds or replies
 * stop arriving. Tests then check the receiver's properties and the recorded wire, and the last
 * regions call encoders and decoders directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SolmeRix.Communications;
using SolmeRix.Devices;
using Xunit;

namespace SolmeRix.Tests
{
	/// <summary>
	/// A link whose far end is a stand-in receiver: each frame the program's link encoder puts on
	/// the wire goes to the stand-in, and the bytes it answers come back through the link's
	/// decoder, as they would from a port.
	/// </summary>
	internal sealed class ReceiverTestLink : ComConnection
	{
		/// <summary>
		/// Gets every frame as sent and returns the reply bytes; null or an empty array means no
		/// answer.
		/// </summary>
		readonly Func<byte[], byte[]> farEnd;
		/// <summary>
		/// Replies waiting to be handed out by `Receive`. Every access takes the lock, since tests
		/// also call `Inject` from their own thread.
		/// </summary>
		readonly Queue<byte[]> toProgram = new Queue<byte[]>();
		/// <summary>
		/// Every frame sent, in order, kept for the assertions on what the receiver put on the
		/// wire.
		/// </summary>
		readonly List<byte[]> wire = new List<byte[]>();

		/// <summary>
		/// Counts `ReceiveComplete` events; `Settle` watches it to tell when replies have stopped
		/// arriving.
		/// </summary>
		public int Received;

		public ReceiverTestLink(STEncoder.EncoderType encoder, STDecoder.DecoderType decoder, Func<byte[], byte[]> farEnd)
			: base(encoder, decoder)
		{
			this.farEnd = farEnd;
			// Subscribed in the constructor so that receives are counted from the first one.
			ReceiveComplete += (s, e) => Received++;
		}

		public override bool Connect()
		{
			bool ok = base.Connect();
			// `OnConnectionMade` is raised only when the base connect succeeds, and the result is
			// passed through unchanged.
			if (ok)
				OnConnectionMade();
			return ok;
		}

		protected override bool Send(byte[] data)
		{
			// The frame is recorded before `farEnd` runs, so it is on the wire even when an
			// assertion inside `farEnd` throws.
			lock (wire)
				wire.Add(data);
			// The reply is queued synchronously inside `Send`, before `Send` returns. Every send
			// reports success, whether or not anything answers.
			byte[] reply = farEnd(data);
			if (reply != null && reply.Length > 0)
				Inject(reply);
			return true;
		}

		/// <summary>
		/// Hands out one queued array per call, exactly as `farEnd` or `Inject` produced it.
		/// Several frames joined into one array arrive as one chunk, and the decoder must split
		/// them. Returns false when nothing is waiting.
		/// </summary>
		protected override bool Receive(ref byte[] data)
		{
			lock (toProgram)
			{
				if (toProgram.Count == 0)
					return false;
				data = toProgram.Dequeue();
				return true;
			}
		}

		/// <summary>Bytes arriving unasked from the far end.</summary>
		public void Inject(byte[] bytes)
		{
			// Same queue as the replies from `Send`, so injected bytes and answers are delivered
			// in the order they were queued.
			lock (toProgram)
				toProgram.Enqueue(bytes);
		}

		/// <summary>
		/// Returns a copy taken under the lock, so tests can count and filter frames while further
		/// sends go on.
		/// </summary>
		public List<byte[]> Wire
		{
			get { lock (wire) return wire.ToList(); }
		}
	}

	/// <summary>
	/// Receiver control, receiver memories, scan and search: receivers built as the sites
	/// build them (ReceiverScan, Receiver6001, Receiver6002, ReceiverMPT) on a link to a stand-in
	/// receiver; and the decoders' odd cases.
	/// </summary>
	public class ReceiverTests
	{
		/// <summary>
		/// Numbers are parsed and formatted with the invariant culture, so decimal points are '.'
		/// whatever the machine's culture is.
		/// </summary>
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

		#region stand-in receivers
		/// <summary>An AOR text receiver: answers each command line (null: no answer).</summary>
		static Func<byte[], byte[]> Aor(Func<string, string> answer)
		{
			// Splits the sent ASCII on CRLF and drops empty pieces. Each command line is answered,
			// null answers are dropped, CRLF is added to each answer, and all are joined. For
			// example, "RQ\r\nVL\r\n" answered "RQ050" and null gives "RQ050\r\n". When nothing is
			// answered the result is empty, so `Send` queues nothing.
			return bytes => Encoding.ASCII.GetBytes(string.Concat(Encoding.ASCII.GetString(bytes)
				.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)
				.Select(answer).Where(a => a != null).Select(a => a + "\r\n")));
		}

		static string Hz(double mhz)
		{
			// MHz to whole Hz, zero-padded to ten digits: 145.5 gives 145500000, which is written
			// "0145500000". Rounding first keeps a value such as 145499999.99 from being written
			// one Hz short.
			return Math.Round(mhz * 1e6).ToString("0000000000", Inv);
		}

		/// <summary>A CI-V receiver at the address: answers each command's payload (null: FB).</summary>
		static byte[] Civ(byte[] frame, byte address, Func<byte[], byte[]> answer)
		{
			// FE FE address E0 payload FD
			Assert.Equal(new byte[] { 0xFE, 0xFE, address, 0xE0 }, frame.Take(4).ToArray());
			// The payload is everything between the four header bytes and the final 0xFD. A null
			// answer becomes the single byte 0xFB. The reply swaps the two addresses, coming from
			// the receiver and going to E0.
			Assert.Equal(0xFD, frame[frame.Length - 1]);
			return CivFrame(address, answer(frame.Skip(4).Take(frame.Length - 5).ToArray()) ?? new byte[] { 0xFB });
		}

		static byte[] CivFrame(byte from, byte[] payload)
		{
			// Builds a frame addressed to E0 from the given address; tests use it both for answers
			// and for injected replies from other addresses.
			return new byte[] { 0xFE, 0xFE, 0xE0, from }.Concat(payload).Concat(new byte[] { 0xFD }).ToArray();
		}

		/// <summary>The DDF6002 channel framing: channel, length, at most 15 bytes, repeated.</summary>
		static byte[] Unchannel(byte[] bytes, byte channel)
		{
			var data = new List<byte>();
			// Walks the blocks of channel byte, length byte and data, stepping by 2 plus the
			// length, and asserts every block is on the expected channel. For example, F1 02 AA BB
			// F1 01 CC gives AA BB CC.
			for (int i = 0; i < bytes.Length; i += 2 + bytes[i + 1])
			{
				Assert.Equal(channel, bytes[i]);
				data.AddRange(bytes.Skip(i + 2).Take(bytes[i + 1]));
			}
			return data.ToArray();
		}

		static byte[] Channel(byte channel, byte[] data)
		{
			var bytes = new List<byte>();
			// Cuts the data into pieces of at most 15 bytes, so 20 bytes become blocks of 15 and
			// 5. Empty data gives an empty array, which `Send` treats as no answer.
			for (int i = 0; i < data.Length; i += 15)
			{
				byte[] part = data.Skip(i).Take(15).ToArray();
				bytes.Add(channel);
				bytes.Add((byte)part.Length);
				bytes.AddRange(part);
			}
			return bytes.ToArray();
		}

		/// <summary>CI-V level reply: two BCD bytes, hundreds first.</summary>
		static byte[] Level(byte sub, int level)
		{
			// Hundreds go in the first BCD byte and the rest in the second, so 75 gives 00 75 and
			// 200 gives 02 00.
			return new byte[] { 0x14, sub, EncoderUtilities.bcd((uint)level / 100), EncoderUtilities.bcd((uint)level % 100) };
		}

		static int LevelOf(byte[] p)
		{
			// Inverse of `Level`: reads the two BCD bytes after the command and sub-command bytes
			// and rebuilds the whole number.
			return (int)EncoderUtilities.bcd2Int(p[2]) * 100 + (int)EncoderUtilities.bcd2Int(p[3]);
		}

		static byte[] FrequencyReply(double mhz)
		{
			// Has the same shape as the frequency-read reply `Icom.Answer` gives: 0x03, then five
			// BCD bytes of the frequency.
			return new byte[] { 0x03 }.Concat(EncoderUtilities.freq2bcd(mhz, 5)).ToArray();
		}

		/// <summary>An ICOM receiver's CI-V state: frequency, mode and levels.</summary>
		sealed class Icom
		{
			/// <summary>
			/// Tuned frequency in MHz. `Levels` is keyed by the level sub-command; the tests read
			/// sub 1 back as volume and sub 3 as squelch, and only these two keys are seeded.
			/// </summary>
			public double Tuned;
			public byte Mode = 0x02;    // AM
			public readonly Dictionary<byte, int> Levels = new Dictionary<byte, int> { { 1, 0 }, { 3, 0 } };

			public byte[] Answer(byte[] p)
			{
				// Dispatches on the first payload byte. Set commands (05 frequency, 06 mode, a 14
				// carrying a value) store the value and answer null, which `Civ` turns into 0xFB.
				// Reads (03, 04, a 14 with no value) answer with the stored value. A 14 with only
				// two bytes is a read; a longer one is a set. Any other command also gets 0xFB.
				switch (p[0])
				{
					case 0x05:
						// `bcd2freq` gives Hz, as the division into MHz here shows.
						Tuned = EncoderUtilities.bcd2freq(p, 1) / 1e6;
						return null;
					case 0x03:
						return FrequencyReply(Tuned);
					case 0x06:
						Mode = p[1];
						return null;
					case 0x04:
						return new byte[] { 0x04, Mode, 0x01 };
					case 0x14:
						if (p.Length == 2)
							return Level(p[1], Levels[p[1]]);
						Levels[p[1]] = LevelOf(p);
						return null;
				}
				return null;
			}
		}

		#endregion

		#region helpers
		/// <summary>
		/// Installs the message loop and builds the receiver on the link before connecting it, so
		/// whatever the receiver sends on connecting goes over the link. It then waits up to 4 s
		/// for the link to become Ready.
		/// </summary>
		static T Connected<T>(ReceiverTestLink link, Func<ReceiverTestLink, T> make) where T : Receiver
		{
			MessageLoop.Install();
			T receiver = make(link);
			Assert.True(link.Connect());
			Assert.True(MessageLoop.WaitFor(() => link.Status == ConnectionStatus.Ready, 4000), "link not ready");
			return receiver;
		}

		static void Wait(Func<bool> condition, string what)
		{
			// Pumps the message loop for at most 5 s until the condition holds; on a timeout the
			// test fails with the given text.
			Assert.True(MessageLoop.WaitFor(condition, 5000), what);
		}

		/// <summary>Lets the replies to all that was sent so far reach the receiver.</summary>
		static void Settle(ReceiverTestLink link)
		{
			// Pumps the loop in 150 ms windows until a whole window passes with no new receive.
			// Replies can lead the receiver to send again, and each send answers at once, so only
			// a quiet window shows the exchange has ended. This always takes at least 150 ms.
			int before;
			do
			{
				before = link.Received;
				// A condition that is never true, so `WaitFor` simply pumps messages for the full
				// 150 ms.
				MessageLoop.WaitFor(() => false, 150);
			} while (link.Received != before);
		}

		static List<string> Lines(ReceiverTestLink link)
		{
			// Flattens every sent frame into its CRLF-separated lines, so a frame carrying two
			// commands counts as two lines.
			return link.Wire.SelectMany(b => Encoding.ASCII.GetString(b).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)).ToList();
		}

		static List<byte[]> Payloads(ReceiverTestLink link, Func<byte[], byte[]> unframe)
		{
			return link.Wire.Select(unframe).ToList();
		}

		static byte[] CivPayload(byte[] frame)
		{
			// Strips the four header bytes and the trailing 0xFD from a CI-V frame.
			return frame.Skip(4).Take(frame.Length - 5).ToArray();
		}
		#endregion

		#region receiver control
		/// <summary>
		/// AR5000 on a plain text link: the far end keeps the tuned frequency and the volume and
		/// squelch values. `RX` reports all of them in one line.
		/// </summary>
		[Fact]
		public void AorOnTextLinkIsTunedAndReadBack()
		{
			double tuned = 0;
			int vl = 0, rq = 0;
			var link = new ReceiverTestLink(STEncoder.EncoderType.PassThrough, STDecoder.DecoderType.Text, Aor(l =>
			{
				// `VA` carries MHz as text, so "VA0145.500000" stores 145.5; the reply to `RX`
				// then gives it back as ten-digit Hz.
				if (l.StartsWith("VA")) { tuned = double.Parse(l.Substring(2), Inv); return null; }
				// The `RX` reply carries MD0 and BW3, which the test expects to read as FM with a
				// 15000 Hz IF bandwidth.
				if (l == "RX") return "VA RF" + Hz(tuned) + " ST025000 AU0 MD0 BW3";
				if (l.StartsWith("VL")) { if (l.Length > 2) { vl = int.Parse(l.Substring(2)); return null; } return "VL" + vl.ToString("000"); }
				if (l.StartsWith("RQ")) { if (l.Length > 2) { rq = int.Parse(l.Substring(2)); return null; } return "RQ" + rq.ToString("000"); }
				return null;
			}));
			var rx = Connected(link, l => new ReceiverScan(Receiver.ReceiverType.AOR_AR5000, l));
			int changed = 0;
			rx.FrequencyChanged += (s, e) => changed++;

			// Setting the frequency sends `VA` and reads the value back; the `Wait` passes only
			// once the read-back value is in place.
			rx.Frequency = 145.5;
			Wait(() => rx.Frequency == 145.5, "frequency not read back");
			Assert.Contains("VA0145.500000", Lines(link));
			rx.RequestFrequency();
			Wait(() => Lines(link).Count(l => l == "RX") >= 2, "frequency not polled");
			rx.Volume = 128;
			rx.Squelch = 100;
			Settle(link);

			// Two reads of the same frequency raise `FrequencyChanged` only once.
			Assert.Equal(1, changed);
			Assert.Equal(128, rx.Volume);
			// 255 - 100 = 155 on the wire, and reading "RQ155" back gives 100 again.
			Assert.Contains("RQ155", Lines(link));   // the AR5000 squelch is inverted
			Assert.Equal(100, rx.Squelch);
			Assert.Equal(Receiver.ReceiveMode.FM, rx.Mode);
			Assert.Equal(15000, rx.IFBandwidth);
			link.Disconnect(false);
		}

		/// <summary>
		/// ICOM R8500 at CI-V address 74 behind a DDF6001. `Civ` asserts that every frame is sent
		/// to address 74.
		/// </summary>
		[Fact]
		public void IcomBehindDdf6001TakesOnlyItsOwnReplies()
		{
			var icom = new Icom();
			var link = new ReceiverTestLink(STEncoder.EncoderType.DDF6001, STDecoder.DecoderType.DDF6001, f => Civ(f, 74, icom.Answer));
			var rx = Connected(link, l => new Receiver6001(74, Receiver.ReceiverType.ICOM_R8500, l));
			int changed = 0;
			rx.FrequencyChanged += (s, e) => changed++;

			rx.Frequency = 433.92;
			rx.RequestFrequency();
			Wait(() => rx.Frequency == 433.92, "frequency not read back");
			// Byte 4 of a CI-V frame is the first payload byte. The first frame starting with 0x05
			// must carry the BCD of 433.92.
			Assert.Equal(new byte[] { 0x05 }.Concat(EncoderUtilities.freq2bcd(433.92, 5)), CivPayload(link.Wire.First(f => f[4] == 0x05)));
			// The DF unit at address 1 on the same link is not the receiver.
			link.Inject(CivFrame(1, FrequencyReply(100.0)));
			// The injected 100 MHz reply from address 1 is queued before this poll. The later
			// checks show it did not change the frequency.
			rx.RequestFrequency();
			Wait(() => link.Wire.Count(f => f[4] == 0x03) >= 2, "frequency not polled");
			rx.Volume = 200;
			rx.Squelch = 35;
			rx.RequestVolume();
			rx.RequestSquelch();
			Settle(link);

			// The address-1 reply left the frequency unchanged, and only the first read raised
			// `FrequencyChanged`.
			Assert.Equal(433.92, rx.Frequency);
			Assert.Equal(1, changed);
			Assert.Equal(200, rx.Volume);
			Assert.Equal(35, rx.Squelch);

			// An NG answer makes the receiver read its frequency again.
			int polls = link.Wire.Count(f => f[4] == 0x03);
			// An 0xFA reply from the receiver's own address, injected unasked.
			link.Inject(CivFrame(74, new byte[] { 0xFA }));
			Wait(() => link.Wire.Count(f => f[4] == 0x03) > polls, "NG not followed by a frequency read");

			// Continuous polling goes on after the frequency is set.
			rx.ContinuouslyPollForFrequency = true;
			rx.Frequency = 145.0;
			polls = link.Wire.Count(f => f[4] == 0x03);
			Wait(() => link.Wire.Count(f => f[4] == 0x03) > polls + 2, "polling ended when the frequency was set");
			rx.ContinuouslyPollForFrequency = false;
			link.Disconnect(false);
		}

		/// <summary>
		/// ICOM R9500 at 0x72 behind a DDF6002. Both directions are wrapped in channel 0xF1
		/// framing, and the far end unwraps and rewraps each exchange.
		/// </summary>
		[Fact]
		public void IcomBehindDdf6002OnReceiverChannel()
		{
			var icom = new Icom();
			const byte address = 0x72;
			var link = new ReceiverTestLink(STEncoder.EncoderType.DDF6002, STDecoder.DecoderType.DDF6002, b =>
			{
				return Channel(0xF1, Civ(Unchannel(b, 0xF1), address, icom.Answer));
			});
			var rx = Connected(link, l => new Receiver6002(Receiver.ReceiverType.ICOM_R9500, l));

			rx.Frequency = 162.55;
			rx.RequestFrequency();
			Wait(() => rx.Frequency == 162.55, "frequency not read back");
			// A CI-V reply from another address on the receiver channel is not this receiver's.
			link.Inject(Channel(0xF1, CivFrame(0x4A, FrequencyReply(100.0))));
			// The reply from address 0x4A injected just before is queued ahead of these commands.
			// The final frequency check shows it was ignored.
			rx.Squelch = 40;
			rx.RequestSquelch();
			rx.Mode = Receiver.ReceiveMode.FM;
			// `Mode` stays `UNDEFINED` until the receiver's reply to its own mode read is decoded.
			Assert.Equal(Receiver.ReceiveMode.UNDEFINED, rx.Mode);    // asks for it
			Wait(() => rx.Mode == Receiver.ReceiveMode.FM, "mode not read");
			Settle(link);

			Assert.Equal(162.55, rx.Frequency);
			Assert.Equal(40, rx.Squelch);
			Assert.Equal(50000, rx.IFBandwidth);
			// Setting FM sent the payload 06 05 01. The `Icom` object then stores 05 and answers
			// mode reads with 04 05 01, which is read as FM.
			Assert.Contains("06-05-01", Payloads(link, b => CivPayload(Unchannel(b, 0xF1))).Select(p => BitConverter.ToString(p)));
			link.Disconnect(false);
		}

		/// <summary>
		/// AR SR2200 behind an MPT unit. Each MPT frame carries a command id, with the radio's text
		/// inside id 0x17 frames.
		/// </summary>
		[Fact]
		public void ReceiverBehindMptUnit()
		{
			int sq = 0, vol = 0;
			uint hz = 0;
			string mode = "0";
			var link = new ReceiverTestLink(STEncoder.EncoderType.MPT, STDecoder.DecoderType.MPT, f =>
			{
				// Frame bytes 1 and 2 hold the little-endian data length, and the data starts at
				// byte 3. The command id is `data[0]`, and values start at `data[2]`.
				byte[] data = f.Skip(3).Take(f[1] | f[2] << 8).ToArray();
				switch (data[0])
				{
					// Frequency, squelch and volume commands are stored, and the unit echoes each
					// one back under ids 20, 21 and 22. Text commands (0x17) go to an AOR
					// answerer, whose reply returns under id 23.
					case 0x14: hz = BitConverter.ToUInt32(data, 2); return DirectionFinderTests.MptFrame(20, BitConverter.GetBytes(hz));
					case 0x15: sq = data[2]; return DirectionFinderTests.MptFrame(21, new[] { (byte)sq });
					case 0x16: vol = data[2]; return DirectionFinderTests.MptFrame(22, new[] { (byte)vol });
					case 0x17:
						byte[] text = Aor(l =>
						{
							// The AOR answers read back the state the unit commands stored, so a
							// frequency set through 0x14 is reported by "RF" in Hz.
							if (l == "RF") return "RF" + hz.ToString("0000000000");
							if (l == "AG") return "AG" + vol.ToString("00");
							if (l == "RQ") return "RQ" + sq.ToString("000");
							if (l.StartsWith("MD")) { if (l.Length > 2) { mode = l.Substring(2); return null; } return "MD" + mode; }
							return null;
						})(data.Skip(2).ToArray());
						return DirectionFinderTests.MptFrame(23, text);
				}
				return null;
			});
			var rx = Connected(link, l => new ReceiverMPT(Receiver.ReceiverType.AOR_SR2200, l));
			int changed = 0;
			rx.FrequencyChanged += (s, e) => changed++;

			rx.Frequency = 146.52;
			Wait(() => rx.Frequency == 146.52, "frequency not read back");
			rx.RequestFrequency();
			// Frame byte 3 is the command id and byte 5 is the first text character, so this
			// counts 0x17 frames that start with "RF".
			Wait(() => link.Wire.Count(f => f[3] == 0x17 && f[5] == 'R' && f[6] == 'F') >= 1, "frequency not polled");
			rx.Squelch = 30;
			rx.Volume = 20;
			rx.Mode = Receiver.ReceiveMode.WFM;
			Wait(() => rx.Mode == Receiver.ReceiveMode.WFM, "mode not read");
			Settle(link);

			// 146.52 MHz reached the unit as the whole Hz value 146520000.
			Assert.Equal(146520000u, hz);
			Assert.Equal(1, changed);
			Assert.Equal(30, rx.Squelch);
			Assert.Equal(20, rx.Volume);
			link.Disconnect(false);
		}
		#endregion

		#region receiver memories
		/// <summary>
		/// AR5001D bank read and write. The far end keeps each channel written with `MX` and
		/// returns it on a later `MA`. Unwritten channels answer with a generated frequency, except
		/// 0207, which is empty.
		/// </summary>
		[Fact]
		public void BankReadFromReceiverAnsweringEachRequestAndOnlyChangedChannelsWritten()
		{
			var memory = new Dictionary<string, string>();
			var link = new ReceiverTestLink(STEncoder.EncoderType.PassThrough, STDecoder.DecoderType.Text, Aor(l =>
			{
				// The key is the four-digit bank and channel (for example "0204"), and the whole
				// `MX` line is kept as the later answer.
				if (l.StartsWith("MX")) { memory[l.Substring(2, 4)] = l; return null; }
				if (l.StartsWith("MA"))
				{
					string m = l.Substring(2, 4);
					if (memory.ContainsKey(m)) return memory[m];
					// Channel 03 answers 150 + 3 × 0.0125 = 150.0375 MHz, named CH03.
					return m == "0207" ? "MX0207 ---" : "MX" + m + " RF" + Hz(150 + int.Parse(m.Substring(2)) * 0.0125) + " AU0 MD24 TMCH" + m.Substring(2);
				}
				if (l == "RQ") return "RQ 050";
				if (l == "VL") return "VL100";
				return null;
			}));
			var rx = Connected(link, l => new ReceiverScan(Receiver.ReceiverType.AOR_AR5001D, l));
			bool completed = false;
			rx.MemoryUploadCompleted += (s, e) => completed = true;
			// The memory panel shows bank 0, where a channel is edited and not yet sent.
			var form = new System.Windows.Forms.Form();
			// Showing the receiver's memory panel in a form lets the grid edit below go through
			// the real dialog code.
			form.Controls.Add(rx.MemoryDialog);
			form.Show();
			// Mono's grid makes no columns when its binding source gets a new list; bound again, it does.
			var grid = (System.Windows.Forms.DataGridView)rx.MemoryDialog.Controls.Find("dataGridView1", true).Single();
			object bound = grid.DataSource;
			grid.DataSource = null;
			grid.DataSource = bound;
			// Channel 1 of bank 0 is edited and marked `REQUIRES_DOWNLOAD` before bank 2 is read.
			rx.BankMemory[0][1] = new Receiver.ChannelData { Frequency = "150.5", Name = "EDIT", Status = Receiver.ChannelData.ChannelStatus.REQUIRES_DOWNLOAD };

			// Reading bank 2 sends one `MA02..` request per channel, 50 in all, as checked further
			// down.
			rx.RequestMemoryBankChannels(2);
			Wait(() => completed, "bank not read");
			// After the read of bank 2 completes, the test expects the download button to be
			// enabled.
			Assert.True(rx.MemoryDialog.Controls.Find("downloadButton", true).Single().Enabled);
			// An out-of-range entry whose prompt the user cancels leaves the channel as it was.
			var answer = new System.Windows.Forms.Timer { Interval = 50 };
			// Every 50 ms, cancels any open form titled "Invalid Frequency Entry". This answers
			// the prompt that the grid edit opens modally.
			answer.Tick += (s, e) => System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>()
				.Where(f => f.Text == "Invalid Frequency Entry").ToList().ForEach(f => f.DialogResult = System.Windows.Forms.DialogResult.Cancel);
			// The timer is started before the edit, because the prompt blocks `EndEdit` until the
			// prompt is closed.
			answer.Start();
			// Types 9999 into the first column of row 2 of bank 0 and commits the edit.
			grid.CurrentCell = grid[0, 2];
			grid.BeginEdit(true);
			grid.EditingControl.Text = "9999";
			grid.NotifyCurrentCellDirty(true);
			grid.EndEdit();
			answer.Dispose();
			// Bank 0 channel 2 was never read, so its default of 0.0 and `INVALID` is still in
			// place after the cancel.
			Assert.Equal("0.0", rx.BankMemory[0][2].Frequency);
			Assert.Equal(Receiver.ChannelData.ChannelStatus.INVALID, rx.BankMemory[0][2].Status);
			form.Dispose();

			// Each of the 50 channels of bank 2 was requested exactly once.
			Assert.Equal(50, Lines(link).Count(l => l.StartsWith("MA02")));
			Assert.Equal("150.0375", rx.BankMemory[2][3].Frequency);
			Assert.Equal("CH03", rx.BankMemory[2][3].Name);
			// The "---" answer for 0207 becomes frequency "0".
			Assert.Equal("0", rx.BankMemory[2][7].Frequency);     // an empty "---" channel
			Assert.All(rx.BankMemory[2], c => Assert.Equal(Receiver.ChannelData.ChannelStatus.VALID, c.Status));

			// Channel 4 gets a new entry, and channel 9 is cleared by setting frequency 0.
			rx.BankMemory[2][4] = new Receiver.ChannelData { Frequency = "151.5", Name = "NEW", Status = Receiver.ChannelData.ChannelStatus.REQUIRES_DOWNLOAD };
			rx.BankMemory[2][9] = new Receiver.ChannelData { Frequency = "0", Name = "", Status = Receiver.ChannelData.ChannelStatus.REQUIRES_DOWNLOAD };
			rx.DownloadMemoryBank(2);
			// `MA0209` was sent once during the read, so a count of 2 means channel 9 was read
			// back once after the writes.
			Wait(() => Lines(link).Count(l => l == "MA0209") == 2, "changed channels not written");
			Settle(link);

			// Only the changed channels of bank 2 go out: an `MX` line with the frequency in
			// ten-digit Hz for channel 4, and `MQ` for the cleared channel 9. The unchanged
			// channels of bank 2 are not sent, and neither is the edit in bank 0.
			Assert.Equal(new[] { "MX0204 RF0151500000 AU0 MD24 TMNEW", "MQ0209" },
				Lines(link).Where(l => l.StartsWith("MX") || l.StartsWith("MQ")).ToArray());
			link.Disconnect(false);
		}

		/// <summary>
		/// AOR DV1, whose memory replies carry a "20" prefix and the frequency in MHz, for example
		/// "RF0449.12500" for channel 49.
		/// </summary>
		[Fact]
		public void BankReadChannelByChannelFromReceiverNotAnsweringEachRequest()
		{
			var link = new ReceiverTestLink(STEncoder.EncoderType.PassThrough, STDecoder.DecoderType.Text, Aor(l =>
				l.StartsWith("MA") ? "20MX" + l.Substring(2, 4) + " MP0 RF0" + (400 + int.Parse(l.Substring(4, 2))).ToString("000") + ".12500 TTCH" + l.Substring(4, 2) + "   " : null));
			var rx = Connected(link, l => new ReceiverScan(Receiver.ReceiverType.AOR_DV1, l));
			bool completed = false;
			rx.MemoryUploadCompleted += (s, e) => completed = true;

			rx.RequestMemoryBankChannels(1);
			Wait(() => completed, "bank not read");
			Settle(link);

			// Exactly 50 requests, one per channel, in channel order from 00 to 49.
			Assert.Equal(Enumerable.Range(0, 50).Select(c => "MA01" + c.ToString("00")), Lines(link).Where(l => l.StartsWith("MA")));
			Assert.Equal("449.12500", rx.BankMemory[1][49].Frequency);
			Assert.Equal("CH49", rx.BankMemory[1][49].Name);
			Assert.All(rx.BankMemory[1], c => Assert.Equal(Receiver.ChannelData.ChannelStatus.VALID, c.Status));
			link.Disconnect(false);
		}

		/// <summary>
		/// The receivers are never connected, and their far ends answer nothing; only the file read
		/// and write are exercised.
		/// </summary>
		[Fact]
		public void MemoriesRoundTripThroughTheFile()
		{
			Func<Receiver> make = () => new ReceiverScan(Receiver.ReceiverType.AOR_SR2200,
				new ReceiverTestLink(STEncoder.EncoderType.PassThrough, STDecoder.DecoderType.Text, b => null));
			// `saved` and `loaded` are the same model, so they have the same bank and channel
			// counts.
			Receiver saved = make(), loaded = make();
			saved.BankMemory[0][0] = new Receiver.ChannelData { Frequency = "145.5", Name = "ALPHA" };
			saved.BankMemory[9][99] = new Receiver.ChannelData { Frequency = "440.025", Name = "BRAVO" };

			var stream = new MemoryStream();
			using (var writer = new StreamWriter(stream, Encoding.ASCII, 1024, true))
				Receiver.WriteReceiverMemoriesToStream(writer, saved);
			stream.Position = 0;
			using (var reader = new StreamReader(stream))
				Receiver.ReadReceiverMemoriesFromStream(reader, Receiver.ChannelData.ChannelStatus.REQUIRES_DOWNLOAD, loaded);

			// Every bank and channel is compared, blank ones included. Frequencies are compared as
			// numbers, so only the value has to survive the file. Each loaded channel takes the
			// status passed to the reader.
			for (int b = 0; b < saved.Banks; b++)
				for (int c = 0; c < saved.Channels; c++)
				{
					Assert.Equal(double.Parse(saved.BankMemory[b][c].Frequency), double.Parse(loaded.BankMemory[b][c].Frequency));
					Assert.Equal(saved.BankMemory[b][c].Name, loaded.BankMemory[b][c].Name);
					Assert.Equal(Receiver.ChannelData.ChannelStatus.REQUIRES_DOWNLOAD, loaded.BankMemory[b][c].Status);
				}

			// A receiver with more banks than the file keeps its other banks.
			Receiver more = new ReceiverScan(Receiver.ReceiverType.AOR_AR5001D,
				new ReceiverTestLink(STEncoder.EncoderType.PassThrough, STDecoder.DecoderType.Text, b => null));
			// Index `saved.Banks` is the first bank the SR2200 does not have, so no part of the
			// file fills it.
			more.BankMemory[saved.Banks][0] = new Receiver.ChannelData { Frequency = "150.5", Name = "KEEP" };
			using (var reader = new StreamReader(new MemoryStream(stream.ToArray())))
				Receiver.ReadReceiverMemoriesFromStream(reader, Receiver.ChannelData.ChannelStatus.REQUIRES_DOWNLOAD, more);
			Assert.Equal("KEEP", more.BankMemory[saved.Banks][0].Name);
		}
		#endregion

		#region scan and search
		/// <summary>
		/// R8500 scan control. The ICOM state starts tuned to 120 MHz.
		/// </summary>
		[Fact]
		public void ScanOnIcomR8500SelectsItsBankAndStops()
		{
			var icom = new Icom { Tuned = 120.0 };
			var link = new ReceiverTestLink(STEncoder.EncoderType.DDF6001, STDecoder.DecoderType.DDF6001, f => Civ(f, 74, icom.Answer));
			var rx = Connected(link, l => new Receiver6001(74, Receiver.ReceiverType.ICOM_R8500, l));
			// Lets the traffic sent on connecting finish, so `before` marks where the scan
			// commands begin.
			Settle(link);
			int before = link.Wire.Count;

			rx.SetScanBank(3);
			rx.StartScan(3);
			rx.Frequency = 150.0;       // ignored while scanning
			Assert.True(rx.Scanning);
			rx.StopScan();
			// After `StopScan` the receiver reads the frequency and gets the ICOM's 120 MHz,
			// because 150.0 was never sent.
			Wait(() => rx.Frequency == 120.0, "frequency not read after the scan");
			Settle(link);

			Assert.False(rx.Scanning);
			// The exact sequence after `before`: the bank select for bank 3, two 0E commands and
			// one frequency read. There is no 05 set-frequency frame.
			Assert.Equal(new[] { "08-A0-03", "0E-22", "0E-00", "03" },
				link.Wire.Skip(before).Select(f => BitConverter.ToString(CivPayload(f))).ToArray());
			link.Disconnect(false);
		}

		/// <summary>
		/// SR2200 search bank read, including its list of pass frequencies.
		/// </summary>
		[Fact]
		public void SearchBankAndItsPassFrequenciesReadIntoSearchMemory()
		{
			int passReads = 0;
			var link = new ReceiverTestLink(STEncoder.EncoderType.PassThrough, STDecoder.DecoderType.Text, Aor(l =>
			{
				// `RequestSearchMemory(4)` sends `SR05` and `PR05` on the wire, and the decoded
				// bank is 4.
				if (l == "SR05") return "SR05 SL0144000000 SU0146000000 ST012500 AU0 MD0 TTRPT ";
				// The pass frequency replies name no bank; "---" ends the list. The first list is
				// read before the receiver has caught up.
				if (l == "PR05") return passReads++ == 0 ? "PR00 ---" : "PR00 0145500000\r\nPR01 ---";
				// These answer the squelch and volume reads, which the test later checks as 50 and
				// 5.
				if (l == "RQ") return "RQ050";
				if (l == "AG") return "AG05";
				return null;
			}));
			var rx = Connected(link, l => new ReceiverScan(Receiver.ReceiverType.AOR_SR2200, l));
			int uploaded = 0;
			rx.AllPassFrequenciesUploaded += (s, e) => uploaded++;

			rx.RequestSearchMemory(4);
			// `AllPassFrequenciesUploaded` fires once for each list: first the empty one, then the
			// one holding 145.5.
			Wait(() => uploaded == 2, "pass frequencies not read");

			Receiver.SearchData sd = rx.SearchMemory[4];
			Assert.Equal(Receiver.SearchData.SearchDataStatus.VALID, sd.Status);
			Assert.Equal(144.0, sd.LowerFrequency);
			Assert.Equal(146.0, sd.UpperFrequency);
			Assert.Equal(12.5, sd.StepSize);
			// Only the second list's single frequency is kept; the "---" entry ends the list and
			// adds nothing.
			Assert.Equal(new[] { 145.5 }, sd.PassFrequencies.Select(p => p.PassFrequency));
			Assert.False(sd.Active);
			Assert.Equal(50, rx.Squelch);
			Assert.Equal(5, rx.Volume);

			// Pass frequencies written to two banks while no search runs each select their own bank.
			int sent = Lines(link).Count;
			// Bank indexes 1 and 2 select `SS02` and `SS03` on the wire, one above the index.
			rx.AddPassFrequency(1, 146.0);
			rx.AddPassFrequency(2, 147.0);
			Wait(() => Lines(link).Contains("PW0147000000"), "pass frequencies not written");
			// Each add sends its own bank select, then the pass frequency in ten-digit Hz, then
			// `VA`, in exactly this order.
			Assert.Equal(new[] { "SS02", "PW0146000000", "VA", "SS03", "PW0147000000", "VA" }, Lines(link).Skip(sent));
			link.Disconnect(false);
		}

		/// <summary>
		/// ICOM R8600 at 0x96 behind a DDF6002. Memory reads whose bytes 2 and 3 are 01 02 are
		/// answered with a search-edge record, and all other commands go to the `Icom` object.
		/// </summary>
		[Fact]
		public void IcomR8600ScansItsBankAndReadsSearchEdgesFromBank102()
		{
			const byte address = 0x96;
			var icom = new Icom();
			var link = new ReceiverTestLink(STEncoder.EncoderType.DDF6002, STDecoder.DecoderType.DDF6002, b =>
				Channel(0xF1, Civ(Unchannel(b, 0xF1), address, p =>
				{
					if (p[0] != 0x1A || p[2] != 0x01 || p[3] != 0x02)
						return icom.Answer(p);
					// bank 102 channel 2n+2 is the lower edge of search bank n, 2n+3 the upper
					var edge = new byte[43];
					// The record echoes the first six payload bytes of the request, then carries
					// the edge frequency in BCD from byte 7. An even channel (4 for search bank 1)
					// gets the lower edge, 430, and an odd channel (5) the upper edge, 440.
					Array.Copy(p, edge, 6);
					EncoderUtilities.freq2bcd(p[5] % 2 == 0 ? 430.0 : 440.0, 5).CopyTo(edge, 7);
					edge[20] = 0x12;    // 25 kHz steps
					// The name field is 16 characters padded with spaces, and the decoder is
					// expected to trim it to "UHF".
					Encoding.ASCII.GetBytes("UHF             ").CopyTo(edge, 27);
					return edge;
				})));
			var rx = Connected(link, l => new Receiver6002(Receiver.ReceiverType.ICOM_R8600, l));
			Settle(link);
			int before = link.Wire.Count;
			bool searchBank = false;
			var uploaded = new List<int>();
			// Set only when the completed search bank is bank 1. `MemoryChannelUploaded` records
			// the bank of every channel event.
			rx.SearchBankUploaded += (s, e) => searchBank = e.Bank == 1;
			rx.MemoryChannelUploaded += (s, e) => uploaded.Add(e.Bank);

			// The scan start frames come first in the wire sequence, followed by the bank 102
			// reads.
			rx.StartScan(5);
			rx.RequestSearchMemory(1);
			Wait(() => searchBank, "search bank not read");
			// An empty bank 102 channel reaches the R8600's own memory handler, not the bank memory.
			link.Inject(Channel(0xF1, CivFrame(address, new byte[] { 0x1A, 0x00, 0x01, 0x02, 0x00, 0x06, 0xFF })));
			// The injected reply is for channel 6, ends in FF, and must raise
			// `MemoryChannelUploaded` with bank 102.
			Wait(() => uploaded.Contains(102), "bank 102 reply not handled");

			// The scan frames, then exactly two bank 102 reads, for channels 4 and 5, the edges of
			// search bank 1.
			Assert.Equal(new[] { "08-A0-00-05", "0E-D1", "14-20-02-01", "0E-22", "1A-00-01-02-00-04", "1A-00-01-02-00-05" },
				Payloads(link, f => CivPayload(Unchannel(f, 0xF1))).Skip(before).Select(p => BitConverter.ToString(p)).ToArray());
			Receiver.SearchData sd = rx.SearchMemory[1];
			Assert.Equal(Receiver.SearchData.SearchDataStatus.VALID, sd.Status);
			// Compared to six decimal places, because the edges pass through BCD and a division
			// into MHz.
			Assert.Equal(430.0, sd.LowerFrequency, 6);
			Assert.Equal(440.0, sd.UpperFrequency, 6);
			Assert.Equal(25.0, sd.StepSize);
			Assert.Equal("UHF", sd.Name);
			link.Disconnect(false);
		}
		#endregion

		#region receivers built for each type, levels, MPT routing, search banks
		/// <summary>
		/// A receiver type with no command set sends nothing and simply keeps the frequency it is
		/// given.
		/// </summary>
		[Theory]
		[InlineData(Receiver.ReceiverType.OTHER)]
		[InlineData(Receiver.ReceiverType.MCS_2000)]
		public void ReceiverWithoutCommandsTakesItsFrequencyAsSet(Receiver.ReceiverType type)
		{
			var link = new ReceiverTestLink(STEncoder.EncoderType.DDF6001, STDecoder.DecoderType.DDF6001, f => null);
			var rx = Connected(link, l => new Receiver6001(74, type, l));

			rx.Frequency = 145.5;
			Settle(link);

			Assert.Equal(145.5, rx.Frequency);
			// Nothing at all was put on the wire, not even while connecting.
			Assert.Empty(link.Wire);
			link.Disconnect(false);
		}

		[Fact]
		public void IcomLevelsSetWithoutReplyAreKept()
		{
			// Fills the two seeded level keys through a nested collection initializer on the
			// read-only field.
			var icom = new Icom { Levels = { [1] = 10, [3] = 20 } };
			var link = new ReceiverTestLink(STEncoder.EncoderType.DDF6001, STDecoder.DecoderType.DDF6001, f => Civ(f, 74, icom.Answer));
			var rx = Connected(link, l => new Receiver6001(74, Receiver.ReceiverType.ICOM_R8500, l));
			// The levels are read while connecting, so the seeded values arrive without the test
			// asking for them.
			Wait(() => rx.Volume == 10 && rx.Squelch == 20, "levels not read on connecting");

			// The ICOM answers each set with 0xFB, and the values given must remain.
			rx.Volume = 40;
			rx.Squelch = 30;
			Settle(link);

			Assert.Equal(40, rx.Volume);
			Assert.Equal(30, rx.Squelch);
			link.Disconnect(false);
		}

		/// <summary>
		/// Two MPT links, one to an AOR and one to an ICOM, with nothing answered; all replies are
		/// injected.
		/// </summary>
		[Fact]
		public void MptUnitHandsOnTheRadiosReplies()
		{
			var aor = new ReceiverTestLink(STEncoder.EncoderType.MPT, STDecoder.DecoderType.MPT, f => null);
			var icom = new ReceiverTestLink(STEncoder.EncoderType.MPT, STDecoder.DecoderType.MPT, f => null);
			var ar5001 = Connected(aor, l => new ReceiverMPT(Receiver.ReceiverType.AOR_AR5001D, l));
			var r8500 = Connected(icom, l => new ReceiverMPT(Receiver.ReceiverType.ICOM_R8500, l));

			// An AOR text reply reaches the receiver inside an id 23 frame.
			aor.Inject(DirectionFinderTests.MptFrame(23, Encoding.ASCII.GetBytes("RF0145500000\r\n")));
			// The unit reports the levels it was set to, then the radio answers with its own.
			icom.Inject(new[] { DirectionFinderTests.MptFrame(22, new byte[] { 40 }), DirectionFinderTests.MptFrame(21, new byte[] { 30 }),
				DirectionFinderTests.MptFrame(23, CivFrame(0x4A, Level(1, 75))), DirectionFinderTests.MptFrame(23, CivFrame(0x4A, Level(3, 60))) }
				.SelectMany(b => b).ToArray());
			// The four ICOM frames were queued as one chunk and must be split apart by the MPT
			// decoder.
			Wait(() => ar5001.Frequency == 145.5, "AR5001D frequency not read");
			Settle(icom);

			// The radio's own CI-V levels, 75 and 60, replace the unit's reports of 40 and 30
			// because they arrive later.
			Assert.Equal(75, r8500.Volume);
			Assert.Equal(60, r8500.Squelch);
			// A later reply naming no level leaves a level set since then.
			r8500.Volume = 50;
			icom.Inject(DirectionFinderTests.MptFrame(23, CivFrame(0x4A, FrequencyReply(145.5))));
			Wait(() => r8500.Frequency == 145.5, "R8500 frequency not read");
			// The frequency reply did not bring back the old volume of 75 over the 50 set since
			// then.
			Assert.Equal(50, r8500.Volume);
			aor.Disconnect(false);
			icom.Disconnect(false);
		}

		/// <summary>
		/// Every command sent over this MPT link is answered with a 0xFB reply inside an id 23
		/// frame.
		/// </summary>
		[Fact]
		public void R8600CommandsBehindMptAreFramedOnce()
		{
			var link = new ReceiverTestLink(STEncoder.EncoderType.MPT, STDecoder.DecoderType.MPT, f => DirectionFinderTests.MptFrame(23, new byte[] { 0xFB }));
			var rx = Connected(link, l => new ReceiverMPT(Receiver.ReceiverType.ICOM_R8600, l));
			Settle(link);
			int before = link.Wire.Count;

			// The wire check below shows each command carrying exactly one CI-V frame, from FE FE
			// to FD, even though the mode command is framed by the R8600 encoder and the VFO
			// command is framed on the way out.
			rx.Mode = Receiver.ReceiveMode.WFM;     // framed by the R8600 encoder
			rx.SetRXToVFOMode();                    // framed on the way out
			Settle(link);

			// the data of each MPT receiver command (id 0x17)
			Assert.Equal(new[] { "FE-FE-96-E0-06-06-FD", "FE-FE-96-E0-07-FD" },
				link.Wire.Skip(before).Select(f => BitConverter.ToString(f, 5, f.Length - 8)).ToArray());
			link.Disconnect(false);
		}

		[Fact]
		public void PassFrequenciesAnsweredWhileTheCallerWaitsAreKept()
		{
			var link = new ReceiverTestLink(STEncoder.EncoderType.PassThrough, STDecoder.DecoderType.Text, Aor(l =>
				l == "SR05" ? "SR05 SL0144000000 SU0146000000 ST012500 AU0 MD0 TTRPT " :
				l == "PR05" ? "PR00 0145500000\r\nPR01 ---" : l == "RQ" ? "RQ050" : l == "AG" ? "AG05" : null));
			var rx = Connected(link, l => new ReceiverScan(Receiver.ReceiverType.AOR_SR2200, l));
			Settle(link);

			// Called off the link's thread, so the replies to the first requests arrive while it waits.
			var caller = new System.Threading.Thread(() => rx.RequestSearchMemory(4));
			// Runs on its own thread while the test thread pumps messages, until that thread ends.
			caller.Start();
			Wait(() => !caller.IsAlive, "search bank not requested");
			Settle(link);

			// The pass frequency answered during the wait is still in search bank 4.
			Assert.Equal(new[] { 145.5 }, rx.SearchMemory[4].PassFrequencies.Select(p => p.PassFrequency));
			link.Disconnect(false);
		}

		[Fact]
		public void EmptyR8600SearchBankReadFromItsOwnBank102Channels()
		{
			// Nothing answers; both bank 102 replies are injected.
			var link = new ReceiverTestLink(STEncoder.EncoderType.DDF6002, STDecoder.DecoderType.DDF6002, b => null);
			var rx = Connected(link, l => new Receiver6002(Receiver.ReceiverType.ICOM_R8600, l));
			int uploaded = 0;
			rx.MemoryChannelUploaded += (s, e) => uploaded++;

			// bank 102 channels 4 and 5, the lower and upper limit of search bank 1, both empty
			foreach (byte channel in new byte[] { 4, 5 })
				link.Inject(Channel(0xF1, CivFrame(0x96, new byte[] { 0x1A, 0x00, 0x01, 0x02, 0x00, channel, 0xFF })));
			Wait(() => uploaded == 2, "bank 102 replies not handled");

			// Empty edge channels give search bank 1 the edges 0.0 and 0.0.
			Assert.Equal(0.0, rx.SearchMemory[1].LowerFrequency);
			Assert.Equal(0.0, rx.SearchMemory[1].UpperFrequency);
			// Search bank 2 received no reply and stays `INVALID`.
			Assert.Equal(Receiver.SearchData.SearchDataStatus.INVALID, rx.SearchMemory[2].Status);
			link.Disconnect(false);
		}
		#endregion

		#region decoder rules
		/// <summary>
		/// The AR8600 decoder accepts a bare "---" only once its `VFOMode` is `MemoryManual`.
		/// </summary>
		[Fact]
		public void AR8600EmptyChannelIsTheChannelBeingReadOnlyInMemoryMode()
		{
			var decoder = new ReceiverCommandDecoderAOR_AR8600();
			var got = new List<MemChannelEventArgs>();
			decoder.MemoryChannelReceived += (s, e) => got.Add(e);
			byte[] empty = Encoding.ASCII.GetBytes("---");

			// With the decoder in its starting mode, "---" is rejected and raises no event.
			Assert.False(decoder.DecodeCommand(empty));
			decoder.VFOMode = ReceiverCommandDecoderAOR_AR8600.Mode8600.MemoryManual;
			Assert.True(decoder.DecodeCommand(empty));
			// The test expects "MR c07" to be decoded as bank 12, channel 7.
			Assert.True(decoder.DecodeCommand(Encoding.ASCII.GetBytes("MR c07 RF0145500000 AU0 MD1 TMTOWER")));

			// The "---" event has bank and channel -1, frequency 0 and an empty name.
			Assert.Equal(new[] { "-1,-1,0,", "12,7,145.5,TOWER" },
				got.Select(e => e.Bank + "," + e.Channel + "," + e.ChannelData.Frequency + "," + e.ChannelData.Name));
		}

		/// <summary>
		/// Frequencies come as ten-digit Hz, or as MHz text with a decimal point. A zero frequency
		/// is rejected and raises no event.
		/// </summary>
		[Theory]
		[InlineData("RF0145500000", 145.5)]        // Hz
		[InlineData("VA RF0145.50000 MD0", 145.5)] // MHz
		[InlineData("RF0000000000", 0.0)]          // no frequency
		public void AorFrequencyReplyInHzOrMHz(string reply, double mhz)
		{
			var decoder = new ReceiverCommandDecoderAOR_SR2200();
			int raised = 0;
			decoder.FrequencyReceived += (s, e) => raised++;

			// `DecodeCommand` returns true only when a nonzero frequency was decoded.
			Assert.Equal(mhz > 0, decoder.DecodeCommand(Encoding.ASCII.GetBytes(reply)));
			Assert.Equal(mhz, decoder.Frequency);
			Assert.Equal(mhz > 0 ? 1 : 0, raised);
		}
		#endregion

		#region encoder and decoder rules of each model
		[Fact]
		public void CommandsAndStepCodesOfEachModel()
		{
			// The WFM command sets the mode and then reads both bandwidth and mode back. The
			// SR2200's `UNDEFINED` sends only the mode read.
			Assert.Equal("MD01\r\nBW\r\nMD\r\n", Encoding.ASCII.GetString(new ReceiverCommandEncoderAOR_AR5001().MakeModeCommand(Receiver.ReceiveMode.WFM)));
			Assert.Equal("MD\r\n", Encoding.ASCII.GetString(new ReceiverCommandEncoderAOR_SR2200().MakeModeCommand(Receiver.ReceiveMode.UNDEFINED)));
			// A step size turned into an R8600 code and decoded again gives the same 12.5 kHz.
			Assert.Equal(12.5, ReceiverCommandDecoderR8600.R8600StepSize(ReceiverCommandEncoderICOM_R8600.GetR8600StepIncrement(12.5)));
			Assert.Equal(0x05, ReceiverCommandEncoderICOM_R8600.GetR8600StepIncrement(5.0));
			// R8600 search bank 3: scan edge pair 4, 12.5 kHz step code
			byte[] search = new ReceiverCommandEncoderICOM_R8600().MakeSetSearchBank(3, 430.0, 440.0, 12.5, "UHF");
			// Bytes 2, 22 and 23 of the search bank 3 command are compared.
			Assert.Equal(new byte[] { 0x04, 0x00, 0x10 }, new[] { search[2], search[22], search[23] });
			// Bank 12 is sent as the BCD byte 0x12.
			Assert.Equal(new byte[] { 0x08, 0xA0, 0x12 }, new ReceiverCommandEncoder8500().MakeSelectBankCommand(12));
			// The two-digit bank, then the frequency in ten-digit Hz: 162.55 becomes 0162550000.
			Assert.Equal("PW03 0162550000\r\n", Encoding.ASCII.GetString(new ReceiverCommandEncoderAOR_AR5000().MakeSetPassFrequencyCommand(3, 162.55)));
			// A hold time of 2.5 s is written as 25.
			Assert.Equal("XD25\r\n", Encoding.ASCII.GetString(new ReceiverCommandEncoderAOR_AR8600().MakeSetScanHoldTimeCommand(2.5)));
			// A zero frequency gives an `MQ` command for bank 03, channel 05, the same form as
			// when channel 9 was cleared above.
			Assert.StartsWith("MQ0305\r\n", Encoding.ASCII.GetString(new ReceiverCommandEncoderAOR_DV1().MakeMemorySetCommand(3, 5, 0, string.Empty)));
		}

		/// <summary>Events raised by a reply, then mode/squelch/IF bandwidth.</summary>
		[Theory]
		[InlineData(typeof(ReceiverCommandDecoderAOR_SR2200), "MD2", "AM/-1/0")]
		[InlineData(typeof(ReceiverCommandDecoderAOR_SR2200), "MX215 RF0145500000 AU0 MD0 TMSTAGE", "M2 15 145.5 STAGE, UNDEFINED/-1/0")]
		[InlineData(typeof(ReceiverCommandDecoderAOR_SR2200), "SR05 SL0144000000 SU0146000000 ST012500 TTTWOM", "S4 144000000-146000000 12500 TWOM, UNDEFINED/-1/0")]
		[InlineData(typeof(ReceiverCommandDecoderAOR_AR5001), "SR05 SL0430000000 SU0440000000 ST025000 TTUHF", "S5 430000000-440000000 25000 UHF, UNDEFINED/-1/0")]
		[InlineData(typeof(ReceiverCommandDecoderAOR_AR5001), "PR05 07 ---\r\n", "P5 7 0, UNDEFINED/-1/0")]
		[InlineData(typeof(ReceiverCommandDecoderAOR_AR5000), "MX213 ---", "M2 13 0 , UNDEFINED/-1/0")]
		[InlineData(typeof(ReceiverCommandDecoderAOR_DV1), "20SE02 SL0430.00000 SU0440.00000 ST025.00 MD0F0 PT0 TTUHF", "S2 430000000-440000000 25000 UHF, UNDEFINED/-1/0")]
		[InlineData(typeof(ReceiverCommandDecoderAOR_DV1), "SR02 ---", "S2 0-0 0 , UNDEFINED/-1/0")]
		[InlineData(typeof(ReceiverCommandDecoderAOR_DV1), "120PR0203 0145.50000", "P2 3 145500000, UNDEFINED/-1/0")]
		[InlineData(typeof(ReceiverCommandDecoderAOR_DV1), "MD0F1", "AM/-1/0")]
		[InlineData(typeof(ReceiverCommandDecoderAOR_DV1), "LQ30", "UNDEFINED/30/0")]
		[InlineData(typeof(ReceiverCommandDecoderR8600), "\u0004\u0005\u0002", "FM/-1/15000")]
		[InlineData(typeof(ReceiverCommandDecoderR8600), "\u0006\u0006", "WFM/-1/0")]
		public void RepliesOfEachModelDecoded(Type type, string reply, string expected)
		{
			// Each decoder is created through its parameterless constructor. The events are logged
			// in the order raised, and the decoder's mode, squelch and IF bandwidth are added
			// last.
			var decoder = (ReceiverCommandDecoder)Activator.CreateInstance(type);
			var got = new List<string>();
			// Bank and channel are logged as decoded. "MX215" gives bank 2, channel 15, and "SR05"
			// gives bank 4 from the SR2200 decoder but bank 5 from the AR5001 decoder.
			decoder.MemoryChannelReceived += (s, e) => got.Add("M" + e.Bank + " " + e.Channel + " " + e.ChannelData.Frequency + " " + e.ChannelData.Name);
			decoder.SearchMemoryReceived += (s, e) => got.Add("S" + e.Bank + " " + e.LowerFrequency + "-" + e.UpperFrequency + " " + e.StepSize + " " + e.Name);
			decoder.PassFrequencyReceived += (s, e) => got.Add("P" + e.Bank + " " + e.Channel + " " + e.Frequency);

			decoder.DecodeCommand(Encoding.ASCII.GetBytes(reply));

			// In the expected strings, a squelch the reply did not set reads -1 and an unset IF
			// bandwidth reads 0.
			got.Add(decoder.Mode + "/" + decoder.Squelch + "/" + decoder.IFBandwidth);
			Assert.Equal(expected, string.Join(", ", got));
		}
		#endregion
	}
}
