/*
 * Ties the viewer's lifetime to the process that owns a given window. Watch resolves that process
 * from the window handle and, when it exits, asks the current WPF application to shut down on its
 * dispatcher thread. Failures are logged, and the viewer then keeps running unwatched.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;

namespace DalneNix.AutoCAD.PanoramaViewer.Utils
{
    internal static class AutoCadWatcher
    {
        /// <summary>
        /// Held in a static field so the Process object and its Exited subscription stay
        /// referenced.
        /// </summary>
        static Process _autocad;

        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        public static void Watch(IntPtr addinHandle)
        {
            try
            {
                GetWindowThreadProcessId(addinHandle, out uint pid);
                // A zero id means the handle did not resolve to a window.
                if (pid == 0)
                {
                    Logger.LogAction(Logger.LogLev.LogError, "AutoCadWatcher : AutoCAD's window not found, not watching");
                    return;
                }

                _autocad = Process.GetProcessById((int)pid);
                // Without this, Exited is never raised.
                _autocad.EnableRaisingEvents = true;
                _autocad.Exited += (sender, e) =>
                {
                    Logger.LogAction(Logger.LogLev.LogInformation, "AutoCadWatcher : AutoCAD exited, closing viewer");
                    var app = Application.Current;
                    app?.Dispatcher.BeginInvoke(new Action(() => app.Shutdown()));
                };

            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "AutoCadWatcher.Watch : " + ex.Message);
            }
        }
    }
}
