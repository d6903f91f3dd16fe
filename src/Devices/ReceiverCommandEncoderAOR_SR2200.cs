using System;
using System.Text;

//Would probably work to just miss out the Banks to SearchBanks
//Might be delay on the SS deactivate search?
namespace SolmeRix.Devices {
	//Note that this is also the same unit as the DR-ZG20H.  Aor makes the SR2200 for
	//export to the US and sells it under the DR-ZG20H label in Japan.
	public class ReceiverCommandEncoderAOR_SR2200 : ReceiverCommandEncoderAOR_AR5000 {

      public override int Banks {
			get { return 10; }
		}

		public override int Channels {
			get { return 100; }
		}

		/// <summary>
		/// Search banks are zero-based to callers; every search command sends bank + 1, so 0 to 39
		/// goes out as 01 to 40.
		/// </summary>
		public override int SearchBanks {
			get { return 40; }
		}

		public override int SearchChannels {
			get { return 50; }
		}

		public override byte[] MakeGetFrequencyCommand() {
			//SR2200 (at least) doesn't respond to an RX or FR feedback on "Receiving Frequency Readout"
			//Here you need to leave the RX away: "http://www.aorhk.com/rados/faq_answer.php?faq_id=56
			//No space between RF and "\r\n" or you'll get nothing back at all.
			string fPrString = @"RF" + "\r\n";
			return Encoding.ASCII.GetBytes(fPrString);
		}

		//Note that frequency mnemonics are two characters.  If your number
		//is under two chars you need to pad with zeroes or the unit 
		//won't recall a frequency properly.

		public override byte[] MakeMemoryRequestCommand(int bank, int channel) {
			//since channel numbers are two digits, we need to pad this 
			//number out to two true digits or the scanner will protest.	 
			//"d2" notation works identically to "00" here.
			string chanString = channel.ToString(@"d2");
			// The bank is not padded, so this works only for banks 0 to 9, matching Banks.
			string bankString = bank.ToString();

			//No space between bank number and channel
			//bank width is one character
			//this will request the dependencies of the 
			//memory bank from the scanner
			//Assumes no further actions on receiving the reply (like "RX")
			string memString = @"MA" + bankString + chanString + "\r\n";
			return Encoding.ASCII.GetBytes(memString);
		}

		public override byte[] MakeSquelchCommand(int squelchLevel) {
			//SR2200 can be set to show / not show the squelch status along with
			//the squelch level.  Need to set "SQ0" (no squelch status)
			//Same "quick return" problem occurs with setting squelch.  Need to
			//Query to get returned on Ethernet.
			string sPrString = @"SQ0" + "\r\n" + @"RQ" + squelchLevel.ToString() + 
										"\r\n" + @"RQ" + "\r\n";
			return Encoding.ASCII.GetBytes(sPrString);
		}

		public override byte[] MakeMemorySetCommand(int bank, int channel,
																								double frequency, string name, double stepSize = 0) {
			string memString;
			if (frequency > 0) {
				memString = @"MX" + bank.ToString() + channel.ToString("d2") +
							" RF" + frequency.ToString(@"###0.0#####") +
							@" AU0 MD0 BW3";//auto off, auto fm, narrow
				if (!string.IsNullOrEmpty(name))
					memString += @" TM" + name;
				// The written channel is recalled with MA, which the SR2200 uses where the AR5000
				// uses MR.
				memString += "\r\n" + @"MA" + bank.ToString() + channel.ToString("d2") + "\r\n";
			} else {//delete
				memString = @"MQ" + bank.ToString() + channel.ToString("d2") + "\r\n" +
					@"MA" + bank.ToString() + channel.ToString("d2") + "\r\n";
			}
			return Encoding.ASCII.GetBytes(memString);
		}

		//all volume instructions shared a bank with the set frequency on AOR-DV1, but
		//do not share on the SR2200.
		public override byte[] MakeGetVolumeCommand() {
			string vPrString = @"AG" + "\r\n";
			return Encoding.ASCII.GetBytes(vPrString);
		}

		//sets "A" volume on this unit
		public override byte[] MakeVolumeCommand(int volLevel) {
			// Volume is set with AG and read back with AG, as MakeGetVolumeCommand does.
			string vPrString = @"AG" + volLevel.ToString() + "\r\n" + 
				@"AG" + "\r\n";
			return Encoding.ASCII.GetBytes(vPrString);
		}

		//DD != DL - DL isn't the effective TP null point.	DD == TP
		public override byte[] MakeSetScanHoldTimeCommand(double holdTime) {
			// Hold time is sent in seconds with one decimal, not tenths like the AR5000; 2.25
			// gives DD2.3 or DD2.2 depending on rounding of the stored double.
			string ddString = @"DD" + holdTime.ToString("0.0") + "\r\n";
			return Encoding.ASCII.GetBytes(ddString);
		}

		public override byte[] MakeSetSearchHoldTimeCommand(double holdTime) {
			//Unlike AR5000, which had a different TP for search TP is global on this model
			return MakeSetScanHoldTimeCommand(holdTime);//keep a separate name here
		}

		public override byte[] MakeSetSearchBank(int bank, double startFreq, double endFreq,
																						 double step, string title) {
			//AUO
			//MD0 wide/narrow/most narrow
			//Squelch off for setting the frequency
			//AT0 - attenuator off - most narrow not including AT0 - makes mode AT/RC
			//AM -  RC Mode  (AT/Recycle) - makes mode AT/RC (weird, huh)
			//Mode 0 == FM
			double sF = Math.Round(startFreq * 1E6, MidpointRounding.AwayFromZero);
			double eF = Math.Round(endFreq * 1E6, MidpointRounding.AwayFromZero);
			// The step is multiplied by 1000, so a 12.5 step is sent as ST012500.
			double sp = Math.Round((step*1000.0), MidpointRounding.AwayFromZero);
			// Callers count search banks from zero; the receiver counts from one.
			bank = bank + 1;
			string ssString = @"SE" + bank.ToString("00") +
							" SL" + sF.ToString("0000000000") +
							" SU" + eF.ToString("0000000000") +
							" ST" + sp.ToString("000000") +
							" AU0 MD0 SQ0 AT0 AM1" +
							" TT" + title + "\r\n";
			return Encoding.ASCII.GetBytes(ssString);
		}

		public override byte[] MakeReadSearchBank(int bank) {
			//not sure about AM entry
			int b = bank + 1;
			string sString = @"SR" + b.ToString("00") + "\r\n";
			return Encoding.ASCII.GetBytes(sString);
		}

		//adding feedback as this unit has an audible return.  However, there's no
		//audible return for deletes.  You're supposed to receive on FME commands.  It
		//doesn't work - must receive frequency.
		//needs a block count to be passed back
		public override byte[] MakeSetPassFrequencyCommand(int bank, double frequency) {
			string pwString = string.Empty;
			//activation occurs second below, so
			bool wasSearching = searching;//has to go before the change
			// A pass frequency written while no search runs starts one with SS on its bank, then
			// ends it with VA after the write.
			if (!searching) {
				searching = true;
				//only seems to deactivate if search is running?
				pwString = @"SS" + (bank + 1).ToString(@"00") + "\r\n";
			}
			//DR-ZG20H's handbook squelch command on pass freq's is wrong.  This is correct.
			double f = Math.Round(frequency * 1E6, MidpointRounding.AwayFromZero);
			pwString += @"PW" + f.ToString("0000000000") + "\r\n";
			if (!wasSearching) {
				pwString += @"VA" + "\r\n";
				searching = false;
			}
			//there are three things you have to do to avoid getting echoes on "quick returns" mode:
			//ask for squelch, ask for volume and ask for frequency (in that order)
			return Encoding.ASCII.GetBytes(pwString);
		}

		public override byte[] MakeDeletePassFrequency(int bank, int channel) {
			string pdString = @"PD" + (bank + 1).ToString("00") + channel.ToString("00") + "\r\n";
			return Encoding.ASCII.GetBytes(pdString);
		}

		public override byte[] MakeStartSearchCommand(int bank) {
			//If a SL level ("SG" determines squelch level? - miss it out, if any, paranoid
			searching = true;
			// SG0 is sent before SS to clear that setting before the search starts.
			string searchString = @"SG0" + "\r\n" +
					@"SS" + (bank + 1).ToString("00") + "\r\n";
			//Mode list,    WAIT 
			//M0    FM       4
			//M1    WFM      4
			//M2    AM       4
			//Q0    OFF      4
			return Encoding.ASCII.GetBytes(searchString);//I'm goring to miss out RX here as well as VFO
		}

		//DR-ZG20H's handbook "SS" command on pass freq's is wrong.	 VA places
		//it into SCAN FWD mode so that it isn't behaving like the DV1 - it leaves you there.
		//The DV1 manual suggests that SS is going to stop a search when you ask for a frequency
		//VA doesn't appear to turn the receiver scanner witch off, but unactivates the
		//scanner messages.
		public override byte[] MakeStopSearchCommand() {
			searching = false;
			//messages appear to be not received if a passfrequency set is impending
			//becacuse it resends these myself when pass freq count equals zero
			return Encoding.ASCII.GetBytes(@"VA" + "\r\n");
		}

		//for pass frequencies
		public override byte[] MakeGetPassFrequencies(int bank) {
			//This appears to query the banks 00-39 properly
			//until I figure out how to get a count of the number of currently
			//loaded pass frequencies it will be necessary to specify which bank
			//One bug is that it doesn't give back the titles for the search banks.
			string pString = @"PR" + (bank + 1).ToString(@"00") + "\r\n";
			return Encoding.ASCII.GetBytes(pString);
		}

		public override byte[] MakeModeCommand(Receiver.ReceiveMode mode) {
			// An unlisted mode, UNDEFINED included, sends a bare "MD" query.
			string commands = @"MD";
			switch(mode) {
				case Receiver.ReceiveMode.FM:
					commands += "0" + "\r\n" + "MD" + "\r\n";
					break;
				case Receiver.ReceiveMode.WFM:
					commands += "1" + "\r\n" + "MD" + "\r\n";
					break;
				case Receiver.ReceiveMode.AM:
					commands += "2" + "\r\n" + "MD" + "\r\n";
					break;
				default:
					commands += "\r\n";
					break;
			}
			return Encoding.ASCII.GetBytes(commands);
		}
	}
}
