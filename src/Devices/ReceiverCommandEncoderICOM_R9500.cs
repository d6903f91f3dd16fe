namespace SolmeRix.Devices {

	//This also applies to the R9500
	public class ReceiverCommandEncoderICOM_R9500 : ReceiverCommandEncoder8500 {

		public override int Banks {
			get { return 0; }
		}

		public override int SearchBanks {
			get { return 0; }
		}

		public override int Channels {
			get { return 0; }
		}

		//doesn't look like the R9500 has any channels on the "0" bank.

		//need to switch bank to use right
		public override byte[] MakeMemoryRequestCommand(int bank, int channel) {
			// Bank and channel are each a single BCD byte here, so values above 99 do not fit.
			return new byte[] { 0x1a, 0x00, SolmeRix.Communications.EncoderUtilities.bcd((uint)bank),
				SolmeRix.Communications.EncoderUtilities.bcd((uint)channel) };
		}

		public override byte[] MakeModeCommand(Receiver.ReceiveMode mode) {
			switch(mode) {
				case Receiver.ReceiveMode.UNDEFINED:
					return new byte[] { 0x04 };
				//I've chosen FM-1 and WFM (narrow and wide)
				case Receiver.ReceiveMode.FM:
					return new byte[] { 0x06, 0x05, 0x01 };
			}
			return null; //WFM?
		}

		public override byte[] MakeIFBWCommand(int ifBW) {
			// Only bandwidth 0 produces a command; it reuses the UNDEFINED mode request, and any
			// other width gives null.
			if (ifBW == 0)
				return MakeModeCommand(Receiver.ReceiveMode.UNDEFINED);
			return null;
		}

		//Set the parameters of a channel in one go.
		//Passing a name of string.Empty or null will set an empty name.
		//Passing an empty frequency will delete a channel.
		public override byte[] MakeMemorySetCommand(int bank, int channel,
																								double frequency, string name, double stepSize = 0) {

			// Pos starts at -1 because every write pre-increments it, so the first byte goes to
			// index 0.
			int pos = -1;
			byte[] mem;
			if (frequency > 0) {//for setting
				mem = new byte[54];

				mem[++pos] = 0x1A;
				mem[++pos] = 0;
				mem[++pos] = SolmeRix.Communications.EncoderUtilities.bcd((uint)bank);
				mem[++pos] = SolmeRix.Communications.EncoderUtilities.bcd((uint)channel);
				mem[++pos] = 0;
				//Frequency (bcd)
				foreach (byte b in SolmeRix.Communications.EncoderUtilities.freq2bcd(frequency,
																																								5))
					mem[++pos] = b;
				mem[++pos] = 5;//FM
				mem[++pos] = 2;//Data mode set to Off
				pos += 2;//skip
				mem[++pos] = SolmeRix.Communications.EncoderUtilities.bcd(8);
				mem[++pos] = 0x85;
				pos += 2;//skip
				mem[++pos] = 0x23;
				pos += 4;//skip
				//Step
				mem[++pos] = 8;//default step
				pos++;//This is unknown
				mem[++pos] = 5;
				mem[++pos] = 0x00;
				mem[++pos] = 0x01;
				pos++;
				mem[++pos] = 1;
				// After this skip the fixed fields end at index 39, leaving 10 bytes for the name
				// and the 54-byte buffer is exactly full.
				pos += 13;
				mem[++pos] = 1;

				//name:
				int ns;
				if (string.IsNullOrEmpty(name)) {
					ns = 10;
				} else {
					byte[] namebytes = System.Text.Encoding.ASCII.GetBytes(name);
					// Chars counts string characters, not encoded bytes, so at most 10 bytes are
					// copied and the rest are padded with spaces.
					int chars = System.Math.Min(10, name.Length);
					System.Array.Copy(namebytes, 0, mem, ++pos, chars);
					ns = 10 - chars;
					// Pos is moved to the last name byte written, so the padding loop continues
					// right after it.
					pos += chars - 1;
				}
				for (int i = 0; i < ns; i++) {
					mem[++pos] = 0x20;
				}
			} else {//for deleting
				// Delete form: header, BCD bank and channel, then 0xFF as the only data byte.
				mem = new byte[5];

				mem[0] = 0x1a;
				mem[1] = 0x00;
				mem[2] = SolmeRix.Communications.EncoderUtilities.bcd((uint)bank);
				mem[3] = SolmeRix.Communications.EncoderUtilities.bcd((uint)channel);
				mem[4] = 0xFF;
			}
			return mem;
		}

		public override byte[] MakeSetScanHoldTimeCommand(double holdTime) {
			//this doesn't work.  See handbook:
			//http://www.hfsw.org/sigint/software/r9500/cmd_sum_r9500/cmd_c4.html
			return new byte[] { 0x0e, 0xD0 };//default resume time??
		}

		public override byte[] MakeStartSearchCommand(int bank) {
			return new byte[] { 0x0E, 0x02 };
		}

		public override byte[] MakeStartScanCommand(int bank) {
			return new byte[] { 0x0E, 0x22 };
		}

		public override byte[] MakeStopScanCommand(double frequency) {
			// The frequency argument is unused; stopping scan and stopping search send the same
			// bytes.
			return new byte[] { 0x0E, 0x00 };
		}

		public override byte[] MakeStopSearchCommand() {
			return new byte[] { 0x0E, 0x00 };
		}

		public override byte[] MakeSelectBankCommand(int bank) {
			return new byte[] { 0x08, 0xA0,
				SolmeRix.Communications.EncoderUtilities.bcd((uint)bank) };
		}

		
	}
}
