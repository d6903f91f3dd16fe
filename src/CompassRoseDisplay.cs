using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SolmeRix
{
    /// <summary>
    /// A mobile site's compass rose: the latest relative bearing (0 = straight ahead, at the top)
    /// as a needle, with its S-meter as a bar and its time stamp.
    /// </summary>
    public class CompassRoseDisplay : Control
    {
        /// <summary>
        /// Full scale of the S-meter bar.
        /// </summary>
        const int MaxSMeter = 255;

        readonly object readingLock = new object();
        double bearing;
        int sMeter;
        DateTime timeStamp;
        bool hasReading;

        public CompassRoseDisplay()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            Size = new Size(160, 180);
            BackColor = Color.White;
        }

        /// <summary>
        /// The site whose bearings are shown.
        /// </summary>
        public Guid SourceGuid { get; set; }

        /// <summary>
        /// Stores the latest reading and repaints; may be called from any thread.
        /// </summary>
        public void SetBearing(double bearing, int sMeter, DateTime timeStamp)
        {
            lock (readingLock)
            {
                this.bearing = bearing;
                this.sMeter = sMeter;
                this.timeStamp = timeStamp;
                hasReading = true;
            }
            if (IsHandleCreated && InvokeRequired)
                BeginInvoke(new MethodInvoker(Invalidate));
            else
                Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            double b;
            int s;
            DateTime t;
            bool has;
            lock (readingLock)
            {
                b = bearing;
                s = sMeter;
                t = timeStamp;
                has = hasReading;
            }

            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int textHeight = Font.Height;
            int barHeight = 8;
            int diameter = Math.Min(Width, Height - 2 * textHeight - barHeight - 8) - 8;
            if (diameter < 20)
                diameter = 20;
            float cx = Width / 2f;
            float cy = 4 + diameter / 2f;
            float r = diameter / 2f;

            // The rose: a circle with a tick every 10 degrees and a longer one every 90.
            g.DrawEllipse(Pens.Black, cx - r, cy - r, 2 * r, 2 * r);
            for (int deg = 0; deg < 360; deg += 10)
            {
                double a = deg * Math.PI / 180.0;
                float inner = deg % 90 == 0 ? r * 0.8f : r * 0.9f;
                g.DrawLine(Pens.Black, cx + inner * (float)Math.Sin(a), cy - inner * (float)Math.Cos(a),
                    cx + r * (float)Math.Sin(a), cy - r * (float)Math.Cos(a));
            }

            StringFormat centred = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            if (has)
            {
                double a = b * Math.PI / 180.0;
                using (Pen needle = new Pen(Color.Red, 3))
                {
                    needle.EndCap = LineCap.ArrowAnchor;
                    g.DrawLine(needle, cx, cy, cx + r * 0.85f * (float)Math.Sin(a), cy - r * 0.85f * (float)Math.Cos(a));
                }
                g.DrawString(b.ToString("0.0") + "\u00B0", Font, Brushes.Black, new RectangleF(0, cy + r + 2, Width, textHeight), centred);
                g.DrawString(t.ToString("HH:mm:ss"), Font, Brushes.Black, new RectangleF(0, cy + r + 2 + textHeight, Width, textHeight), centred);
            }

            // The S-meter bar below the text.
            RectangleF bar = new RectangleF(4, cy + r + 4 + 2 * textHeight, Width - 9, barHeight);
            float filled = has ? bar.Width * Math.Max(0, Math.Min(MaxSMeter, s)) / MaxSMeter : 0;
            g.FillRectangle(Brushes.Green, bar.X, bar.Y, filled, bar.Height);
            g.DrawRectangle(Pens.Black, bar.X, bar.Y, bar.Width, bar.Height);
            centred.Dispose();
        }
    }
}
