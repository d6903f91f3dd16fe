/*
 * Hosts a SliderWithDisplay inside a ToolStripControlHost so that it can be placed on tool strips,
 * context menus and status strips. Value, Maximum and Minimum read and write the hosted slider
 * directly. The base constructor receives the control built by CreateControl.
 * OnSubscribeControlEvents hooks the slider's ValueDoneChanging event, and that event is re-raised
 * as ValueChanged with this host as sender and the slider's current value.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Doppler.DopControls;

namespace SolmeRix.DisplayItems
{
    /// <summary>
    /// Makes the SliderWithDisplay available at design time
    /// </summary>
    [ToolStripItemDesignerAvailability(
        ToolStripItemDesignerAvailability.ToolStrip |
        ToolStripItemDesignerAvailability.ContextMenuStrip |
        ToolStripItemDesignerAvailability.StatusStrip),
    System.ComponentModel.DesignerCategory("code")]
    public class ToolStripSliderWithDisplay : ToolStripControlHost
    {
        /// <summary>
        /// Raised only from tb_ValueDoneChanging. Setting Value through this class does not raise
        /// it directly.
        /// </summary>
        public event ValueChangedHandler ValueChanged;

        public int Value
        {
            get
            {
                return this.slider.Value;
            }
            set
            {
                this.slider.Value = value;
            }
        }

        public int Maximum
        {
            get
            {
                return this.slider.Maximum;
            }
            set
            {
                this.slider.Maximum = value;
            }
        }

        /// <summary>
        /// Lowest value of the hosted slider.
        /// </summary>
        public int Minimum
        {

            get
            {
                return this.slider.Minimum;
            }
            set
            {
                this.slider.Minimum = value;
            }
        }

        public ToolStripSliderWithDisplay()
            : base(CreateControl())
        {
        }

        /// <summary>
        /// Recovers the hosted slider by casting the base Control. Because the cast uses as, a
        /// Control of any other type yields null here.
        /// </summary>
        private SliderWithDisplay slider
        {
            get
            {
                return Control as SliderWithDisplay;
            }
        }

        /// <summary>
        /// Must be static because it runs as the argument to the base constructor, before this
        /// instance exists. Gives the new slider an initial 30 by 80 size.
        /// </summary>
        private static SliderWithDisplay CreateControl()
        {
            SliderWithDisplay swd = new SliderWithDisplay();
            swd.Size = new System.Drawing.Size(30, 80);
            return swd;
        }

        /// <summary>
        /// The cast relies on the hosted control being a SliderWithDisplay, which holds because the
        /// constructor always passes one from CreateControl.
        /// </summary>
        protected override void OnSubscribeControlEvents(Control control)
        {
            // Call the base so the base events are connected.
            base.OnSubscribeControlEvents(control);

            // Cast the control to a SliderWithDisplay control.
            SliderWithDisplay tb = (SliderWithDisplay)control;
            tb.ValueDoneChanging += new EventHandler(tb_ValueDoneChanging);
        }

        void tb_ValueDoneChanging(object sender, System.EventArgs e)
        {
            // The sender is the slider whose value just settled, so its Value is the one handed to
            // subscribers.
            SliderWithDisplay slider = (SliderWithDisplay)sender;
            // Skips the raise when no handler is attached.
            if (ValueChanged != null)
            {
                ValueChanged(this, slider.Value);
            }


        }


    }
}
