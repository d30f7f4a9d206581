using System;
using System.Collections;
using PDAAnwendung.Controls;

namespace PDAAnwendung.PdaDevice
{
    /// <summary>
    /// Ein Kanal eines Geräts; das gebundene Control zeigt seinen Wert.
    /// </summary>
    public class DeviceChannel
    {
        /// <summary>
        /// The role of the channel in the pan/tilt pad, in the order of the "pan:" line.
        /// </summary>
        public enum PanTiltRoll
        {
            No,
            Pan,
            Tilt,
            PanFine,
            TiltFine
        }

        public enum ChannelControl
        {
            Slider,
            Dropdown
        }

        private Device device;
        private int offset;
        private string name;
        private PanTiltRoll panTilt = PanTiltRoll.No;
        private Hashtable dropdownItems = new Hashtable();
        private IPDAControl bindControl;

        public DeviceChannel(Device newDevice, int newOffset, string newName)
        {
            this.device = newDevice;
            this.offset = newOffset;
            this.name = newName;
        }

        /// <summary>
        /// Hands a value from the server to the bound control.
        /// </summary>
        public void ValueChanged(int value)
        {
            if (this.bindControl != null)
                this.bindControl.DeviceChannelValueChanged(this, value);
        }

        /// <summary>
        /// DMX channel: start address of the device plus the offset, e.g. 10 + 2 = 12.
        /// </summary>
        public int AbsolutChannel
        {
            get { return this.device.Startadress + this.offset; }
        }

        public string Name
        {
            get { return this.name; }
        }

        public PanTiltRoll PanTilt
        {
            get { return this.panTilt; }
            set { this.panTilt = value; }
        }

        /// <summary>
        /// A channel with dropdown entries gets a dropdown, any other a slider.
        /// </summary>
        public ChannelControl UsedControl
        {
            get { return (this.dropdownItems.Count > 0) ? ChannelControl.Dropdown : ChannelControl.Slider; }
        }

        /// <summary>
        /// Text of an entry to its value.
        /// </summary>
        public Hashtable DropdownItems
        {
            get { return this.dropdownItems; }
        }

        public IPDAControl BindControl
        {
            get { return this.bindControl; }
            set { this.bindControl = value; }
        }
    }
}
