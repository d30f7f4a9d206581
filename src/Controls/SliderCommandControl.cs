/*
 * Slider link in the command-control chain with a range of 0 to 100000. It needs no server data,
 * so Fetch only clears the controls after it. GetChainString adds the raw position as one field,
 * while Value gives the position divided by 1000 with a dot as decimal separator. Force0 and
 * Force100000 replace the position in both outputs with the minimum or the maximum.
 */
using System;
using System.Windows.Forms;

namespace PDAAnwendung.Controls
{
	public class SliderCommandControl : TrackBar, IPDACommandControl
	{
		private int i_BoxID;
		private PDAAnwendung.Connection.ConnectionUtil o_Connection;
		private IPDACommandControl o_NextControl;

		private bool x_Force0 = false;
		private bool x_Force100000 = false;

		public SliderCommandControl(IPDACommandControl next) : this()
		{
			o_NextControl = next;
		}

		public SliderCommandControl()
		{
			Minimum = 0;
			Maximum = 100000;
			// With Maximum at 100000, tick marks and page steps are 10000 apart and arrow-key
			// steps are 5000.
			TickFrequency = Maximum  / 10;
			LargeChange = Maximum / 10;
			SmallChange = Maximum / 20;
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

		/// <summary>
		/// Example: position 12345 gives "12.345". The comma replacement keeps a dot on cultures
		/// that write a decimal comma. This property hides TrackBar.Value, so code that holds the
		/// control as a TrackBar still gets the int position.
		/// </summary>
		public new string Value
		{
			get
			{
				if(Force0)
				{
					return "0";
				}
				else
				{
					if(Force100000)
					{
						return "100.000";
					}
					else
					{
						double returnValue = base.Value / 1000d;
						returnValue = Math.Round(returnValue,3);
						return returnValue.ToString().Replace(',','.');
					}
				}
			}
		}

		public string RealValue
		{
			get
			{
				if(Force0)
				{
					return "0";
				}
				else
				{
					if(Force100000)
					{
						return "100000";
					}
					else
					{
						return base.Value.ToString();
					}
				}
			}
		}

		public bool Force0
		{
			get
			{
				return x_Force0;
			}
			set
			{
				x_Force0 = value;
			}
		}

		public bool Force100000
		{
			get
			{
				return x_Force100000;
			}
			set
			{
				x_Force100000 = value;
			}
		}

		/// <summary>
		/// Uses RealValue, so the field is the unscaled position, for example " 12345", not the
		/// scaled form from Value.
		/// </summary>
		public string GetChainString()
		{
			string returnString = " " + this.RealValue;
		
			if(o_NextControl != null)
			{
				returnString += o_NextControl.GetChainString();
			}

			return returnString;
		}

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

		/// <summary>
		/// A slider always has a position, so this is true whenever it is the last link.
		/// </summary>
		public bool ChainSelected()
		{
			return ((o_NextControl == null)||(o_NextControl.ChainSelected()));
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
			return "Slider " + ID;
		}
	}
}
