/*
 * Settings panel for one map site: its name, a color from a fixed palette, a bearing line width,
 * and a marker size whose choices depend on the source type. The combo boxes are owner-drawn, so
 * each entry is painted as a sample in the current color, and a color change repaints the width
 * and size boxes. The size table must be filled before SourceType is set, and SourceType must be
 * set before SelectedSize, because the size setter reads the current type's sizes.
 */
using static SolmeRix.Collectors.GeoSource;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SolmeRix
{
    class SourceDisplayControl : UserControl
    {
        /// <summary>
        /// Starts at the enum's default value, which the parameterless constructor passes back
        /// through SourceType to fill the size list.
        /// </summary>
        GeoSourceType sourceType;

        /// <summary>
        /// Holds four size strings per source type in ascending order; the SelectedSize setter
        /// reads indexes 0 to 3 and relies on that order.
        /// </summary>
        Dictionary<GeoSourceType, string[]> sourceSizes = new Dictionary<GeoSourceType, string[]>();

        private IContainer components;
        private Label label14;
        private ComboBox sizeComboBox;
        private Label label13;
        private ComboBox lineWidthBox;
        private Label label12;
        private ComboBox siteColorBox;
        private Label label1;
        private Label label2;
        private TextBox siteNameTextBox;

        public GeoSourceType SourceType
        {
            get { return sourceType; }
            // Looks the type up in sourceSizes, so the table must already hold it; rebuilding the
            // size list drops the current size selection.
            set {
                sourceType = value;
                sizeComboBox.Items.Clear();
                sizeComboBox.Items.AddRange(sourceSizes[value]);
            }
        }

        public string SiteName
        {
            get { return siteNameTextBox.Text; }
            set { siteNameTextBox.Text = value; }
        }

        public SourceDisplayControl()
        {
            InitializeComponent();
            // Replaces the designer's string items with Color values; it must run before any
            // selection, because the draw handler and SelectedColor cast each item to Color.
            InitializeColorBox();
            InitializeSizeBox();
            // Fills the size box with the default type's sizes, so index 0 exists.
            SourceType = sourceType;
            siteColorBox.SelectedIndex = 0;
            lineWidthBox.SelectedIndex = 0;
            sizeComboBox.SelectedIndex = 0;
        }

        private void InitializeSizeBox()
        {
            sourceSizes.Add(GeoSourceType.FIXED, new string[] { "12", "15", "18", "21" });
            sourceSizes.Add(GeoSourceType.MOBILE, new string[] { "17", "21", "25", "29" });
            sourceSizes.Add(GeoSourceType.SAVED_MOBILE, new string[] { "17", "21", "25", "29" });
            sourceSizes.Add(GeoSourceType.BEACON, new string[] { "17", "21", "25", "29" });
            sourceSizes.Add(GeoSourceType.VIRTUAL, new string[] { "12", "15", "18", "21" });
        }

        private void InitializeColorBox()
        {
            Color[] cc = ColorEx.DefaultColors;
            siteColorBox.Items.Clear();
            foreach (Color c in cc)
                siteColorBox.Items.Add(c);
        }

        /// <summary>
        /// Uses the same setup order as the parameterless constructor; SourceType comes before
        /// SelectedSize so that the size snaps to the right type's sizes.
        /// </summary>
        public SourceDisplayControl(SourceData sData)
        {
            InitializeComponent();
            InitializeColorBox();
            InitializeSizeBox();
            SourceType = sData.GeoSourceData.SourceType;
 
            SelectedColor = sData.Color;
            SelectedLineWidth = sData.BearingLineWidth;
            SelectedSize = sData.Size;
            SiteName = sData.GeoSourceData.Name;
        }

        /// <summary>
        /// Color of site.
        /// </summary>
        public Color SelectedColor
        {
            get { return (Color)siteColorBox.SelectedItem; }
            set 
            {
                // Matches by ARGB value rather than Color equality, so a named color and an
                // unnamed one with the same components match. Black is chosen only when the box
                // still has no selection after the loop; otherwise the existing selection stays.
                foreach(Color c in siteColorBox.Items)
                {
                    if (c.ToArgb() == value.ToArgb())
                        siteColorBox.SelectedItem = c;
                }
                if (siteColorBox.SelectedItem == null)
                    siteColorBox.SelectedItem = Color.Black;
            }
        }

        public int SelectedLineWidth
        {
            get { return Convert.ToInt32(lineWidthBox.SelectedItem); }
            // Snaps to the listed widths 1, 2, 4, 6 and 8: 0 becomes 1, 3, 5 and 7 round up to the
            // next listed width, and anything above 8 becomes 8.
            set {
                if (value == 1 || value == 2 || value == 4 || value == 6 || value == 8)
                    lineWidthBox.SelectedItem = value.ToString();
                else if (value <= 0 || value == 3 || value == 5 || value == 7)
                    lineWidthBox.SelectedItem = (value+1).ToString();
                else
                    lineWidthBox.SelectedItem = (8).ToString();
            }
        }

        /// <summary>
        /// Size of the site marker.
        /// </summary>
        public int SelectedSize
        {
            get
            {
                return Convert.ToInt32(sizeComboBox.SelectedItem.ToString());
            }
            set
            {
                int[] actualSizes = new int[sourceSizes[sourceType].Length];
                for (int i = 0; i < sourceSizes[sourceType].Length; ++i)
                    actualSizes[i] = int.Parse(sourceSizes[sourceType][i]);
                
                // An exact size is selected directly; otherwise the first size greater than the
                // value is chosen, capped at the last. For FIXED, 16 passes 12 and 15 and picks
                // index 2 (18), and 30 picks index 3 (21).
                if (value == actualSizes[0] || value == actualSizes[1] || value == actualSizes[2] || value == actualSizes[3])
                    sizeComboBox.SelectedItem = value.ToString();
                else if (value < actualSizes[0])
                    sizeComboBox.SelectedIndex = 0;
                else if (value < actualSizes[1])
                    sizeComboBox.SelectedIndex = 1;
                else if (value < actualSizes[2])
                    sizeComboBox.SelectedIndex = 2;
                else
                    sizeComboBox.SelectedIndex = 3;
            }
        }
 

        /// <summary>
        /// Picture for your color items.
        /// </summary>  
        private void siteColorBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            Color c = (Color)siteColorBox.Items[e.Index];
            // The background fills the whole item, and the 2-pixel inset leaves it showing as a
            // border around the swatch.
            Rectangle r = FillSiteBackground(c, e); 
            r.Inflate(-2, -2);
            SolidBrush sb = new SolidBrush(c);
            e.Graphics.FillRectangle(sb, r);
            sb.Dispose();

        }

        private Rectangle FillSiteBackground(Color c, DrawItemEventArgs e)
        {
            // Get the bounds for the whole item.
            Rectangle r = e.Bounds;
            // Draw the background once for each ComboBox item.

            Color selectedColor = Color.White;
            // Each RGB channel is inverted for the selected highlight, so red (255, 0, 0) is
            // framed in (0, 255, 255); unselected items get white.
            Color unselectedColor = Color.FromArgb(~c.R & 255, ~c.G & 255, ~c.B & 255);

            if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
                selectedColor = unselectedColor;

            e.Graphics.FillRectangle(new SolidBrush(selectedColor), r);
            return r;    
        } 


        /// <summary>
        /// Picture for site width items.
        /// </summary>  
        private void lineWidthBox_DrawItem(object sender,System.Windows.Forms.DrawItemEventArgs e)
        {
            if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
            {
                Color unselectedColor = Color.FromArgb(~SelectedColor.R & 255, ~SelectedColor.G & 255, ~SelectedColor.B & 255);
                e.Graphics.FillRectangle(new SolidBrush(unselectedColor),e.Bounds);
            }
            else
                e.Graphics.FillRectangle(Brushes.White,e.Bounds);
            // Each item string is the pen width, so the sample is a horizontal line across the
            // item's vertical middle at that thickness.
            Point p1 = new Point(e.Bounds.Left, (e.Bounds.Bottom + e.Bounds.Top) / 2);
            Point p2 = new Point(e.Bounds.Right, (e.Bounds.Bottom + e.Bounds.Top) / 2);
            Pen pn = new Pen(SelectedColor, Convert.ToInt32(lineWidthBox.Items[e.Index]));
            e.Graphics.DrawLine(pn,p1,p2);
            pn.Dispose();
        }

        /// <summary>
        /// Item height for size items.
        /// </summary>  
        private void sizeComboBox_MeasureItem(object sender,System.Windows.Forms.MeasureItemEventArgs e)
        {
            // Items only grow: a marker that doesn't fit within a 3-pixel margin gets its size
            // plus 4. With an item height of 25, size 29 exceeds 22 and gives 33, while 21 keeps
            // 25.
            int size = Convert.ToInt32(sizeComboBox.Items[e.Index]);
            if (size > e.ItemHeight - 3)
            {
                e.ItemHeight = size + 4;
                e.ItemWidth = size + 4;
            }
        }

        /// <summary>
        /// Picture for the source items
        /// </summary>
        private void sizeComboBox_DrawItem(object sender, System.Windows.Forms.DrawItemEventArgs e)
        {
            // Draw requests can arrive with index -1 when there is no item to paint, so those are
            // skipped.
            if (e.Index >= 0)
            {
                if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
                {
                    Color c = Color.FromArgb(~SelectedColor.R & 255, ~SelectedColor.G & 255, ~SelectedColor.B & 255);
                    e.Graphics.FillRectangle(new SolidBrush(c),e.Bounds);
                }
                else
                    e.Graphics.FillRectangle(Brushes.White,e.Bounds);

                int size = Convert.ToInt32(sizeComboBox.Items[e.Index]);
                SolidBrush fillBrush = new SolidBrush(SelectedColor);
                // x and y are the top-left corner that centers a size-by-size marker; with bounds
                // 0 to 33 and size 29, y is 16 - 14 = 2.
                int y = (e.Bounds.Top + e.Bounds.Bottom) / 2 - size / 2;
                int x = (e.Bounds.Left + e.Bounds.Right) / 2 - size / 2;
                // FIXED draws a square and MOBILE an arrow whose vertices are shifted by the same
                // corner; other types match no case and show only the background.
                switch (sourceType)
                {
                    case GeoSourceType.FIXED:
                        Rectangle rect = new Rectangle(x, y, size, size);
                        e.Graphics.FillRectangle(fillBrush, rect);
                        break;
                    case GeoSourceType.MOBILE:
                        Point[] vertices = Utilities.GetVerticesOfArrow(size, 45.0);
                        for (int i = 0; i < vertices.Length; ++i)
                        {
                            vertices[i].X += x;
                            vertices[i].Y += y;
                        }
                        e.Graphics.FillPolygon(fillBrush, vertices);
                        break;
                }
                fillBrush.Dispose();
            }
        }

        /// <summary>
        /// Notification that the user has selected a new color.
        /// </summary>
        private void siteColorBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Both boxes paint their samples in SelectedColor, so they must repaint when the color
            // changes.
            lineWidthBox.Invalidate();
            sizeComboBox.Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The line width label and box are hidden here, though SelectedLineWidth still reads and
        /// sets the box, and the color items placed here are replaced by InitializeColorBox.
        /// </summary>
        private void InitializeComponent()
        {
            this.label14 = new System.Windows.Forms.Label();
            this.sizeComboBox = new System.Windows.Forms.ComboBox();
            this.label13 = new System.Windows.Forms.Label();
            this.lineWidthBox = new System.Windows.Forms.ComboBox();
            this.label12 = new System.Windows.Forms.Label();
            this.siteColorBox = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.siteNameTextBox = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(166, 60);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(27, 13);
            this.label14.TabIndex = 35;
            this.label14.Text = "Size";
            // 
            // sizeComboBox
            // 
            this.sizeComboBox.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawVariable;
            this.sizeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.sizeComboBox.FormattingEnabled = true;
            this.sizeComboBox.ItemHeight = 25;
            this.sizeComboBox.Location = new System.Drawing.Point(150, 74);
            this.sizeComboBox.Name = "sizeComboBox";
            this.sizeComboBox.Size = new System.Drawing.Size(60, 31);
            this.sizeComboBox.TabIndex = 30;
            this.sizeComboBox.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.sizeComboBox_DrawItem);
            this.sizeComboBox.MeasureItem += new System.Windows.Forms.MeasureItemEventHandler(this.sizeComboBox_MeasureItem);
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(-13, 58);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(58, 13);
            this.label13.TabIndex = 34;
            this.label13.Text = "Line Width";
            this.label13.Visible = false;
            // 
            // lineWidthBox
            // 
            this.lineWidthBox.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.lineWidthBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.lineWidthBox.FormattingEnabled = true;
            this.lineWidthBox.Items.AddRange(new object[] {
            "1",
            "2",
            "4",
            "6",
            "8"});
            this.lineWidthBox.Location = new System.Drawing.Point(-10, 74);
            this.lineWidthBox.Name = "lineWidthBox";
            this.lineWidthBox.Size = new System.Drawing.Size(60, 21);
            this.lineWidthBox.TabIndex = 32;
            this.lineWidthBox.Visible = false;
            this.lineWidthBox.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.lineWidthBox_DrawItem);
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(69, 60);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(31, 13);
            this.label12.TabIndex = 33;
            this.label12.Text = "Color";
            // 
            // siteColorBox
            // 
            this.siteColorBox.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.siteColorBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.siteColorBox.FormattingEnabled = true;
            this.siteColorBox.Items.AddRange(new object[] {
            "Black",
            "Red",
            "Blue",
            "Green"});
            this.siteColorBox.Location = new System.Drawing.Point(56, 74);
            this.siteColorBox.Name = "siteColorBox";
            this.siteColorBox.Size = new System.Drawing.Size(56, 21);
            this.siteColorBox.TabIndex = 31;
            this.siteColorBox.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.siteColorBox_DrawItem);
            this.siteColorBox.SelectedIndexChanged += new System.EventHandler(this.siteColorBox_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(70, 37);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(124, 13);
            this.label1.TabIndex = 36;
            this.label1.Text = "Select site color and size";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(25, 12);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(56, 13);
            this.label2.TabIndex = 37;
            this.label2.Text = "Site Name";
            // 
            // siteNameTextBox
            // 
            this.siteNameTextBox.Location = new System.Drawing.Point(87, 10);
            this.siteNameTextBox.Name = "siteNameTextBox";
            this.siteNameTextBox.Size = new System.Drawing.Size(144, 20);
            this.siteNameTextBox.TabIndex = 38;
            this.siteNameTextBox.Text = "Untitiled";
            // 
            // SourceDisplayControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.siteNameTextBox);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label14);
            this.Controls.Add(this.sizeComboBox);
            this.Controls.Add(this.label13);
            this.Controls.Add(this.lineWidthBox);
            this.Controls.Add(this.label12);
            this.Controls.Add(this.siteColorBox);
            this.Name = "SourceDisplayControl";
            this.Size = new System.Drawing.Size(283, 114);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
