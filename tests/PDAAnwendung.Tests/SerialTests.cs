/*
 * Tests the serial connection path. ChooseSerial picks the second connection type and a port by
 * index, then presses Connect. One test reaches a line peer through socat and checks that channel
 * values arrive and that port, baud rate and type are saved on close. The other picks a port with
 * no device and expects the error box, with the button still reading Connect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using PDAAnwendung.Utils;
using Xunit;

namespace PDAAnwendung.Tests
{
    /// <summary>
    /// The serial line is a socat pseudo-terminal named COM1 in the current folder, bridged to a
    /// loopback peer; Mono needs stubs/ptyioctl.so preloaded to open it (see README).
    /// </summary>
    public class SerialTests
    {
        /// <summary>
        /// Index 1 of the connection type is the one saved as "Serial"; the port list replaces the
        /// host box as Controls[1].
        /// </summary>
        private static void ChooseSerial(FormHarness h, int port)
        {
            ((ComboBox)h.Get("comboBoxConnectionType")).SelectedIndex = 1;
            ((ComboBox)h.Form.panelConUtil.Controls[1]).SelectedIndex = port;
            h.Click("buttonConnect");
        }

        [Fact]
        public void TheSerialLineFetchesChannelValues()
        {
            // socat creates the COM1 link relative to the current folder, so the folder is set
            // before socat starts.
            Environment.CurrentDirectory = FormHarness.Folder;
            using (Peer peer = new Peer(2145, '\n'))
            using (Process socat = Process.Start("socat", "pty,raw,echo=0,link=COM1 tcp:127.0.0.1:2145"))
            {
                try
                {
                    peer.Answer("GC 5", "CV 5 77\n");
                    // The form only starts once socat has reached the peer and the link exists.
                    Assert.True(FormHarness.WaitFor(delegate { return peer.Connected && File.Exists("COM1"); }));
                    using (FormHarness h = new FormHarness())
                    {
                        ChooseSerial(h, 0);
                        Assert.Empty(h.Dialogs.Shown);
                        // The button text turns to Disconnect once the port is open.
                        Assert.True(FormHarness.WaitFor(delegate { return ((Button)h.Get("buttonConnect")).Text == "Disconnect"; }));

                        h.SelectTab("tabPageChannels");
                        // The answer for channel 5 must show in row 4.
                        Assert.True(FormHarness.WaitFor(delegate { return h.Form.listViewChannels.Items[4].SubItems[1].Text == "77"; }));
                        Assert.True(peer.WaitForLine("StartChannelNotification 1 512"));

                        h.Close();
                        SettingsSaveHelper save = new SettingsSaveHelper();
                        // Port index 0 is saved as "COM1:", with the baud rate 115200.
                        Assert.Equal("COM1:", save.GetSetting("tcpLastUsedCom"));
                        Assert.Equal("115200", save.GetSetting("tcpLastUsedBaudrate"));
                        Assert.Equal("Serial", save.GetSetting("connectionType"));
                    }
                }
                finally
                {
                    // socat is killed even when an assertion fails.
                    socat.Kill();
                }
            }
        }

        [Fact]
        public void APortWithNothingBehindItGivesTheErrorMessage()
        {
            Environment.CurrentDirectory = FormHarness.Folder;
            using (FormHarness h = new FormHarness())
            {
                // Nothing exists behind port index 1, so opening it fails; the button stays
                // Connect.
                ChooseSerial(h, 1);
                Assert.Equal(new object[] { "Error: The server cannot be reached." }, h.Dialogs.Shown.ToArray());
                Assert.Equal("Connect", ((Button)h.Get("buttonConnect")).Text);
            }
        }
    }
}
