using System;
using System.Drawing;
using System.Windows.Forms;
using PDAAnwendung.PdaDevice;
using PDAAnwendung.Connection;

namespace PDAAnwendung.Controls
{
	/// <summary>
	/// Steuert Pan (x) und Tilt (y) eines Geräts über ein quadratisches Feld ab
	/// </summary>
	public class PositionControl : Control, IPDAControl
	{
		private PDAAnwendung.Connection.ConnectionUtil connection;
		/// <summary>
		/// pan, tilt, and for a fine device pan fine and tilt fine
		/// </summary>
		private DeviceChannel[] channels;
		private System.Windows.Forms.Timer notUsedTimer;
		/// <summary>
		/// 8 for a fine device: the coarse channel takes the high byte of the 16-bit position
		/// </summary>
		private int shift;
		private int maxValue;
		private int pan = 0;
		private int tilt = 0;

		public PositionControl(ConnectionUtil con, DeviceChannel[] devicechannels)
		{
			connection = con;
			channels = devicechannels;
			foreach(DeviceChannel c in channels)
			{
				c.BindControl = this;
			}

			shift = (channels.Length == 4) ? 8 : 0;
			maxValue = (256 << shift) - 1;

			// Timer erstellen
			notUsedTimer = new Timer();
			notUsedTimer.Enabled=false;
			notUsedTimer.Interval = 2000;
			notUsedTimer.Tick +=new EventHandler (notUsedTimer_Tick);
		}

		// Was passiert wenn der Timer abläuft (Simulation geht auf DMX wieder los)
		private void notUsedTimer_Tick(object sender, EventArgs e)
		{
			notUsedTimer.Enabled = false;
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			SetPosition(e.X, e.Y);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if(e.Button == MouseButtons.Left)
			{
				SetPosition(e.X, e.Y);
			}
		}

		/// <summary>
		/// A point of the pad gives pan from left (0) to right (max) and tilt from top to bottom.
		/// </summary>
		private void SetPosition(int x, int y)
		{
			pan = ToValue(x, this.Width);
			tilt = ToValue(y, this.Height);
			this.Invalidate();

			if(connection.Connected==true)
			{
				SendValue(channels[0], pan >> shift);
				SendValue(channels[1], tilt >> shift);
				if(shift > 0)
				{
					SendValue(channels[2], pan & 255);
					SendValue(channels[3], tilt & 255);
				}

				// Restarting the timer gives the user two seconds after the last move before host
				// values are followed again.
				notUsedTimer.Enabled = false;
				notUsedTimer.Enabled = true;
			}
		}

		private int ToValue(int pos, int size)
		{
			int value = (int)((long)pos * maxValue / (size - 1));
			return Math.Max(0, Math.Min(maxValue, value));
		}

		private void SendValue(DeviceChannel channel, int value)
		{
			string command = "SC " + channel.AbsolutChannel + " " + value + "\n";
			connection.SendCommandNoReply(command);
		}

		/// <summary>
		/// Host values are ignored while the user has been active within the last two seconds.
		/// </summary>
		public void DeviceChannelValueChanged(DeviceChannel dchannel, int newValue)
		{
			if(notUsedTimer.Enabled==true)
				return;

			if(dchannel.Equals(channels[0]))
				pan = (newValue << shift) | (pan & ((1 << shift) - 1));
			else if(dchannel.Equals(channels[1]))
				tilt = (newValue << shift) | (tilt & ((1 << shift) - 1));
			else if(dchannel.Equals(channels[2]))
				pan = (pan & 0xFF00) | newValue;
			else if(dchannel.Equals(channels[3]))
				tilt = (tilt & 0xFF00) | newValue;

			this.Invalidate();
		}

		protected override void OnPaint(PaintEventArgs pe)
		{
			pe.Graphics.Clear(Color.FromArgb(23,111,175));

			int x = pan * (this.Width - 1) / maxValue;
			int y = tilt * (this.Height - 1) / maxValue;

			Pen p = new Pen(Color.White);
			pe.Graphics.DrawLine(p, x, 0, x, this.Height);
			pe.Graphics.DrawLine(p, 0, y, this.Width, y);
			pe.Graphics.DrawRectangle(p, 0, 0, this.Width - 1, this.Height - 1);
			p.Dispose();

			Brush b = new SolidBrush(Color.White);
			pe.Graphics.FillEllipse(b, x - 4, y - 4, 9, 9);
			b.Dispose();

			base.OnPaint(pe);
		}
	}
}
