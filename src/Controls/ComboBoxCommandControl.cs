/*
 * Drop-down link in the command-control chain whose entries are loaded from the server. When the
 * user picks an entry, its 1-based position is passed to the next control's Fetch; a combo box
 * there clears itself and everything after it and asks the server for the options that belong to
 * that choice. GetChainString adds the selected position as one field. ChainSelected is true only
 * while this box has a selection and every later link reports itself selected.
 */
using System;
using System.Windows.Forms;

namespace PDAAnwendung.Controls
{
	public class ComboBoxCommandControl : ComboBox, IPDACommandControl
	{
		private int i_BoxID;
		private PDAAnwendung.Connection.ConnectionUtil o_Connection;
		private IPDACommandControl o_NextControl;

		private PDAAnwendung.Utils.MultiLanguageHelper language;

		public ComboBoxCommandControl(IPDACommandControl next) : this()
		{
			o_NextControl = next;
		}

		public ComboBoxCommandControl()
		{
			this.SelectedIndexChanged += new EventHandler (ComboBoxCommandControl_SelectedIndexChanged);      
			// DropDownList limits input to the list entries, so SelectedIndex always identifies a
			// server-supplied option rather than typed text.
			this.DropDownStyle = ComboBoxStyle.DropDownList;
		}

		public IPDACommandControl NextControl
		{
			get
			{
				return o_NextControl;
			}
			set
			{
				o_NextControl = value;
			}
		}

		public PDAAnwendung.Utils.MultiLanguageHelper Language
		{
			get { return language; }
			set { language = value; }
		}

		// Was passiert wenn die ComboBox geändert wird
		private void ComboBoxCommandControl_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Skipped when nothing is selected, so the next control is refetched only for an
			// actual choice.
			if((this.SelectedItem != null)&&(o_NextControl != null))
			{
				o_NextControl.Fetch(this.Value);
			}
		}

		public int ID
		{
			get
			{
				return i_BoxID;
			}
			set
			{
				i_BoxID = value;
			}
		}

		public PDAAnwendung.Connection.ConnectionUtil Connection
		{
			get
			{
				return o_Connection;
			}
			set
			{
				o_Connection = value;
				if(o_NextControl != null)
				{
					o_NextControl.Connection = value;
				}

			}
		}

		public string Value
		{
			get
			{
				if(this.SelectedItem != null)
				{
					// Positions are sent 1-based, so the first entry yields "1". With no selection
					// the field is empty.
					return (this.SelectedIndex + 1).ToString();
				}
				else
				{
					return "";
				}
			}
		}

		public string GetChainString()
		{
			string returnString = " " + this.Value;
	
			if(o_NextControl != null)
			{
				returnString += o_NextControl.GetChainString();
			}

			return returnString;
		}
		
		public void ChainClear()
		{
			this.Items.Clear();

			if(o_NextControl != null)
			{
				o_NextControl.ChainClear();
			}
		}

		/// <summary>
		/// Clears this box and its successors first, then sends, for example,
		/// "GetCommandPossibilities 2 3" for ID 2 and parent choice 3. An empty reply shows a
		/// translated warning and leaves the box empty. Connection and Language must be set
		/// beforehand.
		/// </summary>
		public void Fetch(string ParentIndex)
		{
			ChainClear();

			string command = "GetCommandPossibilities " + ID + " " + ParentIndex + "\n";
			string message = this.Connection.SendCommandWithReply(command);
			
			if(message == "")
			{
				MessageBox.Show(language.GetTranslation("errorReceiveCommand"),language.GetTranslation("wordError"),MessageBoxButtons.OK,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1);
			}
			else
			{

				// Trailing newlines are removed so that no empty entry is added, and carriage
				// returns are removed so they do not end up in the text. Each line's text after
				// its first space becomes an entry. A line without a space is added whole, because
				// IndexOf then returns -1.
				char[] lineSplitter = {'\n'};
				message  = message.TrimEnd(lineSplitter);
				message = message.Replace("\r","");

				string[] AllLines = message.Split(lineSplitter);
				foreach(string nextLine in AllLines)
				{
					this.Items.Add(nextLine.Substring(nextLine.IndexOf(' ') + 1));
				}

			}

		}

		public bool ChainSelected()
		{
			return ((this.SelectedItem != null)&&((o_NextControl == null)||(o_NextControl.ChainSelected())));
		}

		public void ChainID(int ID)
		{
			this.ID = ID;

			if(o_NextControl != null)
			{
				o_NextControl.ChainID(ID + 1);
			}
			
		}

		public override string ToString()
		{
			return "CommandBox " + ID;
		}
	}
}
