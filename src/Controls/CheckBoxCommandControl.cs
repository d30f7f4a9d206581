/*
 * Represents a checkbox as one link in a chain of command controls: each link points to the next
 * and adds one space-separated field to the command string that GetChainString builds. A checkbox
 * can own further checkboxes that share its ID and whose flag values are combined with OR into a
 * single field, so the flags act as bits. Setting Connection on a link passes the connection down
 * to all later links, and ChainID numbers the links from the one it is called on.
 */
using System.Windows.Forms;
using System.Collections;

namespace PDAAnwendung.Controls
{
	public class CheckBoxCommandControl : CheckBox, IPDACommandControl
	{

		/// <summary>
		/// Flag values are distinct powers of two, so several checked boxes combined with OR in
		/// GetChainString remain distinguishable.
		/// </summary>
		public enum ControlFlag
		{
			Toggle = 1,
			Override = 2,
			AskValue = 4
		}

		private int i_BoxID;
		private PDAAnwendung.Connection.ConnectionUtil o_Connection;
		private IPDACommandControl o_NextControl;

		private ControlFlag e_Flag;

		private ArrayList underlyingCheckBoxes = new ArrayList();

		public CheckBoxCommandControl(IPDACommandControl next,ControlFlag flag) : this()
		{
			o_NextControl = next;
			e_Flag = flag;
		}

		public CheckBoxCommandControl()
		{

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

		public void AddCheckBox(CheckBoxCommandControl cb)
		{
			underlyingCheckBoxes.Add(cb);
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

		public ControlFlag Flag
		{
			get
			{
				return e_Flag;
			}
			set
			{
				e_Flag = value;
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


		/// <summary>
		/// A checked box yields its flag's number and an unchecked one yields 0. For example, a
		/// checked box with AskValue gives 4.
		/// </summary>
		public int ValueInt
		{
			get
			{
				if(this.Checked)
				{
					return (int)Flag;
				}
				else
				{
					return 0;
				}
			}
		}

		public string Value
		{
			get
			{
				return ValueInt.ToString();
			}
		}

		/// <summary>
		/// Example: this box is checked with Toggle (1) and one underlying box is checked with
		/// AskValue (4). They give 1 | 4 = 5, so the field is " 5", followed by whatever the next
		/// control appends.
		/// </summary>
		public string GetChainString()
		{
			int intval = ValueInt;

			foreach(CheckBoxCommandControl cb in underlyingCheckBoxes)
			{
				intval |= cb.ValueInt;
			}

			string returnString = " " + intval;

			if(o_NextControl != null)
			{
				returnString += o_NextControl.GetChainString();
			}

			return returnString;
		}

		/// <summary>
		/// Only the later controls are cleared. The checkbox keeps its own checked state, and so
		/// does Fetch.
		/// </summary>
		public void ChainClear()
		{
			if(o_NextControl != null)
			{
				o_NextControl.ChainClear();
			}
		}

		public void Fetch(string ParentIndex)
		{
			ChainClear();
		}

		public bool ChainSelected()
		{
			bool underlyingSelected = true;

			// Each underlying box must report its own whole chain as selected. An unchecked box
			// does not by itself make this false.
			foreach(CheckBoxCommandControl cb in underlyingCheckBoxes)
			{
				underlyingSelected = ((cb.ChainSelected())&&(underlyingSelected));
			}

			return ((underlyingSelected)&&((o_NextControl == null)||(o_NextControl.ChainSelected())));
		}

		/// <summary>
		/// Underlying boxes get the same ID as this box because they share its field. The next
		/// control gets ID + 1.
		/// </summary>
		public void ChainID(int ID)
		{
			this.ID = ID;

			if(o_NextControl != null)
			{
				o_NextControl.ChainID(ID + 1);
			}

			foreach(CheckBoxCommandControl cb in underlyingCheckBoxes)
			{
				cb.ChainID(ID);
			}
		}

		public override string ToString()
		{
			return "CheckBox " + ID;
		}
	}
}
