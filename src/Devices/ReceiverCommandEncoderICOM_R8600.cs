namespace SolmeRix.Devices {
	//This is essentially the R9500 with a different set of bytes to represent banks.
	//The R8600 has different banks for regular channels, scan channels, and search 
	//channels.  Scan channels are banks 100-199, Search channels are 200-299.
	public class ReceiverCommandEncoderICOM_R8600 : ReceiverCommandEncoderICOM_R9500 {

		/// <summary>
		/// Reports 100 banks, matching the 100-199 scan and 200-299 search bank ranges the memory
		/// commands address by bank number.
		/// </summary>
		public override int Banks {
			get { return 100; }
		}

		public override int Channels {
			get { return 100; }
		}

		public override int SearchBanks {
			get { return 10; }
		}

		//increments between steps for R8600
		public static byte GetR8600StepIncrement(double stepSize) {
			// Anything above 25 or any input that falls through every test, such as NaN, ends up
			// as 0x13.
			byte res = 0x13;
			// Thresholds are inclusive, so exactly 5.0 maps to 0x05.
			if (stepSize <= 0.1)
				res = 0x01;
			else if (stepSize <= 1.0)
				res = 0x02;
			else if (stepSize <= 2.5)
				res = 0x03;
			else if (stepSize <= 3.125)
				res = 0x04;
			else if (stepSize <= 5.0)
				res = 0x05;
			else if (stepSize <= 6.25)
				res = 0x06;
			else if (stepSize <= 8.33)
				res = 0x07;
			else if (stepSize <= 9.0)
				res = 0x08;
			else if (stepSize <= 10)
				res = 0x09;
			else if (stepSize <= 12.5)
				res = 0x10;
			else if (stepSize <= 20)
				res = 0x11;
			else if (stepSize <= 25.0)
				res = 0x12;
			else
				res = 0x13;
			return res;
		}

		/// <summary>
		/// Modes other than UNDEFINED, FM and WFM leave the command null, so callers get null back
		/// and must not send anything.
		/// </summary>
		public override byte[] MakeModeCommand(Receiver.ReceiveMode mode) {

			//two set commands for R8600.  First is always mode.  Second is data mode.

			byte[] encodedCommand = null;

			switch(mode) {
				case Receiver.ReceiveMode.UNDEFINED://no IF filter, no data mode, no tuning step
					encodedCommand = new byte[] { 0x04 };
					break;
				case Receiver.ReceiveMode.FM:
					// mode,           filter,          data off
					encodedCommand = new byte[] { 0x06, 0x05, 0x02 };
					break;
				case Receiver.ReceiveMode.WFM:
					// mode,           filter
					encodedCommand = new byte[] { 0x06, 0x06 };
					break;
			}

			if (encodedCommand != null)
				return SolmeRix.Communications.EncoderUtilities.EncodeCIV(encodedCommand, 150);
			return null;
		}

		/// <summary>
		/// Unlike the base class this returns two BCD bytes each for bank and channel, so banks
		/// above 99 fit.
		/// </summary>
		public override byte[] MakeMemoryRequestCommand(int bank, int channel) {
			// Bank 102 requests shift the channel by two, so search bank 0 is read as channel 2 of
			// bank 102.
			if (bank == 102)
				channel += 2;
			byte[] request = new byte[] {0x1a, 0x00, 0x00, 0x00, 0x00, 0x00};
			byte[] bankBytes = SolmeRix.Communications.EncoderUtilities.int2bcd((uint)bank, 2);
			request[2] = bankBytes[0];
			request[3] = bankBytes[1];
			byte[] chanBytes = SolmeRix.Communications.EncoderUtilities.int2bcd((uint)channel, 2);
			request[4] = chanBytes[0];
			request[5] = chanBytes[1];
			return request;
		}

		// stepSize is optional, and defaults to 0 (Auto).
		public override byte[] MakeMemorySetCommand(int bank, int channel,
																					 double frequency, string name, double stepSize = 0) {
			byte[] mem;
			// A frequency of zero or less builds the six-byte-header delete form with 0xFF in
			// place of the data.
			if (frequency > 0) {//for setting
														// BANK...
				mem = new byte[43];

				byte[] setBankBytes = SolmeRix.Communications.EncoderUtilities.int2bcd((uint)bank, 2);
				mem[2] = setBankBytes[0];
				mem[3] = setBankBytes[1];
				byte[] setChanBytes = SolmeRix.Communications.EncoderUtilities.int2bcd((uint)channel, 2);
				mem[4] = setChanBytes[0];
				mem[5] = setChanBytes[1];

				// Only bank 101, the pass frequency bank, gets the scan-edge flag byte set.
				if (bank == 101)
					mem[6] = 0x20; //Flags scan-edge channel

				//Frequency (bcd)
				byte[] f = SolmeRix.Communications.EncoderUtilities.freq2bcd(frequency, 5);
				// The five BCD frequency bytes occupy positions 7 to 11, ahead of the fixed mode
				// byte at 12.
				int pos = 7;
				foreach (byte b in f) mem[pos++] = b;

				//Mode
				mem[12] = 5;//FM
				mem[13] = 2;//Data mode set to Off
												 //Step
				if (stepSize == 0) {// use [Auto] Step
					mem[19] = 0;
					mem[20] = 0x05; //default step
				} else {
					mem[19] = 1;
					mem[20] = GetR8600StepIncrement(stepSize);
				}

				mem[22] = 5; //Attenuator set to off(default)

				//Name
				pos = 27;
				// A null name throws here, since ASCII GetBytes rejects null; callers pass
				// string.Empty for no name.
				foreach (byte b in System.Text.Encoding.ASCII.GetBytes(name)) {
					mem[pos++] = b;
					// Writing stops at the end of the 43-byte buffer, so names longer than 16
					// characters are cut off.
					if (pos >= mem.Length)
						break;//quit if array is too long
				}
				//fill with spaces
				for (int i = pos; i < 43; i++) { mem[i] = 0x20; }

			} else {//for deleting
				byte[] bankBytes = SolmeRix.Communications.EncoderUtilities.int2bcd((uint)bank,
																																							 2);
				byte[] chanBytes = SolmeRix.Communications.EncoderUtilities.int2bcd((uint)channel,
																																							 2);
				mem = new byte[7];
				mem[2] = bankBytes[0];
				mem[3] = bankBytes[1];
				mem[4] = chanBytes[0];
				mem[5] = chanBytes[1];
				mem[6] = 0xFF;
			}

			// The two-byte command header is written last because both branches share it.
			mem[0] = 0x1a;
			mem[1] = 0x00;

			return mem;
		}

		//Searching on the R8600 means putting in a specific command for 
		//setting all the search bank parameters THEN doing a memory get
		public override byte[] MakeReadSearchBank(int bank) {
			// Search bank reads go through memory bank 102 with the search bank number used as the
			// channel.
			return MakeMemoryRequestCommand(102, bank);
		}

		public override byte[] MakeSetSearchBank(int bank, double startFreq,
																						 double endFreq, double step,
																						 string title) {
			byte[] mem = new byte[37];

			//set the search bank header
			mem[0] = 0x1a;
			// The header is 0x1a 0x0b and the scan edge pair in BCD, then two five-byte BCD
			// frequencies starting at position 3. Search bank n is pair n + 1, the bank 102
			// channels 2n + 2 and 2n + 3 that MakeReadSearchBank reads back.
			mem[1] = 0x0b;
			mem[2] = SolmeRix.Communications.EncoderUtilities.bcd((uint)bank + 1);

			//start freq
			byte[] sf = SolmeRix.Communications.EncoderUtilities.freq2bcd(startFreq, 5);
			int pos = 3;
			foreach (byte b in sf) mem[pos++] = b;

			//end freq
			byte[] ef = SolmeRix.Communications.EncoderUtilities.freq2bcd(endFreq, 5);
			foreach (byte b in ef) mem[pos++] = b;

			//mode 
			mem[pos++] = 5;//FM

			//data mode 
			mem[pos++] = 2;//off

			//low limit
			mem[pos++] = 0x00;
			mem[pos++] = 0x00;

			//high limit
			mem[pos++] = 0x00;
			mem[pos++] = 0x00;

			//passband, not receiving
			mem[pos++] = 0x00;

			//attenuator
			mem[pos++] = 0x00;

			//pre-amp off
			mem[pos++] = 0x00;

			//step, the R8600 step code
			byte[] stepHL = { 0x00, GetR8600StepIncrement(step) };
			mem[pos++] = stepHL[0];
			mem[pos++] = stepHL[1];

			//auto
			mem[pos++] = 0x00;
			mem[pos++] = 0x00;
			mem[pos++] = 0x00;
			mem[pos++] = 0x00;
			mem[pos++] = 0x00;
			mem[pos++] = 0x00;
			mem[pos++] = 0x00;

			//repeats, not needed
			mem[pos++] = 0x00;
			mem[pos++] = 0x00;
			mem[pos++] = 0x00;
			mem[pos++] = 0x00;

			// The title argument is never written; only 35 of the 37 bytes are set and the last
			// two stay zero.
			return mem;
		}

		public override byte[] MakeSelectBankCommand(int bank) {
			byte[] b = SolmeRix.Communications.EncoderUtilities.int2bcd((uint)bank, 2);
			return new byte[] { 0x08, 0xA0, b[0], b[1] };//two bytes for bank
		}

		public override byte[] MakeSelectChannelCommand(int channel) {
			byte[] c = SolmeRix.Communications.EncoderUtilities.int2bcd((uint)channel, 2);
			return new byte[] { 0x08, c[0], c[1] };//not sure I'm using this
		}

		public override byte[] MakeGetPassFrequencies(int bank) {
			//the bank in question is one of 100-199
			return MakeMemoryRequestCommand(101, bank);
		}

		public override byte[] MakeSetPassFrequencyCommand(int bank, double frequency) {
			// Pass frequencies live in bank 101, with the scan bank number used as the channel.
			return MakeMemorySetCommand(101, bank, frequency, string.Empty);
		}

		public override byte[] MakeDeletePassFrequency(int bank, int channel) {
			// The bank argument is ignored; the delete uses bank 101 and the given channel, with
			// frequency 0 selecting the delete form.
			return MakeMemorySetCommand(101, channel, 0, string.Empty);
		}

		public override byte[] MakeSetVFOModeCommand() {
			return new byte[] {0x07};
		}
	}
}
