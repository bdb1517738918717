// Stand-in for the Enterprise Library 1.x Logging block, which no package registry serves.
// It holds only what the service calls: each entry becomes one text line, appended to the file
// that its LogFileName extended property names, or else written through System.Diagnostics.Trace.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    /// <summary>
    /// Severity of a log entry
    /// </summary>
    public enum Severity
    {
        Information,
        Warning,
        Error
    }

    /// <summary>
    /// One entry for the logging block
    /// </summary>
    public class LogEntry
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string Category { get; set; }
        public Severity Severity { get; set; }
        public IDictionary ExtendedProperties { get; } = new Hashtable();
    }

    /// <summary>
    /// Writes log entries
    /// </summary>
    public class Logger
    {
        public static void Write(LogEntry entry)
        {
            StringBuilder line = new StringBuilder();
            line.AppendFormat("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}: {4}", DateTime.Now, entry.Severity, entry.Category, entry.Title, entry.Message);
            foreach (DictionaryEntry property in entry.ExtendedProperties)
                line.AppendFormat(" {0}={1}", property.Key, property.Value);

            string fileName = entry.ExtendedProperties["LogFileName"] as string;
            if (fileName == null)
            {
                Trace.WriteLine(line.ToString());
                return;
            }
            string folder = Path.GetDirectoryName(Path.GetFullPath(fileName));
            Directory.CreateDirectory(folder);
            File.AppendAllText(fileName, line.ToString() + Environment.NewLine);
        }
    }
}
