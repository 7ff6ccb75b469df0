using System;

namespace TallaDor
{
    /// <summary>Scales the cargo power table by a factor, kept between 0.05 and 4.</summary>
    internal static class CargoTables
    {
        /// <summary>
        /// These are the vanilla values. Apply writes each one times the factor, e.g. 1100 × 1.5 =
        /// 1650, and Reset copies them back unchanged.
        /// </summary>
        private static readonly int[] tPow = new int[] { 0, 300, 700, 1100, 1500, 1900, 2300, 2700, 3100, 3500, 3900 };
        private static double lastPow = 1d;
        private static bool applied;

        private static double Clamp(double f)
        {
            return f < 0.05 ? 0.05 : f > 4d ? 4d : f;
        }

        private static bool Near(double a, double b)
        {
            return Math.Abs(a - b) < 1e-09;
        }

        /// <summary>
        /// Only the last entry is checked, e.g. factor 2 needs 3900 × 2 = 7800. Any other value
        /// means the table is rebuilt.
        /// </summary>
        private static bool LooksRight(double powF)
        {
            try
            {
                int[] table = Cargo.powerTable;
                if (table == null || table.Length != tPow.Length) return false;
                return table[tPow.Length - 1] == (int)Math.Round(tPow[tPow.Length - 1] * powF);
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static void Apply(double powF)
        {
            try
            {
                // In safe mode the table is left alone. The watchdog has already reset it on
                // entering safe mode.
                if (Effects.SafeMode) return;
                powF = Clamp(powF);
                // Skips the rebuild when the live table already holds this factor.
                if (applied && Near(powF, lastPow) && LooksRight(powF)) return;
                // At factor 1 with an untouched table there is nothing to write. A table scaled
                // earlier fails the check and is rewritten at factor 1.
                if (Near(powF, 1d) && LooksRight(1d))
                {
                    applied = true;
                    lastPow = 1d;
                    return;
                }
                int[] table = Cargo.powerTable;
                if (table != null && table.Length == tPow.Length)
                {
                    for (int i = 0; i < tPow.Length; i++) table[i] = (int)Math.Round(tPow[i] * powF);
                }
                applied = true;
                lastPow = powF;
                Plugin.Log.LogInfo("cargo tables rebuilt: power x" + powF.ToString("0.##"));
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
                if (table != null && table.Length == tPow.Length)
                {
                    for (int i = 0; i < tPow.Length; i++) table[i] = tPow[i];
                }
                applied = true;
                lastPow = 1d;
                Plugin.Log.LogWarning("cargo tables restored to vanilla");
            }
            catch (Exception) { }
        }
    }
}
