using System;
using System.Drawing;
using System.Windows.Forms;

namespace Doppler.DopControls
{
    /// <summary>
    /// A lamp on a tool strip, followed by its text, that lights for a moment each time
    /// Activate is called (for example when a link carries traffic).
    /// </summary>
    public class ToolStripMLActivityIndicator : ToolStripItem
    {
        const int LampSize = 10;
        const int Gap = 4;

        /// <summary>
        /// How long the lamp stays lit after Activate, in milliseconds.
        /// </summary>
        const int LitTime = 250;

        static readonly Color LitColor = Color.LimeGreen;

        readonly Timer offTimer = new Timer();
        bool isLit;

        public ToolStripMLActivityIndicator(string text)
        {
            Text = text;
            offTimer.Interval = LitTime;
            offTimer.Tick += new EventHandler(offTimer_Tick);
        }

        /// <summary>
        /// Lights the lamp for LitTime milliseconds; each call starts the time again. May be
        /// called from any thread.
        /// </summary>
        public void Activate()
        {
            ToolStrip owner = Owner;
            if (owner != null && owner.IsHandleCreated && owner.InvokeRequired)
            {
                owner.BeginInvoke(new MethodInvoker(LightLamp));
            }
            else
            {
                LightLamp();
            }
        }

        void LightLamp()
        {
            isLit = true;
            offTimer.Stop();
            offTimer.Start();
            Invalidate();
        }

        void offTimer_Tick(object sender, EventArgs e)
        {
            offTimer.Stop();
            isLit = false;
            Invalidate();
        }

        public override Size GetPreferredSize(Size constrainingSize)
        {
            Size textSize = string.IsNullOrEmpty(Text) ? Size.Empty : TextRenderer.MeasureText(Text, Font);
            int width = Padding.Horizontal + LampSize + (textSize.Width > 0 ? Gap + textSize.Width : 0);
            int height = Padding.Vertical + Math.Max(LampSize, textSize.Height);
            return new Size(width, height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Rectangle lamp = new Rectangle(Padding.Left, (Height - LampSize) / 2, LampSize, LampSize);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (Brush b = new SolidBrush(isLit ? LitColor : Color.DimGray))
            {
                e.Graphics.FillEllipse(b, lamp);
            }
            e.Graphics.DrawEllipse(Pens.Black, lamp);
            if (!string.IsNullOrEmpty(Text))
            {
                Rectangle textRect = new Rectangle(lamp.Right + Gap, 0, Width - lamp.Right - Gap, Height);
                TextRenderer.DrawText(e.Graphics, Text, Font, textRect, ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                offTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
