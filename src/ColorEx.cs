/*
 * Wraps a System.Drawing Color so XML serialization writes it as a single HTML color attribute
 * instead of the struct's fields. Implicit conversions let it stand in for Color in both
 * directions.
 */
using System;
using System.Drawing;
using System.Xml.Serialization;

namespace SolmeRix {
  [Serializable]
  public struct ColorEx {
    public ColorEx(Color color) {
      m_color = color;
    }

    Color m_color;
    [XmlIgnore]
    public Color Color { 
      get { return m_color; }
      set { m_color = value; }
    }

    [XmlAttribute]
    public string ColorHtml {
      get { return ColorTranslator.ToHtml(Color); }
      set { Color = ColorTranslator.FromHtml(value); }
    }

    public static implicit operator Color(ColorEx colorEx) {
      return colorEx.Color;
    }

    public static implicit operator ColorEx(Color color) {
      return new ColorEx(color);
    }

    [XmlIgnore]
    public static Color[] DefaultColors {
      get { return new Color[] {Color.Black, Color.DarkMagenta, Color.Red, Color.Blue, Color.DarkCyan,
                                                 Color.Goldenrod, Color.DeepPink, Color.DarkOrange, Color.DarkTurquoise, Color.Green}; }
    }

    public static Color GetInverseColor(Color color) {
      // Bitwise NOT flips every RGB bit and alpha, then ORing 0xFF000000 forces full opacity; e.g.
      // opaque white 0xFFFFFFFF becomes 0xFF000000, opaque black.
      return Color.FromArgb(~color.ToArgb() | unchecked((int)0xFF000000));
    }
  }
}
