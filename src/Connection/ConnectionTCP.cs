/*
 * Manages a TCP link to a server, and optionally a second instance of itself for an MC link,
 * including the WinForms controls that pick each server address. After a successful connect, a UI
 * timer polls the socket. Received bytes are fed into a command buffer that runs completed
 * commands through a delegate. Separately, OpenTimecodePort starts a background thread that queues
 * UDP datagrams, and each timer tick hands at most one of them to the timecode delegate.
 * CloseTimecodePort ends that thread. Disconnect clears the connected flag so a closed socket is
 * not reopened.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using PDAAnwendung.Utils;

namespace PDAAnwendung.Connection
{
    /// <summary>
    /// provides a TCP-Connection for the communication with the DMXC-Server or a MC-Timecode-transmitting-program
    /// </summary>
    public class ConnectionTCP : ConnectionUtil
    {		
	private const int portNumberDMXC = 2145;
	private const int portNumberMC = 12679;
	
	private Socket socket;
	private TextBox textBoxServerDMXC;
        private TextBox textBoxServerMC;

	private CheckBox checkBoxCopy;
        private Button buttonConnectMC;

	private SettingsSaveHelper save;
	private MultiLanguageHelper language;

	private UdpClient udpClient;
	private Thread udpThread;

	/// <summary>
	/// The synchronized wrapper lets the UDP thread enqueue and the UI timer dequeue without extra
	/// locking.
	/// </summary>
	private Queue udpBuffer = Queue.Synchronized(new Queue());
	private bool udpOpen = false;

        private CommandBuffer.ProcessCommandDelegate tcProcess;

	private ConnectionTCP mcConnection = null;

	/// <summary>
	/// Number of polling rounds for a reply; with responseWaitTime it spans the configured response
	/// time.
	/// </summary>
	private int waitRounds = 40;



	/// <summary>
	/// initializes the fields <param>save</param>, <param>language</param> and <param>tcProcess</param>
	/// </summary>
	private ConnectionTCP(SettingsSaveHelper save, MultiLanguageHelper language, 
		CommandBuffer.ProcessCommandDelegate deleg)
	{			
		socket = this.getSocketInstance();

		receiveTimer = new System.Windows.Forms.Timer();
		receiveTimer.Interval = save.GetSettingInt("tcpReceiveTimerInterval");
		receiveTimer.Tick += new EventHandler(receiveTimer_Tick);
		
		this.language = language;
		this.save = save;

		int responseTime = save.GetSettingInt("tcpResponseTime");
		if (responseTime > 0)
		{
		    // For example, a response time of 2000 ms gives 40 rounds of 50 ms. A response time of
		    // 200 ms would give 5 ms rounds, so it becomes 10 ms rounds and 200/10 = 20 rounds.
		    // Any response time under 10 ms makes waitRounds 0, so no reply is awaited.
		    responseWaitTime = responseTime / waitRounds;
		    if (responseWaitTime < 10)
		    {		    
		        responseWaitTime = 10;
		        waitRounds = responseTime / 10;
		    }		    
		}

            comBuffer = new CommandBuffer(deleg);
            // Replies and commands on this link end with a newline; the MC instance switches to
            // "|".
            Delimiter = "\n";
	}

	/// <summary>
	/// initializes the tcp-connection part of the user interface  
	/// if <param>showMCConnection</param> is true the additional controls for the MC-Connection are loaded
	/// </summary>
	public ConnectionTCP(Form1 form, SettingsSaveHelper save, MultiLanguageHelper language, bool showMCConnection) :
	    this (save, language, new CommandBuffer.ProcessCommandDelegate (form.CommandReceived))
	{
		form.panelConUtil.Controls.Clear();
		Label label = new Label();
		label.Text = language.GetTranslation("labelTCPConnection");
		label.Top =0;
		label.Left = 5;
		label.Width = form.panelConUtil.Width - 2 * label.Left;		

		TextBox textBox = new TextBox();
		textBox.Text = "";
		textBox.Top = label.Top + 20;
		textBox.Left = label.Left;
		textBox.Width = label.Width;
		textBox.TextChanged += new EventHandler(textBoxServerDMXC_TextChanged);
		textBoxServerDMXC = textBox;

		if (save.HasSetting("tcpLastConnectedHost"))
		{
		    textBox.Text = save.GetSetting("tcpLastConnectedHost");
		}

		form.panelConUtil.Controls.Add(label);
		form.panelConUtil.Controls.Add(textBox);

		if (showMCConnection)
		{
		    // The MC link is a separate instance with its own socket, timer and command buffer.
		    // Commands go to MCCommandReceived, and UDP timecodes go to MCTimecodeReceived via
		    // tcProcess.
		    mcConnection = new ConnectionTCP(save, language,
			new CommandBuffer.ProcessCommandDelegate (form.MCCommandReceived));
		    mcConnection.tcProcess = new CommandBuffer.ProcessCommandDelegate (form.MCTimecodeReceived);
		    mcConnection.Delimiter = "|";

		    label = new Label();
		    label.Text = language.GetTranslation("labelMCConnection");
		    label.Top = textBox.Top + 30;
		    label.Left = 5;
		    label.Width = form.panelConUtil.Width - 2 * label.Left;

		    CheckBox checkBox= new CheckBox();
		    checkBox.Left = label.Left;
		    checkBox.Width = label.Width;
		    checkBox.Top = label.Top + 20;			
		    checkBox.Text = language.GetTranslation("checkBoxMCConnection");
		    checkBox.CheckStateChanged +=new EventHandler(mcCheckbox_CheckStateChanged);
		    checkBoxCopy = checkBox;

		    textBox = new TextBox();
		    textBox.Text = "";
		    textBox.Top = checkBox.Top + 20;
		    textBox.Left = checkBox.Left;
		    textBox.Width = checkBox.Width;
		    textBoxServerMC = textBox;
		    // Both instances hold the same MC text box, so each can read and enable it.
		    mcConnection.textBoxServerMC = textBox;

		    if (save.HasSetting("tcpLastConnectedHostMC"))
		    {
			textBox.Text = save.GetSetting("tcpLastConnectedHostMC");
		    }

		    Button button = new Button();
		    button.Height = 24;
		    button.Width = textBox.Width;
		    button.Left = textBox.Left;
		    button.Top = textBox.Top + 30;
		    buttonConnectMC = button;
		    button.Text = language.GetTranslation("buttonConnect");
		    button.Click += new EventHandler(mcConnect_Click);


		    form.panelConUtil.Controls.Add(label);
		    form.panelConUtil.Controls.Add(checkBox);
		    form.panelConUtil.Controls.Add(textBox);
		    form.panelConUtil.Controls.Add(button);
		}
	}

       /// <summary>
       /// Copies the text in the server textbox for the DMXC network to the server textbox for the MC network
       /// </summary>
      private void textBoxServerDMXC_TextChanged(object sender, EventArgs e)
       {
           // Only mirrors the address while the copy checkbox exists and is ticked, which is only
           // when the MC controls were built.
           if (checkBoxCopy != null && checkBoxCopy.Checked && textBoxServerMC != null)
           {
               textBoxServerMC.Text = textBoxServerDMXC.Text;
           }
       }

       /// <summary>
       /// Connects or disconnects the mc connection
       /// </summary>
	private void mcConnect_Click(object sender, EventArgs e)
	{
	    if (mcConnection != null)
	    {
		if (mcConnection.Connected)
		{
		    mcConnection.Disconnect();
		}
		else
		{
		    // Connect returns the literal "OK" on success or a translated error message, which is
		    // then shown to the user.
		    string result = mcConnection.Connect(
			textBoxServerMC.Text, "tcpLastConnectedHostMC", portNumberMC);
		    if (!result.Equals("OK"))
		    {
			MessageBox.Show(result, language.GetTranslation("wordError"));
		    }
		}
	    }
	}

       /// <summary>
       /// Enables textbox for mc server ip address if checkbox "use the DMXC-Server for MC" is not checked
       /// and the mc connection is not established, otherwise copies the DMXC server address into it
       /// </summary>
     	private void mcCheckbox_CheckStateChanged(object sender, EventArgs e)
    	{
           if (textBoxServerMC != null)
           {
             // The address box is editable only when it is not being copied and the MC link is not
             // connected.
             textBoxServerMC.Enabled = !checkBoxCopy.Checked &&
                (mcConnection == null || !mcConnection.Connected);
             if (checkBoxCopy.Checked)
             {
                 textBoxServerMC.Text = textBoxServerDMXC.Text;
             }
    	    }
    	}

       /// <summary>
       /// Closes the connection, if the object is deleted
       /// </summary>
    	~ConnectionTCP()
    	{
		// Closes this socket and the MC socket when the object is finalized.
		Disconnect();
		if (MCConnection != null)
		{
			MCConnection.Disconnect();
		}
	}

       /// <summary>
       /// Wrapper Method
       /// </summary>
    	private void receiveTimer_Tick(object sender, EventArgs e)
    	{
		CheckReceive();
	}
	
	#region implementing methods of ConnectionUtil

    	public override string Connect()
    	{           
		return Connect(textBoxServerDMXC.Text, "tcpLastConnectedHost", portNumberDMXC);
    	}
	
	private string Connect(string server, string setting, int port)
	{
		// Discards partial command text from a previous session so it cannot merge with new data.
		comBuffer.Clear();

		// The old socket is closed whether or not it was connected, so its handle is released.
		socket.Close();

		socket = getSocketInstance();

		try 
		{
			// A null result means the text was neither a valid dotted address nor a name DNS could
			// resolve.
			IPAddress ip = ConvertToIPAdress(server);
			if (ip != null)
			{
				socket.Connect(new IPEndPoint(ip, port));
			}
			else
			{
				return language.GetTranslation("errorWrongIPAdress");
			}
		} 
		catch (SocketException e)
		{
			Console.WriteLine("ConnectionTCP, Connect: " + e.Message);
			return language.GetTranslation("errorServerNotReachable");
		}
		catch (System.Exception e)
		{
			Console.WriteLine("ConnectionTCP, Connect: " + e.Message);
			return language.GetTranslation("errorUnknownConnectionError");
		}

		// The poll timer only runs while connected. On success the host is stored under the given
		// setting key, so the text box is prefilled next time.
		receiveTimer.Enabled = socket.Connected;
		b_Connected = socket.Connected;

		if (socket.Connected)
		{
		    save.AddSetting(setting, server);
		    return "OK";
		} else
		    return language.GetTranslation("errorServerNotReachable");
	}

    	public override void Disconnect()
    	{
		try
		{
		    	// The flag is cleared first so that CheckReceive's ObjectDisposedException handler
		    	// does not reconnect the closed socket.
		    	b_Connected = false;
		    	receiveTimer.Enabled = false;
			socket.Close();
		}
		catch (System.Exception e)
		{
			Console.WriteLine("ConnectionTCP, Disconnect: " + e.Message);
		} 
	}

    	public override void CheckConnection()
    	{
		// Refreshes the connected flag from the socket and syncs the MC controls and button
		// caption with the MC link's state.
		b_Connected = socket.Connected;

		if (mcConnection != null)
		{
			if (textBoxServerMC != null)
			{	
				textBoxServerMC.Enabled = !mcConnection.Connected;
			}
			if (checkBoxCopy != null)
			{
				checkBoxCopy.Enabled = !mcConnection.Connected;
				// When the checkbox exists this overrides the line above, also locking the box
				// while the address is copied.
				textBoxServerMC.Enabled = !(mcConnection.Connected || checkBoxCopy.Checked);
			}
			buttonConnectMC.Text = mcConnection.Connected ? language.GetTranslation("buttonDisconnect") :
				language.GetTranslation("buttonConnect");
		}	
	}

    	public override void SendCommandNoReply(string Command)
    	{
		byte[] data = ConnectionUtil.StringToByte(Command);
		try 
		{
			// Fire-and-forget send; the empty SendCallback does nothing with the result.
			socket.BeginSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(SendCallback), null);
		} 
		catch (System.Exception e)
		{
			Console.WriteLine("ConnectionTCP, SendCommandNoReply: " + e.Message);
		} 
		commandsSend++;
	}
	
	private void SendCallback(IAsyncResult result){ }

    	public override string SendCommandWithReply(string Command)
    	{
		string result = "";

		// The timer is stopped so its tick cannot consume the reply. The CheckReceive call then
		// drains anything already pending, so stale data is not mistaken for the answer.
		receiveTimer.Enabled = false;
	
		CheckReceive();

		byte[] data = ConnectionUtil.StringToByte(Command);
		
		try
		{
		    socket.BeginSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(SendCallback), null);
		}
		catch (System.Exception e)
		{
			Console.WriteLine("ConnectionTCP, SendCommandWithReply: " + e.Message);
			receiveTimer.Enabled = true;
			return result;
		}
		commandsSend++;

		// Polls up to waitRounds times, sleeping responseWaitTime each time, and appends each
		// chunk until the text ends with Delimiter. For example, 40 rounds of 50 ms wait at most
		// about 2 s. A timeout or receive error returns "". Every exit path turns the timer back
		// on.
		for (int i = 0; i < waitRounds; i++)
		{
            		Thread.Sleep(responseWaitTime);
            		if (socket.Available > 0) 
            		{
                	   data = new byte[socket.Available];
	                   try
					{
						socket.Receive(data);
					} 
					catch (System.Exception e)
					{
						Console.WriteLine("ConnectionTCP, SendCommandWithReply: " + e.Message);
						receiveTimer.Enabled = true;
						return "";
					}
                		   	
			    result += ConnectionUtil.ByteToString(data);
	            
                	   if (result.EndsWith(Delimiter))
                	   {
				commandsReceived++;
				receiveTimer.Enabled = true;
				return result;
		    	   }
		  }
		}

		receiveTimer.Enabled = true;
		return "";
    	}

    	public override byte[] SendPollString(byte[] Poll, PollTest.TestMode mode)
    	{
		byte[] data;
		try 
		{
			// A blocking send, unlike the asynchronous sends used for commands.
			socket.Send(Poll);
		} 
		catch (System.Exception e)
		{
			Console.WriteLine("ConnectionTCP, SendPollString: " + e.Message);
			return null;
		}

		// In Poll mode this spins on the UI thread until at least as many bytes as were sent have
		// arrived, for no longer than the response time (waitRounds * responseWaitTime ms).
		DateTime timeout = DateTime.Now.AddMilliseconds(waitRounds * responseWaitTime);
		do {} while (mode == PollTest.TestMode.Poll && socket.Available < Poll.Length && DateTime.Now < timeout);
		
		// Poll mode needs at least as many bytes back as were sent. Burst mode returns whatever
		// has already arrived. Otherwise the result is null, as it is when the send fails.
		if ((socket.Available >= Poll.Length && mode == PollTest.TestMode.Poll) ||
		    (socket.Available > 0 && mode == PollTest.TestMode.Burst))		
		{
		    data = new byte[socket.Available];
            	    try
		    {
			socket.Receive(data);
			return data;
		    } 
		    catch (System.Exception e)
		    {
			Console.WriteLine("ConnectionTCP, SendPollString: " + e.Message);
			return null;
		    }
		}
	
		return null;
    	}

    	/// <summary>
    	/// Called by the timer and before each command with reply. It reads every available byte
    	/// and passes the data to the command buffer, which runs any completed commands.
    	/// </summary>
    	override protected void CheckReceive()
    	{
	  try
	  {
	        if(socket.Available > 0)
		{
			byte[] data = new byte[socket.Available];
			
			try 
			{
	                	socket.Receive(data);
			} 
			catch (System.Exception e)
			{
				Console.WriteLine("ConnectionTCP, CheckReceive: " + e.Message);
				return;
			}
			
                	char[] receivedData = new char[data.Length];	   			
	                for (int i = 0; i < data.Length; i++)
	                {
	                    receivedData[i] = (char) data[i];
	                }
	                comBuffer.AddChars(receivedData);

			// This counts read operations, not individual commands.
			commandsReceived++;
		
			comBuffer.executePendingCommands();
		}

		// Only one datagram is handled per call, so timecodes are consumed at the timer's rate.
		if (udpOpen && udpBuffer.Count > 0 && tcProcess != null)
	        {
	            byte[] data = (byte[]) udpBuffer.Dequeue();
	            tcProcess(ConnectionUtil.ByteToString(data));
	        }
	    }
	    catch (ObjectDisposedException)
	    {
	        // A socket the user closed by disconnecting is not reconnected.
	        if (b_Connected)
	        {
	            // Reconnects using the address in the main server box.
	            socket = getSocketInstance();
	            Connect();
	        }
	    }
	    catch (System.Exception e)
	    {
	        Console.WriteLine("ConnectionTCP, CheckReceive: " + e.Message);
	    }
    	}

	/// <summary>
	/// Text with exactly four dot-separated decimal parts from 0 to 255 is built directly into an
	/// address. Anything else, including four-part host names, goes to a DNS lookup that takes the
	/// first address. Any lookup failure returns null.
	/// </summary>
	private IPAddress ConvertToIPAdress(string Adress)
	{
		char[] seperator = {'.'};
		string[] bytes = Adress.Split(seperator);
		
		if (bytes.Length != 4)
		{
		    try 
		    {
			return Dns.GetHostByName(Adress).AddressList[0];
		    }
		    catch
		    {
			return null;
		    }
		}
		else 
		{
			long add = 0;
			
			for (int i = 0; i < 4; i++)
			{
				try 
				{
					int octet = Convert.ToInt32(bytes[i], 10);
					if (octet > 255 || octet < 0) throw new Exception();
					add +=  (long) octet << (i * 8);
				}
				catch
				{
					try 
					{
					    return Dns.GetHostByName(Adress).AddressList[0];
					}
					catch
					{
					    return null;
					}
				}								
			}
			return new IPAddress(add);
		}	
	}
	#endregion

	public override bool DisabledControls
	{
		set
		{
			// Only the main server text box is affected; the MC controls are handled in
			// CheckConnection.
			textBoxServerDMXC.Enabled = !value;          
		}
	}

	public override bool HasMCConnection
	{
	    get
	    {
		return mcConnection != null;
	    }
	}

	public override ConnectionUtil MCConnection
	{
	    get
	    {
		return mcConnection;
	    }
	}

	public override void OpenTimecodePort()
	{
		udpBuffer.Clear();
		
		// Binds UDP on the same port number that the MC link uses for TCP, then starts the receive
		// thread, which runs while udpOpen is true.
		udpClient = new UdpClient(portNumberMC);
		udpOpen = true;
		udpThread = new Thread(new ThreadStart(this.UdpThreadRun));
	        udpThread.Start();
	}

	public override void CloseTimecodePort()
	{
		try
		{
			// The flag is cleared before closing, so when the blocked Receive fails the loop sees
			// udpOpen false and exits.
			udpOpen = false;
			udpClient.Close();
		} catch {}
	}

	/// <summary>
	/// Runs on its own thread and shares the synchronised udpBuffer with the timer callback on
	/// the UI thread.
	/// </summary>
	private void UdpThreadRun()
	{
		IPEndPoint ep = new IPEndPoint(IPAddress.Any,0);	
		while (udpOpen)
		{	
		    // More than five unprocessed datagrams are dropped together, because the UI side takes
		    // only one per tick.
		    if (udpBuffer.Count > 5)
		    {
			// too much not handled commands would cause trouble
			udpBuffer.Clear();
		    }

		    try 
		    {
			byte[] data = udpClient.Receive(ref ep);
			udpBuffer.Enqueue(data);
		    }
		    catch (ObjectDisposedException)
		    {
		        // A disposed client is replaced. If the port was being closed, the loop then exits
		        // and the replacement is closed below.
		        udpClient = new UdpClient(portNumberMC);
		    }
		    catch (System.Exception e)
		    {
			Console.WriteLine("ConnectionTCP, UdpThreadRun: " + e.Message);
		    }
		}
		udpClient.Close();
	}

	private Socket getSocketInstance()
	{
	      	// Only IPv4 TCP sockets are created, matching the IPv4-only address parsing.
	      	return new Socket(AddressFamily.InterNetwork, SocketType.Stream,
                ProtocolType.Tcp);
	}
    }
}
