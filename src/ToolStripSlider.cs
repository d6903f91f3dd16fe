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
  // this class allows you to use the AdvancedTrackBar control with the ToolStrip control
  [DesignerCategory("code")]
  [ToolStripItemDesignerAvailability(ToolStripItemDesignerAvailability.ToolStrip |
    ToolStripItemDesignerAvailability.ContextMenuStrip |    
    ToolStripItemDesignerAvailability.StatusStrip)]
    public class ToolStripSlider : ToolStripControlHost
  {
    // Call the base constructor passing in an AdvancedTrackBar instance.
    public ToolStripSlider() : base(CreateControl()) 
    {
        
    }
        
    // Create the actual control, note this is static so it can be called from the
    // constructor.
    private static AdvancedTrackBar CreateControl()
    {

      // Starts with range 0 to 10 and small tracker; AutoSize1 off keeps the size fixed in the
      // toolbar.
      return new AdvancedTrackBar 
      {
        Maximum = 10,
        TrackerSize = new Size (8, 8),
        AutoSize1 = false,
        IndentHeight = 10
      };

    }
    
    /// <summary>
    /// Null if the host holds another control type, making every property below throw.
    /// </summary>
    private AdvancedTrackBar trackBar {
      get { 
          return Control as AdvancedTrackBar; }
    }

    // Add more properties
    public int VerticalOffset {
      // Vertical offset maps straight to the track bar's IndentHeight.
      get {
          return trackBar.IndentHeight; }
      set {
          trackBar.IndentHeight = value; }
    }

    public int Value {
     get  {
         return trackBar.Value;
     }
     set  {
         trackBar.Value = value; 
     }
    }

    public int Maximum {
      get {
          return trackBar.Maximum; }
      set { 
          trackBar.Maximum = value; }
    }

    public int Minimum {
      get {
          return trackBar.Minimum; }
      set { 
          trackBar.Minimum = value; }
    }

    public bool ShowTicks {
      get {
          return trackBar.ShowTicks; }
      set {
          trackBar.ShowTicks = value; }
    }

    public bool ShowValue {
      get {
          return trackBar.ShowValue; }
      set {
          trackBar.ShowValue = value; }
    }

    public bool ShowText {
      get {
          return trackBar.ShowText; }
      set {
          trackBar.ShowText = value; }
    }
            
    public System.Windows.Forms.Orientation Orientation {
      get {
          return trackBar.Orientation; }
      set {
          trackBar.Orientation = value; }
    }    

    // Subscribe and unsubscribe the control events you wish to expose.
    protected override void OnSubscribeControlEvents(Control control)
    {

      // Call the base so the base events are connected.
      base.OnSubscribeControlEvents(control);

      // Cast the control to an AdvancedTrackBar control.
      AdvancedTrackBar trackBar = (AdvancedTrackBar)control;

      // Add the event.
      trackBar.ValueChanged +=new ValueChangedHandler(OnValueChanged);

    }

    // Expose the ValueChanged event from the trackbar control.
    private void OnValueChanged(object sender, decimal value)
    {
        if (ValueChanged != null) {
            // Forwards the value unchanged with this host as sender, so handlers see the tool
            // strip item.
            ValueChanged(this, value);
        }
    }
    public event ValueChangedHandler ValueChanged;
  }
    
}
