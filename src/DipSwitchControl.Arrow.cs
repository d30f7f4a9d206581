using System;
using System.Windows.Forms;
using System.Drawing;

namespace PDAAnwendung
{
	public partial class DipSwitchControl
	{
		private void DrawArrow(PaintEventArgs pe)
		{
			// Column 0 above the "On" label: the arrow points down, the way a switch moves when it
			// is on (DrawSwitch puts the knob at the bottom for a 1 bit).
			int switchWidth = pe.ClipRectangle.Width / (this.DipCount+2);

			int x = pe.ClipRectangle.X + switchWidth/2;
			int top = pe.ClipRectangle.Y + DipSwitchControl.switchOffset;
			int bottom = pe.ClipRectangle.Y + pe.ClipRectangle.Height - DipSwitchControl.textHeight - DipSwitchControl.whiteSwitchOffset;
			int head = switchWidth/3;

			Pen p = new Pen(Color.White, 2);
			pe.Graphics.DrawLine(p, x, top, x, bottom - head);
			p.Dispose();

			Brush b = new SolidBrush(Color.White);
			Point[] arrowHead = new Point[] {
				new Point(x - head, bottom - head),
				new Point(x + head, bottom - head),
				new Point(x, bottom)
			};
			pe.Graphics.FillPolygon(b, arrowHead);
			b.Dispose();
		}
	}
}
