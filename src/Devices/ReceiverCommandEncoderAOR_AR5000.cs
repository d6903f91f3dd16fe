using System;
using System.Text;

namespace SolmeRix.Devices {

	//I know of at least two separate versions of the AR5000, but frequencies
	//can now be set correctly in hz precision, or at least along with the mode.
	//To select lower levels of precision, truncate the received string before the
	//final two characters which are hz.
	public class ReceiverCommandEncoderAOR_AR5000 : ReceiverCommandEncoderAOR {

		//difference in sensitivity between AR8600 and AR5000 may not be real?
		public override byte[] MakeSquelchCommand(int squelchLevel) {
			// Squelch is inverted, so level 0 sends RQ255 and level 255 sends RQ0; the bare RQ
			// reads the value back.
			string sPrString = @"RQ" + (255 - squelchLevel).ToString() + "\r\n" + @"RQ" + "\r\n";
			return Encoding.ASCII.GetBytes(sPrString);
		}

		public override byte[] MakeGetSquelchCommand() {
			string qPrString = @"RQ" + "\r\n";
			return Encoding.ASCII.GetBytes(qPrString);
		}

		public override byte[] MakeMemoryRequestCommand(int bank, int channel) {
			// The channel is always two digits while the bank is not padded, so bank 3 channel 7
			// gives "MR307".
			string chanString = channel.ToString(@"d2");
			string bankString = bank.ToString();

			//no space between bank number and channel
			//bank width is one character
			//this will request the dependencies of the 
			//memory bank from the scanner
			//Need the "RX" with a space after it for telling
			//the scanner to go back for commands.
			string memString = @"MR" + bankString + chanString + "\r\n" + "RX" + "\r\n";
			return Encoding.ASCII.GetBytes(memString);
		}

		public override byte[] MakeMemorySetCommand(int bank, int channel,
																								double frequency, string name, double stepSize = 0) {
			// Bank and channel are folded into one number; bank 2 channel 5 becomes 205, sent as
			// "205".
			int mem = (100 * bank) + channel;
			string memString;
			if (frequency > 0) {
				// Banks of 10 or more give four-digit numbers, because d3 only sets a minimum
				// width.
				memString = @"MX" + (mem).ToString(@"d3") +
					@" RF" + frequency.ToString(@"###0.0#####") + 
					@" AU0 MD0 BW3";
				if (!string.IsNullOrEmpty(name))
					memString += @" TM" + name;
				// The memory is read back with MR after the write.
				memString += "\r\n" + @"MR" + (mem).ToString(@"d3") + "\r\n";
			} else {//delete
				// Deleting writes RF0.0 to the slot and then reads it back.
				memString = @"MX" + (mem).ToString(@"d3") + @" RF0.0 AU0" + "\r\n" +
					@"MR" + (mem).ToString(@"d3") + "\r\n";
			}

			return Encoding.ASCII.GetBytes(memString);
		}

		public override byte[] MakeSetScanHoldTimeCommand(double holdTime) {
			// Hold time is sent in tenths of a second, truncated; 2.57 becomes XD25.
			string xdString = @"XD" + ((int)(holdTime * 10)).ToString() + "\r\n";
			return Encoding.ASCII.GetBytes(xdString);
		}

		public override byte[] MakeSetSearchHoldTimeCommand(double holdTime) {
			string sdString = @"SD" + ((int)(holdTime * 10)).ToString() + "\r\n";
			return Encoding.ASCII.GetBytes(sdString);
		}

		//for pass frequencies
		public override byte[] MakeGetPassFrequencies(int bank) {
			//until I figure out how to get a count of the number of currently
			//loaded pass frequencies it will be necessary to specify which bank
			string scString = @"PR" + bank.ToString("00") + "\r\n";
			return Encoding.ASCII.GetBytes(scString);
		}

		//not sure what "Writes the receiving frequency to pass bank" means.
		public override byte[] MakeSetPassFrequencyCommand(int bank, double frequency) {
			double f = Math.Round(frequency * 1E6, MidpointRounding.AwayFromZero);
			// The bank and the pass frequency in ten-digit hertz; bank 3 at 162.55 gives
			// "PW03 0162550000".
			string psString = @"PW" + bank.ToString(@"00 ") + f.ToString(@"0000000000") + "\r\n";
			return Encoding.ASCII.GetBytes(psString);
		}

		public override byte[] MakeDeletePassFrequency(int bank, int channel) {
			// Bank and channel are each padded to two digits; bank 3 channel 12 gives "PD0312".
			string scString = @"PD" + bank.ToString(@"00") + channel.ToString(@"00") + "\r\n";
			return Encoding.ASCII.GetBytes(scString);
		}

		public override byte[] MakeReadSearchBank(int bank) {
			string scString = @"PR" + bank.ToString(@"00") + "\r\n";
			return Encoding.ASCII.GetBytes(scString);
		}

		public override byte[] MakeSetSearchBank(int bank, double startFreq, double endFreq,
																						 double step, string title) {
			throw new NotImplementedException();//We're keeping the receive
																					//settings on a search bank separate from the
			//the receiving frequency to avoid confusion
		}

		public override int SearchBanks {
			get { return 0; }//not available on this model
		}

		public override int SearchChannels {
			get { return 0; }//not available on this model
		}
	}
}
