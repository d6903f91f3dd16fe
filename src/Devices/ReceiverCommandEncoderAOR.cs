using System;
using System.Text;

namespace SolmeRix.Devices {
	/// <summary>
	/// Base class for the AOR text-protocol receivers; the memory, squelch and hold time commands
	/// are left to each model.
	/// </summary>
	public abstract class ReceiverCommandEncoderAOR : ReceiverCommandEncoder {

		//Note that using this command on a scanner with a full frequency range could 
		//inadvertently pop the unit into a different mode.  Do not send a frequency as a
		//way of exiting out of scan mode!  Use the specific stop scan command AND set your
		//mode before starting scanning.  I'm leaving this as is because it seems to do
		//the job.
		public override byte[] MakeFrequencyMessage(double frequency) {
			//hz precision - four digit preceeding decimal
			string fr = @"VA" + frequency.ToString("0000.000000") + "\r\n" + @"RX" + "\r\n";
			return Encoding.ASCII.GetBytes(fr);
		}

		public override byte[] MakeGetVolumeCommand() {
			string vPrString = @"VL" + "\r\n";
			return Encoding.ASCII.GetBytes(vPrString);
		}

		//used to set squelch for AR5000
		public override byte[] MakeVolumeCommand(int volLevel) {
			// The bare VL after the set asks for the level back, so the receiver replies with the
			// value it took.
			string vstr = @"VL" + volLevel.ToString() + "\r\n" + @"VL" + "\r\n";
			return Encoding.ASCII.GetBytes(vstr);
		}

		public override int Banks {
			get { return 0; }
		}

		public override int Channels {
			get { return 0; }
		}

		public override byte[] MakeGetFrequencyCommand() {
			string fPrString = @"RX" + "\r\n";
			return Encoding.ASCII.GetBytes(fPrString);
		}

		public override byte[] MakeStartScanCommand(int bank) {
			string scanMessage = @"MS" + bank.ToString() + "\r\n";
			return Encoding.ASCII.GetBytes(scanMessage);
		}

		public override byte[] MakeStopScanCommand(double frequency) {
			// Stopping scan works by retuning to the given frequency, which the class note warns
			// can change the mode.
			return MakeFrequencyMessage(frequency);
		}

		public override byte[] MakeSetPassFrequencyCommand(int bank, double frequency) {
			throw new NotImplementedException();
		}

		public override byte[] MakeGetPassFrequencies(int bank) {
			throw new NotImplementedException();
		}

		public override byte[] MakeDeletePassFrequency(int bank, int channel) {
			throw new NotImplementedException();
		}

		public override byte[] MakeStartSearchCommand(int bank) { throw new NotImplementedException(); }

		public override byte[] MakeStopSearchCommand() { throw new NotImplementedException(); }
	}
}
