using System;
using System.Text;

namespace SolmeRix.Devices {
	//The PCR2500 is much different than the rest of the receivers.  It can not be controlled
	//using letter notation and it's behavior may not conform to others you've used.  You're
	//advised to read your documentation before usage.  Especially the read-out behavior 
	//when carrier is missing is different and may require some revision to your code.
	public class ReceiverCommandEncoderICOM_PCR2500 : ReceiverCommandEncoder {

		public override int Banks {
			get { return 0; }
		}

		public override int Channels {
			get { return 0; }
		}

		public byte[] MakeTurnOnCommand() {
			// Every text command for this unit ends in CR LF.
			return Encoding.ASCII.GetBytes(@"H101" + "\r\n");
		}

		//PCR2500 does not allow for selection of modes.  It will guess your desired mode
		//based upon the current set frequency only (it looks at the steps)
		public override byte[] MakeFrequencyMessage(double frequency) {
			// Megahertz are converted to a ten-digit whole number of hertz; 146.52 becomes
			// "0146520000".
			string fr = (frequency * 1E6).ToString("0000000000");
			//data mode 02 (tone mode)
			return Encoding.ASCII.GetBytes(@"K0" + fr + @"050200" + "\r\n");
		}

		public override byte[] MakeGetFrequencyCommand() {
			//doesn't respond with frequency?
			return null;
		}

		public override byte[] MakeGetSquelchCommand() {
			//Doesn't return squelch level
			return null;
		}

		public override byte[] MakeGetVolumeCommand() {
			//Doesn't return volume level
			return null;
		}

		public override byte[] MakeMemoryRequestCommand(int bank, int channel) {
			//No memory store function on PCR2500
			return null;
		}

		public override byte[] MakeMemorySetCommand(int bank, int channel,
																								double frequency, string name, double stepSize = 0) {
			//No memory store function on PCR2500
			return null;
		}

		//note that even at the lowest level of squelch, this unit will read-out
		//random noise as signals, and report frequency if locked until the squelch is raised
		public override byte[] MakeSquelchCommand(int squelchLevel) {
			// Squelch is sent as two uppercase hex digits; 32 becomes "20". Values above 255 give
			// more digits.
			return Encoding.ASCII.GetBytes(@"J41" + squelchLevel.ToString("X2") + "\r\n");
		}

		public override byte[] MakeStartScanCommand(int bank) {
			//no banks to scan
			return null;
		}

		public override byte[] MakeStopScanCommand(double frequency) {
			//no banks to scan
			return null;
		}

		public override byte[] MakeVolumeCommand(int volLevel) {
			// Volume uses the same two-digit hex form as squelch, on J40 instead of J41.
			return Encoding.ASCII.GetBytes(@"J40" + volLevel.ToString("X2") + "\r\n");
		}

		public override byte[] MakeSetScanHoldTimeCommand(double holdTime) {
			//No adjustable hold times
			return null;
		}

		public override byte[] MakeSetSearchHoldTimeCommand(double holdTime) {
			//No adjustable hold times
			return null;
		}

		public override byte[] MakeGetPassFrequencies(int bank) {
			// Pass frequencies, search banks and search commands throw rather than return null, so
			// callers must check SearchBanks before using them.
			throw new NotImplementedException();
		}

		public override byte[] MakeSetPassFrequencyCommand(int bank, double frequency) {
			throw new NotImplementedException();
		}

		public override byte[] MakeDeletePassFrequency(int bank, int channel) {
			throw new NotImplementedException();
		}

		public override byte[] MakeReadSearchBank(int bank) {
			throw new NotImplementedException();
		}

		public override byte[] MakeSetSearchBank(int bank, double startFreq, double endFreq, double step, string title) {
			throw new NotImplementedException();
		}

		public override int SearchBanks {
			get { return 0; }
		}

		public override int SearchChannels {
			get { return 0; }
		}

		public override byte[] MakeStartSearchCommand(int bank) {
			throw new NotImplementedException();
		}

		public override byte[] MakeStopSearchCommand() {
			throw new NotImplementedException();
		}
	}
}
