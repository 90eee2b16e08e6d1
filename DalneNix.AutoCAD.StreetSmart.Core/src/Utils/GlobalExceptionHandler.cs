using System;
using System.Threading.Tasks;

namespace DalneNix.AutoCAD.StreetSmart.Utils
{
    /// <summary>
    /// Logs exceptions that nothing else caught: unhandled ones of the process and faulted tasks
    /// that were never observed.
    /// </summary>
    public static class GlobalExceptionHandler
    {
        private static bool initialized;

        /// <summary>
        /// Subscribes once per process; later calls do nothing.
        /// </summary>
        public static void EnsureInitialized()
        {
            if (initialized)
            {
                return;
            }
            initialized = true;

            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
                Logger.LogAction(Logger.LogLev.LogError, "Unhandled exception: " + e.ExceptionObject);

            TaskScheduler.UnobservedTaskException += (sender, e) =>
            {
                Logger.LogAction(Logger.LogLev.LogError, "Unobserved task exception: " + e.Exception);
                e.SetObserved();
            };
        }
    }
}
