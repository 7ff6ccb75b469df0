/*
 * Rescales the game's cargo power table in place, always starting from a fixed copy of its
 * starting values so that repeated calls never compound. Apply multiplies each entry by a clamped
 * factor and skips the work when the table already matches. Reset writes the starting values back.
 * Both share the applied flag and lastFactor, which later Apply calls use to decide whether a
 * rebuild is needed.
 */
using System;

namespace TallaDor
{
    /// <summary>Scales the cargo power table by a factor, kept between 0.05 and 4.</summary>
    internal static class CargoTables
    {
        /// <summary>
        /// Source values for every rebuild; they also fix the expected table length at 11.
        /// </summary>
        private static readonly int[] vanillaPower = new int[] { 0, 300, 700, 1100, 1500, 1900, 2300, 2700, 3100, 3500, 3900 };
        private static double lastFactor = 1d;
        private static bool applied;

        private static double Clamp(double f)
        {
            // For example, 0.01 becomes 0.05 and 5 becomes 4.
            return f < 0.05 ? 0.05 : f > 4d ? 4d : f;
        }

        private static bool Near(double a, double b)
        {
            return Math.Abs(a - b) < 1e-09;
        }

        private static bool LooksRight(double factor)
        {
            try
            {
                int[] table = Cargo.powerTable;
                if (table == null || table.Length != vanillaPower.Length) return false;
                // Checks only the last entry: for factor 1.5 it expects round(3900 × 1.5) = 5850.
                // Any read failure counts as a mismatch.
                return table[vanillaPower.Length - 1] == (int)Math.Round(vanillaPower[vanillaPower.Length - 1] * factor);
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static void Apply(double factor)
        {
            try
            {
                if (Effects.SafeMode) return;
                factor = Clamp(factor);
                // Because of the LooksRight check, a table changed elsewhere is rebuilt even when
                // the factor is unchanged.
                if (applied && Near(factor, lastFactor) && LooksRight(factor)) return;
                // A factor of 1 on a table that already holds the starting values only records
                // state and writes nothing.
                if (Near(factor, 1d) && LooksRight(1d))
                {
                    applied = true;
                    lastFactor = 1d;
                    return;
                }
                int[] table = Cargo.powerTable;
                if (table != null && table.Length == vanillaPower.Length)
                {
                    // Each entry is scaled from vanillaPower, so applying 2 and then 1.5 leaves
                    // the last entry at 5850, not 11700.
                    for (int i = 0; i < vanillaPower.Length; i++) table[i] = (int)Math.Round(vanillaPower[i] * factor);
                }
                // These are set even when the table was null or the wrong length and nothing was
                // written.
                applied = true;
                lastFactor = factor;
                Plugin.Log.LogInfo("cargo tables rebuilt: power x" + factor.ToString("0.##"));
            }
            catch (Exception ex)
            {
                try { Plugin.Log.LogWarning("cargo tables: " + ex.Message); } catch (Exception) { }
            }
        }

        internal static void Reset()
        {
            try
            {
                int[] table = Cargo.powerTable;
                if (table != null && table.Length == vanillaPower.Length)
                {
                    for (int i = 0; i < vanillaPower.Length; i++) table[i] = vanillaPower[i];
                }
                // Marking the table as applied at factor 1 lets the next Apply(1) return early.
                applied = true;
                lastFactor = 1d;
                Plugin.Log.LogWarning("cargo tables restored to vanilla");
            }
            catch (Exception) { }
        }
    }
}
