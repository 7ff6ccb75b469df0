/*
 * Harmony prefix on UIRoot.EscapeInputLogic, ordered ahead of other prefixes, that runs before the
 * game's own Escape handling.
 */
using BepInEx;
using HarmonyLib;

namespace TallaDor
{
    // Escape closes the drawing overlay first and is consumed before the game handles it.
    [HarmonyPatch(typeof(UIRoot), "EscapeInputLogic")]
    internal static class HexEscapePatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Prefix()
        {
            // When not drawing, Escape is left untouched for the game to handle.
            if (!HexState.Drawing || !VFInput.escape) return;
            VFInput.UseEscape();
            DrawUI.Close();
        }
    }
}
