// Plain stand-in of the host's support library: a log file, an XML settings file and UMIDs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using ScriptPortal.Vegas;

namespace ScriptPortal.MediaSoftware
{
    /// <summary>Collects entries; Close writes them to the file and the dialog shows them.</summary>
    public class LogFile
    {
        private readonly ScriptPortal.Vegas.Vegas vegas;
        private readonly List<string> entries = new List<string>();

        public LogFile(ScriptPortal.Vegas.Vegas vegas, string path)
        {
            this.vegas = vegas;
            FilePath = path;
        }

        public string FilePath { get; }

        public void AddLogEntry(string entry)
        {
            entries.Add(entry);
        }

        public void Close()
        {
            File.WriteAllLines(FilePath, entries);
        }

        /// <summary>Shows the entries in a modal message, when there are any.</summary>
        public void ShowLogAsDialog(string title)
        {
            if (entries.Count > 0)
            {
                MessageBox.Show(vegas?.MainWindow, FilePath + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, entries), title);
            }
        }
    }

    /// <summary>Named values in a small XML file: &lt;Settings&gt;&lt;Name&gt;value&lt;/Name&gt;...</summary>
    public class XmlSettings
    {
        private readonly string path;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public XmlSettings(string path)
        {
            this.path = path;
        }

        public void Load()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            foreach (XmlElement element in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                values[element.Name] = element.InnerText;
            }
        }

        public void Save()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Settings");
            doc.AppendChild(root);
            foreach (KeyValuePair<string, string> value in values)
            {
                root.AppendChild(doc.CreateElement(value.Key)).InnerText = value.Value;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            doc.Save(path);
        }

        /// <summary>False, and the value untouched, when the setting is absent or not a boolean.</summary>
        public bool GetBool(string name, ref bool value)
        {
            string text;
            bool parsed;
            if (values.TryGetValue(name, out text) && bool.TryParse(text, out parsed))
            {
                value = parsed;
                return true;
            }
            return false;
        }

        public void SetBool(string name, bool value)
        {
            values[name] = value ? "true" : "false";
        }
    }
}

namespace ScriptPortal.MediaSoftware.Tools
{
    /// <summary>A SMPTE UMID: 32 bytes, shown as 64 hex digits.</summary>
    public class UMID
    {
        private readonly byte[] bytes;

        public UMID(byte[] bytes)
        {
            if (bytes == null || bytes.Length != 32)
            {
                throw new ArgumentException("A UMID has 32 bytes.");
            }
            this.bytes = (byte[])bytes.Clone();
        }

        public override string ToString()
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }
    }
}
