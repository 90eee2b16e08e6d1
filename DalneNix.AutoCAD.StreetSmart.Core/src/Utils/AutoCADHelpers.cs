using System.Diagnostics;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DalneNix.AutoCAD.StreetSmart.Utils
{
    /// <summary>
    /// Facts about the running host and its drawing.
    /// </summary>
    public static class AutoCADHelpers
    {
        /// <summary>
        /// "Civil 3D", "Map 3D" or "AutoCAD", read from the host's PRODUCT system variable.
        /// </summary>
        public static string GetActiveAutodeskProduct()
        {
            string product = Application.GetSystemVariable("PRODUCT") as string ?? "";
            if (product.Contains("Civil 3D"))
            {
                return "Civil 3D";
            }
            if (product.Contains("Map 3D"))
            {
                return "Map 3D";
            }
            return "AutoCAD";
        }

        public static bool IsMap3DOrCivil3D()
        {
            string product = GetActiveAutodeskProduct();
            return product == "Map 3D" || product == "Civil 3D";
        }

        /// <summary>
        /// Waits, polling every pollMs, until the document's database has no open transaction.
        /// Returns false when one is still open after timeoutMs.
        /// </summary>
        public static bool WaitForTransactionToFinish(Document doc, int pollMs, int timeoutMs)
        {
            var watch = Stopwatch.StartNew();
            while (doc.Database.TransactionManager.TopTransaction != null)
            {
                if (watch.ElapsedMilliseconds >= timeoutMs)
                {
                    Logger.LogAction(Logger.LogLev.LogError, "WaitForTransactionToFinish: a transaction is still open after {0} ms", timeoutMs);
                    return false;
                }
                Thread.Sleep(pollMs);
            }
            return true;
        }
    }
}
