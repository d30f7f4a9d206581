/*
 * Abstract base shared by the application's connections, holding the protocol's command strings,
 * byte/string conversion and common state. A subclass creates comBuffer and receiveTimer, sets
 * Delimiter and implements CheckReceive. PollMode and Connected then work on that state for every
 * connection type.
 */
using System;
using System.Windows.Forms;

namespace PDAAnwendung.Connection
{
	public abstract class ConnectionUtil
	{
		public const string SYMEFENDelimiter = "\n";
		public const string MCDelimiter = "|";

		public const string GetAllDevices = "GetAllDevices";
		public const string GetDeviceInfo = "GetDeviceInfo";
		public const string SetChannel = "SC";
		public const string GetChannel = "GC";
		public const string StartChannelValueChangeMsg = "StartChannelNotification";
		public const string StopChannelValueChangeMsg = "StopChannelNotification";
		public const string RunCommand = "RunCommand";
		public const string StartPoll = "StartPoll";
		public const string StopPoll = "StopPoll";
		public const string GetCommandPossibilities = "GetCommandPossibilities";
		public const string SaveScene = "SaveScene";
		public const string CommandLineCommand = "CommandLineCommand";
		public const string GetCommandBoxes = "GetCommandBoxes";
		public const string CommandBoxCommand = "CommandBoxCommand";

		public const string ChannelValue = "CV";

		public const string ChannelValueChanged = "CVC";
		public const string DeviceListChanged = "DeviceListChanged";
		public const string CommandBoxChanged = "CommandBoxChanged";
		
		public const string UserNotification = "UserNotification";

		public const string MC_Volume = "vol";
		public const string MC_Load = "load";
		public const string MC_Play = "play";
		public const string MC_Stop = "stop";
		public const string MC_Seek = "seek";
		public const string MC_Show = "show";
		public const string MC_Hide = "hide";
		public const string MC_Next = "next";
		public const string MC_Prev = "prev";
		public const string MC_Clear = "clr";
		public const string MC_TCEnable = "tcenable";

		public const int MC_TCUdpFrequency = 20;

		public const string MC_GetList = "getlist";
		public const string MC_GetServers = "getsvlist";
		public const string MC_TCSource = "tcsel";
		public const string MC_TCUseLastPlayed = "tculp";

		public const string MC_ListInfo = "listinfo";
		public const string MC_ServerInfo = "svlistinfo";

		/// <summary>
		/// Received characters are collected here; subclasses create the buffer, and the Delimiter
		/// setter passes its value on to it.
		/// </summary>
		protected CommandBuffer comBuffer;
		protected Timer receiveTimer;

		private string s_Delimiter;
		protected bool b_Connected = false;

		protected bool b_PollMode = false;

		/// <summary>
		/// The number of milliseconds slept per round while a subclass waits for a reply;
		/// ConnectionSerial derives it from settings.
		/// </summary>
		protected int responseWaitTime = 100;
		public uint commandsSend = 0;
		public uint commandsReceived = 0;

		public static byte[] StringToByte(string Value)
		{
			// Each char is cast to a byte, which keeps only its low 8 bits: 'A' (65) stays 65, and
			// U+0141 (321) also becomes 65.
			char[] chars = Value.ToCharArray();
			byte[] ausgabe = new byte[chars.Length];

			for(int i = 0; i < chars.Length; i++)
			{
				ausgabe[i] = (byte)chars[i];
			}

			return ausgabe;
		}

		public static string ByteToString(byte[] Value)
		{				
			string ausgabe = "";

			// Each byte maps back to the char with the same code, so text made only of characters
			// 0 to 255 survives a round trip through both methods.
			for(int i = 0; i < Value.Length; i++)
			{
				ausgabe += Char.ToString((char)Value[i]);
			}
				
			return ausgabe;
		}

		protected ConnectionUtil()
		{
		}

		public abstract string Connect();

		public abstract void Disconnect();

		public abstract void SendCommandNoReply(string Command);

		public abstract string SendCommandWithReply(string Command);

		public abstract byte[] SendPollString(byte[] Poll, PollTest.TestMode mode);

		public abstract void CheckConnection();

		public abstract bool DisabledControls{set;}

		public abstract bool HasMCConnection{get;}

		public abstract ConnectionUtil MCConnection{get;}

		public abstract void OpenTimecodePort();

		public abstract void CloseTimecodePort();

		public bool PollMode
		{
			get
			{
				return this.b_PollMode;
			}
			set
			{
				// Turning poll mode on stops the timer and reads once more, so data that arrived
				// before the switch is still processed. Turning it off restarts background
				// reading.
				this.b_PollMode = value;
				
				if(b_PollMode)
				{
					if(this.receiveTimer != null)
					{
						this.receiveTimer.Enabled = false;
					}
					CheckReceive();
				}
				else
				{					
					if(this.receiveTimer != null)
					{
						this.receiveTimer.Enabled = true;
					}
				}
			}
		}
		
		protected abstract void CheckReceive();

		public bool Connected
		{
			get
			{	
				// The value only reports the flag; ConnectionSerial keeps it current in Connect,
				// Disconnect and CheckConnection.
				return this.b_Connected;
			}
		}

		protected string Delimiter
		{
			get
			{
				return this.s_Delimiter;
			}
			set
			{			
				// When comBuffer is still null, the value is only stored here and does not reach
				// the buffer later.
				this.s_Delimiter = value;

				if(comBuffer != null)
					comBuffer.Delimiter = value;
			}
		}
	}
}
