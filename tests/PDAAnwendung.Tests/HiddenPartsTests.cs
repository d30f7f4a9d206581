/*
 * Calls by reflection two handlers whose controls the start-up code removes, against a loopback
 * Peer on port 2145. The connection test runs twice on one connection: first the peer echoes
 * everything, then it stays silent and sends one late block. The scene test answers the form's
 * channel queries in advance. It sets DialogWatcher.Handle so the scene form the menu handler
 * opens is filled in and saved without a user.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PDAAnwendung.Tests
{
    /// <summary>
    /// The connection-test tab and the scene menu, which the start-up code takes away; their
    /// handlers still do their work.
    /// </summary>
    public class HiddenPartsTests
    {
        [Fact]
        public void TheConnectionTestCountsWhatWasSentAndEchoed()
        {
            using (Peer peer = new Peer(2145, '\n'))
            using (FormHarness h = new FormHarness())
            {
                // Echo is switched on right after the peer is created and before the form
                // connects, so the first bytes of the test run already come back.
                peer.Echo = true;
                h.ConnectTcp();
                ((ComboBox)h.Get("comboBoxTestMode")).SelectedIndex = 0;
                ((TextBox)h.Get("textBoxTestBytes")).Text = "64";
                ((TextBox)h.Get("textBoxTestDuration")).Text = "1";

                // The labels are read straight after this call, so the one-second run is expected
                // to be over when the handler returns.
                h.Call("buttonTest_Click", null, EventArgs.Empty);

                string sent = ((Label)h.Get("labelSendBytesErg")).Text;
                string received = ((Label)h.Get("labelRecBytesErg")).Text;
                // The sent label starts with a byte count before the first space; "640 Bytes /
                // ..." would give 640, which is ten 64-byte blocks.
                int bytes = Convert.ToInt32(sent.Substring(0, sent.IndexOf(' ')));
                Assert.True(bytes > 0 && bytes % 64 == 0, sent);
                // With every byte echoed, the received count must equal the sent count.
                Assert.StartsWith(bytes + " Bytes / ", received);

                // an echo that never comes ends the wait after the response time (2 s); a late
                // one, 4 s on, is not counted
                peer.Echo = false;
                // The late send runs on its own thread so it can fire while the handler blocks the
                // UI thread; Join keeps the socket open until that send is done.
                Thread late = new Thread(new ThreadStart(delegate { Thread.Sleep(4000); peer.Send(new string('x', 64)); }));
                late.Start();
                h.Call("buttonTest_Click", null, EventArgs.Empty);
                late.Join();
                // With no echo, only one 64-byte block goes out before the run ends.
                Assert.StartsWith("64 Bytes / ", ((Label)h.Get("labelSendBytesErg")).Text);
                Assert.StartsWith("0 Bytes / ", ((Label)h.Get("labelRecBytesErg")).Text);
            }
        }

        [Fact]
        public void SavingASceneSendsTheChannelsOfTheTickedDevices()
        {
            using (Peer peer = DeviceTests.DevicePeer("Coarse 0 1"))
            using (FormHarness h = new FormHarness())
            {
                // Each answer doubles the channel number as its value; for example, "GC 21" is
                // answered with "CV 21 42".
                foreach (int channel in new int[] { 7, 8, 9, 20, 21, 22, 23, 24 })
                    peer.Answer("GC " + channel, "CV " + channel + " " + 2 * channel + "\n");
                string title = null;
                // The watcher calls Handle on every tick for any visible form other than Form1, so
                // this delegate fills in the scene form as soon as it appears.
                h.Dialogs.Handle = delegate(Form scene)
                {
                    title = scene.Text;
                    ((TextBox)FormHarness.Get(scene, "textBoxSceneName")).Text = "show1";
                    ((CheckedListBox)FormHarness.Get(scene, "checkedListBoxDevices")).SetItemChecked(0, false);
                    FormHarness.CallOn(scene, "buttonSaveScene_Click", null, EventArgs.Empty);
                };
                DeviceTests.OpenDevice(h, 0);

                // The title is checked straight after this call, so the scene form is expected to
                // be shown and answered before the handler returns.
                h.Call("menuItemSaveScene_Click", null, EventArgs.Empty);

                Assert.Equal("Save scene", title);
                // Channels 7 to 9 were answered but must not appear; only 20 to 24, with their
                // doubled values, remain after the first entry is unticked.
                Assert.True(peer.WaitForLine("SaveScene show1 20 40 21 42 22 44 23 46 24 48"));
            }
        }
    }
}
