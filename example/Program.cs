/*
 * Opens a small Windows Forms window whose two buttons throw a BoardIOException, one on the UI
 * thread and one on a new worker thread, to exercise the handlers. Main must open the log first,
 * can turn on server logging from the first argument, and must register the handlers before
 * Application.Run starts the message loop.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using renvavel.utility.customExceptions;
using renvavel.utility.logging;
using renvavel.utility.UnhandledException;

namespace renvavel.utility.example
{
    /// <summary>
    /// A host program's part: it opens the log, registers the handlers and throws on demand.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Log.InitLog();
            if (args.Length > 0)
            {
                // The first argument, when given, becomes the log server address; with no
                // arguments only the file log is written.
                Log.serverURL = args[0];
                Log.logToServer = true;
            }
            Log.Line("Example started");

            AppDomain.CurrentDomain.UnhandledException += Handlers.UnhandledExceptionHandler;
            Application.ThreadException += Handlers.ThreadExceptionHandler;
            // FirstChanceException fires for every thrown exception, even one caught later, and
            // the handler passes it on to OnFirstChanceException listeners such as the one below.
            AppDomain.CurrentDomain.FirstChanceException += (sender, e) => Handlers.FirstChanceExceptionHandler(sender, e.Exception);
            Handlers.OnFirstChanceException += (sender, e) => Log.Line("First chance: " + e);

            Button uiThreadButton = new Button { Text = "Throw on the UI thread", Dock = DockStyle.Top };
            uiThreadButton.Click += (sender, e) =>
            {
                Log.Line("UI thread button clicked");
                throw new BoardIOException("The board failed on the UI thread");
            };
            Button workerThreadButton = new Button { Text = "Throw on a worker thread", Dock = DockStyle.Top };
            workerThreadButton.Click += (sender, e) =>
            {
                Log.Line("Worker thread button clicked");
                // An exception on this thread never reaches Application.ThreadException; it goes
                // to AppDomain.UnhandledException instead.
                new Thread(() => { throw new BoardIOException("The board failed on a worker thread"); }).Start();
            };

            Form mainForm = new Form { Text = "renvavel.utility example", ClientSize = new System.Drawing.Size(300, 60) };
            mainForm.Controls.Add(workerThreadButton);
            // With both docked to the top, the button added last sits at the top, where the test
            // clicks at y 10.
            mainForm.Controls.Add(uiThreadButton);
            Application.Run(mainForm);
        }
    }
}
