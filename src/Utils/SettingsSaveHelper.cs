/*
 * Loads key/value settings from an XML file in the startup folder into a hashtable when
 * constructed, serves them as strings or integers, and writes the whole table back when Exit is
 * called. Values changed through SetSetting or AddSetting live only in memory until Exit saves
 * them, and Exit replaces the file with every key in sorted order. If loading fails, the table
 * stays empty and CorrectSetting stays false, so the getters return their defaults.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace PDAAnwendung.Utils
{
    /// <summary>
    /// Hält die Einstellungen aus Settings.xcq (neben der exe) und schreibt sie beim Beenden zurück.
    /// </summary>
    public class SettingsSaveHelper
    {
        private const string FILE_NAME = "Settings.xcq";

        private Hashtable settings = new Hashtable();
        private bool correctSetting = false;

        /// <summary>
        /// Reads every &lt;setting key="..." value="..."/&gt; entry; a missing or unreadable file
        /// leaves CorrectSetting false.
        /// </summary>
        public SettingsSaveHelper()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(this.FilePath);
                foreach (XmlElement e in doc.DocumentElement.GetElementsByTagName("setting"))
                {
                    // A repeated key keeps the value of its last entry, and a missing attribute
                    // yields an empty string, per XmlElement.GetAttribute.
                    this.settings[e.GetAttribute("key")] = e.GetAttribute("value");
                }
                // This is reached only after the whole file is read, so a failure partway leaves
                // CorrectSetting false but keeps the entries already stored.
                this.correctSetting = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("SettingsSaveHelper: " + ex.Message);
            }
        }

        private string FilePath
        {
            get { return Path.Combine(Form1.StartupPath, FILE_NAME); }
        }

        public bool CorrectSetting
        {
            get { return this.correctSetting; }
        }

        public bool HasSetting(string key)
        {
            return this.settings.ContainsKey(key);
        }

        /// <summary>
        /// An absent key gives an empty string.
        /// </summary>
        public string GetSetting(string key)
        {
            return this.HasSetting(key) ? (string)this.settings[key] : "";
        }

        /// <summary>
        /// An absent or non-numeric value gives 0.
        /// </summary>
        public int GetSettingInt(string key)
        {
            try
            {
                // Convert.ToInt32 throws on an empty string, on text and on numbers outside the
                // int range such as "3000000000", and each of these ends in the catch.
                return Convert.ToInt32(this.GetSetting(key));
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public void AddSetting(string key, string value)
        {
            this.settings[key] = value;
        }

        public void SetSetting(string key, string value)
        {
            this.AddSetting(key, value);
        }

        /// <summary>
        /// Writes all settings back to Settings.xcq.
        /// </summary>
        public void Exit()
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement root = doc.CreateElement("settings");
            doc.AppendChild(root);

            // The keys are copied into a list so they can be sorted, which gives the saved file
            // the same entry order on every save.
            ArrayList keys = new ArrayList(this.settings.Keys);
            keys.Sort();
            foreach (string key in keys)
            {
                XmlElement e = doc.CreateElement("setting");
                e.SetAttribute("key", key);
                e.SetAttribute("value", (string)this.settings[key]);
                root.AppendChild(e);
            }
            doc.Save(this.FilePath);
        }
    }
}
