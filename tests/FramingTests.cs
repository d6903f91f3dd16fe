using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolmeRix.Communications;
using Xunit;

namespace SolmeRix.Tests
{
	/// <summary>
	/// Frames built by the STEncoder classes and read back by the STDecoder classes, as a
	/// ComConnection pairs them.
	/// </summary>
	public class FramingTests
	{
		static List<MessageReceived> Feed(STDecoder decoder, byte[] bytes)
		{
			List<MessageReceived> messages = new List<MessageReceived>();
			decoder.DecodeComplete += (sender, e) => messages.Add(e.Message);
			decoder.Decode(bytes);
			return messages;
		}

		static byte[] Concat(params byte[][] parts)
		{
			return parts.SelectMany(p => p).ToArray();
		}

		/// <summary>
		/// The MPT unit's link, and the radio-modem (TT) link, with their decoders started as
		/// ComConnection.Connect starts them.
		/// </summary>
		static STEncoder MakeEncoder(string link, out STDecoder decoder, out Message.MessageType type)
		{
			if (link == "MPT")
			{
				decoder = new DecoderMPT();
				type = Message.MessageType.MPT;
				decoder.InitializeDecoder();
				return new EncoderMPT();
			}
			decoder = new DecoderRemoteTT();
			type = Message.MessageType.REMOTE;
			decoder.InitializeDecoder();
			return new EncoderRadioModemTT();
		}

		static readonly byte[] Payload = EncoderMPT.MakeUint32Command(0x0014, 145500000);

		[Theory]
		[InlineData("123456789", 0, 9)]
		[InlineData("xx123456789y", 2, 9)]
		public void CrcIsTheReflected8005CrcOverTheGivenBytes(string text, int start, uint count)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(text);
			Assert.Equal(0xBB3Du, count == bytes.Length ? Doppler.CRC.CRCCalculator.CalcCRC(bytes) : Doppler.CRC.CRCCalculator.CalcCRC(bytes, start, count));
		}

		[Theory]
		[InlineData("MPT")]
		[InlineData("TT")]
		public void FrameRoundTripsWithItsCrc(string link)
		{
			STDecoder decoder;
			Message.MessageType type;
			byte[] frame = MakeEncoder(link, out decoder, out type).Encode(new MessageSend(Payload, Message.MessageType.MPT));

			// STX, length LSB first, the data, CRC over length and data LSB first, ETX.
			Assert.Equal(Payload.Length + 6, frame.Length);
			Assert.Equal(new byte[] { 0x02, (byte)Payload.Length, 0 }, frame.Take(3).ToArray());
			Assert.Equal(Payload, frame.Skip(3).Take(Payload.Length).ToArray());
			uint crc = Doppler.CRC.CRCCalculator.CalcCRC(frame, 1, (uint)Payload.Length + 2);
			Assert.Equal(new byte[] { (byte)crc, (byte)(crc >> 8), 0x03 }, frame.Skip(frame.Length - 3).ToArray());

			List<MessageReceived> messages = Feed(decoder, Concat(new byte[] { 0x55 }, frame, frame));
			Assert.Equal(2, messages.Count);
			Assert.All(messages, m => Assert.Equal(type, m.Type));
			Assert.All(messages, m => Assert.Equal(Payload, m.Data));
		}

		/// <summary>
		/// A frame with a changed data or CRC byte gives no message; the good frame after it does.
		/// </summary>
		[Theory]
		[InlineData("MPT", 4)]
		[InlineData("MPT", -3)]
		[InlineData("TT", 5)]
		[InlineData("TT", -2)]
		public void FrameWithAChangedByteIsRefused(string link, int index)
		{
			STDecoder decoder;
			Message.MessageType type;
			STEncoder encoder = MakeEncoder(link, out decoder, out type);
			byte[] good = encoder.Encode(new MessageSend(Payload, Message.MessageType.MPT));
			byte[] bad = (byte[])good.Clone();
			bad[index < 0 ? bad.Length + index : index] ^= 0x10;

			List<MessageReceived> messages = Feed(decoder, Concat(bad, good));
			Assert.Single(messages);
			Assert.Equal(Payload, messages[0].Data);
		}

		/// <summary>
		/// A DDF6002 stream: chunks of at most 15 bytes, each behind its channel byte and length;
		/// channel F0 carries NMEA, F1 CI-V, and a CI-V frame may arrive between two NMEA chunks.
		/// A chunk of length 0 carries nothing.
		/// </summary>
		[Fact]
		public void Ddf6002StreamIsSplitByItsChannelBytes()
		{
			Encoder6002 encoder = new Encoder6002();
			string sentence = "$GPGGA,123519,4807.038,N,01131.000,E\r";
			byte[] nmea = encoder.Encode(new MessageSend(Encoding.ASCII.GetBytes(sentence), Message.MessageType.NMEA) { SentTo = "F0" });
			byte[] civData = { 0x03, 0x00, 0x00, 0x50, 0x45, 0x01 };
			byte[] civ = encoder.Encode(new MessageSend(civData, Message.MessageType.CIV) { SentTo = "150,F1" });
			Assert.Equal(0xF0, nmea[0]);
			Assert.Equal(15, nmea[1]);
			Assert.Equal(0xF1, civ[0]);

			Decoder6002 decoder = new Decoder6002();
			decoder.InitializeDecoder();
			List<MessageReceived> messages = Feed(decoder, Concat(new byte[] { 0xF1, 0 }, nmea.Take(17).ToArray(), civ, nmea.Skip(17).ToArray()));

			Assert.Equal(2, messages.Count);
			Assert.Equal(Message.MessageType.CIV, messages[0].Type);
			Assert.Equal("150", messages[0].SentTo);
			Assert.Equal("224,F1", messages[0].SentFrom);
			Assert.Equal(civData, messages[0].Data);
			Assert.Equal(Message.MessageType.NMEA, messages[1].Type);
			Assert.Equal("GPGGA,F0", messages[1].SentFrom);
			Assert.Equal(sentence.Substring(1), Encoding.ASCII.GetString(messages[1].Data));
		}

		/// <summary>
		/// A remote (ST radio-modem) frame: STX, ACK, the type byte, the count of data bytes after
		/// it, those bytes, CRC, ETX; a frame of the type byte alone decodes too.
		/// </summary>
		[Fact]
		public void RemoteFramesDecodeWithAndWithoutDataAfterTheTypeByte()
		{
			EncoderRemote encoder = new EncoderRemote();
			byte[] sync = encoder.Encode(new MessageSend(new byte[] { 0x10 }, Message.MessageType.REMOTE));
			Assert.Equal(new byte[] { 0x02, 0x06, 0x10, 0 }, sync.Take(4).ToArray());
			DecoderRemoteST decoder = new DecoderRemoteST();
			decoder.InitializeDecoder();
			List<MessageReceived> messages = Feed(decoder, Concat(sync, encoder.Encode(new MessageSend(Payload, Message.MessageType.REMOTE))));
			Assert.Equal(2, messages.Count);
			Assert.Equal(new byte[] { 0x10 }, messages[0].Data);
			Assert.Equal(Payload, messages[1].Data);
		}

		[Theory]
		[InlineData(0.0, new byte[] { 0x00 })]
		[InlineData(0.0001, new byte[] { 0x00 })]
		[InlineData(123456.0, new byte[] { 0x12, 0x34, 0x56 })]
		public void NumberEncodesAsBcdTwoDigitsPerByte(double value, byte[] bcd)
		{
			Assert.Equal(bcd, EncoderUtilities.double2bcd(value));
		}

		[Fact]
		public void CivFrameDecodesAfterNoise()
		{
			byte[] data = { 0x05, 0x00, 0x00, 0x50, 0x45, 0x01 };
			byte[] frame = new Encoder6001().Encode(new MessageSend(data, Message.MessageType.CIV) { SentTo = "150" });
			Assert.Equal(new byte[] { 0xFE, 0xFE, 150, 0xE0 }, frame.Take(4).ToArray());

			DecoderCIV decoder = new DecoderCIV();
			decoder.InitializeDecoder();
			List<MessageReceived> messages = Feed(decoder, Concat(new byte[] { 0xFE, 0x12 }, frame));
			Assert.Single(messages);
			Assert.Equal("150", messages[0].SentTo);
			Assert.Equal("224", messages[0].SentFrom);
			Assert.Equal(data, messages[0].Data);
		}

		[Fact]
		public void XmlFramesDecodeBackToBack()
		{
			EncoderXML encoder = new EncoderXML();
			byte[] first = Encoding.UTF8.GetBytes("<status id=\"1\"/>");
			byte[] second = Encoding.UTF8.GetBytes("<textmsg>hello</textmsg>");
			byte[] frame = encoder.Encode(new MessageSend(first, Message.MessageType.TEXT));
			// Total length (header included) as a little-endian int, then a 16-byte header.
			Assert.Equal(first.Length + 16, BitConverter.ToInt32(frame, 0));

			DecoderXML decoder = new DecoderXML();
			decoder.InitializeDecoder();
			List<MessageReceived> messages = Feed(decoder, Concat(frame, encoder.Encode(new MessageSend(second, Message.MessageType.TEXT))));
			Assert.Equal(2, messages.Count);
			Assert.Equal(first, messages[0].Data);
			Assert.Equal(second, messages[1].Data);
		}

		/// <summary>
		/// An identify reply is 20 bytes, except a DDF6280's, which is 27.
		/// </summary>
		[Theory]
		[InlineData("Doppler DDF6002 1.05", 20)]
		[InlineData("Doppler DDF6280 V1.2 0042", 27)]
		public void DfIdentifyReplyDecodes(string reply, int length)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(reply.PadRight(length, ' ') + "next");
			DecoderDFIdentify decoder = new DecoderDFIdentify();
			decoder.InitializeDecoder();
			List<MessageReceived> messages = Feed(decoder, bytes);
			Assert.Single(messages);
			Assert.Equal(bytes.Take(length).ToArray(), messages[0].Data);
		}
	}
}
