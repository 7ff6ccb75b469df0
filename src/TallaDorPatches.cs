/*
 * Harmony patches that pass mecha, production and research events to the Effects helpers. Most
 * prefixes capture a value before the game method runs, and a postfix or finalizer uses it
 * afterward. Several hooks catch every exception, so the game method still runs even if a helper
 * fails.
 */
using System;
using HarmonyLib;

namespace TallaDor {
[HarmonyPatch(typeof(Mecha), "hpMaxApplied", MethodType.Getter)]
internal static class ExactMechaDurability {
    private static Mecha owner;
    private static int applied;
    private static int hpMax;
    private static int hpMaxUpgrade;
    private static double scale;

    internal static void Set(Mecha mecha, int value) {
        // A value of zero or less clears the owner, and that turns the override off.
        owner = value > 0 ? mecha : null;
        applied = value;
        hpMax = mecha.hpMax;
        hpMaxUpgrade = mecha.hpMaxUpgrade;
        scale = Effects.HpScale(mecha);
    }

    [HarmonyPostfix]
    private static void Post(Mecha __instance, ref int __result) {
        if (owner == __instance && hpMax == __instance.hpMax && hpMaxUpgrade == __instance.hpMaxUpgrade && scale == Effects.HpScale(__instance))
            __result = applied;
    }
}

[HarmonyPatch(typeof(AssemblerComponent), "InternalUpdate")]
public static class AssemblerCritPatch {
    [HarmonyPrefix]
    public static void Pre(ref AssemblerComponent __instance) {
        Effects.BeforeProduction(__instance.produced, __instance.recipeExecuteData?.products, true);
    }

    [HarmonyPostfix]
    public static void Post(ref AssemblerComponent __instance, int[] productRegister) {
        Effects.AfterProduction(__instance.produced, __instance.recipeExecuteData?.products, productRegister, false);
    }
}

[HarmonyPatch(typeof(LabComponent), "InternalUpdateAssemble")]
public static class LabCritPatch {
    [HarmonyPrefix]
    public static void Pre(ref LabComponent __instance) {
        Effects.BeforeProduction(__instance.produced, __instance.recipeExecuteData?.products, false);
    }

    [HarmonyPostfix]
    public static void Post(ref LabComponent __instance, int[] productRegister) {
        Effects.AfterProduction(__instance.produced, __instance.recipeExecuteData?.products, productRegister, true);
    }
}

[HarmonyPatch(typeof(Mecha), "Kill")]
public static class MechaKillPatch {
    [HarmonyPrefix]
    public static void Pre(Mecha __instance) {
        // Exceptions are caught so the kill always goes ahead.
        try {
            Effects.OnMechaKill(__instance);
        } catch (Exception) {}
    }
}

[HarmonyPatch(typeof(Mecha), "TakeDamage")]
public static class MechaDamagePatch {
    [HarmonyPrefix]
    public static void Pre(Mecha __instance, ref int __0) {
        try {
            if (__instance == GameMain.mainPlayer?.mecha && !ShieldCriticalDefense.AlreadyRolled(__instance, __0))
                __0 = Effects.OnMechaDamage(__instance, __0);
            if (__instance == GameMain.mainPlayer?.mecha)
                __0 = ExtendedDurability.Absorb(__instance, __0);
        } catch (Exception) {}
    }

    [HarmonyPostfix]
    public static void Post(Mecha __instance) {
        // Runs after every TakeDamage call, for any mecha, and sits outside a try block.
        HexNew.TryEscape(__instance);
    }
}

[HarmonyPatch(typeof(UIMechaEditor), "CalcMechaProperty")]
public static class MechaEditorHpPatch {
    [HarmonyPrefix]
    public static void Pre(out int __state) {
        Mecha mecha = GameMain.mainPlayer == null ? null : GameMain.mainPlayer.mecha;
        // Captures HpCap before the editor recalculates, or 0 when there is no player mecha, so
        // the postfix can pass it to RestoreHpAfterEditor.
        __state = mecha == null ? 0 : Effects.HpCap(mecha);
    }

    [HarmonyPostfix]
    public static void Post(int __state) {
        try {
            Effects.RestoreHpAfterEditor(__state);
        } catch (Exception) {}
    }
}

[HarmonyPatch(typeof(GameHistoryData), "UnlockTechFunction")]
public static class TechUnlockLaserPatch {
    [HarmonyPrefix]
    public static void Pre(int __0, out Mecha __state) {
        __state = __0 == 82 || __0 == 83 ? Effects.BeginLaserResearch() : null;
    }

    /// <summary>
    /// A finalizer runs even if the unlock throws, so EndLaserResearch is always paired with a
    /// non-null BeginLaserResearch result.
    /// </summary>
    [HarmonyFinalizer]
    public static void Finish(Mecha __state) {
        if (__state != null) Effects.EndLaserResearch(__state);
    }
}

[HarmonyPatch(typeof(GameHistoryData), "UnlockTechFunction")]
internal static class TechUnlockMechaStatsPatch {
    private static void Prefix(GameHistoryData __instance, int __0, ref double __1) {
        // __1 is the unlock's value argument. It is scaled only for the active game history.
        if (__instance == GameMain.history) __1 = __1 * Effects.MechaTechMultiplier(__0);
    }
}

[HarmonyPatch(typeof(GameHistoryData), "UnlockTechFunction")]
internal static class TechUnlockFleetStatsPatch {
    private static void Prefix(GameHistoryData __instance, int __0, out float __state) {
        __state = Effects.CombatTechMultiplier(__0);
        if (__instance != GameMain.history) __state = 1f;
        // If the unlock adds its value v to the ratio r, dividing by m before and multiplying
        // after gives r + v·m. For example, with r = 1.2, v = 0.1 and m = 2, the ratio goes 0.6,
        // then 0.7, then 1.4.
        if (__state != 1f) Scale(__instance, __0, 1f / __state);
    }

    private static void Finalizer(GameHistoryData __instance, int __0, float __state) {
        if (__state > 0f && __state != 1f) Scale(__instance, __0, __state);
    }

    private static void Scale(GameHistoryData history, int function, float multiplier) {
        switch (function) {
            case 67: history.combatDroneDamageRatio *= multiplier; break;
            case 68: history.combatDroneROFRatio *= multiplier; break;
            case 69: history.combatDroneDurabilityRatio *= multiplier; break;
            case 71: history.combatShipDamageRatio *= multiplier; break;
            case 72: history.combatShipROFRatio *= multiplier; break;
            case 73: history.combatShipDurabilityRatio *= multiplier; break;
        }
    }
}

[HarmonyPatch(typeof(GameHistoryData), "UnlockTechFunction")]
internal static class TechUnlockWeaponStatsPatch {
    private static void Prefix(GameHistoryData __instance, int __0, out bool __state) {
        // Only functions 61 through 64 on the active history of a loaded game are tracked. The
        // finalizer then applies damage scales even if the unlock throws.
        __state = __0 >= 61 && __0 <= 64 && HexState.IsLoadedGame && GameMain.history == __instance;
        if (__state) Effects.BeginWeaponResearch(__instance, __0);
    }

    private static void Finalizer(bool __state) {
        if (__state) Effects.ApplyDamageScales();
    }
}

[HarmonyPatch(typeof(Mecha), "LoadAmmo")]
internal static class MultiShotAmmoPatch {
    [HarmonyPrefix]
    private static bool Pre(Mecha __instance, ref bool findAnother) {
        return AmmoSlotFirePatch.BeforeLoad(__instance, ref findAnother);
    }
}

public static class InsertIncProbe {
    /// <summary>
    /// __4 is the argument at index 4. Only a positive value is reported, and any exception is
    /// caught.
    /// </summary>
    public static void Pre(byte __4) {
        try {
            if (__4 > 0) Effects.NoteIncInsert();
        } catch (Exception) {}
    }
}
}
