using System;
using System.Windows.Forms;
using renvavel.utility.logging;

namespace renvavel.utility.UnhandledException
{
    /// <summary>
    /// Shows an unhandled exception before the process ends and lets the user mail a bug report.
    /// </summary>
    public partial class UnhandledExceptionForm : Form
    {
        private Exception exception;

        public UnhandledExceptionForm(UnhandledExceptionEventArgs e) : this(e.ExceptionObject as Exception, e.ExceptionObject)
        {}

        public UnhandledExceptionForm(Exception e) : this(e, e)
        {}

        private UnhandledExceptionForm(Exception exception, object details)
        {
            InitializeComponent();
            this.exception = exception;
            detailsTextBox.Text = details.ToString();
        }

        private void sendButton_Click(object sender, EventArgs e)
        {
            // The log is held open for writing, and the report packs and then deletes it.
            Log.CloseLogFile();
            BugReportGenerator generator = new BugReportGenerator();
            generator.AddException(exception);
            generator.AddLog(Log.logPath);
            string bugReport = generator.GenerateBugReport();

            if (BugReportSender.Send(bugReport))
            {
                statusLabel.Text = "The bug report was sent.";
            }
            else
            {
                statusLabel.Text = "The bug report could not be sent.";
            }
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
