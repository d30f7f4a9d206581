/*
 * Drives a Windows Forms front end for a lighting server. It sends line-based text commands over
 * the ConnectionUtil held in Connection, parses the replies and writes the results into controls
 * on Form1. Incoming channel-change messages are queued by CommandReceived and later applied in
 * one batch by CVCOperation, which keeps only the newest value per channel. The device list,
 * device controls and command buttons are built into tab pages and torn down again by the clear
 * methods. A second connection, reached through Connection.MCConnection, carries '|'-terminated
 * list, server and timecode messages. Connection must be assigned before most methods run, since
 * the constructor leaves it unset.
 */
using System;
using System.Collections;
using System.IO.Ports;
using System.Windows.Forms;
using PDAAnwendung.Controls;
using PDAAnwendung.PdaDevice;
using PDAAnwendung.Utils;
using PDAAnwendung.Connection;

namespace PDAAnwendung
{
    public class Methods
    {
        #region internal class
        /// <summary>
        /// When true, DeviceViewSelect and CommandBoxSelect continue without a live connection.
        /// Being static, it applies to every instance at once.
        /// </summary>
        public static bool debug = false;

        
        #region members
        private const bool MAKE_FULL_FETCH = false;
        /// <summary>
        /// Upper bound for every fetch range, and the last channel named in the overview's
        /// notification request.
        /// </summary>
        private const int channelCountTotal = Form1.DMX_CHANNEL_COUNT;

        private ConnectionUtil connection;
        private SettingsSaveHelper save;
        private MultiLanguageHelper language;
        private Form1 form;

        /// <summary>
        /// Set once a StartChannelNotification has been sent. DeSelected sends
        /// StopChannelNotification only while this is true, so repeated deselection sends Stop only
        /// once.
        /// </summary>
        private bool valueChangeMsgEnabled = false;
        /// <summary>
        /// Pairs StartTCConnection with StopTCConnection, so the timecode port is opened or closed
        /// once per enable/disable cycle.
        /// </summary>
        private bool tcChangeMsgEnabled = false;
        /// <summary>
        /// False until the first FetchChannels(start, end, wait) finishes. After that, the
        /// parameterless FetchChannels centres its window on the selected row instead of using
        /// channels 1 to 20.
        /// </summary>
        private bool fullFetch = false;
        /// <summary>
        /// True only while MCTimecodeReceived moves the scroll bar, including the DoEvents it runs.
        /// Readers of MC_TimecodeChange can therefore tell those changes apart from user scrolling.
        /// </summary>
        private bool mcTimecodeChange = false;

        /// <summary>
        /// Maps a server name to the numeric id received in svlistinfo messages.
        /// </summary>
        private Hashtable serverList = new Hashtable();
        /// <summary>
        /// Holds int[2] pairs of {channel, value}. Because a stack pops the latest entry first,
        /// CVCOperation can keep just the newest value per channel.
        /// </summary>
        private Stack cvcStack = new Stack();

        /// <summary>
        /// Counts incoming messages that were unknown or failed to parse. Each one is also appended
        /// to the form's debug text box.
        /// </summary>
        private int commandsError = 0;
        private int oldFetchIndex = 0;
        /// <summary>
        /// Channel whose value is mirrored on trackBarChannelValue when CVC updates arrive.
        /// </summary>
        private int trackBarChannelBound = 0;
        private bool trackBarChannelValueChange = false;
        private int timecodeMaxValue = 0;
        #endregion

        /// <summary>
        /// Stores the collaborators only. Connection is left null and has to be set through the
        /// property before any command is sent.
        /// </summary>
        public Methods(SettingsSaveHelper newSave, MultiLanguageHelper newLang, Form1 newForm)
        {
            save = newSave;
            language = newLang;
            form = newForm;
        }

        #region device control Operations
        public void SetDeviceReceiveChannels(Device d)
        {
            // The setting is compared case-insensitively with "yes". Any other value returns early
            // and leaves notifications off.
            bool valueChange = save.GetSetting("receiveControlChanges").ToLower().Equals("yes");
            if (!valueChange)
                return;
            // The range is inclusive. For example, Startadress 10 with Channelcount 6 sends
            // "StartChannelNotification 10 15\n".
            string cmd = "StartChannelNotification " + d.Startadress + " " +
                (d.Startadress + d.Channelcount - 1) + "\n";
            Connection.SendCommandNoReply(cmd);
            valueChangeMsgEnabled = true;
        }
        #endregion

        #region channel control Operations
        public void ChannelOverviewSelect()
        {
            if (Connection.Connected)
            {
                // Runs before notifications are enabled. With waitForRequest false it only sends a
                // GC request per channel and reads no replies here, so this call does not change
                // the list view.
                FetchChannels();
                string cmd = "StartChannelNotification 1 " + channelCountTotal + "\n";
                Connection.SendCommandNoReply(cmd);
                valueChangeMsgEnabled = true;
            }
        }

        public void DeviceViewSelect()
        {
            // An empty combo box triggers a fresh device list. Debug lets this branch be entered,
            // but FillDeviceList still returns at once without a connection.
            if ((Connection.Connected || debug) && form.comboBoxDevices.Items.Count == 0)
                FillDeviceList();
            else if (Connection.Connected && form.comboBoxDevices.Items.Count > 0 && form.comboBoxDevices.SelectedItem != null)
            {
                // For an already loaded list, the selected device first gets change notifications
                // for its range and then a one-off request for each of its channel values.
                SetDeviceReceiveChannels((Device)form.comboBoxDevices.SelectedItem);
                FetchDeviceChannels((Device)form.comboBoxDevices.SelectedItem, false);
            }
        }

        public void DeSelected()
        {
            // The flag check keeps Stop from being sent when no Start is outstanding.
            if (Connection != null && Connection.Connected && valueChangeMsgEnabled)
            {
                string cmd = "StopChannelNotification\n";
                Connection.SendCommandNoReply(cmd);
                valueChangeMsgEnabled = false;
            }
        }
        #endregion

        #region command box control Operations
        public void CommandBoxSelect()
        {
            if ((Connection != null && Connection.Connected) || debug)
            {
                // Buttons are generated only while tabPageC1 is empty, so selecting the tab again
                // does not add a second set.
                if (form.tabPageC1.Controls.Count == 0)
                {
                    GenerateTestDataCB();
                }
            }
        }
        #endregion

        #region DMX data operations

        #region DMX data fetching
        public void FetchChannels()
        {
            int start = 1;
            int end = 20;
            // The selected index is zero-based and the window is clamped in the overload. For
            // example, selected index 4 gives -6..14, which becomes channels 1..14.
            if (fullFetch && form.listViewChannels.SelectedIndices.Count == 1)
            {
                start = form.listViewChannels.SelectedIndices[0] - 10;
                end = form.listViewChannels.SelectedIndices[0] + 10;
            }
            FetchChannels(start, end, false);
        }

        /// <summary>
        /// Clamps the range, then walks the channels one at a time while updating the progress
        /// panel. A returned value of -1 leaves the row untouched. Row i-1 of listViewChannels
        /// holds channel i.
        /// </summary>
        public void FetchChannels(int start, int end, bool waitForRequest)
        {
            if (Connection == null || !Connection.Connected)
                return;

            form.PanelProgressBarFetchVisible = true;

            // The original title is kept so the per-channel suffix added in the loop can be
            // removed afterwards.
            string oldTitel = form.labelProgressBarTitle.Text;
            // Lets the progress panel paint before the loop starts sending commands.
            Application.DoEvents();

            //sanity check
            if (start < 1) start = 1;
            if (end > channelCountTotal) end = channelCountTotal;

            // Count is inclusive: start 1 and end 20 give 20. The progress value then runs from 1
            // to count.
            int count = end - start + 1;
            form.progressBarFetch.Minimum = 0;
            form.progressBarFetch.Maximum = count;

            for (int i = start; i <= end; i++)
            {
                form.progressBarFetch.Value = i - start + 1;
                form.labelProgressBarTitle.Text = oldTitel + " " + i + " (" + form.progressBarFetch.Value + "/" + count + ")";
                // With waitForRequest true, each channel blocks until its reply arrives. DoEvents
                // after each step keeps the form responsive.
                int value = GetChannelValue(i, waitForRequest);
                if (value != -1)
                    form.listViewChannels.Items[i - 1].SubItems[1].Text = value.ToString();
                Application.DoEvents();
            }
            // Set whether or not replies were awaited, so later parameterless calls use the
            // selection-centred window.
            fullFetch = true;

            form.PanelProgressBarFetchVisible = false;
            form.labelProgressBarTitle.Text = oldTitel;
        }

        public void FetchDeviceChannels(Device d, bool waitForRequest)
        {
            if (Connection == null || !Connection.Connected)
                return;

            // Covers the same inclusive range that SetDeviceReceiveChannels registers, Startadress
            // to Startadress+Channelcount-1.
            for (int i = d.Startadress; i < d.Startadress + d.Channelcount; i++)
            {
                int value = GetChannelValue(i, waitForRequest);
                if (value != -1)
                    SetDeviceChannelControl(i, value);
            }
        }

        /// <summary>
        /// Sends "GC &lt;channel&gt;". With waiting, the reply needs at least three space-separated
        /// tokens. Token 1 must equal the requested channel, and then token 2 is the value. For
        /// channel 12, "CV 12 255\n" gives 255, while "CV 13 255" gives -1. Without waiting, it
        /// returns -1 straight away.
        /// </summary>
        private int GetChannelValue(int channel, bool waitForRequest)
        {
            string cmd = "GC " + channel + "\n";
            if (waitForRequest)
            {
                string message = Connection.SendCommandWithReply(cmd);
                message = message.TrimEnd('\n');

                char[] delimiter = { ' ' };
                string[] msgList = message.Split(delimiter);
                int value = -1, chan = -1;

                if (msgList.Length > 2)
                {
                    try
                    {
                        // A non-numeric token throws. The exception is logged to the console and
                        // the method returns -1.
                        chan = Convert.ToInt32(msgList[1]);

                        if (chan == channel)
                            value = Convert.ToInt32(msgList[2]);
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine("Form1, GetChannelValue: " + ex.Message);
                    }
                }

                return value;
            }
            else
            {
                Connection.SendCommandNoReply(cmd);
                return -1;
            }
        }
        #endregion

        #region DMX data generating (only for debuging)
        /// <summary>
        /// Fills the combo box with four locally built devices. Each device gets a Device id and a
        /// raw DeviceInfo line array, with no server involved.
        /// </summary>
        private void GenerateTestData()
        {
            Device d;
            string[] l;
			
            //Device 1
            d = new Device("1");
            l = new string[]{
                "Name: TS255", 
                "Startadresse: 10", 
                "pan: Coarse 0 1",
                "Channels: 6", 
                "Channel1: pan", 
                "Channel2: tilt",
                "Channel3: color", 
                "Channel4: gobo",
                "Channel5: shutter", 
                "Channel6: goborot"
            };
            d.DeviceInfo = l;
            form.comboBoxDevices.Items.Add(d);

            //Device 2
            d = new Device("2");
            l = new string[]{
                "Name: PHS-200", 
                "Startadresse: 20", 
                "pan: Coarse 0 1",
                "Channels: 8", 
                "Channel1: pan", 
                "Channel2: tilt", 
                "Channel3: color", 
                "Channel4: gobo",
                "Channel5: shutter", 
                "Channel6: goborot",
                "Channel7: multi", 
                "Channel8: PanTilt Speed"
            };
            d.DeviceInfo = l;
            form.comboBoxDevices.Items.Add(d);

            //Device 3
            d = new Device("3");
            l = new string[]{
                "Name: PHS-250", 
                "Startadresse: 30", 
                "pan: Fine 0 1 8 9",
                "Channels: 10", 
                "Channel1: pan", 
                "Channel2: tilt", 
                "Channel3: color", 
                "Channel4: gobo",
                "Channel5: shutter", 
                "Channel6: goborot", 
                "Channel7: multi", 
                "Channel8: PanTilt Speed",
                "Channel9: panfine", 
                "Channel10: tiltfine"
            };
            d.DeviceInfo = l;
            form.comboBoxDevices.Items.Add(d);

            //Device 4
            d = new Device("4");
            l = new string[]{
                "Name: PAR64 links", 
                "Startadresse: 100", 
                "pan: No",
                "Channels: 1", 
                "Channel1: Dimmer"
            };
            d.DeviceInfo = l;
            form.comboBoxDevices.Items.Add(d);
        }

        /// <summary>
        /// Asks the server for all devices, then asks for each device's info in turn. Each device
        /// is added to the combo box only after its info arrives. An empty info reply clears the
        /// whole list and stops, so no partial list is left behind.
        /// </summary>
        private void FillDeviceList()
        {
            if (Connection == null || !Connection.Connected)
                return;

            form.PanelProgressBarDevicesVisible = true;
            form.labelProgressBarTitleDevices.Text = language.GetTranslation("fetchDevicesStart");
            form.progressBarDevices.Value = 0;
            Application.DoEvents();

            string cmd = "GetAllDevices\n";
            string message = Connection.SendCommandWithReply(cmd);

            char[] delimiter = { '\n' };
            char[] delimiter2 = { '\n', '.' };
            // Strips any trailing run of '\n' and '.', then removes every '\r'. For example, "1
            // TS255\r\n2 PAR64\n.\n" becomes "1 TS255\n2 PAR64", which splits into two device
            // lines.
            message = message.TrimEnd(delimiter2).Replace("\r", "");
            if (message == "")
            {
                form.PanelProgressBarDevicesVisible = false;
                MessageBox.Show(language.GetTranslation("errorReceiveDevices"), 
                    language.GetTranslation("wordError"), MessageBoxButtons.OK, 
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                return;
            }
            
            string[] devicesID = message.Split(delimiter);
            string[] deviceInfo;
            // The progress value goes from 0 to Length-1 in the loop below, so the maximum is one
            // less than the number of lines.
            form.progressBarDevices.Maximum = devicesID.Length - 1;
            for (int i = 0; i < devicesID.Length; i++)
            {
                // The id is the 1-based line position, not the text before the space. This id is
                // what GetDeviceInfo is sent.
                Device d = new Device((i + 1).ToString());
                // Takes the text after the first space. A line with no space yields the whole
                // line, because IndexOf returns -1 and adding 1 gives 0.
                d.Name = devicesID[i].Substring(devicesID[i].IndexOf(' ') + 1);
                form.progressBarDevices.Value = i;
                form.labelProgressBarTitleDevices.Text = language.GetTranslation("fetchDevice") + " " + d.Name;
                Application.DoEvents();
                cmd = "GetDeviceInfo " + d.ID + "\n";
                message = Connection.SendCommandWithReply(cmd);
                message = message.TrimEnd(delimiter2).Replace("\r", "");
                if (message != "")
                {
                    deviceInfo = message.Split(delimiter);
                    d.DeviceInfo = deviceInfo;
                    form.comboBoxDevices.Items.Add(d);
                }
                else
                {
                    MessageBox.Show(language.GetTranslation("errorReceiveDevices"),
                        language.GetTranslation("wordError"), MessageBoxButtons.OK,
                        MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                    form.comboBoxDevices.Items.Clear();
                    break;
                }
            }
            form.PanelProgressBarDevicesVisible = false;
        }

        /// <summary>
        /// Clears existing buttons first, so a missing connection or an empty reply leaves the
        /// command tab empty. The reply is trimmed of trailing newlines, stripped of '\r' and split
        /// into lines.
        /// </summary>
        private void FetchCommandButtons()
        {
            clearCommandButtons();

            if (Connection == null || !Connection.Connected)
                return;

            string cmd = "GetCommandBoxes\n";
            string message = Connection.SendCommandWithReply(cmd);
            if (message == "")
            {
                MessageBox.Show(language.GetTranslation("errorReceiveCommandButtons"),
                    language.GetTranslation("wordError"), MessageBoxButtons.OK,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                return;
            }

            char[] delimiter = { '\n' };
            message = message.TrimEnd(delimiter).Replace("\r", "");
            string[] cmdBoxList = message.Split(delimiter);
        }

        /// <summary>
        /// Builds 20 CommandBoxCommand instances, constructed with "Button 0" to "Button 19" and
        /// their index, and hands them to the layout routine.
        /// </summary>
        private void GenerateTestDataCB()
        {
            clearCommandButtons();

            CommandBoxCommand[] buttons = new CommandBoxCommand[20];
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i] = new CommandBoxCommand("Button " + i, i);
            }

            DisplayCommandBoxButtons(buttons);
        }

        /// <summary>
        /// Lays buttons out in rows on tabPageC1 and adds numbered tab pages when a page runs out
        /// of height.
        /// </summary>
        private void DisplayCommandBoxButtons(CommandBoxCommand[] buttons)
        {
            int margin = 5;
            int yMargin = 5;
            int top = 8;
            int left = 8;
            int height = 30;

            TabPage commandBoxTab = form.tabPageC1;
            // Three columns fit the first page. For a 232-pixel page the width is (232-10-16)/3 =
            // 68, so left steps 8, 81, 154, and at 227 only 5 pixels remain, which forces a wrap.
            // This width is reused on every added page.
            int width = (commandBoxTab.Width - 2 * margin - 16) / 3;

            foreach (CommandBoxCommand cmd in buttons)
            {
                //Check if new button can be placed in line
                if (commandBoxTab.Width - left < 65)
                {
                    left = 8;
                    top += height + yMargin;
                }

                //Check if TabPage is big enaugh
                if (commandBoxTab.Height - top < 55)
                {
                    // The new page becomes the current one, so later wrap and height checks use
                    // its size. It is titled with the page count, so the first added page is "2".
                    commandBoxTab = new TabPage();
                    form.tabControlComBoxes.TabPages.Add(commandBoxTab);
                    commandBoxTab.Text = form.tabControlComBoxes.TabPages.Count.ToString();
                    left = top = 8;
                }

                cmd.Top = top;
                cmd.Left = left;
                cmd.Width = width;
                cmd.Height = height;
                commandBoxTab.Controls.Add(cmd);
                left += width + margin;
            }
        }
        #endregion

        #region DMX data interpretation
        /// <summary>
        /// Trims trailing CR/LF, splits on spaces and dispatches on the first word. An empty
        /// message splits to a single empty token and falls into default.
        /// </summary>
        public void CommandReceived(string Command)
        {
            char[] delimiter = { '\n', '\r' };
            Command = Command.TrimEnd(delimiter);

            char[] delimiter2 = { ' ' };
            string[] CMD = Command.Split(delimiter2);

            switch (CMD[0])
            {
                case "CV":
                case "CVC":
                    // Parsing failures and missing tokens are both caught here, counted and
                    // logged. Valid pairs are only queued at this point; the UI changes when
                    // CVCOperation drains the stack.
                    try
                    {
                        int cha = Convert.ToInt32(CMD[1]);
                        int val = Convert.ToInt32(CMD[2]);

                        int[] cd = { cha, val };
                        cvcStack.Push(cd);
                    }
                    catch { commandsError++; form.textBoxDebug.Text += "\r\n" + Command; }

                    break;

                // Existing controls are removed at once. The list is refetched only when the
                // device tab (index 1) is showing. Otherwise the empty combo box makes
                // DeviceViewSelect refill it on the next selection.
                case "DeviceListChanged":
                    form.comboBoxDevices.Items.Clear();
                    clearDeviceControls();
                    if (form.mainTabControl.SelectedIndex == 1)
                        FillDeviceList();
                    break;

                case "UserNotification":
                    // Shows everything after the first space, so the notification text may itself
                    // contain spaces.
                    string notification = Command.Substring(Command.IndexOf(' ') + 1);
                    MessageBox.Show(notification, "DMXControl Info:",
                        MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                    break;

                default:
                    commandsError++;
                    form.textBoxDebug.Text += "\r\n" + Command;
                    break;
            }
        }

        /// <summary>
        /// Finds the first device in combo order whose inclusive range holds the channel, then the
        /// first DeviceChannel of that device with the same absolute channel, and passes it the
        /// value. A channel covered by no device is ignored.
        /// </summary>
        private void SetDeviceChannelControl(int channel, int value)
        {
            Device device = null;

            foreach (Device d in form.comboBoxDevices.Items)
            {
                if (channel >= d.Startadress && channel < d.Startadress + d.Channelcount)
                {
                    device = d;
                    break;
                }
            }

            if (device != null)
            {
                foreach (DeviceChannel c in device)
                {
                    if (c.AbsolutChannel == channel)
                    {
                        c.ValueChanged(value);
                        break;
                    }
                }
            }
        }
        #endregion
        #endregion

        #region device controll operations
        /// <summary>
        /// Rebuilds the device page from scratch. A device with pan/tilt gets one square
        /// PositionControl, built from its pan/tilt channels, at the top. Only channels whose
        /// PanTilt is No get their own label plus a slider or dropdown below it. A channel with
        /// neither control type still gets its label.
        /// </summary>
        public void DisplayDeviceControls(Device d)
        {
            int distanceY = 2;
            int distanceX = 15;
            int top = 50;
            int left = 8;
            int startTop = 50;
            int startLeft = 8;
            int sliderHeight = 30;
            int childWidth = 105;

            clearDeviceControls();

            if (d.PanTilt != Device.PanTiltState.No)
            {
                PositionControl pControl = new PositionControl(Connection, d.GetPanTiltChannels());
                pControl.Height = childWidth; pControl.Width = childWidth;
                pControl.Left = left; pControl.Top = top;
                form.tabPageD1.Controls.Add(pControl);
                top += pControl.Height + distanceY + 1;
            }

            TabPage tabPage = form.tabPageD1;
            foreach (DeviceChannel deviceChannel in d)
            {
                if (deviceChannel.PanTilt == DeviceChannel.PanTiltRoll.No)
                {
                    // Starts a new column, 105+15 = 120 pixels to the right, when less than 50
                    // pixels remain below the current top.
                    if (tabPage.Height - top < 50)
                    {
                        top = startTop;
                        left += childWidth + distanceX;
                    }

                    // Opens a new page when less than 110 pixels remain to the right. For a
                    // 240-pixel page, columns at left 8 and 128 fit, and the third at 248 moves to
                    // a new page.
                    if (tabPage.Width - left < 110)
                    {
                        tabPage = new TabPage();
                        form.tabControlDevices.TabPages.Add(tabPage);
                        tabPage.Text = form.tabControlDevices.TabPages.Count.ToString();
                        left = startLeft;
                        // Added pages have no fixed controls, so startTop drops from 50 to 8.
                        // Later column wraps on those pages then restart near the top.
                        top = startTop = 8;
                    }

                    Label l = new Label();
                    l.Top = top; l.Left = left;
                    l.Text = deviceChannel.Name; l.Width = childWidth;
                    top += l.Height + distanceY;
                    tabPage.Controls.Add(l);

                    if (deviceChannel.UsedControl == DeviceChannel.ChannelControl.Slider)
                    {
                        SliderControl slider = new SliderControl(deviceChannel, Connection);
                        slider.Top = top; slider.Left = left;
                        slider.Width = childWidth; slider.Height = sliderHeight;
                        top += slider.Height + distanceY;
                        tabPage.Controls.Add(slider);
                    }
                    else if (deviceChannel.UsedControl == DeviceChannel.ChannelControl.Dropdown)
                    {
                        DropdownControl dropdown = new DropdownControl(deviceChannel, Connection);
                        dropdown.Top = top; dropdown.Left = left;
                        dropdown.Width = childWidth;
                        top += dropdown.Height + distanceY;
                        tabPage.Controls.Add(dropdown);
                    }
                }
            }
        }

        public void clearDeviceControls()
        {
            // Removes and disposes every page except tabPageD1. The i-- compensates for RemoveAt
            // shifting the later pages down one index.
            for (int i = 0; i < form.tabControlDevices.TabPages.Count; i++)
            {
                if (form.tabControlDevices.TabPages[i] != form.tabPageD1)
                {
                    TabPage page = form.tabControlDevices.TabPages[i];
                    form.tabControlDevices.TabPages.RemoveAt(i);
                    page.Dispose();
                    i--;
                }
            }

            // Iterates backwards so that removing a control does not skip the one that moves into
            // its index. Controls that controlRemovable rejects stay on the page.
            for (int i = form.tabPageD1.Controls.Count - 1; i >= 0; i--)
            {
                Control c = form.tabPageD1.Controls[i];
                if (controlRemovable(c))
                {
                    form.tabPageD1.Controls.Remove(c);
                    c.Dispose();
                }
            }
        }
        #endregion

        #region command button operations
        /// <summary>
        /// Returns false for the device combo box, its label, its progress panel, and the address
        /// label and button. Every other control on tabPageD1 counts as generated.
        /// </summary>
        private bool controlRemovable(Control c)
        {
            if (c.Equals(form.comboBoxDevices) || c.Equals(form.labelDevices) || c.Equals(form.panelProgressBarDevices) ||
                c.Equals(form.labelAddress) || c.Equals(form.buttonAddress))
                return false;

            return true;
        }
        /// <summary>
        /// Drops every command tab except tabPageC1, using the same index compensation as
        /// clearDeviceControls. It then empties tabPageC1, so CommandBoxSelect will regenerate
        /// buttons on its next call.
        /// </summary>
        public void clearCommandButtons()
        {
            for (int i = 0; i < form.tabControlComBoxes.TabPages.Count; i++)
            {
                if (form.tabControlComBoxes.TabPages[i] != form.tabPageC1)
                {
                    form.tabControlComBoxes.TabPages.RemoveAt(i);
                    i--;
                }
            }
            form.tabPageC1.Controls.Clear();
        }
        #endregion

        #region mc remote control
        /// <summary>
        /// Strips trailing '|', splits on spaces and passes the text after the first space to the
        /// matching handler. Words other than listinfo and svlistinfo are ignored without being
        /// counted.
        /// </summary>
        public void MCCommandReceived(string Command)
        {
            char[] delimiter = { '|' };
            Command = Command.TrimEnd(delimiter);

            char[] delimiter2 = { ' ' };
            string[] CMD = Command.Split(delimiter2);

            switch (CMD[0])
            {
                case "listinfo":
                    InsertListInfo(Command.Substring(Command.IndexOf(' ') + 1));
                    break;

                case "svlistinfo":
                    InsertServerInfo(Command.Substring(Command.IndexOf(' ') + 1));
                    break;
            }
        }

        /// <summary>
        /// Expects "&lt;seconds&gt;,&lt;frame&gt;|&lt;position&gt;|". For example, "125,10|3000|"
        /// moves the scroll bar to 3000 when that is within its range, and shows "00:02:05". Any
        /// parse error or missing field is swallowed and changes nothing further.
        /// </summary>
        public void MCTimecodeReceived(string code)
        {
            char[] delimiter = { '|' };
            code = code.TrimEnd(delimiter);

            string[] CMD = code.Split(delimiter);
            try
            {
                int position = Convert.ToInt32(CMD[1]);

                mcTimecodeChange = true;
                // An out-of-range position leaves the scroll bar where it is, but the time label
                // is still updated.
                if (position >= form.hScrollBarMCPos.Minimum && position <= form.hScrollBarMCPos.Maximum)
                    form.hScrollBarMCPos.Value = position;

                Application.DoEvents();
                mcTimecodeChange = false;

                //Display Time Position
                char[] delimiter2 = { ',' };
                string[] secondsAndFrame = CMD[0].Split(delimiter2);
                if (secondsAndFrame.Length > 0)
                    DisplayTimePos(Convert.ToInt32(secondsAndFrame[0]));
            }
            catch {}
        }

        /// <summary>
        /// Expects exactly three '&gt;'-separated fields, with a 1-based row id first. For
        /// "3&gt;a&gt;b" on an empty list, three empty rows are added and row index 2 gets "3", "a"
        /// and "b". An id of 0 or a non-numeric id throws, and the catch ignores it.
        /// </summary>
        private void InsertListInfo(string info)
        {
            char[] delimiter = { '>' };
            info = info.Replace("\r", "").Replace("\n", "");
            string[] fields = info.Split(delimiter);
            if (fields.Length == 3)
            {
                try
                {
                    int id = Convert.ToInt32(fields[0]) - 1;
                    // Rows may arrive out of order, so blank rows are added up to the target index
                    // before it is written.
                    while (id >= form.listViewMCItems.Items.Count)
                        form.listViewMCItems.Items.Add(new ListViewItem());

                    // A new ListViewItem starts with one subitem, so up to two more are added
                    // before columns 1 and 2 are written.
                    while (form.listViewMCItems.Items[id].SubItems.Count < 3)
                    {
                        form.listViewMCItems.Items[id].SubItems.Add(new ListViewItem.ListViewSubItem());
                    }

                    for (int i = 0; i < 3; i++)
                    {
                        form.listViewMCItems.Items[id].SubItems[i].Text = fields[i];
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Expects "id&gt;name" and records name to id. A repeated name makes Hashtable.Add throw,
        /// and the catch keeps the first id. A non-numeric id is skipped the same way.
        /// </summary>
        private void InsertServerInfo(string info)
        {
            char[] delimiter = { '>' };
            info = info.Replace("\r", "").Replace("\n", "");
            string[] fields = info.Split(delimiter);
            if (fields.Length == 2)
            {
                try
                {
                    int id = Convert.ToInt32(fields[0]);
                    serverList.Add(fields[1], id);
                }
                catch { }
            }
        }

        public void FillMCList()
        {
            // The list is cleared before the request is sent. Rows are rebuilt later as listinfo
            // replies arrive through MCCommandReceived.
            form.listViewMCItems.Items.Clear();

            string cmd = "getlist|";
            if (Connection.HasMCConnection && Connection.MCConnection.Connected)
                Connection.MCConnection.SendCommandNoReply(cmd);
        }

        public void FillMCServerList()
        {
            // Cleared first so that Add does not reject names that arrive again in the new reply.
            this.serverList.Clear();

            string cmd = "getsvlist|";
            if (Connection.HasMCConnection && Connection.MCConnection.Connected)
                Connection.MCConnection.SendCommandNoReply(cmd);
        }

        public void StartTCConnection()
        {
            if (Connection != null && Connection.HasMCConnection && Connection.MCConnection.Connected && !tcChangeMsgEnabled)
            {
                // The server is told to start sending timecode at MC_TCUdpFrequency before the
                // local port is opened. The flag prevents a second enable while one is active.
                string cmd = "tcenable " + ConnectionUtil.MC_TCUdpFrequency + "|";
                Connection.MCConnection.SendCommandNoReply(cmd);
                Connection.MCConnection.OpenTimecodePort();
                tcChangeMsgEnabled = true;
            }
        }
        public void StopTCConnection()
        {
            if (Connection != null && Connection.HasMCConnection && Connection.MCConnection.Connected && tcChangeMsgEnabled)
            {
                // The reverse order of StartTCConnection: close the local port, block this thread
                // for one second, then send "tcenable 0".
                Connection.MCConnection.CloseTimecodePort();
                System.Threading.Thread.Sleep(1000);
                string cmd = "tcenable 0|";
                Connection.MCConnection.SendCommandNoReply(cmd);
                tcChangeMsgEnabled = false;
            }
        }

        /// <summary>
        /// Splits whole seconds into hours, minutes and seconds. For example, 3725 gives s=5,
        /// m=62%60=2 and h=(62-2)/60=1, which displays "01:02:05". Hours do not wrap, so 90000
        /// shows "25:00:00".
        /// </summary>
        private void DisplayTimePos(int TimeInS)
        {
            int s = TimeInS % 60;
            int m = ((TimeInS - s) / 60) % 60;
            int h = (((TimeInS - s) / 60) - m) / 60;
            form.labelMCPos.Text = h.ToString().PadLeft(2, '0') + ":" + m.ToString().PadLeft(2, '0') + ":" + s.ToString().PadLeft(2, '0');
        }
        #endregion

        #region encoding and decoding
        /// <summary>
        /// Reads two hex digits per byte. For example, "0AFF" becomes {0x0A, 0xFF}. A non-hex pair
        /// makes Convert.ToByte throw.
        /// </summary>
        private byte[] GetDataFromString(string Data)
        {
            byte[] result = new byte[Data.Length / 2];
            for (int i = 0; i < Data.Length; i += 2)
            {
                string c = Data[i] + "" + Data[i + 1];
                result[i / 2] = Convert.ToByte(c, 16);
            }
            return result;
        }

        /// <summary>
        /// Inverse of GetDataFromString, producing lower-case hex with two digits per byte. For
        /// example, {10, 255} becomes "0aff".
        /// </summary>
        private string GetStringFromData(byte[] bytes)
        {
            string result = "";
            for (int i = 0; i < bytes.Length; i++)
            {
                result += Convert.ToString(bytes[i], 16).PadLeft(2, '0');
            }
            return result;
        }
        #endregion

        #region cvc
        //Channel Value Changed
        public void CVCOperation()
        {
            // Drains the whole stack. Pops come newest first, so the first value seen for a
            // channel is its latest. Pushing (5,10) and then (5,20) keeps 20 and drops 10.
            Hashtable newCvcTable = new Hashtable();
            while (cvcStack.Count > 0)
            {
                int[] cvcValue = (int[])cvcStack.Pop();
                if (!newCvcTable.ContainsKey(cvcValue[0]))
                    newCvcTable.Add(cvcValue[0], cvcValue[1]);
            }
            foreach (int key in newCvcTable.Keys)
            {
                int value = (int)newCvcTable[key];
                // Key 0 has no list row, since row key-1 holds the channel. Such a key is still
                // checked against the track bar and device controls below.
                if(key > 0)
                    form.listViewChannels.Items[key - 1].SubItems[1].Text = value.ToString();
                // The track bar is updated only while TBC_ValueInteractionTimer is stopped. The
                // flag is raised across the set and DoEvents, so the resulting events can be
                // recognised as coming from a server update.
                if (key == trackBarChannelBound && !form.TBC_ValueInteractionTimer.Enabled)
                {
                    trackBarChannelValueChange = true;
                    form.trackBarChannelValue.Value = value;
                    Application.DoEvents();
                    trackBarChannelValueChange = false;
                }
                // Device controls are touched only while the device tab (index 1) is showing.
                // DisplayDeviceControls rebuilds them from the device's channels when that tab is
                // used again.
                if (form.mainTabControl.SelectedIndex == 1)
                    SetDeviceChannelControl(key, value);
            }
        }
        #endregion

        #region properties
        public int OldFetchIndex
        {
            get { return oldFetchIndex; }
            set { oldFetchIndex = value; }
        }

        public int TrackBarChannelBound
        {
            get { return trackBarChannelBound; }
            set { trackBarChannelBound = value; }
        }

        public int CommandsError
        {
            get { return commandsError; }
            set { commandsError = value; }
        }

        public bool TrackBarChannelValueChange
        {
            get { return trackBarChannelValueChange; }
            set { trackBarChannelValueChange = value; }
        }

        public bool MC_TimecodeChange
        {
            get { return mcTimecodeChange; }
        }

        public bool SVList_ContainsServer(string Server)
        {
            return serverList.ContainsKey(Server);
        }

        /// <summary>
        /// Unboxes the stored id directly. Callers should check SVList_ContainsServer first,
        /// because a missing name yields null, which cannot be unboxed to int.
        /// </summary>
        public int SVList_GetServerIndex(string Server)
        {
            return (int)serverList[Server];
        }

        /// <summary>
        /// Every method reads this property at call time, so assigning a new ConnectionUtil
        /// redirects all later commands.
        /// </summary>
        public ConnectionUtil Connection
        {
			get { return this.connection; }
			set { this.connection = value; }
        }
        #endregion
        #endregion
    }
}
