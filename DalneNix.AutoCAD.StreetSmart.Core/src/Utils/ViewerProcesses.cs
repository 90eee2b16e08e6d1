/*
 * Ends each running panorama viewer whose parent process no longer exists, so a leftover viewer
 * cannot hold a sign-in listener. The parent pid comes from the native process query, then is
 * checked by liveness and start time. A failed query counts as a live parent, and errors are
 * logged per process without stopping the loop.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DalneNix.AutoCAD.StreetSmart.Utils
{
    /// <summary>
    /// A viewer whose parent process is gone has been orphaned by a killed AutoCAD and
    /// must not linger, because it may own the listener our sign-in waits on.
    /// </summary>
    internal static class ViewerProcesses
    {
        /// <summary>
        /// Pointer-sized fields in the native basic-information order; the last holds the parent's
        /// pid.
        /// </summary>
        private struct PROCESS_BASIC_INFORMATION
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass,
            ref PROCESS_BASIC_INFORMATION processInformation, int processInformationLength, out int returnLength);

        public static void KillOrphanedViewers()
        {
            foreach (var p in Process.GetProcessesByName("DalneNix.AutoCAD.PanoramaViewer"))
            {
                using (p)
                {
                    try
                    {
                        // Any exception here, including from reading the handle, is logged below
                        // and leaves that viewer running.
                        if (HasLiveParent(p))
                            continue;
                        p.Kill(entireProcessTree: true);
                        Logger.LogAction(Logger.LogLev.LogInformation, $"ViewerProcesses: ended leftover viewer (pid {p.Id}) whose AutoCAD is gone");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogAction(Logger.LogLev.LogError, $"ViewerProcesses.KillOrphanedViewers (pid {p.Id}) : {ex.Message}");
                    }
                }
            }
        }

        private static bool HasLiveParent(Process p)
        {
            var pbi = new PROCESS_BASIC_INFORMATION();
            // A nonzero status means the query failed, so the viewer is kept rather than killed on
            // uncertainty.
            if (NtQueryInformationProcess(p.Handle, 0 /* ProcessBasicInformation */, ref pbi,
                    Marshal.SizeOf(pbi), out _) != 0)
                return true;
            try
            {
                using var parent = Process.GetProcessById(pbi.InheritedFromUniqueProcessId.ToInt32());
                // A recycled pid must not masquerade as the parent.
                return !parent.HasExited && parent.StartTime <= p.StartTime;
            }
            catch (ArgumentException)
            {
                // Thrown when no process has that pid, so the parent is gone and the viewer counts
                // as orphaned.
                return false;
            }
        }
    }
}
