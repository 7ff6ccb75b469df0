/*
 * Turns the mecha core level into a count of earned draws and credits any new ones to HexState
 * each time Award is called. DrawsEarned is also used on load to mark levels already reached as
 * awarded.
 */
using System;
using UnityEngine;

namespace TallaDor
{
    // Grants draws as the mecha core level rises.
    internal static class Watch
    {
        internal static int DrawsEarned(int level)
        {
            level = Math.Max(0, level);
            // One starting draw, plus one per level up to 6, plus one per ten levels: level 0
            // gives 1, level 6 gives 7, level 25 gives 9.
            return 1 + Math.Min(level, 6) + level / 10;
        }

        /// <summary>
        /// Starting at -1 makes the first call log; after that, only level changes are logged.
        /// </summary>
        static int lastLogged = -1;

        internal static void Award()
        {
            try
            {
                // Nothing is credited while saving is unavailable or outside a running, fully
                // loaded game.
                if (!HexState.CanSave || DSPGame.IsMenuDemo || !GameMain.isRunning || GameMain.isLoading) return;
                var mecha = GameMain.mainPlayer?.mecha;
                if (mecha == null) return;
                int level = mecha.coreLevel, earned = DrawsEarned(level);
                if (level != lastLogged)
                {
                    lastLogged = level;
                    Plugin.Log.LogInfo("mecha core level " + level + " (earned=" + earned
                        + ", awarded=" + HexState.AwardedSteps + ")");
                }
                // CreditDraws returns 0 when nothing new was earned, so repeated calls grant
                // nothing twice.
                int grant = HexState.CreditDraws(earned);
                if (grant > 0) Plugin.Log.LogInfo("mecha core level " + level + " -> +"
                    + grant + " draw(s), earned=" + earned + ", pending=" + HexState.Pending);
            }
            catch (Exception e)
            {
                // Errors are logged and kept from leaving Award.
                Plugin.Log.LogWarning("watch: " + e.Message);
            }
        }
    }
}
