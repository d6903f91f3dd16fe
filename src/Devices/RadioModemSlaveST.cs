/*
 * Routes received radio modem messages by their first byte, decodes text addressed to this slave,
 * then passes each recognised message to the base decoder.
 */
using System.Text;
using System.Windows.Forms;

using SolmeRix.Communications;
using Doppler.DopControls;

namespace SolmeRix.Devices
{
	public class RadioModemSlaveST : RadioModemSlave
	{
		public RadioModemSlaveST(ComConnection connection, ToolStripMLActivityIndicator[] activityIndicators)
			: base(connection, activityIndicators)
		{
		}
		protected override bool DecodeReceivedMessage(byte[] rcvdData)
		{
			switch((STRadioModemMessages)rcvdData[0]) {
				case STRadioModemMessages.SYNC:
					DecodeSyncMessage(rcvdData);
					return base.DecodeReceivedMessage(rcvdData);
				case STRadioModemMessages.TEXT_MAS_TO_SLAVE:
					DecodeTextMessage(rcvdData);
					return base.DecodeReceivedMessage(rcvdData);
			}
			// Any other first byte is rejected without reaching the base decoder.
			return false;
		}
		private void DecodeSyncMessage(byte[] msgBytes)
		{
		}
		private void DecodeTextMessage(byte[] msgBytes)
		{
			// Layout: byte 1 is the slave ID, byte 2 the text length, and the text starts at byte
			// 3, so a length of 5 needs at least 8 bytes.
			int textLen = msgBytes[2];
			int msgSlaveID = msgBytes[1];
			if(textLen > 0 && 3 + textLen <= msgBytes.Length) {	//ignore messages without any text, or with less than they announce
				if(msgSlaveID == 0 || msgSlaveID == myID) {	//if message is a broadcast or its address matches our ID
					// Text accumulates across messages rather than replacing earlier text.
					receivedTextMessage += Encoding.ASCII.GetString(msgBytes, 3, textLen);
				}
			}
		}
		protected override void OnSlotTimerExpired()
		{
		}
	}
}
