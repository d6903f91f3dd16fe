/*
 * Draws toolbar and menu items as filled symbols whose pixel size is parsed from each item's Text,
 * so an item with text "12" shows a 12-pixel shape instead of words. SizeRenderer sizes every item
 * to the same width and paints a plain square; the derived renderers override OnRenderItemText to
 * draw other shapes: a circle, an arrowhead, a diamond, a line, or a square or circle with a
 * letter on it. Item text must be numeric, since a non-numeric string makes the integer conversion
 * throw when the strip is initialized or painted.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace SolmeRix
{
    // Rendering code for a toolbar with bitmaps that have a predefined size.

    // this renderer draws each item as a symbol whose size is given by the item's text
    internal class SizeRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Holds the value computed by the last Initialize call, and stays 0 until then.
        /// </summary>
        int maxWidth = 0;        // the maximum width of any item in the toolbar
        protected int checkTrayWidth = 0;
        
        // set width of each item
        protected override void InitializeItem(ToolStripItem item) {
            // Gives every item the same width so the symbols line up in one column.
            item.Width = maxWidth;
            base.InitializeItem(item);
        }

        // calculate maximum width of any item in the toolbar
        protected override void Initialize(ToolStrip toolStrip) {
            base.Initialize(toolStrip);
            maxWidth = 0;
            foreach (ToolStripItem item in toolStrip.Items) {
                // The width is the symbol size plus 35 pixels plus the strip's horizontal padding;
                // for example, text "12" with padding 4 gives 51.
                maxWidth = Math.Max(maxWidth, Convert.ToInt32(item.Text) + 35 +toolStrip.Padding.Horizontal);
            }
            toolStrip.Width = maxWidth;
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
          int size = Convert.ToInt32(e.Item.Text);
          // Centres the symbol vertically; an item 22 high with size 12 gives ypos 5. The base
          // method is not called, so the item's text is never drawn as words.
          int ypos = (e.Item.Height - size)/2;
          Rectangle rect = new Rectangle(e.TextRectangle.X, ypos, size, size);
          e.Graphics.FillRectangle(new SolidBrush(e.Item.ForeColor),rect);
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) {
            // Records the check image width before the default check mark is drawn.
            checkTrayWidth = e.ImageRectangle.Width;
            base.OnRenderItemCheck(e);
        }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) {
            // Fills the strip with its BackColor but leaves a 25-pixel band at the left edge
            // unpainted, because the base background painting is skipped.
            Rectangle r = new Rectangle(e.ToolStrip.ClientRectangle.X+0x19, e.ToolStrip.ClientRectangle.Y,
                e.ToolStrip.Width-0x19, e.ToolStrip.Height);
            e.Graphics.FillRectangle(new SolidBrush(e.ToolStrip.BackColor),r);
        }
    }
    
   
    // letter on site indicator
    internal class SizeRendererLetterSite : SizeRenderer {

        /// <summary>
        /// The letter is bold at two thirds of the symbol size, so size 12 gives an 8-point font.
        /// It is centred on the symbol and drawn in the item's BackColor so it stands out against
        /// the ForeColor fill.
        /// </summary>
        protected static void RenderLetter(ToolStripItemTextRenderEventArgs e, string letter) {
            float size = Convert.ToInt32(e.Item.Text);
            Font font = new Font(e.Item.Font.FontFamily, size * (2.0f / 3.0f), FontStyle.Bold);
            SizeF textSize = e.Graphics.MeasureString(letter, font);
            float y = (e.Item.Height / 2) - textSize.Height/2.0f;
            float x = (e.TextRectangle.X + size / 2.0f - textSize.Width / 2.0f); // centering the text...
            e.Graphics.DrawString(letter, font, new SolidBrush(e.Item.BackColor), new PointF(x,y));
            font.Dispose();
        }
    }
    
    // Virtual aircraft position indicator.
    internal class SizeRendererVirtualSite : SizeRendererLetterSite {

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
            // Paints the base square first, so the letter is drawn on top of it.
            base.OnRenderItemText(e);
            RenderLetter(e, "V");
        }
    }
    
    // Beacon site indicator.
    internal class SizeRendererBeaconSite : SizeRendererLetterSite {

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
            int size = Convert.ToInt32(e.Item.Text);
            int ypos = (e.Item.Height - size) / 2;
            Rectangle rect = new Rectangle(e.TextRectangle.X, ypos, size, size);
            // A filled circle replaces the square, and the letter is drawn on top of it.
            e.Graphics.FillEllipse(new SolidBrush(e.Item.ForeColor), rect);
            RenderLetter(e, "B");
        }
    }
    
    
    // Mobile site indicator.
    internal class SizeRendererMobile : SizeRenderer {
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
            int size = Convert.ToInt32(e.Item.Text);
            int ypos = (e.Item.Height - size) / 2;
            Point[] points = new Point[4];
            // With r = size/2 the points form an arrowhead pointing up and right; for size 12 and
            // X = 0 they are (10,2), (6,12), (4,8) and (0,6), each offset by ypos.
            points[0] = new Point(size/2 + (int)((size/2.0) * 0.707) + e.TextRectangle.X, size/2 - (int)((size/2.0) * 0.707) + ypos);
            points[1] = new Point(size/2 + e.TextRectangle.X, size/2 + (int)(size/2.0) + ypos);
            points[2] = new Point(size/2 - (int)((size/4.0) * 0.707) + e.TextRectangle.X, size/2 + (int)((size/4.0) * 0.707) + ypos);
            points[3] = new Point(size/2 - (int)(size/2.0) + e.TextRectangle.X, size/2 + ypos);
            e.Graphics.FillPolygon(new SolidBrush(e.Item.ForeColor), points);
        }
    }
    
    
    // Fixed remote site indicator.
    internal class SizeRendererFixedRemote : SizeRenderer {
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
            int size = Int32.Parse(e.Item.Text);
            int ypos = (e.Item.Height - size) / 2;
            Point[] points = new Point[4];
            // The diamond's left corner sits at the text rectangle's horizontal centre, and its
            // top starts at y 0. For size 10, X 0 and width 40, the corners are (25,0), (30,5),
            // (25,10) and (20,5).
            points[0] = new Point(size/2 + e.TextRectangle.X + e.TextRectangle.Width/2, 0);
            points[1] = new Point(size+e.TextRectangle.X + e.TextRectangle.Width/2, size/2);
            points[2] = new Point(size/2+e.TextRectangle.X + e.TextRectangle.Width/2, size);
            points[3] = new Point(e.TextRectangle.X + e.TextRectangle.Width/2, size/2);
            e.Graphics.FillPolygon(new SolidBrush(e.Item.ForeColor), points);
        }
    }

    // Renderer for "Line Size" toolstrip
    internal class BearingLineWidthRenderer : SizeRenderer {
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
            int size = Convert.ToInt32(e.Item.Text);
            // The parsed size sets the pen thickness, so the line's width shows the chosen value.
            Point pos = new Point(e.TextRectangle.X, (e.TextRectangle.Height+size)/2);
            Point pos2 = new Point(e.TextRectangle.X+e.TextRectangle.X, pos.Y);
            using (Pen pen = new Pen(e.Item.ForeColor, size))
                e.Graphics.DrawLine(pen,pos,pos2);
        }
    }
    
    
    internal class PositionEstimateRenderer : SizeRenderer {

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
          int size = Convert.ToInt32(e.Item.Text);
          int ypos = (e.Item.Height - size)/2;
          Rectangle rect = new Rectangle(e.TextRectangle.X, ypos, size, size);
          // The circle takes the strip's ForeColor rather than the item's ForeColor, so every item
          // is drawn in the same colour.
          e.Graphics.FillEllipse(new SolidBrush(e.ToolStrip.ForeColor), rect);
        }
    }
    
}
