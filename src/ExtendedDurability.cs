/*
 * Splits mecha health into the native int hp, capped by Effects.HpCap, and a reserve above it,
 * kept in HexState.Bases as an extra maximum and an extra current value. Absorb takes damage from
 * the reserve first, healing fills native hp before the reserve, and Resize spreads both parts
 * again when the total maximum changes. Store snapshots the combined values for saving, and OnLoad
 * holds them as pending until the next Resize uses them. Transpilers make the UI show combined
 * values and count player or craft kills of enemies for DrainKills.
 */
namespace TallaDor;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;

// Keep persisted current and maximum HP exact above the game's 32-bit display counters.
internal static class ExtendedDurability {
  internal const int NativeLimit = 2000000000;
  private const string ExtraLimit = "hp.extraMax";
  private const string ExtraCurrent = "hp.extra";
  private const string SavedCurrent = "hp.snapshotCurrent";
  private const string SavedMaximum = "hp.snapshotMax";
  /// <summary>
  /// A positive pendingMaximum marks a loaded snapshot not yet applied; Store leaves the saved
  /// values alone until Resize uses it.
  /// </summary>
  private static long pendingMaximum, pendingCurrent, pendingKills;
  internal static volatile bool Counting;

  /// <summary>
  /// Snapshot keys are removed when there is no reserve, so a later load restores nothing.
  /// </summary>
  internal static void Store(Mecha mecha) {
    if (pendingMaximum > 0) return;
    if (mecha != null && Read(ExtraLimit) > 0) {
      HexState.Bases[SavedMaximum] = Maximum(mecha);
      HexState.Bases[SavedCurrent] = Current(mecha);
    } else {
      HexState.Bases.Remove(SavedMaximum);
      HexState.Bases.Remove(SavedCurrent);
    }
  }

  /// <summary>
  /// With no snapshot, both pending values are 0; the saved current is clamped to the saved
  /// maximum.
  /// </summary>
  internal static void OnLoad() {
    pendingMaximum = HexState.CanSave && HexState.Bases.ContainsKey(SavedCurrent)
      ? Read(SavedMaximum) : 0;
    pendingCurrent = Math.Min(pendingMaximum, Read(SavedCurrent));
  }
  /// <summary>
  /// Negative stored values read as 0.
  /// </summary>
  private static long Read(string key) =>
    HexState.Bases.TryGetValue(key, out var value) ? (long)Math.Max(0, value) : 0;
  private static long Reserve => Read(ExtraCurrent);
  internal static long Maximum(Mecha mecha) =>
    mecha == null ? 0 : Effects.HpCap(mecha) + Read(ExtraLimit);
  /// <summary>
  /// A dead mecha counts as zero, reserve included.
  /// </summary>
  internal static long Current(Mecha mecha) => mecha.hp > 0 ? mecha.hp + Reserve : 0;
  /// <summary>
  /// Growth in the maximum is added to current health; a drop only clamps it. For old max 100 and
  /// current 80, total 150 gives 130 and total 60 gives 60. Current health at 0 stays 0. A pending
  /// snapshot replaces both old values, once.
  /// </summary>
  internal static void Resize(Mecha mecha, long total, int previousNative) {
    var oldMaximum = previousNative + Read(ExtraLimit);
    var current = Current(mecha);
    if (pendingMaximum > 0) {
      oldMaximum = pendingMaximum;
      current = pendingCurrent;
      pendingMaximum = pendingCurrent = 0;
    }
    var native = Effects.HpCap(mecha);
    var reserve = Math.Max(0, total - native);
    if (current > 0) current = Math.Min(total, current + Math.Max(0, total - oldMaximum));
    mecha.hp = (int)Math.Min(native, current);
    if (reserve > 0) {
      HexState.Bases[ExtraLimit] = reserve;
      HexState.Bases[ExtraCurrent] = Math.Max(0, current - native);
    } else {
      HexState.Bases.Remove(ExtraLimit);
      HexState.Bases.Remove(ExtraCurrent);
    }
  }
  /// <summary>
  /// Returns the damage left for native hp: reserve 300 and damage 500 give reserve 0 and return
  /// 200. Invincible or dead mechas bypass the reserve.
  /// </summary>
  internal static int Absorb(Mecha mecha, int damage) {
    if (damage <= 0 || mecha.hp <= 0 || mecha.player.invincible) return damage;
    var reserve = Reserve;
    if (reserve <= 0) return damage;
    var absorbed = (int)Math.Min(reserve, damage);
    HexState.Bases[ExtraCurrent] = reserve - absorbed;
    return damage - absorbed;
  }
  internal static void Heal(Mecha mecha, long gain) {
    if (gain <= 0 || mecha.hp <= 0) return;
    var current = Math.Min(Maximum(mecha), Current(mecha) + gain);
    var native = Effects.HpCap(mecha);
    mecha.hp = (int)Math.Min(native, current);
    if (current > native) HexState.Bases[ExtraCurrent] = current - native;
  }
  /// <summary>
  /// Regeneration goes through Heal only when native hp sits at NativeLimit and a reserve exists; 0
  /// is returned in place of hpRecover.
  /// </summary>
  internal static int Recover(Mecha mecha) {
    if (mecha.hp != NativeLimit || Read(ExtraLimit) == 0) return mecha.hpRecover;
    Heal(mecha, mecha.hpRecover);
    return 0;
  }
  private static void Respawn(Mecha __instance) {
    // The extra reserve is refilled in full after respawn.
    if (Read(ExtraLimit) > 0 && __instance.hp > 0) HexState.Bases[ExtraCurrent] = Read(ExtraLimit);
  }

  /// <summary>
  /// Scales the combined fraction to the native cap: current 3e9 of maximum 4e9 with cap 2e9 gives
  /// 1.5e9.
  /// </summary>
  private static int GaugeValue(Mecha mecha) {
    if (Read(ExtraLimit) == 0) return mecha.hp;
    return (int)Math.Round(Current(mecha) / (double)Maximum(mecha) * Effects.HpCap(mecha));
  }
  private static int DisplayPoints(Mecha mecha) =>
    (int)Math.Min(int.MaxValue, Current(mecha) / Effects.DurabilityUnitsPerPoint);
  /// <summary>
  /// Each hp load becomes a call on the same Mecha. When it is followed by a constant 100 and div,
  /// those two instructions are removed, because DisplayPoints divides by itself.
  /// </summary>
  private static IEnumerable<CodeInstruction> Display(IEnumerable<CodeInstruction> instructions) {
    var code = instructions.ToList();
    var hp = AccessTools.Field(typeof(Mecha), nameof(Mecha.hp));
    for (var index = 0; index < code.Count; index++) {
      if (!code[index].LoadsField(hp)) continue;
      var dividesToPoints = index + 2 < code.Count && code[index + 1].LoadsConstant(100)
        && code[index + 2].opcode == OpCodes.Div;
      code[index].opcode = OpCodes.Call;
      code[index].operand = AccessTools.Method(typeof(ExtendedDurability),
        dividesToPoints ? nameof(DisplayPoints) : nameof(GaugeValue));
      if (dividesToPoints) code.RemoveRange(index + 1, 2);
    }
    return code;
  }

  /// <summary>
  /// The count is read and reset in one atomic step, since RecordKill increments it with
  /// Interlocked.
  /// </summary>
  internal static long DrainKills() => Interlocked.Exchange(ref pendingKills, 0);

  private static void RecordKill(ref CombatStat stat) {
    if (!Counting || Effects.HardOff || stat.objectType != (int)EObjectType.Enemy) return;
    var caster = stat.lastCaster.type;
    if (caster == ETargetType.Player || caster == ETargetType.Craft)
      Interlocked.Increment(ref pendingKills);
  }

  /// <summary>
  /// Before each of the two kill calls, dup copies the last pushed argument for RecordKill, which
  /// takes it as ref CombatStat; any other site count throws.
  /// </summary>
  private static IEnumerable<CodeInstruction> CountFinalKills(IEnumerable<CodeInstruction> instructions) {
    var sites = 0;
    foreach (var op in instructions) {
      if (op.operand is MethodInfo call && ((call.DeclaringType == typeof(PlanetFactory)
        && call.Name == nameof(PlanetFactory.KillEnemyFinally))
        || (call.DeclaringType == typeof(SpaceSector)
          && call.Name == nameof(SpaceSector.KillEnemyFinal)))) {
        yield return new CodeInstruction(OpCodes.Dup);
        yield return new CodeInstruction(OpCodes.Call,
          AccessTools.Method(typeof(ExtendedDurability), nameof(RecordKill)));
        sites++;
      }
      yield return op;
    }
    if (sites != 2) throw new InvalidOperationException("Dark Fog kill registration changed");
  }

  private static HarmonyMethod Hook(string method) =>
    new(AccessTools.Method(typeof(ExtendedDurability), method));

  /// <summary>
  /// The kill and respawn patches aren't caught and fail Install; each UI patch fails alone with a
  /// warning.
  /// </summary>
  internal static void Install(Harmony harmony) {
    harmony.Patch(AccessTools.Method(typeof(CombatStat), "HandleZeroHp"),
      transpiler: Hook(nameof(CountFinalKills)));
    harmony.Patch(AccessTools.Method(typeof(Mecha), nameof(Mecha.Respawn)),
      postfix: Hook(nameof(Respawn)));
    foreach (var type in new[] { typeof(UIMechaWindow), typeof(UIMechaEnergy),
      typeof(UIZS_MechaStatBars), typeof(UIMechaMoveTip) }) {
      var method = type == typeof(UIMechaWindow) ? "UpdateProps" :
        type == typeof(UIMechaMoveTip) ? "CheckMechaHealthLow" : "_OnUpdate";
      try { harmony.Patch(AccessTools.Method(type, method), transpiler: Hook(nameof(Display))); }
      catch (Exception error) { Plugin.Log.LogWarning($@"Durability display {type.Name}: {error}"); }
    }
  }
}
