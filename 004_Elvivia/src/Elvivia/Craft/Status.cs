using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Elvivia.Craft
{
    // Writes the status in the INI section format: a snapshot of the values and the recent log.
    internal sealed class Status
    {
        private readonly string path;
        internal bool Mirror; // Mirrors log lines to the program log.

        private readonly Dictionary<string, string> values
            = new Dictionary<string, string>(StringComparer.Ordinal);

        private readonly List<string> log = new List<string>();

        internal Status(string path) { this.path = path; }

        internal void Set(string key, string value)
        {
            // Line breaks become spaces so a value stays on its own key=value line.
            values[key] = value.Replace("\r", " ").Replace("\n", " ");
        }

        // The log has no file of its own; it travels in the section as LogCount / Log1...
        internal void Log(string line)
        {
            if (Mirror)
            {
                Program.LogInfo(line);
            }
            // Line breaks become spaces here too, so each entry stays on its own LogN line.
            log.Add(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + line.Replace("\r", " ").Replace("\n", " "));
            // Lines are added one at a time, so one removal keeps the oldest-first log at 200
            // lines.
            if (log.Count > 200) { log.RemoveAt(0); }
        }

        internal void Flush()
        {
            StringBuilder text = new StringBuilder("[Status]\r\n");
            foreach (KeyValuePair<string, string> p in values)
            {
                text.Append(p.Key).Append('=').Append(p.Value).Append("\r\n");
            }
            text.Append("LogCount=").Append(log.Count).Append("\r\n");
            for (int i = 0; i < log.Count; i++)
            {
                text.Append("Log").Append(i + 1).Append('=').Append(log[i]).Append("\r\n");
            }
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text.ToString(), Encoding.Unicode);
            // File.Replace requires the target to exist, so the first flush moves the temp file in
            // instead; either way readers see the old or the new file, never a partial one.
            if (File.Exists(path)) { File.Replace(tmp, path, null); }
            else { File.Move(tmp, path); }
        }
    }
}
