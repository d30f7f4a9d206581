using System;
using System.Collections;

namespace PDAAnwendung.PdaDevice
{
    /// <summary>
    /// Ein Gerät des Lichtservers mit seinen Kanälen, aufgebaut aus den Zeilen von GetDeviceInfo.
    /// </summary>
    public class Device : IEnumerable
    {
        /// <summary>
        /// No: no pan/tilt; Coarse: pan and tilt with 8 bit; Fine: also a fine channel for each.
        /// </summary>
        public enum PanTiltState
        {
            No,
            Coarse,
            Fine
        }

        private string id;
        private string name = "";
        private int startadress = 0;
        private PanTiltState panTilt = PanTiltState.No;
        private ArrayList channels = new ArrayList();

        public Device(string newId)
        {
            this.id = newId;
        }

        /// <summary>
        /// Takes the "Key: value" lines, e.g. "Startadresse: 10", "Channel1: pan",
        /// "Channel3Item: 64 red", "pan: Fine 0 1 8 9" (0-based offsets of pan, tilt, pan fine and
        /// tilt fine).
        /// </summary>
        public string[] DeviceInfo
        {
            set
            {
                Hashtable info = new Hashtable();
                foreach (string line in value)
                {
                    int pos = line.IndexOf(':');
                    if (pos > 0)
                        info[line.Substring(0, pos)] = line.Substring(pos + 1).Trim();
                }

                if (info.ContainsKey("Name"))
                    this.name = (string)info["Name"];
                this.startadress = Convert.ToInt32(info["Startadresse"]);

                this.channels.Clear();
                int count = Convert.ToInt32(info["Channels"]);
                for (int i = 1; i <= count; i++)
                {
                    this.channels.Add(new DeviceChannel(this, i - 1, (string)info["Channel" + i]));
                }

                // dropdown entries, one line each: "Channel<i>Item: <value> <text>"
                foreach (string line in value)
                {
                    int pos = line.IndexOf(':');
                    if (pos > 7 && line.StartsWith("Channel") && line.Substring(0, pos).EndsWith("Item"))
                    {
                        int index = Convert.ToInt32(line.Substring(7, pos - 11)) - 1;
                        string item = line.Substring(pos + 1).Trim();
                        int space = item.IndexOf(' ');
                        ((DeviceChannel)this.channels[index]).DropdownItems[item.Substring(space + 1)] = Convert.ToInt32(item.Substring(0, space));
                    }
                }

                string[] pan = ((string)info["pan"]).Split(' ');
                this.panTilt = (PanTiltState)Enum.Parse(typeof(PanTiltState), pan[0]);
                for (int i = 1; i < pan.Length; i++)
                {
                    // the order in the line is pan, tilt, pan fine, tilt fine
                    ((DeviceChannel)this.channels[Convert.ToInt32(pan[i])]).PanTilt = (DeviceChannel.PanTiltRoll)i;
                }
            }
        }

        /// <summary>
        /// The pan/tilt channels: pan, tilt, and for Fine also pan fine and tilt fine.
        /// </summary>
        public DeviceChannel[] GetPanTiltChannels()
        {
            DeviceChannel[] result = new DeviceChannel[(this.panTilt == PanTiltState.Fine) ? 4 : 2];
            foreach (DeviceChannel c in this.channels)
            {
                if (c.PanTilt != DeviceChannel.PanTiltRoll.No)
                    result[(int)c.PanTilt - 1] = c;
            }
            return result;
        }

        public IEnumerator GetEnumerator()
        {
            return this.channels.GetEnumerator();
        }

        public override string ToString()
        {
            return this.name;
        }

        public string ID
        {
            get { return this.id; }
        }

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public int Startadress
        {
            get { return this.startadress; }
        }

        public int Channelcount
        {
            get { return this.channels.Count; }
        }

        public PanTiltState PanTilt
        {
            get { return this.panTilt; }
        }
    }
}
