/*
 * Applies hex effects to game data by scaling prototype tables and live values from stored
 * baselines, and runs the timed abilities. ApplyAll runs the stat passes for turret hp, enemy hp,
 * combat hp tables, craft range, work energy, tech speed and laser, each in its own try block so
 * that one failing pass doesn't stop the others. Tick runs once per mecha update. It turns elapsed
 * game time into timers for the wizard flush, escape shield, first aid and crit healing.
 * Persistent state lives in HexState.Bases under string keys, while per-session baselines sit in
 * static dictionaries captured the first time a value is seen, so repeated passes scale from that
 * value and never compound. Reset clears the session state so that timers and write records from
 * one session don't carry into the next.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using HarmonyLib;

namespace TallaDor
{
    /// <summary>
    /// All members are static, so the baselines and timers below are shared for the whole process
    /// until Reset clears them.
    /// </summary>
    internal static class HexNew
    {
        /// <summary>
        /// Production of this item id is the only production counted toward the wizard goal.
        /// </summary>
        internal const int UniverseMatrixId = 6006;
        /// <summary>
        /// Wizard progress is capped at this value, and reaching it sets the done flag.
        /// </summary>
        private const long WizTarget = 1000000000L;

        /// stable pre-hex values per block key, without restarting hexes
        private static double BGet(string k, double d)
        {
            // Reads only and never inserts, so asking for a missing key leaves HexState.Bases
            // unchanged.
            return HexState.Bases.ContainsKey(k) ? HexState.Bases[k] : d;
        }

        /// net of all layered hexes on one base: divide my running term out, combine, apply again
        private static double LayerD(string key, double cur, double mul)
        {
            // Divides the multiplier stored under key#m out of the live value and applies the new
            // one, so changes made elsewhere survive. Example: with 1.5 stored, cur 150 and mul
            // 2.0 gives 150 / 1.5 * 2 = 200, and a later call with 2.0 gives 200 / 2 * 2 = 200,
            // which stays stable.
            double prev = BGet(key + "#m", 1.0);
            // A stored multiplier that is missing, NaN, at or below 1e-9, or above 1e9 counts as
            // 1, which avoids dividing by zero or by a corrupted value.
            if (prev <= 1e-9 || prev > 1e9 || double.IsNaN(prev)) prev = 1.0;
            HexState.Bases[key + "#m"] = mul;
            return cur / prev * mul;
        }
        private static int LayerI(string key, int cur, double mul)
        {
            double v = LayerD(key, cur, mul);
            // The value is clamped to the int range before rounding, because casting a larger
            // double to int would not give a usable result.
            if (v > int.MaxValue) v = int.MaxValue;
            if (v < 0) v = 0;
            return (int)Math.Round(v);
        }
        private static float LayerF(string key, float cur, double mul)
        {
            return (float)LayerD(key, cur, mul);
        }

        /// <summary>
        /// Clears per-session state. The write records and the fog count start over, while the
        /// escape bonus comes back from the persisted escBonus so that an active shield survives
        /// the reset.
        /// </summary>
        internal static void Reset()
        {
            Interlocked.Exchange(ref wizardPending, 0);
            workWritten.Clear();
            idleWritten.Clear();
            lastTickAt = -1;
            LocalFogUnits = 0;
            // A negative persisted bonus is treated as zero.
            escapeShieldBonus = (long)BGet("escBonus", 0);
            if (escapeShieldBonus < 0) escapeShieldBonus = 0;
            aidReady = 0;
            lastHp = -1;
            goliathLogged = false;
            crownStatMul = 1;
            crownSpeedMul = 1;
            // Turns off the laser only if this class had forced it on. Exceptions are swallowed
            // because the player or mecha may not exist yet.
            try
            {
                Mecha m = GameMain.mainPlayer?.mecha;
                if (m != null && laserForced)
                {
                    laserForced = false;
                    m.laserActive = false;
                }
            }
            catch (Exception) { }
        }

        internal static double WizMul()
        {
            // Returns 2 only after the wizard goal is done and only while Effects.HardOff is
            // false. Several abilities and the crown layers multiply by this value.
            return !Effects.HardOff && BGet("wiz", 0) > 0 ? 2.0 : 1.0;
        }
        internal static double StackEffect()
        {
            return 1 + Effects.Sum(HexKind.StackBoost);
        }

        private static double crownStatMul = 1;
        private static double crownSpeedMul = 1;

        /// own speed drag from own layers, wizard doubles the drag effect
        internal static double CrownStatMul()
        {
            // Both crown multipliers read the layer count that OnKill writes to crownL, scaled by
            // WizMul and StackEffect. Example: 3 layers with no wizard and a stack of 1 gives a
            // stat multiplier of 1 + 0.04 * 3 = 1.12.
            double layers = Effects.Has(HexKind.CrownLayer)
                ? BGet("crownL", 0) * WizMul() * StackEffect() : 0;
            double m = 1.0 + 0.04 * layers;
            crownStatMul = m;
            return m;
        }
        internal static double CrownSpeedMul()
        {
            double layers = Effects.Has(HexKind.CrownLayer)
                ? BGet("crownL", 0) * WizMul() * StackEffect() : 0;
            // Example: 3 layers gives 1 - 0.24 = 0.76, and 11 layers would give 0.12, which the
            // floor below raises to 0.15.
            double m = 1.0 - 0.08 * layers;
            if (m < 0.15) m = 0.15;
            crownSpeedMul = m;
            return m;
        }
        internal static double TempSpeedMul()
        {
            // While the escape timer runs, this gives 1 + 5 = 6, or 11 once the wizard goal has
            // doubled WizMul.
            if (Effects.Has(HexKind.EscapePlan) &&
                BGet("escUntilLeft", 0) > 0) return 1.0 + 5.0 * WizMul();
            return 1.0;
        }
        internal static int CrownLayers()
        {
            // The stored value is truncated to an int.
            return (int)BGet("crownL", 0);
        }
        internal static double CrownKillProgress()
        {
            return BGet("crownK", 0);
        }
        internal static double WizardProgress()
        {
            return BGet("wizP", 0);
        }
        internal static bool WizardDone()
        {
            return BGet("wiz", 0) > 0;
        }

        /// live count of enemy units around the local star
        internal static int LocalFogUnits { get; private set; }

        /// total speed increase the hex allows
        internal static double LonelyBonus =>
            LocalFogUnits * Effects.Sum(HexKind.LonelyWarrior);

        /// own local fog is bounded by the local star, not physical proximity
        internal static bool UpdateLocalFog()
        {
            // Counts live enemy units on the local star's planets and in space hives belonging to
            // that star. It returns true only when the count changed, so a caller can refresh only
            // then.
            int n = 0;
            StarData star = GameMain.localStar;
            if (Effects.Has(HexKind.LonelyWarrior) && star != null)
            {
                foreach (PlanetData pl in star.planets)
                {
                    PlanetFactory fac = pl?.factory;
                    if (fac?.enemyPool == null) continue;
                    // The scan stops at the smaller of the pool length and the cursor. Slot 0 is
                    // skipped, and a slot counts only when its id equals its index and it has a
                    // positive unitId.
                    int hi = Math.Min(fac.enemyPool.Length, fac.enemyCursor);
                    for (int k = 1; k < hi; k++)
                    {
                        ref EnemyData e = ref fac.enemyPool[k];
                        if (e.id == k && e.unitId > 0) n++;
                    }
                }

                SpaceSector ss = GameMain.data?.spaceSector;
                EnemyDFHiveSystem[] hives = ss?.dfHivesByAstro;
                if (ss?.enemyPool != null && hives != null)
                {
                    int hi = Math.Min(ss.enemyPool.Length, ss.enemyCursor);
                    for (int k = 1; k < hi; k++)
                    {
                        ref EnemyData e = ref ss.enemyPool[k];
                        if (e.id != k || e.unitId <= 0) continue;
                        // The id minus 1000000 indexes dfHivesByAstro. When the origin astro does
                        // not map to an existing hive, the current astroId is tried instead.
                        int hiveIndex = e.originAstroId - 1000000;
                        if ((uint)hiveIndex >= (uint)hives.Length || hives[hiveIndex] == null)
                            hiveIndex = e.astroId - 1000000;
                        // A space unit counts only when its resolved hive's star is the same
                        // object as the local star.
                        if ((uint)hiveIndex < (uint)hives.Length &&
                            hives[hiveIndex]?.starData == star) n++;
                    }
                }
            }
            if (LocalFogUnits == n) return false;
            LocalFogUnits = n;
            return true;
        }

        // ---------------- per-tick driver ----------------

        internal static void ApplyAll(Mecha m)
        {
            // The passes run in a fixed order, each guarded on its own. A failure is logged
            // through Warn, except for GoliathCheck, whose exceptions are dropped silently.
            try { TurretHpPass(); }
            catch (Exception e) { Warn("turret hp", e); }
            try { EnemyHpPass(); }
            catch (Exception e) { Warn("enemy hp", e); }
            try { CombatHpPass(); }
            catch (Exception e) { Warn("combat hp", e); }
            try { CraftRangePass(); }
            catch (Exception e) { Warn("craft range", e); }
            try { WorkEnergyPass(); }
            catch (Exception e) { Warn("work energy", e); }
            try { TechPass(); }
            catch (Exception e) { Warn("tech", e); }
            try { LaserPass(m); }
            catch (Exception e) { Warn("laser", e); }
            try { GoliathCheck(); }
            catch (Exception) { }
        }

        private static void Warn(string what, Exception e)
        {
            Plugin.Log.LogWarning("hexnew " + what + ": " +
                e.GetType().Name + " " + e.Message);
        }

        // ---------------- turret and enemy hp ----------------

        internal static bool IsPlayerTurret(PrefabDesc prefab)
        {
            // Player turrets are turret prefabs that carry none of the enemy or DF turret flags.
            return prefab != null && prefab.isTurret && !prefab.isEnemy &&
                !prefab.isDFGroundTurret && !prefab.isDFSpaceTurret;
        }
        internal static double TurretHpMultiplier
        {
            get => 1.0 + Effects.Sum(HexKind.TurretHpPct);
        }
        /// <summary>
        /// Maps item id to the HpMax seen on first encounter. Every pass scales from this value, so
        /// lowering the multiplier restores the stock maximum.
        /// </summary>
        private static readonly Dictionary<int, long> turretHpBaselines =
            new Dictionary<int, long>();
        /// <summary>
        /// Maps item id to the stock enemyMaxEnergy, captured once per session.
        /// </summary>
        private static readonly Dictionary<int, int> enemyHpBaselines =
            new Dictionary<int, int>();

        /// <summary>
        /// This and the next two maps are keyed by model index. They hold the first-seen values
        /// from the SkillSystem hp tables and are cleared whenever those tables become different
        /// array instances.
        /// </summary>
        private static readonly Dictionary<int, int> enemyUnitHpBaselines =
            new Dictionary<int, int>();

        private static readonly Dictionary<int, int> enemyUpgradeHpBaselines =
            new Dictionary<int, int>();

        private static readonly Dictionary<int, int> turretModelHpBaselines =
            new Dictionary<int, int>();

        /// <summary>
        /// These keep the references to the last-seen SkillSystem tables, which are compared by
        /// reference to detect that the tables were replaced.
        /// </summary>
        private static int[] combatModelHp;
        private static int[] combatUpgradeHp;
        /// <summary>
        /// Incremented by Tick so that the combat hp pass can run on every fourth tick.
        /// </summary>
        private static int combatHpTick;

        private static void TurretHpPass()
        {
            double mul = TurretHpMultiplier;
            ItemProto[] items = LDB.items?.dataArray;
            if (items == null) return;
            foreach (ItemProto item in items)
            {
                if (item == null || !IsPlayerTurret(item.prefabDesc)) continue;
                long baseline;
                // Example: a baseline of 1000 with a 1.5 multiplier writes 1500. Going back to 1.0
                // writes 1000 again, because the baseline is never overwritten.
                if (!turretHpBaselines.TryGetValue(item.ID, out baseline))
                    turretHpBaselines[item.ID] = baseline = item.HpMax;
                item.HpMax = ScaleHitPoints(baseline, mul);
            }
        }

        internal static int ScaleHitPoints(long baseline, double multiplier)
        {
            // Rounds half away from zero (2.5 gives 3) and clamps to the range 0 to int.MaxValue,
            // so negative products give 0 and huge ones saturate.
            return (int)Math.Min(int.MaxValue, Math.Max(
                0, Math.Round(baseline * multiplier, MidpointRounding.AwayFromZero)));
        }

        /// keep the relative hp while setting the new maximum
        internal static void SetCombatHp(ref CombatStat stat, int maximum)
        {
            // Keeps the hp ratio when the maximum changes. Example: hp 300 of 1000 with a new
            // maximum of 1500 gives 0.3 * 1500 = 450. The ratio is capped at 1, and a living stat
            // never drops below 1 hp. Dead stats, zero maximums and unchanged maximums are left
            // alone.
            if (stat.hpMax <= 0 || stat.hp <= 0 || maximum <= 0 ||
                stat.hpMax == maximum) return;
            stat.hp = Math.Max(1, ScaleHitPoints(maximum,
                Math.Min(1, (double)stat.hp / stat.hpMax)));
            stat.hpMax = maximum;
        }
        private static void EnemyHpPass()
        {
            double drop = Effects.DropEnemyHpMul();
            // enemy hp never falls below 10% of its base
            double mul = (1.0 - Effects.Sum(HexKind.ErodeEnemyHp)) * drop;
            if (mul < 0.1) mul = 0.1;
            ItemProto[] items = LDB.items != null ? LDB.items.dataArray : null;
            if (items == null) return;
            for (int k = 0; k < items.Length; k++)
            {
                ItemProto it = items[k];
                if (it == null) continue;
                PrefabDesc pd = it.prefabDesc;
                if (pd == null || !pd.isEnemy) continue;
                int baseHp;
                if (!enemyHpBaselines.TryGetValue(it.ID, out baseHp))
                {
                    baseHp = pd.enemyMaxEnergy;
                    enemyHpBaselines[it.ID] = baseHp;
                }
                // A zero or negative baseline is left as it is.
                if (baseHp > 0) pd.enemyMaxEnergy = ScaleHitPoints(baseHp, mul);
            }
        }

        private static void CombatHpPass()
        {
            int[] modelHp = SkillSystem.HpMaxByModelIndex;
            int[] upgradeHp = SkillSystem.HpUpgradeByModelIndex;
            if (modelHp == null || upgradeHp == null) return;
            // Baselines belong to specific table instances. When either table is a new array, the
            // old baselines no longer apply, so all three maps are cleared and recaptured from the
            // new arrays.
            if (!ReferenceEquals(combatModelHp, modelHp) ||
                !ReferenceEquals(combatUpgradeHp, upgradeHp))
            {
                combatModelHp = modelHp;
                combatUpgradeHp = upgradeHp;
                turretModelHpBaselines.Clear();
                enemyUnitHpBaselines.Clear();
                enemyUpgradeHpBaselines.Clear();
            }

            double turretMultiplier = TurretHpMultiplier;
            // Applies the same 10% floor as EnemyHpPass.
            double enemyMultiplier = Math.Max(0.1,
                (1.0 - Effects.Sum(HexKind.ErodeEnemyHp)) * Effects.DropEnemyHpMul());

            ModelProto[] models = LDB.models?.dataArray;
            if (models != null)
            {
                foreach (ModelProto model in models)
                {
                    // The model ID is used directly as the table index, so it must lie within both
                    // tables.
                    int index = model != null ? model.ID : 0;
                    if (index <= 0 || (uint)index >= (uint)modelHp.Length ||
                        (uint)index >= (uint)upgradeHp.Length) continue;

                    // Turret models get the turret multiplier. Enemy models scale both the base hp
                    // and the per-level upgrade hp, so a levelled enemy is scaled as a whole.
                    if (IsPlayerTurret(model.prefabDesc))
                        ScaleModelHp(modelHp, turretModelHpBaselines, index, turretMultiplier);
                    else if (model.prefabDesc?.isEnemy == true)
                    {
                        ScaleModelHp(modelHp, enemyUnitHpBaselines, index, enemyMultiplier);
                        ScaleModelHp(upgradeHp, enemyUpgradeHpBaselines, index, enemyMultiplier);
                    }
                }
            }

            EnemyProto[] enemies = LDB.enemies?.dataArray;
            if (enemies != null)
            {
                foreach (EnemyProto enemy in enemies)
                {
                    if (enemy == null) continue;
                    // An enemy spans ModelCount consecutive indexes starting at ModelIndex, with
                    // at least one.
                    int count = Math.Max(1, enemy.ModelCount);
                    for (int offset = 0; offset < count; offset++)
                    {
                        int index = enemy.ModelIndex + offset;
                        if (index <= 0 || (uint)index >= (uint)modelHp.Length ||
                            (uint)index >= (uint)upgradeHp.Length ||
                            turretModelHpBaselines.ContainsKey(index)) continue;
                        ScaleModelHp(modelHp, enemyUnitHpBaselines, index, enemyMultiplier);
                        ScaleModelHp(upgradeHp, enemyUpgradeHpBaselines, index, enemyMultiplier);
                    }
                }
            }

            ItemProto[] items = LDB.items?.dataArray;
            if (items != null)
            {
                foreach (ItemProto item in items)
                {
                    if (item == null || !IsPlayerTurret(item.prefabDesc)) continue;
                    int count = Math.Max(1, item.ModelCount);
                    for (int offset = 0; offset < count; offset++)
                    {
                        int index = item.ModelIndex + offset;
                        if (index > 0 && (uint)index < (uint)modelHp.Length &&
                            !enemyUnitHpBaselines.ContainsKey(index))
                            ScaleModelHp(modelHp, turretModelHpBaselines, index, turretMultiplier);
                    }
                }
            }

            // Reassert live hp only when a multiplier is or was something other
            // than the exact baseline, so the ordinary path remains untouched.
            if (turretMultiplier != 1.0 || enemyMultiplier != 1.0 ||
                BGet("turretHpMultiplier", 1.0) != 1.0 ||
                BGet("fogHpMultiplier", 1.0) != 1.0)
                RefreshCombatHp();
            // Stores the multipliers used this time. After a multiplier returns to 1, the check
            // above still sees the old value and runs one more refresh to restore live hp. From
            // then on both stored values are 1 and the refresh stops.
            HexState.Bases["turretHpMultiplier"] = turretMultiplier;
            HexState.Bases["fogHpMultiplier"] = enemyMultiplier;
        }

        internal static void ScaleModelHp(int[] table, Dictionary<int, int> baselines,
            int index, double multiplier)
        {
            int baseline;
            // The baseline is captured only on the first call for each index, and a table cell is
            // written only when its value differs.
            if (!baselines.TryGetValue(index, out baseline))
                baselines[index] = baseline = table[index];
            if (baseline < 0) return;
            int value = ScaleHitPoints(baseline, multiplier);
            if (table[index] != value) table[index] = value;
        }

        private static void RefreshCombatHp()
        {
            SpaceSector sector = GameMain.data?.spaceSector;
            SkillSystem skill = sector?.skillSystem;
            DataPool<CombatStat> stats = skill?.combatStats;
            CombatStat[] entries = stats?.buffer;
            if (entries == null) return;

            // Walks the live combat stats up to the smaller of the cursor and the buffer length.
            // Slot 0, free slots whose id differs from their index, and dead stats are skipped.
            int to = Math.Min(stats.cursor, entries.Length);
            for (int stat = 1; stat < to; stat++)
            {
                ref CombatStat current = ref entries[stat];
                if (current.id != stat || current.hp <= 0) continue;

                int astro = current.astroId;
                PlanetFactory[] factories = skill.astroFactories;
                PlanetFactory planetFactory = factories != null &&
                    (uint)astro < (uint)factories.Length ? factories[astro] : null;
                int entity = current.objectId;
                // Type 0 is resolved through the planet factory's entity pool and type 4 through
                // an enemy pool. Any other type is left unchanged.
                if (current.objectType == 0 && planetFactory?.entityPool != null &&
                    entity > 0 && entity < planetFactory.entityPool.Length)
                {
                    ref EntityData e = ref planetFactory.entityPool[entity];
                    int model = e.modelIndex;
                    // The entity must point back to this stat, and its model must have a turret
                    // baseline. Otherwise the stat is not touched.
                    if (e.id != entity || e.combatStatId != stat ||
                        !turretModelHpBaselines.ContainsKey(model)) continue;
                    float techHp = skill.history?.globalHpEnhancement ?? 0;
                    int maximum = ScaleHitPoints(
                        combatModelHp[model], 1 + techHp);
                    SetCombatHp(ref current, maximum);
                }
                else if (current.objectType == 4)
                {
                    // Sector astros read the space sector's enemy pool, and other astros read
                    // their planet factory's pool.
                    bool space = SpaceSector.IsSectorAstro(astro);
                    EnemyData[] enemies = space ? sector.enemyPool :
                        planetFactory?.enemyPool;
                    if (enemies == null || entity <= 0 || entity >= enemies.Length) continue;
                    ref EnemyData enemy = ref enemies[entity];
                    int model = enemy.modelIndex;
                    if (enemy.id != entity || enemy.combatStatId != stat ||
                        !enemyUnitHpBaselines.ContainsKey(model)) continue;
                    int level = space ? HiveLevel(sector, astro) :
                        BaseLevel(planetFactory, enemy.owner);
                    // The maximum is the model hp plus the level times the upgrade hp. Both table
                    // values are already scaled, so the multiplier of 1.0 only rounds and clamps.
                    // Example: 2000 + 3 * 100 = 2300.
                    int maximum = ScaleHitPoints(combatModelHp[model] +
                        (long)level * combatUpgradeHp[model], 1.0);
                    SetCombatHp(ref current, maximum);
                }
            }
        }

        private static int HiveLevel(SpaceSector sector, int astro)
        {
            // Returns 0 when the astro does not map to a hive.
            int index = astro - 1000000;
            EnemyDFHiveSystem[] hives = sector.dfHivesByAstro;
            return hives != null && (uint)index < (uint)hives.Length &&
                hives[index] is EnemyDFHiveSystem hive ? hive.evolve.level : 0;
        }

        private static int BaseLevel(PlanetFactory factory, int owner)
        {
            DFGBaseComponent[] bases = factory?.enemySystem?.bases?.buffer;
            // Returns 0 for an owner outside the buffer, or for a slot whose id does not match the
            // owner.
            return bases == null || owner <= 0 || owner >= bases.Length ||
                bases[owner]?.id != owner ? 0 : bases[owner].evolve.level;
        }

        // ---------------- craft unit attack range ----------------

        private static readonly Dictionary<int, float> craftRangeBaselines =
            new Dictionary<int, float>();

        /// craft ids and item ids are separate namespaces
        private static void CraftRangePass()
        {
            // The ranges are scaled only when the sum is positive. A zero or negative sum writes
            // the stock ranges back.
            bool on = Effects.Sum(HexKind.CraftRangePct) > 0;
            double mul = 1.0 + Effects.Sum(HexKind.CraftRangePct);
            // A prefab shared by a fleet and an item is processed only once per pass. Fleets run
            // first, so such a prefab keeps its f key.
            HashSet<PrefabDesc> seen = new HashSet<PrefabDesc>();
            if (LDB.fleets != null && LDB.fleets.dataArray != null)
            {
                FleetProto[] arr = LDB.fleets.dataArray;
                for (int k = 0; k < arr.Length; k++)
                {
                    FleetProto fp = arr[k];
                    if (fp == null || fp.prefabDesc == null) continue;
                    ApplyCraftRange(fp.prefabDesc, "f" + fp.ID, on, mul, seen);
                }
            }
            if (LDB.items != null && LDB.items.dataArray != null)
            {
                ItemProto[] arr = LDB.items.dataArray;
                for (int k = 0; k < arr.Length; k++)
                {
                    ItemProto ip = arr[k];
                    if (ip == null || ip.prefabDesc == null) continue;
                    if (!ip.prefabDesc.isCraftUnit) continue;
                    ApplyCraftRange(ip.prefabDesc, "i" + ip.ID, on, mul, seen);
                }
            }
        }

        private static void ApplyCraftRange(PrefabDesc pd, string key, bool on,
            double mul, HashSet<PrefabDesc> seen)
        {
            if (pd == null || !seen.Add(pd)) return;
            int range0Key = ("cr0_" + key).GetHashCode();
            int range1Key = ("cr1_" + key).GetHashCode();
            float base0;
            // Both ranges are captured together, with the presence of the range0 key acting as the
            // flag for both.
            if (!craftRangeBaselines.TryGetValue(range0Key, out base0))
            {
                base0 = pd.craftUnitAttackRange0;
                craftRangeBaselines[range0Key] = base0;
                craftRangeBaselines[range1Key] = pd.craftUnitAttackRange1;
                if (base0 > 0.01f) Plugin.Log.LogInfo("craft range base: " + key +
                    " r0=" + base0.ToString("0.##") +
                    " r1=" + pd.craftUnitAttackRange1.ToString("0.##"));
            }
            float base1 = craftRangeBaselines[range1Key];
            // Example: a base of 40 with a sum of 0.25 gives 40 * 1.25 = 50.
            float want0 = on ? (float)(base0 * mul) : base0;
            float want1 = on ? (float)(base1 * mul) : base1;
            // The 0.001 tolerance avoids rewriting a value that differs only by float noise.
            if (Math.Abs(pd.craftUnitAttackRange0 - want0) > 0.001f)
                pd.craftUnitAttackRange0 = want0;
            if (Math.Abs(pd.craftUnitAttackRange1 - want1) > 0.001f)
                pd.craftUnitAttackRange1 = want1;
        }

        // ---------------- factory work energy ----------------

        private static readonly Dictionary<int, long> workBaselines =
            new Dictionary<int, long>();
        /// <summary>
        /// Maps item id to the stock idle energy, captured alongside the work energy in workBaselines.
        /// </summary>
        private static readonly Dictionary<int, long> idleBaselines =
            new Dictionary<int, long>();
        /// <summary>
        /// These two maps hold, for each consumer key, the value this class last wrote.
        /// UpdateEnergy uses them to recognise its own writes.
        /// </summary>
        private static readonly Dictionary<long, long> workWritten =
            new Dictionary<long, long>();
        private static readonly Dictionary<long, long> idleWritten =
            new Dictionary<long, long>();

        private static void WorkEnergyPass()
        {
            double mul = 1.0 + Effects.Sum(HexKind.PowerDrainPct);
            // The effect is on whenever the multiplier differs from 1, which includes reductions.
            bool on = mul != 1.0;
            // Item-indexed buildings share pd.workEnergyPerTick, so prototypes
            // carry the baseline.
            ItemProto[] items = LDB.items?.dataArray;
            if (items == null) return;
            foreach (ItemProto it in items)
            {
                PrefabDesc pd = it != null ? it.prefabDesc : null;
                // Items that Effects.IsPowerCutTarget reports are skipped both here and for live
                // consumers.
                if (pd == null || Effects.IsPowerCutTarget(it.ID)) continue;
                if (pd.workEnergyPerTick <= 0 &&
                    pd.idleEnergyPerTick <= 0) continue;
                // The first-seen values become baselines, so the prototype is always rescaled from
                // stock values rather than compounding.
                long workBase; if (!workBaselines.TryGetValue(it.ID, out workBase))
                    workBaselines[it.ID] = workBase = pd.workEnergyPerTick;
                long idleBase;
                if (!idleBaselines.TryGetValue(it.ID, out idleBase))
                    idleBaselines[it.ID] = idleBase = pd.idleEnergyPerTick;
                pd.workEnergyPerTick = ScaleEnergy(workBase, mul);
                pd.idleEnergyPerTick = ScaleEnergy(idleBase, mul);
            }
            PlanetFactory[] pl = GameMain.data?.factories;
            if (pl == null) return;
            foreach (PlanetFactory f in pl)
            {
                PowerSystem ps = f?.powerSystem;
                if (ps?.consumerPool == null || f.entityPool == null) continue;
                int planet = f.planet?.id ?? 0;
                int hi = Math.Min(ps.consumerPool.Length, ps.consumerCursor);
                for (int k = 1; k < hi; k++)
                {
                    ref PowerConsumerComponent pc = ref ps.consumerPool[k];
                    if (pc.id != k) continue;
                    int eid = pc.entityId;
                    if (eid <= 0 || eid >= f.entityPool.Length ||
                        f.entityPool[eid].id != eid) continue;
                    int pid = f.entityPool[eid].protoId;
                    if (Effects.IsPowerCutTarget(pid)) continue;
                    long workBase, idle;
                    if (!workBaselines.TryGetValue(pid, out workBase) ||
                        !idleBaselines.TryGetValue(pid, out idle)) continue;
                    // Combines the planet id and the entity id into one key. Example: planet 103
                    // with entity 7 gives 103 * 2^40 + 7. Keys stay distinct while entity ids
                    // remain below 2^40.
                    long key = ((long)planet << 40) + eid;
                    UpdateEnergy(ref pc.workEnergyPerTick, workBase, mul,
                        on, key, workWritten);
                    UpdateEnergy(ref pc.idleEnergyPerTick, idle, mul,
                        on, key, idleWritten);
                }
            }
        }
        internal static long ScaleEnergy(long baseline, double multiplier)
        {
            // Zero and negative values pass through unchanged. Positive results round half to even
            // and are at least 1. Example: 3 * 0.1 = 0.3 rounds to 0 and is raised to 1.
            return baseline <= 0 ? baseline : Math.Max(1, (long)Math.Round(
                baseline * multiplier, MidpointRounding.ToEven));
        }

        /// only write when the cell is ours; never overwrite a control change
        private static void UpdateEnergy(ref long current, long baseline,
            double multiplier, bool active, long key,
            Dictionary<long, long> written)
        {
            long last;
            bool ours = written.TryGetValue(key, out last);
            long scaled = ScaleEnergy(baseline, multiplier);
            // A cell is written only when it holds the stock value, the current scaled value, or
            // exactly the value last written here. Example: with a baseline of 1000 and a
            // multiplier of 1.2, a value of 1000 becomes 1200. If the multiplier changes to 1.5,
            // 1200 matches the last write and becomes 1500. A value of 500 set elsewhere is left
            // untouched.
            if (active && (current == baseline || current == scaled ||
                (ours && current == last)))
            {
                current = scaled;
                written[key] = scaled;
            }
            else if (!active && ours)
            {
                // On deactivation, the baseline is restored only if the cell still holds this
                // class's last value. The record is forgotten either way.
                if (current == last) current = baseline;
                written.Remove(key);
            }
        }

        // ---------------- tech speed ----------------

        private static void TechPass()
        {
            if (GameMain.history == null) return;
            double mul = 1.0 + Effects.Sum(HexKind.TechSpeedPct);
            int cur = GameMain.history.techSpeed;
            // LayerI removes the previous tech multiplier before applying the new one, so changes
            // to techSpeed made elsewhere carry through. Example: 3 with a new multiplier of 1.5
            // gives 4.5, which rounds to even as 4. The next tick gives 4 / 1.5 * 1.5 = 4, so the
            // value holds.
            int v = LayerI("tech", cur, mul);
            if (v < 1) v = 1;
            if (GameMain.history.techSpeed != v) GameMain.history.techSpeed = v;
        }

        // ---------------- laser mode ----------------

        private static bool laserForced;

        /// snapshot base + accumulated multiplier and the value we last wrote
        private static int LaserLayer(string key, int cur, double mul)
        {
            if (mul < 0) mul = 0;
            if (mul > 1000000) mul = 1000000;

            // When the live value is within 0.5 of the last value written (#w), it is still this
            // class's value, so the stored base (#c) is reused. Otherwise the live value becomes
            // the new base. Example: a base of 100 with mul 1.5 writes 150 and stays at 150. If
            // the value is changed to 200 elsewhere, the base becomes 200 and the result 300.
            double lastWritten = BGet(key + "#w", -1);
            double b = lastWritten >= 0 && Math.Abs(cur - lastWritten) < 0.5
                ? BGet(key + "#c", cur) : cur;
            // The base and the result are both at least 1, and the multiplier is clamped to the
            // range 0 to 1e6.
            if (b < 1) b = 1;
            double v = b * mul;
            if (v > int.MaxValue) v = int.MaxValue;
            if (v < 0) v = 0;
            int r = (int)Math.Round(v);
            if (r < 1) r = 1;
            HexState.Bases[key + "#c"] = b;
            HexState.Bases[key + "#m"] = mul;
            HexState.Bases[key + "#w"] = r;
            return r;
        }

        private static void LaserPass(Mecha m)
        {
            if (m == null) return;
            bool alwaysOn = Effects.Sum(HexKind.LaserAlways) > 0;
            // The laser is turned back on each pass while LaserAlways is active. When the hex goes
            // away, the laser is switched off only if this code was the one forcing it.
            if (alwaysOn) { if (!m.laserActive) m.laserActive = true; laserForced = true; }
            else if (laserForced) { laserForced = false; m.laserActive = false; }

            double dmgMul = 1.0 + Effects.Sum(HexKind.LaserDmgPct);
            double costMul = 1.0 + Effects.Sum(HexKind.LaserCostPct);
            // a -100% hex must not zero the cost; stock value is the ceiling
            if (costMul < 0.05) costMul = 0.05;
            if (costMul > 1.0) costMul = 1.0;
            // saves from before layering already hold the multiplied values;
            // divide them out once so the layers start from the stock base
            if (!HexState.Bases.ContainsKey("laserMig"))
            {
                // The flag is set before the values are divided, so this conversion runs only once
                // for a given state. Example: a damage of 150 with dmgMul 1.5 becomes 100.
                HexState.Bases["laserMig"] = 1;
                if (dmgMul > 1.000000001)
                {
                    m.laserLocalDamage = Math.Max(1, (int)Math.Round(
                        m.laserLocalDamage / dmgMul));
                    m.laserSpaceDamage = Math.Max(1, (int)Math.Round(
                        m.laserSpaceDamage / dmgMul));
                }
                if (costMul < 0.999999999)
                {
                    m.laserLocalEnergyCost = Math.Max(1, (int)Math.Round(
                        m.laserLocalEnergyCost / costMul));
                    m.laserSpaceEnergyCost = Math.Max(1, (int)Math.Round(
                        m.laserSpaceEnergyCost / costMul));
                }
                Plugin.Log.LogInfo("laser: legacy baseline migration (dmg x"
                    + dmgMul.ToString("0.##") + ", cost x" +
                    costMul.ToString("0.##") + ")");
            }
            // Damage and energy cost are layered independently for local and space, each under its
            // own key.
            int localDamage = LaserLayer("laserDmgL", m.laserLocalDamage, dmgMul);
            int spaceDamage = LaserLayer("laserDmgS", m.laserSpaceDamage, dmgMul);
            if (m.laserLocalDamage != localDamage) m.laserLocalDamage = localDamage;
            if (m.laserSpaceDamage != spaceDamage) m.laserSpaceDamage = spaceDamage;
            int localCost = LaserLayer("laserCostL", m.laserLocalEnergyCost, costMul);
            int spaceCost = LaserLayer("laserCostS", m.laserSpaceEnergyCost, costMul);
            if (m.laserLocalEnergyCost != localCost) m.laserLocalEnergyCost = localCost;
            if (m.laserSpaceEnergyCost != spaceCost) m.laserSpaceEnergyCost = spaceCost;
        }

        private static bool goliathLogged;

        private static void GoliathCheck()
        {
            // Logs once per session, and Reset clears the flag. The message chosen depends on
            // Compat.Mms.
            if (goliathLogged) return;
            if (Effects.Sum(HexKind.GoliathFlag) <= 0) return;
            goliathLogged = true;
            if (Compat.Mms) Plugin.Log.LogInfo("goliath: MoreMegaStructure detected");
            else Plugin.Log.LogWarning("goliath: MoreMegaStructure NOT installed, mega effects stay inactive");
        }

        // ---------------- per-second behaviour ----------------

        private static double lastTickAt = -1;
        private static double tickDt = 0.5;

        /// called from the mecha update tick
        internal static void Tick(Mecha m)
        {
            if (m == null) return;
            // The step is measured in game time. Example: 10.0 followed by 10.5 gives 0.5. Until a
            // previous tick exists, tickDt keeps its last value (0.5 at start), and a backwards
            // jump is clamped to 0.
            double now = GameMain.gameTime;
            if (lastTickAt > 0)
            {
                tickDt = now - lastTickAt;
                if (tickDt < 0) tickDt = 0;
            }
            lastTickAt = now;
            // Pending production is flushed first, so a wizard completion doubles the abilities
            // that run later in the same tick.
            FlushWizardProduction();
            try { DeathTick(m); }
            catch (Exception e) { Warn("death", e); }
            try { EscapeTick(m); }
            catch (Exception e) { Warn("escape", e); }
            try { AidTick(m); }
            catch (Exception e) { Warn("aid", e); }
            try { CritHealTick(m); }
            catch (Exception e) { Warn("crit heal", e); }
            // every fourth tick, reassert combat hp while a multiplier is active
            if ((++combatHpTick & 3) == 0 && (TurretHpMultiplier != 1.0 ||
                (1.0 - Effects.Sum(HexKind.ErodeEnemyHp)) * Effects.DropEnemyHpMul() != 1.0))
                try { CombatHpPass(); }
                catch (Exception e) { Warn("combat hp tick", e); }
        }


        private static double lastHp = -1;
        private static void DeathTick(Mecha m)
        {
            lastHp = m.hp;
        }

        /// amount escape plan adds to the shield layer, for precise restore
        internal static long EscapeShieldBonus()
        {
            // Returns 0 whenever EscapePlan is not held, even if a bonus is still stored.
            return Effects.Has(HexKind.EscapePlan) ? escapeShieldBonus : 0;
        }

        private static long escapeShieldBonus = 0;
        /// <summary>
        /// Holds the Time.time after which first aid may trigger again. Reset sets it back to 0.
        /// </summary>
        private static double aidReady = 0;

        private static void EscapeTick(Mecha m)
        {
            if (Effects.HardOff) return;
            // Both timers count down in seconds of game time and stop at zero.
            double dt = tickDt;
            if (dt < 0) dt = 0;
            double until = BGet("escUntilLeft", 0);
            double ready = BGet("escReadyLeft", 0);
            if (until > 0) { until -= dt; if (until < 0) until = 0; }
            if (ready > 0) { ready -= dt; if (ready < 0) ready = 0; }
            // Everything is cleared and ApplyAll runs only if something is still non-zero, so a
            // removed hex causes one reapply rather than one every tick.
            if (Effects.Sum(HexKind.EscapePlan) <= 0)
            {
                // hex removed mid trip
                if (escapeShieldBonus != 0 || BGet("escBonus", 0) != 0 ||
                    until != 0 || ready != 0)
                {
                    escapeShieldBonus = 0;
                    HexState.Bases["escBonus"] = 0;
                    HexState.Bases["escUntilLeft"] = 0;
                    HexState.Bases["escReadyLeft"] = 0;
                    Effects.ApplyAll(m);
                }
                return;
            }
            // When the active time ends while a bonus is held, the shield is removed. The cooldown
            // keeps counting down.
            if (escapeShieldBonus != 0 && until <= 0)
            {
                escapeShieldBonus = 0;
                HexState.Bases["escBonus"] = 0;
                HexState.Bases["escUntilLeft"] = 0;
                Effects.ApplyAll(m);
                Plugin.Log.LogInfo("escape plan expired: temp shield removed");
            }
            HexState.Bases["escReadyLeft"] = ready;
            HexState.Bases["escUntilLeft"] = until;
            // TryEscape is attempted every tick, but it fires only when both timers have reached
            // zero.
            TryEscape(m);
        }

        internal static void TryEscape(Mecha mecha)
        {
            // Fires only for the main player's mecha while it is alive and its hp is below 100000,
            // and only when the hex is active and Effects.HardOff is false.
            if (mecha == null || mecha.hp <= 0 || mecha.hp >= 100000 ||
                Effects.HardOff || !Effects.Has(HexKind.EscapePlan) ||
                GameMain.mainPlayer == null || mecha != GameMain.mainPlayer.mecha)
                return;
            if (BGet("escUntilLeft", 0) > 0 || BGet("escReadyLeft", 0) > 0) return;
            // The bonus is 1000000, or 2000000 once the wizard goal doubles WizMul.
            escapeShieldBonus = (long)(1000000 * WizMul());
            // 30 minute cooldown, 60 s active
            HexState.Bases["escReadyLeft"] = 1800;
            HexState.Bases["escUntilLeft"] = 60;
            // The field is set before ApplyAll, so any reader of EscapeShieldBonus during that
            // call sees the new amount. The bonus is persisted afterwards.
            Effects.ApplyAll(mecha);
            HexState.Bases["escBonus"] = escapeShieldBonus;
        }

        private static void AidTick(Mecha m)
        {
            if (Effects.Sum(HexKind.FirstAid) <= 0) return;
            int cap = Effects.HpCap(m);
            if (cap <= 0) return;
            // Uses Unity's Time.time for the 60 second cooldown, unlike the game-time timers
            // above. Example: with a cap of 10000, hp 2500 is below 3000 and heals 2500, giving
            // 5000.
            double now = Time.time;
            if (m.hp < cap * 0.3 && now >= aidReady)
            {
                aidReady = now + 60;
                int heal = (int)Math.Round(cap * 0.25);
                m.hp = Math.Min(cap, m.hp + heal);
                Plugin.Log.LogInfo("first aid: +" + heal + " hp");
            }
        }

        /// accumulate partial seconds, since cumulative time * rate is undercounted
        private static void CritHealTick(Mecha m)
        {
            double pct = Effects.Sum(HexKind.CritHealPct);
            if (pct <= 0) return;
            int cap = Effects.HpCap(m);
            if (cap <= 0) return;
            double chance = Effects.CritChanceRaw();
            if (chance <= 0) return;
            // Example: with steps of 0.4 the total goes 0.4, 0.8, 1.2, so one roll happens and 0.2
            // carries over. At most 5 rolls happen per tick. Example: 12.3 gives 5 rolls and
            // leaves 7.3 to drain on later ticks.
            critHealAcc += tickDt;
            if (critHealAcc < 1.0) return;
            int n = (int)critHealAcc;
            if (n > 5) n = 5;
            critHealAcc -= n;
            for (int k = 0; k < n; k++)
            {
                if (UnityEngine.Random.value < chance)
                {
                    // Each success heals at least 1. Example: a cap of 10000 at 0.02 heals 200,
                    // limited by the cap.
                    int add = (int)Math.Max(1, cap * pct);
                    if (m.hp < cap) m.hp = Math.Min(cap, m.hp + add);
                }
            }
        }
        private static double critHealAcc = 0;

        internal static void OnKill(Mecha m, long delta)
        {
            // delta scales every kill effect. A zero or negative delta does nothing.
            if (m == null || delta <= 0) return;
            try
            {
                double heal = Effects.Sum(HexKind.KillHealPct);
                if (heal > 0)
                {
                    int cap = Effects.HpCap(m);
                    // Example: a cap of 10000 with heal 0.01 and delta 3 adds 300, limited by the
                    // cap.
                    int add = (int)Math.Round(cap * heal * delta);
                    if (add > 0 && m.hp < cap) m.hp = Math.Min(cap, m.hp + add);
                }
                double shield = Effects.Sum(HexKind.KillShieldPct);
                if (shield > 0 && m.energyShieldCapacity > 0)
                {
                    double add = m.energyShieldCapacity * shield * delta;
                    if (add > 0) m.energyShieldEnergy = Math.Min(
                        m.energyShieldCapacity, m.energyShieldEnergy + (long)add);
                }
                if (Effects.Sum(HexKind.CrownLayer) > 0)
                {
                    double k = BGet("crownK", 0) + delta;
                    HexState.Bases["crownK"] = k;
                    // Every 1000 of accumulated progress is one crown layer. Example: going from
                    // 2999 to 3000 changes the layers from 2 to 3, which logs and reapplies all
                    // effects. Effects are reapplied only when the layer count changes.
                    int layers = (int)(k / 1000.0);
                    int old = (int)BGet("crownL", 0);
                    if (layers != old)
                    {
                        HexState.Bases["crownL"] = layers;
                        Plugin.Log.LogInfo("crown layers " + old + " -> " + layers);
                        Effects.ApplyAll(m);
                    }
                }
            }
            catch (Exception e) { Warn("on kill", e); }
        }

        // ---------------- incoming damage ----------------

        /// returns the reduced value for HurtBy; on any fault, the original dmg
        internal static int OnDamage(int dmg)
        {
            try
            {
                double pct = Effects.Sum(HexKind.DamageTakenPct);
                if (pct > 0 && dmg > 0)
                {
                    // Example: dmg 200 with pct 0.25 gives 150. A pct at or above 1 still leaves 1
                    // damage. A zero or negative pct returns the damage unchanged.
                    int r = (int)Math.Round(dmg * (1.0 - pct));
                    return r < 1 ? 1 : r;
                }
            }
            catch (Exception) { }
            return dmg;
        }

        // ---------------- wizard's eyes ----------------

        private static long wizardPending;

        internal static void RecordProduction(int itemId, int count)
        {
            if (itemId == UniverseMatrixId && count > 0)
                Interlocked.Add(ref wizardPending, count);
        }

        internal static void FlushWizardProduction()
        {
            // Takes the pending count and zeroes it in one step. If the wizard task is off, the
            // taken count is discarded.
            long count = Interlocked.Exchange(ref wizardPending, 0);
            if (count <= 0 || !Effects.WizardTaskOn) return;
            // Caches are refreshed and effects reapplied only on the call that completes the goal.
            if (!AdvanceWizardTask(count)) return;
            Effects.RefreshCache();
            Effects.ForceReapply();
            Plugin.Log?.LogInfo("wizard hat done: all hex effects +100%");
        }

        /// Restored saves may contain completed progress without the done flag.
        internal static bool RestoreCompletedWizardTask()
        {
            // Passing 0 leaves the progress unchanged and only sets the done flag. It returns
            // false when the goal was already done.
            return WizardProgress() >= WizTarget &&
                AdvanceWizardTask(0);
        }

        internal static bool AdvanceWizardTask(long count)
        {
            // Example: 999999000 + 2000 is capped at 1000000000 and sets wiz. Only the completing
            // call returns true, and later calls return false because the goal is done.
            if (count < 0 || WizardDone()) return false;
            double progress = Math.Min(WizTarget, BGet("wizP", 0) + count);
            HexState.Bases["wizP"] = progress;
            if (progress < WizTarget) return false;
            HexState.Bases["wiz"] = 1;
            return true;
        }

        internal static void FateRoll()
        {
            if (Effects.Sum(HexKind.FateWeapon) <= 0) return;
            if (HexState.Bases.ContainsKey("fate")) return;
            // Range with int bounds gives 0 to 3. The roll happens once and is persisted in Bases,
            // so later calls keep the first result.
            HexState.Bases["fate"] = UnityEngine.Random.Range(0, 4);
            Plugin.Log.LogInfo("fate weapon: damage type index " + HexState.Bases["fate"]);
        }

        /// -1 when inactive
        internal static int FateIndex()
        {
            if (Effects.Sum(HexKind.FateWeapon) <= 0) return -1;
            if (!HexState.Bases.ContainsKey("fate")) return -1;
            return (int)HexState.Bases["fate"];
        }
    }
}
