using System;
using System.Windows.Forms;
using PDAAnwendung.PdaDevice;
using PDAAnwendung.Connection;

namespace PDAAnwendung.Controls
{
	/// <summary>
	/// Controls einen "Slider" ab
	/// </summary>
	public class SliderControl : TrackBar, IPDAControl
	{
		private PDAAnwendung.Connection.ConnectionUtil connection;
		private DeviceChannel channel;
		private System.Windows.Forms.Timer notUsedTimer;
		private bool dmxChange=false;

		public SliderControl(DeviceChannel devicec,ConnectionUtil con)
		{
			channel = devicec;
			channel.BindControl = this;
			
			connection = con;


			// Timer erstellen
			notUsedTimer = new Timer();
			notUsedTimer.Enabled=false;
			notUsedTimer.Interval = 2000;
			notUsedTimer.Tick +=new EventHandler (notUsedTimer_Tick);

			// Slider einstellen
			this.Minimum = 0;
			this.Maximum = 255;
			this.TickFrequency = 32;

			// Event attachen
			this.ValueChanged +=new EventHandler (SliderControl_ValueChanged);
		}

		// Was passiert wenn der Timer abläuft (Simulation geht auf DMX wieder los)
		private void notUsedTimer_Tick(object sender, EventArgs e)
		{
			notUsedTimer.Enabled = false;
		}
		
		// Was passiert wenn der TrackBar geändert wird
		private void SliderControl_ValueChanged(object sender, EventArgs e)
		{
			// Changes made while applying a host value are not sent back, preventing an echo loop.
			if((dmxChange==false)&&(connection.Connected==true))
			{
				string command = "SC " + channel.AbsolutChannel + " " + this.Value + "\n";
				connection.SendCommandNoReply(command);

				// Restarting the timer gives the user two seconds after the last move before host
				// values are followed again.
				notUsedTimer.Enabled = false;
				notUsedTimer.Enabled = true;
			}
		}
	
		public new int Value
		{
			get
			{
				return base.Value;
			}
			// Setting from code sets dmxChange during the ValueChanged events that DoEvents
			// processes, so the new value is not resent; values outside 0 to 255 make the base
			// setter throw.
			set
			{
				// ValueFromDMX setzen
				dmxChange = true;
				base.Value = value;
				// Eventliste abarbeiten
				Application.DoEvents();
				// ValueFromDMX rücksetzen damit ValueChanged bescheid weiss
				dmxChange=false;
			}
		}
	
		/// <summary>
		/// Host values are ignored while the user has been active within the last two seconds.
		/// </summary>
		public void DeviceChannelValueChanged(DeviceChannel dchannel, int newValue)
		{
			// Wenn der Device Channel zu diesem Slider gehört dann updaten
			if(notUsedTimer.Enabled==true)
				return;

			if (dchannel.Equals(channel))
			{
				Value = newValue;
			}
		}
	}
}
