using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PDAAnwendung;
using PDAAnwendung.Utils;
using Xunit;

// Every test listens on the program's fixed ports and shares Settings.xcq.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PDAAnwendung.Tests
{
    public delegate bool Condition();

    /// <summary>
    /// Starts Form1 the way Form1.Main does, in the test's output folder, and puts Settings.xcq
    /// back as it was when the test ends.
    /// </summary>
    public class FormHarness : IDisposable
    {
        public static readonly string Folder = Path.GetDirectoryName(typeof(Form1).Assembly.Location);
        public static readonly string SettingsFile = Path.Combine(Folder, "Settings.xcq");

        public Form1 Form;
        public DialogWatcher Dialogs = new DialogWatcher();
        private string settingsBackup;

        public FormHarness() : this(null, null)
        {
        }

        /// <summary>
        /// With a setting given, Settings.xcq gets that value before the start.
        /// </summary>
        public FormHarness(string key, string value)
        {
            Form1.StartupPath = Folder;
            this.settingsBackup = File.ReadAllText(SettingsFile);
            if (key != null)
            {
                SettingsSaveHelper save = new SettingsSaveHelper();
                save.SetSetting(key, value);
                save.Exit();
            }
            Start();
        }

        public void Start()
        {
            this.Form = new Form1(new SettingsSaveHelper());
            this.Form.Show();
            Pump(100);
        }

        /// <summary>
        /// Closes the window as the user does; the form saves its settings.
        /// </summary>
        public void Close()
        {
            this.Form.Close();
            Pump(100);
        }

        public object Get(string name)
        {
            return Get(this.Form, name);
        }

        public static object Get(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        public object Call(string method, params object[] args)
        {
            return CallOn(this.Form, method, args);
        }

        public static object CallOn(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
        }

        public void Click(string button)
        {
            Call(button + "_Click", null, EventArgs.Empty);
            Pump(50);
        }

        public void SelectTab(string page)
        {
            this.Form.mainTabControl.SelectedTab = (TabPage)Get(page);
            Pump(50);
        }

        /// <summary>
        /// Types the host on the connect tab and presses Connect; the peer must be listening.
        /// </summary>
        public void ConnectTcp()
        {
            this.Form.panelConUtil.Controls[1].Text = "127.0.0.1";
            Call("buttonConnect_Click", null, EventArgs.Empty);
            Pump(300);
        }

        /// <summary>
        /// Runs the message loop (timers, events) for the given milliseconds.
        /// </summary>
        public static void Pump(int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Runs the message loop until the condition holds or 5 seconds have passed.
        /// </summary>
        public static bool WaitFor(Condition condition)
        {
            DateTime end = DateTime.Now.AddSeconds(5);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>
        /// After the program's Application.Exit: Mono leaves a quit behind that would end the
        /// next modal loop, of another test; a message box, closed by the watcher, takes it.
        /// </summary>
        public void TakeQuit()
        {
            MessageBox.Show("quit");
        }

        public void Dispose()
        {
            this.Dialogs.Dispose();
            if (!this.Form.IsDisposed)
                Close();
            File.WriteAllText(SettingsFile, this.settingsBackup);
        }
    }

    /// <summary>
    /// Answers the modal windows the program opens: each message box is recorded as
    /// "caption: text" and closed; another form goes to Handle when one is set.
    /// </summary>
    public class DialogWatcher : IDisposable
    {
        public ArrayList Shown = new ArrayList();
        public FormHandler Handle;
        private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

        public delegate void FormHandler(Form form);

        public DialogWatcher()
        {
            this.timer.Interval = 50;
            this.timer.Tick += new EventHandler(this.timer_Tick);
            this.timer.Enabled = true;
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            foreach (Form f in new ArrayList(Application.OpenForms))
            {
                if (f.GetType().Name == "MessageBoxForm")
                {
                    this.Shown.Add(f.Text + ": " + FormHarness.Get(f, "msgbox_text"));
                    f.Close();
                }
                else if (!(f is Form1) && this.Handle != null && f.Visible)
                {
                    this.Handle(f);
                }
            }
        }

        public void Dispose()
        {
            this.timer.Enabled = false;
        }
    }

    /// <summary>
    /// A loopback peer on 127.0.0.1 in place of the light or media server: records each line it
    /// receives and answers the lines it has an answer for; in echo mode it sends every byte back.
    /// </summary>
    public class Peer : IDisposable
    {
        public bool Echo = false;
        private TcpListener listener;
        private Socket client;
        private char delimiter;
        private ArrayList lines = ArrayList.Synchronized(new ArrayList());
        private Hashtable answers = Hashtable.Synchronized(new Hashtable());

        public Peer(int port, char delimiter)
        {
            this.delimiter = delimiter;
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            this.listener.Start();
            Thread thread = new Thread(new ThreadStart(this.Run));
            thread.IsBackground = true;
            thread.Start();
        }

        public void Answer(string line, string answer)
        {
            this.answers[line] = answer;
        }

        public void Send(string text)
        {
            this.client.Send(Encoding.ASCII.GetBytes(text));
        }

        public bool Connected
        {
            get { return this.client != null; }
        }

        public string[] Lines
        {
            get { return (string[])this.lines.ToArray(typeof(string)); }
        }

        public bool WaitForLine(string line)
        {
            return FormHarness.WaitFor(delegate { return this.lines.Contains(line); });
        }

        private void Run()
        {
            try
            {
                this.client = this.listener.AcceptSocket();
                byte[] buffer = new byte[4096];
                string pending = "";
                int count;
                while ((count = this.client.Receive(buffer)) > 0)
                {
                    if (this.Echo)
                    {
                        this.client.Send(buffer, count, SocketFlags.None);
                        continue;
                    }
                    pending += Encoding.ASCII.GetString(buffer, 0, count);
                    int end;
                    while ((end = pending.IndexOf(this.delimiter)) >= 0)
                    {
                        string line = pending.Substring(0, end);
                        pending = pending.Substring(end + 1);
                        this.lines.Add(line);
                        if (this.answers.ContainsKey(line))
                            this.Send((string)this.answers[line]);
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            this.listener.Stop();
            if (this.client != null)
                this.client.Close();
        }
    }
}
