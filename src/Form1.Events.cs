/*
 * Holds Form1's startup, event handlers and helper properties, which drive a DMX channel client
 * over a TCP or serial ConnectionUtil. Main checks the settings file and then runs Form1. The
 * constructor loads the language, builds Methods, starts the timers, fills the 512-row channel
 * list and trims the tab set. Most UI events turn into text commands on the current connection:
 * newline-terminated ones go to the main link and '|'-terminated ones go to its MC connection.
 * Methods does the fetching and display work. Each assignment to the Connection property is passed
 * on to the module combo box, the command-box controls and Methods, so Methods must exist before
 * any connection is created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using PDAAnwendung.Connection;
using PDAAnwendung.Utils;
using PDAAnwendung.PdaDevice;
using System.Security.Cryptography;

namespace PDAAnwendung
{
    public partial class Form1 : Form
    {
        private const string PROGRAM_NAME = "PDA-2-SYMEFEN";
        private const string VERSION = "1.0";
        /// <summary>
        /// Set once in Main from the executable's folder; the constructor reads it to find the
        /// Language folder.
        /// </summary>
        private static string startupPath;
        /// <summary>
        /// Turned on only by the -pdadebug argument; it lets the scene menu run without a live
        /// connection.
        /// </summary>
        private static bool debug = false;
        /// <summary>
        /// Row index in listViewChannels that the Up/Down keys scroll to; it is kept separate from
        /// the list's own selection.
        /// </summary>
        private int selectedIndex=0;
        /// <summary>
        /// This and the two flags below are snapshots of the settings controls, taken when the
        /// Settings tab is shown; leaving the tab compares against them to decide whether to show
        /// the restart notice.
        /// </summary>
        private string comboBoxLanguageSave = "";
        private bool checkBoxMcSave = false;
        private bool checkBoxExtConSave = false;
        /// <summary>
        /// Fires every second to refresh the connection state and the connect button text.
        /// </summary>
        Timer connectionCheck = new Timer();
        /// <summary>
        /// A one-shot marker: the channel slider handler restarts it after each send, and its Tick
        /// switches it off again after 200 ms.
        /// </summary>
        Timer trackBarChannelValueInteractionTimer = new Timer();
        /// <summary>
        /// Polls Methods.CVCOperation at the interval stored under tcpReceiveTimerInterval.
        /// </summary>
        Timer cvcManager = new Timer();
        private SettingsSaveHelper save;
        private MultiLanguageHelper language;
        /// <summary>
        /// Backing field of the Connection property; assign through the property so dependent
        /// controls get the same instance.
        /// </summary>
        private ConnectionUtil o_Connection;
        private Methods methods;
        /// <summary>
        /// True only while the dip switch control is writing its value into the text box; the text
        /// handler checks it so the two controls don't feed each other in a loop.
        /// </summary>
        private bool OnDipChangedEventActiv = false;

        /***************************
        Speicher
        ***************************/
        public const int DMX_CHANNEL_COUNT = 512;

        /***************************
        Konstruktor
        ***************************/
        public Form1(SettingsSaveHelper newSave)
        {
            this.save = newSave;
            // The language file named in the settings is loaded first; if it fails, nothing else
            // is built and the application exits.
            this.language = new MultiLanguageHelper(save.GetSetting("usedLanguageFile"));

            if (this.language.correctFileLoaded) {
                // Methods is created before any handler is wired, because those handlers and the
                // Connection setter call into it.
                this.methods = new Methods(save, language, this);
                this.cvcManager.Tick += new EventHandler(this.cvcManager_Tick);
                // The interval comes straight from the settings as a number of milliseconds.
                this.cvcManager.Interval = save.GetSettingInt("tcpReceiveTimerInterval");
                this.cvcManager.Enabled = true;
                InitializeComponent();

                InitializeMyComponent();

                // wichtige events
                this.comboBoxConnectionType.SelectedIndexChanged += new EventHandler(comboBoxConnectionType_SelectedIndexChanged);
                // Closing also calls the Closed handler, so shutdown work starts as soon as the
                // window begins to close.
                this.Closing += new System.ComponentModel.CancelEventHandler(Form1_Closing);
                this.Closed += new EventHandler(this.Form1_Closed);
                this.mainTabControl.SelectedIndexChanged += new EventHandler(mainTabControl_SelectedIndexChanged);
                this.comboBoxDevices.SelectedValueChanged += new EventHandler(this.comboBoxDevices_SelectedValueChanged);
                this.dipSwitchControl.OnDipChanged += new DipSwitchControl.DipChangedEvent(dipSwitchControl_OnDipChanged);
                this.listViewMCItems.ItemActivate += new EventHandler(listViewMCItems_ItemActivate);
                this.listViewMCItems.SelectedIndexChanged += new EventHandler(listViewMCItems_SelectedIndexChanged);

                // The window title is built from the constants, e.g. "PDA-2-SYMEFEN 1.0".
                this.Text = PROGRAM_NAME + " " + VERSION;

                // connectioncheck
                this.connectionCheck.Interval = 1000;
                // The tick handler is attached on the next line, after the timer is enabled;
                // WinForms timer ticks run through the message loop, so no tick runs between the
                // two lines.
                this.connectionCheck.Enabled = true;
                this.connectionCheck.Tick += new EventHandler(this.connectionCheck_Tick);

                // The interval is set here, but the timer is only enabled by
                // trackBarChannelValue_ValueChanged.
                this.trackBarChannelValueInteractionTimer.Interval = 200;
                this.trackBarChannelValueInteractionTimer.Tick += new EventHandler(this.trackBarChannelValueInteractionTimer_Tick);

                // languages
                foreach (string s in Directory.GetFiles(Form1.StartupPath + "\\" + "Language", "*.xcl")) {
                    // Each *.xcl file in the Language folder becomes a choice, and the file saved
                    // in the settings is preselected.
                    string file = System.IO.Path.GetFileName(s);
                    this.comboBoxLanguage.Items.Add(file);
                    if (file.Equals(save.GetSetting("usedLanguageFile"))) {
                        this.comboBoxLanguage.SelectedItem = file;
                    }
                }

                // multi-language part 1
                this.language.TranslateAllControlls(this);
                // The translation runs after the language list is filled and before the channel
                // rows are added, so it covers the controls as they stand at this point.
                this.language.TranslateMainMenu(this);

                // channellist
                for (int i = 1; i <= DMX_CHANNEL_COUNT; i++) {
                    // One row per DMX channel, numbered 1 to 512 in column 0 with value "0" in
                    // column 1; row index i holds channel i + 1, and handlers elsewhere rely on
                    // that.
                    string[] strings = new string[] { i.ToString(), "0" };
                    System.Windows.Forms.ListViewItem lvi = new ListViewItem(strings);
                    this.listViewChannels.Items.Add(lvi);
                }

                // Attached only after all 512 rows exist, so adding them raises no selection
                // handling.
                listViewChannels.SelectedIndexChanged += new EventHandler(listViewChannels_SelectedIndexChanged);

                // Startup snapshot of the settings controls, so the first tab change already has a
                // baseline to compare with.
                this.checkBoxExtConSave = this.checkBoxExtendedCon.Checked;
                this.checkBoxMcSave = this.checkBoxShowMC.Checked;
                this.comboBoxLanguageSave = (string)this.comboBoxLanguage.SelectedItem;


                // extended Settings
                this.labelExtendedCon.Visible = false;
                // The extended-connection option is hidden; its setting is still read and written
                // when the Settings tab is used.
                this.checkBoxExtendedCon.Visible = false;


                // remove not finished stuff and do not show if not activated
                for (int i = 0; i < this.mainTabControl.TabPages.Count; i++) {
                    // Removes the connection test, connection, command box and command line pages,
                    // and also the media center page unless showMediaCenterControl is "yes". The
                    // i-- after each RemoveAt keeps the next page from being skipped: with pages
                    // [A, ConTest, Connection], removing index 1 moves Connection to index 1,
                    // which is checked again.
                    TabPage tp = this.mainTabControl.TabPages[i];
                    if (tp.Equals(this.tabPageConTest) || tp.Equals(this.tabPageConnection)) {
                        this.mainTabControl.TabPages.RemoveAt(i);
                        i--;
                    }
                    else if (!save.GetSetting("showMediaCenterControl").ToLower().Equals("yes") && tp.Equals(this.tabPageMediaCenter)) {
                        this.mainTabControl.TabPages.RemoveAt(i);
                        i--;
                    }
                    else if (tp.Equals(this.tabPageComBox) || tp.Equals(this.tabPageComLine))
                    {
                        this.mainTabControl.TabPages.RemoveAt(i);
                        i--;
                    }
                }
                // The scene menu is taken out of the main menu here.
                this.mainMenu1.MenuItems.Remove(this.menuItemScene);

                

                // Verbindungseinstellungen
                switch (this.save.GetSetting("connectionType")) {
                    // Maps the stored type to a combo index (TCP to 0, Serial to 1, anything else
                    // to 0). Changing SelectedIndex raises the already-wired handler, which
                    // creates the matching connection object.
                    case "TCP":
                        this.comboBoxConnectionType.SelectedIndex = 0;
                        break;
                    case "Serial":
                        this.comboBoxConnectionType.SelectedIndex = 1;
                        break;
                    default:
                        this.comboBoxConnectionType.SelectedIndex = 0;
                        break;
                }


                for (int i = 0; i < mainTabControl.TabPages.Count; i++) {
                    // Shows the login page first; each selection change runs
                    // mainTabControl_SelectedIndexChanged.
                    TabPage tp = this.mainTabControl.TabPages[i];
                    if (tp.Equals(this.tabPageLogin)) {
                        this.mainTabControl.SelectedIndex = i;
                        break;
                    }
                }
            }
            else {
                // Shown in both languages because no translation is available at this point.
                MessageBox.Show("Die Sprachdatei konnte nicht geladen werden.\nThe Languagefile could not be loaded.", "Fehler / Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                Application.Exit();
            }
        }

        /// <summary>
        /// Ends the 200 ms window that opens after a slider value is sent.
        /// </summary>
        void trackBarChannelValueInteractionTimer_Tick(object sender, EventArgs e)
        {
            this.trackBarChannelValueInteractionTimer.Enabled = false;
        }

        /// <summary>
        /// Moves the channel slider to the selected row's value without sending it, and refetches
        /// channels when the selection jumps far.
        /// </summary>
        void listViewChannels_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (listViewChannels.SelectedIndices.Count == 1)
            {
                int i = listViewChannels.SelectedIndices[0];

                // Row index to channel number: row 0 is channel 1.
                this.methods.TrackBarChannelBound = i + 1;

                // While this flag is set, trackBarChannelValue_ValueChanged sends nothing. Without
                // it, just selecting a channel would send its current value back as an SC command.
                this.methods.TrackBarChannelValueChange = true;
                this.trackBarChannelValue.Value = Convert.ToInt32(listViewChannels.Items[i].SubItems[1].Text);
                // workaround da Value-Changed und das Update des Textlabels zu lange dauern
                System.Windows.Forms.Application.DoEvents();
                // DoEvents runs the pending value-change handling while the flag is still set; the
                // flag is cleared only after that.
                this.methods.TrackBarChannelValueChange = false;

                // Refetches once the selection is more than 10 rows away from the last fetch
                // point. Example: with OldFetchIndex 0, selecting row 11 fetches and moves the
                // point to 11; row 5 then stays inside 1..21 and does not fetch.
                if (i > this.methods.OldFetchIndex + 10 || i < this.methods.OldFetchIndex - 10)
                {
                    this.methods.FetchChannels();
                    this.methods.OldFetchIndex = i;
                }
            }
        }

        /***************************
        Events
        ***************************/

        private void Form1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Runs the same shutdown as the Closed event, with null arguments.
            Form1_Closed(null, null);
        }

        /// <summary>
        /// Shows the selected device's controls, registers and fetches its channels, then shows its
        /// start address.
        /// </summary>
        private void comboBoxDevices_SelectedValueChanged(object sender, System.EventArgs e)
        {
            try
            {
                // A null selection (e.g. after the list is cleared) ends the handler; an exception
                // while showing the device is shown as an error.
                Device dev = (Device)this.comboBoxDevices.SelectedItem;

                // A null selection (e.g. after Reset clears the list) ends the handler.
                if (dev == null)
                    return;

                methods.DisplayDeviceControls(dev);

                // Device Channels Set
                methods.SetDeviceReceiveChannels(dev);
                methods.FetchDeviceChannels(dev, false);


                // Device Values

                this.labelAddress.Visible = true;
                // The address is zero-padded to three digits, e.g. 7 becomes "007".
                this.labelAddress.Text = this.language.GetTranslation("labelAddress") + " " + dev.Startadress.ToString().PadLeft(3, '0');

                this.buttonAddress.Visible = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, this.language.GetTranslation("wordError"));
            }
        }

        /// <summary>
        /// Each tab change tells Methods which view is active, starts or stops page-specific work,
        /// and handles the Settings snapshot and restart notice.
        /// </summary>
        private void mainTabControl_SelectedIndexChanged(System.Object sender, System.EventArgs e)
        {
            // DoEvents lets the new tab paint before the Methods calls below, which can take time.
            System.Windows.Forms.Application.DoEvents();

            // Returns without work if Methods does not exist.
            if (this.methods == null)
                return;

            if (this.mainTabControl.TabPages[this.mainTabControl.SelectedIndex].Equals(this.tabPageChannels)) {
                this.methods.ChannelOverviewSelect();
            }
            else if (this.mainTabControl.TabPages[this.mainTabControl.SelectedIndex].Equals(this.tabPageDevice)) {
                this.methods.DeviceViewSelect();
            }
            else {
                // Any tab other than Channels or Device gets DeSelected.
                this.methods.DeSelected();
            }

            if (this.mainTabControl.TabPages[this.mainTabControl.SelectedIndex].Equals(this.tabPageTools)) {
                // Repaints the dip switches, whose value may have been set while the Tools page
                // was hidden (see buttonAddress_Click).
                this.dipSwitchControl.Refresh();
            }

			if (this.mainTabControl.TabPages[this.mainTabControl.SelectedIndex].Equals(this.tabPageComBox)) {
				this.methods.CommandBoxSelect();
            }

            if (this.mainTabControl.TabPages[this.mainTabControl.SelectedIndex].Equals(this.tabPageMediaCenter)) {
                this.methods.FillMCList();
                this.methods.FillMCServerList();
                // Only the media center page keeps the TC connection open; every other tab stops
                // it.
                this.methods.StartTCConnection();
            }
            else
            {
                this.methods.StopTCConnection();
            }

            if (this.mainTabControl.TabPages[this.mainTabControl.SelectedIndex].Equals(this.tabPageConnection)) {
                this.labelComErrorErg.Text = methods.CommandsError.ToString();
                // The connection page shows the error, received and sent counters, which Reset
                // sets back to zero.
                this.labelComReceivedErg.Text = this.Connection.commandsReceived.ToString();
                this.labelComSendErg.Text = this.Connection.commandsSend.ToString();
            }
            else if (this.mainTabControl.TabPages[this.mainTabControl.SelectedIndex].Equals(this.tabPageCommand)) {
                // The module list is fetched only once per connection: when connected and the list
                // is still empty.
                if (this.Connection.Connected && this.comboBoxModul.Items.Count == 0) {
                    this.comboBoxModul.Fetch("");
                }
            }
            
            if (this.mainTabControl.TabPages[this.mainTabControl.SelectedIndex].Equals(this.tabPageSettings)) {
                // Entering Settings loads the stored values into the controls and refreshes the
                // snapshots in the same statements.
                string usedLanguageFile = save.GetSetting("usedLanguageFile");
                if (this.comboBoxLanguage.Items.Contains(usedLanguageFile)) {
                    this.comboBoxLanguage.SelectedItem = this.comboBoxLanguageSave = usedLanguageFile;
                }

                this.checkBoxExtendedCon.Checked = this.checkBoxExtConSave = save.GetSetting("showExtendedConnectionWindows").ToLower().Equals("yes");
                this.checkBoxShowMC.Checked = this.checkBoxMcSave = save.GetSetting("showMediaCenterControl").ToLower().Equals("yes");
            }
            else {
                // Leaving Settings compares the controls with the snapshots. The handlers below
                // already wrote any change to the settings, so this only tells the user a restart
                // is needed and then takes a new snapshot so the notice shows once.
                if (this.comboBoxLanguageSave != this.comboBoxLanguage.SelectedItem.ToString()
                    || this.checkBoxMcSave != this.checkBoxShowMC.Checked
                    || this.checkBoxExtConSave != this.checkBoxExtendedCon.Checked) {
                    MessageBox.Show(
                        this.language.GetTranslation("infoSettingsRequireRestart"),
                        this.language.GetTranslation("wordInformation"),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);

                    this.checkBoxExtConSave = this.checkBoxExtendedCon.Checked;
                    this.checkBoxMcSave = this.checkBoxShowMC.Checked;
                    this.comboBoxLanguageSave = (string)this.comboBoxLanguage.SelectedItem;
                }
            }
        }

        /// <summary>
        /// Once a second, asks the connection to check itself. The button then shows Disconnect or
        /// Connect, and the connection type can only be changed while disconnected.
        /// </summary>
        private void connectionCheck_Tick(object sender, EventArgs e)
        {
            if (this.Connection != null) {
                this.Connection.CheckConnection();
                this.buttonConnect.Text = (this.Connection.Connected) ? this.language.GetTranslation("buttonDisconnect") : this.language.GetTranslation("buttonConnect");
                this.comboBoxConnectionType.Enabled = !this.Connection.Connected;
            }
        }

        /// <summary>
        /// Writes the settings, disconnects the main link, stops the polling timer and closes the
        /// MC link and its timecode port if one exists.
        /// </summary>
        private void Form1_Closed(object sender, EventArgs e)
        {
            save.Exit();

            this.Connection.Disconnect();
            this.cvcManager.Enabled = false;

            if (this.Connection.HasMCConnection && this.Connection.MCConnection != null)
            {
                this.Connection.MCConnection.Disconnect();
                this.Connection.MCConnection.CloseTimecodePort();
            }
        }

        /// <summary>
        /// Stores the chosen type in the settings and puts a new connection object in place through
        /// the Connection property. The item text "TCP/IP" is saved as "TCP" and "Seriell" as
        /// "Serial"; any other text changes nothing.
        /// </summary>
        private void comboBoxConnectionType_SelectedIndexChanged(object sender, EventArgs e)
        {
            string type = this.comboBoxConnectionType.SelectedItem.ToString();


            switch (type) {
                case "TCP/IP":
                    this.save.SetSetting("connectionType", "TCP");
                    // The TCP connection is told whether media center control is enabled, so it
                    // can manage an MC link; the serial one gets no such flag.
                    this.Connection = new ConnectionTCP(this, this.save, this.language, save.GetSetting("showMediaCenterControl").ToLower().Equals("yes"));
                    break;
                case "Seriell":
                    this.save.SetSetting("connectionType", "Serial");
                    this.Connection = new ConnectionSerial(this, this.save, this.language);
                    break;
            }
        }

        /// <summary>
        /// On the Channels tab, Up/Down scroll 15 rows at a time. Left/Right step between tabs on
        /// any page. Enter re-scrolls the channel list or sends the selected command.
        /// </summary>
        private void Form1_KeyDown(object sender, KeyEventArgs e)
        {
            // Liste auf Channels- Tab
            if (e.KeyCode == Keys.Up && this.mainTabControl.TabPages[this.mainTabControl.SelectedIndex].Equals(this.tabPageChannels)) {
                // Example: from row 5, Up gives -10, which is clamped to 0; from row 500, Down
                // gives 515, which is clamped to 511, the last of the 512 rows.
                selectedIndex -= 15;
                if (selectedIndex < 0)
                    selectedIndex = 0;

                this.listViewChannels.EnsureVisible(selectedIndex);
            }
            if (e.KeyCode == Keys.Down && this.mainTabControl.TabPages[this.mainTabControl.SelectedIndex].Equals(this.tabPageChannels)) {
                selectedIndex += 15;
                if (selectedIndex > this.listViewChannels.Items.Count - 1)
                    selectedIndex = this.listViewChannels.Items.Count - 1;

                this.listViewChannels.EnsureVisible(selectedIndex);
            }

            // Tabs all
            if (e.KeyCode == Keys.Left) {
                int index = this.mainTabControl.SelectedIndex;
                // Stays on the first page; each accepted step fires the tab change handler.
                if (index > 0)
                    this.mainTabControl.SelectedIndex = this.mainTabControl.SelectedIndex - 1;
            }
            if (e.KeyCode == Keys.Right) {
                int index = this.mainTabControl.SelectedIndex;
                if (index < this.mainTabControl.TabPages.Count - 1)
                    this.mainTabControl.SelectedIndex = this.mainTabControl.SelectedIndex + 1;
            }
            
            
            if (e.KeyCode == Keys.Enter) {
                if (this.mainTabControl.TabPages[this.mainTabControl.SelectedIndex].Equals(this.tabPageChannels)) {
                    this.listViewChannels.EnsureVisible(selectedIndex);
                }

                // Senden-Button auf Command-Tab
                if (this.mainTabControl.TabPages[this.mainTabControl.SelectedIndex].Equals(this.tabPageCommand)) {
                    // Enter on the Command page does the same as clicking Send.
                    this.buttonSend_Click(null, null);
                }
            }
        }

        /// <summary>
        /// Toggles the connection. Disconnecting also clears all device and counter state through
        /// Reset. A failed Connect returns a message, which is shown as an error.
        /// </summary>
        private void buttonConnect_Click(object sender, EventArgs e)
        {
            if (this.Connection.Connected)
            {
                this.Connection.Disconnect();
                this.Reset();
            }
            else
            {
                string result = this.Connection.Connect();
                // Connect returns the text "OK" on success; any other text is treated as the error
                // to show.
                if (!result.Equals("OK"))
                    MessageBox.Show(result, this.language.GetTranslation("wordError"));
            }
        }

        /// <summary>
        /// Returns the UI to its disconnected state: empty device list, hidden address controls,
        /// cleared device and module controls, zeroed counters and an empty debug box.
        /// </summary>
        private void Reset()
        {
            this.comboBoxDevices.Items.Clear();
            this.labelAddress.Visible = false;

            this.buttonAddress.Visible = false;

            this.methods.clearDeviceControls();

            this.comboBoxModul.ChainClear();

            this.methods.CommandsError = 0;
            this.Connection.commandsReceived = 0;
            this.Connection.commandsSend = 0;
            this.textBoxDebug.Text = "";
        }

        /***************************
        Programmstart
        ***************************/
        public static void Main(string[] args)
        {
            // -pdadebug is the only recognised argument; any other argument is ignored.
            foreach (string s in args) {
                switch (s) {
                    case "-pdadebug":
                        debug = true;
                        break;
                }
            }

            // The startup folder is taken from the path of the assembly's first module.
            Form1.StartupPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
            SettingsSaveHelper save = new SettingsSaveHelper();

            // The form is created only if the settings file was read correctly; otherwise a
            // two-language message is shown and Main returns.
            if (save.CorrectSetting) {
                Application.Run(new Form1(save));
            }
            else {
                MessageBox.Show("Die Datei Settings.xcq ist fehlerhaft.\nThe File Settings.xcq is corrupt.", "Fehler / Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private void menuItemExitProg_Click(object sender, System.EventArgs e)
        {
            // Runs the close-time cleanup before asking the application to exit.
            this.Form1_Closed(null, null);
            Application.Exit();
        }

        /// <summary>
        /// Runs a throughput test on the live connection in the chosen mode, sized by the byte and
        /// duration text boxes, and shows the results.
        /// </summary>
        private void buttonTest_Click(object sender, EventArgs e)
        {
            if (this.Connection.Connected) {
                PollTest p = new PollTest(this.Connection);

                switch (comboBoxTestMode.SelectedItem.ToString()) {
                    case "Poll":
                        p.Mode = PollTest.TestMode.Poll;
                        break;
                    case "Burst":
                        p.Mode = PollTest.TestMode.Burst;
                        break;
                    default:
                        // An unknown mode returns before any test runs.
                        return;
                }

                p.GeneratRandomTestString(Convert.ToInt32(this.textBoxTestBytes.Text));
                float[] erg = p.StartPoll(Convert.ToInt32(this.textBoxTestDuration.Text));

                // The result array holds sent bytes, received bytes, send rate and receive rate at
                // indexes 0 to 3, each rounded to one decimal.
                this.labelSendBytesErg.Text = Math.Round(erg[0], 1) + " Bytes / " + Math.Round(erg[2], 1) + " kb/s";
                this.labelRecBytesErg.Text = Math.Round(erg[1], 1) + " Bytes / " + Math.Round(erg[3], 1) + " kb/s";
            }
        }

		// sucht die gewählte Aktion und sendet diese
		private void buttonSend_Click(object sender, System.EventArgs e)
        {
            // Sends "RunCommand" followed by the selected chain and a newline, with Force0 set on
            // the slider; focus then moves to the slider, and Force0 is cleared afterwards.
            if (this.Connection.Connected && this.comboBoxModul.ChainSelected())
            {
                // Force0 and Force100000 are only set around the send and cleared again at the end
                // of the method.
                this.sliderValue.Force0 = true;
                this.sliderValue.Force100000 = false;
                string s = "RunCommand";

                s += this.comboBoxModul.GetChainString() + "\n";

                this.Connection.SendCommandNoReply(s);
            }

            this.sliderValue.Focus();

            this.sliderValue.Force0 = false;
        }

        // sucht die gewählte Querschaltung und sendet fade
        private void buttonSend_GotFocus(object sender, System.EventArgs e)
        {
            // Same command as buttonSend_Click, but Force100000 is set unless the override box is
            // checked, and it is cleared again after sending.
            if (this.Connection.Connected && this.comboBoxModul.ChainSelected())
            {
                this.sliderValue.Force0 = false;
                this.sliderValue.Force100000 = !this.checkBoxOverride.Checked;
                
                string s = "RunCommand";

                s += this.comboBoxModul.GetChainString() + "\n";

                this.Connection.SendCommandNoReply(s);
            }

            this.sliderValue.Force100000 = false;
        }

        void sliderValue_ValueChanged(object sender, EventArgs e)
        {
            // Label text is the translated word followed by the slider's current value.
            this.labelValue.Text = this.language.GetTranslation("labelValue") + " " + this.sliderValue.Value;
        }

        private void comboBoxLanguage_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Writes the new language file to the settings at once; the Settings tab handler then
            // shows the restart notice.
            if (this.comboBoxLanguage.SelectedItem != null) {
                this.save.SetSetting("usedLanguageFile", this.comboBoxLanguage.SelectedItem.ToString());
            }
        }

        private void checkBoxExtendedCon_CheckStateChanged(object sender, EventArgs e)
        {
            // Stored as "Yes" or "No"; readers compare the lowercased value with "yes".
            this.save.AddSetting("showExtendedConnectionWindows", (this.checkBoxExtendedCon.Checked) ? "Yes" : "No");
        }

        private void checkBoxShowMC_CheckStateChanged(object sender, EventArgs e)
        {
            // Same "Yes"/"No" form; the constructor reads it to decide whether to keep the media
            // center page.
            this.save.AddSetting("showMediaCenterControl", (this.checkBoxShowMC.Checked) ? "Yes" : "No");
        }

        // Methoden

		private void SetCommandBoxConnection(ConnectionUtil connection)
		{
			// Only CommandBoxCommand controls placed directly on each page get the connection;
			// deeper nested controls are not searched.
			foreach (System.Windows.Forms.TabPage tabpage in this.tabControlComBoxes.TabPages)
			{
				foreach (System.Windows.Forms.Control control in tabpage.Controls)
				{
					if (control is Controls.CommandBoxCommand)
					{
						((Controls.CommandBoxCommand)control).Connection = connection;
					}
				}
			}
		}

        /// <summary>
        /// The single point for replacing the connection: the setter passes the same instance to
        /// the module combo box, every command-box control and Methods, so they all send over one
        /// link.
        /// </summary>
        private ConnectionUtil Connection
        {
            get { return this.o_Connection; }

            set
            {
                this.o_Connection = value;

                this.comboBoxModul.Connection = value;
				this.SetCommandBoxConnection(value);                

                this.methods.Connection = value;
            }
        }

        private void textBoxDipSwitchCalc_TextChanged(object sender, EventArgs e)
        {
            // keine Schleife bauen
            if (!OnDipChangedEventActiv) {
                try {
                    int newValue = Convert.ToInt32(this.textBoxDipSwitchCalc.Text);
                    this.dipSwitchControl.Value = newValue;
                }
                catch (Exception exc) {
                    // Text that does not parse, including an empty box, resets the dip switches to
                    // 0 and writes the message to the console.
                    Console.WriteLine(exc.Message);
                    this.dipSwitchControl.Value = 0;
                }
            }
        }

        void dipSwitchControl_OnDipChanged(int newValue)
        {
            // Sets the guard around the text update, whose TextChanged would otherwise write the
            // same value back into the dip switch control.
            OnDipChangedEventActiv = true;
            this.textBoxDipSwitchCalc.Text = newValue.ToString();
            OnDipChangedEventActiv = false;
        }

        public void ResetMC()
        {
        }

        private void trackBarMCVolume_ValueChanged(object sender, EventArgs e)
        {
            if (this.Connection.HasMCConnection && this.Connection.MCConnection.Connected)
            {
                // MC commands are a word plus arguments ended by '|'; for example, volume 40 is
                // sent as "vol 40|".
                string command = "vol " + this.trackBarMCVolume.Value + "|";
                this.Connection.MCConnection.SendCommandNoReply(command);
            }
        }

        private void hScrollBarMCPos_ValueChanged(object sender, EventArgs e)
        {
            // No seek is sent while methods.MC_TimecodeChange is set, so position changes made
            // under that flag are not echoed back to the MC connection.
            if (!methods.MC_TimecodeChange && this.Connection.HasMCConnection && this.Connection.MCConnection.Connected)
            {
                string command = "seek " + this.hScrollBarMCPos.Value + "|";
                this.Connection.MCConnection.SendCommandNoReply(command);
            }
        }

        private void buttonMCPlay_Click(object sender, EventArgs e)
        {
            if (this.Connection.HasMCConnection && this.Connection.MCConnection.Connected)
            {
                string command = "play" + "|";
                this.Connection.MCConnection.SendCommandNoReply(command);
            }
        }

        private void buttonMCStop_Click(object sender, EventArgs e)
        {
            if (this.Connection.HasMCConnection && this.Connection.MCConnection.Connected)
            {
                string command = "stop" + "|";
                this.Connection.MCConnection.SendCommandNoReply(command);
            }
        }

        private void listViewMCItems_ItemActivate(object sender, EventArgs e)
        {

            if (listViewMCItems.SelectedIndices.Count == 1)
            {
                // The row index is converted to a 1-based item number: activating the first row
                // sends "load 1|".
                int i = listViewMCItems.SelectedIndices[0] + 1;

                if (this.Connection.HasMCConnection && this.Connection.MCConnection.Connected)
                {
                    string command = "load " + i.ToString() + "|";
                    this.Connection.MCConnection.SendCommandNoReply(command);
                }
            }
        }

        private void listViewMCItems_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (listViewMCItems.SelectedIndices.Count == 1)
            {
                int index = listViewMCItems.SelectedIndices[0];
                // The server name comes from column 1 of the row, and it is sent as its index in
                // Methods' server list; unknown servers send nothing.
                string server = listViewMCItems.Items[index].SubItems[1].Text;

                if (this.methods.SVList_ContainsServer(server))
                {
                    int serverIndex = this.methods.SVList_GetServerIndex(server);

                    if (this.Connection.HasMCConnection && this.Connection.MCConnection.Connected)
                    {
                        string command = "tcsel " + serverIndex + "|";
                        this.Connection.MCConnection.SendCommandNoReply(command);
                    }
                }
            }
        }

        private void buttonShow_Click(object sender, EventArgs e)
        {
            if (this.Connection.HasMCConnection && this.Connection.MCConnection.Connected)
            {
                string command = "show" + "|";
                this.Connection.MCConnection.SendCommandNoReply(command);
            }
        }

        private void buttonHide_Click(object sender, EventArgs e)
        {
            if (this.Connection.HasMCConnection && this.Connection.MCConnection.Connected)
            {
                string command = "hide" + "|";
                this.Connection.MCConnection.SendCommandNoReply(command);
            }
        }

        private void buttonNext_Click(object sender, EventArgs e)
        {
            if (this.Connection.HasMCConnection && this.Connection.MCConnection.Connected)
            {
                string command = "next" + "|";
                this.Connection.MCConnection.SendCommandNoReply(command);
            }
        }

        private void buttonPrev_Click(object sender, EventArgs e)
        {
            if (this.Connection.HasMCConnection && this.Connection.MCConnection.Connected)
            {
                string command = "prev" + "|";
                this.Connection.MCConnection.SendCommandNoReply(command);
            }
        }

        private void buttonClear_Click(object sender, EventArgs e)
        {
            if (this.Connection.HasMCConnection && this.Connection.MCConnection.Connected)
            {
                string command = "clr" + "|";
                this.Connection.MCConnection.SendCommandNoReply(command);
            }
        }

        /// <summary>
        /// Sends the slider's value for the bound channel, unless the change came from selecting a
        /// list row or no channel is bound yet.
        /// </summary>
        private void trackBarChannelValue_ValueChanged(object sender, EventArgs e)
        {
            if (!this.methods.TrackBarChannelValueChange &&
                this.Connection.Connected &&
                this.methods.TrackBarChannelBound > 0)
            {
                // Disabling and re-enabling restarts the 200 ms window, so it ends 200 ms after
                // the last send.
                this.trackBarChannelValueInteractionTimer.Enabled = false;

                // Example: channel 5 at value 255 gives "SC 5 255\n".
                string s = "SC " + this.methods.TrackBarChannelBound + " " + this.trackBarChannelValue.Value + "\n";
                this.Connection.SendCommandNoReply(s);

                this.trackBarChannelValueInteractionTimer.Enabled = true;
            }
        }

        private void buttonDmxFull_Click(object sender, EventArgs e)
        {
            // Setting Value raises ValueChanged, so this sends the maximum for the bound channel
            // like a slider move would.
            this.trackBarChannelValue.Value = this.trackBarChannelValue.Maximum;
        }

        private void buttonDmxOff_Click(object sender, EventArgs e)
        {
            this.trackBarChannelValue.Value = this.trackBarChannelValue.Minimum;
        }

        private void menuItemSaveScene_Click(object sender, EventArgs e)
        {
            // Goes on only if a connection exists, the device list is not empty, and the link is
            // up or debug mode is on.
            if (this.Connection == null || ((!this.Connection.Connected && !debug) || this.comboBoxDevices.Items.Count == 0))
                return;

            Device[] devices = new Device[this.comboBoxDevices.Items.Count];
            for (int i = 0; i < devices.Length; i++)
            {
                devices[i] = (Device)this.comboBoxDevices.Items[i];
            }

            this.panelProgressBarDevices.Visible = true;
            this.labelProgressBarTitleDevices.Text = this.language.GetTranslation("fetchDeviceChannelStart");
            this.progressBarDevices.Value = 0;

            System.Windows.Forms.Application.DoEvents();

            // The bar runs from 0 to count - 1, so the last device fills it; with one device the
            // range is 0 to 0.
            this.progressBarDevices.Maximum = devices.Length - 1;
            for (int i = 0; i < devices.Length; i++)
            {
                Device d = devices[i];

                this.progressBarDevices.Value = i;
                this.labelProgressBarTitleDevices.Text = this.language.GetTranslation("fetchDevice") + " " + d.Name;
                System.Windows.Forms.Application.DoEvents();

                // Fetches each device's channel range from its start address; example: start 10
                // with 4 channels fetches 10 to 13.
                methods.FetchChannels(d.Startadress, d.Startadress + d.Channelcount - 1, true);
            }

            this.panelProgressBarDevices.Visible = false;

            // copy 
            string[] channel = new string[DMX_CHANNEL_COUNT];

            for (int i = 0; i < DMX_CHANNEL_COUNT; i++)
            {
                // Copies the value column of all 512 rows, so the scene dialog gets one entry per
                // channel in channel order.
                channel[i] = this.listViewChannels.Items[i].SubItems[1].Text;
            }

            SceneForm f = new SceneForm(devices, channel, this.Connection, this.language);
            f.ShowDialog();
        }

        private void menuItemInfo_Click(object sender, EventArgs e)
        {
            // A fixed information text in a message box whose caption is translated.
            MessageBox.Show("PDA-2-SYMEFEN Version 1.0\n" +
                "Copyright 2007 by Max Mustermann\n\n" +
                "Dieses Programm ist ein Bestandteil des\n" +
                "BrisaBex Projektes. Mehr Informationen unter\n" +
                "www.lichtprojekt.example\n\n" +
                "Danke an: Meine Frau Erika, an das Kernteam\n" + 
                "des BrisaBex Projektes und an das Team\n" +
                "von Digital-Enlightenment",
                this.language.GetTranslation("wordInformation"),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void buttonAddress_Click(object sender, EventArgs e)
        {
            if (this.comboBoxDevices.SelectedItem != null) {
                Device dev = (Device)this.comboBoxDevices.SelectedItem;
                // Setting the text runs textBoxDipSwitchCalc_TextChanged, which puts the device's
                // start address on the dip switches; the Tools tab is then selected to show them.
                this.textBoxDipSwitchCalc.Text = dev.Startadress.ToString();

                for (int i = 0; i < mainTabControl.TabPages.Count; i++) {
                    TabPage tp = this.mainTabControl.TabPages[i];
                    if (tp.Equals(this.tabPageTools)) {
                        this.mainTabControl.SelectedIndex = i;
                        break;
                    }
                }
            }
        }

        private void clButtonWithSpace_Click(object sender, EventArgs e)
        {
            if (sender is Button) {
                Button button = (Button)sender;

                // Adds a separating space first if needed, then the button text and a trailing
                // space: "" becomes "AT ", and "1" becomes "1 AT ".
                if (!this.textBoxComLineString.Text.EndsWith(" ") &&
                    this.textBoxComLineString.Text.Length > 0) {
                    this.textBoxComLineString.Text += " ";
                }

                this.textBoxComLineString.Text += button.Text + " ";
            }
        }

        private void clButtonNoSpace_Click(object sender, EventArgs e)
        {
            if (sender is Button) {
                Button button = (Button)sender;

                // Appends the button text with no space, which lets digits join into one token.
                this.textBoxComLineString.Text += button.Text;
            }
        }

        private void buttonCL_Del_Click(object sender, EventArgs e)
        {
            // Removes the last token by cutting at the last space that is not the final character.
            // Examples: "1 AT 50" becomes "1 AT"; "1 AT " becomes "1"; "ABC" has no such space and
            // becomes "". Empty text skips the loop.
            for (int i = this.textBoxComLineString.Text.Length - 1; i >= 0; i--) {
                char c = this.textBoxComLineString.Text[i];
                if (c == ' ' && i < this.textBoxComLineString.Text.Length - 1) {
                    this.textBoxComLineString.Text = this.textBoxComLineString.Text.Substring(0, i);
                    break;
                }
                else if (i == 0) {
                    this.textBoxComLineString.Text = "";
                }
            }
        }

        private void buttonCL_Enter_Click(object sender, EventArgs e)
        {
            if (this.Connection != null && this.Connection.Connected) {
                // Sends the command line and waits for the reply. Trailing newlines and all
                // carriage returns are removed before the reply is shown.
                string command = "CommandLineCommand " + this.textBoxComLineString.Text + "\n";
                string returnstring = this.Connection.SendCommandWithReply(command);
                returnstring = returnstring.TrimEnd(new char[] { '\n' }).Replace("\r", "");
                this.labelComLineReceive.Text = returnstring;

                // The input is cleared only if the reply is not empty; otherwise the typed line
                // stays for another try.
                if (!returnstring.Equals("")) {
                    this.textBoxComLineString.Text = "";
                }
            }
        }

        private void cvcManager_Tick(object sender, EventArgs e) {
            // Each tick hands control to Methods at the configured interval.
            this.methods.CVCOperation();
        }
		#region Eventwrapper

		/// <summary>
		/// Public entry points that pass received main-link text, MC text and timecodes on to
		/// Methods.
		/// </summary>
		public void CommandReceived(string Command) {
			this.methods.CommandReceived(Command);
		}

		public void MCCommandReceived(string Command) {
			this.methods.MCCommandReceived(Command);
		}

		public void MCTimecodeReceived(string code) {
			this.methods.MCTimecodeReceived(code);
		}
		#endregion

		/// <summary>
		/// Exposes the 200 ms slider timer so other classes can read its state.
		/// </summary>
		public Timer TBC_ValueInteractionTimer {
			get {
				return trackBarChannelValueInteractionTimer;
			}
		}

        public static string StartupPath {
            get {
                return startupPath;
            }
            set {
                startupPath = value;
            }
        }

        /// <summary>
        /// Showing the fetch panel disables the whole tab control until it is hidden again. Refresh
        /// and DoEvents paint the change at once, even when the caller keeps the UI thread busy
        /// afterwards.
        /// </summary>
        public bool PanelProgressBarFetchVisible
        {
            set {
                this.panelProgressBarFetch.Visible = value;
                this.panelProgressBarFetch.Enabled = value;
                this.mainTabControl.Enabled = !value;
                this.Refresh();
                System.Windows.Forms.Application.DoEvents();
            }
        }

        /// <summary>
        /// Same behaviour as the fetch panel property, for the device progress panel.
        /// </summary>
        public bool PanelProgressBarDevicesVisible
        {
            set
            {
                this.panelProgressBarDevices.Visible = value;
                this.panelProgressBarDevices.Enabled = value;
                this.mainTabControl.Enabled = !value;
                this.Refresh();
                System.Windows.Forms.Application.DoEvents();
            }
        }
    }
}
