using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using renvavel.utility.logging;
using Xunit;

namespace renvavel.utility.Tests
{
    public class LogTests
    {
        [Fact]
        public void FileLogHoldsTimeStampedLinesAndSkipsNull()
        {
            Log.InitLog();
            Log.Line("first line");
            Log.Line(null);
            Log.Line("second line");
            Log.CloseLogFile();

            string[] lines = File.ReadAllLines(Log.logPath);
            // The null line writes nothing, so three calls leave two lines.
            Assert.Equal(2, lines.Length);
            // Each line starts with a time such as "9:05 : 07.123: " before the text.
            Assert.Matches(@"^\d{1,2}:\d\d : \d\d\.\d{3}: first line$", lines[0]);
            Assert.Matches(@"^\d{1,2}:\d\d : \d\d\.\d{3}: second line$", lines[1]);

            Log.DeleteLogFile();
            Assert.False(File.Exists(Log.logPath));
        }

        [Fact]
        public void LinesReachTheLogServerWithTheSessionOfTheFirstReply()
        {
            string received = Path.Combine(UnhandledExceptionTests.Stubs, "log-lines.txt");
            string first = "first " + Guid.NewGuid();
            string second = "second & more " + Guid.NewGuid();
            Log.serverURL = "http://127.0.0.1:8080/";
            Log.logToServer = true;
            try
            {
                Log.Line(first);
                Log.Line("");
                Log.Line(second);

                string[] lines = new string[0];
                Stopwatch waited = Stopwatch.StartNew();
                // Lines are sent in the background, so the file is polled every 100 ms for up to
                // 10 seconds until the second message appears.
                while (!lines.Any(l => l.EndsWith("\t" + second)) && waited.Elapsed.TotalSeconds < 10)
                {
                    Thread.Sleep(100);
                    lines = File.Exists(received) ? File.ReadAllLines(received) : lines;
                }

                // The empty line is not forwarded, so the second message follows the first.
                int index = Array.FindIndex(lines, l => l.EndsWith("\t" + first));
                Assert.True(index >= 0 && index + 1 < lines.Length, "both lines should arrive");
                string[] firstFields = lines[index].Split('\t');
                string[] secondFields = lines[index + 1].Split('\t');
                // Field 3 holds the message, and the "&" arrives unchanged.
                Assert.Equal(second, secondFields[3]);
                // Field 0 holds the session, which stays the same across lines.
                Assert.Equal(firstFields[0], secondFields[0]);
            }
            finally
            {
                // logToServer is static, so it is reset to keep later tests from posting.
                Log.logToServer = false;
            }
        }
    }
}
