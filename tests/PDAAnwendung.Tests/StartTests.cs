/*
 * Covers start-up. It checks that the last host survives a close and restart, and that a broken
 * settings file ends Form1.Main with its message. It also checks captions translated from the
 * chosen language file, and the message for a missing language file. Most tests go through
 * FormHarness. The damaged-file test calls Form1.Main itself, with its own DialogWatcher and
 * settings backup.
 */
using System.IO;
using System.Windows.Forms;
using PDAAnwendung;
using PDAAnwendung.Utils;
using Xunit;

namespace PDAAnwendung.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheConnectedHostIsInTheBoxAfterARestart()
        {
            using (Peer peer = new Peer(2145, '\n'))
            using (FormHarness h = new FormHarness("tcpLastConnectedHost", "localhost"))
            {
                h.ConnectTcp();
                Assert.True(FormHarness.WaitFor(delegate { return peer.Connected; }));
                h.Close();

                // Start builds a new Form1 that reads the saved file.
                h.Start();
                Assert.Equal("127.0.0.1", h.Form.panelConUtil.Controls[1].Text);
            }
        }

        [Fact]
        public void ADamagedSettingsFileEndsTheStartWithItsMessage()
        {
            string backup = File.ReadAllText(FormHarness.SettingsFile);
            // The watcher is made before Main, so the modal error box is closed and does not block
            // the test.
            DialogWatcher dialogs = new DialogWatcher();
            try
            {
                // Truncated XML that the settings reader cannot parse.
                File.WriteAllText(FormHarness.SettingsFile, "<settings><setting key=");
                Form1.Main(new string[0]);
                Assert.Equal(new object[] { "Fehler / Error: Die Datei Settings.xcq ist fehlerhaft.\nThe File Settings.xcq is corrupt." }, dialogs.Shown.ToArray());
                // No form is left open, so the start ended after the message.
                Assert.Empty(Application.OpenForms);
            }
            finally
            {
                dialogs.Dispose();
                File.WriteAllText(FormHarness.SettingsFile, backup);
            }
        }

        [Theory]
        [InlineData("English.xcl", "Connect", "File", "Channel")]
        [InlineData("Deutsch.xcl", "Verbinden", "Datei", "Kanal")]
        public void TheStartTranslatesTheCaptions(string file, string connect, string menu, string column)
        {
            using (FormHarness h = new FormHarness("usedLanguageFile", file))
            {
                Assert.Equal(connect, ((TabPage)h.Get("tabPageLogin")).Text);
                Assert.Equal(connect, ((Button)h.Get("buttonConnect")).Text);
                Assert.Equal(menu, h.Form.Menu.MenuItems[0].Text);
                Assert.Equal(column, h.Form.listViewChannels.Columns[0].Text);
                // The arrow caption and "TCP/IP" are the same in both languages.
                Assert.Equal("-->", h.Form.buttonAddress.Text);
                Assert.Equal("TCP/IP", ((ComboBox)h.Get("comboBoxConnectionType")).Text);
            }
        }

        [Fact]
        public void AMissingLanguageFileGivesTheBilingualMessage()
        {
            using (FormHarness h = new FormHarness("usedLanguageFile", "Klingon.xcl"))
            {
                // Gives the watcher ticks to record the error box.
                FormHarness.Pump(200);
                Assert.Equal(new object[] { "Fehler / Error: Die Sprachdatei konnte nicht geladen werden.\nThe Languagefile could not be loaded." }, h.Dialogs.Shown.ToArray());
                h.TakeQuit();
            }
        }
    }
}
