/*
 * Draws a row of DIP switches whose positions are the bits of the integer Value, and lets a tap on
 * a knob toggle its bit. The width is split into DipCount+2 equal columns: column 0 holds the "On"
 * label, and columns 1 to DipCount hold switches, with bit 0 in column 1. OnPaint draws
 * everything, while setting Value redraws only the switches whose cached state changed. DrawSwitch
 * records each knob rectangle, and OnMouseUp uses these for hit tests while OnMouseMove uses them
 * for the optional hover frame.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

namespace PDAAnwendung
{
	public partial class DipSwitchControl : System.Windows.Forms.Control
	{
		public delegate void DipChangedEvent(int newValue);
		
		private const int textHeight = 15;
		private const int switchOffset = 5;
		private const int whiteSwitchOffset = 2;

		private int i_SwitchValue = 0;

		private bool x_ControlMode = true;
		private bool x_SelectMode = false;

		private int i_DipCount = 10;
		
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Entry i of these arrays belongs to switch i+1 and bit 1&lt;&lt;i; they start at 10
		/// entries to match i_DipCount, and DipCount reallocates them.
		/// </summary>
		private Rectangle[] dipRectangles = new Rectangle[10];
		/// <summary>
		/// Each entry caches the '0' or '1' last drawn for its switch; any other char forces that
		/// switch to be redrawn.
		/// </summary>
		private char[] switchPos = new char[10];
		private bool[] switchSelected = new bool[10];		

		public DipSwitchControl() : base()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}

		protected override void OnPaint(PaintEventArgs pe)
		{
			// The layout is taken from the whole control, even when only a part of it is repainted.
			pe = new PaintEventArgs(pe.Graphics, this.ClientRectangle);

			// With ten switches, a width of 108 gives 108/12 = 9 pixels per column, which is below
			// 10, so only a message is drawn.
			int switchWidth = pe.ClipRectangle.Width / (this.DipCount+2);

			if(switchWidth < 10)
			{
				DrawMessage(pe);
				return;
			}

			DrawBackground(pe);
			DrawText(pe);
			DrawArrow(pe);
			
			// The background has covered every switch, so the cache of drawn switches is emptied.
			Array.Clear(this.switchPos, 0, this.switchPos.Length);
			DrawSwitches(pe);
			base.OnPaint(pe);
		}

		private void DrawMessage(PaintEventArgs pe)
		{
			Brush b = new SolidBrush(Color.White);
			Font font = new Font(FontFamily.GenericSansSerif, 9.0f);

			pe.Graphics.DrawString("Control to small", font, b, pe.ClipRectangle);

			b.Dispose();
			font.Dispose();
		}

		private void DrawBackground(PaintEventArgs pe)
		{
			Brush b = new SolidBrush(Color.FromArgb(23,111,175));

			pe.Graphics.FillRectangle(b, pe.ClipRectangle);
			
			b.Dispose();
		}

		private void DrawText(PaintEventArgs pe)
		{
			int switchWidth = pe.ClipRectangle.Width / (this.DipCount+2);
			
			Brush b = new SolidBrush(Color.White);
			Font font = new Font(FontFamily.GenericSansSerif, 9.0f);

			for(int index = 0; index <= this.DipCount; index++)
			{
				string s = (index == 0 ) ? "On" : index.ToString();
				Rectangle r = new Rectangle();

				r.X = pe.ClipRectangle.X + index*switchWidth;
				// Labels are centred on an estimate of 6 pixels per character: in a 20-pixel
				// column, "10" starts (20-12)/2 = 4 pixels in.
				int diff = (switchWidth-s.Length*6)/2;
				if(diff > 0)
				{
					r.X += diff;
				}
				r.Y = pe.ClipRectangle.Y + pe.ClipRectangle.Height - textHeight;
				r.Width = switchWidth;
				r.Height = textHeight;

				pe.Graphics.DrawString(s, font, b, r);
			}

			b.Dispose();
			font.Dispose();
		}

		private void ClearSwitch(PaintEventArgs pe, int index)
		{
			int switchWidth = pe.ClipRectangle.Width / (this.DipCount+2);

			Brush b = new SolidBrush(Color.FromArgb(23,111,175));
			Rectangle r = new Rectangle();

			r.X = pe.ClipRectangle.X + index*switchWidth;
			r.Y = pe.ClipRectangle.Y;
			r.Width = switchWidth;
			r.Height = pe.ClipRectangle.Height - textHeight;

			pe.Graphics.FillRectangle(b, r);
			
			b.Dispose();
		}

		private void DrawSwitches(PaintEventArgs pe)
		{
			// Value 5 with 4 switches gives "0101"; switch index reads
			// valueString[DipCount-index], so switch 1 takes the last character, which is bit 0.
			string valueString = Convert.ToString(this.Value, 2).PadLeft(this.DipCount, '0');

			for(int index = 1; index <= this.DipCount; index++)
			{
				// Only switches whose cached state differs from the new bit are cleared and
				// redrawn.
				if(valueString[this.DipCount-index] != this.switchPos[index-1])
				{
					ClearSwitch(pe, index);
					DrawSwitch(pe, index, valueString[this.DipCount-index] == '1');
					this.switchPos[index-1] = valueString[this.DipCount-index];
				}
			}
		}

		private void DrawSwitches(Graphics g, Rectangle r)
		{
			PaintEventArgs pe = new PaintEventArgs(g, r);

			DrawSwitches(pe);
		}
		
		private void DrawSwitch(PaintEventArgs pe, int index, bool down)
		{
			// Redrawing removes any hover frame, so the hover flag is reset here.
			this.switchSelected[index-1] = false;
			
			int switchWidth = pe.ClipRectangle.Width / (this.DipCount+2);

			GradientBrush b = new GradientBrush(Color.White, Color.Black);
			b.Invert = down;
			Rectangle r = new Rectangle();

			r.Width = switchWidth - 2 * DipSwitchControl.switchOffset;
			r.Height = pe.ClipRectangle.Height - 2 * DipSwitchControl.switchOffset - DipSwitchControl.textHeight;
			r.X = pe.ClipRectangle.X + index*switchWidth + (switchWidth - r.Width)/2;
			r.Y = pe.ClipRectangle.Y + DipSwitchControl.switchOffset;

			b.Draw(pe.Graphics, r);

			Brush w = new SolidBrush(Color.White);
			
			// The white knob is a square 2 pixels inside the column on each side. It sits at the
			// top for a 0 bit and at the bottom, just above the labels, for a 1 bit.
			r.Width = switchWidth - 2 * DipSwitchControl.whiteSwitchOffset;
			r.Height = r.Width;
			r.X = pe.ClipRectangle.X + index*switchWidth + (switchWidth - r.Width)/2;
			r.Y = pe.ClipRectangle.Y + DipSwitchControl.whiteSwitchOffset;
					
			if(down)
			{
				r.Y = pe.ClipRectangle.Height - DipSwitchControl.textHeight - DipSwitchControl.whiteSwitchOffset - r.Height;
			}
			
			pe.Graphics.FillRectangle(w, r);
		
			// Mouse hits are tested against this knob rectangle, not the whole slot.
			this.dipRectangles[index-1] = r;

			w.Dispose();
		}


		public int Value
		{
			get 
			{ 
				return i_SwitchValue;
			}
			set
			{
				// Out-of-range values are ignored without an error: with 10 switches, only 0 to
				// 1023 are accepted.
				if(value < 0 || value >= 1 << this.DipCount)
				{
					return;
				}
	
				this.i_SwitchValue = value;

				using (Graphics g = this.CreateGraphics())
				{
					this.DrawSwitches(g, this.ClientRectangle);
				}
			}
		}

		public int Width
		{
			get
			{
				return base.Width;
			}
			set
			{
				// The width is rounded up to a multiple of DipCount+2 so that all columns are
				// equally wide: 100 with 10 switches becomes 9*12 = 108, while 96 stays 96.
				int i = value/(this.DipCount+2) + 1;

				if(value%(this.DipCount+2) != 0)
				{
					base.Width = i*(this.DipCount+2);
				}
				else
				{
					base.Width = value;
				}
			}
		}

		public Size Size
		{
			get
			{
				return base.Size;
			}
			set
			{
				this.Width = value.Width;
				base.Height = value.Height;
			}
		}

		
		public bool DipControl
		{
			get
			{
				return this.x_ControlMode;
			}
			set
			{
				this.x_ControlMode = value;
			}
		}

		public bool SelectAnimation
		{
			get
			{
				return this.x_SelectMode;
			}
			set
			{
				this.x_SelectMode = value;
			}
		}

		public int DipCount
		{
			get
			{
				return this.i_DipCount;
			}
			set
			{
				if(value <= 0)
				{
					throw new ArgumentOutOfRangeException("Wert muss größer als 0 sein");
				}
				else
				{
					this.i_DipCount = value;
					// Bits above the new count are dropped, as Value accepts no more.
					this.i_SwitchValue &= (1 << value) - 1;
					this.dipRectangles = new Rectangle[value];
					this.switchPos = new char[value];
					this.switchSelected = new bool[value];

					this.Refresh();
				}
			}
		}
		
		public event DipChangedEvent OnDipChanged;

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp (e);

			if(e.Button != MouseButtons.Left)
			{
				return;
			}

			if(!this.DipControl)
			{
				return;
			}

			for(int index = 0; index < this.dipRectangles.Length; index++)
			{
				// dipRectangles[index] belongs to bit index, so a tap on the third knob toggles x
				// = 4.
				int x = 1 << index;

				Rectangle r = dipRectangles[index];

				if(e.X >= r.X && e.X <= r.X + r.Width && e.Y >= r.Y && e.Y <= r.Y + r.Height)
				{
					if((this.Value&x) > 0)
					{
						// The complement is limited to DipCount bits so the result stays in the
						// setter's range: with x = 4 and 10 switches the mask is 1019.
						x = ~x & ((1 << this.DipCount) - 1);
						this.Value &= x;
					}
					else
					{
						this.Value |= x;
					}		

					// The event fires only when a knob was hit, and only after Value has been
					// redrawn.
					if(OnDipChanged != null)
					{
						OnDipChanged(this.Value);
					}

					break;
				}
			}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove (e);

			if(!this.SelectAnimation)
			{
				return;
			}

		
			for(int index = 0; index < this.dipRectangles.Length; index++)
			{
				Rectangle r = dipRectangles[index];

				if(e.X >= r.X && e.X <= r.X + r.Width && e.Y >= r.Y && e.Y <= r.Y + r.Height)
				{
					// The frame is up to four nested rectangles that darken from 224 to 131 in
					// steps of 31; it stops early when the knob is too small to shrink further.
					int gray = 224;

					if(!this.switchSelected[index])
					{
						Pen p = new Pen(Color.FromArgb(gray,gray,gray));
						
						Rectangle rec = new Rectangle();
						rec.X = r.X;
						rec.Y = r.Y;
						rec.Height = r.Height-1;
						rec.Width = r.Width-1;

						Graphics gr = this.CreateGraphics();
				
						gr.DrawRectangle(p, rec);

						for(int i = 0; i < 3 && (rec.Width > 2 && rec.Height > 2); i++)
						{
							gray = gray - 31;
							rec.X += 1;
							rec.Y += 1;
							rec.Height -= 2;
							rec.Width -= 2;

							p.Color = Color.FromArgb(gray,gray,gray);

							gr.DrawRectangle(p, rec);
						}
					
						this.switchSelected[index] = true;

						p.Dispose();
						gr.Dispose();
					}
				}
				else
				{
					// When the pointer leaves a framed knob, the knob is repainted plain white and
					// its flag is cleared.
					if(this.switchSelected[index])
					{
						Brush b = new SolidBrush(Color.White);
						Graphics gr = this.CreateGraphics();
						gr.FillRectangle(b, this.dipRectangles[index]);
						gr.Dispose();
						b.Dispose();
						this.switchSelected[index] = false;
					}
				}

			}
		}

		public override void Refresh()
		{
			for(int index=0; index < switchPos.Length; index++)
			{
				// 'n' matches neither '0' nor '1', so the next DrawSwitches redraws every switch.
				switchPos[index] = 'n';
			}

			base.Refresh ();
		}
	}
}
