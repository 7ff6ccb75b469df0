/*
 * Counts kills by hooking CombatStat.HandleZeroHp with a Harmony prefix that reads fields through
 * reflection. TryInstall must succeed first, since it fills the three FieldInfo fields that Pre
 * reads. It patches nothing and returns false when the type, the method or any field is missing.
 * Pre calls Effects.NoteMechaKill only when lastCaster's type is 15 and the object type is 0, 4 or
 * 6.
 */
using HarmonyLib;
using System;
using System.Reflection;

namespace TallaDor {
  // 击杀统计：机甲造成的击杀计数（敌/我/中立均可）
  internal static class KillCounterPatch {
    static FieldInfo lastCasterField;   // CombatStat.lastCaster
    static FieldInfo typeField; // SkillTarget.type
    static FieldInfo objectTypeField;   // CombatStat.objectType

    internal static bool TryInstall(Harmony h) {
      try {
        Type combatStatType = AccessTools.TypeByName("CombatStat");
        Type skillTargetType = AccessTools.TypeByName("SkillTarget");
        if (combatStatType == null) { Plugin.Log.LogWarning("kill counter: CombatStat not found"); return false; }
        lastCasterField = combatStatType.GetField("lastCaster", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        objectTypeField = combatStatType.GetField("objectType", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        // typeField stays null if SkillTarget is absent, and the null check below then aborts the
        // install.
        if (skillTargetType != null) typeField = skillTargetType.GetField("type", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        var handleZeroHp = combatStatType.GetMethod("HandleZeroHp", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (handleZeroHp == null || lastCasterField == null || typeField == null || objectTypeField == null) {
          Plugin.Log.LogWarning("kill counter: members not found"); return false;
        }
        // 前缀接管（pre 仅计数统计，返回 true 让原 HandleZeroHp 照常执行）
        h.Patch(handleZeroHp, prefix: new HarmonyMethod(typeof(KillCounterPatch).GetMethod("Pre",
                   BindingFlags.Static | BindingFlags.NonPublic)));
        Plugin.Log.LogInfo("kill counter patch ok: CombatStat.HandleZeroHp");
        return true;
      } catch (Exception e) { Plugin.Log.LogWarning("kill counter patch: " + e.Message); return false; }
    }

    // 统计：最后施法者为机甲(type=15)，死亡对象类型为 0/4/6 之一
    static bool Pre(ref CombatStat __instance) {
      try {
        // Boxes the instance once so every reflection read uses the same object.
        object inst = __instance;
        object lc = lastCasterField.GetValue(inst);
        // Each null or unmatched value returns early. Exceptions are swallowed, and every path
        // returns true, so the original HandleZeroHp always runs.
        if (lc == null) return true;
        object ty = typeField.GetValue(lc);
        if (ty == null) return true;
        int tyInt = Convert.ToInt32(ty);
        if (tyInt != 15) return true; // 非机甲
        object ot = objectTypeField.GetValue(inst);
        int otInt = ot == null ? -1 : Convert.ToInt32(ot);
        if (otInt != 0 && otInt != 4 && otInt != 6) return true;
        Effects.NoteMechaKill();
      } catch (Exception) { }
      return true;
    }
  }
}
