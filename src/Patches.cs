using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TallaDor
{
    /// <summary>Produce proc on assembler updates.</summary>
    [HarmonyPatch(typeof(AssemblerComponent), "InternalUpdate")]
    public static class AssemblerCritPatch
    {
        [HarmonyPostfix]
        public static void Post(AssemblerComponent __instance)
        {
            // Every hook swallows its exceptions so an effect error never reaches the game's
            // update loop.
            try { Effects.OnProduced(__instance); } catch (Exception) { }
        }
    }

    /// <summary>Lab assemblies get their own hook for the produce proc.</summary>
    [HarmonyPatch(typeof(LabComponent), "InternalUpdateAssemble")]
    public static class LabCritPatch
    {
        [HarmonyPostfix]
        public static void Post(LabComponent __instance)
        {
            try { Effects.OnLabProduced(__instance); } catch (Exception) { }
        }
    }

    /// <summary>Mecha kills are handed to the effects.</summary>
    [HarmonyPatch(typeof(Mecha), "Kill")]
    public static class MechaKillPatch
    {
        [HarmonyPrefix]
        public static void Pre(Mecha __instance)
        {
            try { Effects.OnMechaKill(__instance); } catch (Exception) { }
        }
    }

    /// <summary>Survivability: the effects adjust the damage before the mecha takes the hit.</summary>
    [HarmonyPatch(typeof(Mecha), "TakeDamage")]
    public static class MechaDamagePatch
    {
        [HarmonyPrefix]
        public static void Pre(Mecha __instance, ref int __0)
        {
            // __0 is TakeDamage's first argument, taken by ref, so the value the effects return
            // replaces the damage before the original runs.
            try { __0 = Effects.OnMechaDamage(__instance, __0); } catch (Exception) { }
        }
    }

    /// <summary>After the mecha editor recomputes its properties, restore the hp.</summary>
    [HarmonyPatch(typeof(UIMechaEditor), "CalcMechaProperty")]
    public static class MechaEditorHpPatch
    {
        [HarmonyPostfix]
        public static void Post(UIMechaEditor __instance)
        {
            try { Effects.RestoreHpAfterEditor(); } catch (Exception) { }
        }
    }

    /// <summary>Re-derive the laser bonus after every tech unlock.</summary>
    [HarmonyPatch(typeof(GameHistoryData), "UnlockTechFunction")]
    public static class TechUnlockLaserPatch
    {
        [HarmonyPostfix]
        public static void Post()
        {
            try { Effects.RebaseLaserOnTech(); } catch (Exception) { }
        }
    }

    /// <summary>While the ammo-all effect is on, keeps the laser and the bombs active every tick.</summary>
    [HarmonyPatch(typeof(Mecha), "GameTick")]
    public static class AmmoAllPatch
    {
        [HarmonyPostfix]
        public static void Post(Mecha __instance)
        {
            try
            {
                if (__instance == null) return;
                if (Effects.AmmoAllOn)
                {
                    __instance.laserActive = true;
                    try {
                        // Looked up by name on every tick. If the field is absent, the write is
                        // skipped and only the laser stays forced on.
                        FieldInfo bombActiveField = typeof(Mecha).GetField("bombActive",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (bombActiveField != null) bombActiveField.SetValue(__instance, true);
                    } catch (Exception) { }
                }
            }
            catch (Exception) { }
        }
    }

    /// <summary>Laser boost skips vanilla LoadAmmo; after a load the ammo slot is recorded and advanced.</summary>
    [HarmonyPatch(typeof(Mecha), "LoadAmmo")]
    public static class MultiShotAmmoPatch
    {
        [HarmonyPrefix]
        public static bool Pre(Mecha __instance)
        {
            // Returning false skips the original LoadAmmo, but the postfix below still runs, so
            // the slot is still noted and advanced.
            try { if (Effects.LaserBoostOn) return false; } catch (Exception) { }
            return true;
        }

        [HarmonyPostfix]
        public static void Post(Mecha __instance)
        {
            try { Effects.NoteAmmoLoaded(__instance); } catch (Exception) { }
            // Kept in its own try so a failure while noting the load does not stop the slot
            // advance.
            try { Effects.AdvanceAmmoSlot(__instance); } catch (Exception) { }
        }
    }

    /// <summary>Counts inserts that carry inc (PlanetFactory.InsertInto).</summary>
    public static class InsertIncProbe
    {
        /// <summary>
        /// Not attribute-patched; InstallPatches adds it as a prefix on PlanetFactory.InsertInto.
        /// __4 is the fifth argument, and only nonzero values are counted.
        /// </summary>
        public static void Pre(byte __4)
        {
            try { if (__4 > 0) Effects.NoteIncInsert(); } catch (Exception) { }
        }
    }

    /// <summary>Spray paint: picked items are handed to the paint effect.</summary>
    [HarmonyPatch(typeof(PlanetFactory), "PickFrom", new System.Type[] { typeof(uint), typeof(int), typeof(int), typeof(int[]), typeof(byte), typeof(byte) },
        new ArgumentType[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Out })]
    public static class SprayPickPatch
    {
        // InstallPatches adds this as a postfix on PlanetFactory.PickFrom. A zero result returns
        // before the paint effect, and __5 is passed on by ref so the effect can change it.
        public static void Post(PlanetFactory __instance, uint __0, int __result, ref byte __4, ref byte __5)
        {
            try
            {
                if (__result == 0) return;
                Effects.PaintPicked(__instance, __0, __result, __4, ref __5);
            }
            catch (Exception) { }
        }
    }
}
