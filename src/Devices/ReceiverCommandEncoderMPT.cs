/*
 * Frames receiver commands for a device (MPT) that sits in front of a receiver. Frequency and
 * squelch frames are built here as short binary messages, and volume is built by EncoderMPT. All
 * other commands come from an inner encoder for the actual receiver, which MakeReceiverCmdEncoder
 * picks by receiver type or the RcvCmdEncoder property sets. That encoder's bytes are then
 * prefixed with a two-byte header. The inner encoder must be set before those commands are built.
 * Without it, the count properties return 0, some methods return null, and others throw.
 */
using System;
using System.Text;
using SolmeRix.Communications;

namespace SolmeRix.Devices
{
    public class ReceiverCommandEncoderMPT : ReceiverCommandEncoder
    {
        /// <summary>
        /// These values become the first byte of a frame. RCV_CMD marks a wrapped inner command,
        /// and the others start the frames built directly here.
        /// </summary>
        private const int RCV_CMD = 0x17;
        private const int FREQ_CMD = 0x14;
        private const int VOL_CMD = 0x16;
        private const int SQ_CMD = 0x15;
        /// <summary>
        /// The inner encoder that every pass-through method delegates to; it is null until chosen
        /// or assigned.
        /// </summary>
        private ReceiverCommandEncoder rcvCmdEncoder = null;

        public ReceiverCommandEncoder RcvCmdEncoder
        {
            get { return rcvCmdEncoder; }
            set { rcvCmdEncoder = value; }
        }

        public void MakeReceiverCmdEncoder(Receiver.ReceiverType rcvType)
        {
            // R1500 and R2500 share the PCR2500 encoder, and R9500 and R30 share the R9500
            // encoder. A type with no case leaves the field as it was, so an earlier encoder stays
            // in place.
            switch (rcvType)
            {
                case Receiver.ReceiverType.ICOM_R8500:
                    rcvCmdEncoder = new ReceiverCommandEncoder8500();
                    break;
                case Receiver.ReceiverType.ICOM_R1500:
                    rcvCmdEncoder = new ReceiverCommandEncoderICOM_PCR2500();
                    break;
                case Receiver.ReceiverType.ICOM_R2500:
                    rcvCmdEncoder = new ReceiverCommandEncoderICOM_PCR2500();
                    break;
                case Receiver.ReceiverType.AOR_AR8600:
                    rcvCmdEncoder = new ReceiverCommandEncoderAOR_AR8600();
                    break;
                case Receiver.ReceiverType.AOR_AR5001D:
                    rcvCmdEncoder = new ReceiverCommandEncoderAOR_AR5001();
                    break;
                case Receiver.ReceiverType.AOR_AR5000:
                    rcvCmdEncoder = new ReceiverCommandEncoderAOR_AR5000();
                    break;
                case Receiver.ReceiverType.AOR_SR2200:
                    rcvCmdEncoder = new ReceiverCommandEncoderAOR_SR2200();
                    break;
                case Receiver.ReceiverType.ICOM_R9500:
                case Receiver.ReceiverType.ICOM_R30:
                    rcvCmdEncoder = new ReceiverCommandEncoderICOM_R9500();
                    break;
                case Receiver.ReceiverType.ICOM_R8600:
                    rcvCmdEncoder = new ReceiverCommandEncoderICOM_R8600();
                    break;
                case Receiver.ReceiverType.AOR_DV1:
                    rcvCmdEncoder = new ReceiverCommandEncoderAOR_DV1();
                    break;
            }
        }

        public override int Banks
        {
            get
            {
                // The counts mirror the inner encoder and are 0 while none is set.
                if (rcvCmdEncoder != null)
                    return rcvCmdEncoder.Banks;
                return 0;
            }
        }

        public override int Channels
        {
            get
            {
                if (rcvCmdEncoder != null)
                    return rcvCmdEncoder.Channels;
                return 0;
            }
        }

        public override int SearchBanks
        {
            get
            {
                if (rcvCmdEncoder != null)
                    return rcvCmdEncoder.SearchBanks;
                return 0;
            }
        }

        public override int SearchChannels
        {
            get
            {
                if (rcvCmdEncoder != null)
                    return rcvCmdEncoder.SearchChannels;
                return 0;
            }
        }

        public override byte[] MakeFrequencyMessage(double frequency)
        {
            // Scaling 145.5 by 1e6 gives 145500000 (0x08AC2760). BitConverter writes it in machine
            // byte order, which on a little-endian host gives the frame 14 00 60 27 AC 08.
            uint freqHz = (uint)Math.Round(frequency * 1e6, MidpointRounding.AwayFromZero);
            byte[] msgByte = new byte[6];
            Buffer.BlockCopy(BitConverter.GetBytes(freqHz), 0, msgByte, 2, 4);
            msgByte[0] = FREQ_CMD;
            msgByte[1] = 0x00;

            return msgByte;
        }

        public override byte[] MakeGetFrequencyCommand()
        {
            // Returns null when no inner encoder is set; otherwise the inner query is wrapped as a
            // pass-through frame.
            if (rcvCmdEncoder != null)
                return MakeReceiverPassThroughCmd(rcvCmdEncoder.MakeGetFrequencyCommand());
            return null;
        }

        public override byte[] MakeSquelchCommand(int squelchLevel)
        {
            // Only the low eight bits of the level are kept, so 300 is sent as 44.
            return new byte[] { SQ_CMD, 0x00, (byte)(squelchLevel & 0xFF) };
        }

        public override byte[] MakeGetSquelchCommand()
        {
            if (rcvCmdEncoder != null)
                return MakeReceiverPassThroughCmd(rcvCmdEncoder.MakeGetSquelchCommand());
            return null;
        }

        public override byte[] MakeVolumeCommand(int volLevel)
        {
            return EncoderMPT.MakeByteCommand(VOL_CMD, volLevel);
        }

        public override byte[] MakeGetPassFrequencies(int bank)
        {
            if (rcvCmdEncoder != null)
                return MakeReceiverPassThroughCmd(rcvCmdEncoder.MakeGetPassFrequencies(bank));
            return null;
        }

        public override byte[] MakeSelectBankCommand(int bank)
        {
            if (rcvCmdEncoder != null)
                return MakeReceiverPassThroughCmd(rcvCmdEncoder.MakeSelectBankCommand(bank));
            return null;
        }

        public override byte[] MakeSetPassFrequencyCommand(int bank, double frequency)
        {
            if (rcvCmdEncoder != null)
                return MakeReceiverPassThroughCmd(rcvCmdEncoder.MakeSetPassFrequencyCommand(bank, frequency));
            return null;
        }

        public override byte[] MakeStartSearchCommand(int bank)
        {
            if (rcvCmdEncoder != null)
                return MakeReceiverPassThroughCmd(rcvCmdEncoder.MakeStartSearchCommand(bank));
            return null;
        }

        public override byte[] MakeDeletePassFrequency(int bank, int channel)
        {
            if (rcvCmdEncoder != null)
                return MakeReceiverPassThroughCmd(rcvCmdEncoder.MakeDeletePassFrequency(bank, channel));
            return null;
        }

        public override byte[] MakeSetSearchBank(int bank, double startFreq, double endFreq, double step, string title)
        {
            if (rcvCmdEncoder != null)
                return MakeReceiverPassThroughCmd(rcvCmdEncoder.MakeSetSearchBank(bank, startFreq, endFreq, step, title));
            return null;
        }

        public override byte[] MakeReadSearchBank(int bank)
        {
            if (rcvCmdEncoder != null)
                return MakeReceiverPassThroughCmd(rcvCmdEncoder.MakeReadSearchBank(bank));
            return null;
        }

        public override byte[] MakeStopSearchCommand()
        {
            if (rcvCmdEncoder != null)
                return MakeReceiverPassThroughCmd(rcvCmdEncoder.MakeStopSearchCommand());
            return null;
        }

        public override byte[] MakeGetVolumeCommand()
        {
            if (rcvCmdEncoder != null)
                return MakeReceiverPassThroughCmd(rcvCmdEncoder.MakeGetVolumeCommand());
            return null;
        }

        public override byte[] MakeMemoryRequestCommand(int bank, int channel)
        {
            if (rcvCmdEncoder != null)
                return MakeReceiverPassThroughCmd(rcvCmdEncoder.MakeMemoryRequestCommand(bank, channel));

            // Unlike the methods above, which return null, the memory and scan methods throw when
            // no inner encoder is set.
            throw new Exception("No receiver command encoder specified for MPT");
        }

        private static byte[] MakeReceiverPassThroughCmd(byte[] inBytes)
        {
            // A null result from the inner encoder passes through as null rather than as a
            // header-only frame.
            if (inBytes != null)
            {
                // The frame is the inner bytes shifted by two behind the RCV_CMD and zero header,
                // so a six-byte "SR02\r\n" becomes eight bytes.
                byte[] msgByte = new byte[inBytes.Length + 2];
                Buffer.BlockCopy(inBytes, 0, msgByte, 2, inBytes.Length);
                msgByte[0] = RCV_CMD;
                msgByte[1] = 0x00;
                return msgByte;
            }
            return null;
        }

        public override byte[] MakeMemorySetCommand(
            int bank, int channel, double frequency, string name, double stepSize = 0)
        {
            if (rcvCmdEncoder != null)
                return MakeReceiverPassThroughCmd(rcvCmdEncoder.MakeMemorySetCommand(
                    bank, channel, frequency, name, stepSize));
            
            throw new Exception("No receiver command encoder specified for MPT");
        }

        public override byte[] MakeStartScanCommand(int bank)
        {
            if (rcvCmdEncoder != null)
                return MakeReceiverPassThroughCmd(rcvCmdEncoder.MakeStartScanCommand(bank));

            throw new Exception("No receiver command encoder specified for MPT");
        }

        public override byte[] MakeStopScanCommand(double frequency)
        {
            if (rcvCmdEncoder != null)
                return MakeReceiverPassThroughCmd(rcvCmdEncoder.MakeStopScanCommand(frequency));

            throw new Exception("No receiver command encoder specified for MPT");
        }

        public override byte[] MakeSetScanHoldTimeCommand(double holdTime)
        {
            if (rcvCmdEncoder != null)
                return MakeReceiverPassThroughCmd(rcvCmdEncoder.MakeSetScanHoldTimeCommand(holdTime));

            throw new Exception("No receiver command encoder specified for MPT");
        }

        public override byte[] MakeSetSearchHoldTimeCommand(double holdTime)
        {
            if (rcvCmdEncoder != null)
                return MakeReceiverPassThroughCmd(rcvCmdEncoder.MakeSetSearchHoldTimeCommand(holdTime));

            throw new Exception("No receiver command encoder specified for MPT");
        }

        public override byte[] MakeModeCommand(Receiver.ReceiveMode mode)
        {
            // Calls the inner encoder without the null test used elsewhere, so an encoder must be
            // set before this and MakeSetVFOModeCommand are called.
            return MakeReceiverPassThroughCmd(rcvCmdEncoder.MakeModeCommand(mode));
        }

        public override byte[] MakeSetVFOModeCommand()
        {
            return MakeReceiverPassThroughCmd(rcvCmdEncoder.MakeSetVFOModeCommand());
        }
    }
}
