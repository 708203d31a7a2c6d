/*
 * Drives the service's console entry point with one request per input line and checks that each
 * answer is written as one output line.
 */
using System;
using System.IO;
using Xunit;

namespace Torritix.Obviria.Update.Tests
{
    public class StartTests : ServiceTest
    {
        [Fact]
        public void TheStartAnswersOneRequestALine()
        {
            Set("PluginsFolder", Path.Combine(TempPath, "plugins"));
            TextReader input = Console.In;
            TextWriter output = Console.Out;
            StringWriter answers = new StringWriter();
            // "scan" answers with the operation id as a quoted GUID, "result" with the scan's
            // JSON, and an unknown request with an error line. The end of input makes Main return
            // 0.
            Console.SetIn(new StringReader("scan\nresult\nfly\n"));
            Console.SetOut(answers);
            try
            {
                Assert.Equal(0, Update.Main(new[] { "ClientApp", "1.0" }));
                WaitUntilEnded();
            }
            finally
            {
                Console.SetIn(input);
                Console.SetOut(output);
            }

            string[] lines = answers.ToString().Split(Environment.NewLine);
            Assert.Matches("^\"[0-9a-f-]{36}\"$", lines[0]);
            // No groups were added, so the scan finds no packages.
            Assert.Equal("{\"UpdatePackages\":[],\"ScanReturnCode\":\"Success\"}", lines[1]);
            Assert.Equal("error: unknown request: fly", lines[2]);
        }
    }
}
