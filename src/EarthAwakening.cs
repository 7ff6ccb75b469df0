/*
 * Runs the "earth awakening" card: on activation it adds a 4-by-5 field of a solid mineral the
 * current planet does not have yet, on flat dry land near the player or elsewhere on the planet.
 * Per-planet use counts, a shared ready time and the mineral chosen for each use are kept as
 * doubles in HexState.Bases, so StatusText, Activate and the panel code all read the same state.
 * Activate checks ownership, planet state, limit and cooldown, then MissingMinerals, FindLand with
 * BuildPatch, and AddVeins, which undoes its own partial work if it throws; only after success are
 * the mineral and use recorded. RefreshKnownMinerals adds or rewrites rows in the planet detail
 * resource list so that the added minerals show their current totals.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TallaDor
{
    internal static class EarthAwakening
    {
        internal const string CardId = "earth_awakening";
        /// <summary>
        /// Matches the 4 rows by 5 columns of vein positions that BuildPatch fills.
        /// </summary>
        internal const int NodeCount = 20;
        internal const int PlanetLimit = 3;
        /// <summary>
        /// StatusText turns ticks into seconds by dividing by 60, so this shows as a 20:00
        /// cooldown.
        /// </summary>
        internal const long CooldownTicks = 72000L;
        // Marks ready times recorded with the current cooldown; a ready time
        // stored without it is shortened by 36,000 ticks.
        private const string CooldownVersion = "earthAwakening.cooldown20";
        private const float NodeSpacing = 2.4f;
        /// <summary>
        /// Distance kept clear around the patch centre; each obstacle adds its own radius to it.
        /// </summary>
        private const float PatchRadius = 8f;
        private const string ReadyKey = "earthAwakening.readyAt";
        /// <summary>
        /// One shared generator picks the mineral, the patch position, the model variant and the
        /// rotation.
        /// </summary>
        private static readonly System.Random Random = new System.Random();
        private static readonly MethodInfo RebuildPlanetDetail =
            AccessTools.Method(typeof(UIPlanetDetail), "OnPlanetDataSet");
        private static readonly MethodInfo GetResourceEntry =
            AccessTools.Method(typeof(UIPlanetDetail), "GetEntry");

        /// <summary>
        /// Squared clearance lets FindLand test distances without a square root; a vein of radius
        /// 2.5 needs (8 + 2.5)² = 110.25.
        /// </summary>
        private struct Obstacle
        {
            internal Vector3 position;
            internal float clearanceSquared;

            internal Obstacle(Vector3 position, float radius)
            {
                this.position = position;
                float clearance = PatchRadius + radius;
                clearanceSquared = clearance * clearance;
            }
        }

        /// <summary>
        /// Scales 10000 by the game's resource multiplier and clamps to [1, int.MaxValue]; 1.5
        /// gives 15000 and 0 gives 1.
        /// </summary>
        internal static int OrePerNode(float multiplier)
        {
            return (int)Math.Max(1.0,
                Math.Min(int.MaxValue, Math.Round(10000.0 * multiplier)));
        }

        /// <summary>
        /// A missing key means no use yet; a stored value is clamped to [0, PlanetLimit] and
        /// truncated.
        /// </summary>
        internal static int Uses(int planetId)
        {
            double value;
            return HexState.Bases.TryGetValue(UseKey(planetId), out value)
                ? (int)Math.Max(0.0, Math.Min(PlanetLimit, value)) : 0;
        }

        private static string UseKey(int planetId)
        {
            return "earthAwakening.uses." + planetId;
        }

        private static string MineralKey(int planetId, int index)
        {
            return "earthAwakening.mineral." + planetId + "." + index;
        }

        /// <summary>
        /// The result is never negative, so 0 means ready.
        /// </summary>
        internal static long RemainingTicks(long now)
        {
            double value;
            if (!HexState.Bases.TryGetValue(ReadyKey, out value)) return 0L;
            if (!HexState.Bases.ContainsKey(CooldownVersion)) value -= 36000.0;
            return Math.Max(0L, (long)value - now);
        }

        /// <summary>
        /// The use count and the ready time change together, and the version key marks the new
        /// ready time as already using the current cooldown.
        /// </summary>
        internal static void RecordSuccess(int planetId, long now)
        {
            HexState.Bases[UseKey(planetId)] = Uses(planetId) + 1;
            HexState.Bases[ReadyKey] = now + CooldownTicks;
            HexState.Bases[CooldownVersion] = 1.0;
        }

        internal static string StatusText()
        {
            PlanetData planet = GameMain.localPlanet;
            if (planet == null || planet.type == EPlanetType.Gas)
                return "请先降落到固态行星";
            int remaining = PlanetLimit - Uses(planet.id);
            // Rounds up to whole seconds, so a single remaining tick still shows as 1 second; 1200
            // seconds shows as 20:00.
            long seconds = (RemainingTicks(GameMain.gameTick) + 59) / 60;
            // The checks run in order: paused effects, then the exhausted planet limit, then
            // ready, then the countdown.
            string state = Effects.HardOff ? "海克斯效果已暂停"
                : remaining == 0 ? "已达本星球上限"
                : seconds == 0 ? "右键激活"
                : "冷却 " + (seconds / 60).ToString("00") + ":"
                    + (seconds % 60).ToString("00");
            return "本星球剩余 " + remaining + " / " + PlanetLimit + " 次 · " + state
                + "\n每个矿点储量 " + OrePerNode(GameMain.data.gameDesc.resourceMultiplier).ToString("N0");
        }

        internal static void Activate()
        {
            // Returns without a popup when the game cannot save, effects are off, the card is not
            // owned or the game is not running.
            if (!HexState.CanSave || Effects.HardOff
                || !HexState.Owned.Contains(CardId) || !GameMain.isRunning
                || GameMain.isLoading) return;
            PlanetData planet = GameMain.localPlanet;
            PlanetFactory factory = planet?.factory;
            GPUInstancingManager models = GameMain.gpuiManager;
            // The vein models are added through the GPU instancing manager, so it must currently
            // serve this planet's factory.
            if (planet == null || planet.type == EPlanetType.Gas || factory == null
                || !planet.factoryLoaded || planet.data == null
                || planet.physics == null || models == null
                || models.activeFactory != factory
                || GameMain.mainPlayer == null)
            {
                UIRealtimeTip.Popup("大地苏醒：请先降落到已加载的固态行星。",
                    true, 0);
                return;
            }
            long now = GameMain.gameTick;
            // The limit and cooldown popup reuses StatusText, so it shows the same wording as the
            // card.
            if (Uses(planet.id) >= PlanetLimit || RemainingTicks(now) > 0)
            {
                UIRealtimeTip.Popup(StatusText(), true, 0);
                return;
            }
            try
            {
                List<VeinProto> choices = MissingMinerals(factory);
                if (choices.Count == 0)
                {
                    UIRealtimeTip.Popup(
                        "大地苏醒：本星球已拥有所有可生成的固体矿脉。", true, 0);
                    return;
                }
                Vector3[] positions = FindLand(planet, factory,
                    GameMain.mainPlayer.position);
                if (positions == null)
                {
                    UIRealtimeTip.Popup(
                        "大地苏醒：附近和全星球抽查范围内没有合适的空旷陆地。",
                        true, 0);
                    return;
                }
                // Randomness first picks the mineral here; the land was already found for any of
                // the choices.
                VeinProto chosen = choices[Random.Next(choices.Count)];
                int amount = OrePerNode(GameMain.data.gameDesc.resourceMultiplier);
                AddVeins(planet, factory, models, chosen, positions, amount);
                // Written before RecordSuccess raises the count, so the n-th use is stored under
                // index n - 1, which RefreshKnownMinerals then walks from 0.
                HexState.Bases[MineralKey(planet.id, Uses(planet.id))] = chosen.ID;
                RecordSuccess(planet.id, now);
                RefreshPlanetInfo(planet);
                // The total is computed in long because 20 times a node amount near int.MaxValue
                // would overflow int.
                UIRealtimeTip.Popup("大地苏醒：已生成 " + chosen.name
                    + "（20 个矿点，储量 " + (NodeCount * (long)amount).ToString("N0") + "）。",
                    true, 0);
            }
            catch (Exception e)
            {
                // An exception here comes before RecordSuccess, so neither a use nor a cooldown is
                // recorded.
                Plugin.Log?.LogError("Earth Awakening: " + e);
                UIRealtimeTip.Popup("大地苏醒：操作遇到异常，详情见 BepInEx 日志。", true, 0);
            }
        }

        internal static List<VeinProto> MissingMinerals(PlanetFactory factory)
        {
            // Indexed by vein type; live slots are those whose id equals their index.
            bool[] exists = new bool[256];
            for (int i = 1; i < factory.veinCursor; i++)
            {
                ref VeinData vein = ref factory.veinPool[i];
                if (vein.id == i) exists[(int)vein.type] = true;
            }
            List<VeinProto> result = new List<VeinProto>();
            foreach (VeinProto proto in LDB.veins.dataArray)
            {
                // Keeps a mineral only if its ID fits a byte and is absent here, it yields an
                // item, it is not liquid, it has colliders and its model range fits a short;
                // ModelIndex 32760 with ModelCount 10 ends at 32769 and is dropped.
                if (proto == null || proto.ID <= 0 || proto.ID > 255 || exists[proto.ID]
                    || proto.MiningItem <= 0
                    || Compat.IsLiquidVein(proto.ID, proto.MiningItem)
                    || proto.prefabDesc?.colliders == null
                    || proto.prefabDesc.colliders.Length == 0
                    || proto.ModelIndex <= 0 || proto.ModelCount <= 0
                    || (long)proto.ModelIndex + proto.ModelCount - 1L > short.MaxValue)
                {
                    continue; // DSP's binary save format stores these as short.
                }
                result.Add(proto);
            }
            return result;
        }

        /// <summary>
        /// Returns the filled positions array, or null when no attempt succeeds.
        /// </summary>
        private static Vector3[] FindLand(PlanetData planet, PlanetFactory factory,
            Vector3 player)
        {
            // Existing buildings, prebuilds, veins and the player are obstacles; the radius cache
            // saves looking up a prefab again for every copy of a model.
            List<Obstacle> obstacles = new List<Obstacle>();
            Dictionary<int, float> radii = new Dictionary<int, float>();
            for (int i = 1; i < factory.entityCursor; i++)
            {
                ref EntityData entity = ref factory.entityPool[i];
                if (entity.id == i)
                    AddBuilding(obstacles, radii, entity.pos, entity.modelIndex, entity.protoId);
            }
            for (int i = 1; i < factory.prebuildCursor; i++)
            {
                ref PrebuildData prebuild = ref factory.prebuildPool[i];
                if (prebuild.id == i)
                    AddBuilding(obstacles, radii, prebuild.pos, prebuild.modelIndex, prebuild.protoId);
            }
            for (int i = 1; i < factory.veinCursor; i++)
            {
                ref VeinData vein = ref factory.veinPool[i];
                if (vein.id == i) obstacles.Add(new Obstacle(vein.pos, 2.5f));
            }
            obstacles.Add(new Obstacle(player, 3f));
            // A tangent frame at the player's position, used to place the nearby candidates on a
            // plane around it.
            Vector3 up = player.normalized;
            Vector3 east = Tangent(up);
            Vector3 north = Vector3.Cross(up, east);
            Vector3[] positions = new Vector3[NodeCount];
            // Try spots near the player first, then random points over the
            // whole planet. Heights follow the real terrain.
            for (int attempt = 0; attempt < 896; attempt++)
            {
                Vector3 unit;
                // The first 128 attempts pick a spot 20 to 105 units from the player; the next 768
                // sample the whole planet.
                if (attempt < 128)
                {
                    double angle = Random.NextDouble() * 2.0 * Math.PI;
                    float distance = 20f + 85f * (float)Random.NextDouble();
                    // The offset is added to a point at the player's direction and planet radius,
                    // then normalised back to a unit direction.
                    unit = (up * planet.realRadius
                        + east * (distance * (float)Math.Cos(angle))
                        + north * (distance * (float)Math.Sin(angle))).normalized;
                }
                else
                {
                    // A z drawn uniformly in [-1, 1] with a uniform angle gives points spread
                    // evenly over the sphere.
                    double z = 2.0 * Random.NextDouble() - 1.0;
                    double angle = Random.NextDouble() * 2.0 * Math.PI;
                    double ring = Math.Sqrt(1.0 - z * z);
                    unit = new Vector3((float)(ring * Math.Cos(angle)), (float)z,
                        (float)(ring * Math.Sin(angle)));
                }
                float height = planet.data.QueryModifiedHeight(unit);
                if (!DryLand(planet, height)) continue;
                // The centre lies on the terrain at that height; a failed BuildPatch may leave
                // partial data in positions, and the next success overwrites all 20.
                Vector3 center = unit * height;
                bool ok = true;
                foreach (Obstacle o in obstacles)
                {
                    if ((center - o.position).sqrMagnitude < o.clearanceSquared)
                    { ok = false; break; }
                }
                if (ok && BuildPatch(planet, center, height, positions)) return positions;
            }
            return null;
        }

        /// <summary>
        /// Chooses a reference axis that is not almost parallel to up, so the cross product never
        /// collapses to zero.
        /// </summary>
        private static Vector3 Tangent(Vector3 up)
        {
            return Vector3.Cross(Mathf.Abs(up.y) > 0.95f ? Vector3.right : Vector3.up, up).normalized;
        }

        private static void AddBuilding(List<Obstacle> obstacles,
            Dictionary<int, float> radii, Vector3 position, int model, int item)
        {
            // Cache per model, or per item when no model is set.
            int key = model > 0 ? model : -item;
            float radius;
            if (!radii.TryGetValue(key, out radius))
            {
                PrefabDesc desc = LDB.models.Select(model)?.prefabDesc
                    ?? LDB.items.Select(item)?.prefabDesc;
                // Every building counts as at least 3 units wide, even with no prefab or no
                // collider data.
                radius = 3f;
                if (desc != null)
                {
                    if (desc.hasBuildCollider)
                        radius = Math.Max(radius, ColliderRadius(desc.buildCollider));
                    if (desc.buildColliders != null)
                        foreach (ColliderData collider in desc.buildColliders)
                            radius = Math.Max(radius, ColliderRadius(collider));
                    if (desc.colliders != null)
                        foreach (ColliderData collider in desc.colliders)
                            radius = Math.Max(radius, ColliderRadius(collider));
                }
                radii[key] = radius;
            }
            obstacles.Add(new Obstacle(position, radius));
        }

        /// <summary>
        /// Offset of the collider's centre plus the larger of its half-extent length and its
        /// radius, a sphere around the object's origin that covers the collider.
        /// </summary>
        private static float ColliderRadius(ColliderData collider)
        {
            return collider.pos.magnitude
                + Math.Max(collider.ext.magnitude, collider.radius);
        }

        private static bool DryLand(PlanetData planet, float height)
        {
            // The negated comparison rejects NaN together with zero and negative heights.
            if (!(height > 0f) || float.IsInfinity(height)) return false;
            float sea = planet.realRadius + Math.Max(0f, planet.waterHeight);
            // Only planets with water need the ground to lie above sea level.
            return planet.waterItemId <= 0 || height >= sea + 0.15f;
        }

        private static bool BuildPatch(PlanetData planet, Vector3 center,
            float height, Vector3[] positions)
        {
            Vector3 up = center.normalized;
            Vector3 east = Tangent(up);
            Vector3 north = Vector3.Cross(up, east);
            // Walks a 6-by-7 grid spaced 2.4 apart; the outer ring is only tested for dry, even
            // ground, and the inner 4 by 5 cells become vein positions.
            for (int row = -1; row <= 4; row++)
            {
                for (int column = -1; column <= 5; column++)
                {
                    // column - 2 and row - 1.5 centre the inner cells, giving offsets from -4.8 to
                    // 4.8 east and -3.6 to 3.6 north.
                    Vector3 unit = (center + east * ((column - 2f) * NodeSpacing)
                        + north * ((row - 1.5f) * NodeSpacing)).normalized;
                    float sampleHeight = planet.data.QueryModifiedHeight(unit);
                    // Any sample under water or more than 2 units from the centre height rejects
                    // the whole patch.
                    if (!DryLand(planet, sampleHeight)
                        || Mathf.Abs(sampleHeight - height) > 2f) return false;
                    // Row 2, column 3 is stored at index 13.
                    if (row >= 0 && row < 4 && column >= 0 && column < 5)
                        positions[row * 5 + column] = unit * sampleHeight;
                }
            }
            return true;
        }

        private static void AddVeins(PlanetData planet, PlanetFactory factory,
            GPUInstancingManager models, VeinProto resource,
            Vector3[] positions, int amount)
        {
            if (factory.veinGroups == null || factory.veinGroups.Length == 0)
                factory.InitVeinGroups(1);
            // Group indices are stored as short in VeinData, so more groups than short.MaxValue
            // cannot be addressed.
            if (factory.veinGroups.Length > short.MaxValue)
                throw new InvalidOperationException("Vein group IDs exhausted.");
            // Kept so that a failure can put back the group array held before AddVeinGroup.
            VeinGroup[] oldGroups = factory.veinGroups;
            List<int> added = new List<int>(NodeCount);
            // The byte cast is exact because MissingMinerals only returns IDs from 1 to 255.
            EVeinType type = (EVeinType)(byte)resource.ID;
            int group = factory.AddVeinGroup(type, positions[0].normalized);
            try
            {
                foreach (Vector3 p in positions)
                {
                    VeinData vein = new VeinData
                    {
                        type = type,
                        groupIndex = (short)group,
                        modelIndex = (short)(resource.ModelIndex + Random.Next(resource.ModelCount)),
                        amount = amount,
                        productId = resource.MiningItem,
                        pos = p
                    };
                    int id = factory.AddVeinData(vein);
                    added.Add(id);
                    ref VeinData veinData = ref factory.veinPool[id];
                    Quaternion rotation = Maths.SphericalRotation(p, Random.Next(360));
                    veinData.modelId = models.AddModel((int)veinData.modelIndex,
                        id, p, rotation, true);
                    // A vein with no model id has nothing to render, and throwing here rolls back
                    // every vein added so far.
                    if (veinData.modelId <= 0)
                        throw new InvalidOperationException("No renderer for the chosen mineral.");
                    Quaternion physicsRotation = Quaternion.FromToRotation(
                        Vector3.up, p.normalized);
                    // Each collider added is given the previous colliderId, so the vein's
                    // colliders are chained through that field.
                    foreach (ColliderData collider in resource.prefabDesc.colliders)
                    {
                        veinData.colliderId = planet.physics.AddColliderData(
                            collider.BindToObject(id, veinData.colliderId,
                                EObjectType.Vein, p, physicsRotation));
                    }
                }
                // Once all veins exist, the buffers, the physics and the group totals are updated
                // once, not once per vein.
                planet.factoryModel?.CheckVeinAnimBuffer();
                planet.physics.SetPlanetPhysicsColliderDirty();
                factory.RecalculateVeinGroup(group);
            }
            catch
            {
                foreach (int id in added) factory.RemoveVeinWithComponents(id);
                factory.veinGroups = oldGroups;
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the detail panel through its private setup method only while it shows this
        /// planet; a failure only logs a warning because the veins are already in place.
        /// </summary>
        private static void RefreshPlanetInfo(PlanetData planet)
        {
            UIPlanetDetail detail = UIRoot.instance?.uiGame?.planetDetail;
            if (detail == null || detail.planet != planet) return;
            try
            {
                RebuildPlanetDetail?.Invoke(detail, null);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("Earth Awakening planet detail refresh: "
                    + e.Message);
            }
        }

        // Shows the minerals added by this card in the planet detail panel,
        // adding or overriding rows the native list lacks or hides.
        internal static void RefreshKnownMinerals(UIPlanetDetail detail,
            List<UIResAmountEntry> entries, UIResAmountEntry tip)
        {
            PlanetData planet = detail.planet;
            VeinGroup[] groups = planet?.runtimeVeinGroups;
            // Works only in a loaded game, with runtime vein groups and the entry factory method
            // available.
            if (!HexState.IsLoadedGame || groups == null
                || GetResourceEntry == null) return;
            int count = Uses(planet.id);
            bool added = false;
            // Walks the mineral recorded for each use on this planet; an index without a key is
            // skipped.
            for (int index = 0; index < count; index++)
            {
                double stored;
                if (!HexState.Bases.TryGetValue(MineralKey(planet.id, index), out stored))
                    continue;
                int refId = (int)stored;
                VeinProto proto = LDB.veins.Select(refId);
                ItemProto item = proto == null ? null : LDB.items.Select(proto.MiningItem);
                if (item == null) continue;
                UIResAmountEntry entry = null;
                foreach (UIResAmountEntry candidate in entries)
                {
                    if (candidate == null || candidate.refId != refId) continue;
                    entry = candidate;
                    break;
                }
                // A native row that is observed and has no override label is left unchanged.
                if (entry != null && entry.observed
                    && string.IsNullOrEmpty(entry.overrideLabel))
                    continue; // Its native row is already exact.
                long total = 0L;
                int veinCount = 0;
                // Sums the remaining amount and the vein count over every group of this mineral
                // type.
                foreach (VeinGroup vein in groups)
                {
                    if ((int)vein.type != refId) continue;
                    total += vein.amount;
                    veinCount += vein.count;
                }
                if (entry == null)
                {
                    // Add no row for a mineral with no veins left.
                    if (veinCount <= 0) continue;
                    entry = (UIResAmountEntry)GetResourceEntry.Invoke(detail, null);
                    // A new row goes before the tip entry, or at the end when there is no tip or
                    // it is not in the list.
                    int at = tip == null ? entries.Count : entries.IndexOf(tip);
                    if (at < 0) at = entries.Count;
                    entry.SetInfo(at, item.name, proto.iconSprite,
                        proto.description, refId >= 8, false,
                        "                ");
                    entry.refId = refId;
                    detail.SetupVeinHighlightButton(entry, refId);
                    entries.Insert(at, entry);
                    // Rows after the insertion point are renumbered to their new list positions.
                    for (int i = at + 1; i < entries.Count; i++) entries[i].SetIndex(i);
                    added = true;
                }
                // The label, the observed flag and the value are set for both new and existing
                // rows, which covers hidden and overridden native rows as well.
                entry.overrideLabel = item.name;
                entry.SetObserved(true);
                // With infinite resources the row shows the vein count; otherwise it shows the
                // total amount.
                entry.valueString = (GameMain.data.gameDesc.isInfiniteResource
                    ? veinCount : total).ToString("N0");
            }
            // The panel's row count is updated only when a row was inserted.
            if (added) detail.SetResCount(entries.Count);
        }
    }
}
