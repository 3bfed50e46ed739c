/*
 * Tests the bug report: its zip contents, its mailing from the dialog, the first-chance listeners
 * and a full run of the example program. Mail goes to a local SMTP host named by
 * BUGREPORT_SMTP_HOST and is found as files in the stubs mail folder; the example run drives a
 * real window through xdotool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using renvavel.utility.customExceptions;
using renvavel.utility.logging;
using renvavel.utility.UnhandledException;
using Xunit;

namespace renvavel.utility.Tests
{
    public class UnhandledExceptionTests
    {
        static readonly string Bin = Path.GetDirectoryName(typeof(UnhandledExceptionTests).Assembly.Location);
        /// <summary>
        /// Climbs four folders from the test binaries to the stubs folder that LogTests also reads.
        /// </summary>
        internal static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", "stubs"));
        static readonly string MailDir = Path.Combine(Stubs, "mail", "new");

        static Dictionary<string, string> ReadZip(ZipFile zip)
        {
            // The password is built from user, machine and domain names as the report expects;
            // without it the encrypted entries cannot be read.
            zip.Password = (Environment.UserName + "@" + Environment.MachineName + '.' + Environment.UserDomainName).Trim();
            Dictionary<string, string> entries = new Dictionary<string, string>();
            foreach (ZipEntry entry in zip)
            {
                // Every entry must be encrypted, not just readable.
                Assert.True(entry.IsCrypted);
                using (StreamReader reader = new StreamReader(zip.GetInputStream(entry)))
                {
                    entries[entry.Name] = reader.ReadToEnd();
                }
            }
            zip.Close();
            return entries;
        }

        static string TempFileWith(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        static string[] Mails()
        {
            // An absent folder counts as no mail, so before and after lists still compare.
            return Directory.Exists(MailDir) ? Directory.GetFiles(MailDir) : new string[0];
        }

        static string Xdotool(string arguments)
        {
            // timeout stops a search that never matches after 30 seconds, and the exit code check
            // then fails the test.
            Process xdotool = Process.Start(new ProcessStartInfo("timeout", "30 xdotool " + arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = xdotool.StandardOutput.ReadToEnd();
            xdotool.WaitForExit();
            Assert.Equal(0, xdotool.ExitCode);
            // Only the first output line is kept, which for a search is the first matching window
            // id.
            return output.Split('\n')[0];
        }

        [Fact]
        public void ReportPacksExceptionsAndNumberedLogsUnderThePassword()
        {
            string log0 = TempFileWith("log zero");
            string log1 = TempFileWith("log one");
            // Two logs are numbered log0.txt and log1.txt in the order they were added.
            BugReportGenerator generator = new BugReportGenerator(false);
            generator.AddException(new InvalidOperationException("outer message", new ArgumentException("inner message")));
            generator.AddLog(log0);
            generator.AddLog(log1);

            Dictionary<string, string> entries = ReadZip(new ZipFile(generator.GenerateBugReport()));

            Assert.Equal(new[] { "bugReport.xml", "log0.txt", "log1.txt" }, entries.Keys.OrderBy(k => k));
            XmlDocument report = new XmlDocument();
            report.LoadXml(entries["bugReport.xml"]);
            XmlElement outer = (XmlElement)report.SelectSingleNode("/report/Exception");
            Assert.Equal("System.InvalidOperationException", outer.GetAttribute("Type"));
            Assert.Equal("outer message", outer["Message"].InnerText);
            XmlElement inner = (XmlElement)outer.SelectSingleNode("InnerException/Exception");
            Assert.Equal("System.ArgumentException", inner.GetAttribute("Type"));
            Assert.Equal("inner message", inner["Message"].InnerText);
            Assert.Equal("log zero", entries["log0.txt"]);
            Assert.Equal("log one", entries["log1.txt"]);
            // Packing deletes the log files it read.
            Assert.False(File.Exists(log0) || File.Exists(log1));
        }

        [Fact]
        public void ReportSkipsLogsThatAreMissingOrUnnamed()
        {
            BugReportGenerator generator = new BugReportGenerator(false);
            generator.AddLog(null);
            generator.AddLog("");
            // A null name, an empty name and a missing file are all left out, so the single
            // remaining log gets the unnumbered name log.txt.
            generator.AddLog(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            generator.AddLog(TempFileWith("the only log"));

            Dictionary<string, string> entries = ReadZip(new ZipFile(generator.GenerateBugReport()));

            Assert.Equal(new[] { "bugReport.xml", "log.txt" }, entries.Keys.OrderBy(k => k));
        }

        [Fact]
        public void DialogMailsTheBugReport()
        {
            Environment.SetEnvironmentVariable("BUGREPORT_SMTP_HOST", "localhost");
            // Existing mails are recorded so that exactly one new mail can be picked out
            // afterwards.
            string[] before = Mails();
            Log.InitLog();
            Log.Line("line one");
            Log.Line("line two");
            string message = "dialog test " + Guid.NewGuid();

            string status;
            using (UnhandledExceptionForm dialog = new UnhandledExceptionForm(new BoardIOException(message)))
            {
                dialog.Show();
                ((Button)dialog.Controls["sendButton"]).PerformClick();
                // The status is read before the dialog is disposed.
                status = dialog.Controls["statusLabel"].Text;
            }
            // Lets the dialog's window really go, so that no later test finds it by its title.
            Application.DoEvents();

            Assert.Equal("The bug report was sent.", status);

            string mail = File.ReadAllText(Mails().Except(before).Single());
            Assert.Contains("To: bugintake@reports.example", mail);
            // The base64 attachment body follows the blank line after its filename header.
            string attachment = Regex.Match(mail, @"filename=bugReport\.zip\r?\n\r?\n([A-Za-z0-9+/=\r\n]+)").Groups[1].Value;
            Dictionary<string, string> entries = ReadZip(new ZipFile(new MemoryStream(Convert.FromBase64String(attachment))));
            Assert.Contains("<Exception Type=\"" + typeof(BoardIOException).FullName + "\">", entries["bugReport.xml"]);
            Assert.Contains(message, entries["bugReport.xml"]);
            Assert.Matches(@": line one\r?\n.*: line two", entries["log.txt"]);
            // The report sent from the dialog also holds hardware.xml.
            Assert.Contains("hardware.xml", entries.Keys);
        }

        [Fact]
        public void SendOfAMissingReportFailsAndMailsNothing()
        {
            Environment.SetEnvironmentVariable("BUGREPORT_SMTP_HOST", "localhost");
            string[] before = Mails();

            // A report path that does not exist makes Send return false.
            Assert.False(BugReportSender.Send(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())));
            Assert.Equal(before, Mails());
        }

        [Fact]
        public void FirstChanceListenersAreCalledInOrder()
        {
            // None registered: nothing happens.
            Handlers.FirstChanceExceptionHandler(this, new Exception("unheard"));

            List<string> calls = new List<string>();
            FirstChanceExceptionHandler first = (sender, e) => calls.Add("first " + e.Message);
            FirstChanceExceptionHandler removed = (sender, e) => calls.Add("removed " + e.Message);
            FirstChanceExceptionHandler second = (sender, e) => calls.Add("second " + e.Message);
            // OnFirstChanceException is static, so the listeners are removed in finally to keep
            // other tests from triggering them.
            Handlers.OnFirstChanceException += first;
            Handlers.OnFirstChanceException += removed;
            Handlers.OnFirstChanceException += second;
            Handlers.OnFirstChanceException -= removed;
            try
            {
                Handlers.FirstChanceExceptionHandler(this, new Exception("heard"));
            }
            finally
            {
                Handlers.OnFirstChanceException -= first;
                Handlers.OnFirstChanceException -= second;
            }

            // Listeners run in the order they were added, and the removed one is not called.
            Assert.Equal(new[] { "first heard", "second heard" }, calls);
        }

        [Theory]
        [InlineData(10)] // the button that throws on the Windows Forms thread
        [InlineData(33)] // the button that throws on a worker thread
        public void ExampleShowsTheDialogThenEnds(int buttonY)
        {
            // Runs the example under mono so that the real handlers and dialog are used.
            Process example = Process.Start(new ProcessStartInfo("mono", Path.Combine(Bin, "example.exe")) { UseShellExecute = false });
            try
            {
                string window = Xdotool("search --sync --name \"renvavel.utility example\"");
                // Clicks at x 150 and the given height inside the example window.
                Xdotool("mousemove --window " + window + " 150 " + buttonY + " click 1");
                string dialog = Xdotool("search --sync --name \"Unhandled exception\"");
                // Escape reaches the dialog's Close button once the dialog takes keys.
                for (int i = 0; i < 15 && !example.HasExited; i++)
                {
                    Xdotool("key --window " + dialog + " Escape");
                    // Up to 15 tries with two-second waits give the example about 30 seconds to
                    // end.
                    example.WaitForExit(2000);
                }

                Assert.True(example.HasExited, "the example should end");
                Assert.Equal(137, example.ExitCode);
            }
            finally
            {
                // A run that fails is killed so that no example window stays open for later tests.
                if (!example.HasExited)
                {
                    example.Kill();
                }
            }
        }
    }
}
