using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Doppler.DopControls;
using SolmeRix.DisplayItems;
using Xunit;

namespace SolmeRix.Tests
{
	/// <summary>
	/// The tool-strip items of the receiver controls, hosted in a ToolStrip as the main window
	/// hosts them, with the Doppler controls inside them.
	/// </summary>
	public class ToolStripTests
	{
		/// <summary>
		/// A host in a tool strip, reached as the main window reaches it: Value, its range and
		/// ValueChanged, whose calls are recorded with their sender.
		/// </summary>
		class Host
		{
			public ToolStripItem Item;
			public Action<int> SetValue;
			public Func<int> GetValue;
			public readonly List<KeyValuePair<object, decimal>> Changes = new List<KeyValuePair<object, decimal>>();
		}

		static Host MakeHost(string kind)
		{
			Host h = new Host();
			ValueChangedHandler record = (sender, value) => h.Changes.Add(new KeyValuePair<object, decimal>(sender, value));
			switch (kind)
			{
				case "slider":
					ToolStripSlider slider = new ToolStripSlider();
					slider.Minimum = 0;
					slider.Maximum = 255;
					slider.ValueChanged += record;
					h.Item = slider;
					h.SetValue = v => slider.Value = v;
					h.GetValue = () => slider.Value;
					break;
				case "display":
					ToolStripSliderWithDisplay display = new ToolStripSliderWithDisplay();
					display.Minimum = 0;
					display.Maximum = 255;
					display.ValueChanged += record;
					h.Item = display;
					h.SetValue = v => display.Value = v;
					h.GetValue = () => display.Value;
					break;
				default:
					ToolStripNumericUpDown numeric = new ToolStripNumericUpDown();
					numeric.Minimum = 0;
					numeric.Maximum = 3000;
					numeric.ValueChanged += record;
					h.Item = numeric;
					h.SetValue = v => numeric.Value = v;
					h.GetValue = () => (int)numeric.Value;
					break;
			}
			new ToolStrip().Items.Add(h.Item);
			return h;
		}

		static void Mouse(Control control, string handler, int x, int y)
		{
			typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)
				.Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
		}

		[Theory]
		[InlineData("slider")]
		[InlineData("display")]
		[InlineData("numeric")]
		public void ValueSetThroughTheHostFiresValueChangedOnce(string kind)
		{
			Host h = MakeHost(kind);
			h.SetValue(100);
			Assert.Equal(100, h.GetValue());
			Assert.Single(h.Changes);
			Assert.Same(h.Item, h.Changes[0].Key);
			Assert.Equal(100m, h.Changes[0].Value);

			h.SetValue(100);
			Assert.Single(h.Changes);
		}

		/// <summary>
		/// The Doppler sliders hold their value in range: a value outside it becomes the nearest end.
		/// </summary>
		[Theory]
		[InlineData("slider", 300, 255)]
		[InlineData("slider", -5, 0)]
		[InlineData("display", 300, 255)]
		[InlineData("display", -5, 0)]
		public void SliderValueOutsideTheRangeBecomesItsEnd(string kind, int value, int expected)
		{
			Host h = MakeHost(kind);
			h.SetValue(50);
			h.SetValue(value);
			Assert.Equal(expected, h.GetValue());
			Assert.Equal(new decimal[] { 50, expected }, h.Changes.ConvertAll(c => c.Value));
		}

		/// <summary>
		/// Dragging the volume slider reports its value once, when the drag ends; dragging the
		/// squelch track bar reports each step.
		/// </summary>
		[Fact]
		public void DraggingReportsOnceForTheDisplaySliderAndEachStepForTheTrackBar()
		{
			Host display = MakeHost("display");
			Control slider = ((ToolStripControlHost)display.Item).Control;
			Mouse(slider, "OnMouseDown", 15, 70);
			Mouse(slider, "OnMouseMove", 15, 50);
			Mouse(slider, "OnMouseMove", 15, 30);
			Assert.Empty(display.Changes);
			Mouse(slider, "OnMouseUp", 15, 30);
			Assert.Single(display.Changes);
			Assert.Equal((decimal)display.GetValue(), display.Changes[0].Value);
			Assert.True(display.GetValue() > 100);

			Host squelch = MakeHost("slider");
			Control trackBar = ((ToolStripControlHost)squelch.Item).Control;
			trackBar.Size = new Size(100, 30);
			Mouse(trackBar, "OnMouseDown", 0, 10);
			Mouse(trackBar, "OnMouseMove", 50, 10);
			Mouse(trackBar, "OnMouseMove", 99, 10);
			Mouse(trackBar, "OnMouseUp", 99, 10);
			Assert.Equal(2, squelch.Changes.Count);
			Assert.Equal(255m, squelch.Changes[1].Value);
			Assert.InRange(squelch.Changes[0].Value, 100m, 155m);
		}

		/// <summary>
		/// Exposes the grid's mouse handling as the tool strip would call it.
		/// </summary>
		class ColorGrid : ToolStripColorGridItem
		{
			public void MoveTo(Point p)
			{
				OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, 0));
			}
		}

		[Fact]
		public void ColourIsPickedFromTheGrid()
		{
			ColorGrid grid = new ColorGrid();
			new ContextMenuStrip().Items.Add(grid);
			Assert.Equal(2 * 16 + 20, grid.Height);		// two rows of ten colours and the text line
			// Third cell of the second row: 6 columns of 16 pixels.
			grid.MoveTo(new Point(2 * 16 + 8, 16 + 8));
			grid.PerformClick();
			Assert.Equal(ColorEx.DefaultColors[8], grid.SelectedColor);

			// A colour not in the grid is added to it and selected.
			grid.SelectedColor = Color.FromArgb(12, 34, 56);
			Assert.Equal(11, grid.Colors.Length);
			Assert.Equal(Color.FromArgb(12, 34, 56).ToArgb(), grid.SelectedColor.ToArgb());

			// The grid shrinks below its highlighted cell; the pointer still picks a cell.
			grid.Colors = new[] { Color.Red };
			grid.MoveTo(new Point(8, 8));
			grid.PerformClick();
			Assert.Equal(Color.Red, grid.SelectedColor);
		}
	}
}
