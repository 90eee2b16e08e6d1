// Stand-in for the browser engine: process-wide start and stop, with no engine behind it.
using System.Collections.Generic;

namespace CefSharp
{
    /// <summary>
    /// The settings the engine is started with; the stand-in only keeps them.
    /// </summary>
    public class CefSettings
    {
        public string CachePath { get; set; }

        public List<string> CefCommandLineArgs { get; } = new List<string>();
    }

    /// <summary>
    /// Starts and stops the engine once per process.
    /// </summary>
    public static class Cef
    {
        public static bool IsInitialized { get; private set; }

        public static bool Initialize(CefSettings settings)
        {
            IsInitialized = true;
            return true;
        }

        public static void Shutdown()
        {
            IsInitialized = false;
        }
    }
}
