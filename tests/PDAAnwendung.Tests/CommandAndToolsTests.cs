/*
 * UI tests for the Command and Tools tabs. The first test has a peer on port 2145 answer each
 * "GetCommandPossibilities" request, then walks the chain of combo boxes and checks the exact
 * lines that reach the peer. The second test sets the DIP-switch calculator's number through its
 * text box, checks that a repaint of only part of the control leaves the switches in place, and
 * changes the number with a click.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PDAAnwendung.Controls;
using Xunit;

namespace PDAAnwendung.Tests
{
    public class CommandAndToolsTests
    {
        [Fact]
        public void TheCommandChainRequestsEachLevelAndSendsTheChoice()
        {
            using (Peer peer = new Peer(2145, '\n'))
            using (FormHarness h = new FormHarness())
            {
                // Each request names the level and the ID chosen one level up. Picking "Devices"
                // (ID 1) asks level 2 with 1, and picking "Scanner" (ID 2) asks level 3 with 2.
                // Each answer line is "<ID> <text>", and the combo shows only the text.
                peer.Answer("GetCommandPossibilities 1 ", "1 Devices\n2 Scenes\n");
                peer.Answer("GetCommandPossibilities 2 1", "1 Dimmer pack\n2 Scanner\n");
                peer.Answer("GetCommandPossibilities 3 2", "1 pan\n2 tilt\n3 color\n");
                h.ConnectTcp();
                h.SelectTab("tabPageCommand");
                ComboBoxCommandControl modul = (ComboBoxCommandControl)h.Get("comboBoxModul");
                ComboBoxCommandControl device = (ComboBoxCommandControl)h.Get("comboBoxDevice");
                ComboBoxCommandControl channel = (ComboBoxCommandControl)h.Get("comboBoxChannel");

                Assert.Equal(new object[] { "Devices", "Scenes" }, ToArray(modul));
                modul.SelectedIndex = 0;
                Assert.Equal(new object[] { "Dimmer pack", "Scanner" }, ToArray(device));
                device.SelectedIndex = 1;
                Assert.Equal(new object[] { "pan", "tilt", "color" }, ToArray(channel));
                channel.SelectedIndex = 2;
                ((CheckBox)h.Get("checkBoxFlagToggle")).Checked = true;
                ((CheckBox)h.Get("checkBoxOverride")).Checked = true;
                ((TrackBar)h.Get("sliderValue")).Value = 45000;
                // With the slider at 45000 the label is expected to read 45.
                Assert.Equal("Value: 45", ((Label)h.Get("labelValue")).Text);

                // The focus handler and the click together must give two RunCommand lines after
                // the three requests: first the chosen value 45000, then 0. The fourth number, 3,
                // comes with both flag boxes ticked.
                h.Call("buttonSend_GotFocus", null, EventArgs.Empty);
                h.Click("buttonSend");

                Assert.True(peer.WaitForLine("RunCommand 1 2 3 3 0"));
                Assert.Equal(new string[] { "GetCommandPossibilities 1 ", "GetCommandPossibilities 2 1",
                    "GetCommandPossibilities 3 2", "RunCommand 1 2 3 3 45000", "RunCommand 1 2 3 3 0" }, peer.Lines);
            }
        }

        [Fact]
        public void TheDipSwitchesFollowTheNumberAndAClickChangesIt()
        {
            using (FormHarness h = new FormHarness())
            {
                h.SelectTab("tabPageTools");
                TextBox box = (TextBox)h.Get("textBoxDipSwitchCalc");
                DipSwitchControl dip = (DipSwitchControl)h.Get("dipSwitchControl");

                box.Text = "37";
                Assert.Equal(37, dip.Value);
                dip.Refresh();
                FormHarness.Pump(100);

                // a repaint of the right half alone draws the switches where they belong
                Rectangle[] knobs = (Rectangle[])((Rectangle[])FormHarness.Get(dip, "dipRectangles")).Clone();
                // Paints only the right half, so the clip rectangle starts at half the width. The
                // centre of the last knob must still come out white there, which means the
                // switches are placed by the control's own size.
                using (Bitmap bitmap = new Bitmap(dip.Width, dip.Height))
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    FormHarness.CallOn(dip, "OnPaint", new PaintEventArgs(g, new Rectangle(dip.Width / 2, 0, dip.Width / 2, dip.Height)));
                    Rectangle last = knobs[9];
                    Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(last.X + last.Width / 2, last.Y + last.Height / 2).ToArgb());
                }
                // The clone taken before the partial paint must equal the rectangles afterwards,
                // so a partial repaint does not move the knobs.
                Assert.Equal(knobs, (Rectangle[])FormHarness.Get(dip, "dipRectangles"));

                // switch 2 (bit 1) is off: a click on its knob turns it on
                Rectangle knob = ((Rectangle[])FormHarness.Get(dip, "dipRectangles"))[1];
                // 37 is binary 100101, so bit 1 is off. A click on that knob sets it and the text
                // box gets 37 + 2 = 39.
                FormHarness.CallOn(dip, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, knob.X + 1, knob.Y + 1, 0));
                Assert.Equal("39", box.Text);

                // Text that is not a number sets the switches to 0.
                box.Text = "no number";
                Assert.Equal(0, dip.Value);
            }
        }

        /// <summary>
        /// Copies the combo items into an array so Assert.Equal can compare them with the expected
        /// item list.
        /// </summary>
        private static object[] ToArray(ComboBox box)
        {
            object[] items = new object[box.Items.Count];
            box.Items.CopyTo(items, 0);
            return items;
        }
    }
}
