using System;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.ComponentModel;
using System.ComponentModel.Design;
using Doppler.DopControls;

namespace SolmeRix {
    // Implements a grid of colors, that can be selected and returned as the color value.

    public class ToolStripColorGridItem : ToolStripGridItem {
        /// <summary>
        /// colors may grow past numberOfColors' original count through AddAColor; numberOfColors
        /// tracks its length.
        /// </summary>
        Color[] colors;
        Color[] defaultColors;
        int numberOfColors;
        
        // container for stuff
        private IContainer components;

        // init list constructor
        public ToolStripColorGridItem() {
            InitializeComponent();
      
            defaultColors = ColorEx.DefaultColors;
            colors = new Color[0];
            // Must come after colors is created, since the setter reads colors.Length and resizes
            // it.
            Colors = defaultColors;
            RowHeight = 16;
            ColWidth = 16;
            TextString = "More Colors...";
        }

        // Get/set array of colors.
        public Color[] Colors {
            get { return colors; }
            set {
                if (value.Length != colors.Length) {
                    Array.Resize(ref colors, value.Length);
                }
                
                // Grows or shrinks rows until the colour count fits exactly: more than NRows*NCols
                // needs another row, and fitting in NRows-1 rows drops one. Example: 20 colours
                // with 6 columns gives 4 rows.
                if (value.Length>NRows * NCols) {
                    while (value.Length > NRows * NCols) {
                        NRows++;
                    }
                } else if (value.Length <= (NRows-1) * NCols) {   
                    // NRows clamps at 1, so an empty array stops at one row rather than looping
                    // below zero.
                    while (value.Length <= (NRows - 1) * NCols) {
                        NRows--;
                    }
                }
                
                numberOfColors = value.Length;
                
                for(int i=0; i<value.Length; i++){
                    colors[i] = value[i];
              }
            
            }
        }

        // Returns selected color
        public Color SelectedColor {
            get { 
                // selectedRectangle can be -1 when no cell is chosen; white is returned then.
                if (selectedRectangle >= 0 && selectedRectangle < colors.Length) {
                    return colors[selectedRectangle];
                }
                return Color.White;
            }
            
            // Matching uses ToArgb so a named colour and an equal ARGB value count as the same
            // entry.
            set { 
                selectedRectangle = -1;

                for(int i=0; i<colors.Length; i++){
                    if (colors[i].ToArgb()==value.ToArgb()) {
                        selectedRectangle=i;
                        highlightedRectangle=i;
                        break;
                    }
                }
        
                // things could be confusing if the selected color is not in 
                // the list, so we add it!
                if(selectedRectangle == -1){
                    // Unknown colours are appended so the selection always points at a real cell.
                    AddAColor(value);
                    selectedRectangle = numberOfColors-1;
                    highlightedRectangle = numberOfColors-1;
                }
            }
        }

        // Control rendering.
        protected override void OnPaint(PaintEventArgs pe) {
            int n = 0;

            foreach (Rectangle r in gridRectangles) {
                r.Inflate(-2, -2);

                // Cells past the last colour are drawn white.
                if (n < colors.Length) {
                    Brush brush = new SolidBrush(colors[n]);

                    pe.Graphics.FillRectangle(brush, r);

                    brush.Dispose();
                } else {
                    pe.Graphics.FillRectangle(Brushes.White, r);
                }

                n++;
            }

            // Base paints the cell borders and text after the fills so they sit on top.
            base.OnPaint(pe);
        }

        // get/set number of items in one row
        protected override int NCols { 
          get { return base.NCols;} 
          set { base.NCols = value;}
        }

       
        // event to handle when pointer moves inside rectangle
        protected override void OnMouseMove(MouseEventArgs mea) {
            base.OnMouseMove(mea);
        }

        // event to handle when the MouseClick event occurs
        protected override void OnClick(EventArgs e) {
            if (textRectHighlighted) {       
                ColorDialog cd = new ColorDialog();
                
                if (cd.ShowDialog() == DialogResult.OK) {       
                    AddAColor(cd.Color);
                }
                textRectHighlighted = false;
                // Moves the highlight to the last cell, which is the new colour when the dialog
                // returned OK.
                highlightedRectangle = colors.Length - 1;
            }
            base.OnClick(e);
        }

        // adds another color to the list of colors.  
        // resizes the array and the control.
        public void AddAColor(System.Drawing.Color color) {
            numberOfColors++;
            
            // Adds at most one row per call, which is enough since only one colour is added.
            if (numberOfColors > NRows * NCols) {
                NRows++;
            }

            // Array length stays equal to numberOfColors after every add.
            Array.Resize(ref colors, numberOfColors);
            colors[numberOfColors-1] = color;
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
