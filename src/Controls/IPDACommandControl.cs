namespace PDAAnwendung.Controls
{
	/// <summary>
	/// Ein Glied der Befehlskette (Modul, Gerät, Kanal, Flags, Wert) auf dem Command-Tab.
	/// </summary>
	public interface IPDACommandControl
	{
		PDAAnwendung.Connection.ConnectionUtil Connection { set; }

		void Fetch(string ParentIndex);

		string GetChainString();

		void ChainClear();

		bool ChainSelected();

		void ChainID(int ID);
	}
}
