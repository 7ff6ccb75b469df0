/*
 * While the "station_mine" card is owned, Tick advances a saved clock in steps of 60 ticks. For
 * each non-gas planet with stations, Mine fills non-collector station slots from the planet's
 * veins of the same product, and slots holding the planet's water item from a fixed pump count.
 * Rates are a miner prototype's output per step times global multipliers. Fractions carry per slot
 * in HexState.Bases, and veins are depleted by the mining cost rate, with exhausted solid veins
 * removed the way the game removes them.
 */
namespace TallaDor;

using System;
using System.Collections.Generic;

internal static class TankMining {
  private const string Clock = "tank.lastTick";
  /// <summary>
  /// Water counts as this many water miners per slot; the 6000 in Status equals Pumps times 60
  /// steps a minute.
  /// </summary>
  private const int Pumps = 100;
  /// <summary>
  /// Oil depletion never takes a vein below this amount.
  /// </summary>
  private const int OilFloor = 2500;
  /// <summary>
  /// Maps product id to vein indices; it is shared and cleared at each Mine call, so its lists are
  /// reused across planets.
  /// </summary>
  private static readonly Dictionary<int, List<int>> Sources = new();
  private static bool reported;

  /// <summary>
  /// Uses the given item's miner prototype when its type matches, else the first item of that miner
  /// type. minerPeriod 300000 gives 2.0 items per step; with no such miner the rate is 0.
  /// </summary>
  private static double Rate(int modelItem, EMinerType type) {
    var description = LDB.items.Select(modelItem)?.prefabDesc;
    if (description == null || description.minerType != type || description.minerPeriod <= 0)
      description = Array.Find(LDB.items.dataArray, item => item?.prefabDesc?.minerType == type
        && item.prefabDesc.minerPeriod > 0)?.prefabDesc;
    return description == null ? 0 : 600000.0 / description.minerPeriod;
  }

  internal static double Multiplier() =>
    (GameMain.history?.miningSpeedScale ?? 1) * Effects.MiningYieldMultiplier
    * Effects.OutputSpeedMultiplier * HexNew.WizMul();

  internal static string Status() =>
    $"当前采集倍率 ×{Multiplier():0.###} · 每槽海洋产量 {6000 * Rate(2306, EMinerType.Water) * Multiplier():N1}/分钟";

  /// <summary>
  /// Removing the clock when the card is off means reacquiring it starts fresh, with nothing paid
  /// for the gap.
  /// </summary>
  internal static void Tick(long now) {
    if (!HexState.CanSave) return;
    if (Effects.HardOff || !HexState.Owned.Contains("station_mine")) {
      HexState.Bases.Remove(Clock);
      return;
    }
    // Start the clock when it is missing or ahead of the current tick.
    if (!HexState.Bases.TryGetValue(Clock, out var last) || last > now) {
      HexState.Bases[Clock] = now;
      return;
    }
    // The clock moves by whole steps only, so leftover ticks count next time: last 100 and now 250
    // give elapsed 2 and clock 220. The game-data checks come first, so a skipped span is paid
    // later.
    var elapsed = (now - (long)last) / 60;
    if (elapsed < 1) return;
    var data = GameMain.data;
    if (data?.factories == null || GameMain.history == null) return;
    HexState.Bases[Clock] = last + elapsed * 60;

    var stepScale = Multiplier() * elapsed;
    if (stepScale <= 0) return;
    // A cost of 0 turns off vein depletion.
    var miningCost = Effects.VeinGuardOn ? 0 : Math.Max(0, GameMain.history.miningCostRate);
    var solid = Rate(2301, EMinerType.Vein) * stepScale;
    // This oil rate is multiplied by each vein's amount in Mine.
    var oil = 5 * Rate(2307, EMinerType.Oil) * VeinData.oilSpeedMultiplier * stepScale;
    var water = Pumps * Rate(2306, EMinerType.Water) * stepScale;
    for (var index = 0; index < data.factoryCount && index < data.factories.Length; index++) {
      var factory = data.factories[index];
      if (factory?.transport?.stationPool == null || factory.planet == null
        || factory.planet.type == EPlanetType.Gas || factory.transport.stationCursor <= 1) continue;
      // now / 60 is the rotation turn in Mine.
      try { Mine(factory, solid, oil, water, miningCost, now / 60); }
      catch (Exception error) {
        // Only the first failure is logged, and the other planets still run.
        if (!reported)
          Plugin.Log.LogWarning($@"Tank mining planet {factory.planet.id}: {error}");
        reported = true;
      }
    }
  }

  private static void Mine(
    PlanetFactory f, double solid, double oil, double water, double cost, long turn
  ) {
    foreach (var bucket in Sources.Values) bucket.Clear();
    var veins = f.veinPool;
    var count = Math.Min(f.veinCursor, veins?.Length ?? 0);
    // Index 0 is skipped, as are entries whose id doesn't match their index, empty veins and veins
    // without a product.
    for (var index = 1; index < count; index++) {
      ref var vein = ref veins[index];
      if (vein.id != index || vein.amount <= 0 || vein.productId <= 0) continue;
      if (!Sources.TryGetValue(vein.productId, out var bucket))
        Sources[vein.productId] = bucket = new List<int>();
      bucket.Add(index);
    }
    var waterItem = f.planet.waterItemId;
    var statistics = f.gameData?.statistics?.production?.factoryStatPool;
    // The unsigned compare also rejects a negative index; registry is null when statistics are
    // missing.
    var registry = statistics is { } stats
      && (uint)f.index < (uint)stats.Length ? stats[f.index]?.productRegister : null;
    var transport = f.transport;
    var stations = Math.Min(transport.stationCursor, transport.stationPool.Length);
    for (var stationIndex = 1; stationIndex < stations; stationIndex++) {
      var station = transport.stationPool[stationIndex];
      if (station is not { id: var stationId, isCollector: false, isVeinCollector: false } || stationId != stationIndex) continue;
      var store = station.storage;
      if (store == null) continue;
      lock (store)
        for (var slot = 0; slot < store.Length; slot++) {
          ref var cargo = ref store[slot];
          var product = cargo.itemId;
          // Full slots and slots with negative counts are skipped; the water item needs no veins.
          if (product <= 0 || cargo.count < 0 || cargo.count >= cargo.max) continue;
          Sources.TryGetValue(product, out var mapped);
          var mappedCount = mapped?.Count ?? 0;
          if (mappedCount == 0 && product != waterItem) continue;
          // The saved value is product + fraction, so a fraction saved for another product is
          // dropped: 1001.4 read for a slot now holding 1002 gives a carry of 0.
          var key = $"tank.slot.{f.planet.id}.{stationIndex}.{slot}";
          HexState.Bases.TryGetValue(key, out var saved);
          var carry = product == (int)saved ? saved - product : 0;
          var room = cargo.max - cargo.count;
          var yield = 0;
          // Deterministic rotation alternates between mapped deposits without discarding decimals.
          for (var offset = 0; offset < mappedCount && yield < room; offset++) {
            // Offsetting by turn and station gives different stations and steps different starting
            // veins; the loop stops when the slot is full.
            var id = mapped[(int)((turn + stationIndex + offset) % mappedCount)];
            ref var vein = ref veins[id];
            if (vein.id != id || vein.productId != product || vein.amount <= 0) continue;
            var well = Compat.IsOilStyleVein((int)vein.type, product);
            // Oil yield grows with the vein's amount, while every solid vein adds a full solid
            // share.
            var earned = Earn(ref carry, well ? oil * vein.amount : solid, room - yield);
            if (earned <= 0) continue;
            if (cost > 0) {
              // Each extracted item depletes the vein by the mining cost rate.
              if (!well) earned = Math.Min(earned, (int)Math.Ceiling(vein.amount / cost));
              // For a due of 2.3, the debit is 2, and the leftover 0.3 is passed to Effects.Roll,
              // which may add one.
              var due = Math.Min(well ? Math.Max(0, vein.amount - OilFloor) : vein.amount,
                earned * cost);
              var debit = (int)due;
              if (due > debit && Effects.Roll(due - debit)) debit++;
              if (debit > 0) Consume(f, id, debit, well);
            }
            yield += earned;
          }
          if (product == waterItem && yield < room) yield += Earn(ref carry, water, room - yield);
          if (carry > 0) HexState.Bases[key] = product + carry;
          else if (saved != 0) HexState.Bases.Remove(key);
          if (yield == 0) continue;
          ProductionSpray.Collect(ref cargo, yield);
          Effects.AddProductStat(registry, product, yield);
        }
    }
  }

  // Add the carried fraction to the amount, return the whole part capped at the room, and carry the new fraction.
  private static int Earn(ref double carry, double amount, int room) {
    // The epsilon counts 0.9999999999 as 1. Units above room are dropped and only the fraction
    // carries: 7.5 with room 5 returns 5 and carries 0.5.
    var exact = amount + carry;
    var whole = Math.Floor(exact + 1e-9);
    carry = Math.Max(0, exact - whole);
    return (int)Math.Min(room, whole);
  }

  /// <summary>
  /// The vein and its group total are both debited. Oil wells only update their animation time and
  /// are never removed.
  /// </summary>
  private static void Consume(PlanetFactory factory, int id, int debit, bool well) {
    ref var vein = ref factory.veinPool[id];
    var group = vein.groupIndex;
    vein.amount -= debit;
    var groups = factory.veinGroups;
    var indexed = groups != null && group > 0 && group < groups.Length;
    if (indexed) groups[group].amount -= debit;
    if (well) {
      if (factory.veinAnimPool != null && id < factory.veinAnimPool.Length)
        factory.veinAnimPool[id].time = Math.Max(0f, 1 - vein.amount * VeinData.oilSpeedMultiplier);
      return;
    }
    if (vein.amount > 0) return;
    // Type, position and the last-vein check are read before RemoveVeinWithComponents runs; the
    // check is made only when the alert mode preference is 2.
    var type = vein.type;
    var position = vein.pos;
    var wasLast = GameMain.preferences != null
      && GameMain.preferences.mineralExhaustionAlertMode == 2
      && factory.factorySystem.WillMinerLoseAllVeins(id);
    factory.RemoveVeinWithComponents(id);
    if (indexed) factory.RecalculateVeinGroup(group);
    factory.NotifyVeinExhausted((int)type, group, position, wasLast);
  }
}
