/*
 * Describes a text message (direction, sender and receiver IDs, text, time) and formats it as one
 * display line. TextMessageLog wraps a message and turns its IDs into names as seen from the local
 * station, using the static IsMaster and MyTextMessageName values shared by all logs.
 */
using System;
using System.Collections.Generic;

namespace SolmeRix
{
	public class TextMessage
	{
		/// <summary>
		/// True if outbound, false if inbound
		/// </summary>
		public bool Sent { get; set; }

		/// <summary>
		/// 0 if Master, else Remote ID
		/// </summary>
		public int From { get; set; }

		/// <summary>
		/// 0 if to Master or to all, else RemoteID
		/// </summary>
		public int To { get; set; }
		public string Text { get; set; }
		public DateTime TimeStamp { get; set; }

		public string DisplayText
		{
			get
			{
				// For example, a sent message to remote 3 at 14:05:09 with text "hi" gives
				// "14:05:09 Sent to Remote 3>hi\r\n", and a received message from ID 0 gives
				// "14:05:09 Master>hi\r\n".
				string retVal = this.TimeStamp.ToString("HH:mm:ss");

				if(this.Sent)
				{
					retVal += " Sent to ";
					if (this.To == 0)
					{
						retVal += "All>";
					}
					else
					{
						retVal += "Remote " + this.To.ToString() + ">";
					}
				}
				else
				{
					if (this.From == 0)
					{
						retVal += " Master>";
					}
					else
					{
						retVal += " Remote " + this.From.ToString() + ">";
					}
				}
				retVal += this.Text + "\r\n";
				return retVal; 
			}
		}

	}

	public class TextMessageLog
	{
		private TextMessage textMessage;

		public static string MyTextMessageName { get; set; }

		/// <summary>
		/// Is this text message log created on the master?
		/// </summary>
		public static bool IsMaster { get; set; }

		public TextMessage TextMessage { get { return this.textMessage; } }

		public string From
		{
			get
			{
				// A sent message is from this station; a received one is from a numbered remote on
				// the master, and from "Master" on a remote.
				if (this.textMessage.Sent)
					return MyTextMessageName;
				else if (IsMaster)
					return "Remote " + this.textMessage.From.ToString();
				else
					return "Master";
			}
		}

		public string To
		{
			get
			{
				// On a remote, every sent message is shown as going to "Master" whatever its To
				// value. On the master, a To of 0 is shown as "All".
				if (this.textMessage.Sent)
				{
					if (IsMaster)
					{
						if(this.textMessage.To == 0)
							return "All";
						else
							return "Remote " + this.textMessage.To.ToString();
					}
					else 
						return "Master";
				}
				else
					return MyTextMessageName;
			}
		}
		public TextMessageLog(TextMessage tm)
		{
			this.textMessage = tm;
		}

		public static Queue<TextMessageLog> TextMessageQueue = new Queue<TextMessageLog>();
		
	}
}
