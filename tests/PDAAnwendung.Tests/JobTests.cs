/*
 * Drives the main tabs through their handlers, called by reflection via FormHarness. The channel
 * list and slider run against a line peer on 2145. The media center uses a second peer on 12679
 * that splits on '|', plus a UDP timecode datagram. The other tests cover saving of changed
 * settings, messages the server starts, and exit, info and arrow keys. Replies come in on the
 * peers' threads and reach the controls through the message loop, so the assertions poll with
 * WaitFor or WaitForLine instead of reading at once.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using PDAAnwendung.Connection;
using PDAAnwendung.Utils;
using Xunit;

namespace PDAAnwendung.Tests
{
    public class JobTests
    {
        [Fact]
        public void TheChannelListFollowsTheServerAndTheSliderSetsTheChosenChannel()
        {
            using (Peer peer = new Peer(2145, '\n'))
            using (FormHarness h = new FormHarness())
            {
                // Channel 3 is the only channel given a value; the others get no answer.
                peer.Answer("GC 3", "CV 3 200\n");
                h.ConnectTcp();
                h.SelectTab("tabPageChannels");
                ListView list = h.Form.listViewChannels;
                // Opening the channels tab is expected to start notifications for channels 1 to
                // 512 and to query single channels such as 20.
                Assert.True(peer.WaitForLine("StartChannelNotification 1 512"));
                Assert.Contains("GC 20", peer.Lines);
                // The list is zero-based, so row 2 is channel 3; its value column, SubItems[1],
                // must show the answered 200.
                Assert.True(FormHarness.WaitFor(delegate { return list.Items[2].SubItems[1].Text == "200"; }));
                // A change notice the server sends on its own must land in row 299 (channel 300).
                peer.Send("CVC 300 12\n");
                Assert.True(FormHarness.WaitFor(delegate { return list.Items[299].SubItems[1].Text == "12"; }));

                // Selecting the row moves the slider to that row's value, here 200.
                list.Items[2].Selected = true;
                FormHarness.Pump(50);
                Assert.Equal(200, h.Form.trackBarChannelValue.Value);
                h.Form.trackBarChannelValue.Value = 99;
                h.Click("buttonDmxFull");
                h.Click("buttonDmxOff");
                Assert.True(peer.WaitForLine("SC 3 0"));
                // Waiting for the last command first ensures all three have arrived; Tail then
                // checks they came in this order: slider 99, full 255, off 0.
                Assert.Equal(new string[] { "SC 3 99", "SC 3 255", "SC 3 0" }, Tail(peer.Lines, 3));

                // From row 2, Down gives selectedIndex 15, and two Up presses give 0.
                h.Call("Form1_KeyDown", null, new KeyEventArgs(Keys.Down));
                Assert.Equal(15, h.Get("selectedIndex"));
                h.Call("Form1_KeyDown", null, new KeyEventArgs(Keys.Up));
                h.Call("Form1_KeyDown", null, new KeyEventArgs(Keys.Up));
                Assert.Equal(0, h.Get("selectedIndex"));

                h.SelectTab("tabPageTools");
                // Leaving the channels tab must stop the notifications it started.
                Assert.True(peer.WaitForLine("StopChannelNotification"));
            }
        }

        [Fact]
        public void TheMediaCenterShowsThePlaylistSendsItsCommandsAndFollowsTheTimecode()
        {
            using (Peer peer = new Peer(2145, '\n'))
            using (Peer media = new Peer(12679, '|'))
            using (FormHarness h = new FormHarness())
            {
                // One send carries two '|'-terminated records, so the form has to split a single
                // reply into several playlist entries.
                media.Answer("getlist", "listinfo 1>Beamer 1>intro.avi|listinfo 2>Beamer 2>show.mpg|");
                media.Answer("getsvlist", "svlistinfo 1>Beamer 1|svlistinfo 2>Beamer 2|");
                h.ConnectTcp();
                // a click, as Mono raises CheckStateChanged for a click only
                FormHarness.CallOn(h.Form.panelConUtil.Controls[3], "OnClick", EventArgs.Empty);
                // After the tick, Controls[4] must hold the host already used for TCP; Controls[5]
                // then connects to the media peer.
                Assert.Equal("127.0.0.1", h.Form.panelConUtil.Controls[4].Text);
                ((Button)h.Form.panelConUtil.Controls[5]).PerformClick();
                Assert.True(FormHarness.WaitFor(delegate { return media.Connected; }));

                h.SelectTab("tabPageMediaCenter");
                ListView list = h.Form.listViewMCItems;
                Assert.True(FormHarness.WaitFor(delegate { return list.Items.Count == 2; }));
                // The third column (SubItems[2]) of the second entry shows its file name.
                Assert.Equal("show.mpg", list.Items[1].SubItems[2].Text);

                // Each button sends one command; their order here is the order of play to clr in
                // the final list.
                foreach (string button in new string[] { "buttonMCPlay", "buttonMCStop", "buttonShow", "buttonHide", "buttonNext", "buttonPrev", "buttonClear" })
                    h.Click(button);
                ((TrackBar)h.Get("trackBarMCVolume")).Value = 100;
                // The scroll position becomes "seek 2500". Activating row 1 sends "tcsel 2" and
                // "load 2", because row 1 is entry 2.
                h.Form.hScrollBarMCPos.Value = 2500;
                list.Items[1].Selected = true;
                FormHarness.Pump(50);
                h.Call("listViewMCItems_ItemActivate", null, EventArgs.Empty);

                UdpClient udp = new UdpClient();
                // The datagram goes to UDP port 12679. The 75 shows as 00:01:15 (75 s is 1 min 15
                // s), and the scroll bar follows the 5000.
                byte[] timecode = Encoding.ASCII.GetBytes("75,3|5000|");
                udp.Send(timecode, timecode.Length, "127.0.0.1", 12679);
                udp.Close();
                Assert.True(FormHarness.WaitFor(delegate { return h.Form.labelMCPos.Text == "00:01:15"; }));
                Assert.Equal(5000, h.Form.hScrollBarMCPos.Value);

                h.SelectTab("tabPageTools");
                Assert.True(media.WaitForLine("tcenable 0"));
                // The whole list is compared in order: "tcenable 20" was sent on entering the tab,
                // and "tcenable 0" on leaving it.
                Assert.Equal(new string[] { "getlist", "getsvlist", "tcenable 20", "play", "stop", "show", "hide", "next", "prev", "clr",
                    "vol 100", "seek 2500", "tcsel 2", "load 2", "tcenable 0" }, media.Lines);
            }
        }

        [Fact]
        public void ChangedSettingsAreSavedAndTheRestartNoticeShowsOnce()
        {
            using (FormHarness h = new FormHarness())
            {
                h.SelectTab("tabPageSettings");
                ((ComboBox)h.Get("comboBoxLanguage")).SelectedItem = "Deutsch.xcl";
                FormHarness.CallOn(h.Get("checkBoxShowMC"), "OnClick", EventArgs.Empty);
                // Leaving and re-entering the settings tab twice must still give the restart
                // notice only once.
                h.SelectTab("tabPageTools");
                h.SelectTab("tabPageSettings");
                h.SelectTab("tabPageTools");
                // Gives the watcher a tick to record the notice.
                FormHarness.Pump(100);
                Assert.Equal(new object[] { "Information: The changed settings take effect after a restart." }, h.Dialogs.Shown.ToArray());

                // Closing saves; a fresh SettingsSaveHelper then reads back what reached the file.
                h.Close();
                SettingsSaveHelper save = new SettingsSaveHelper();
                Assert.Equal("Deutsch.xcl", save.GetSetting("usedLanguageFile"));
                Assert.Equal("No", save.GetSetting("showMediaCenterControl"));
            }
        }

        [Fact]
        public void TheServerCanNotifyTheUserAndChangeTheDeviceList()
        {
            using (Peer peer = DeviceTests.DevicePeer("No"))
            using (FormHarness h = new FormHarness())
            {
                DeviceTests.OpenDevice(h, 1);
                // The text after the keyword becomes the message box text.
                peer.Send("UserNotification lamp 3 is broken\n");
                Assert.True(FormHarness.WaitFor(delegate { return h.Dialogs.Shown.Count == 1; }));
                Assert.EndsWith(": lamp 3 is broken", (string)h.Dialogs.Shown[0]);

                // The reply lists one device and ends with a "." line.
                peer.Answer("GetAllDevices", "1 Dimmer pack\n.\n");
                peer.Send("DeviceListChanged\n");
                Assert.True(FormHarness.WaitFor(delegate { return h.Form.comboBoxDevices.Items.Count == 1; }));
                // Two requests in all: one made earlier and one caused by the change notice.
                Assert.Equal(2, Array.FindAll(peer.Lines, delegate(string line) { return line == "GetAllDevices"; }).Length);

                // A line with no known keyword is expected at the end of the debug text box.
                peer.Send("Hello\n");
                Assert.True(FormHarness.WaitFor(delegate { return h.Form.textBoxDebug.Text.EndsWith("Hello"); }));
            }
        }

        [Fact]
        public void ExitSavesAndDisconnectsInfoShowsTheAboutBoxAndTheArrowsChangeTabs()
        {
            using (Peer peer = new Peer(2145, '\n'))
            using (FormHarness h = new FormHarness("tcpLastConnectedHost", "localhost"))
            {
                // Right moves from the login tab to the device tab, and Left moves back.
                h.Call("Form1_KeyDown", null, new KeyEventArgs(Keys.Right));
                Assert.Same(h.Get("tabPageDevice"), h.Form.mainTabControl.SelectedTab);
                h.Call("Form1_KeyDown", null, new KeyEventArgs(Keys.Left));
                Assert.Same(h.Get("tabPageLogin"), h.Form.mainTabControl.SelectedTab);

                h.Call("menuItemInfo_Click", null, EventArgs.Empty);
                // The about box is modal; the pump lets the watcher record and close it.
                FormHarness.Pump(200);
                Assert.StartsWith("Information: ", (string)h.Dialogs.Shown[0]);
                Assert.Contains("Version 1.0", (string)h.Dialogs.Shown[0]);

                h.ConnectTcp();
                ConnectionUtil connection = (ConnectionUtil)h.Get("o_Connection");
                Assert.True(connection.Connected);
                // Exit must disconnect and save the host ConnectTcp typed, replacing the
                // "localhost" the harness wrote at start.
                h.Call("menuItemExitProg_Click", null, EventArgs.Empty);
                Assert.False(connection.Connected);
                Assert.Equal("127.0.0.1", new SettingsSaveHelper().GetSetting("tcpLastConnectedHost"));
                h.TakeQuit();
            }
        }

        /// <summary>
        /// Returns the last count entries in order. With 5 lines and count 3, the copy starts at
        /// index 2. Fewer lines than count makes Array.Copy throw.
        /// </summary>
        private static string[] Tail(string[] lines, int count)
        {
            string[] tail = new string[count];
            Array.Copy(lines, lines.Length - count, tail, 0, count);
            return tail;
        }
    }
}
