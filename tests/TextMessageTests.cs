/*
 * Tests drive TextMessageControl in a shown form through a subclass that records what it would
 * transmit and feeds in received messages. Text is entered by setting the TextBox, then either
 * raising Return on it or clicking the first Button found. TextMessageLog.TextMessageQueue is
 * static shared state, so it is cleared before its contents are asserted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace SolmeRix.Tests
{
	/// <summary>
	/// TextMessageControl itself, typed into and clicked in a shown window.
	/// </summary>
	public class TextMessageTests
	{
		/// <summary>
		/// The control as its subclasses use it: SendTextMessage transmits, AddReceivedTextMessage
		/// takes incoming text.
		/// </summary>
		class ProbeTextControl : TextMessageControl
		{
			public readonly List<TextMessage> Transmitted = new List<TextMessage>();
			protected override void SendTextMessage(TextMessage tm) { Transmitted.Add(tm); }
			public void Receive(TextMessage tm) { AddReceivedTextMessage(tm); }
		}

		/// <summary>
		/// Depth-first search in Controls order that checks each child before its descendants;
		/// returns the first match, or null if there is none.
		/// </summary>
		internal static T Find<T>(Control parent) where T : Control
		{
			foreach (Control c in parent.Controls)
			{
				T found = c as T ?? Find<T>(c);
				if (found != null)
					return found;
			}
			return null;
		}

		static void Type(ProbeTextControl control, string text, bool enter)
		{
			TextBox box = Find<TextBox>(control);
			box.Text = text;
			// OnKeyDown is protected on Control, so reflection raises it as a real Return key
			// press would.
			if (enter)
				typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
					.Invoke(box, new object[] { new KeyEventArgs(Keys.Return) });
			else
				Find<Button>(control).PerformClick();
		}

		[Theory]
		[InlineData("hello", true)]
		[InlineData("hello", false)]
		[InlineData(" ", false)]		// only an empty entry is held back
		[InlineData("", true)]
		[InlineData("", false)]
		public void TypedText_IsSentShownAndQueuedForTheLog_UnlessEmpty(string text, bool enter)
		{
			TextMessageLog.TextMessageQueue.Clear();
			using (var form = new Form())
			{
				var control = new ProbeTextControl();
				form.Controls.Add(control);
				form.Show();

				Type(control, text, enter);

				// Only the empty string is held back: nothing is transmitted, queued or displayed.
				// A single space still counts as text.
				if (text.Length == 0)
				{
					Assert.Empty(control.Transmitted);
					Assert.Empty(TextMessageLog.TextMessageQueue);
					Assert.Equal("", Find<RichTextBox>(control).Text);
					return;
				}
				TextMessage sent = Assert.Single(control.Transmitted);
				Assert.True(sent.Sent);
				Assert.Equal(text, sent.Text);
				Assert.Same(sent, TextMessageLog.TextMessageQueue.Single().TextMessage);
				// The shown line is the send time as HH:mm:ss, then "Sent to All>" and the text,
				// for example "12:00:05 Sent to All>hello".
				Assert.Equal(sent.TimeStamp.ToString("HH:mm:ss") + " Sent to All>" + text, Find<RichTextBox>(control).Text.TrimEnd('\r', '\n'));
				Assert.Equal("", Find<TextBox>(control).Text);
			}
		}

		[Fact]
		public void ReceivedTextShows_AndSentOrReceivedOnlyViewsShowOnlyThose()
		{
			using (var form = new Form())
			{
				var control = new ProbeTextControl();
				form.Controls.Add(control);
				form.Show();
				RichTextBox shown = Find<RichTextBox>(control);
				DateTime t = DateTime.Today.AddHours(12);

				control.Receive(new TextMessage { Text = "late", From = 3, TimeStamp = t.AddMinutes(2) });
				Assert.Equal("12:02:00 Remote 3>late", shown.Text.TrimEnd('\r', '\n'));
				Type(control, "mine", false);
				control.Receive(new TextMessage { Text = "early", From = 0, TimeStamp = t.AddMinutes(1) });
				// The queue is emptied after "mine" is sent, so the check at the end covers only
				// the redisplay.
				TextMessageLog.TextMessageQueue.Clear();

				control.DisplayReceivedMessages();
				// "early" is received last but listed first because the view is in timestamp
				// order, 12:01 before 12:02. From 0 shows as Master.
				Assert.Equal(new[] { "12:01:00 Master>early", "12:02:00 Remote 3>late" }, shown.Lines.Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0));

				control.DisplaySentMessages();
				// Substring(9) drops the nine-character "HH:mm:ss " prefix, since the send time is
				// not fixed.
				Assert.Equal("Sent to All>mine", Assert.Single(shown.Lines.Select(l => l.TrimEnd('\r')), l => l.Length > 0).Substring(9));
				Assert.Empty(TextMessageLog.TextMessageQueue);		// shown again, not logged again
			}
		}
	}
}
