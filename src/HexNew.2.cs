/*
 * Scales game prototypes, live factory state and mecha stats from the summed hex effects, and runs
 * the per-tick survival effects for the player mecha. ApplyAll runs the stat passes one after
 * another. Most passes record a stat's first-seen value in an in-memory dictionary keyed by id and
 * write baseline times the current multiplier, so repeated calls after a hex change do not
 * compound. The tech and laser passes keep their bases in HexState.Bases instead. Tick measures
 * the real time since the previous call into tickDt, which the escape and crit-heal timers
 * consume. OnKill, OnDamage and Produced are event hooks that feed kill layers, incoming damage
 * and wizard progress back into HexState.Bases.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TallaDor
{
    /// <summary>
    /// All state is static, so there is one copy per process. The baseline dictionaries are never
    /// emptied by Reset except the sail one, so they keep the values first seen in the process.
    /// </summary>
    internal static class HexNew
    {
        /// <summary>
        /// First value seen per id. Each pass scales from these, never from the live value, so
        /// repeated passes do not compound. Only sailBaselines is cleared by Reset.
        /// </summary>
        static readonly Dictionary<int, long> turretHpBaselines = new Dictionary<int, long>();
        /// <summary>
        /// Keyed by enemy item id, holding the prefab's enemyMaxEnergy before any scaling.
        /// </summary>
        static readonly Dictionary<int, int> enemyHpBaselines = new Dictionary<int, int>();
        /// <summary>
        /// Keyed by model index into SkillSystem.HpMaxByModelIndex, not by item id.
        /// </summary>
        static readonly Dictionary<int, int> enemyUnitHpBaselines = new Dictionary<int, int>();
        /// <summary>
        /// Keyed by item id, holding the proto StackSize; the same value is written into the
        /// storage cap table.
        /// </summary>
        static readonly Dictionary<int, int> stackBaselines = new Dictionary<int, int>();
        /// <summary>
        /// Keyed by dyson sphere array index. Reset writes these values back into the spheres and
        /// then clears the dictionary.
        /// </summary>
        static readonly Dictionary<int, long> sailBaselines = new Dictionary<int, long>();
        /// <summary>
        /// Keyed by the string hash of a "cr0_" or "cr1_" prefix plus a fleet or item key, one
        /// entry per range slot.
        /// </summary>
        static readonly Dictionary<int, float> craftRangeBaselines = new Dictionary<int, float>();
        /// <summary>
        /// Keyed by item id, holding the prefab workEnergyPerTick. The live consumer loop only
        /// scales items that already have an entry here.
        /// </summary>
        static readonly Dictionary<int, long> workBaselines = new Dictionary<int, long>();
        /// <summary>
        /// -1 means no ammo total has been read yet or the ammo effect is off.
        /// </summary>
        static int ammoLast = -1;
        static double escapeUntil = -1, escapeReady = 0;
        /// <summary>
        /// Extra shield capacity granted during an escape window. Reset reloads it from the
        /// "escBonus" key, so an active window carries over.
        /// </summary>
        static long escapeShieldBonus = 0;
        /// <summary>
        /// Time.time value after which first aid may fire again; 0 lets it fire at once.
        /// </summary>
        static double aidReady = 0;
        static double lastHp = -1;
        /// <summary>
        /// tickDt keeps 0.5 until two ticks have been seen, then holds the measured spacing clamped
        /// to [0, 2] seconds.
        /// </summary>
        static double lastTickAt = -1, tickDt = 0.5;
        /// <summary>
        /// Fractional seconds carried between ticks until a whole crit-heal roll is due.
        /// </summary>
        static double critHealAcc = 0;
        static double crownStatMul = 1, crownSpeedMul = 1;
        /// <summary>
        /// Keyed by a field prefix plus item id (for example "cmz0_" and the id), holding the first
        /// value seen for that craft stat.
        /// </summary>
        static readonly Dictionary<string, int> craftMuzzleBaselines = new Dictionary<string, int>();
        /// <summary>
        /// Maps a packed planet and entity key to the workEnergyPerTick this code last wrote into
        /// that live consumer. This lets the live pass tell its own writes apart from values set
        /// elsewhere.
        /// </summary>
        static readonly Dictionary<long, long> weWrote = new Dictionary<long, long>();
        /// <summary>
        /// Stops GoliathCheck from logging more than once until Reset clears it.
        /// </summary>
        static bool goliathLogged;
        const long WizTarget = 1000000000L;

        // stored base value, or the default when none was recorded
        static double BGet(string k, double d) { return HexState.Bases.ContainsKey(k) ? HexState.Bases[k] : d; }

        // divides out the multiplier applied last time and applies the current one
        static double LayerD(string key, double cur, double mul)
        {
            // The multiplier applied last time is kept under key + "#m". For example, cur 150
            // after a stored 1.5 and a new mul of 2 gives 150 / 1.5 * 2 = 200.
            double last = BGet(key + "#m", 1);
            // A missing, zero, huge or NaN stored multiplier is treated as 1, so the division
            // never blows up.
            if (last <= 1e-9 || last > 1e9 || double.IsNaN(last)) last = 1;
            // Stored before returning. Callers must write the result back to the live value, or
            // the next call will divide out a multiplier that was never applied.
            HexState.Bases[key + "#m"] = mul;
            return cur / last * mul;
        }
        static int LayerI(string key, int cur, double mul)
        {
            // Clamped to [0, int.MaxValue] before rounding, so the cast cannot overflow.
            double v = LayerD(key, cur, mul);
            if (v > int.MaxValue) v = int.MaxValue;
            if (v < 0) v = 0;
            return (int)Math.Round(v);
        }
        static float LayerF(string key, float cur, double mul)
        {
            // Unlike LayerI, no clamp is applied here.
            return (float)LayerD(key, cur, mul);
        }

        // restores live values and clears per-run state
        internal static void Reset()
        {
            // A negative stored bonus is clamped to zero on the next line.
            escapeUntil = -1; escapeReady = 0; escapeShieldBonus = (long)BGet("escBonus", 0);
            if (escapeShieldBonus < 0L) escapeShieldBonus = 0L;
            aidReady = 0; lastHp = -1; ammoLast = -1; goliathLogged = false;
            crownStatMul = 1; crownSpeedMul = 1;
            try
            {
                // Each recorded sail output is written back before the baselines are cleared. The
                // next SailPass then reads an unscaled value as its new baseline. Only positive
                // baselines are restored.
                if (GameMain.data != null && GameMain.data.dysonSpheres != null)
                {
                    var ss = GameMain.data.dysonSpheres;
                    for (int i = 0; i < ss.Length; i++)
                    {
                        if (ss[i] == null) continue;
                        long b;
                        if (sailBaselines.TryGetValue(i, out b) && b > 0) ss[i].energyGenPerSail = b;
                    }
                }
            }
            catch (Exception) { }
            // Clearing must come after the restore loop, or the originals would be lost with the
            // scaled values still live.
            sailBaselines.Clear();
            try
            {
                var m = GameMain.mainPlayer != null ? GameMain.mainPlayer.mecha : null;
                // The laser is switched off only if this code forced it on, so a laser the player
                // turned on is left alone.
                if (m != null && laserForced)
                {
                    laserForced = false;
                    m.laserActive = false;
                }
            }
            catch (Exception) { }
        }

        // global x2 while the wizard branch is finished
        internal static double WizMul() { return BGet("wiz", 0) > 0 ? 2 : 1; }
        /// <summary>
        /// Each crown layer adds 4%, and the layer count is doubled once the wizard flag is set.
        /// For example, 5 layers with the flag give 10 and a multiplier of 1.4. The result is also
        /// cached in crownStatMul.
        /// </summary>
        internal static double CrownStatMul() { double L = BGet("crownL", 0) * WizMul(); double v = 1 + 0.04 * L; crownStatMul = v; return v; }
        /// <summary>
        /// Each layer takes 8% off, with a floor of 0.15. For example, 5 layers give 0.6, and 11
        /// layers would give 0.12, which is raised to 0.15.
        /// </summary>
        internal static double CrownSpeedMul() { double L = BGet("crownL", 0) * WizMul(); double v = 1 - 0.08 * L; if (v < 0.15) v = 0.15; crownSpeedMul = v; return v; }
        /// <summary>
        /// While the escape window has time left the multiplier is 6, or 11 with the wizard flag;
        /// otherwise it is 1.
        /// </summary>
        internal static double TempSpeedMul() { return BGet("escUntilLeft", 0) > 0 ? 1 + 5 * WizMul() : 1; }
        /// <summary>
        /// The stored layer count is a double and is truncated here.
        /// </summary>
        internal static int CrownLayers() { return (int)BGet("crownL", 0); }
        internal static double CrownKillProgress() { return BGet("crownK", 0); }
        internal static double AmmoUsed() { return BGet("ammoUsed", 0); }
        internal static double WizardProgress() { return BGet("wizP", 0); }
        internal static bool WizardDone() { return BGet("wiz", 0) > 0; }

        // ammo condenser, converts consumed ammo into flat damage
        internal static double AmmoBonus()
        {
            // The consumed-ammo count comes from the "ammoUsed" key; none recorded means no bonus.
            double u = BGet("ammoUsed", 0);
            if (u <= 0) return 0;
            // Flat damage per unit of ammo. StackBoost doubles it. For example, 200 used at 0.5
            // each gives 100, or 200 with StackBoost.
            double sh = Effects.Sum(HexKind.AmmoDmgStack);
            if (Effects.Sum(HexKind.StackBoost) > 0) sh *= 2;
            return u * sh;
        }

        // critical hit chance, capped at 90%
        internal static double CritChance()
        {
            // Summed crit effect values; anything above 0.9 returns 0.9, so a hit is never
            // certain.
            double c = Effects.Sum(HexKind.CritHex);
            return c > 0.9 ? 0.9 : c;
        }

        // re-read every base, called after any hex change
        internal static void ApplyAll(Mecha m)
        {
            // Each pass has its own try, so one failing pass still lets the later ones run.
            // TurretHpPass also pushes the new proto values out to placed turrets.
            try { TurretHpPass(); } catch (Exception e) { Warn("turret hp", e); }
            try { EnemyHpPass(); } catch (Exception e) { Warn("enemy hp", e); }
            try { EnemyUnitHpPass(); } catch (Exception e) { Warn("enemy unit hp", e); }
            try { StackPass(); } catch (Exception e) { Warn("stack", e); }
            try { SailPass(); } catch (Exception e) { Warn("sail", e); }
            try { CraftRangePass(); } catch (Exception e) { Warn("craft range", e); }
            try { WorkEnergyPass(); } catch (Exception e) { Warn("work energy", e); }
            try { TechPass(); } catch (Exception e) { Warn("tech", e); }
            try { LaserPass(m); } catch (Exception e) { Warn("laser", e); }
            // Errors from the one-time goliath log are swallowed without a warning.
            try { GoliathCheck(); } catch (Exception) { }
        }

        // shorter muzzle queues on combat drone and vessel prefabs, damage and rate follow to keep dps
        internal static void CraftMuzzlePass(int add)
        {
            try
            {
                var items = LDB.items != null ? LDB.items.dataArray : null;
                if (items == null) return;
                // A negative count is treated as 0, which gives rf 1 and dm 1 and so writes the
                // baselines back unchanged.
                if (add < 0) add = 0;
                // For add = 2, muzzles go up by 2, damage is scaled by (1 + 1) / 3 ≈ 0.667 and
                // rate-of-fire values by 0.9² = 0.81.
                double rf = Math.Pow(0.9, add);
                double dm = (1.0 + 0.5 * add) / (1 + add);
                for (int i = 0; i < items.Length; i++)
                {
                    var it = items[i];
                    if (it == null) continue;
                    var pd = it.prefabDesc;
                    if (pd == null || !pd.isCraftUnit) continue; // turrets keep their own queues
                    int id = it.ID;
                    // Each field is baseline plus add, not live plus add, so repeated calls with
                    // the same add give the same result.
                    pd.craftUnitMuzzleCount0 = BInt("cmz0_" + id, pd.craftUnitMuzzleCount0) + add;
                    pd.craftUnitMuzzleCount1 = BInt("cmz1_" + id, pd.craftUnitMuzzleCount1) + add;
                    pd.craftUnitAttackDamage0 = (int)Math.Round(BInt("cdm0_" + id, pd.craftUnitAttackDamage0) * dm);
                    pd.craftUnitAttackDamage1 = (int)Math.Round(BInt("cdm1_" + id, pd.craftUnitAttackDamage1) * dm);
                    pd.craftUnitROF0 = (int)Math.Round(BInt("crf0_" + id, pd.craftUnitROF0) * rf);
                    pd.craftUnitROF1 = (int)Math.Round(BInt("crf1_" + id, pd.craftUnitROF1) * rf);
                }
            }
            catch (Exception e) { Warn("craft muzzle", e); }
        }
        /// <summary>
        /// The first call for a key records cur. Later calls ignore cur and return the recorded
        /// value, which stays until the process ends.
        /// </summary>
        static int BInt(string key, int cur)
        {
            int b;
            if (craftMuzzleBaselines.TryGetValue(key, out b)) return b;
            craftMuzzleBaselines[key] = cur;
            return cur;
        }

        static void Warn(string what, Exception e)
        {
            // Only the exception type and message are logged, not the stack trace.
            Plugin.Log.LogWarning("hexnew " + what + ": " + e.GetType().Name + " " + e.Message);
        }

        // turret hp, base read once, live value scaled in place
        static void TurretHpPass()
        {
            // Only a positive sum scales. A zero or negative sum writes the baseline back
            // unchanged.
            bool boost = Effects.Sum(HexKind.TurretHpPct) > 0;
            double mul = 1 + Effects.Sum(HexKind.TurretHpPct);
            var items = LDB.items != null ? LDB.items.dataArray : null;
            if (items == null) return;
            for (int i = 0; i < items.Length; i++)
            {
                var it = items[i];
                if (it == null) continue;
                var pd = it.prefabDesc;
                // Only player turrets; enemy and dark fog turret prefabs are skipped on the next
                // line.
                if (pd == null || !pd.isTurret) continue;
                if (pd.isEnemy || pd.isDFGroundTurret || pd.isDFSpaceTurret) continue;
                long b;
                if (!turretHpBaselines.TryGetValue(it.ID, out b))
                {
                    b = it.HpMax;
                    turretHpBaselines[it.ID] = b;
                }
                // For example, a baseline of 1000 with a sum of 0.5 becomes 1500. The result is
                // clamped to [1, int.MaxValue] before the int cast.
                long v = boost ? (long)Math.Round(b * mul) : b;
                if (v < 1) v = 1;
                if (v > int.MaxValue) v = int.MaxValue;
                if (it.HpMax != (int)v) it.HpMax = (int)v;
            }
            // Runs after the protos are updated, so placed turrets are compared against the new
            // HpMax.
            EnsureTurretCombatStats();
        }

        // Placed turrets keep their own combat stat max, so a turret built before the
        // proto changed would not follow it. Walk the live construct combat stats and
        // move every max to the proto value, keeping the current hp ratio.
        static int turTick, turLogTick;

        /// <summary>
        /// Called at the end of TurretHpPass and from Tick every fourth call.
        /// </summary>
        internal static void EnsureTurretCombatStats()
        {
            try
            {
                int changed = 0, sample = 0;
                var fs = GameMain.data != null ? GameMain.data.factories : null;
                if (fs == null) return;
                for (int f = 0; f < fs.Length; f++)
                {
                    var pf = fs[f];
                    if (pf == null || pf.skillSystem == null || pf.skillSystem.combatStats == null) continue;
                    var arr = pf.skillSystem.combatStats.buffer;
                    int count = pf.skillSystem.combatStats.count;
                    if (arr == null) continue;
                    // The count is clamped to the buffer length so the loop never reads past the
                    // array.
                    if (count > arr.Length) count = arr.Length;
                    var pool = pf.entityPool;
                    if (pool == null) continue;
                    for (int i = 0; i < count; i++)
                    {
                        var cs = arr[i];
                        if (cs.id <= 0 || cs.hpMax <= 0) continue;
                        if (cs.objectType != 0) continue; // construct combat stats only
                        int oid = cs.objectId;
                        // objectId must be a valid index into the factory's entity pool.
                        if (oid <= 0 || oid >= pool.Length) continue;
                        var ed = pool[oid];
                        if (ed.id <= 0 || ed.protoId <= 0) continue;
                        var itp = LDB.items.Select(ed.protoId);
                        if (itp == null || itp.prefabDesc == null) continue;
                        var tpd = itp.prefabDesc;
                        // Same filter as TurretHpPass, so only player turret stats are moved.
                        if (!tpd.isTurret || tpd.isEnemy || tpd.isDFGroundTurret || tpd.isDFSpaceTurret) continue;
                        int pmax = itp.HpMax;
                        // Stats already matching the proto are skipped, so once everything is in
                        // sync the walk changes nothing.
                        if (pmax < 1 || cs.hpMax == pmax) continue;
                        // keep the current hp ratio
                        double ratio = cs.hpMax > 0 ? (double)cs.hp / cs.hpMax : 1.0;
                        // For example, hp 300 of 500 with a new max of 800 gives a ratio of 0.6
                        // and a new hp of 480. The result is clamped to [1, pmax].
                        long nv = (long)Math.Round(pmax * ratio);
                        if (nv < 1) nv = 1;
                        if (nv > pmax) nv = pmax;
                        cs.hpMax = pmax;
                        cs.hp = (int)nv;
                        // Edits are made on the local cs and stored back into the buffer slot.
                        arr[i] = cs;
                        changed++;
                        sample = pmax;
                    }
                }
                // The counter only advances when something changed, so the first call with changes
                // logs, and then every 20th such call.
                if (changed > 0 && (turLogTick++ % 20) == 0)
                    Plugin.Log.LogInfo("turret hp: scaled " + changed + " combat stats to " + sample);
            }
            catch (Exception e) { Warn("turret combat stat", e); }
        }

        // enemy health erodes, or grows big when the penetration plan is on
        static void EnemyHpPass()
        {
            // Negative penetration is ignored, so it can only lower the multiplier.
            double pen = Effects.Sum(HexKind.PenetrationPct);
            if (pen < 0) pen = 0;
            double drop = Effects.DropEnemyHpMul();
            // With no erosion, no penetration and a drop multiplier of 1 or less, every enemy gets
            // its baseline back.
            bool any = Effects.Sum(HexKind.ErodeEnemyHp) > 0 || pen > 0 || drop > 1.0;
            // For example, erode 0.3, pen 0.5 and drop 1 give 0.7 / 1.5 ≈ 0.467. Erode 0.95 gives
            // 0.05, which the next line raises to 0.1.
            double mul = (1 - Effects.Sum(HexKind.ErodeEnemyHp)) / (1 + pen) * drop;
            if (mul < 0.1) mul = 0.1; // kept hexes never make a base enemy near-instakill
            var items = LDB.items != null ? LDB.items.dataArray : null;
            if (items == null) return;
            for (int i = 0; i < items.Length; i++)
            {
                var it = items[i];
                if (it == null) continue;
                var pd = it.prefabDesc;
                if (pd == null || !pd.isEnemy) continue;
                int b;
                if (!enemyHpBaselines.TryGetValue(it.ID, out b))
                {
                    // The baseline is the prefab's enemyMaxEnergy as first seen.
                    b = pd.enemyMaxEnergy;
                    enemyHpBaselines[it.ID] = b;
                }
                // Rounded and then cast to int, with a floor of 1 on the next lines.
                int v = any ? (int)Math.Round(b * mul) : b;
                if (v < 1) v = 1;
                if (pd.enemyMaxEnergy != v) pd.enemyMaxEnergy = v;
            }
        }

        // ground unit enemies read hp per model index at ground spawn, so the ItemProto
        // pass above never reaches them. SkillSystem.HpMaxByModelIndex is the spawn source.
        static void EnemyUnitHpPass()
        {
            double erode = Effects.Sum(HexKind.ErodeEnemyHp);
            double pen = Effects.Sum(HexKind.PenetrationPct);
            if (pen < 0) pen = 0;
            double drop = Effects.DropEnemyHpMul();
            bool any = erode > 0 || pen > 0 || drop > 1.0;
            double mul = (1 - erode) / (1 + pen) * drop;
            if (mul < 0.1) mul = 0.1;
            int[] arr = null;
            // Any exception while reading the static array ends the pass with nothing changed.
            try { arr = SkillSystem.HpMaxByModelIndex; } catch (Exception) { return; }
            if (arr == null) return;
            // model indices come from each EnemyProto's ModelIndex and ModelCount
            int[] idx = null;
            try
            {
                var ep = LDB.enemies != null ? LDB.enemies.dataArray : null;
                if (ep != null && ep.Length > 0)
                {
                    // Each enemy proto contributes ModelCount consecutive indices starting at
                    // ModelIndex, and at least one. For example, ModelIndex 300 with ModelCount 3
                    // adds 300, 301 and 302. An index listed twice just computes the same value
                    // again.
                    var tmp = new System.Collections.Generic.List<int>(ep.Length * 2);
                    for (int e = 0; e < ep.Length; e++)
                    {
                        if (ep[e] == null) continue;
                        int cnt = ep[e].ModelCount;
                        if (cnt < 1) cnt = 1;
                        for (int k = 0; k < cnt; k++) tmp.Add(ep[e].ModelIndex + k);
                    }
                    if (tmp.Count > 0) idx = tmp.ToArray();
                }
            }
            catch (Exception) { idx = null; }
            if (idx == null) return;
            for (int k = 0; k < idx.Length; k++)
            {
                int m = idx[k];
                // Indices outside the hp table are skipped.
                if (m < 0 || m >= arr.Length) continue;
                if (arr[m] <= 0) continue; // not this unit, leave it alone
                int b;
                // The baseline is keyed by model index, since several protos may share the table.
                if (!enemyUnitHpBaselines.TryGetValue(m, out b))
                {
                    b = arr[m];
                    enemyUnitHpBaselines[m] = b;
                }
                int v = any ? (int)Math.Round(b * mul) : b;
                if (v < 1) v = 1;
                if (arr[m] != v) arr[m] = v;
            }
        }

        // stack sizes, every item
        static void StackPass()
        {
            // The StackSizeMax amount does not matter: any positive sum sets every stack to
            // 1,000,000, and otherwise the baseline is restored.
            bool grow = Effects.Sum(HexKind.StackSizeMax) > 0;
            var items = LDB.items != null ? LDB.items.dataArray : null;
            if (items == null) return;
            // The table is indexed by item id; ids outside it only get the proto change.
            int[] runtimeCaps = StorageComponent.itemStackCount;
            for (int i = 0; i < items.Length; i++)
            {
                var it = items[i];
                if (it == null) continue;
                int b;
                if (!stackBaselines.TryGetValue(it.ID, out b))
                {
                    b = it.StackSize;
                    stackBaselines[it.ID] = b;
                }
                // the storage keeps its own itemStackCount table next to the proto, so update both
                int v = grow ? 1000000 : b;
                if (it.StackSize != v) it.StackSize = v;
                if (runtimeCaps != null && it.ID >= 0 && it.ID < runtimeCaps.Length && runtimeCaps[it.ID] != v)
                    runtimeCaps[it.ID] = v;
            }
        }

        // solar sail output per star, read once then scaled
        static void SailPass()
        {
            // Same baseline pattern, keyed by sphere index; only a positive sum scales.
            bool boost = Effects.Sum(HexKind.SolarSailPowerPct) > 0;
            double mul = 1 + Effects.Sum(HexKind.SolarSailPowerPct);
            if (GameMain.data == null || GameMain.data.dysonSpheres == null) return;
            var ss = GameMain.data.dysonSpheres;
            for (int i = 0; i < ss.Length; i++)
            {
                if (ss[i] == null) continue;
                long b;
                if (!sailBaselines.TryGetValue(i, out b))
                {
                    b = ss[i].energyGenPerSail;
                    sailBaselines[i] = b;
                }
                // For example, a baseline of 20000 with a sum of 0.25 becomes 25000.
                long v = boost ? (long)Math.Round(b * mul) : b;
                if (ss[i].energyGenPerSail != v) ss[i].energyGenPerSail = v;
            }
        }

        // combat drone and vessel attack range, base read once per prefab
        static void CraftRangePass()
        {
            // Fleets are handled first, then craft-unit items. The seen set stops a prefab shared
            // by both from being scaled twice in one pass.
            bool on = Effects.Sum(HexKind.CraftRangePct) > 0;
            double mul = 1 + Effects.Sum(HexKind.CraftRangePct);
            var seen = new System.Collections.Generic.HashSet<PrefabDesc>();
            if (LDB.fleets != null && LDB.fleets.dataArray != null)
            {
                var fl = LDB.fleets.dataArray;
                for (int i = 0; i < fl.Length; i++)
                {
                    var f = fl[i];
                    if (f == null || f.prefabDesc == null) continue;
                    // Fleet keys are "f" plus the id, and item keys are "i" plus the id.
                    ApplyCraftRange(f.prefabDesc, "f" + f.ID, on, mul, seen);
                }
            }
            if (LDB.items != null && LDB.items.dataArray != null)
            {
                var items = LDB.items.dataArray;
                for (int i = 0; i < items.Length; i++)
                {
                    var it = items[i];
                    if (it == null || it.prefabDesc == null) continue;
                    if (!it.prefabDesc.isCraftUnit) continue;
                    ApplyCraftRange(it.prefabDesc, "i" + it.ID, on, mul, seen);
                }
            }
        }
        static void ApplyCraftRange(PrefabDesc pd, string key, bool on, double mul,
                                    System.Collections.Generic.HashSet<PrefabDesc> seen)
        {
            // HashSet.Add returns false for a prefab already handled in this pass.
            if (pd == null || !seen.Add(pd)) return;
            int k0 = ("cr0_" + key).GetHashCode();
            int k1 = ("cr1_" + key).GetHashCode();
            float b0;
            // Both ranges are recorded together the first time k0 is missing, so the k1 lookup
            // below always finds an entry.
            if (!craftRangeBaselines.TryGetValue(k0, out b0))
            {
                b0 = pd.craftUnitAttackRange0;
                craftRangeBaselines[k0] = b0;
                craftRangeBaselines[k1] = pd.craftUnitAttackRange1;
                // Only a non-trivial base range is logged.
                if (b0 > 0.01f) Plugin.Log.LogInfo("craft range base: " + key + " r0=" +
                    b0.ToString("0.##") + " r1=" + pd.craftUnitAttackRange1.ToString("0.##"));
            }
            float b1 = craftRangeBaselines[k1];
            float v0 = on ? (float)(b0 * mul) : b0;
            float v1 = on ? (float)(b1 * mul) : b1;
            // A tolerance of 0.001 avoids rewriting a float that already holds the value.
            if (Math.Abs(pd.craftUnitAttackRange0 - v0) > 0.001f) pd.craftUnitAttackRange0 = v0;
            if (Math.Abs(pd.craftUnitAttackRange1 - v1) > 0.001f) pd.craftUnitAttackRange1 = v1;
        }

        // machine power draw, floored at 5% of the base
        static void WorkEnergyPass()
        {
            // Negative sums lower the drain. For example, -0.98 gives 0.02, which is raised to the
            // 0.05 floor.
            double mul = 1 + Effects.Sum(HexKind.PowerDrainPct);
            if (mul < 0.05) mul = 0.05;
            // A multiplier of 1 within 1e-6 counts as off and restores baselines.
            bool any = Math.Abs(mul - 1) > 1e-6;
            var items = LDB.items != null ? LDB.items.dataArray : null;
            if (items == null) return;
            for (int i = 0; i < items.Length; i++)
            {
                var it = items[i];
                if (it == null) continue;
                var pd = it.prefabDesc;
                // Only prefabs that draw power while working.
                if (pd == null || pd.workEnergyPerTick <= 0) continue;
                // Power-cut targets are skipped here and in the live loop below.
                if (Effects.IsPowerCutTarget(it.ID)) continue; // flat cut source, keep its own rate
                long b;
                if (!workBaselines.TryGetValue(it.ID, out b))
                {
                    b = pd.workEnergyPerTick;
                    workBaselines[it.ID] = b;
                }
                long v = any ? (long)Math.Round(b * mul) : b;
                // Each value has a floor of 1.
                if (v < 1) v = 1;
                if (pd.workEnergyPerTick != v) pd.workEnergyPerTick = v;
            }
            // placed machines keep their own consumer rate, so scale live consumers per factory too
            var fs = GameMain.data != null ? GameMain.data.factories : null;
            if (fs == null) return;
            for (int f = 0; f < fs.Length; f++)
            {
                var pf = fs[f];
                if (pf == null || pf.powerSystem == null || pf.entityPool == null) continue;
                var ps = pf.powerSystem;
                var cons = ps.consumerPool;
                if (cons == null) continue;
                // A factory without a planet uses 0 in the packed key.
                int pid = pf.planet != null ? pf.planet.id : 0;
                // The walk stops at the pool cursor and array length. Index 0 is never visited.
                int n = Math.Min(cons.Length, ps.consumerCursor);
                for (int c = 1; c < n; c++)
                {
                    // A slot is live only when its id equals its index.
                    if (cons[c].id != c) continue;
                    int eid = cons[c].entityId;
                    if (eid <= 0 || eid >= pf.entityPool.Length) continue;
                    if (pf.entityPool[eid].id != eid) continue;
                    var itp = LDB.items.Select(pf.entityPool[eid].protoId);
                    if (itp == null || itp.prefabDesc == null) continue; // buildings only
                    if (Effects.IsPowerCutTarget(itp.ID)) continue;
                    long b;
                    // Only items the proto loop above recorded in this or an earlier call are
                    // scaled.
                    if (!workBaselines.TryGetValue(itp.ID, out b)) continue;
                    long v = any ? (long)Math.Round(b * mul) : b;
                    if (v < 1) v = 1;
                    // The planet id is shifted 40 bits left and the entity id added. For example,
                    // planet 103 and entity 57 give 103·2^40 + 57.
                    long slot = ((long)pid << 40) + eid;
                    long last;
                    bool have = weWrote.TryGetValue(slot, out last);
                    long cur = cons[c].workEnergyPerTick;
                    if (any)
                    {
                        // Writes only if the consumer still holds the baseline or this code's last
                        // write. For example, with b 1000 and mul 1.5, a cur of 1000 becomes 1500
                        // and is recorded. On a later pass with mul 2, cur 1500 matches and
                        // becomes 2000. Any other value is left alone.
                        if (have ? (cur == last || cur == b) : (cur == b))
                        {
                            if (cur != v) cons[c].workEnergyPerTick = v;
                            weWrote[slot] = v;
                        }
                    }
                    else if (have && cur == last)
                    {
                        // When the multiplier returns to 1, the baseline is restored only where
                        // the value is still this code's write, and the slot is forgotten.
                        cons[c].workEnergyPerTick = b;
                        weWrote.Remove(slot);
                    }
                }
            }
        }

        // research speed
        static void TechPass()
        {
            if (GameMain.history == null) return;
            double mul = 1 + Effects.Sum(HexKind.TechSpeedPct);
            int b = GameMain.history.techSpeed;
            // The live techSpeed is layered with the multiplier kept under "tech#m". For example,
            // a speed of 3 written with 1.5 and a new mul of 2 gives 3 / 1.5 * 2 = 4.
            int v = LayerI("tech", b, mul);
            if (v < 1) v = 1;
            if (GameMain.history.techSpeed != v) GameMain.history.techSpeed = v;
        }

        // laser stat layer: recovers the stored base when the live value is still the one
        // written last time, then applies the current multiplier
        static int LaserLayer(string key, int cur, double mul)
        {
            // The multiplier is clamped to [0, 1e6].
            if (mul < 0) mul = 0;
            if (mul > 1e6) mul = 1e6;
            double w = BGet(key + "#w", -1);
            double cb;
            // Within 0.5 of the last written value, the stored base under "#c" is reused.
            // Otherwise the live value has been changed elsewhere and becomes the new base. For
            // example, base 100 written as 150 with 1.5 gives 200 at mul 2. If the live value had
            // meanwhile become 120, the result would be 240.
            if (w >= 0 && Math.Abs(cur - w) < 0.5) cb = BGet(key + "#c", cur);
            else cb = cur;
            // The base has a floor of 1, and the result has a floor of 1 as well.
            if (cb < 1) cb = 1;
            double v = cb * mul;
            if (v > int.MaxValue) v = int.MaxValue;
            if (v < 0) v = 0;
            int r = (int)Math.Round(v);
            if (r < 1) r = 1;
            // Base, multiplier and written value are all stored so the next call can tell whether
            // the live value moved.
            HexState.Bases[key + "#c"] = cb;
            HexState.Bases[key + "#m"] = mul;
            HexState.Bases[key + "#w"] = r;
            return r;
        }

        static bool laserForced;

        // mecha laser: always-on flag, damage and energy cost
        static void LaserPass(Mecha m)
        {
            if (m == null) return;
            // The flag is forced on every pass while the effect is held. laserForced remembers
            // this so that dropping the effect only clears a laser this code switched on.
            bool always = Effects.Sum(HexKind.LaserAlways) > 0;
            if (always)
            {
                if (!m.laserActive) m.laserActive = true;
                laserForced = true;
            }
            else if (laserForced)
            {
                laserForced = false;
                m.laserActive = false;
            }
            double dmgMul = 1 + Effects.Sum(HexKind.LaserDmgPct);
            double cost = Effects.Sum(HexKind.LaserCostPct);
            double costMul = 1 + cost;
            if (costMul < 0.05) costMul = 0.05;
            // The cost multiplier is clamped to [0.05, 1], so it can only cut the cost. For
            // example, a sum of -0.3 gives 0.7, and any positive sum gives 1.
            if (costMul > 1) costMul = 1;
            // The "laserMig" key makes this block run once per state. It divides the current
            // multipliers out of the live values before LaserLayer first records them as bases.
            if (!HexState.Bases.ContainsKey("laserMig"))
            {
                // older saves hold already scaled values, take the multiplier back out once
                HexState.Bases["laserMig"] = 1;
                if (dmgMul > 1.000000001)
                {
                    m.laserLocalDamage = Math.Max(1, (int)Math.Round(m.laserLocalDamage / dmgMul));
                    m.laserSpaceDamage = Math.Max(1, (int)Math.Round(m.laserSpaceDamage / dmgMul));
                }
                if (costMul < 0.999999999)
                {
                    m.laserLocalEnergyCost = Math.Max(1, (int)Math.Round(m.laserLocalEnergyCost / costMul));
                    m.laserSpaceEnergyCost = Math.Max(1, (int)Math.Round(m.laserSpaceEnergyCost / costMul));
                }
                Plugin.Log.LogInfo("laser: legacy baseline migration (dmg x" + dmgMul.ToString("0.##") + ", cost x" + costMul.ToString("0.##") + ")");
            }
            // Each layer call updates its stored keys even when the live value is already equal,
            // so the write-back on the following line is skipped only for unchanged values.
            int dl = LaserLayer("laserDmgL", m.laserLocalDamage, dmgMul);
            int ds = LaserLayer("laserDmgS", m.laserSpaceDamage, dmgMul);
            if (m.laserLocalDamage != dl) m.laserLocalDamage = dl;
            if (m.laserSpaceDamage != ds) m.laserSpaceDamage = ds;
            int cl = LaserLayer("laserCostL", m.laserLocalEnergyCost, costMul);
            int cs = LaserLayer("laserCostS", m.laserSpaceEnergyCost, costMul);
            if (m.laserLocalEnergyCost != cl) m.laserLocalEnergyCost = cl;
            if (m.laserSpaceEnergyCost != cs) m.laserSpaceEnergyCost = cs;
        }

        // reports once whether the megastructure mod the goliath hex relies on is present
        static void GoliathCheck()
        {
            // Reset clears goliathLogged, so the check can log again after a reset.
            if (goliathLogged) return;
            if (Effects.Sum(HexKind.GoliathFlag) <= 0) return;
            goliathLogged = true;
            // Compat.Mms reports whether the companion mod is loaded; the log level differs
            // accordingly.
            if (Compat.Mms) Plugin.Log.LogInfo("goliath: MoreMegaStructure detected (mega effects are placeholders in 0.9.26)");
            else Plugin.Log.LogWarning("goliath: MoreMegaStructure NOT installed, mega effects stay inactive");
        }

        internal static long EscapeShieldBonus()
        {
            // Returns 1,000,000 during an escape window and 0 otherwise.
            return escapeShieldBonus;
        }

        // survival plan escape timers, 60s x6 boost and 30min shield cooldown
        static void EscapeTick(Mecha m)
        {
            // The elapsed time is clamped to [0, 2] seconds, the same range Tick uses.
            double dt = tickDt;
            if (dt < 0) dt = 0;
            if (dt > 2) dt = 2;
            // Both timers are seconds remaining, kept in HexState.Bases: "escUntilLeft" for the
            // boost window and "escReadyLeft" for the cooldown. At 0.5 seconds per tick, a
            // 60-second window lasts 120 ticks.
            double until = BGet("escUntilLeft", 0), ready = BGet("escReadyLeft", 0);
            if (until > 0) { until -= dt; if (until < 0) until = 0; }
            if (ready > 0) { ready -= dt; if (ready < 0) ready = 0; }
            // Without the plan, everything is zeroed and ApplyAll runs once, and only if some part
            // is still set, so this does not reapply every tick.
            if (Effects.Sum(HexKind.EscapePlan) <= 0)
            {
                if (escapeShieldBonus != 0 || BGet("escBonus", 0) != 0 || until != 0 || ready != 0)
                {
                    escapeShieldBonus = 0;
                    HexState.Bases["escBonus"] = 0;
                    HexState.Bases["escUntilLeft"] = 0;
                    HexState.Bases["escReadyLeft"] = 0;
                    Effects.ApplyAll(m);
                }
                return;
            }
            // No manual trigger. The plan arms itself when the ship drops below 1000 hp
            // and fires at most once every 30 minutes.
            if (m.hp < 1000 && ready <= 0 && until <= 0)
            {
                // The cooldown is 1800 seconds (30 minutes) and the window 60 seconds. A new
                // trigger needs both timers at zero.
                ready = 1800;
                until = 60;
                escapeShieldBonus = 1000000L;
                HexState.Bases["escBonus"] = 1000000.0;
                HexState.Bases["escReadyLeft"] = ready;
                HexState.Bases["escUntilLeft"] = until;
                // ApplyAll runs first so the shield capacity already includes the bonus before the
                // shield is filled to it.
                Effects.ApplyAll(m);
                m.energyShieldEnergy = m.energyShieldCapacity;
                HexState.Save();
                Plugin.Log.LogInfo("escape plan: shield capacity +1M, speed x6 for 60s");
            }
            else if (escapeShieldBonus != 0 && until <= 0)
            {
                escapeShieldBonus = 0;
                HexState.Bases["escBonus"] = 0;
                Effects.ApplyAll(m);
                HexState.Save();
                Plugin.Log.LogInfo("escape plan expired: temp shield removed");
            }
            // The remaining times are written on every tick so the countdown continues from the
            // stored values.
            HexState.Bases["escReadyLeft"] = ready;
            HexState.Bases["escUntilLeft"] = until;
        }

        static void AidTick(Mecha m)
        {
            // Fires when hp is below 30% of the cap and at least 60 seconds have passed since the
            // last heal. It heals 25% of the cap. For example, with cap 20000 and hp 5000 (below
            // 6000), hp becomes 10000.
            if (Effects.Sum(HexKind.FirstAid) <= 0) return;
            int cap = Effects.HpCap(m);
            if (cap <= 0) return;
            double now = UnityEngine.Time.time;
            if (m.hp < cap * 0.3 && now >= aidReady)
            {
                aidReady = now + 60;
                int heal = (int)Math.Round(cap * 0.25);
                m.hp = Math.Min(cap, m.hp + heal);
                Plugin.Log.LogInfo("first aid: +" + heal + " hp");
            }
        }

        // lucky heal, one roll per second at the crit chance

        static void CritHealTick(Mecha m)
        {
            // Each successful roll heals the CritHealPct fraction of the cap, at least 1 hp.
            double amt = Effects.Sum(HexKind.CritHealPct);
            if (amt <= 0) return;
            int cap = Effects.HpCap(m);
            if (cap <= 0) return;
            double chance = CritChance();
            if (chance <= 0) return;
            // One roll is due per whole second accumulated, with at most 5 per tick; the rest
            // carries over. For example, 1.3 seconds gives one roll and leaves 0.3.
            critHealAcc += tickDt;
            if (critHealAcc < 1) return;
            int n = (int)critHealAcc;
            if (n > 5) n = 5;
            critHealAcc -= n;
            for (int i = 0; i < n; i++)
            {
                if (UnityEngine.Random.value < chance)
                {
                    int heal = (int)Math.Max(1, cap * amt);
                    if (m.hp < cap) m.hp = Math.Min(cap, m.hp + heal);
                }
            }
        }

        // kill count wiring, feeds the crown milestones and kill sustain
        internal static void OnKill(Mecha m, int delta)
        {
            // A null mecha or a kill count of zero or less changes nothing.
            if (m == null || delta <= 0) return;
            try
            {
                double hp = Effects.Sum(HexKind.KillHealPct);
                if (hp > 0)
                {
                    int cap = Effects.HpCap(m);
                    // For example, cap 10000 at 1% per kill with 3 kills heals 300, capped at the
                    // hp cap.
                    int h = (int)Math.Round(cap * hp * delta);
                    if (h > 0 && m.hp < cap) m.hp = Math.Min(cap, m.hp + h);
                }
                double sh = Effects.Sum(HexKind.KillShieldPct);
                if (sh > 0 && m.energyShieldCapacity > 0)
                {
                    // The shield gain is likewise per kill and capped at capacity.
                    double add = m.energyShieldCapacity * sh * delta;
                    if (add > 0) m.energyShieldEnergy = Math.Min(m.energyShieldCapacity, m.energyShieldEnergy + (long)add);
                }
                if (Effects.Sum(HexKind.CrownLayer) > 0)
                {
                    // Kills count double with StackBoost, and each 1000 gives a layer. For
                    // example, 1990 plus 5 kills doubled reaches 2000, which is 2 layers. Kills
                    // only accrue while a crown layer effect is held.
                    double total = BGet("crownK", 0) + delta * (Effects.Sum(HexKind.StackBoost) > 0 ? 2 : 1);
                    HexState.Bases["crownK"] = total;
                    int want = (int)(total / 1000.0);
                    int have = (int)BGet("crownL", 0);
                    // Saving and reapplying happen only when the layer count changes.
                    if (want != have)
                    {
                        HexState.Bases["crownL"] = want;
                        HexState.Save();
                        Plugin.Log.LogInfo("crown layers " + have + " -> " + want);
                        Effects.ApplyAll(m);
                    }
                }
            }
            catch (Exception e) { Warn("on kill", e); }
        }

        /// <summary>
        /// Incoming damage is cut by the summed fraction. For example, 500 at 0.2 becomes 400. The
        /// result is never below 1, and a reduction of 1 or more gives 1. A non-positive dmg or any
        /// exception returns dmg unchanged.
        /// </summary>
        internal static int OnDamage(int dmg)
        {
            try
            {
                double red = Effects.Sum(HexKind.DamageTakenPct);
                if (red > 0 && dmg > 0)
                {
                    int r = (int)Math.Round(dmg * (1 - red));
                    return r < 1 ? 1 : r;
                }
            }
            catch (Exception) { }
            return dmg;
        }
        internal static void Produced(int recipeId, int slot, int count)
        {
            if (count <= 0) return;
            if (Effects.Sum(HexKind.WizardAllPct) <= 0) return;
            try
            {
                var rp = LDB.recipes.Select(recipeId);
                // slot indexes the recipe's Results array; out-of-range slots are ignored.
                if (rp == null || rp.Results == null || slot < 0 || slot >= rp.Results.Length) return;
                int itemId = rp.Results[slot];
                if (itemId <= 0) return;
                var it = LDB.items.Select(itemId);
                if (it == null || it.Name == null) return;
                // Only output matching the checked id or either of the two names counts toward
                // progress.
                bool matrix = it.ID == 6006 || it.Name == "宇宙矩阵" || it.Name == "Universe Matrix";
                if (!matrix) return;
                if (BGet("wiz", 0) > 0) return; // already finished, no more accrual
                double now = BGet("wizP", 0) + count;
                HexState.Bases["wizP"] = now;
                // At 1e9 counted items the "wiz" flag is set, and WizMul doubles effects from then
                // on.
                if (now >= 1000000000.0)
                {
                    HexState.Bases["wiz"] = 1;
                    HexState.Save();
                    Plugin.Log.LogInfo("wizard hat done: all hex effects +100%");
                    if (GameMain.mainPlayer != null && GameMain.mainPlayer.mecha != null)
                        Effects.ApplyAll(GameMain.mainPlayer.mecha);
                }
            }
            catch (Exception) { }
        }
        // Fate weapon: rolled once per save when that effect is present, stored in the hex state.
        internal static void FateRoll()
        {
            if (Effects.Sum(HexKind.FateWeapon) <= 0) return;
            if (HexState.Bases.ContainsKey("fate")) return;
            // Random.Range with int arguments excludes the upper bound, so the index is 0 to 3.
            // The stored key prevents any re-roll.
            HexState.Bases["fate"] = UnityEngine.Random.Range(0, 4);
            HexState.Save();
            Plugin.Log.LogInfo("fate weapon: damage type index " + HexState.Bases["fate"]);
        }
        internal static int FateIndex()
        {
            // Returns -1 when the effect is absent or no roll has been stored.
            if (Effects.Sum(HexKind.FateWeapon) <= 0) return -1;
            if (!HexState.Bases.ContainsKey("fate")) return -1;
            return (int)HexState.Bases["fate"];
        }

        internal static void Tick(Mecha m)
        {
            if (m == null) return;
            // measure real tick spacing instead of assuming 0.5s
            double now = UnityEngine.Time.time;
            // The first tick keeps the previous tickDt, which is 0.5 at start.
            if (lastTickAt > 0)
            {
                tickDt = now - lastTickAt;
                if (tickDt < 0) tickDt = 0;
                if (tickDt > 2.0) tickDt = 2.0;
            }
            lastTickAt = now;
            // Order matters: the escape, aid and crit heal steps all use the tickDt just measured.
            // Each step has its own try, so one failure does not stop the rest.
            try { AmmoTick(m); } catch (Exception e) { Warn("ammo", e); }
            try { DeathTick(m); } catch (Exception e) { Warn("death", e); }
            try { EscapeTick(m); } catch (Exception e) { Warn("escape", e); }
            try { AidTick(m); } catch (Exception e) { Warn("aid", e); }
            try { CritHealTick(m); } catch (Exception e) { Warn("crit heal", e); }
            // safety net: turret combat stats are rechecked every fourth tick
            try { if (((++turTick) & 3) == 0) EnsureTurretCombatStats(); } catch (Exception e) { Warn("turret tick", e); }
        }
        /// <summary>
        /// The reflected "grids" field is looked up once and cached.
        /// </summary>
        static System.Reflection.FieldInfo ammoStackField;
        static int AmmoTotal(StorageComponent st)
        {
            try
            {
                if (ammoStackField == null)
                    ammoStackField = typeof(StorageComponent).GetField("grids",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static);
                if (ammoStackField == null) return -1;
                // A static field is read with a null target, an instance field from st.
                var arr = (StorageComponent.GRID[])ammoStackField.GetValue(ammoStackField.IsStatic ? null : st);
                if (arr == null) return -1;
                int total = 0;
                // Sums the counts across every grid slot. -1 signals any failure.
                for (int i = 0; i < arr.Length; i++) total += arr[i].count;
                return total;
            }
            catch (Exception) { return -1; }
        }

        static void AmmoTick(Mecha m)
        {
            // With the ammo effect off, the last reading is dropped back to -1.
            if (Effects.Sum(HexKind.AmmoDmgStack) <= 0)
            {
                ammoLast = -1;
                return;
            }
            var st = m.ammoStorage;
            if (st == null) return;
            int total = AmmoTotal(st);
            // Only a successful read replaces the previous total.
            if (total >= 0) ammoLast = total;
        }

        /// <summary>
        /// Records the ship's hp on each tick.
        /// </summary>
        static void DeathTick(Mecha m)
        {
            // ship hp
            lastHp = m.hp;
        }

    }
}
