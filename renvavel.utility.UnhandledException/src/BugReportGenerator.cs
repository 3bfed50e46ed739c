/*
 * Builds a crash report as a password-protected zip archive. Callers queue exceptions with
 * AddException and existing log files with AddLog, then call GenerateBugReport, which returns the
 * zip's path. GenerateBugReport writes an XML report through the shared tempFile writer, queues it
 * in packPaths together with the logs and, when recordMachineState is set, a separate hardware
 * dump, and then zips every queued file. Line only works between GetATempFile and CloseTempFile,
 * so every method that writes through it must run inside that window. Packing deletes each queued
 * source file, including the caller's log files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Net.Mail;
using System.Management;
using System.Reflection;
using System.Security;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Checksum;

namespace renvavel.utility.UnhandledException
{
    class BugReportGenerator
    {
        private LinkedList<Exception> exceptions = new LinkedList<Exception>();
        private LinkedList<string> logPaths = new LinkedList<string>();
        /// <summary>
        /// Maps a source file path to its entry name inside the zip; Dictionary.Add throws on a
        /// path that is already present, so each path can be queued only once.
        /// </summary>
        private Dictionary<string, string> packPaths = new Dictionary<string, string>();
        /// <summary>
        /// Holds the XML report path while it is written, then is overwritten with the zip path
        /// that PackFiles returns.
        /// </summary>
        private string tempFileName;
        private StreamWriter tempFile;

        /// <summary>
        /// When true, the report also gets the process list and a hardware.xml entry.
        /// </summary>
        internal bool recordMachineState { get; set; }

        internal BugReportGenerator(bool recordMachineState)
        {
            this.recordMachineState = recordMachineState;
        }

        /// <summary>
        /// The parameterless constructor records machine state by default.
        /// </summary>
        internal BugReportGenerator() : this(true)
        {}

        private void Line(string message)
        {
            tempFile.WriteLine(message);
        }

        /// <summary>
        /// Writes one Exception element and recurses into InnerException, so a chain A-&gt;B nests
        /// as Exception A, InnerException, Exception B. The message and stack trace are also sent
        /// to logging.Log.
        /// </summary>
        private void ReportException(Exception e)
        {
            Line("<Exception Type=\"" + e.GetType().ToString() + "\">");
            
            if (e.Message != null)
            {
                // SecurityElement.Escape replaces characters such as < and & so the message cannot
                // break the XML structure.
                Line("<Message>" + SecurityElement.Escape(e.Message) + "</Message>");
                logging.Log.Line(e.GetType().ToString() + ": " + e.Message);
            }

            if (e.StackTrace != null)
            {
                Line("<StackTrace>" + SecurityElement.Escape(e.StackTrace) + "</StackTrace>");
                logging.Log.Line("StackTrace: " + Environment.NewLine + e.StackTrace);
            }

            if (e.InnerException != null)
            {
                Line("<InnerException>");
                ReportException(e.InnerException);
                Line("</InnerException>");
            }
            Line("</Exception>");
        }

        private void ReportLog(string logPath)
        {
            Line("<log>");
            StreamReader rd = new StreamReader(logPath);
            while (!rd.EndOfStream)
            {
                Line(rd.ReadLine());
            }
            Line("</log>");
            rd.Close();
        }

        /// <summary>
        /// Writes to its own temp file rather than tempFile, so it can run after CloseTempFile; the
        /// returned path is then queued for packing.
        /// </summary>
        private string ReportMachineHardware()
        {
            string result = Path.GetTempFileName();
            StreamWriter sw = new StreamWriter(result);

            string[] tables = new string[]{
                "Win32_BootConfiguration",
                "Win32_ComputerSystem",
                "Win32_DisplayConfiguration",
                "Win32_Environment",
                "Win32_OperatingSystem",
                "Win32_PhysicalMemory",
                "Win32_Process",
                "Win32_Processor",
                "Win32_SerialPort",
                "Win32_SerialPortConfiguration",
                "Win32_SerialPortSetting",
                "Win32_USBController",
                "Win32_USBControllerDevice"
            };

            sw.WriteLine("<hardware>");
            foreach (string table in tables)
            {
                sw.WriteLine("<" + table + ">");
                try
                {

                    // Each table is queried with SELECT *, and only properties with a non-null
                    // value are written, one element per property.
                    ManagementObjectSearcher win32Search = new ManagementObjectSearcher("SELECT * FROM " + table);
                    foreach (ManagementObject mo in win32Search.Get())
                    {
                        foreach (PropertyData pd in mo.Properties)
                        {
                            if (pd.Value != null)
                            {
                                sw.WriteLine("<" + pd.Name + ">" +
                                    SecurityElement.Escape(pd.Value.ToString()) +
                                    "</" + pd.Name + ">");
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failing query is recorded inside that table's element, and the loop moves
                    // on to the next table.
                    sw.WriteLine("<error>" + e.Message + "</error>");
                }
                sw.WriteLine("</" + table + ">");
            }

            sw.WriteLine("</hardware>");
            sw.Close();
            return result;
        }

        /// <summary>
        /// Each process gets two separate try blocks, so a property that throws in the first block
        /// does not stop the attempt to list that process's modules.
        /// </summary>
        private void ReportMachineState()
        {
            Line("<Processes>");

            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    Line("<process Name=\"" + p.ProcessName + "\">");
                    Line("<PID>" + p.Id + "</PID>");
                    Line("<ProcessName>" + p.ProcessName + "</ProcessName>");
                    Line("<WindowTitle>" + p.MainWindowTitle + "</WindowTitle>");
                    Line("<Priority>" + p.PriorityClass + "</Priority>");
                    Line("<VersionInfo>" + p.MainModule.FileVersionInfo.ToString() + "</VersionInfo>");
                }
                catch (Exception e)
                {
                    Line("<threw>" + e.Message + "</threw>");
                }

                try
                {
                    Line("<modules>");
                    foreach (ProcessModule pm in p.Modules)
                    {
                        Line("<ModuleName>" + pm.ModuleName + "</ModuleName>");
                        Line("<FileName>" + pm.FileName.Trim() + "</FileName>");
                        Line("<FileVersion>" + pm.FileVersionInfo.FileVersion + "</FileVersion>");
                    }
                }
                catch (Exception e)
                {
                    Line("<threw>" + e.Message + "</threw>");
                }
                Line("</modules>");
                Line("</process>");
                // Disposing releases the handle that Process.GetProcesses opened for this process.
                p.Dispose();
            }
            Line("</Processes>");
        }

        private void ReportLoadedAssemblies()
        {
            Line("<LoadedAssemblies>");
            // Lists every assembly loaded in the current AppDomain at the time of the call.
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Line("<Assembly>");
                Line("<Name>" + a.GetName().Name + "</Name>");
                Line("<Version>" + a.GetName().Version + "</Version>");
                Line("<Architecture>" + a.GetName().ProcessorArchitecture + "</Architecture>");
                Line("<LoadedFromGAC>" + a.GlobalAssemblyCache.ToString() + "</LoadedFromGAC>");
                Line("</Assembly>");
            }
            Line("</LoadedAssemblies>");
        }

        private void GetATempFile()
        {
            // Path.GetTempFileName already creates an empty file. FileMode.Create truncates it,
            // and FileShare.None keeps other openers out while the report is written.
            tempFileName = Path.GetTempFileName();
            FileStream fs = File.Open(
                tempFileName,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None);

            tempFile = new StreamWriter(fs);
        }

        private void CloseTempFile()
        {
            // Closing flushes the buffered text to disk; PackFiles reads the file, so this must
            // happen first.
            tempFile.Close();
        }
        
        private void AddPackFile(string filePath, string name)
        {
            packPaths.Add(filePath, name);
        }

        /// <summary>
        /// Copies each queued file into one zip entry, named by its packPaths value, and optionally
        /// deletes the source once its entry is written.
        /// </summary>
        private string PackFiles(bool deleteWhenComplete)
        {
            string packedFileName = Path.GetTempFileName();


            byte[] buffer = new byte[4096];

            //
            // Zips one or more plain files into a zipped file using zlib compression
            //
            ZipOutputStream stream = new ZipOutputStream(File.Create(packedFileName));
            // Compression level 8 on SharpZipLib's 0–9 scale.
            stream.SetLevel(8);
            // The archive password is built from the current user, machine and domain names, so
            // opening the zip needs those same values.
            stream.Password = (Environment.UserName + "@" + Environment.MachineName + '.' + Environment.UserDomainName).Trim();

            foreach (string filePath in packPaths.Keys)
            {
                ZipEntry entry = new ZipEntry(packPaths[filePath]);
                entry.DateTime = DateTime.Now;

                stream.PutNextEntry(entry);
                using (FileStream fs = File.OpenRead(filePath))
                {
                    // Using a fixed size buffer here makes no noticeable difference for output
                    // but keeps a lid on memory usage.
                    int sourceBytes;
                    do
                    {
                        // Reads up to 4096 bytes per pass; the last Read returns 0, which writes
                        // nothing and ends the loop.
                        sourceBytes = fs.Read(buffer, 0, buffer.Length);
                        stream.Write(buffer, 0, sourceBytes);
                    } while (sourceBytes > 0);
                }
                
                if (deleteWhenComplete)
                {
                    File.Delete(filePath);
                }
            }

            // Finish writes the zip's central directory; Close then closes the underlying file.
            stream.Finish();
            stream.Close();
            
            return packedFileName;
        }

        /// <summary>
        /// The order matters: the XML is fully written and closed before packing, and the hardware
        /// dump is produced only after the XML file is queued.
        /// </summary>
        internal string GenerateBugReport()
        {
            GetATempFile();

            // xml root
            Line("<report>");

            // exceptions
            foreach (Exception ex in exceptions)
            {
                ReportException(ex);
            }

            // environment
            ReportLoadedAssemblies();
            if (recordMachineState)
            {
                ReportMachineState();
            }

            // close xml root
            Line("</report>");
            // The file must be closed before it is queued, or PackFiles could read unflushed or
            // locked content.
            CloseTempFile();

            AddPackFile(tempFileName, "bugReport.xml");

            // Log entry names depend on the count: two logs become log0.txt and log1.txt, one
            // becomes log.txt, and none adds no log entry.
            if (logPaths.Count > 1)
            {
                int i = 0;
                foreach (string logPath in logPaths)
                {
                    AddPackFile(logPath, "log" + i++ + ".txt");
                }
            }
            else if (logPaths.Count == 1)
            {
                AddPackFile(logPaths.First.Value, "log.txt");
            }
            
            if (recordMachineState) 
            {
                AddPackFile(ReportMachineHardware(), "hardware.xml");
            }

            // Passing true deletes bugReport.xml, the log files and hardware.xml after they are
            // packed; only the zip remains.
            tempFileName = PackFiles(true);
            return tempFileName;
        }

        internal void AddException(Exception ex)
        {
            // A null exception is ignored rather than queued.
            if (ex != null)
            {
                exceptions.AddLast(ex);
            }
        }

        internal void AddLog(string logPath)
        {
            // Only files existing at this time are kept.
            if (!String.IsNullOrEmpty(logPath))
            {
                if (File.Exists(logPath))
                {
                    // A queued log file is deleted from disk once GenerateBugReport packs it.
                    logPaths.AddLast(logPath);
                }
            }
        }
    }
}
