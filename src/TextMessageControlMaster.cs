using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SolmeRix
{
	/// <summary>
	/// The master's text message control reads incoming messages from a RadioModemMaster, sends
	/// outgoing ones through it, and filters the display by remote ID. Changing either filter
	/// redisplays all messages.
	/// </summary>
	public class TextMessageControlMaster : TextMessageControl
	{
		private SolmeRix.Devices.RadioModemMaster radioModem;

		private System.ComponentModel.IContainer components;

		public event EventHandler<Devices.RadioModemUpdateEventArgs> TextMessageUpdate;


		public virtual int FromFilter
		{
			get
			{
				return this.fromFilter;
			}
			set
			{
				this.fromFilter = value;
				// The filter is stored before DisplayAllMessages runs, so the redisplay sees the
				// new value.
				this.DisplayAllMessages();
			}
		}
		private int fromFilter = -1;  // -1 --> no filtering (All), else Remote ID

		public virtual int ToFilter
		{
			get
			{
				return toFilter;
			}
			set
			{
				this.toFilter = value;
				this.DisplayAllMessages();
			}
		}

		public SolmeRix.Devices.RadioModemMaster RadioModem
		{
			get
			{
				return this.radioModem;
			}
			set
			{
				this.radioModem = value;
				// Each non-null assignment adds another UpdateReceived handler. No handler is
				// removed from a previously assigned modem.
				if (this.radioModem != null)
				{
					this.radioModem.UpdateReceived += new EventHandler<Devices.RadioModemUpdateEventArgs>(radioModem_UpdateReceived);
				}
			}
		}

		void radioModem_UpdateReceived(object sender, Devices.RadioModemUpdateEventArgs e)
		{
			string msgStr = this.radioModem.GetTextMessageForID(e.Id);

			// Null or empty text means no message is waiting for this ID. The update is then
			// ignored, the slot is not reset and no event is raised.
			if (!String.IsNullOrEmpty(msgStr))
			{
				TextMessage tm = new TextMessage()
				{
					Text = string.Copy(msgStr),
					From = e.Id,
					TimeStamp = TimeSynchronizer.Now
				};
				this.AddReceivedTextMessage(tm);
				// The modem's slot is cleared after the message is logged, so a later update for
				// the same ID does not record the text again.
				this.radioModem.ResetTextMessageForID(e.Id);

				if (this.TextMessageUpdate != null)
				{
					this.TextMessageUpdate.Invoke(this, e);
				}
			}
		}

		private int toFilter = -1;	// -1 --> no filtering (All), else Remote ID
		
		public TextMessageControlMaster()
		{
			InitializeComponent();
		}

		protected override TextMessage MakeTextMessageForSend(string msgStr) 
		{
			TextMessage tm = base.MakeTextMessageForSend(msgStr);
			// A filter of -1 (All) sends a broadcast with To = 0; for example, a filter of 5
			// addresses remote 5. From = 0 marks the master as sender.
			if (this.toFilter == -1)
				tm.To = 0;
			else
				tm.To = this.toFilter;
			tm.From = 0;

			return tm;
		}

		protected override void SendTextMessage(TextMessage tm)
		{
			// With no modem assigned, the message is not sent.
			if (this.radioModem != null)
			{
				this.radioModem.SendTextMessage(tm);
			}
		}

		protected override void AppendText(TextMessage tm, Color textColor)
		{
			if (tm.Sent)
			{
				// Sent messages are shown when they match the To filter, when there is no filter,
				// or when they were broadcasts. For example, with a filter of 4, To = 0 is shown
				// and To = 2 is hidden. Received messages must match the From filter unless it is
				// -1.
				if ((tm.To == this.toFilter) || (this.toFilter == -1) || (tm.To == 0))
				{
					base.AppendText(tm, textColor);
				}
			}
			else if ((tm.From == this.fromFilter) || (this.fromFilter == -1))
			{
				base.AppendText(tm, textColor);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (this.components != null))
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
	}
}
