/*
 * While the card is owned and its saved deadline lies ahead, each factory's lab research tick is
 * rewritten to work on one of up to three researchable queued lab technologies at half matrix
 * cost. The prefix picks that target per tick and per factory and swaps the shared
 * LabComponent.matrixPoints array for a per-thread work array. The transpiler sends current-tech
 * reads, lab setup, completion and point costs to this class, and the finalizer puts the original
 * array back. A second transpiler halves the costs shown and charged by buyout and the tech UI.
 * When the deadline passes, Update replaces the card in its slot with a random eligible gold card.
 */
namespace TallaDor;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using HarmonyLib;

internal static class HexResearch {
  internal const string CardId = "super_brain";
  private const string Deadline = "superBrain.endTick";
  /// <summary>
  /// Duration is in game ticks and is added to gameTick; StatusText turns 72000 ticks into 1200
  /// seconds and shows "20:00".
  /// </summary>
  private const long Duration = 72000;
  private static readonly Random Random = new();
  private static bool installed;
  /// <summary>
  /// The prefix sets this and the helpers called from the rewritten code read it, so each thread
  /// running lab ticks keeps its own lane; 0 means no lane and the native current tech.
  /// </summary>
  [ThreadStatic] private static int targetTech;
  /// <summary>
  /// A reused buffer for CollectTargets in the prefix; only its first count entries hold valid ids
  /// after a call.
  /// </summary>
  [ThreadStatic] private static int[] candidates;
  /// <summary>
  /// Stands in for LabComponent.matrixPoints during a routed tick and is reallocated only when the
  /// native length changes.
  /// </summary>
  [ThreadStatic] private static int[] workMatrixPoints;
  /// <summary>
  /// LabComponent.matrixPoints is shared by every thread, so one routed tick at a time swaps it:
  /// the prefix takes this lock and the finalizer releases it.
  /// </summary>
  private static readonly object laneLock = new();

  internal static void Install(Harmony harmony) {
    var method = AccessTools.Method(typeof(FactorySystem), "GameTickLabResearchMode");
    try {
      // Prefix, transpiler and finalizer are applied in one call; if it throws, installed stays
      // false, and Active and the cost patches stay off.
      harmony.Patch(method, Hook(nameof(SelectResearchLane)), transpiler: Hook(nameof(RouteResearch)), finalizer: Hook(nameof(RestoreResearchLane)));
      installed = true;
    } catch (Exception error) { Plugin.Log.LogWarning(@"Parallel lab research: " + error); }
    if (!installed) return;
    // Buyout and the native tech UI show the discounted matrix cost.
    MethodInfo[] pricing = [
      AccessTools.Method(typeof(GameHistoryData), "BuyoutTech"),
      AccessTools.Method(typeof(UITechNode), "UpdateInfoDynamic"),
      AccessTools.Method(typeof(UITechNode), "UpdateInfoComplete"),
      AccessTools.Method(typeof(UITechTip), "UpdateInfoComplete")];
    // Each pricing target is patched on its own, so a failure loses only that method's discount.
    foreach (var original in pricing)
      try { harmony.Patch(original, transpiler: Hook(nameof(ShowResearchCost))); }
      catch (Exception error) { Plugin.Log.LogWarning(@"Parallel research cost: " + error); }
  }

  private static HarmonyMethod Hook(string name) =>
    new(AccessTools.Method(typeof(HexResearch), name));

  /// <summary>
  /// An existing deadline is kept, so the repeated calls from Update never extend the timer.
  /// </summary>
  internal static void Start() {
    if (!HexState.Bases.ContainsKey(Deadline))
      HexState.Bases[Deadline] = GameMain.gameTick + Duration;
  }
  internal static void ClearTimer() => HexState.Bases.Remove(Deadline);
  /// <summary>
  /// A missing deadline counts as zero remaining, which makes Active false.
  /// </summary>
  private static long Remaining(long now) =>
    HexState.Bases.TryGetValue(Deadline, out var value) ? Math.Max(0, (long)value - now) : 0;
  private static bool Active =>
    installed && !Effects.HardOff && HexState.CanSave
    && HexState.Owned.Contains(CardId) && Remaining(GameMain.gameTick) > 0;

  /// <summary>
  /// Start gives a newly owned card its deadline, so conversion begins only on a later call once
  /// the remaining time reaches zero.
  /// </summary>
  internal static void Update() {
    if (!HexState.CanSave || Effects.HardOff) return;
    var slot = HexState.Owned.IndexOf(CardId);
    if (slot < 0) return;
    Start();
    if (Remaining(GameMain.gameTick) > 0) return;
    var pool = Catalog.Pool(Rarity.Gold);
    pool.RemoveAll(card => card.Id == CardId || card.Id == "transmute_prism"
      || HexState.Owned.Contains(card.Id) || !Catalog.Eligible(card));
    // When no gold card qualifies, the card stays with its timer at zero, Active stays false, and
    // every call tries again.
    if (pool.Count == 0) return;
    var reward = pool[Random.Next(pool.Count)];
    HexState.Owned[slot] = reward.Id;
    // Clearing the deadline lets a later copy of the card start a fresh timer.
    ClearTimer();
    Effects.OnAcquire(reward.Id);
    Effects.ForceReapply();
    UIRealtimeTip.Popup($"超强大脑已转化为「{reward.Name}」。", true, 0);
  }

  internal static string StatusText() {
    if (!installed) return "并行研究补丁未能加载";
    // Rounds ticks up to whole seconds: 61 ticks gives (61 + 59) / 60 = 2.
    var seconds = (Remaining(GameMain.gameTick) + 59) / 60;
    var ids = new int[3];
    var count = CollectTargets(GameMain.history, ids);
    var names = count > 0
      ? string.Join("、", ids.Take(count).Select(id => LDB.techs.Select(id).name))
      : "队列中暂无可研究的矩阵科技";
    return $"距转化 {seconds / 60:00}:{seconds % 60:00}\n并行研究 {count}/3 · {names}";
  }

  /// <summary>
  /// Walks techQueue in order, skipping non-positive ids, ids already collected, unlocked techs,
  /// non-lab techs and techs whose prerequisites are locked. It returns 0 when nothing is being
  /// researched. The duplicate check scans only the filled prefix, so stale ids from an earlier
  /// call don't count.
  /// </summary>
  private static int CollectTargets(GameHistoryData history, int[] ids) {
    if (history?.techQueue == null || history.currentTech == 0) return 0;
    var count = 0;
    foreach (var id in history.techQueue) {
      if (id <= 0 || Array.IndexOf(ids, id, 0, count) >= 0
        || !history.techStates.TryGetValue(id, out var state) || state.unlocked) continue;
      var tech = LDB.techs.Select(id);
      if (tech == null || !tech.IsLabTech || !history.PreTechUnlocked(id)) continue;
      ids[count++] = id;
      if (count == ids.Length) break;
    }
    return count;
  }

  /// <summary>
  /// __0 is the tick. The lane is (tick + factory index) % count: with three targets, factory 0 at
  /// tick 100 takes candidates[1] and factory 1 takes candidates[2], so factories spread across
  /// targets and rotate every tick. A null __state leaves the tick native and the finalizer idle.
  /// </summary>
  private static void SelectResearchLane(FactorySystem __instance, long __0, out int[] __state) {
    __state = null;
    if (!Active || LabComponent.matrixPoints == null) return;
    candidates ??= new int[3];
    var count = CollectTargets(GameMain.history, candidates);
    if (count == 0) return;
    targetTech = candidates[(int)((__0 + __instance.factory.index) % count)];
    // Native code using LabComponent.matrixPoints during this call sees the work array; the
    // original waits in __state.
    Monitor.Enter(laneLock);
    __state = LabComponent.matrixPoints;
    if (workMatrixPoints == null || workMatrixPoints.Length != __state.Length)
      workMatrixPoints = new int[__state.Length];
    LabComponent.matrixPoints = workMatrixPoints;
    __instance.researchTechId = -1;
  }

  /// <summary>
  /// A finalizer also runs when the original throws, so the shared array is always restored and the
  /// lane cleared.
  /// </summary>
  private static void RestoreResearchLane(FactorySystem __instance, int[] __state) {
    if (__state == null) return;
    LabComponent.matrixPoints = __state;
    __instance.researchTechId = -1;
    targetTech = 0;
    Monitor.Exit(laneLock);
  }

  private static int ResearchTarget(GameHistoryData history) =>
    targetTech > 0 ? targetTech : history.currentTech;

  /// <summary>
  /// On a lane, a lab that already has matrixServed and needs only has its techId changed;
  /// otherwise the native SetFunction runs.
  /// </summary>
  private static void ConfigureLab(
    ref LabComponent lab, bool research, int recipe, int tech, SignData[] signs
  ) {
    if (targetTech > 0 && lab.matrixServed != null && lab.needs != null) lab.techId = tech;
    else lab.SetFunction(research, recipe, tech, signs);
  }

  /// <summary>
  /// Rounds half up: 5 gives 3, 4 gives 2, 1 gives 1; zero and negative values pass through
  /// unchanged.
  /// </summary>
  private static int HalfPoints(int points) =>
    points > 0 ? points / 2 + points % 2 : points;

  private static int LanePoints(int points) => targetTech > 0 ? HalfPoints(points) : points;

  /// <summary>
  /// Both dequeue sites end here. With no lane, or a lane on the current tech, the native dequeue
  /// runs; otherwise the finished lane tech is taken out at its queue position, and nothing happens
  /// if it is gone.
  /// </summary>
  private static void CompleteResearch(GameHistoryData history) {
    if (targetTech == 0 || targetTech == history.currentTech) {
      history.DequeueTech();
      return;
    }
    var index = Array.IndexOf(history.techQueue, targetTech);
    if (index >= 0) history.RemoveTechInQueue(index);
  }

  private static IEnumerable<CodeInstruction> RouteResearch(IEnumerable<CodeInstruction> instructions) {
    var code = instructions.ToList();
    var currentTech = AccessTools.PropertyGetter(typeof(GameHistoryData), nameof(GameHistoryData.currentTech));
    var configure = AccessTools.Method(typeof(LabComponent), nameof(LabComponent.SetFunction));
    var dequeue = AccessTools.Method(typeof(GameHistoryData), nameof(GameHistoryData.DequeueTech));
    var points = AccessTools.Field(typeof(TechProto), nameof(TechProto.ItemPoints));
    var (target, setFunction, complete, lane) = (0, 0, 0, 0);
    // Walking backward keeps the inserted call from shifting instructions not yet visited.
    for (var index = code.Count - 1; index >= 0; index--) {
      var instruction = code[index];
      if (Equals(instruction.operand, currentTech)) { ReplaceCall(instruction, nameof(ResearchTarget)); target++; }
      else if (Equals(instruction.operand, configure)) { ReplaceCall(instruction, nameof(ConfigureLab)); setFunction++; }
      else if (Equals(instruction.operand, dequeue)) { ReplaceCall(instruction, nameof(CompleteResearch)); complete++; }
      else if (Equals(instruction.operand, points)
        && index + 2 < code.Count && code[index + 2].opcode == OpCodes.Ldelem_I4) {
        // The call goes after the ldelem.i4 that loads one ItemPoints element, so each item cost
        // is halved on a lane.
        code.Insert(index + 3, new CodeInstruction(
          OpCodes.Call, AccessTools.Method(typeof(HexResearch), nameof(LanePoints))));
        lane++;
      }
    }
    // Refuse an incomplete route.
    if (target != 1 || setFunction != 1 || complete != 2 || lane != 1)
      throw new InvalidOperationException("Native lab research routing changed.");
    return code;
  }

  /// <summary>
  /// The static helper takes the same receiver as its first argument and returns the same type, so
  /// the instruction can stay in place.
  /// </summary>
  private static void ReplaceCall(CodeInstruction instruction, string name) {
    instruction.opcode = OpCodes.Call;
    instruction.operand = AccessTools.Method(typeof(HexResearch), name);
  }

  /// <summary>
  /// Each ldfld ItemPoints still consumes the TechProto reference and pushes an int[]; finding none
  /// throws, and Install catches this per method.
  /// </summary>
  private static IEnumerable<CodeInstruction> ShowResearchCost(IEnumerable<CodeInstruction> instructions) {
    var code = instructions.ToList();
    var points = AccessTools.Field(typeof(TechProto), nameof(TechProto.ItemPoints));
    var displayed = 0;
    foreach (var instruction in code) {
      if (instruction.opcode != OpCodes.Ldfld || !Equals(instruction.operand, points)) continue;
      ReplaceCall(instruction, nameof(DiscountedMatrixPoints));
      displayed++;
    }
    if (displayed == 0) throw new InvalidOperationException("Native research cost field is missing.");
    return code;
  }

  // While the card is active, matrix costs are halved for buyout and display too.
  private static int[] DiscountedMatrixPoints(TechProto tech) {
    // The prototype's array is cloned, never modified; only matrix items are halved, so matrix
    // points {5, 4} become {3, 2}.
    if (!Active || !tech.IsLabTech) return tech.ItemPoints;
    var result = (int[])tech.ItemPoints.Clone();
    for (var index = 0; index < Math.Min(tech.Items.Length, result.Length); index++) {
      var item = LDB.items.Select(tech.Items[index]);
      if (item?.Type == EItemType.Matrix) result[index] = HalfPoints(result[index]);
    }
    return result;
  }
}
