using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace PDAAnwendung.Utils
{
    /// <summary>
    /// Lädt eine Sprachdatei (*.xcl im Ordner Language) und übersetzt Schlüssel in Texte.
    /// </summary>
    public class MultiLanguageHelper
    {
        /// <summary>
        /// False when the file is missing or unreadable; Form1 then shows its bilingual message.
        /// </summary>
        public bool correctFileLoaded = false;

        private Hashtable texts = new Hashtable();

        /// <summary>
        /// Reads every &lt;text key="..."&gt;...&lt;/text&gt; entry of Language\fileName.
        /// </summary>
        public MultiLanguageHelper(string fileName)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(Path.Combine(Form1.StartupPath, "Language", fileName));
                foreach (XmlElement e in doc.DocumentElement.GetElementsByTagName("text"))
                {
                    this.texts[e.GetAttribute("key")] = e.InnerText;
                }
                this.correctFileLoaded = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("MultiLanguageHelper: " + ex.Message);
            }
        }

        /// <summary>
        /// An unknown key is given back as it is.
        /// </summary>
        public string GetTranslation(string key)
        {
            if (this.texts.ContainsKey(key))
                return (string)this.texts[key];

            return key;
        }

        /// <summary>
        /// Replaces the text of the control, its column headers and all child controls, as far as
        /// the text is a key; other texts stay.
        /// </summary>
        public void TranslateAllControlls(Control control)
        {
            if (this.texts.ContainsKey(control.Text))
                control.Text = this.GetTranslation(control.Text);

            if (control is ListView)
            {
                foreach (ColumnHeader column in ((ListView)control).Columns)
                {
                    if (this.texts.ContainsKey(column.Text))
                        column.Text = this.GetTranslation(column.Text);
                }
            }

            foreach (Control child in control.Controls)
            {
                this.TranslateAllControlls(child);
            }
        }

        public void TranslateMainMenu(Form form)
        {
            if (form.Menu != null)
            {
                this.TranslateMenuItems(form.Menu.MenuItems);
            }
        }

        private void TranslateMenuItems(Menu.MenuItemCollection items)
        {
            foreach (MenuItem item in items)
            {
                if (this.texts.ContainsKey(item.Text))
                    item.Text = this.GetTranslation(item.Text);
                this.TranslateMenuItems(item.MenuItems);
            }
        }
    }
}
