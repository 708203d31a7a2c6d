/*
 * Tests the activity-log stream on a log file under the test's temp folder, which the constructor
 * names in the ActivityLogPath setting. Each test either writes entries through the logger or
 * writes the file directly. It then reads the whole stream with Read and decodes it as UTF-16. The
 * checks cover filtering by application, buffer-size independence, empty files and roots, and the
 * refused encoding, options and missing file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Logger;
using Xunit;

namespace Torritix.Obviria.Update.Tests
{
    public class ActivityLogTests : ServiceTest
    {
        private readonly string _LogPathName;

        public ActivityLogTests()
        {
            // xUnit makes a fresh instance for each test, so each one sets this path before it
            // logs or reads.
            _LogPathName = Path.Combine(TempPath, "log", "ActivityLog.xml");
            Set("ActivityLogPath", _LogPathName);
        }

        private string Read(Predicate<XElement> filter = null, int bufferSize = 4096)
        {
            using (ActivityLogStream stream = new ActivityLogStream(_LogPathName, filter, Language.English))
            using (MemoryStream text = new MemoryStream())
            {
                // Read loops until the stream returns 0, joining chunks of at most bufferSize
                // bytes.
                byte[] buffer = new byte[bufferSize];
                int count;
                while ((count = stream.Read(buffer, 0, bufferSize)) > 0)
                {
                    text.Write(buffer, 0, count);
                }
                return Encoding.Unicode.GetString(text.ToArray());
            }
        }

        private void WriteEntries()
        {
            ILog logger = LogManager.GetLogger(typeof(ActivityLogTests));
            // The angle brackets must come back unchanged after XML parsing, which checks that the
            // stream escapes the message.
            logger.ActivityNormal("ClientApp", "Installed <1> file");
            logger.ActivityNormal("OtherApp", "Scanned");
        }

        [Fact]
        public void TheStreamServesTheEntriesTheServiceWrote()
        {
            WriteEntries();

            XElement all = XElement.Parse(Read());
            XElement client = XElement.Parse(Read(entry => (string)entry.Element("Application") == "ClientApp"));

            Assert.Equal(new[] { "ClientApp", "OtherApp" }, all.Elements("LogEntry").Select(entry => (string)entry.Element("Application")));
            Assert.Equal("Installed <1> file", (string)Assert.Single(client.Elements("LogEntry")).Element("Message"));
        }

        [Fact]
        public void ASmallBufferGivesTheSameText()
        {
            WriteEntries();

            // 7 is odd, so chunks end inside two-byte UTF-16 characters, yet the joined bytes give
            // the same text.
            Assert.Equal(Read(), Read(bufferSize: 7));
        }

        [Fact]
        public void AnEmptyFileGivesNothing()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_LogPathName));
            File.WriteAllText(_LogPathName, string.Empty);

            Assert.Equal(string.Empty, Read());
        }

        [Fact]
        public void AnEmptyRootGivesAnEmptyRoot()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_LogPathName));
            File.WriteAllText(_LogPathName, "<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<LogEntries />\r\n", Encoding.Unicode);

            // The expected text shows the line breaks dropped and the empty root written as start
            // and end tags, not as a self-closing tag.
            Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-16\"?><LogEntries></LogEntries>", Read());
        }

        [Fact]
        public void AFileDeclaredAsUtf8IsRefused()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_LogPathName));
            File.WriteAllText(_LogPathName, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><LogEntries>");

            Assert.Throws<FileFormatException>(() => Read());
        }

        [Fact]
        public void UnsupportedInputsAndAMissingFileAreRefused()
        {
            Assert.Throws<NotSupportedException>(() => new ActivityLogStream(_LogPathName, null, new Language("German")));
            Assert.Throws<NotSupportedException>(() => new ActivityLogStream(_LogPathName, null, Language.English, (LogFormat)1));
            Assert.Throws<NotSupportedException>(() => new ActivityLogStream(_LogPathName, null, Language.English, packageType: (PackageType)1));
            // The first three expect NotSupportedException even though the file is missing, so
            // options are checked before the file is looked for.
            Assert.Throws<FileNotFoundException>(() => new ActivityLogStream(_LogPathName, null, Language.English));
        }
    }
}
