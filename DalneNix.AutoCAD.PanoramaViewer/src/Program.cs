using DalneNix.AutoCAD.PanoramaViewer.Utils;
using System;

namespace DalneNix.AutoCAD.PanoramaViewer
{
    /// <summary>
    /// Chooses the mode from the first argument.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Usage:
        ///   PanoramaViewer --login  &lt;startUrl&gt; &lt;redirectUri&gt;
        ///   PanoramaViewer --logout &lt;signOutUrl&gt;
        ///   PanoramaViewer --viewer &lt;addinHandle&gt;
        /// Returns the mode's exit code, or 2 for an unknown mode. No WPF or CefSharp type is named
        /// here, so the sign-in mode also loads where WPF is missing.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            string mode = args.Length > 0 ? args[0] : null;
            if (mode == "--login" || mode == "--logout")
                return LoginMode.Run(args);
            if (mode == "--viewer")
                return ViewerMode.Run(args);

            Logger.LogAction(Logger.LogLev.LogError, "Program: unknown mode '{0}'", mode ?? "");
            return 2;
        }
    }
}
