using PDAAnwendung.PdaDevice;

namespace PDAAnwendung.Controls
{
	/// <summary>
	/// Ein Control, das einen oder mehrere Gerätekanäle anzeigt; der Kanal meldet ihm neue Werte.
	/// </summary>
	public interface IPDAControl
	{
		void DeviceChannelValueChanged(DeviceChannel dchannel, int newValue);
	}
}
