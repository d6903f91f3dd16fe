/*
 * Static WinForms helpers that check one menu item and uncheck its siblings, compute the corner
 * points of a heading arrow inside a square, and drop null or empty strings from an array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SolmeRix.Properties;
using SolmeRix.Data;

namespace SolmeRix {
  public static class Utilities {
    public static void CheckMenuItem(ToolStripMenuItem menu, ToolStripMenuItem menuItem) {
      // Every drop-down item must be a ToolStripMenuItem for the loop's cast to succeed. Passing
      // an item that is not a child leaves all the children unchecked.
      foreach (ToolStripMenuItem childMenuItem in menu.DropDownItems) {
        childMenuItem.Checked = childMenuItem == menuItem;
      }
    }

    public static void CheckMenuItem(ContextMenuStrip menu, ToolStripMenuItem menuItem) {
      foreach (ToolStripMenuItem childMenuItem in menu.Items) {
        childMenuItem.Checked = childMenuItem == menuItem;
      }
    }

    /// <summary>
    /// Returns tip, rear corner, notch and rear corner in a width-by-width box centered at width/2,
    /// with heading in degrees clockwise from up because screen y grows downward. The rear corners
    /// sit at heading+135 and +225, and the notch lies width/8 behind the center; e.g. width 40 and
    /// heading 0 give a tip at (20,0) and a notch at (20,25).
    /// </summary>
    public static System.Drawing.Point[] GetVerticesOfArrow(int width, double heading) {
      System.Drawing.Point[] points = new System.Drawing.Point[] {
                new System.Drawing.Point(width/2 + (int)((double)width/2 * Math.Sin(heading*Math.PI/180)),
                                         width/2 - (int)((double)width/2 * Math.Cos(heading*Math.PI/180))),
                new System.Drawing.Point(width/2 + (int)((double)width/2 * Math.Sin((heading+135)*Math.PI/180)),
                                         width/2 - (int)((double)width/2 * Math.Cos((heading+135)*Math.PI/180))),
                new System.Drawing.Point(width/2 - (int)((double)width/8 * Math.Sin(heading*Math.PI/180)),
                                         width/2 + (int)((double)width/8 * Math.Cos(heading*Math.PI/180))),
                new System.Drawing.Point(width/2 + (int)((double)width/2 * Math.Sin((heading+225)*Math.PI/180)),
                                         width/2 - (int)((double)width/2 * Math.Cos((heading+225)*Math.PI/180)))
                };
      return points;
    }

    public static string[] RemoveEmptyStrings(string[] strs) {
      List<string> outputStrings = new List<string>();
      foreach (string str in strs) {
        if (!String.IsNullOrEmpty(str)) outputStrings.Add(str);
      }
      return outputStrings.ToArray();
    }
  }
}
