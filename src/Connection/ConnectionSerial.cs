/*
 * Implements ConnectionUtil over an OpenNETCF serial Port. The constructor builds the command
 * buffer, a 500 ms receive timer, and port and baud-rate combo boxes in the form's connection
 * panel, restoring the last used choices from settings. Connect opens the port chosen in those
 * boxes, after which each timer tick passes incoming bytes to the command buffer through
 * CheckReceive. SendCommandWithReply pauses that timer while it polls the port itself for a
 * newline-terminated answer, so the two readers never take the same bytes.
 */
using System;

using OpenNETCF.IO.Serial;

using PDAAnwendung.Utils;

namespace PDAAnwendung.Connection
{
	public class ConnectionSerial : ConnectionUtil
	{
		private Port serial;
		private System.Windows.Forms.ComboBox comboBoxPort;
		private System.Windows.Forms.ComboBox comboBoxBaudRate;

		private SettingsSaveHelper save;
		private MultiLanguageHelper language;

		private int waitRounds = 40;

		/// <summary>
		/// Creates a new serial connection and puts its controls into the connection panel
		/// </summary>
		/// <param name="form">needed to update the connection properties in the GUI</param>
		public ConnectionSerial(Form1 form, SettingsSaveHelper save, MultiLanguageHelper language)
		{
			this.save = save;
			this.language = language;

			comBuffer = new CommandBuffer(new CommandBuffer.ProcessCommandDelegate(form.CommandReceived));
			
			// The buffer has to exist before this assignment, because the base setter forwards the
			// delimiter only to a non-null comBuffer.
			this.Delimiter = "\n";

			receiveTimer = new System.Windows.Forms.Timer();
			// A Forms timer starts disabled, so background reading begins only once Connect has
			// opened the port.
			receiveTimer.Interval = 500;
			receiveTimer.Tick += new EventHandler(receiveTimer_Tick);

			//waiting time for response
			int responseTime = save.GetSettingInt("serialResponseTime");
			// SendCommandWithReply sleeps waitRounds times, so the configured total is split per
			// round: 2000 ms becomes 40 rounds of 50 ms. A value of zero or less keeps the base
			// default of 100 ms per round, about 4 s in total.
			if(responseTime > 0)
			{
				responseWaitTime = responseTime / waitRounds;
			}

 			//panel für serielle Verbindung
			form.panelConUtil.Controls.Clear();
			//label "Serial connection"
			System.Windows.Forms.Label label = new System.Windows.Forms.Label();
			
			label.Text = language.GetTranslation("labelSerialConnection");
			label.Top = 5;
			label.Left = 5;
			label.Width = form.panelConUtil.Width - 2* label.Left;

			//combobox	COM-Port
			System.Windows.Forms.ComboBox cbPort = new System.Windows.Forms.ComboBox();
			cbPort.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			cbPort.Text = "";
			cbPort.Top = label.Top + 20;
			cbPort.Left = label.Left;
			cbPort.Width = label.Width;
			// loop for COM's 	
			for(int i=1; i < 10; i++)
			{
				// The items run from COM1: to COM9:, and Connect passes the selected text
				// unchanged to Port.
				cbPort.Items.Add("COM" + i.ToString() + ":");
			}
			cbPort.SelectedIndex = 0;
			this.comboBoxPort = cbPort;

			//combobox BaudRate
			System.Windows.Forms.ComboBox cbBaudRate = new System.Windows.Forms.ComboBox();
			cbBaudRate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			cbBaudRate.Text = "";
			cbBaudRate.Top = cbPort.Top + 30;
			cbBaudRate.Left = cbPort.Left;
			cbBaudRate.Width = cbPort.Width;

			cbBaudRate.Items.Add("9600");
			cbBaudRate.Items.Add("19200");
			cbBaudRate.Items.Add("38400");
			cbBaudRate.Items.Add("57600");
			cbBaudRate.Items.Add("115200");
			// Index 4 preselects 115200, which is also the rate Connect falls back to.
			cbBaudRate.SelectedIndex = 4;
			this.comboBoxBaudRate = cbBaudRate;

			if (save.HasSetting("tcpLastUsedCom"))
			{
				cbPort.SelectedItem = save.GetSetting("tcpLastUsedCom");
			}
			if (save.HasSetting("tcpLastUsedBaudrate"))
			{
				cbBaudRate.SelectedItem = save.GetSetting("tcpLastUsedBaudrate");
			}

			form.panelConUtil.Controls.Add(label);
			form.panelConUtil.Controls.Add(cbPort);
			form.panelConUtil.Controls.Add(cbBaudRate);

		}

		~ConnectionSerial()
		{
			this.Disconnect();
		}

		private void receiveTimer_Tick(object sender, EventArgs e)
		{
			CheckReceive();
		}


		/// <summary>
		/// connects with the serial port
		/// </summary>
		public override string Connect()
		{
			// Both values are plain strings taken from the combo boxes, such as "COM3:" and
			// "38400".
			string portName = (string)this.comboBoxPort.SelectedItem;
			string baudRate = (string)this.comboBoxBaudRate.SelectedItem;

			comBuffer.Clear();
			
			try
			{
				if(this.serial != null && this.serial.IsOpen)
				{
					this.serial.Close();
				}

				this.serial = new Port(portName);
			
				// Any other string, including null when nothing is selected, falls through to the
				// default case and gives 115200.
				switch(baudRate)
				{
					case "9600" :
						this.serial.Settings.BaudRate = BaudRates.CBR_9600;break;
					case "19200" :
						this.serial.Settings.BaudRate = BaudRates.CBR_19200;break;
					case "38400" :
						this.serial.Settings.BaudRate = BaudRates.CBR_38400;break;
					case "57600" :
						this.serial.Settings.BaudRate = BaudRates.CBR_57600;break;
					case "115200" :	
						this.serial.Settings.BaudRate = BaudRates.CBR_115200;break;
					default :
						this.serial.Settings.BaudRate = BaudRates.CBR_115200;break;
				}

				this.serial.RThreshold = 1;
				this.serial.SThreshold = 0;

				this.serial.InputLen = 0;	//read all
			}
			catch(Exception e)
			{
				// Creating or configuring the port failed, so this is reported as a wrong COM port
				// through a translated message rather than an exception.
				Console.WriteLine("ConnectionSerial, Connect: " + e.Message);
				return this.language.GetTranslation("errorWrongComPort"); 
			}

			try
			{
				this.serial.Open();

				// Connected and the receive timer both follow the port's actual open state, so a
				// port that fails to open leaves both off.
				this.b_Connected = this.serial.IsOpen;
				this.receiveTimer.Enabled = this.serial.IsOpen;

				if(this.serial.IsOpen)				
				{
					// The choice is saved only after a successful open, and the constructor
					// restores it the next time.
					save.AddSetting("tcpLastUsedCom", portName);
					save.AddSetting("tcpLastUsedBaudrate", baudRate);

					// Every failure path returns a translated message instead, so callers can tell
					// success by this literal.
					return "OK";
				}
				else
				{
					return this.language.GetTranslation("errorServerNotReachable")  ; 
				}
			}
			catch(Exception e)
			{
				Console.WriteLine("ConnectionSerial, Connect: " + e.Message );
				return this.language.GetTranslation("errorServerNotReachable"); 
			}
		}

		/// <summary>
		/// Disconnect from serial port
		/// </summary>
		public override void Disconnect()
		{	
			if(this.serial != null)
			{
				try
				{	
					// The flag and the timer are cleared before Close, so if Close throws, the
					// connection already counts as down.
					this.b_Connected = false;
					this.receiveTimer.Enabled = false;
				
					this.serial.Close();
					this.serial = null;
				}
				catch(Exception e)
				{
					Console.WriteLine("ConnectionSerial, Disconnect: " + e.Message );
				}  
			}
		}

		public override void CheckConnection()
		{
			try
			{
				this.b_Connected = this.serial != null && this.serial.IsOpen;
			}
			catch(Exception e)
			{
				Console.WriteLine("ConnectionSerial, CheckConnection: " + e.Message );
				b_Connected = false;
			}
		}

		
		/// <summary>
		/// sends a command over serial port
		/// </summary>
		/// <param name="Command">command which is to be send</param>
		public override void SendCommandNoReply(string Command)
		{
			if(this.serial != null && this.serial.IsOpen)
			{
				try
				{
					this.serial.Output = ConnectionUtil.StringToByte(Command);
				}
				catch(Exception e)
				{
					Console.WriteLine("ConnectionSerial, SendCommandNoReply: " + e.Message );
				}

				commandsSend++;
			}
		}

		/// <summary>
		/// sends a message over the port, waits for the answer 
		/// </summary>
		/// <param name="Command">Message, which is to be send</param>
		public override string SendCommandWithReply(string Command)
		{			
			string ausgabe = "";
			bool replied = false;
		
			if(this.serial != null && this.serial.IsOpen)
			{
				// The paused timer cannot consume the reply this method is waiting for.
				this.receiveTimer.Enabled = false;
					
				// Data that is already waiting goes to the command buffer first, so it is not
				// taken for the start of the reply.
				this.CheckReceive();

				bool sent = true;
				try
				{
					this.serial.Output = ConnectionUtil.StringToByte(Command);
				}
				catch(Exception e)
				{
					Console.WriteLine("ConnectionSerial, SendCommandWithReply: " + e.Message );
					sent = false;
				}

				if(sent)
				{
					commandsSend++;
					// With the defaults this waits up to 40 rounds of 100 ms, appending each chunk
					// that arrives.
					for(int i=0; i<waitRounds; i++)
					{
						System.Threading.Thread.Sleep(responseWaitTime);
						if(this.serial.InBufferCount > 0)
						{
							byte[] received = this.serial.Input;
							
							if(received != null)
							{
								ausgabe += ConnectionUtil.ByteToString(received);
								
								// The wait ends only when the collected text ends in a newline, so
								// a chunk such as "OK\nCV" keeps it going.
								if(ausgabe.EndsWith("\n"))
								{
									commandsReceived++;
									replied = true;
									break;
								}
							}
						} //logic if data on port to read
					}
				}
			}

			// A missing or unterminated answer gives an empty string, and any partial text is
			// discarded.
			if(!replied)
			{
				ausgabe = "";
			}

			// The timer is switched back on in every case, which returns reading to CheckReceive.
			this.receiveTimer.Enabled = true;

			return ausgabe;
		}

		public override byte[] SendPollString(byte[] Poll, PollTest.TestMode mode)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		protected override void CheckReceive()
		{
			if(this.serial != null && this.serial.InBufferCount > 0)
			{
				byte[] data = this.serial.Input;

				if(data == null)
				{
					return;
				}
				
				// Each byte becomes the char with the same code, from 0 to 255.
				char[] receivedData = new char[data.Length];

				for(int i=0; i<data.Length; i++)
				{
					receivedData[i] = (char)data[i];
				}

				this.comBuffer.AddChars(receivedData);
				// The buffer was built around form.CommandReceived in the constructor, and here it
				// is asked to run its pending commands.
				this.comBuffer.executePendingCommands();
			}
		}
		
		public override bool DisabledControls
		{
			set
			{
				this.comboBoxPort.Enabled = !value;
				this.comboBoxBaudRate.Enabled = !value;
			}
		}

		public override bool HasMCConnection
		{
			get
			{
				// A serial link has no separate MC connection, so MCConnection returns null.
				return false;
			}
		}

		public override ConnectionUtil MCConnection
		{
			get
			{
				return null;
			}
		}

		public override void CloseTimecodePort()
		{
			// Timecode nicht verfügbar bei serieller Verbindung
		}

		public override void OpenTimecodePort()
		{
			// Timecode nicht verfügbar bei serieller Verbindung
		}
	}
}
