using System;
using System.Collections;

namespace PDAAnwendung.Connection
{
	/// <summary>
	/// Dieser Puffer nimmt Daten vom Netzwerk entgegen und führt am Schluss je nachdem Commands auf der PDA Seite aus.
	/// </summary>
	public class CommandBuffer
	{
		/// <summary>
		/// Receives each complete command, including its trailing delimiter.
		/// </summary>
		public delegate void ProcessCommandDelegate(string Command);

		private ProcessCommandDelegate comDelegate;
		private string s_Delimiter;

		private ArrayList buffer = new ArrayList();

		private object locker = new object();

		public CommandBuffer(ProcessCommandDelegate deleg)
		{
			comDelegate = deleg;
		}

		public void AddChars(char[] chars)
		{
			buffer.AddRange(chars);
		}

		public string Delimiter
		{
			get
			{
				return s_Delimiter;
			}
			set
			{
				s_Delimiter = value;
			}
		}

		public void Clear()
		{
				buffer.Clear();
		}

		/// <summary>
		/// Each delimiter-terminated prefix is removed and passed on; text after the last delimiter
		/// stays buffered for the next call.
		/// </summary>
		public void executePendingCommands()
		{
			string command = "";

			{
				for(int i=0;i<buffer.Count;i++)
				{
					char myChar = (char)buffer[i];
					command += myChar;
					// Compares one character with the whole delimiter string, so only a
					// one-character delimiter can ever match.
					if(myChar.ToString().Equals(Delimiter))
					{
							// Gefundenes Zeichen und alle vorherigen Zeichen löschen
						buffer.RemoveRange(0,i+1);

						if (comDelegate != null) comDelegate(command);

						command = "";
						// Restarts the scan at index 0 because the consumed prefix was removed and
						// the remaining chars shifted down.
						i = -1;
					
					}
				}
			}			
		}
	}
}
