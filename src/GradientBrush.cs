using System;
using System.Drawing;

namespace PDAAnwendung
{
	/// <summary>
	/// Füllt ein Rechteck mit einem Farbverlauf von oben nach unten, Zeile für Zeile.
	/// </summary>
	public class GradientBrush
	{
		private Color c_From;
		private Color c_To;
		private bool x_Invert = false;

		public GradientBrush(Color from, Color to)
		{
			this.c_From = from;
			this.c_To = to;
		}

		/// <summary>
		/// Swaps the two ends, so the gradient runs from the second colour to the first.
		/// </summary>
		public bool Invert
		{
			get
			{
				return this.x_Invert;
			}
			set
			{
				this.x_Invert = value;
			}
		}

		public void Draw(Graphics g, Rectangle r)
		{
			Color top = this.Invert ? this.c_To : this.c_From;
			Color bottom = this.Invert ? this.c_From : this.c_To;

			for(int line = 0; line < r.Height; line++)
			{
				Pen p = new Pen(Color.FromArgb(
					top.R + (bottom.R - top.R) * line / r.Height,
					top.G + (bottom.G - top.G) * line / r.Height,
					top.B + (bottom.B - top.B) * line / r.Height));

				g.DrawLine(p, r.X, r.Y + line, r.X + r.Width - 1, r.Y + line);

				p.Dispose();
			}
		}
	}
}
