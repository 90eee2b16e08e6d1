using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using DalneNix.AutoCAD.StreetSmart.Utils;

namespace DalneNix.AutoCAD.StreetSmart.ViewModels
{
    /// <summary>
    /// Coupling between the View-Recordings checkbox and the recorded-cone block:
    /// the cone is shown or erased together with the recordings.
    /// </summary>
    internal static class ConeState
    {
        /// <summary>True while the View-Recordings checkbox is checked.</summary>
        public static bool RecordingsVisible { get; private set; }

        /// <summary>Most recent view-cone action JSON, kept even while its block is
        /// erased so a re-check can redraw the marker.</summary>
        public static string LastConeAction { get; set; }

        /// <summary>Bridge to the cone redraw.</summary>
        public static Action<string> DrawCone { get; set; }

        /// <summary>
        /// Re-checked the box: shows the cone at the current position. Deferred to
        /// AutoCAD's idle point.
        /// </summary>
        public static void ShowWithRecordings()
        {
            // Set before the early return so a cone action that arrives later is still drawn while
            // the box stays checked.
            RecordingsVisible = true;
            if (LastConeAction == null || DrawCone == null)
                return;
            // Subscribing to Idle runs the redraw once at a point where the drawing can be
            // modified; repeated checks before idle would add the handler more than once.
            Application.Idle += DrawLastConeOnIdle;
        }

        /// <summary>Unchecked the box: the cone block is erased from the drawing database.</summary>
        public static void HideWithRecordings()
        {
            RecordingsVisible = false;
            // Unsubscribing here stops a redraw already queued by a quick check-uncheck from
            // bringing the cone back.
            Application.Idle -= DrawLastConeOnIdle;
            ConeBlock.EraseBlockReferences("Cone", false);
        }

        /// <summary>Clears the cone state.</summary>
        public static void Reset()
        {
            LastConeAction = null;
            DrawCone = null;
            Application.Idle -= DrawLastConeOnIdle;
        }

        private static void DrawLastConeOnIdle(object sender, EventArgs e)
        {
            // Unsubscribed first so the handler runs once per request even if the draw throws.
            Application.Idle -= DrawLastConeOnIdle;
            try
            {
                // Re-checked at idle because the box may have been unchecked or the state reset
                // since the handler was queued.
                if (RecordingsVisible && LastConeAction != null)
                    DrawCone?.Invoke(LastConeAction);
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "ConeState.DrawLastConeOnIdle : " + ex.Message);
            }
        }
    }
}
