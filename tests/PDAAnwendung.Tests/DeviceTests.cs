/*
 * Device-tab tests against a peer on port 2145 that serves two devices. The tests check the order
 * of the requests, which control each channel gets, and that values travel both ways. They also
 * check that a Disconnect during fetching is kept, that an empty answer shows a warning, and which
 * SC lines a click on the pan/tilt pad sends. OpenDevice and ControlsOf are shared steps: connect
 * and pick a device, then collect the built controls of one type.
 */
using System;
using System.Windows.Forms;
using PDAAnwendung.Controls;
using PDAAnwendung.PdaDevice;
using Xunit;

namespace PDAAnwendung.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// A peer with two devices: a dimmer pack without pan/tilt (one channel a dropdown) and a
        /// scanner with pan/tilt, Coarse or Fine.
        /// </summary>
        public static Peer DevicePeer(string pan)
        {
            Peer peer = new Peer(2145, '\n');
            // The device list ends with a line holding only ".".
            peer.Answer("GetAllDevices", "1 Dimmer pack\n2 Scanner\n.\n");
            // Start address 7 and three channels, so the channels are DMX 7, 8 and 9. Channel 3
            // has two "Item" lines, which makes it a dropdown.
            peer.Answer("GetDeviceInfo 1", "Name: Dimmer pack\nStartadresse: 7\npan: No\nChannels: 3\n" +
                "Channel1: dim 1\nChannel2: dim 2\nChannel3: mode\nChannel3Item: 0 off\nChannel3Item: 128 chase\n");
            // The pan argument lists 0-based offsets in the order pan, tilt, pan fine, tilt fine.
            // With start address 20, "Fine 0 1 3 4" gives DMX channels 20, 21, 23 and 24, and
            // color stays on 22.
            peer.Answer("GetDeviceInfo 2", "Name: Scanner\nStartadresse: 20\npan: " + pan + "\nChannels: 5\n" +
                "Channel1: pan\nChannel2: tilt\nChannel3: color\nChannel4: panfine\nChannel5: tiltfine\n");
            return peer;
        }

        /// <summary>
        /// Connects, opens the Device tab and waits until both devices are listed. It then picks
        /// one and pumps 100 ms so its channel controls are built.
        /// </summary>
        public static Device OpenDevice(FormHarness h, int index)
        {
            h.ConnectTcp();
            h.SelectTab("tabPageDevice");
            Assert.True(FormHarness.WaitFor(delegate { return h.Form.comboBoxDevices.Items.Count == 2; }));
            h.Form.comboBoxDevices.SelectedIndex = index;
            FormHarness.Pump(100);
            return (Device)h.Form.comboBoxDevices.SelectedItem;
        }

        [Fact]
        public void TheDeviceTabShowsTheServersDevicesAndTalksToTheirChannels()
        {
            using (Peer peer = DevicePeer("No"))
            using (FormHarness h = new FormHarness())
            {
                // Channel 8 is the dimmer's second channel (7 + 1), so its slider should come to
                // 40.
                peer.Answer("GC 8", "CV 8 40\n");
                Device dimmer = OpenDevice(h, 0);

                Assert.Equal("Dimmer pack", h.Form.comboBoxDevices.Items[0].ToString());
                Assert.Equal("Scanner", h.Form.comboBoxDevices.Items[1].ToString());
                Assert.Equal(3, dimmer.Channelcount);
                // The start address is shown with three digits.
                Assert.Equal("Address: 007", h.Form.labelAddress.Text);
                // The notification covers the device's range from 7 to 7 + 3 − 1 = 9. It is asked
                // for before the GC request for each channel.
                Assert.True(peer.WaitForLine("GC 9"));
                Assert.Equal(new string[] { "GetAllDevices", "GetDeviceInfo 1", "GetDeviceInfo 2",
                    "StartChannelNotification 7 9", "GC 7", "GC 8", "GC 9" }, peer.Lines);

                // a label and a slider for each channel, a dropdown for the one with entries
                Control[] sliders = ControlsOf(h, typeof(SliderControl));
                DropdownControl mode = (DropdownControl)ControlsOf(h, typeof(DropdownControl))[0];
                // Two sliders for "dim 1" and "dim 2"; the dropdown holds "off" and "chase".
                Assert.Equal(2, sliders.Length);
                Assert.Equal(2, mode.Items.Count);
                Assert.True(FormHarness.WaitFor(delegate { return ((TrackBar)sliders[1]).Value == 40; }));

                ((TrackBar)sliders[0]).Value = 100;
                // The first slider belongs to DMX 7, so moving it sends its value there.
                Assert.True(peer.WaitForLine("SC 7 100"));
                mode.SelectedIndex = mode.Items.IndexOf(FindItem(mode, "chase"));
                // Picking "chase" sends its entry value 128 on channel 9 (7 + offset 2).
                Assert.True(peer.WaitForLine("SC 9 128"));

                // A value the server pushes unasked for channel 8 must move the matching slider.
                peer.Send("CVC 8 77\n");
                Assert.True(FormHarness.WaitFor(delegate { return ((TrackBar)sliders[1]).Value == 77; }));

                // The address button puts the start address 7 into the DIP calculator and switches
                // to the Tools tab.
                h.Click("buttonAddress");
                Assert.Equal("7", ((TextBox)h.Get("textBoxDipSwitchCalc")).Text);
                Assert.Same(h.Get("tabPageTools"), h.Form.mainTabControl.SelectedTab);
            }
        }

        [Fact]
        public void WithoutControlChangesNoChannelNotificationIsAsked()
        {
            // With receiveControlChanges set to No the GC requests are still sent, but no
            // notification is asked for.
            using (Peer peer = DevicePeer("No"))
            using (FormHarness h = new FormHarness("receiveControlChanges", "No"))
            {
                OpenDevice(h, 0);
                Assert.True(peer.WaitForLine("GC 9"));
                Assert.DoesNotContain("StartChannelNotification 7 9", peer.Lines);
            }
        }

        [Fact]
        public void ADisconnectWhileTheDevicesAreFetchedStays()
        {
            using (Peer peer = DevicePeer("No"))
            using (FormHarness h = new FormHarness())
            {
                h.ConnectTcp();
                // the user presses Disconnect while the list waits between two devices
                Timer user = new Timer();
                // The timer ticks on the UI thread during pumping and presses Disconnect once the
                // peer has seen "GetDeviceInfo 1", that is, while the devices are still being
                // fetched.
                user.Interval = 1;
                user.Tick += delegate
                {
                    if (Array.IndexOf(peer.Lines, "GetDeviceInfo 1") >= 0)
                    {
                        user.Enabled = false;
                        h.Call("buttonConnect_Click", null, EventArgs.Empty);
                    }
                };
                user.Enabled = true;
                h.SelectTab("tabPageDevice");
                FormHarness.Pump(1500);

                // A stopped timer proves the Disconnect ran. The button must still read "Connect"
                // after 1.5 s, so the fetch did not connect again.
                Assert.False(user.Enabled);
                Assert.Equal("Connect", ((Button)h.Get("buttonConnect")).Text);
            }
        }

        [Theory]
        [InlineData("tabPageDevice", "Error: The devices could not be received.")]
        [InlineData("tabPageCommand", "Error: The command list could not be received.")]
        public void AnEmptyAnswerShowsTheReceiveWarning(string page, string warning)
        {
            // This peer has no answers, so the list request gets nothing. Exactly one warning must
            // appear and the device list must stay empty.
            using (Peer peer = new Peer(2145, '\n'))
            using (FormHarness h = new FormHarness())
            {
                h.ConnectTcp();
                h.SelectTab(page);
                Assert.True(FormHarness.WaitFor(delegate { return h.Dialogs.Shown.Count == 1; }));
                Assert.Equal(warning, h.Dialogs.Shown[0]);
                Assert.Empty(h.Form.comboBoxDevices.Items);
            }
        }

        /// <summary>
        /// Coarse: the pad's middle is 127, its far corner 255. Fine: the 16-bit value is split,
        /// the coarse channel taking the high byte and the fine channel the low byte.
        /// </summary>
        [Theory]
        [InlineData("Coarse 0 1", 3, "SC 20 127,SC 21 127", "SC 20 255,SC 21 255")]
        [InlineData("Fine 0 1 3 4", 1, "SC 20 127,SC 21 127,SC 23 255,SC 24 255", "SC 20 255,SC 21 255,SC 23 255,SC 24 255")]
        public void AClickOnThePadSendsPanAndTilt(string pan, int sliders, string middle, string corner)
        {
            using (Peer peer = DevicePeer(pan))
            using (FormHarness h = new FormHarness())
            {
                // The Scanner has five channels and the pan/tilt channels get no slider, so Coarse
                // leaves 5 − 2 = 3 sliders and Fine leaves 5 − 4 = 1.
                OpenDevice(h, 1);
                PositionControl pad = (PositionControl)ControlsOf(h, typeof(PositionControl))[0];
                // the channels with a pan/tilt role get no slider
                Assert.Equal(sliders, ControlsOf(h, typeof(SliderControl)).Length);
                int before = peer.Lines.Length;

                ClickPad(pad, pad.Width / 2, pad.Height / 2);
                // In the far corner the position is (W − 1) × max / (W − 1) = max. That is 255 for
                // Coarse; for Fine, 65535 splits into a high byte of 255 and a low byte of 255.
                ClickPad(pad, pad.Width - 1, pad.Height - 1);

                string expected = middle + "," + corner;
                // Waits until exactly the expected number of new lines has arrived, then compares
                // them in order.
                Assert.True(FormHarness.WaitFor(delegate { return peer.Lines.Length == before + expected.Split(',').Length; }));
                string[] sent = new string[peer.Lines.Length - before];
                Array.Copy(peer.Lines, before, sent, 0, sent.Length);
                Assert.Equal(expected.Split(','), sent);
            }
        }

        private static void ClickPad(PositionControl pad, int x, int y)
        {
            // Calls OnMouseDown directly, which sets the position without any mouse movement.
            FormHarness.CallOn(pad, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }

        public static Control[] ControlsOf(FormHarness h, Type type)
        {
            System.Collections.ArrayList found = new System.Collections.ArrayList();
            foreach (TabPage page in h.Form.tabControlDevices.TabPages)
            {
                foreach (Control c in page.Controls)
                {
                    // Matches the exact type only, and looks only at direct children of each tab
                    // page of the device tab control.
                    if (c.GetType() == type)
                        found.Add(c);
                }
            }
            return (Control[])found.ToArray(typeof(Control));
        }

        private static object FindItem(ComboBox box, string text)
        {
            foreach (object item in box.Items)
            {
                if (item.ToString() == text)
                    return item;
            }
            // No item with that text gives null.
            return null;
        }
    }
}
