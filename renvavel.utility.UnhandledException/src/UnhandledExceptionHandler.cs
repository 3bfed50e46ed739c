/*
 * Provides static handlers for crash events. The unhandled-exception and thread-exception handlers
 * show an UnhandledExceptionForm and then kill the current process. The first-chance hook forwards
 * exceptions to listeners registered through OnFirstChanceException, whose add and remove swap a
 * shared delegate field without locks.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;

namespace renvavel.utility.UnhandledException
{
    public delegate void FirstChanceExceptionHandler(object sender, Exception e);

    public static class Handlers
    {
        static FirstChanceExceptionHandler _firstChanceExceptionHandler = null;

        public static event FirstChanceExceptionHandler OnFirstChanceException
        {
            // Reads the current delegate, combines it with the new one and publishes the result
            // with CompareExchange. If another thread changed the field in between, the returned
            // value differs and the loop retries with that newer value.
            add
            {
                FirstChanceExceptionHandler tempHandler = _firstChanceExceptionHandler;
                FirstChanceExceptionHandler newHandler;
                do
                {
                    newHandler = tempHandler;
                    FirstChanceExceptionHandler combinedHandler = (FirstChanceExceptionHandler)Delegate.Combine(newHandler, value);
                    tempHandler = System.Threading.Interlocked.CompareExchange<FirstChanceExceptionHandler>(ref _firstChanceExceptionHandler, combinedHandler, newHandler);
                } while (tempHandler != newHandler);
            }
            // Mirrors add: it removes value from a snapshot and retries until CompareExchange
            // confirms no other thread changed the field meanwhile.
            remove
            {
                FirstChanceExceptionHandler tempHandler = _firstChanceExceptionHandler;
                FirstChanceExceptionHandler newHandler;
                do
                {
                    newHandler = tempHandler;
                    FirstChanceExceptionHandler removedHandler = (FirstChanceExceptionHandler)Delegate.Remove(newHandler, value);
                    tempHandler = System.Threading.Interlocked.CompareExchange<FirstChanceExceptionHandler>(ref _firstChanceExceptionHandler, removedHandler, newHandler);
                } while (tempHandler != newHandler);
            }
        }

        public static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                UnhandledExceptionForm dialog = new UnhandledExceptionForm(e);

                // With a message loop already running on this thread the form opens modally;
                // otherwise Application.Run starts a loop so the form can process input.
                if (Application.MessageLoop)
                {
                    dialog.ShowDialog();
                }
                else
                {
                    Application.Run(dialog);
                }
            }
            finally
            {
                // The process is killed even if building or showing the dialog throws, so
                // execution never continues after an unhandled exception.
                Process.GetCurrentProcess().Kill();
            }
        }

        public static void ThreadExceptionHandler(object sender, ThreadExceptionEventArgs e)
        {
            try
            {
                UnhandledExceptionForm dialog = new UnhandledExceptionForm(e.Exception);

                if (Application.MessageLoop)
                {
                    dialog.ShowDialog();
                }
                else
                {
                    Application.Run(dialog);
                }
            }
            finally
            {
                // As with the AppDomain handler, the process always ends here once the dialog
                // closes or fails.
                Process.GetCurrentProcess().Kill();
            }
        }

        public static void FirstChanceExceptionHandler(object sender, Exception e)
        {
            // Only forwards when at least one listener is registered; with none the call is a
            // no-op. The field is read once, so a listener removed meanwhile cannot make it null.
            FirstChanceExceptionHandler handler = _firstChanceExceptionHandler;
            if (handler != null)
            {
                handler(sender, e);
            }
        }
    }
}
