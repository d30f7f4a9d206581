/*
 * Shows the given devices in a checked list, all ticked at first, with a field for the scene name.
 * Save builds one "SaveScene" line from the name and, for every channel of every ticked device,
 * its DMX channel number and its value in the channel array. It sends that line without waiting
 * for an answer and closes the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PDAAnwendung.Connection;
using PDAAnwendung.PdaDevice;
using PDAAnwendung.Utils;

namespace PDAAnwendung
{
	/// <summary>
	/// Speichert eine Szene: Name und Geräte wählen, der Server bekommt die Werte ihrer Kanäle.
	/// </summary>
	public class SceneForm : Form
	{
		private Label labelSceneName;
		private TextBox textBoxSceneName;
		private Label labelSceneDevices;
		private CheckedListBox checkedListBoxDevices;
		private Button buttonSaveScene;
		private Button buttonCancel;

		private string[] channel;
		private ConnectionUtil connection;

		/// <summary>
		/// channel[i] is the value of DMX channel i + 1, as the channel list shows it.
		/// </summary>
		public SceneForm(Device[] devices, string[] channel, ConnectionUtil connection, MultiLanguageHelper language)
		{
			this.channel = channel;
			this.connection = connection;

			InitializeComponent();

			foreach (Device d in devices)
			{
				// The second argument ticks each device; the list shows each device by its
				// ToString, which is its name.
				this.checkedListBoxDevices.Items.Add(d, true);
			}

			// Runs after InitializeComponent because the texts set there are keys; a key with no
			// entry in the language file keeps its text.
			language.TranslateAllControlls(this);
		}

		private void InitializeComponent()
		{
			this.labelSceneName = new Label();
			this.textBoxSceneName = new TextBox();
			this.labelSceneDevices = new Label();
			this.checkedListBoxDevices = new CheckedListBox();
			this.buttonSaveScene = new Button();
			this.buttonCancel = new Button();

			this.labelSceneName.Location = new Point(8, 8);
			this.labelSceneName.Size = new Size(224, 16);
			this.labelSceneName.Text = "labelSceneName";
			this.textBoxSceneName.Location = new Point(8, 26);
			this.textBoxSceneName.Size = new Size(224, 21);
			this.labelSceneDevices.Location = new Point(8, 54);
			this.labelSceneDevices.Size = new Size(224, 16);
			this.labelSceneDevices.Text = "labelSceneDevices";
			this.checkedListBoxDevices.CheckOnClick = true;
			this.checkedListBoxDevices.Location = new Point(8, 72);
			this.checkedListBoxDevices.Size = new Size(224, 150);
			this.buttonSaveScene.Location = new Point(8, 232);
			this.buttonSaveScene.Size = new Size(108, 24);
			this.buttonSaveScene.Text = "buttonSaveScene";
			this.buttonSaveScene.Click += new EventHandler(this.buttonSaveScene_Click);
			this.buttonCancel.Location = new Point(124, 232);
			this.buttonCancel.Size = new Size(108, 24);
			this.buttonCancel.Text = "buttonCancel";
			this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);

			this.ClientSize = new Size(240, 268);
			this.Controls.Add(this.labelSceneName);
			this.Controls.Add(this.textBoxSceneName);
			this.Controls.Add(this.labelSceneDevices);
			this.Controls.Add(this.checkedListBoxDevices);
			this.Controls.Add(this.buttonSaveScene);
			this.Controls.Add(this.buttonCancel);
			this.Text = "menuItemSaveScene";
		}

		/// <summary>
		/// Sends "SaveScene name" with channel and value of every channel of every ticked device,
		/// e.g. "SaveScene show1 10 255 11 0\n".
		/// </summary>
		private void buttonSaveScene_Click(object sender, EventArgs e)
		{
			string command = "SaveScene " + this.textBoxSceneName.Text;

			foreach (Device d in this.checkedListBoxDevices.CheckedItems)
			{
				foreach (DeviceChannel c in d)
				{
					// The array is 0-based and DMX channels start at 1, so channel 12 reads
					// channel[11].
					command += " " + c.AbsolutChannel + " " + this.channel[c.AbsolutChannel - 1];
				}
			}

			this.connection.SendCommandNoReply(command + "\n");
			this.Close();
		}

		private void buttonCancel_Click(object sender, EventArgs e)
		{
			this.Close();
		}
	}
}
