using System;
using System.Drawing;
using System.Windows.Forms;

namespace Doppler.DopControls
{
    /// <summary>
    /// A track bar the user drags or clicks to choose a whole number between Minimum and Maximum.
    /// ValueChanged is raised with the new value whenever Value changes, by the user or by code.
    /// </summary>
    public class AdvancedTrackBar : Control
    {
        int minimum;
        int maximum = 10;
        int value;
        Orientation orientation = Orientation.Horizontal;
        Size trackerSize = new Size(10, 16);
        bool autoSize1;
        int indentHeight = 4;
        bool showTicks = true;
        bool showValue;
        bool showText;
        bool dragging;

        public AdvancedTrackBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            Size = new Size(100, 30);
        }

        /// <summary>
        /// Raised with the new value whenever Value changes.
        /// </summary>
        public event ValueChangedHandler ValueChanged;

        #region Properties

        /// <summary>
        /// Lowest value; Maximum and Value are raised to it if they are below.
        /// </summary>
        public int Minimum
        {
            get { return minimum; }
            set
            {
                minimum = value;
                if (maximum < minimum)
                    maximum = minimum;
                Invalidate();
                Value = this.value;
            }
        }

        /// <summary>
        /// Highest value; Minimum and Value are lowered to it if they are above.
        /// </summary>
        public int Maximum
        {
            get { return maximum; }
            set
            {
                maximum = value;
                if (minimum > maximum)
                    minimum = maximum;
                Invalidate();
                Value = this.value;
            }
        }

        /// <summary>
        /// The chosen value, held between Minimum and Maximum.
        /// </summary>
        public int Value
        {
            get { return value; }
            set
            {
                int newValue = Math.Max(minimum, Math.Min(maximum, value));
                if (newValue != this.value)
                {
                    this.value = newValue;
                    Invalidate();
                    if (ValueChanged != null)
                        ValueChanged(this, newValue);
                }
            }
        }

        public Orientation Orientation
        {
            get { return orientation; }
            set
            {
                if (orientation != value)
                {
                    orientation = value;
                    Size = new Size(Height, Width);
                    FitSize();
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Size of the tracker drawn for a horizontal bar (turned for a vertical one).
        /// </summary>
        public Size TrackerSize
        {
            get { return trackerSize; }
            set { trackerSize = value; FitSize(); Invalidate(); }
        }

        /// <summary>
        /// When true the bar sets its own thickness to fit the tracker, ticks and text; when
        /// false its size is left as set.
        /// </summary>
        public bool AutoSize1
        {
            get { return autoSize1; }
            set { autoSize1 = value; FitSize(); }
        }

        /// <summary>
        /// Space between the control's edge and the track, across the track.
        /// </summary>
        public int IndentHeight
        {
            get { return indentHeight; }
            set { indentHeight = value; FitSize(); Invalidate(); }
        }

        public bool ShowTicks
        {
            get { return showTicks; }
            set { showTicks = value; FitSize(); Invalidate(); }
        }

        /// <summary>
        /// Draws the value at the end of the track.
        /// </summary>
        public bool ShowValue
        {
            get { return showValue; }
            set { showValue = value; FitSize(); Invalidate(); }
        }

        /// <summary>
        /// Draws the control's Text at the start of the track.
        /// </summary>
        public bool ShowText
        {
            get { return showText; }
            set { showText = value; FitSize(); Invalidate(); }
        }

        #endregion

        #region Layout

        bool Horizontal
        {
            get { return orientation == Orientation.Horizontal; }
        }

        /// <summary>
        /// Tracker length along the track and its thickness across it.
        /// </summary>
        int TrackerAlong
        {
            get { return Horizontal ? trackerSize.Width : trackerSize.Height; }
        }

        int TrackerAcross
        {
            get { return Horizontal ? trackerSize.Height : trackerSize.Width; }
        }

        int Length
        {
            get { return Horizontal ? Width : Height; }
        }

        /// <summary>
        /// Room at each end of the track for the text and value read-outs.
        /// </summary>
        int LabelRoom(bool start)
        {
            string s = start ? (showText ? Text : null) : (showValue ? maximum.ToString() : null);
            if (string.IsNullOrEmpty(s))
                return 0;
            Size sz = TextRenderer.MeasureText(s, Font);
            return (Horizontal ? sz.Width : sz.Height) + 2;
        }

        int TrackStart
        {
            get { return LabelRoom(true) + TrackerAlong / 2; }
        }

        int TrackEnd
        {
            get { return Length - LabelRoom(false) - TrackerAlong / 2 - 1; }
        }

        int PositionOf(int v)
        {
            if (maximum == minimum)
                return TrackStart;
            return TrackStart + (int)((long)(TrackEnd - TrackStart) * (v - minimum) / (maximum - minimum));
        }

        int ValueAt(int position)
        {
            int span = TrackEnd - TrackStart;
            if (span <= 0)
                return minimum;
            double fraction = (double)(position - TrackStart) / span;
            if (!Horizontal)
                fraction = 1.0 - fraction;
            return minimum + (int)Math.Round(fraction * (maximum - minimum));
        }

        void FitSize()
        {
            if (!autoSize1)
                return;
            int across = indentHeight + TrackerAcross + (showTicks ? 6 : 0) + 2;
            if (Horizontal)
                Height = across;
            else
                Width = across;
        }

        #endregion

        #region Mouse

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                dragging = true;
                Capture = true;
                Value = ValueAt(Horizontal ? e.X : e.Y);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragging)
                Value = ValueAt(Horizontal ? e.X : e.Y);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            dragging = false;
            Capture = false;
        }

        #endregion

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            int centre = indentHeight + TrackerAcross / 2;
            int start = TrackStart;
            int end = TrackEnd;

            // The track; a vertical bar has its minimum at the bottom.
            if (Horizontal)
                g.DrawLine(SystemPens.ControlDark, start, centre, end, centre);
            else
                g.DrawLine(SystemPens.ControlDark, centre, start, centre, end);

            if (showTicks && maximum > minimum)
            {
                int step = Math.Max(1, (maximum - minimum) / 10);
                for (int v = minimum; v <= maximum; v += step)
                {
                    int p = Horizontal ? PositionOf(v) : start + end - PositionOf(v);
                    int t0 = indentHeight + TrackerAcross + 1;
                    if (Horizontal)
                        g.DrawLine(SystemPens.ControlText, p, t0, p, t0 + 4);
                    else
                        g.DrawLine(SystemPens.ControlText, t0, p, t0 + 4, p);
                }
            }

            int pos = Horizontal ? PositionOf(value) : start + end - PositionOf(value);
            Rectangle tracker = Horizontal
                ? new Rectangle(pos - TrackerAlong / 2, indentHeight, TrackerAlong, TrackerAcross)
                : new Rectangle(indentHeight, pos - TrackerAlong / 2, TrackerAcross, TrackerAlong);
            g.FillRectangle(Enabled ? SystemBrushes.Highlight : SystemBrushes.ControlDark, tracker);
            g.DrawRectangle(SystemPens.ControlDarkDark, tracker);

            TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter;
            if (showText && !string.IsNullOrEmpty(Text))
            {
                Rectangle r = Horizontal ? new Rectangle(0, 0, LabelRoom(true), Height) : new Rectangle(0, 0, Width, LabelRoom(true));
                TextRenderer.DrawText(g, Text, Font, r, ForeColor, flags);
            }
            if (showValue)
            {
                int room = LabelRoom(false);
                Rectangle r = Horizontal ? new Rectangle(Width - room, 0, room, Height) : new Rectangle(0, Height - room, Width, room);
                TextRenderer.DrawText(g, value.ToString(), Font, r, ForeColor, flags | TextFormatFlags.Right);
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }
    }
}
