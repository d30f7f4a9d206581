using System;
using System.Collections;
using System.Windows.Forms;
using PDAAnwendung.PdaDevice;
using PDAAnwendung.Connection;

namespace PDAAnwendung.Controls
{
	/// <summary>
	/// Controls ein "Dropdown" ab
	/// </summary>
	public class DropdownControl : ComboBox, IPDAControl
	{
		private PDAAnwendung.Connection.ConnectionUtil connection;
		private DeviceChannel channel;
		/// <summary>
		/// While this timer runs, values coming from the host are ignored so they cannot override a
		/// choice the user just made.
		/// </summary>
		private System.Windows.Forms.Timer notUsedTimer;
		private bool dmxChange=false;

		public DropdownControl(DeviceChannel devicec,ConnectionUtil con)
		{
			channel = devicec;
			channel.BindControl = this;
			
			connection = con;

			// Timer erstellen
			notUsedTimer = new Timer();
			notUsedTimer.Enabled=false;
			// Two seconds after the last user change, values from the host are followed again.
			notUsedTimer.Interval = 2000;
			notUsedTimer.Tick +=new EventHandler (notUsedTimer_Tick);

			FillComboBox();

			// Event attachen
			this.SelectedIndexChanged +=new EventHandler (DropdownControl_SelectedIndexChanged);
		}

		// Was passiert wenn der Timer abläuft (Simulation geht auf DMX wieder los)
		private void notUsedTimer_Tick(object sender, EventArgs e)
		{
			notUsedTimer.Enabled = false;
		}
		
		// Was passiert wenn die ComboBox geändert wird
		private void DropdownControl_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Selections made while applying a host value are not sent back, which would otherwise
			// echo every update.
			if((dmxChange==false)&&(connection.Connected==true))
			{
				string command = "SC " + channel.AbsolutChannel + " " + this.Value + "\n";
				connection.SendCommandNoReply(command);

				// Disabling first restarts the interval, so the two seconds count from the latest
				// change.
				notUsedTimer.Enabled = false;
				notUsedTimer.Enabled = true;
			}
		}
	
		private void FillComboBox()
		{
			// ComboBox leeren und mit neuen daten füllen
			this.Items.Clear();
			Hashtable items = channel.DropdownItems;
			if (items != null)
			{
				// Entries appear in Hashtable key order, which is not the order the items were
				// defined in.
				foreach(string name in items.Keys)
				{
					this.Items.Add(new StringBoxedInteger((int)items[name],name));
				}
			}
		}

		public int Value
		{
			get
			{
				if((SelectedItem!=null)&&(SelectedItem is StringBoxedInteger))
				{
					return ((StringBoxedInteger)SelectedItem).Int;
				}
				else
				{
					// -1 marks that no entry is selected.
					return -1;
				}
			}
			set
			{
				// A value with no matching entry leaves the selection unchanged.
				foreach(StringBoxedInteger item in this.Items)
				{
					if(item.Int == value)
					{
						// ValueFromDMX setzen
						dmxChange = true;
						// DoEvents runs the queued change events while dmxChange is still set, so
						// they are not sent to the host.
						SelectedItem = item;
						
						// Eventliste abarbeiten
						Application.DoEvents();
						// ValueFromDMX rücksetzen damit ValueChanged bescheid weiss
						dmxChange=false;
						break;
					}
				}
			}
		}
	
		public void DeviceChannelValueChanged(DeviceChannel dchannel, int newValue)
		{
			// Wenn der Device Channel zu diesem Dropdown gehört dann updaten
			if(notUsedTimer.Enabled==true)
				return;

			if (dchannel.Equals(channel))
			{
				Value = newValue;
			}
		}
	}

	/// <summary>
	/// Klasse für einen String verbunden mit einem Int
	/// </summary>
	/// <remarks>
	/// Wird für Dropdown Controls (ComboBoxes) gebraucht
	/// </remarks>
	class StringBoxedInteger
	{
		private int i_Int;
		private string s_Text;
		
		public StringBoxedInteger(int i,string s)
		{
			i_Int = i;
			s_Text = s;
		}

		public int Int
		{
			get { return i_Int; }
		}
		
		public override string ToString()
		{
			return s_Text;
		}
	}
	

}
