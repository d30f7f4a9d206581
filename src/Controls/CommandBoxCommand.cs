/*
 * Button that sends "CommandBoxCommand" followed by its Index to the server without waiting for a
 * reply. Nothing is sent when no connection is set or it is not connected. SetColor sets its
 * background from a colour string.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PDAAnwendung.Controls
{
	public class CommandBoxCommand : Button
	{
		private PDAAnwendung.Connection.ConnectionUtil o_connection;
		private int i_index;
		private int i_posIndex;

		public CommandBoxCommand()
		{
			// Event attachen
			this.Click += new System.EventHandler(this.CommandBoxCommand_Click);
		}

		public CommandBoxCommand(string text, int index) : this()
		{
			Index = index;
			Text = text;
		}

		// Was passiert beim Click auf den Button
		private void CommandBoxCommand_Click(object sender, System.EventArgs e)
		{
			if((Connection != null)&&(Connection.Connected))
			{
				string command = "CommandBoxCommand " + Index + "\n";
				Connection.SendCommandNoReply(command);
			}
		}

		public PDAAnwendung.Connection.ConnectionUtil Connection
		{
			get
			{
				return o_connection;
			}
			set
			{
				o_connection = value;
			}
		}

		public int Index
		{
			get
			{
				return i_index;
			}
			set
			{
				i_index = value;
			}
		}

		public int PosIndex
		{
			get
			{
				return i_posIndex;
			}
			set
			{
				i_posIndex = value;
			}
		}

		/// <summary>
		/// Expects a string such as "#FF8000": the first character is skipped and each pair of hex
		/// digits gives red, green and blue (255, 128, 0 here). A string of any other length, or
		/// digits that fail to parse, leave the colour unchanged.
		/// </summary>
		public void SetColor(string colorstring)
		{
			if(colorstring.Length == 7)
			{
				try
				{
					int red = Convert.ToByte(colorstring.Substring(1,2),16);
					int green = Convert.ToByte(colorstring.Substring(3,2),16);
					int blue = Convert.ToByte(colorstring.Substring(5,2),16);
					this.BackColor = Color.FromArgb(red,green,blue);
				}
				catch(Exception)
				{
				}
			}
		}		

	}
}
