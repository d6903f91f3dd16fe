/*
 * Message panel that keeps sent and received messages in a list and shows them in a read-only rich
 * text box, each direction in its own color. Enter or the Send button builds a message through the
 * overridable MakeTextMessageForSend, stores it, appends it, queues it for the log, and then
 * passes it to the overridable SendTextMessage(TextMessage), which does nothing here. Subclasses
 * feed incoming messages through AddReceivedTextMessage. The filtered views clear the box and
 * redraw it from the list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SolmeRix
{
    public class TextMessageControl : UserControl
    {
        private Color receivedColor = Color.Blue;
        private Color sentColor = Color.Fuchsia;

        private IContainer components;
        private Panel panel1;
        private RichTextBox richTextBox1;
        private TextBox sendTextBox;
        private Button sendButton;

        public Color ReceivedColor
        {
            get { return receivedColor; }
            set { receivedColor = value; }
        }

        public Color SentColor
        {
            get { return sentColor; }
            set { sentColor = value; }
        }

        /// <summary>
        /// Kept in arrival order; DisplayAllMessages shows this order, while the sent and received
        /// views sort by TimeStamp.
        /// </summary>
        protected List<TextMessage> textMessages = new List<TextMessage>();

        public TextMessageControl()
        {
            InitializeComponent();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        /// <summary>
        /// Every message shown passes through AppendText; the log entry is queued once, when the
        /// message is sent or received, so redisplaying queues nothing.
        /// </summary>
        protected void DisplayMessages(IEnumerable<TextMessage> messages)
        {
            richTextBox1.Clear();

            foreach (TextMessage tm in messages)
            {
                if (tm.Sent)
                    AppendText(tm, sentColor);
                else
                    AppendText(tm, receivedColor);
            }
            richTextBox1.ScrollToCaret();
        }

        protected void DisplayAllMessages()
        {
            DisplayMessages(textMessages);
        }

        public void DisplayReceivedMessages()
        {
            // The query is deferred and runs as DisplayMessages enumerates it, after the box is
            // cleared.
            var filteredMessages = from tm in textMessages where tm.Sent == false orderby tm.TimeStamp select tm;
            DisplayMessages(filteredMessages);
        }

        public void DisplaySentMessages()
        {
            var filteredMessages = from tm in textMessages where tm.Sent == true orderby tm.TimeStamp select tm;
            DisplayMessages(filteredMessages);
        }
        
        private void sendTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter goes through the same path as clicking Send, and the key is marked handled.
            if (e.KeyCode == Keys.Return)
            {
                this.sendButton.PerformClick();
                e.Handled = true;
            }
        }

        private void sendButton_Click(object sender, EventArgs e)
        {
            // Empty input is ignored; the box is cleared only after the message has been handed
            // on.
            if (sendTextBox.Text.Length > 0)
            {
                SendTextMessage(sendTextBox.Text);
                sendTextBox.Text = string.Empty;
            }
        }

        protected virtual TextMessage MakeTextMessageForSend(string msgStr)
        {
            return new TextMessage()
            {
                Text = msgStr,
                TimeStamp = TimeSynchronizer.Now,
                Sent = true
            };
        }

        private void SendTextMessage(string msgStr)
        {
            var tm = MakeTextMessageForSend(msgStr);
            this.textMessages.Add(tm);

            AppendText(tm, sentColor);
            QueueForLog(tm);

            SendTextMessage(tm);
        }

        protected virtual void AppendText(TextMessage tm, Color textColor)
        {
            // The selection starts at the old text length so that only the appended part is
            // colored: with 10 characters present, oldTextLength is 9 and the selection begins at
            // 10.
            int oldTextLength = richTextBox1.Text.Length - 1;
            richTextBox1.AppendText(tm.DisplayText);
            richTextBox1.Select(oldTextLength + 1, tm.DisplayText.Length);
            richTextBox1.SelectionColor = textColor;
            richTextBox1.ScrollToCaret();
        }

        /// <summary>
        /// Queues the message for the text-message log, under the queue's lock that the logger takes.
        /// </summary>
        private static void QueueForLog(TextMessage tm)
        {
            lock (TextMessageLog.TextMessageQueue)
            {
                TextMessageLog.TextMessageQueue.Enqueue(new TextMessageLog(tm));
            }
        }

        /// <summary>
        /// Empty hook, called after the message is stored, shown and logged; overrides do the
        /// actual transmission.
        /// </summary>
        protected virtual void SendTextMessage(TextMessage tm)
        {
        }

        /// <summary>
        /// Received messages get the same store, show and log steps as sent ones, but not the send
        /// hook.
        /// </summary>
        protected void AddReceivedTextMessage(TextMessage tm)
        {
            textMessages.Add(tm);
            AppendText(tm, ReceivedColor);
            QueueForLog(tm);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.panel1 = new System.Windows.Forms.Panel();
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.sendTextBox = new System.Windows.Forms.TextBox();
            this.sendButton = new System.Windows.Forms.Button();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.Controls.Add(this.richTextBox1);
            this.panel1.Location = new System.Drawing.Point(3, 3);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(504, 246);
            this.panel1.TabIndex = 0;
            // 
            // richTextBox1
            // 
            this.richTextBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.richTextBox1.Location = new System.Drawing.Point(0, 0);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.ReadOnly = true;
            this.richTextBox1.Size = new System.Drawing.Size(504, 246);
            this.richTextBox1.TabIndex = 2;
            this.richTextBox1.TabStop = false;
            this.richTextBox1.Text = "";
            // 
            // sendTextBox
            // 
            this.sendTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.sendTextBox.HideSelection = false;
            this.sendTextBox.Location = new System.Drawing.Point(13, 270);
            this.sendTextBox.Name = "sendTextBox";
            this.sendTextBox.Size = new System.Drawing.Size(400, 20);
            this.sendTextBox.TabIndex = 0;
            this.sendTextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.sendTextBox_KeyDown);
            // 
            // sendButton
            // 
            this.sendButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.sendButton.Location = new System.Drawing.Point(437, 267);
            this.sendButton.Name = "sendButton";
            this.sendButton.Size = new System.Drawing.Size(50, 23);
            this.sendButton.TabIndex = 1;
            this.sendButton.Text = "Send";
            this.sendButton.UseVisualStyleBackColor = true;
            this.sendButton.Click += new System.EventHandler(this.sendButton_Click);
            // 
            // TextMessageControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.sendButton);
            this.Controls.Add(this.sendTextBox);
            this.Controls.Add(this.panel1);
            this.Name = "TextMessageControl";
            this.Size = new System.Drawing.Size(510, 311);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
