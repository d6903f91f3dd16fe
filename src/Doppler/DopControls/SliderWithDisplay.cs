using System;
using System.Drawing;
using System.Windows.Forms;

namespace Doppler.DopControls
{
    /// <summary>
    /// A vertical slider with a read-out of its value above it. ValueDoneChanging is raised once
    /// a change is finished: at the end of a drag (not for each step on the way), or at once when
    /// Value is set by code.
    /// </summary>
    public class SliderWithDisplay : Control
    {
        const int TrackerHeight = 8;

        int minimum;
        int maximum = 100;
        int value;
        bool dragging;
        int valueAtDragStart;

        public SliderWithDisplay()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            Size = new Size(30, 80);
        }

        /// <summary>
        /// Raised once when a change of Value is finished.
        /// </summary>
        public event EventHandler ValueDoneChanging;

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
                Value = this.value;
                Invalidate();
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
                Value = this.value;
                Invalidate();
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
                if (SetValue(value) && !dragging)
                    OnValueDoneChanging(EventArgs.Empty);
            }
        }

        bool SetValue(int newValue)
        {
            newValue = Math.Max(minimum, Math.Min(maximum, newValue));
            if (newValue == value)
                return false;
            value = newValue;
            Invalidate();
            return true;
        }

        protected virtual void OnValueDoneChanging(EventArgs e)
        {
            if (ValueDoneChanging != null)
                ValueDoneChanging(this, e);
        }

        #region Layout

        int DisplayHeight
        {
            get { return Font.Height + 4; }
        }

        int TrackTop
        {
            get { return DisplayHeight + TrackerHeight / 2; }
        }

        int TrackBottom
        {
            get { return Height - TrackerHeight / 2 - 1; }
        }

        /// <summary>
        /// The minimum is at the bottom of the track, the maximum at the top.
        /// </summary>
        int PositionOf(int v)
        {
            if (maximum == minimum)
                return TrackBottom;
            return TrackBottom - (int)((long)(TrackBottom - TrackTop) * (v - minimum) / (maximum - minimum));
        }

        int ValueAt(int y)
        {
            int span = TrackBottom - TrackTop;
            if (span <= 0)
                return minimum;
            return minimum + (int)Math.Round((double)(TrackBottom - y) / span * (maximum - minimum));
        }

        #endregion

        #region Mouse

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left && e.Y >= DisplayHeight)
            {
                dragging = true;
                valueAtDragStart = value;
                Capture = true;
                SetValue(ValueAt(e.Y));
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragging)
                SetValue(ValueAt(e.Y));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (dragging)
            {
                dragging = false;
                Capture = false;
                if (value != valueAtDragStart)
                    OnValueDoneChanging(EventArgs.Empty);
            }
        }

        #endregion

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;

            Rectangle display = new Rectangle(0, 0, Width - 1, DisplayHeight - 2);
            g.FillRectangle(SystemBrushes.Window, display);
            g.DrawRectangle(SystemPens.ControlDark, display);
            TextRenderer.DrawText(g, value.ToString(), Font, display, SystemColors.WindowText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            int centre = Width / 2;
            g.DrawLine(SystemPens.ControlDark, centre, TrackTop, centre, TrackBottom);
            int pos = PositionOf(value);
            Rectangle tracker = new Rectangle(2, pos - TrackerHeight / 2, Width - 5, TrackerHeight);
            g.FillRectangle(Enabled ? SystemBrushes.Highlight : SystemBrushes.ControlDark, tracker);
            g.DrawRectangle(SystemPens.ControlDarkDark, tracker);
        }
    }
}
