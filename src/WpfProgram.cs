/*
 * Entry point that keeps one instance running per session. A later launch signals a named event
 * and exits. In the first instance, a background thread waits on that event and asks the main
 * window to restore itself on the UI thread. The mutex stays held until the window closes.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace ZentaTra
{
    internal static class WpfProgram
    {
        private const string InstanceMutexName = @"Local\ZentaTra.SingleInstance";
        private const string ActivateEventName = @"Local\ZentaTra.Activate";
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

        [STAThread]
        private static void Main()
        {
            bool owned;
            using (var instanceMutex = new Mutex(true, InstanceMutexName, out owned))
            {
                if (!owned)
                {
                    // If the event does not exist yet or cannot be opened, the exception is
                    // swallowed and the second launch still exits.
                    try { using (var existing = EventWaitHandle.OpenExisting(ActivateEventName)) existing.Set(); }
                    catch { }
                    return;
                }

                // This assignment replaces the whole protocol set with TLS 1.2 alone for the
                // process's later HTTPS connections.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                try
                {
                    SetCurrentProcessExplicitAppUserModelID("ZentaTra.Desktop.WingLarge");
                }
                catch { }
                using (var activate = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName))
                {
                    var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                    var window = new WpfMainWindow();
                    var listener = new Thread(() =>
                    {
                        while (true)
                        {
                            // With AutoReset, each Set wakes one wait and resets the event, so
                            // each later launch causes one restore.
                            activate.WaitOne();
                            // BeginInvoke queues the restore on the window's UI thread. Any
                            // exception from queuing ends the loop. Because the thread is a
                            // background thread, it never keeps the process alive.
                            try { window.Dispatcher.BeginInvoke(new Action(window.RestoreWindow)); }
                            catch { break; }
                        }
                    }) { IsBackground = true, Name = "ZentaTra activation listener" };
                    listener.Start();
                    app.Run(window);
                }
                // Keeps the mutex reachable until Run returns, so the instance stays owned for the
                // whole session.
                GC.KeepAlive(instanceMutex);
            }
        }
    }
}
