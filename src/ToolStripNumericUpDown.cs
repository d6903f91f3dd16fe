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

namespace SolmeRix
{
  // this class allows you to use the NumericUpDown control with the ToolStrip control.
  [DesignerCategory("code")]
  [ToolStripItemDesignerAvailability(ToolStripItemDesignerAvailability.ToolStrip |
    ToolStripItemDesignerAvailability.ContextMenuStrip |    
    ToolStripItemDesignerAvailability.StatusStrip)]
    internal class ToolStripNumericUpDown : ToolStripControlHost
  {
    // Call the base constructor passing in a NumericUpDown instance.
    public ToolStripNumericUpDown() : base(CreateControl())   
    {
        
    }
        
    // Create the actual control, note this is static so it can be called from the
    // constructor.
    private static NumericUpDown CreateControl()
    {

      // Fixed 30 by 20 size with AutoSize off so the spinner fits a toolbar row.
      return new NumericUpDown 
      {
        Size = new Size( 30, 20),
        AutoSize = false
        
      };
    }
    
    // Subscribe and unsubscribe the control events you wish to expose.
    protected override void OnSubscribeControlEvents(Control control)
    {

      // Call the base so the base events are connected.
      base.OnSubscribeControlEvents(control);

      // Cast the control to a numericUpDown control.
      NumericUpDown numericUpDown = (NumericUpDown)control;

      // Add the event.
      numericUpDown.ValueChanged += new EventHandler(OnValueChanged);

    }

    // Expose the ValueChanged event from the numericUpDown control.
    private void OnValueChanged(object sender, EventArgs e)
    {
        // Only raised when someone has subscribed, so no handler means no call.
        if (ValueChanged != null) {
            // Sends this host as sender and the current value, not the inner control.
            ValueChanged(this, numericUpdown.Value);
        }
    }
    public event ValueChangedHandler ValueChanged;

    // Expose the Control as a strongly typed NumericUpDown control.
    private NumericUpDown numericUpdown {
      get { 
          // Returns null if the hosted control is not a NumericUpDown, so the properties below
          // would throw.
          return Control as NumericUpDown; 
      }
    }
    
    // Expose the properties of the hosted control.
    public decimal Maximum {
      get {
          return numericUpdown.Maximum; 
      }
      set {
          numericUpdown.Maximum = value; }
    }

    public decimal Minimum {
      get  {
          return numericUpdown.Minimum;
      }
      set  {
          numericUpdown.Minimum = value; 
      }
    }

    public decimal Value {
        get {
            return numericUpdown.Value;
        }
        set {
            // NumericUpDown throws if the value is outside Minimum to Maximum, so set the range
            // first.
            numericUpdown.Value = value;
        }
    }
  }
    
}
