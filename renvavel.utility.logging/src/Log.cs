/*
 * Writes timestamped log lines to a temporary file and, while server reporting is on, queues them
 * for a background thread that sends each one to a server as an HTTP GET query. InitLog must run
 * before Line writes anything to the file, and CloseLogFile and DeleteLogFile end it. Callers of
 * Line and the reporting thread share the queue. The thread sends the first line, removes it only
 * after a reply arrives, and adds any session value the server returns to later requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Reflection;
using System.Web;

namespace renvavel.utility.logging
{
    public static class Log
    {
        private static Thread LoggingThread;
        /// <summary>
        /// The first line is removed only after it is sent, so a failed send retries that same
        /// line.
        /// </summary>
        private static LinkedList<string> lineQueue = new LinkedList<string>();
        private static string application = Assembly.GetEntryAssembly().GetName().Name;
        private static string computer = Environment.UserName+"@"+Environment.MachineName+"."+Environment.UserDomainName;
        private static bool _logToServer = false;
        private static StreamWriter logFile;
        /// <summary>
        /// Set from any non-blank server reply and appended to every later request.
        /// </summary>
        private static string session = null;

        public static string logPath {get;set;}
        public static bool logToServer 
        {
            get
            {
                return _logToServer;
            }
            set
            {
                _logToServer = value;
                // Setting true starts a thread only if none is alive. Setting false leaves a
                // running thread sending what is already queued, while Line stops adding to it.
                if (_logToServer == true)
                {
                    if (LoggingThread == null || LoggingThread.IsAlive == false)
                    {
                        LoggingThread = new Thread(serverReportThread);
                        LoggingThread.Name = "Logging thread";
                        LoggingThread.IsBackground = true;
                        LoggingThread.Start();
                    }
                }
            }
        }
        public static string serverURL {get;set;}

        public static void InitLog()
        {
            try
            {
                // GetTempFileName creates the file and File.Create reopens it empty. If either
                // fails, logFile stays null and Line skips the file.
                string logFileName = Path.GetTempFileName();
                logFile = new StreamWriter(File.Create(logFileName));
                logPath = logFileName;
            }
            catch (Exception)
            {
            }
        }

        public static void CloseLogFile()
        {
            if (logFile != null)
            {
                logFile.Close();
                logFile = null;
            }
        }

        public static void DeleteLogFile()
        {
            if (File.Exists(logPath))
            {
                File.Delete(logPath);
            }
        }

        private static string GetTimeStamp()
        {
            DateTime now = DateTime.Now;
            // Hours are not padded, so 9:05:03.007 gives "9:05 : 03.007".
            return now.Hour + ":" + now.Minute.ToString().PadLeft(2,'0') + " : " + now.Second.ToString().PadLeft(2, '0') + '.' + now.Millisecond.ToString().PadLeft(3, '0');
        }

        private static string HttpGet(string URI)
        {
            // A failed request throws to serverReportThread, which keeps the line and counts the
            // failure.
            WebRequest req = WebRequest.Create(URI);
            using (WebResponse resp = req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
            {
                return sr.ReadToEnd().Trim();
            }
        }

        private static void serverReportThread()
        {
            int failures = 0;
            while (true)
            {
                try
                {
                    while (lineQueue.Count == 0)
                    {
                        Thread.Sleep(100);
                    }
                    // Only the message is URL-encoded. log.php is appended straight to serverURL,
                    // so serverURL supplies any separator.
                    string url = serverURL + "log.php?computer=" + computer + "&application=" + application + "&message=" + WebUtility.UrlEncode(lineQueue.First.Value) + (string.IsNullOrEmpty(session) ? string.Empty : "&session=" + session);
                    string reply = HttpGet(url);
                    if (reply.Trim() != string.Empty)
                    {
                        session = reply;
                    }
                    lock (lineQueue)
                    {
                        lineQueue.RemoveFirst();
                    }
                }
                catch (Exception e)
                {
                    // The count is never reset after a success. The 17th failure (16 > 15) turns
                    // reporting off through the field, so the setter starts no thread, and this
                    // thread ends with its queue left in place.
                    if (failures++ > 15)
                    {
                        _logToServer = false;
                        break;
                    }
                    Thread.Sleep(50);
                }
            }
        }

        private static void LogToServer(string line)
        {
            if (string.IsNullOrEmpty(line)) return;

            // Without a serverURL the line is dropped rather than queued.
            if (!string.IsNullOrEmpty(serverURL))
            {
                // The logging thread removes lines from the same list.
                lock (lineQueue)
                {
                    lineQueue.AddLast(line);
                }
            }
        }

        public static void Line(string line)
        {
            if (logFile != null)
            {
                if (line != null)
                {
                    logFile.WriteLine(GetTimeStamp() + ": " + line);
                }
            }
            // A null line is skipped for the file but still passed here, where LogToServer drops
            // it.
            if (logToServer == true)
            {
                LogToServer(line);
            }
        }
    }
}
