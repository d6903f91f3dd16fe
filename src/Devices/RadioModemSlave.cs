using System;

using SolmeRix.Communications;
using Doppler.DopControls;

namespace SolmeRix.Devices
{
	/// <summary>
	/// Slave station of the radio-modem network. It takes the master's frames from the link; each
	/// SYNC starts the slot timer, which calls OnSlotTimerExpired when this station's slot comes
	/// (myID slots after the sync). Subclasses decode the frames of their protocol.
	/// </summary>
	public abstract class RadioModemSlave
	{
		#region Constants
		/// <summary>
		/// Length of one station's slot after a sync, in milliseconds.
		/// </summary>
		public const int SlotTime = 50;
		#endregion

		#region Member variables
		private ComConnection connection;
		private ToolStripMLActivityIndicator[] activityIndicators;
		private System.Windows.Forms.Timer slotTimer;

		/// <summary>
		/// This station's network number (the RadioModemStation setting).
		/// </summary>
		protected int myID;

		/// <summary>
		/// Text received from the master for this station or for all.
		/// </summary>
		protected string receivedTextMessage = string.Empty;
		#endregion

		protected RadioModemSlave(ComConnection connection, ToolStripMLActivityIndicator[] activityIndicators)
		{
			this.connection = connection;
			this.activityIndicators = activityIndicators;
			this.myID = Properties.Settings.Default.RadioModemStation;

			slotTimer = new System.Windows.Forms.Timer();
			slotTimer.Tick += new EventHandler(slotTimer_Tick);

			this.connection.ReceiveComplete += new ComConnection.MessageEventHandler(connection_ReceiveComplete);
		}

		private void connection_ReceiveComplete(object sender, MessageEventArgs e)
		{
			DecodeReceivedMessage(e.Message.Data);
		}

		private void slotTimer_Tick(object sender, EventArgs e)
		{
			slotTimer.Stop();
			OnSlotTimerExpired();
		}

		/// <summary>
		/// Called by the subclass after it has decoded a message: marks the activity indicators
		/// and, for a SYNC, starts the slot timer.
		/// </summary>
		protected virtual bool DecodeReceivedMessage(byte[] rcvdData)
		{
			if (activityIndicators != null)
			{
				foreach (ToolStripMLActivityIndicator indicator in activityIndicators)
				{
					indicator.Activate();
				}
			}
			if ((STRadioModemMessages)rcvdData[0] == STRadioModemMessages.SYNC)
			{
				slotTimer.Stop();
				slotTimer.Interval = myID * SlotTime;
				slotTimer.Start();
			}
			return true;
		}

		/// <summary>
		/// Called when this station's slot after the last sync has come.
		/// </summary>
		protected abstract void OnSlotTimerExpired();
	}
}
