/*
 * Collects text entries in memory. On WriteLog it saves them to the path given at construction and
 * shows them in a modal dialog. Entries are never cleared, so a second WriteLog writes and shows
 * every entry again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.IO;

namespace VegasScripts
{
    public class Logger
    {
        private string logFilePath;
        List<string> log = new List<string>();

        public Logger(string logFilePath)
        {
            this.logFilePath = logFilePath;
        }

        private void ShowLog()
        {
            Form logDialog = new Form()
            {
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,

                MaximizeBox = false,
                MinimizeBox = false,
                HelpButton = false,
                ShowInTaskbar = false,
                Text = "Export log",
                AutoSizeMode = AutoSizeMode.GrowOnly,
                AutoSize = true
            };

            TableLayoutPanel panel = new TableLayoutPanel();
            panel.AutoSize = true;
            panel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            panel.GrowStyle = TableLayoutPanelGrowStyle.AddRows;
            panel.ColumnCount = 1;
            logDialog.Controls.Add(panel);

            Label label = new Label();
            label.Text = "Log file: " + logFilePath;
            label.AutoSize = true;
            label.Margin = new Padding(8, 8, 8, 8);
            label.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            panel.Controls.Add(label);

            TextBox logBox = new TextBox();
            // Each entry becomes one line of the read-only box, in the order it was added.
            logBox.Lines = log.ToArray();
            logBox.ReadOnly = true;
            logBox.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            logBox.Margin = new Padding(8, 0, 8, 8);
            logBox.Multiline = true;
            logBox.ScrollBars = ScrollBars.Both;
            logBox.Size = new Size(300, 300);
            panel.Controls.Add(logBox);

            // ShowDialog blocks until the user closes the dialog. A form shown modally is not
            // disposed on close, which is why Dispose is called explicitly.
            logDialog.ShowDialog();
            logDialog.Dispose();
        }

        public void WriteLog()
        {
            if (log.Count > 0)
            {
                // StreamWriter with a path creates or overwrites the file. With no entries,
                // nothing is written and no dialog appears.
                TextWriter tw = new StreamWriter(logFilePath);
                foreach (string entry in log)
                {
                    tw.WriteLine(entry);
                }
                tw.Close();
                ShowLog();
            }
        }
        public void AddLogEntry(string entry)
        {
            log.Add(entry);
        }
    }
}
