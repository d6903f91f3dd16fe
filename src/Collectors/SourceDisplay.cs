using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Doppler.GeoConversion;
using SolmeRix.Data;

namespace SolmeRix.Collectors
{
    /// <summary>
    /// The marker of one site on the map. It paints the site's symbol in its BackColor at its
    /// Size (both set from the site's SourceData): a square for a fixed site, an arrow turned to
    /// Heading for a mobile one, a lettered square or circle for virtual and beacon sites and a
    /// diamond for a fixed remote site. A selected marker gets a frame, the marker of a disabled
    /// site is dimmed. Its context menu enables or disables the site, asks for the site dialog or
    /// the site's deletion, and sets the site's colour and size.
    /// </summary>
    public class SourceDisplay : Control
    {
        public enum MODE { RealTime, Playback }

        /// <summary>
        /// Alpha of the symbol of a disabled site.
        /// </summary>
        private const int DisabledAlpha = 70;

        /// <summary>
        /// Marker sizes offered for each kind of site, as in the site dialog.
        /// </summary>
        private static readonly int[] SmallSizes = new int[] { 12, 15, 18, 21 };
        private static readonly int[] LargeSizes = new int[] { 17, 21, 25, 29 };

        private GeoSource source;
        private bool selectable;
        private bool selected;
        private GeographicalLocation geoLocation;
        private MODE mode = MODE.RealTime;
        private double heading = -1;

        private ContextMenuStrip markerMenu;
        private ToolStripMenuItem enabledMenuItem;
        private ToolStripMenuItem editMenuItem;
        private ToolStripMenuItem deleteMenuItem;
        private ToolStripSeparator styleSeparator;
        private ToolStripMenuItem colorMenuItem;
        private ToolStripColorGridItem colorGridItem;
        private ToolStripMenuItem sizeMenuItem;

        /// <summary>
        /// Raised after the context menu toggled the site's Enabled.
        /// </summary>
        public event EventHandler SourceDisplayEnableChange;

        /// <summary>
        /// Raised when the user asks to edit the site.
        /// </summary>
        public event EventHandler SiteEditRequired;

        /// <summary>
        /// Raised when the user asks to delete the site.
        /// </summary>
        public event EventHandler DeleteRequested;

        public SourceDisplay(GeoSource source)
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            this.source = source;
            this.heading = source.Heading;
            this.geoLocation = source.GeoLocation;
            Name = source.Name;
            if (SourceData.SourceDictionary.ContainsKey(source.Guid))
            {
                SourceData sd = SourceData.SourceDictionary[source.Guid];
                BackColor = sd.Color;
                Size = new Size(sd.Size, sd.Size);
            }
            InitializeContextMenu();
        }

        #region Properties

        public GeoSource Source
        {
            get { return source; }
            set
            {
                source = value;
                InvalidateMarker();
            }
        }

        /// <summary>
        /// Only a selectable marker can be selected.
        /// </summary>
        public bool Selectable
        {
            get { return selectable; }
            set
            {
                selectable = value;
                if (!selectable)
                {
                    selected = false;
                }
            }
        }

        public bool Selected
        {
            get { return selected; }
            set { selected = value && selectable; }
        }

        public GeographicalLocation GeoLocation
        {
            get { return geoLocation; }
            set { geoLocation = value; }
        }

        public MODE Mode
        {
            get { return mode; }
            set { mode = value; }
        }

        /// <summary>
        /// Heading of a mobile site in degrees clockwise from north; negative when unknown.
        /// </summary>
        public double Heading
        {
            get { return heading; }
            set
            {
                if (heading != value)
                {
                    heading = value;
                    InvalidateMarker();
                }
            }
        }

        #endregion

        #region Painting

        private void InvalidateMarker()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => Invalidate()));
            }
            else
            {
                Invalidate();
            }
        }

        /// <summary>
        /// The parent is painted behind the marker, so only the symbol covers the map.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (Parent == null)
            {
                base.OnPaintBackground(e);
                return;
            }
            GraphicsState state = e.Graphics.Save();
            e.Graphics.TranslateTransform(-Left, -Top);
            using (PaintEventArgs pe = new PaintEventArgs(e.Graphics, new Rectangle(Left, Top, Width, Height)))
            {
                InvokePaintBackground(Parent, pe);
                InvokePaint(Parent, pe);
            }
            e.Graphics.Restore(state);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int size = Math.Min(Width, Height);
            Color color = BackColor;
            if (source != null && !source.Enabled)
            {
                color = Color.FromArgb(DisabledAlpha, color);
            }
            using (SolidBrush brush = new SolidBrush(color))
            {
                switch (source == null ? GeoSource.GeoSourceType.FIXED : source.Type)
                {
                    case GeoSource.GeoSourceType.MOBILE:
                    case GeoSource.GeoSourceType.SAVED_MOBILE:
                    case GeoSource.GeoSourceType.PLAYBACK_SAVED_MOBILE:
                    case GeoSource.GeoSourceType.REMOTE_MOBILE:
                        g.FillPolygon(brush, Utilities.GetVerticesOfArrow(size, heading < 0 ? 0 : heading));
                        break;
                    case GeoSource.GeoSourceType.VIRTUAL:
                        g.FillRectangle(brush, 0, 0, size, size);
                        DrawLetter(g, "V", size);
                        break;
                    case GeoSource.GeoSourceType.BEACON:
                        g.FillEllipse(brush, 0, 0, size - 1, size - 1);
                        DrawLetter(g, "B", size);
                        break;
                    case GeoSource.GeoSourceType.REMOTE_FIXED:
                        g.FillPolygon(brush, new Point[] { new Point(size / 2, 0), new Point(size, size / 2),
                                                           new Point(size / 2, size), new Point(0, size / 2) });
                        break;
                    default:
                        g.FillRectangle(brush, 0, 0, size, size);
                        break;
                }
            }
            if (selected)
            {
                using (Pen pen = new Pen(ColorEx.GetInverseColor(BackColor)))
                {
                    pen.DashStyle = DashStyle.Dash;
                    g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
                }
            }
            base.OnPaint(e);
        }

        /// <summary>
        /// The letter is two thirds of the symbol high, centred, in the colour inverse to the
        /// symbol's.
        /// </summary>
        private void DrawLetter(Graphics g, string letter, int size)
        {
            using (Font font = new Font(Font.FontFamily, Math.Max(1.0f, size * (2.0f / 3.0f)), FontStyle.Bold, GraphicsUnit.Pixel))
            using (SolidBrush brush = new SolidBrush(ColorEx.GetInverseColor(BackColor)))
            {
                SizeF textSize = g.MeasureString(letter, font);
                g.DrawString(letter, font, brush, (size - textSize.Width) / 2.0f, (size - textSize.Height) / 2.0f);
            }
        }

        #endregion

        #region Context menu

        private void InitializeContextMenu()
        {
            markerMenu = new ContextMenuStrip();
            enabledMenuItem = new ToolStripMenuItem("Enabled");
            enabledMenuItem.Click += enabledMenuItem_Click;
            editMenuItem = new ToolStripMenuItem("Edit...");
            editMenuItem.Click += editMenuItem_Click;
            deleteMenuItem = new ToolStripMenuItem("Delete");
            deleteMenuItem.Click += deleteMenuItem_Click;
            styleSeparator = new ToolStripSeparator();
            colorGridItem = new ToolStripColorGridItem();
            colorGridItem.Click += colorGridItem_Click;
            colorMenuItem = new ToolStripMenuItem("Color");
            colorMenuItem.DropDownItems.Add(colorGridItem);
            sizeMenuItem = new ToolStripMenuItem("Size");
            markerMenu.Items.AddRange(new ToolStripItem[] { enabledMenuItem, editMenuItem, deleteMenuItem,
                                                            styleSeparator, colorMenuItem, sizeMenuItem });
            markerMenu.Opening += markerMenu_Opening;
            ContextMenuStrip = markerMenu;
        }

        /// <summary>
        /// Edit needs a site with DF and receiver; colour and size are offered for a real-time site
        /// with settings, since SourceBucket.UpdateSource applies them to the real-time bucket.
        /// </summary>
        private void markerMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            enabledMenuItem.Checked = source.Enabled;
            editMenuItem.Visible = mode == MODE.RealTime && source is GeoSourceWithDFandRX;
            bool styleable = mode == MODE.RealTime && SourceData.SourceDictionary.ContainsKey(source.Guid) &&
                             SourceBucket.RealTimeSourceBucket.SourceList.Contains(source);
            styleSeparator.Visible = styleable;
            colorMenuItem.Visible = styleable;
            sizeMenuItem.Visible = styleable;
            if (styleable)
            {
                SourceData sd = SourceData.SourceDictionary[source.Guid];
                colorGridItem.SelectedColor = sd.Color;
                FillSizeItems(sd);
            }
        }

        /// <summary>
        /// One item per marker size of the site's kind, drawn by that kind's size renderer in the
        /// site's colour; the current size is checked.
        /// </summary>
        private void FillSizeItems(SourceData sd)
        {
            SizeRenderer renderer;
            int[] sizes = LargeSizes;
            switch (source.Type)
            {
                case GeoSource.GeoSourceType.FIXED:
                    renderer = new SizeRenderer();
                    sizes = SmallSizes;
                    break;
                case GeoSource.GeoSourceType.VIRTUAL:
                    renderer = new SizeRendererVirtualSite();
                    sizes = SmallSizes;
                    break;
                case GeoSource.GeoSourceType.BEACON:
                    renderer = new SizeRendererBeaconSite();
                    break;
                case GeoSource.GeoSourceType.REMOTE_FIXED:
                    renderer = new SizeRendererFixedRemote();
                    break;
                default:
                    renderer = new SizeRendererMobile();
                    break;
            }
            sizeMenuItem.DropDownItems.Clear();
            foreach (int size in sizes)
            {
                ToolStripMenuItem item = new ToolStripMenuItem(size.ToString());
                item.ForeColor = sd.Color;
                item.Checked = size == sd.Size;
                item.Click += sizeItem_Click;
                sizeMenuItem.DropDownItems.Add(item);
            }
            sizeMenuItem.DropDown.Renderer = renderer;
        }

        private void enabledMenuItem_Click(object sender, EventArgs e)
        {
            source.Enabled = !source.Enabled;
            enabledMenuItem.Checked = source.Enabled;
            Invalidate();
            if (SourceDisplayEnableChange != null)
            {
                SourceDisplayEnableChange(this, new EventArgs());
            }
        }

        private void editMenuItem_Click(object sender, EventArgs e)
        {
            if (SiteEditRequired != null)
            {
                SiteEditRequired(this, new EventArgs());
            }
        }

        private void deleteMenuItem_Click(object sender, EventArgs e)
        {
            if (DeleteRequested != null)
            {
                DeleteRequested(this, new EventArgs());
            }
        }

        private void colorGridItem_Click(object sender, EventArgs e)
        {
            SourceData.SourceDictionary[source.Guid].Color = colorGridItem.SelectedColor;
            SourceBucket.UpdateSource(source);
            markerMenu.Close();
        }

        private void sizeItem_Click(object sender, EventArgs e)
        {
            SourceData.SourceDictionary[source.Guid].Size = int.Parse(((ToolStripItem)sender).Text);
            SourceBucket.UpdateSource(source);
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && markerMenu != null)
            {
                markerMenu.Dispose();
                markerMenu = null;
            }
            base.Dispose(disposing);
        }
    }
}
