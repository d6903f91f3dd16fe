using System;
using System.Text;

namespace SolmeRix.Devices {
	public class ReceiverCommandEncoderAOR_AR8600 : ReceiverCommandEncoderAOR {

		public override int Banks {
			get { return 0; }
		}

		public override int Channels {
			get { return 0; }
		}

		//Note that using this command on a scanner with a full frequency range could 
		//inadvertently pop the unit into a different mode.  Do not send a frequency as a
		//way of exiting out of scan mode!  Use the specific stop scan command AND set your
		//mode before starting scanning.  I'm leaving this as is because it seems to do
		//the job.
		public override byte[] MakeFrequencyMessage(double frequency) {
			//hz precision - four digit preceeding decimal
			string fr = @"RF" + frequency.ToString("0000.00000") + "\r\n";//handbook warns against using "VA" and "RF" at the same time
			return Encoding.ASCII.GetBytes(fr);
		}

		//This unit takes two settings commands for squelch.  One corresponds to squelch
		//setting, and the other corresponds to actual squelch (yes or no).  The two of 
		//Them are designed to be used together, but don't have to be.  Here I'm sending the
		//sensitivty level only.
		public override byte[] MakeSquelchCommand(int squelchLevel) {
			string sPrString = @"DB" + squelchLevel.ToString() + "\r\n" + @"DB" + "\r\n";//not entirely sure of this syntax difference
			return Encoding.ASCII.GetBytes(sPrString);
		}

		public override byte[] MakeGetSquelchCommand() {
			string qPrString = @"DB" + "\r\n";
			return Encoding.ASCII.GetBytes(qPrString);
		}

		public override byte[] MakeMemoryRequestCommand(int bank, int channel) {
			string chanString = channel.ToString(@"00");//AR8600 only allows for two-character channels.
			// Banks index into bankNames, so only 0 to 19 are valid and others throw
			// IndexOutOfRangeException.
			string bankString = bankNames[bank];//AR8600 uses ASCII letter designations for banks.

			//No space between bank number and channel
			//bank width is one character
			//this will request the dependencies of the 
			//memory bank from the scanner
			//Assumes no further actions on receiving the reply (like "RX")
			string memString = @"MR" + bankString + chanString + "\r\n";
			return Encoding.ASCII.GetBytes(memString);
		}

		//AR8600 does not allow for adjustment of step in a memory.  It is represented, but
		//any attempt to change it will be ignored.  If the step for that band is set to auto,
		//it 
		public override byte[] MakeMemorySetCommand(int bank, int channel,
																								double frequency, string name, double stepSize = 0) {
			//The frequency setting is somewhat questionable.  I'm told that this device is capable
			//of accepting ten-digit down to Hz (sufficient precision on UHF/SHF), but I have
			//seen it report back only two pole-place resolution on a 1296.13000 MHz set frequency..?
			//Frequency settings must be within 0.05% of the set frequency or the scanner
			//will refuse to cooperate.
			string memString;
			if (frequency > 0) {
				// Converted to hertz but not rounded before formatting; the ten-digit format
				// rounds the value itself.
				double f = frequency * 1E6;
				memString = @"MX" + bankNames[bank] + channel.ToString(@"00") +
					@" RF" + f.ToString(@"0000000000") +//ten-digit spec of frequency
					@" AU0 MD1";//auto off, wideband FM (WFM) - we're kind of presupposing to user's needs here
				if (!string.IsNullOrEmpty(name))
					memString += @" TM" + name;
				// RX after the write returns the receiver to receive.
				memString += "\r\n" + @"RX" + "\r\n";
			} else {//delete
				memString = @"MX" + bankNames[bank] + channel.ToString(@"d2") +
					@" RF0.0 AU0" + "\r\n";//Setting freq to 0.0 signfies a delete in this formwork
				//requesting the memory back triggers the delete itself
				memString += @"MR" + bankNames[bank] + channel.ToString(@"d2") + " \r\n";
			}
			return Encoding.ASCII.GetBytes(memString);
		}

		public override byte[] MakeStartScanCommand(int bank) {
			throw new NotImplementedException();//doesn't use this form, different banks have different controls
		}

		//Missing the VFO and VS settings.  Does not return to VFO.  Can't be VS POWER
		//setting with narrow FM.
		//
		//CMN LWR  UPR STP PAS REA PP (CP/SP) AT ATS AGC COR R-Z PO DA (MOD) IF DB LL AFC CL TS DB SOFT T-M A-N (VC CH/LE/ID/DL/RD) (VL) (VN) PN (BFO) (AP)	T-B PS SS SCO C-T (CTCSS) DT (RC/XC/DS/BC) NR MCG (QMF) I-V IFS LPM NB	BL SPI PRT (IA)	SA OR
		public override byte[] MakeSetScanHoldTimeCommand(double holdTime) {
			//this can no longer be in programming mode to work.
			string xdString = @"XD" + ((int)(holdTime * 10)).ToString() + "\r\n";//We're assuming display steps in sec
			return Encoding.ASCII.GetBytes(xdString);
		}

		public override byte[] MakeSetSearchHoldTimeCommand(double holdTime) {
			throw new NotImplementedException();//different for each bank on the AR8600
		}

		//Not including frequency stepping here
		public override byte[] MakeSetSearchBank(int bank, double startFreq, double endFreq,
																						 double step, string title) {
			throw new NotImplementedException();//We're keeping the receive
																					//settings on a search bank separate from the
			//the receiving frequency to avoid confusion
		}

		//Seemed to work, but not including title read-out.  On the upside, it does
		//appear to report back in the same format as accepted.
		//Unlike other banks, this one does not respond to RS
		public override byte[] MakeReadSearchBank(int bank) {
			throw new NotImplementedException();
		}

		public override int SearchBanks {
			get { return 0; }//not available on this model
		}

		public override int SearchChannels {
			get { return 0; }//not available on this model
		}

		//bank names running from A to j - just one char per letter
		//AR8600 does not have O or L banks.
		private string[] bankNames = {"A", "B", "C", "D", "E", "F", "G", "H", "I", "J",
																	"a", "b", "c", "d", "e", "f", "g", "h", "i", "j" };
	}
}
