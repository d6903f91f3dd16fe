using System;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.ComponentModel.Design;

namespace SolmeRix
{
    // A base class for a grid of items. Each tooltip within the grid is rectangle
    // the size of which is specified by RowHeight and ColWidth. The grid has NRows
    // rows and NCols columns. The highlighted rectangles stores the rectanle which has the mouse pointer over it.
    // the selected rectangle stores the rectangle which has been pressed.

    [DesignerCategory("code")]
    [ToolStripItemDesignerAvailability(ToolStripItemDesignerAvailability.ContextMenuStrip)]
    public class ToolStripGridItem : ToolStripItem
    {
        // the rectangles for the colors
        protected Rectangle[] gridRectangles;

        // the highlighted rectangle
        protected int highlightedRectangle;

        // the selected rectangle
        protected int selectedRectangle;

        // the rectangle containing the text
        protected RectangleF? textRect = null;
       
        // toggle: if the text rectangle is highlighted
        protected bool textRectHighlighted = false;

        // number of rows in the grid
        private int nRows = 3;

        // number of cols in the grid
        private int nCols = 6;

        // the row/col height/width in pixels
        private int rowHeight = 16;
        private int colWidth = 16;

        // the text string that appears after the list of rectangles
        private string textString;

        // container for stuff
        private IContainer components;

        // constructor; initialize the grid rectangles.
        public ToolStripGridItem() {
            InitializeComponent();
            AutoSize = false;
            Height = rowHeight * nRows;
            Width = colWidth * nCols;
            BackColor = Color.LightBlue;

            GenerateRectangles();
        }

        // returns the default size
        protected override Size DefaultSize
        {
            get
            {
                return new Size(nCols * colWidth, nRows * rowHeight);
            }
        }

        // generates a list of rectangles
        protected virtual void GenerateRectangles()
        {
            // Rebuilt whenever rows, columns or cell size change; cells are stored row by row,
            // index i*nCols+j.
            gridRectangles = new Rectangle[nRows * nCols];

            Rectangle r = new Rectangle(0, 0, colWidth, rowHeight);

            for (int i = 0; i < nRows; i++ )
            {
                for (int j = 0; j < nCols; j++ )
                {
                    gridRectangles[i * nCols + j] = r;
                    r.Offset(colWidth, 0);
                }
                // Returns to column 0 and moves down one row.
                r.Offset(-r.Left, rowHeight);
            }
            // A highlight past the end of a grid that shrank goes back to the first cell.
            if (highlightedRectangle >= gridRectangles.Length)
            {
                highlightedRectangle = 0;
            }
            
            // Adds 20 pixels under the grid for the text line; callers set Height just before
            // this, so the extra space is not added twice.
            Height += 20;
            MakeTextRect();
            
        }

        // Make textRect according to the size of the Control and the contents of textString
        protected virtual void MakeTextRect()
        {
            if (!string.IsNullOrEmpty(textString))
            {
                // Text line occupies the bottom 16 pixels, inside the 20 added in
                // GenerateRectangles.
                textRect = new Rectangle(0, (Height)-16, this.Width, 16);
            }
        }

        // get/set the text string
        public string TextString
        {
            get
            {
                return textString;
            }

            set
            {
                textString = value;
                MakeTextRect();
            }
        }
 
        // event to handle control rendering
        protected override void OnPaint(PaintEventArgs pe)
        {
            int n = 0;

            foreach (Rectangle r in gridRectangles)
            {
                // Highlighted cell gets a dashed outline one pixel in, and the cell is shrunk to
                // the same inset as the others.
                if (n == highlightedRectangle)
                {
                    Pen pen = new Pen(Color.Black);
                    pen.DashStyle = DashStyle.Dash;
                    r.Inflate(-1, -1);
                    pe.Graphics.DrawRectangle(pen, r);
                    pen.Dispose();
                    r.Inflate(-1, -1);
                }
                else
                {
                    r.Inflate(-2, -2);
                }

                // Dark top and left, light bottom and right give each cell a sunken look.
                pe.Graphics.DrawLine(Pens.Black, new Point(r.Left, r.Top), new Point(r.Right, r.Top));
                pe.Graphics.DrawLine(Pens.White, new Point(r.Right, r.Top), new Point(r.Right, r.Bottom));
                pe.Graphics.DrawLine(Pens.White, new Point(r.Right, r.Bottom), new Point(r.Left, r.Bottom));
                pe.Graphics.DrawLine(Pens.Black, new Point(r.Left, r.Bottom-1), new Point(r.Left, r.Top));

                n++;
            }

            if (textRect.HasValue)
            {
                if (textRectHighlighted)
                {
                    pe.Graphics.FillRectangle(new SolidBrush(SystemColors.GradientActiveCaption), textRect.Value);
                }

                // Text is drawn inside textRect only when TextString was ever non-empty.
                pe.Graphics.DrawString(textString, new Font(@"Tahoma", 8.25f), Brushes.Black, textRect.Value);
            }

            base.OnPaint(pe);
        }

        // event to handle when pointer moves inside control
        protected override void OnMouseMove(MouseEventArgs mea)
        {
            int n = 0;

            foreach (Rectangle r in gridRectangles)
            {
                if (r.Contains(mea.Location))
                {
                    // Repaints the old highlight so its dashed outline is cleared;
                    // highlightedRectangle must be a valid index here.
                    this.Invalidate(gridRectangles[highlightedRectangle]);
                    highlightedRectangle = n;
                    this.Invalidate(r);
                    break;
                }

                n++;
            }

            if (textRect.HasValue)
            {
                // Rechecked on every move so leaving the text line clears its highlight.
                textRectHighlighted = textRect.Value.Contains(mea.Location);
                Invalidate(Rectangle.Truncate(textRect.Value));
            }

            base.OnMouseMove(mea);
        }

        // event to handle when item is pressed
        protected override void OnClick(EventArgs e)
        {
            // Selection follows the last hovered cell, even if the pointer has left the grid
            // since.
            selectedRectangle = highlightedRectangle;
            base.OnClick(e);
        }

        // get/set number of rows
        protected virtual int NRows
        {
            get
            {
                return nRows;
            }

            set
            {
                // don't allow 0 rows
                if (value < 1){
                    // Values below 1 are clamped to 1.
                    nRows = 1;
                } else {
                    nRows = value;
                }
            
                // Height is reset before GenerateRectangles adds the text line space.
                Height = nRows * rowHeight;
                GenerateRectangles();
            }
        }

        // get/set number of columns
        protected virtual int NCols
        {
            get
            {
                return nCols;
            }

            set
            {
                // don't allow 0 cols
                if (value < 1){
                    nCols = 1;
                } else {
                    nCols = value;
                }
           
                // Width follows columns; Height is reset before GenerateRectangles adds the text
                // line space, and rectangles are rebuilt for the new layout.
                Width = nCols * colWidth;
                Height = nRows * rowHeight;
                GenerateRectangles();
            }
        }

        // get/set row height
        protected virtual int RowHeight
        {
            get
            {
                return rowHeight;
            }

            set
            {
                rowHeight = value;
                Height = rowHeight * nRows;
                GenerateRectangles();
            }
        }

        // get/set col width
        protected int ColWidth
        {
            get
            {
                return colWidth;
            }

            set
            {
                colWidth = value;
                Width = colWidth * nCols;
                Height = rowHeight * nRows;
                GenerateRectangles();
            }
        }

        // dispose of the components
        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (components != null) {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        
        // IContainer component
        private void InitializeComponent(){
            this.components = new System.ComponentModel.Container();
        }
    }
}
