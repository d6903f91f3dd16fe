using System.Text;

namespace SolmeRix.Devices {
	/// <summary>
	/// Inherits the SR2200 commands, including its searching flag, and overrides most of them.
	/// </summary>
	public class ReceiverCommandEncoderAOR_DV1 : ReceiverCommandEncoderAOR_SR2200 {

		public override int Banks {
			get { return 5; }
		}

		public override int Channels {
			get { return 50; }
		}

		public override int SearchBanks {
			get { return 5; }
		}

		public override byte[] MakeSquelchCommand(int squelchLevel) {
			//must be in LQ mode (letter) squelch mode for this unit
			//shares bank with scan list setup
			string sPrString = @"SQ2" + "\r\n" + @"LQ" + squelchLevel.ToString() +
				"\r\nLQ" + "\r\n";
			return Encoding.ASCII.GetBytes(sPrString);
		}

		//This receiver does not allow for selection of modes before using this message.
		public override byte[] MakeFrequencyMessage(double frequency) {
			string fr = @"RF" + frequency.ToString("0000.00000") + "\r\n";
			return Encoding.ASCII.GetBytes(fr);
		}

		//This doesn't appear to work.  MA1101 appears to be a data only output, but
		//I'm not certain what a RS response even looks like for this model.
		public override byte[] MakeStopScanCommand(double frequency) {
			string vString = @"VFA" + "\r\n";
			return Encoding.ASCII.GetBytes(vString);
		}

		//can only have channels under one bank loaded, which you select
		//using the MA command.	 Bank one offers limited range of tuning
		//and does not do data instructions.  Left in as a placeholder.
		public override byte[] MakeMemoryRequestCommand(int bank, int channel) {
			// Bank and channel are both padded to two digits; bank 1 channel 5 gives "MA0105".
			string memString = "MA" + bank.ToString(@"00") + channel.ToString(@"00") + "\r\n";
			return Encoding.ASCII.GetBytes(memString);
		}

		//Aor DV1 holds ten memory banks, but when you do an MA instruction, the
		//number you're giving it is the bank AND channel number to recall.  You cannot
		//load a channel into a bank other than bank one.
		public override byte[] MakeMemorySetCommand(int bank, int channel,
																								double frequency, string name, double stepSize = 0) {
			string memString;
			if (frequency > 0) {
				//There is a vs command.
				memString = @"VFA" + "\r\n";
				memString += @"MX" + bank.ToString(@"00") + channel.ToString(@"00") +
							" MP0 RF" + frequency.ToString(@"0000.00000");
				if (!string.IsNullOrEmpty(name))
					memString += @" TT" + name + "\r\n";
				else memString += "\r\n";
				memString += @"MR" + bank.ToString(@"00") + channel.ToString(@"00") + "\r\n";
				memString += @"MA" + bank.ToString(@"00") + channel.ToString(@"00") + "\r\n";
			}
			else {//delete
				//making no return on "RX" does not appear to loose the channel number here.
				//the MA instruction returned is based on the last memory entered.
				memString = @"MQ" + bank.ToString(@"00") + channel.ToString(@"d2") + "\r\n" +
							@"MA" + bank.ToString(@"00") + channel.ToString(@"00") + "\r\n";
			}

			return Encoding.ASCII.GetBytes(memString);
		}

		//The volume shared a bank with the frequency step instruction
		public override byte[] MakeVolumeCommand(int volLevel) {
			//appears to need a second frequency query to deactivate volume mode.
			string vPrString = @"AG" + volLevel.ToString() + "\r\n" +
				@"AG" + "\r\n";
			return Encoding.ASCII.GetBytes(vPrString);
		}

		//takes second stepping
		//listens faster on a DL0 then a DL1 - about 5 times faster on "0" than "1"
		//in reality 
		public override byte[] MakeSetScanHoldTimeCommand(double holdTime) {
			// Hold time is in tenths and capped at 99; 12 seconds becomes 120, capped to 99, and
			// sent as "DL099".
			holdTime *= 10;
			if (holdTime >= 100)
				holdTime = 99;//can't go higher than 99 on this unit
			string dlString = @"DL" + holdTime.ToString("000") + "\r\n";
			return Encoding.ASCII.GetBytes(dlString);
		}

		//takes bank number base zero
		public override byte[] MakeSetSearchBank(int bank, double startFreq, double endFreq,
																						 double step, string title) {
			//This is times 1,000,000
			//Must be in narrow FM mode to work, any other or missing title tag will 
			//cause no reaction (and false if not in narrow FM).  Anything over 99 steps
			//(946 km) will cause the unit to not react.  Must be in proper mode before
			//sending the set (fast listen will work).  Sending the new bank information will
			//forcebly tune it to the new band (i.e., it doesn't wait).  Sending the start band
			//reads the last bank info sent (including the proper frequency).
			string steString = "VFA" + "\r\n";
			//Bandscope appears to be the VS command (low power spectrum analysis display)
			//Since you're in search mode, it appears to bring up a dialog box that won't
			//take a corresponding VFA at the same time.
			steString += "VS" + "\r\n";
			// The frequencies keep four digits before the point; the title is sent as given, with
			// no check for empty.
			steString += "SE" + bank.ToString("00") +
				" SL" + startFreq.ToString("0000.00000") +
				" SU" + endFreq.ToString("0000.00000") +
				" ST" + step.ToString("000.00") +
				" MD0F0 PT0 TT" + title + "\r\n";
			//There's no way to do search speed on this unit.  If VS
			//mode is not active, the speeds are the same for DL.
			//going back to VFA now that we blew the frequency.
			steString += "VFA" + "\r\n";
			return Encoding.ASCII.GetBytes(steString);
		}

		//adding feedback as this unit has an audible return.  However, there's no
		//audible return for deletes.  You're supposed to receive on FME commands.  It
		//doesn't work - must receive frequency.
		//takes a single setting and adds to array
		public override byte[] MakeSetPassFrequencyCommand(int bank, double frequency) {
			//only seems to deactivate if search is running?
			string pwString = "PW" + frequency.ToString("0000.00000") + "\r\n";//order changes command
			//A deactivate add series of commands if this is the first pass
			//Missing RF mode to set modes
			if (searching)
				pwString += "VFA\r\n" + "SS" + bank.ToString("00") + "\r\n";
			return Encoding.ASCII.GetBytes(pwString);
		}

		//WARNING - starting a bank search activates arbitration, so everytime
		//you change a receiver mode you must deactivate and reactivate arbitration
		//or else strange side effects can occur.  Likewise, the unit forces itself into
		//a disabled search mode if you ask for battery status.  Check out the manual
		//on "Edit Arbitration" and read all the notes (particularily on 'switching off')
		//There's a poof of magic in this one.  It seems to need a preceeding frequency
		//clear and frequency tune command before the bank will activate on the search
		//point.  Why this works is still a mystery.  I think it might be best to do a
		//deactivate search command first to make sure the bank is off.
		public override byte[] MakeStartSearchCommand(int bank) {
			//Deactivate Search Bank? - as much as I hate this to be here, it appears
			//to be necessary.
			//I realized that SS is the same as "FR" and "FQ" together
			searching = true;
			// FR00 is sent before SS, which the note above says the bank needs before it starts
			// searching.
			string searchString = @"FR00" + "\r\n" + @"SS" + bank.ToString(@"00") + "\r\n";
			return Encoding.ASCII.GetBytes(searchString);
		}

		public override byte[] MakeStopSearchCommand() {
			// The flag is cleared before the stop string so later pass frequency commands do not
			// restart the search.
			searching = false;
			//There is a SP (search pause) command, but it has more influence than one
			//might think.  In general, setting it results in the unit falling into "bandscope"
			//mode and log-zeroing itself before the search is over.  It's a little one-sided.
			//There's a DT delay setting to tell the search mode
			//how long to wait on finding a signal before pausing, but in no way does the SP command
			//actually pause the search speed (in spite of the handbook).  The advice was to
			//send it if the search might find a signal and not want the unit to continue automatically.
			//Since what it winds up doing (at least on this unit) is going into the unit into
			//bandscope, maybe its best to avoid it in general.  SP 01 (pause zeroing)
			return Encoding.ASCII.GetBytes("VFA\r\n" + @"RF" + "\r\n");
		}

		public override byte[] MakeReadSearchBank(int bank) {
			string sString = @"SR" + bank.ToString(@"00") + "\r\n";
			return Encoding.ASCII.GetBytes(sString);
		}

		public override byte[] MakeDeletePassFrequency(int bank, int channel) {
			string dString = @"PD" + bank.ToString(@"00") + channel.ToString(@"00") + "\r\n";
			return Encoding.ASCII.GetBytes(dString);
		}

		public override byte[] MakeSetSearchHoldTimeCommand(double holdTime) {
			// Hold time is truncated to whole seconds with two digits; 3.7 gives FR03.
			string fString = @"FR" + ((int)holdTime).ToString("00") + "\r\n";
			return Encoding.ASCII.GetBytes(fString);
		}

		//for pass frequencies
		public override byte[] MakeGetPassFrequencies(int bank) {
			//Always takes a bank
			string pString = @"PR" + bank.ToString(@"00") + "\r\n";
			return Encoding.ASCII.GetBytes(pString);
		}

		public override byte[] MakeModeCommand(Receiver.ReceiveMode mode) {
			string commands = string.Empty;
			// An unlisted mode leaves the string empty, so an empty byte array is returned rather
			// than null.
			switch(mode) {
				case Receiver.ReceiveMode.UNDEFINED:
					commands = "MD" + "\r\n";
					break;
				case Receiver.ReceiveMode.AM://switches to wide filter	
					// Each mode is set, then MD and IF read the mode and filter back.
					commands = "MD0F1" + "\r\n" + "IF0" + "\r\n" + "MD" + "\r\n" + "IF" + "\r\n";
					break;
				case Receiver.ReceiveMode.FM://switches to narrow filter
					commands = "MD0F0" + "\r\n" + "IF3" + "\r\n" + "MD" + "\r\n" + "IF" + "\r\n";
					break;
				//AM+S "MD6E2"
				//FM or FM-N "MD0F0
				//WFM "MD0F0"
				case Receiver.ReceiveMode.WFM://switches to wide filter
					commands = "MD0F0" + "\r\n" + "IF0" + "\r\n" + "MD" + "\r\n" + "IF" + "\r\n";
					break;
			}
			return Encoding.ASCII.GetBytes(commands);
		}
	}
}
