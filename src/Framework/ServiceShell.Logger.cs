using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Configuration;

namespace Torritix.Obviria.ServiceShell.Logger
{
    /// <summary>
    /// Writes the activity log: what the service did for which application, for the clients to
    /// read.
    /// </summary>
    public static class ActivityLogger
    {
        private static readonly object _WriteSync = new object();

        /// <summary>
        /// Appends one LogEntry to the activity log file. The first write creates the file as
        /// UTF-16 with the XML declaration and the LogEntries start node; the end node is never
        /// written while the service appends.
        /// </summary>
        public static void ActivityNormal(this ILog logger, string application, string message)
        {
            XElement logEntry = new XElement("LogEntry",
                new XElement("Application", application),
                new XElement("Time", XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.RoundtripKind)),
                new XElement("Message", message));
            string activityLogPathName = ServiceCfg.ActivityLogPath;
            lock (_WriteSync)
            {
                string text = logEntry.ToString(SaveOptions.DisableFormatting) + Environment.NewLine;
                if (!File.Exists(activityLogPathName))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(activityLogPathName)));
                    text = "<?xml version=\"1.0\" encoding=\"UTF-16\"?>" + Environment.NewLine + "<LogEntries>" + Environment.NewLine + text;
                }
                File.AppendAllText(activityLogPathName, text, Encoding.Unicode);
            }
        }
    }
}
