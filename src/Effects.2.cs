/*
 * Applies the effects of the owned hex cards to the player's mecha, the factories, power, stars
 * and the game's damage and drop scales, and keeps them applied across frames, card changes and
 * save loads. Tick runs every frame: it hashes the owned card ids and calls ApplyAll only when
 * that hash changes, then drains kills, runs MiscTick's throttled passes and reapplies the hp,
 * damage, shield and regen layers. Every boosted value keeps its unboosted base and the last
 * written value in HexState.Bases through BGet, BSet, Layer and ScaleFromBase, so a removed card
 * can be rolled back and outside changes can be folded into the base. Game hooks call in through
 * NoteMechaKill, OnProduced, OnLabProduced, PaintPicked and OnMechaDamage, and after a load
 * RestoreApplied runs before the next Tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace TallaDor
{
    /// <summary>
    /// All state is static and shared by every caller; killPending is the only counter updated with
    /// interlocked operations, and everything else assumes it runs on the frame thread.
    /// </summary>
    internal static class Effects
    {
        /// <summary>
        /// Multiplier last applied per kind for the history ratios and mecha ranges; ApplyHistory
        /// and the range step divide the new target by this value so that repeated applies only add
        /// the change. SetApplied mirrors it into HexState.Applied and RestoreApplied reloads it.
        /// </summary>
        private static readonly Dictionary<HexKind, double> applied = new Dictionary<HexKind, double>();
        private static readonly HashSet<string> onceDone = new HashSet<string>();
        /// <summary>
        /// Hash of the owned id list as of the last ApplyAll; setting it to -1 makes the next Tick
        /// run ApplyAll again.
        /// </summary>
        private static int sig = -1;

        // hp diagnostics, written only on change
        private static int lastHpWritten = -1;
        private static double lastHpLowLog = -100;

        // hp stall watchdog, detects a damaged pool not refilling
        private static int hpStallLast = -1;
        /// <summary>
        /// Time at which hp was first seen stuck at hpStallLast; -1 means no stall is being timed.
        /// </summary>
        private static double hpStallSince = -1;
        /// <summary>
        /// Starts at -10 so the first stall warning is not held back by the 10 second log spacing.
        /// </summary>
        private static double hpStallLogAt = -10;

        // hp resync on max growth, keeps the hp ratio when the applied max grows
        private static int hpPrevApplied = -1;
        /// <summary>
        /// hp seen on the previous frame, used with hpPrevApplied to keep the hp ratio when the
        /// applied max grows; -1 on the first call selects the load resync branch.
        /// </summary>
        private static int hpPrevHp = -1;
        private static double hpGrowLogAt = -10;

        // log each unknown field name once instead of hundreds of identical warnings
        private static readonly HashSet<string> loggedMissing = new HashSet<string>();

        /// <summary>
        /// Kills counted by this code through NoteMechaKill, persisted under "ownKills" and read
        /// back in OnStateLoaded.
        /// </summary>
        private static long ownKills = 0;
        /// <summary>
        /// Kills reported by the hook since the last KillTick; increments and the drain both go
        /// through Interlocked so no kill is lost between them.
        /// </summary>
        private static int killPending = 0;
        private static bool killMig2Done = false;
        /// <summary>
        /// Kill total at the previous KillTick; -1 means no baseline yet, so the next KillTick
        /// records the total without awarding anything.
        /// </summary>
        private static long lastKills = -1;
        /// <summary>
        /// Last warper count seen per station ship slot, keyed as station id * 100000 + slot index;
        /// WarperTick uses it to put spent warpers back.
        /// </summary>
        private static readonly Dictionary<long, int> lastWarper = new Dictionary<long, int>();
        /// <summary>
        /// Time of the previous regen step; -1 makes the next frame use a zero step so no regen is
        /// banked across a pause or reload.
        /// </summary>
        private static double lastRegen = -1;
        /// <summary>
        /// Forces the throttled passes in MiscTick to run on the next call; set by card changes and
        /// cleared at the end of each MiscTick that reaches its end.
        /// </summary>
        private static bool dirtyPass = true;

        // own kill counter, bumped from the kill hook and drained once per frame
        internal static void NoteMechaKill()
        {
            // The increment is atomic so a kill hook firing while KillTick exchanges the counter
            // to zero is not dropped.
            try { Interlocked.Increment(ref killPending); } catch (Exception) { }
        }

        // called right after a save is loaded, makes the kill counter pass below run a second migration
        internal static void OnStateLoaded()
        {
            // Reloads the persisted counter, clears killMig2Done so KillMigrate checks the save's
            // own flag again, and resets lastKills so the loaded total becomes the new baseline
            // instead of counting as a burst of new kills.
            try
            {
                killMig2Done = false;
                ownKills = (long)BGet("ownKills", 0);
                lastKills = -1;
            }
            catch (Exception) { }
        }

        // one-time rebuild of the badly inflated kill counter, zeroes kill hp and the crown kill progress
        private static void KillMigrate()
        {
            // killMig2Done is set before anything else so a failure inside does not retry every
            // frame; the persisted "killMig2" flag makes the reset happen only once per save.
            try
            {
                killMig2Done = true;
                // Saves that already carry the flag return here, leaving kill hp and the crown
                // progress untouched.
                if (BGet("killMig2", 0) > 0) return;
                BSet("killMig2", 1);
                BSet("killHp", 0);
                BSet("ownKills", 0);
                HexState.Bases["crownK"] = 0;
                HexState.Bases["crownL"] = 0;
                // Kill hp, the own counter and both crown entries are zeroed together, then saved,
                // so a reload cannot bring back part of the old values.
                HexState.KillProgress = 0;
                ownKills = 0;
                lastKills = -1;
                HexState.Save();
                Plugin.Log.LogInfo("kill counter rebuilt: inflated kill growth reset (0.9.61)");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("kill migrate: " + ex.Message); }
        }

        /// <summary>
        /// Sums every kill count in the game's kill statistics, star pools and factory pools alike;
        /// any missing pool counts as zero and any exception returns 0.
        /// </summary>
        internal static long TotalKills()
        {
            try
            {
                if (GameMain.data == null || GameMain.data.statistics == null) return 0;
                KillStatistics k = GameMain.data.statistics.kill;
                if (k == null) return 0;
                long sum = 0;
                // The pools hold int counts but the sum is kept in a long so many large pools
                // cannot wrap around.
                if (k.starKillStatPool != null) foreach (var a in k.starKillStatPool) sum += SumAstro(a);
                if (k.factoryKillStatPool != null) foreach (var a in k.factoryKillStatPool) sum += SumAstro(a);
                return sum;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Adds up every entry of every per-kind total array in one astro stat block, skipping null
        /// blocks and null arrays.
        /// </summary>
        private static long SumAstro(AstroKillStat a)
        {
            if (a == null || a.killStatPool == null) return 0;
            long s = 0;
            foreach (var p in a.killStatPool)
            {
                if (p == null || p.total == null) continue;
                foreach (int v in p.total) s += v;
            }
            return s;
        }

        // per-frame tick, the full reapply only runs when the owned set changes
        internal static void Tick()
        {
            // Every step runs inside one try, so an exception in an early step skips the rest of
            // that frame, including regen, and is only logged.
            try
            {
                if (GameMain.mainPlayer == null) return;
                Mecha m = GameMain.mainPlayer.mecha;
                if (m == null) return;

                // Order-sensitive hash: starting at 17 each id does s = s * 31 + hash, wrapping on
                // overflow, so adding, removing or reordering cards all change it and trigger
                // ApplyAll.
                int s = 17;
                foreach (string id in HexState.Owned) s = s * 31 + id.GetHashCode();
                if (s != sig)
                {
                    sig = s;
                    dirtyPass = true;
                    ApplyAll(m);
                }
                // Kills, warpers and the throttled passes run after ApplyAll so that a card picked
                // up this frame is already reflected in the cached flags they read.
                KillTick(m);
                WarperTick();
                MiscTick();

                // hp layer, reapplied every frame
                ApplyHpLayer(m);

                // damage layer, reapplied every frame while a conversion is active or pending undo
                if (Sum(HexKind.KineticToBlast) > 0 || Sum(HexKind.BlastToEnergy) > 0 || BGet("k2b", 0) > 0 || BGet("b2e", 0) > 0) ApplyDamageScales();
                KeepShieldFromHp(m);

                HexNew.Tick(m);
                Compat.RetryMms();
                MmsBridge.Ensure();

                // Seconds since the previous frame, capped at 2 so a hitch or pause cannot grant a
                // large burst of regen; the first frame after a reset uses 0.
                double dt = lastRegen < 0 ? 0 : Math.Min(2, Time.time - lastRegen);
                lastRegen = Time.time;
                // Regen per second is the card sum times the pool size, e.g. 1% of 10000 hp at dt
                // 0.016 adds 1.6 hp, of which 1 is applied and 0.6 kept in hpFrac for the next
                // frame.
                double rh = Sum(HexKind.RegenHpPct), rs = Sum(HexKind.RegenShieldPct);
                // With hp regen on, the cap is the applied max (HpCap) rather than the raw hpMax
                // field.
                int cap = rh > 0 ? HpCap(m) : m.hpMax;
                // The fraction resets to 0 whenever regen is off or hp is full, so leftovers are
                // not saved up for later.
                if (rh > 0 && m.hp < cap) { hpFrac += cap * rh * dt; int a = (int)hpFrac; if (a > 0) { hpFrac -= a; m.hp = Math.Min(cap, m.hp + a); } } else hpFrac = 0;
                // Same fractional scheme for the shield, only while the shield has capacity and is
                // not full, with the capacity as the pool size.
                if (rs > 0 && m.energyShieldCapacity > 0 && m.energyShieldEnergy < m.energyShieldCapacity) { shFrac += m.energyShieldCapacity * rs * dt; long b = (long)shFrac; if (b > 0) { shFrac -= b; m.energyShieldEnergy = Math.Min(m.energyShieldCapacity, m.energyShieldEnergy + b); } } else shFrac = 0;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("effects: " + ex.Message); }
        }

        /// <summary>
        /// Drains kills once per frame and hands the new kills to kill hp, HexNew and the kill
        /// quest; nothing is awarded on the first call after a reset or when the total went down.
        /// </summary>
        internal static void KillTick(Mecha m)
        {
            // The one-time counter rebuild must run before the first drain so the rebuilt counter
            // is the baseline.
            if (!killMig2Done) KillMigrate();
            // Takes all pending kills and resets the counter to zero in one atomic step, then
            // persists the new total only when it changed.
            int np = Interlocked.Exchange(ref killPending, 0);
            if (np > 0) { ownKills += np; BSet("ownKills", ownKills); }
            long total = ownKills;
            // First call after a reset or load: the current total becomes the baseline and no
            // kills are awarded.
            if (lastKills < 0) { lastKills = total; return; }
            long d = total - lastKills;
            // A smaller total means the counter was reset by KillMigrate or a load; the baseline
            // follows it without any reward.
            if (d < 0) { lastKills = total; return; }
            if (d == 0) return;
            lastKills = total;
            if (Sum(HexKind.KillHp) > 0)
            {
                // Kill hp per kill is doubled when any stack boost card is held, e.g. KillHp 5
                // with StackBoost gives 10 per kill, so 3 kills add 30 to "killHp".
                double gain = Sum(HexKind.KillHp) * (Sum(HexKind.StackBoost) > 0 ? 2 : 1);
                BSet("killHp", BGet("killHp", 0) + gain * d);
                // The hp layer is reapplied at once so the new max shows this frame instead of
                // waiting for the next Tick step.
                ApplyHpLayer(m);
            }
            HexNew.OnKill(m, (int)d);
            // SumRaw is used so the quest goal is not scaled by the wizard multiplier and is still
            // read when HardOff is set.
            double goal = SumRaw(HexKind.KillQuest);
            if (goal > 0 && !HexState.QuestDone)
            {
                HexState.KillProgress += d;
                // The goal is truncated to a whole kill count before comparing, e.g. a summed goal
                // of 499.5 completes at 499 kills.
                if (HexState.KillProgress >= (long)goal)
                {
                    HexState.QuestDone = true;
                    HexState.Save();
                    // Resetting sig and calling ApplyAll now puts the all-stats bonus on at once
                    // instead of waiting for a card change.
                    sig = -1;
                    ApplyAll(m);
                    Plugin.Log.LogInfo("quest complete: all stats +35% (applied immediately)");
                }
                // Progress is saved on every batch of kills while the quest is running, even when
                // the goal was not reached.
                HexState.Save();
            }
        }

        /// <summary>
        /// Remembers whether the last star pass had the card on, so MiscTick runs one more pass
        /// after it is removed and ScaleFromBase writes the bases back.
        /// </summary>
        private static bool starsWasOn = false;
        private static bool starCompatLogged = false;

        /// <summary>
        /// Scales star and planet luminosity and each Dyson sphere's generation per part by 1 + the
        /// card sum, through ScaleFromBase so that removing the card restores the stored bases.
        /// </summary>
        private static void ApplyStars()
        {
            try
            {
                double gain = Sum(HexKind.StarLumPct);
                starsWasOn = gain > 0;
                StarData[] stars = GameMain.galaxy != null ? GameMain.galaxy.stars : null;
                if (stars == null) return;
                // A multiplier below 0.0001 (a large negative sum) is replaced by 1 so bases are
                // never scaled to zero or below.
                double mul = 1.0 + gain; if (mul < 0.0001) mul = 1;
                for (int si = 0; si < stars.Length; si++)
                {
                    if (stars[si] == null) continue;
                    // Stars are keyed by array index and planets by planet id, so each value keeps
                    // its own base across passes.
                    stars[si].luminosity = (float)ScaleFromBase("star" + si, stars[si].luminosity, mul, mul);
                    PlanetData[] plist = stars[si].planets;
                    if (plist == null) continue;
                    for (int p = 0; p < plist.Length; p++)
                    {
                        if (plist[p] == null) continue;
                        // Planet luminosity uses the "plum" key prefix, separate from the "lum"
                        // prefix WindPass uses for the same field.
                        plist[p].luminosity = (float)ScaleFromBase("plum" + plist[p].id, plist[p].luminosity, mul, mul);
                    }
                }
                // dyson generation per component is scaled alongside the star luminosity
                DysonSphere[] dsp = GameMain.data != null ? GameMain.data.dysonSpheres : null;
                if (dsp != null)
                {
                    for (int di = 0; di < dsp.Length; di++)
                    {
                        DysonSphere d = dsp[di];
                        if (d == null) continue;
                        bool ch = false;
                        // Each generation value is scaled from its own base and rounded to the
                        // nearest whole unit, per sphere index.
                        long gs = (long)Math.Round(ScaleFromBase("dsSail" + di, d.energyGenPerSail, mul, mul));
                        long gn = (long)Math.Round(ScaleFromBase("dsNode" + di, d.energyGenPerNode, mul, mul));
                        long gf = (long)Math.Round(ScaleFromBase("dsFrame" + di, d.energyGenPerFrame, mul, mul));
                        long gl = (long)Math.Round(ScaleFromBase("dsShell" + di, d.energyGenPerShell, mul, mul));
                        if (d.energyGenPerSail != gs) { d.energyGenPerSail = gs; ch = true; }
                        if (d.energyGenPerNode != gn) { d.energyGenPerNode = gn; ch = true; }
                        if (d.energyGenPerFrame != gf) { d.energyGenPerFrame = gf; ch = true; }
                        if (d.energyGenPerShell != gl) { d.energyGenPerShell = gl; ch = true; }
                        // The sphere is marked for a power recalculation only when at least one
                        // value actually changed.
                        if (ch) d.needRecalculatePower = true;
                    }
                }
                // The message is logged once per session, only when the OrbitalRing compatibility
                // flag is set.
                if (Compat.OrbitalRing && !starCompatLogged) { starCompatLogged = true; Plugin.Log.LogInfo("stars: OrbitalRing detected, external luminosity writes are absorbed instead of re-multiplied"); }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("stars: " + ex.Message); }
        }

        /// <summary>
        /// Refunds warpers spent by logistics ships: when a ship slot's warper count drops below
        /// the last value seen, the old count is written back, so the count can rise but never fall
        /// while the card is held.
        /// </summary>
        private static void WarperTick()
        {
            if (Sum(HexKind.WarperRefund) <= 0) return;
            if (GameMain.data == null || GameMain.data.galacticTransport == null) return;
            StationComponent[] sp = GameMain.data.galacticTransport.stationPool;
            if (sp == null) return;
            for (int i = 0; i < sp.Length; i++)
            {
                StationComponent st = sp[i];
                if (st == null || st.workShipDatas == null) continue;
                for (int d = 0; d < st.workShipDatas.Length; d++)
                {
                    // Station 12, slot 3 gives key 1200003; the key stays unique as long as a
                    // station has fewer than 100000 ship slots.
                    long key = (long)st.id * 100000L + d;
                    int cnt = st.workShipDatas[d].warperCnt;
                    int prev;
                    // A slot seen for the first time only records its count; rises are accepted
                    // and stored as the new value.
                    if (lastWarper.TryGetValue(key, out prev) && cnt < prev) st.workShipDatas[d].warperCnt = prev;
                    lastWarper[key] = st.workShipDatas[d].warperCnt;
                }
            }
        }

        /// <summary>
        /// Crit chance from every owned card's CritHex mods, each times the wizard multiplier and
        /// capped at 1; it returns the cached value while the cache is valid but does not mark the
        /// cache valid itself.
        /// </summary>
        internal static double CritChanceRaw() { if (cacheValid) return cachedCrit; double w = 0; foreach (string id in HexState.Owned) { HexDef d = Catalog.Get(id); if (d == null) continue; foreach (var kv in d.Mods) if (kv.Key == HexKind.CritHex) w += kv.Value * HexNew.WizMul(); } cachedCrit = Math.Min(1, w); return cachedCrit; }

        /// <summary>
        /// Combined light and heavy spray chance, capped at 1; returns the cached value when the
        /// cache is valid.
        /// </summary>
        internal static double SprayChance() { if (cacheValid) return cachedSpray; double soft = Sum(HexKind.SprayLight) + Sum(HexKind.SprayHeavy); if (soft > 1.0) soft = 1.0; cachedSpray = soft; return soft; }

        /// <summary>
        /// Chance that a picked product gets painted, set by RefreshCache as 1 - (1 - light) * (1 -
        /// heavy).
        /// </summary>
        private static double cachedSprayProb = 0;
        // mirrors whether each paint spray card is held, refreshed in the owned-set pass
        internal static bool SprayLightOn, SprayHeavyOn, SprayProductPctOn, SpraySpeedPctOn;
        internal static bool SprayPowerPctOn;
        /// <summary>
        /// Refreshes the cache first when it is invalid, so the value is never older than the last
        /// card change.
        /// </summary>
        internal static double SprayProb() { if (!cacheValid) RefreshCache(); return cachedSprayProb; }
        // emergency kill switch, checked before every effect
        internal static volatile bool HardOff;
        // crash-loop safe mode switch
        internal static volatile bool SafeMode;
        // paint diagnostics counters
        internal static long PaintCalls, PaintHits, IncInserts;
        /// <summary>
        /// Name of the last hook entered, kept for diagnostics.
        /// </summary>
        internal static volatile string Phase = "boot";
        internal static volatile bool PaintEnabled = true;
        /// <summary>
        /// Count of paint calls per typed-id high byte, filled by NotePaintType.
        /// </summary>
        internal static readonly Dictionary<uint, int> PaintTypes = new Dictionary<uint, int>();
        /// <summary>
        /// Inc points written per painted unit; TryPaint multiplies it by the bundle count.
        /// </summary>
        private static int cachedPaintLevel = 4;
        private static readonly Random paintRandom = new Random();
        // produced-array snapshot, to tell real completions from unchanged arrays
        private sealed class SeenProd { public int recipe; public int[] v; }
        private static readonly Random rng = new Random();
        // identity, not content: a recipe switch that yields an identical array would otherwise be seen as no completion
        private static System.Runtime.CompilerServices.ConditionalWeakTable<int[], SeenProd> seenProduced = new System.Runtime.CompilerServices.ConditionalWeakTable<int[], SeenProd>();
        /// <summary>
        /// Separate snapshot table for labs, same scheme as for assemblers.
        /// </summary>
        private static System.Runtime.CompilerServices.ConditionalWeakTable<int[], SeenProd> seenLab = new System.Runtime.CompilerServices.ConditionalWeakTable<int[], SeenProd>();

        internal static bool AmmoAllOn, RecipeFreeOn, CritProdOn;
        /// <summary>
        /// cachedProducedHook is true when any card needs the production hooks; when false
        /// OnProduced and OnLabProduced return straight away.
        /// </summary>
        private static bool cachedCritDef, cachedProducedHook, cachedWizardTask;
        private static double cachedSpray, cachedCrit;
        private static bool cacheValid;
        /// <summary>
        /// Reflection handles for the ammo storage grid, resolved on the first AdvanceAmmoSlot call
        /// and reused.
        /// </summary>
        private static FieldInfo fGrids, fSize, fGridItem, fGridCount;

        /// <summary>
        /// Returns true when it wrote a new inc value into the picked bundle; only assembler and
        /// lab outputs that are a product of the running recipe qualify.
        /// </summary>
        internal static bool PaintPicked(PlanetFactory factory, uint typedId, int itemId, int count, ref byte inc)
        {
            Phase = "paint";
            if (SafeMode || HardOff || itemId <= 0) return false;
            if (!cacheValid) RefreshCache();
            double prob = cachedSprayProb;
            if (prob <= 0) return false;
            // The top byte of the typed id selects the pool; the code treats 0x02000000 as the
            // assembler pool and 0x07000000 as the lab pool.
            uint ty = typedId & 0xFF000000u;
            // Every type is counted before filtering, so the diagnostics also show types that are
            // never painted.
            NotePaintType(ty);
            if (ty != 0x02000000u && ty != 0x07000000u) return false;
            // The low 24 bits are the index into the selected pool.
            int id = (int)typedId & 0x00FFFFFF;
            if (!IsProductOf(factory, ty, id, itemId)) return false;
            bool hit = TryPaint(ref inc, count);
            // PaintHits is incremented inside TryPaint, so only the first five hits are logged.
            if (hit && PaintHits <= 5) Plugin.Log.LogInfo("paint sample: type=0x" + ty.ToString("X8") + " pool=" + id + " item=" + itemId + " name=" + ItemName(itemId) + " n=" + count + " inc=" + inc);
            return hit;
        }
        // the trigger is whether the picked resource is a product of the current recipe
        private static bool IsProductOf(PlanetFactory factory, uint type, int id, int itemId)
        {
            try
            {
                // A null factory falls back to the local planet's factory, so calls from the local
                // planet work without one.
                if (factory == null) factory = GameMain.localPlanet != null ? GameMain.localPlanet.factory : null;
                if (factory == null) return false;
                FactorySystem fs = factory.factorySystem;
                if (fs == null) return false;
                if (type == 0x02000000u)
                {
                    if (fs.assemblerPool == null || id < 0 || id >= fs.assemblerPool.Length) return false;
                    int[] p = fs.assemblerPool[id].recipeExecuteData.products;
                    if (p == null) return false;
                    for (int i = 0; i < p.Length; i++) if (p[i] == itemId) return true;
                    return false;
                }
                if (type == 0x07000000u)
                {
                    if (fs.labPool == null || id < 0 || id >= fs.labPool.Length) return false;
                    int[] p = fs.labPool[id].recipeExecuteData.products;
                    if (p == null) return false;
                    for (int i = 0; i < p.Length; i++) if (p[i] == itemId) return true;
                    return false;
                }
            }
            catch (Exception) { }
            return false;
        }
        // a bundle misses only when every unit misses
        internal static bool TryPaint(ref byte inc, int count)
        {
            PaintCalls++;
            // Bundles that already carry inc are left alone, so an item is never painted twice.
            if (!PaintEnabled || inc > 0 || count <= 0) return false;
            double prob = cachedSprayProb;
            if (prob <= 0) return false;
            double hit = count == 1 ? prob : 1.0 - Math.Pow(1.0 - prob, count);
            if (paintRandom.NextDouble() >= hit) return false;
            // The inc value is 4 per unit capped at 255, e.g. 10 units give 40 and 70 units give
            // 255 instead of 280.
            long v = (long)cachedPaintLevel * count; if (v > 255) v = 255;
            inc = (byte)v;
            PaintHits++;
            return true;
        }
        internal static void SetPhase(string p) { Phase = p; }

        /// <summary>
        /// Counts stop at 1,000,000 per type so the int cannot overflow on long sessions.
        /// </summary>
        internal static void NotePaintType(uint type)
        {
            int n; PaintTypes.TryGetValue(type, out n);
            if (n < 1000000) PaintTypes[type] = n + 1;
        }
        internal static void NoteIncInsert() { IncInserts++; }

        /// <summary>
        /// Builds a comma-joined list of hex type=count pairs, or "-" when nothing was counted.
        /// </summary>
        internal static string PaintTypesText()
        {
            if (PaintTypes.Count == 0) return "-";
            List<string> parts = new List<string>();
            foreach (KeyValuePair<uint, int> kv in PaintTypes) parts.Add("0x" + kv.Key.ToString("X8") + "=" + kv.Value);
            return string.Join(",", parts.ToArray());
        }

        /// <summary>
        /// Returns the item's display name, or "?" for ids out of range, missing protos, empty
        /// names or any exception.
        /// </summary>
        internal static string ItemName(int itemId)
        {
            try { if (LDB.items != null && itemId > 0 && itemId < LDB.items.dataArray.Length) { ItemProto p = LDB.items.dataArray[itemId]; if (p != null && !string.IsNullOrEmpty(p.name)) return p.name; } }
            catch (Exception) { }
            return "?";
        }

        // moves the ammo selection to the next loaded slot holding a different ammo
        internal static void AdvanceAmmoSlot(Mecha m)
        {
            if (!AmmoAllOn || m == null || m.ammoStorage == null) return;
            try
            {
                // The storage grid fields are read by reflection; if any one is missing AmmoAllOn
                // is turned off so this is not retried on every call.
                if (fGrids == null)
                {
                    Type st = typeof(StorageComponent);
                    fGrids = st.GetField("grids", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    fSize = st.GetField("size", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (fGrids == null || fSize == null) { AmmoAllOn = false; return; }
                    Type gt = fGrids.FieldType.GetElementType();
                    fGridItem = gt.GetField("itemId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    fGridCount = gt.GetField("count", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (fGridItem == null || fGridCount == null) { AmmoAllOn = false; return; }
                }
                Array grids = (Array)fGrids.GetValue(m.ammoStorage);
                if (grids == null) return;
                int size = (int)fSize.GetValue(m.ammoStorage);
                // With one slot or none there is nothing to switch to.
                if (size <= 1) return;
                // The declared size is clamped to the grid array length so the index never runs
                // past it.
                if (size > grids.Length) size = grids.Length;
                int cur = m.ammoSelectSlot - 1; // 1-based
                // An out-of-range selection starts the search from index 0.
                if (cur < 0 || cur >= size) cur = 0;
                for (int step = 1; step <= size; step++)
                {
                    int idx = (cur + step) % size;
                    object grid = grids.GetValue(idx);
                    int id = (int)fGridItem.GetValue(grid);
                    int cnt = (int)fGridCount.GetValue(grid);
                    if (cnt <= 0 || id <= 0 || id == m.ammoItemId) continue;
                    m.ammoSelectSlot = idx + 1;
                    return;
                }
            }
            catch (Exception) { }
        }

        private static int ammoSaveTick = 0;
        /// <summary>
        /// Adds the loaded bullet count, at least 1, to the persisted "ammoUsed" total while any
        /// ammo damage stack card is held.
        /// </summary>
        internal static void NoteAmmoLoaded(Mecha m)
        {
            try
            {
                if (m == null || m.ammoItemId <= 0) return;
                if (Sum(HexKind.AmmoDmgStack) <= 0) return;
                double used = BGet("ammoUsed", 0) + Math.Max(1, m.ammoBulletCount);
                BSet("ammoUsed", used);
                // Saving on every load would be frequent, so the state is saved on every 64th call
                // only.
                if ((++ammoSaveTick & 0x3F) == 0) HexState.Save();
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Each WasOn flag records whether its lever was on at the last pass, so the pass runs one
        /// more time after removal and writes the bases back.
        /// </summary>
        private static bool asmWasOn = false, beltWasOn = false, fracWasOn = false, ejWasOn = false, insWasOn = false, mineSpdWasOn = false;
        // one-time removal of the old global mining lever
        private static bool legacyMineRestored = false;
        private static bool buffOn = false, dmgSeed = false, dmgInvert = false, turretDone = false, powerCutDone = false, windLogged = false, dropLogged = false, turretLogged = false, genLogged = false;
        private static int globalPassCounter = 0;
        private static int stationMineCounter = 0;
        private static int speedCounter = 0;
        private static int mineCounter = 0;
        /// <summary>
        /// Recomputes every cached flag and chance from the owned cards; cacheValid is set only
        /// after all steps succeed, so an exception leaves it false and the next caller retries.
        /// </summary>
        internal static void RefreshCache()
        {
            try
            {
                AmmoAllOn = Sum(HexKind.AmmoAll) > 0;
                RecipeFreeOn = Sum(HexKind.RecipeFree) > 0;
                CritProdOn = Sum(HexKind.CritProd) > 0;
                cachedCritDef = HexState.Owned.Contains("crit_def");
                double w = 0;
                // Same crit sum as CritChanceRaw, each CritHex mod times the wizard multiplier,
                // capped at 1 below.
                foreach (string id in HexState.Owned) { HexDef d = Catalog.Get(id); if (d == null) continue; foreach (var kv in d.Mods) if (kv.Key == HexKind.CritHex) w += kv.Value * HexNew.WizMul(); }
                cachedCrit = Math.Min(1, w);
                cachedSpray = Math.Min(1.0, Sum(HexKind.SprayLight) + Sum(HexKind.SprayHeavy));
                double pl = Math.Min(1.0, Sum(HexKind.SprayLight));
                double ph = Math.Min(1.0, Sum(HexKind.SprayHeavy));
                SprayLightOn = pl > 0; SprayHeavyOn = ph > 0; SprayProductPctOn = Sum(HexKind.SprayProductPct) > 0; SpraySpeedPctOn = Sum(HexKind.SpraySpeedPct) > 0; SprayPowerPctOn = Sum(HexKind.SprayPowerPct) != 0;
                // Light and heavy roll independently, e.g. light 0.3 and heavy 0.5 give 1 - 0.7 *
                // 0.5 = 0.65.
                cachedSprayProb = 1.0 - (1.0 - pl) * (1.0 - ph);
                cachedWizardTask = SumRaw(HexKind.WizardAllPct) > 0;
                // Any card that changes production outputs turns on the completion hooks.
                cachedProducedHook = CritProdOn || RecipeFreeOn || SprayLightOn || SprayHeavyOn || SprayProductPctOn || SpraySpeedPctOn || cachedWizardTask;
                cachedPaintLevel = 4;
                // The cargo tables are reapplied with 1 + the spray power sum, or 1 when that card
                // is absent.
                CargoTables.Apply(SprayPowerPctOn ? 1.0 + Sum(HexKind.SprayPowerPct) : 1.0);
                cacheValid = true;
            }
            catch (Exception) { }
        }
        internal static bool CritDefOn() { if (!cacheValid) RefreshCache(); return cachedCritDef; }
        /// <summary>
        /// Crit production uses the same chance as crit defence, and 0 while that card is absent.
        /// </summary>
        internal static double CritProdChance() { if (!cacheValid) RefreshCache(); return CritProdOn ? cachedCrit : 0; }

        // called from the per-frame lab completion loop, a grown produced array means new outputs
        internal static void OnLabProduced(LabComponent lab)
        {
            try
            {
                if (lab.produced == null) return;
                if (!cacheValid) RefreshCache();
                if (SafeMode || HardOff || !cachedProducedHook) return;
                double prob = CritProdOn ? cachedCrit : 0;
                // The table value for the lab's inc level, times the card sum, is added to the
                // bonus chance.
                if (SprayProductPctOn) prob += IncExtraOf(lab) * Sum(HexKind.SprayProductPct);
                if (SpraySpeedPctOn) prob += AccExtraOf(lab) * Sum(HexKind.SpraySpeedPct);
                if (prob > 1) prob = 1;
                // The produced array itself is the snapshot key, so the same lab keeps its
                // snapshot only while its array object is kept.
                int[] key = lab.produced;
                SeenProd sp;
                if (!seenLab.TryGetValue(key, out sp) || sp.v == null || sp.v.Length != key.Length || sp.recipe != lab.recipeId)
                {
                    SeenProd ns = new SeenProd(); ns.recipe = lab.recipeId; ns.v = new int[key.Length];
                    sp = ns;
                    for (int i = 0; i < key.Length; i++) sp.v[i] = key[i];
                    // Remove before Add because the weak table rejects adding a key that is
                    // already present.
                    seenLab.Remove(key); seenLab.Add(key, sp);
                    return;
                }
                for (int i = 0; i < key.Length; i++)
                {
                    int cur = key[i];
                    if (cur > sp.v[i])
                    {
                        int before = sp.v[i]; int delta = cur - before;
                        // Each new unit gets one roll and every hit adds one more output, e.g.
                        // snapshot 4, now 6, chance 0.5: two rolls, and two hits leave 8.
                        for (int k = before; k < cur; k++) if (prob > 0 && rng.NextDouble() < prob) key[i]++;
                        // The snapshot includes the bonus units so they are not rolled again on
                        // the next call.
                        sp.v[i] = key[i];
                        // HexNew gets the count from the lab itself, before any bonus.
                        HexNew.Produced(lab.recipeId, i, delta);
                    }
                    else sp.v[i] = cur;
                }
            }
            catch (Exception) { }
        }

        // inc level of a single lab
        private static int IncLevelOf(LabComponent lab)
        {
            try
            {
                if (lab.incServed == null || lab.served == null) return 0;
                int n = Math.Min(lab.incServed.Length, lab.served.Length);
                int best = 0;
                for (int j = 0; j < n; j++)
                {
                    int cnt = lab.served[j];
                    if (cnt <= 0) continue;
                    int lv = lab.incServed[j] / cnt;
                    if (lv > best) best = lv;
                }
                return best;
            }
            catch (Exception) { return 0; }
        }

        // game's own acceleration table, per inc level
        private static double AccExtraOf(LabComponent lab)
        {
            int lv = IncLevelOf(lab);
            try { if (lv > 0 && Cargo.accTableMilli != null && lv < Cargo.accTableMilli.Length) return Cargo.accTableMilli[lv]; } catch (Exception) { }
            return 0;
        }

        // game's own extra-product table, per inc level
        private static double IncExtraOf(LabComponent lab)
        {
            int lv = IncLevelOf(lab);
            try { if (lv > 0 && Cargo.incTableMilli != null && lv < Cargo.incTableMilli.Length) return Cargo.incTableMilli[lv]; } catch (Exception) { }
            return 0;
        }

        // inc level of a single assembler, the max over its recipe slots
        private static int IncLevelOf(AssemblerComponent a)
        {
            try
            {
                if (a.incServed == null || a.served == null) return 0;
                int n = Math.Min(a.incServed.Length, a.served.Length);
                int best = 0;
                for (int i = 0; i < n; i++)
                {
                    int cnt = a.served[i];
                    if (cnt <= 0) continue;
                    int lv = a.incServed[i] / cnt;
                    if (lv > best) best = lv;
                }
                return best;
            }
            catch (Exception) { return 0; }
        }

        // per completed batch, old produced array vs current, the delta is the new outputs
        internal static void OnProduced(AssemblerComponent a)
        {
            try
            {
                Phase = "onproduced";
                if (a.produced == null) return;
                if (!cacheValid) RefreshCache();
                if (SafeMode || HardOff || !cachedProducedHook) return;
                // The free recipe step runs before the snapshot check, so it also runs on the call
                // that only takes a snapshot.
                if (RecipeFreeOn && a.recipeId > 0 && a.served != null)
                {
                    RecipeProto rp = LDB.recipes.Select(a.recipeId);
                    if (rp != null && rp.Items != null && rp.ItemCounts != null)
                    {
                        int inputs = 0;
                        int n = Math.Min(rp.Items.Length, rp.ItemCounts.Length);
                        for (int j = 0; j < n && j < a.served.Length; j++)
                        {
                            if (rp.Items[j] <= 0 || rp.ItemCounts[j] <= 0) continue;
                            inputs++;
                            // Only input types with a positive id and count are counted, and only
                            // the third such type is filled, e.g. a third input that needs 2 per
                            // craft is raised to 6 if fewer are served.
                            if (inputs != 3) continue; // only the third input type is filled
                            int target = rp.ItemCounts[j] * 3;
                            if (a.served[j] < target) a.served[j] = target;
                        }
                    }
                }
                double prob = CritProdOn ? cachedCrit : 0;
                if (SprayProductPctOn)
                {
                    int lv = IncLevelOf(a);
                    // The extra-product table at the assembler's inc level times the card sum is
                    // added to the chance.
                    if (lv > 0) { double psp = Sum(HexKind.SprayProductPct); try { if (Cargo.incTableMilli != null && lv < Cargo.incTableMilli.Length) prob += Cargo.incTableMilli[lv] * psp; } catch (Exception) { } }
                }
                if (SpraySpeedPctOn)
                {
                    int lva = IncLevelOf(a);
                    // The speed table at the same inc level times the speed card sum is added the
                    // same way.
                    if (lva > 0) { double sps = Sum(HexKind.SpraySpeedPct); try { if (Cargo.accTableMilli != null && lva < Cargo.accTableMilli.Length) prob += Cargo.accTableMilli[lva] * sps; } catch (Exception) { } }
                }
                if (prob > 1) prob = 1;
                SeenProd sp;
                // a recipe switch leaves a stale snapshot behind, which would read every output as grown if the new products come out larger
                if (!seenProduced.TryGetValue(a.produced, out sp) || sp.v == null || sp.v.Length != a.produced.Length || sp.recipe != a.recipeId)
                {
                    SeenProd ns = new SeenProd(); ns.recipe = a.recipeId; ns.v = new int[a.produced.Length];
                    sp = ns;
                    for (int i = 0; i < a.produced.Length; i++) sp.v[i] = a.produced[i];
                    seenProduced.Remove(a.produced); seenProduced.Add(a.produced, sp);
                    return;
                }
                for (int i = 0; i < a.produced.Length; i++)
                {
                    int cur = a.produced[i];
                    if (cur > sp.v[i])
                    {
                        int before = sp.v[i]; int delta = cur - before;
                        // One roll per new unit, and each hit adds an output that the snapshot
                        // then includes.
                        for (int k = before; k < cur; k++) if (prob > 0 && rng.NextDouble() < prob) a.produced[i]++;
                        sp.v[i] = a.produced[i];
                        HexNew.Produced(a.recipeId, i, delta);
                    }
                    else sp.v[i] = cur;
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Last generation value written per built generator, keyed as planet id &lt;&lt; 40 |
        /// entity id, so GenPass can tell its own writes from outside ones.
        /// </summary>
        private static readonly Dictionary<long, long[]> genWrote = new Dictionary<long, long[]>();
        // runs inside the mecha damage hook
        internal static int OnMechaDamage(Mecha m, int dmg)
        {
            try
            {
                // Zero or negative damage is returned unchanged before any roll.
                if (dmg <= 0) return dmg;
                if (HardOff) return dmg;
                dmg = HexNew.OnDamage(dmg);
                if (!CritDefOn()) return dmg;
                if (rng.NextDouble() < CritChanceRaw()) return Math.Max(1, dmg / 2);
            }
            catch (Exception) { }
            return dmg;
        }
        /// <summary>
        /// The id set is built on the first call and reused afterwards.
        /// </summary>
        internal static bool IsPowerCutTarget(int itemId) { if (!pcIdsReady) BuildPowerCutIds(); return pcIds.Contains(itemId); }
        /// <summary>
        /// Collects particle assemblers and silos as power cut targets; the ready flag is set
        /// before the scan so a failing scan is not repeated.
        /// </summary>
        private static void BuildPowerCutIds()
        {
            pcIdsReady = true;
            try
            {
                foreach (ItemProto p in LDB.items.dataArray)
                {
                    if (p == null || p.prefabDesc == null) continue;
                    PrefabDesc pd = p.prefabDesc;
                    bool c = (pd.isAssembler && pd.assemblerRecipeType == ERecipeType.Particle) || pd.isSilo;
                    if (c) pcIds.Add(p.ID);
                }
                Plugin.Log.LogInfo("power cut targets: " + pcIds.Count + " ids [" + string.Join(",", new List<int>(pcIds).ConvertAll(delegate(int x) { return x.ToString(); }).ToArray()) + "]");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("power cut ids: " + ex.Message); }
        }

        /// <summary>
        /// Runs the periodic passes: miner and factory speeds every 10th call, station mining every
        /// 2nd, the slow passes every 60 calls with the GenesisBook flag or every 600 otherwise,
        /// and all of them right after a card change through dirtyPass.
        /// </summary>
        internal static void MiscTick()
        {
            try
            {
                if (GameMain.data == null) return;
                globalPassCounter++;
                // passNow gates the passes that walk every prototype or every built pool.
                bool passNow = dirtyPass || globalPassCounter % (Compat.GenesisBook ? 60 : 600) == 0;

                // ammo damage set follows the loaded ammo, checked every frame since magazines change
                double ab = HexNew.AmmoBonus();
                // Ammo bonus depends on the loaded magazine, so a change is checked every call and
                // only a real change rewrites the damage scales.
                if (Math.Abs(ab - ammoBonusCache) > 1e-9) { ammoBonusCache = ab; ApplyDamageScales(); }

                bool vein = Sum(HexKind.VeinGuard) > 0, over = Sum(HexKind.AssemblerSpeed) > 0, spray = Sum(HexKind.SprayHeavy) > 0, frac = Sum(HexKind.Fractionator) > 0, eject = Sum(HexKind.EjectorSpeed) > 0;
                bool turret = Sum(HexKind.TurretBoost) > 0, pcut = Sum(HexKind.PowerCut) > 0, gen = Sum(HexKind.GenBoost) > 0, wind = Sum(HexKind.WindBoost) > 0, drop = Sum(HexKind.DropBoost) > 0;
                // The cargo tables are reapplied on every call.
                ApplyCargoTables();

                // The WasOn flag keeps the pass running once after both levers are off so the
                // miners go back to the base speed.
                if (vein || over || mineSpdWasOn)
                    if (dirtyPass || ((++mineCounter % 10) == 1)) MinerSpeedPass(vein, over);

                RestoreLegacyMiningScale();
                bool insOn = Sum(HexKind.BeltSpeed) > 0;
                if (over || spray || eject || frac || insOn || asmWasOn || beltWasOn || insWasOn || fracWasOn || ejWasOn)
                {
                    // Speeds are rewritten on every 10th call or on a dirty pass, and once more
                    // after the last lever is removed.
                    if (dirtyPass || ((++speedCounter % 10) == 1)) FactorySpeedPass(over, spray, frac, eject);
                }

                // slow pool writes only on the global timer
                if (passNow)
                {
                    // Each slow pass sets its own WasOn flag to its current on value, so a pass
                    // runs while its card is held and exactly once more after removal to restore
                    // the bases.
                    if (turret || turretDone) TurretPass(turret);
                    if (pcut || pcWasOn) PowerCutPass(pcut);
                    if (gen || genWasOn) GenPass(gen);
                    if (wind || windWasOn) WindPass(wind);
                    if (drop || dropWasOn) DropPass(drop);
                    // Vein top-up has no off pass, since the raised amounts are not given back.
                    if (vein) VeinKeepPass();
                    if (Sum(HexKind.StarLumPct) > 0 || starsWasOn) ApplyStars();
                }
                // Station mining runs on every other call.
                if (Sum(HexKind.StationMine) > 0 && (stationMineCounter++ % 2) == 0) StationMinePass();

                // While the laser card is held, the ammo lock is enforced every frame against
                // manual changes.
                if (Sum(HexKind.LaserBoost) > 0 && GameMain.mainPlayer != null && GameMain.mainPlayer.mecha != null) ApplyAmmoLock(GameMain.mainPlayer.mecha);
                // Cleared only when the whole body ran, so an exception leaves it set and the next
                // call runs every pass again.
                dirtyPass = false;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("misc: " + ex.Message); }
        }

        private static void ApplyCargoTables()
        {
            CargoTables.Apply(SprayPowerPctOn ? 1.0 + Sum(HexKind.SprayPowerPct) : 1.0);
        }

        /// <summary>
        /// Base speed per miner proto; every miner uses StockMinerSpeed rather than its own prefab
        /// value.
        /// </summary>
        private static readonly Dictionary<int, int> baseMinerSpeed = new Dictionary<int, int>();
        private const int StockMinerSpeed = 10000;
        /// <summary>
        /// Miner speed is 10000 times (1 + WizMul) with vein guard times (1 + AssemblerSpeed) with
        /// overclock, e.g. WizMul 1 and AssemblerSpeed 0.5 give 10000 * 2 * 1.5 = 30000.
        /// </summary>
        private static void MinerSpeedPass(bool veinOn, bool overOn)
        {
            double mul = (veinOn ? (1.0 + 1.0 * HexNew.WizMul()) : 1.0) * (overOn ? (1.0 + Sum(HexKind.AssemblerSpeed)) : 1.0);
            ForEachFactory(delegate(PlanetFactory f)
            {
                FactorySystem fs = f.factorySystem;
                if (fs == null) return;
                MinerComponent[] pool = null;
                try { pool = fs.minerPool; } catch (Exception) { }
                if (pool == null) return;
                // Pools start at index 1 and stop at the cursor; slots whose id does not match
                // their index are free and skipped.
                int n = Math.Min(pool.Length, fs.minerCursor);
                for (int k = 1; k < n; k++)
                {
                    if (pool[k].id != k) continue;
                    ItemProto proto = ProtoOf(f, pool[k].entityId);
                    if (proto == null || proto.prefabDesc == null) continue;
                    int baseSpeed;
                    if (!baseMinerSpeed.TryGetValue(proto.ID, out baseSpeed)) { baseSpeed = StockMinerSpeed; baseMinerSpeed[proto.ID] = baseSpeed; }
                    int v = (int)Math.Round(baseSpeed * mul);
                    // Speed is at least 1 so a negative sum cannot stop a miner.
                    if (v < 1) v = 1;
                    if (pool[k].speed != v) pool[k].speed = v;
                }
            });
            // Records whether either lever was on, so MiscTick keeps calling once more after both
            // are off.
            mineSpdWasOn = veinOn || overOn;
        }

        // undoes the old global miningSpeedScale multiplier once
        private static void RestoreLegacyMiningScale()
        {
            if (legacyMineRestored) return; legacyMineRestored = true;
            if (GameMain.history == null) return;
            double applied;
            if (!HexState.Bases.TryGetValue("mine#m", out applied)) return;
            if (Math.Abs(applied - 1.0) < 1e-9) return;
            // Layer with multiplier 1 divides the stored multiplier out, e.g. live 3.0 with stored
            // 1.5 gives 2.0.
            GameMain.history.miningSpeedScale = (float)Layer("mine", GameMain.history.miningSpeedScale, 0, 1.0);
            Plugin.Log.LogInfo("mine: legacy global miningSpeedScale restored, now " + GameMain.history.miningSpeedScale);
        }

        /// <summary>
        /// Prototype baselines keyed by item id, captured the first time each proto is seen and
        /// kept for the rest of the process.
        /// </summary>
        private static readonly Dictionary<int, int> baseRof = new Dictionary<int, int>(), baseMuzzleIv = new Dictionary<int, int>(), baseRoundIv = new Dictionary<int, int>(), baseAssembler = new Dictionary<int, int>(), baseBelt = new Dictionary<int, int>(), baseEjCharge = new Dictionary<int, int>(), baseEjCold = new Dictionary<int, int>(), baseSlCharge = new Dictionary<int, int>(), baseSlCold = new Dictionary<int, int>();
        private static readonly Dictionary<int, float> baseRange = new Dictionary<int, float>(), baseSpaceRange = new Dictionary<int, float>();
        private static readonly Dictionary<int, long> baseGen = new Dictionary<int, long>(), baseWork = new Dictionary<int, long>(), baseIdle = new Dictionary<int, long>();
        private static readonly Dictionary<int, int> baseInsDelay = new Dictionary<int, int>(), baseInsStt = new Dictionary<int, int>();
        /// <summary>
        /// Item ids whose power use the power cut card lowers, filled once by BuildPowerCutIds.
        /// </summary>
        private static readonly HashSet<int> pcIds = new HashSet<int>();

        // prototype speeds and built machines, each lever keeps its own baseline
        private static void FactorySpeedPass(bool over, bool spray, bool frac, bool eject)
        {
            // Belts use 1 + BeltSpeed, assemblers 1 + AssemblerSpeed, ejectors 1 + 4 * WizMul; esp
            // is the rounded frame divisor, e.g. WizMul 1 with overclock 0.5 gives round(5 * 1.5)
            // = 8, and fmul is the fractionator factor 50 * WizMul.
            double wz = HexNew.WizMul(); double psp = 1.0 + 1.0 * wz, bsp = 1.0 + Sum(HexKind.BeltSpeed), sp = over ? (1.0 + Sum(HexKind.AssemblerSpeed)) : 1.0, emul = eject ? (1.0 + 4.0 * wz) : 1.0; int esp = (int)Math.Max(1, Math.Round(emul * (over ? sp : 1.0))); double fmul = 50.0 * wz;

            foreach (ItemProto p in LDB.items.dataArray)
            {
                if (p == null || p.prefabDesc == null) continue;
                PrefabDesc pd = p.prefabDesc;
                if (pd.isAssembler && pd.assemblerSpeed > 0)
                {
                    int b;
                    if (!baseAssembler.TryGetValue(p.ID, out b)) { baseAssembler[p.ID] = pd.assemblerSpeed; b = pd.assemblerSpeed; }
                    // Without overclock the base is written back, so removing the card restores
                    // the prototype.
                    int v = over ? (int)Math.Round(b * sp) : b;
                    if (v < 1) v = 1;
                    if (pd.assemblerSpeed != v) pd.assemblerSpeed = v;
                }
                if (pd.isBelt && pd.beltSpeed > 0)
                {
                    int b;
                    if (!baseBelt.TryGetValue(p.ID, out b)) { baseBelt[p.ID] = pd.beltSpeed; b = pd.beltSpeed; }
                    // Belt prototypes are scaled from their base with no lower limit.
                    int v = (int)Math.Round(b * bsp);
                    if (pd.beltSpeed != v) pd.beltSpeed = v;
                }
                if (pd.inserterSTT > 0)
                {
                    int b;
                    if (!baseInsStt.TryGetValue(p.ID, out b)) { baseInsStt[p.ID] = pd.inserterSTT; b = pd.inserterSTT; }
                    // The inserter swing time is divided by 1 + round(BeltSpeed sum), so a sum of
                    // 0.4 changes nothing and 1.0 halves it, e.g. base 10000 becomes 5000.
                    int iv = 1 + (int)Math.Round(Sum(HexKind.BeltSpeed)); if (iv < 1) iv = 1;
                    int v = Math.Max(1, b / iv);
                    if (pd.inserterSTT != v) pd.inserterSTT = v;
                }
                if (pd.isEjector)
                {
                    int bc, bd;
                    if (!baseEjCharge.TryGetValue(p.ID, out bc)) { baseEjCharge[p.ID] = pd.ejectorChargeFrame; bc = pd.ejectorChargeFrame; }
                    if (!baseEjCold.TryGetValue(p.ID, out bd)) { baseEjCold[p.ID] = pd.ejectorColdFrame; bd = pd.ejectorColdFrame; }
                    // With the ejector card or overclock both frame counts are divided by esp, at
                    // least 1; otherwise the bases are written back.
                    bool fast = eject || over; pd.ejectorChargeFrame = fast ? Math.Max(1, bc / esp) : bc; pd.ejectorColdFrame = fast ? Math.Max(1, bd / esp) : bd;
                }
                if (pd.isSilo)
                {
                    int bc, bd;
                    if (!baseSlCharge.TryGetValue(p.ID, out bc)) { baseSlCharge[p.ID] = pd.siloChargeFrame; bc = pd.siloChargeFrame; }
                    if (!baseSlCold.TryGetValue(p.ID, out bd)) { baseSlCold[p.ID] = pd.siloColdFrame; bd = pd.siloColdFrame; }
                    // Silos use the same divisor and restore rule as ejectors.
                    bool fast = eject || over; pd.siloChargeFrame = fast ? Math.Max(1, bc / esp) : bc; pd.siloColdFrame = fast ? Math.Max(1, bd / esp) : bd;
                }
            }

            ForEachFactory(delegate(PlanetFactory f)
            {
                FactorySystem fs = f.factorySystem;
                if (fs == null) return;

                // Built assemblers copy the prototype speed set above, which is the base again
                // once overclock is off.
                if (over || asmWasOn)
                {
                    AssemblerComponent[] ap = fs.assemblerPool;
                    if (ap != null)
                    {
                        int n = Math.Min(ap.Length, fs.assemblerCursor);
                        for (int k = 1; k < n; k++)
                        {
                            if (ap[k].id != k) continue;
                            ItemProto proto = ProtoOf(f, ap[k].entityId);
                            if (proto == null || proto.prefabDesc == null) continue;
                            int b = proto.prefabDesc.assemblerSpeed;
                            if (b <= 0) continue;
                            if (ap[k].speed != b) ap[k].speed = b;
                        }
                    }
                }

                // Labs are scaled here from the prefab lab speed times 1 + AssemblerSpeed, because
                // the prototype loop does not touch lab speeds.
                if (over || asmWasOn)
                {
                    LabComponent[] lb = null;
                    try { lb = fs.labPool; } catch (Exception) { }
                    int n = lb != null ? Math.Min(lb.Length, fs.labCursor) : 0;
                    if (lb != null && n > 1)
                    {
                        double spk = 1.0 + Sum(HexKind.AssemblerSpeed);
                        for (int k = 1; k < n; k++)
                        {
                            if (lb[k].id != k) continue;
                            ItemProto proto = ProtoOf(f, lb[k].entityId);
                            if (proto == null || proto.prefabDesc == null) continue;
                            int b = proto.prefabDesc.labAssembleSpeed;
                            if (b <= 0) continue;
                            int vv = over ? (int)Math.Round(b * spk) : b; if (vv < 1) vv = 1;
                            if (lb[k].speed != vv) lb[k].speed = vv;
                        }
                    }
                }

                // The fractionator chance starts from the recipe-derived base, is multiplied by
                // fmul with the card and by the overclock factor, and is capped at 1 each time,
                // e.g. base 0.01 with WizMul 1 gives 0.5.
                if (frac || fracWasOn || over || asmWasOn)
                {
                    FractionatorComponent[] fp = fs.fractionatorPool;
                    if (fp != null)
                    {
                        int n = Math.Min(fp.Length, fs.fractionatorCursor);
                        for (int k = 1; k < n; k++)
                        {
                            if (fp[k].id != k) continue;
                            float baseProb = BaseFracProb(fp[k].fluidId);
                            double v = frac ? Math.Min(1.0, baseProb * fmul) : baseProb;
                            if (over) v = Math.Min(1.0, v * sp);
                            float fv = (float)v;
                            // Fluids without a base chance are left alone, and tiny float
                            // differences are not rewritten.
                            if (baseProb > 0f && Math.Abs(fp[k].produceProb - fv) > 0.00001f) fp[k].produceProb = fv;
                        }
                    }
                }

                // Built belts take the prototype belt speed, which the loop above has scaled or
                // restored.
                if (Sum(HexKind.BeltSpeed) > 0 || beltWasOn)
                {
                    BeltComponent[] bp = null;
                    try { if (f.cargoTraffic != null) bp = f.cargoTraffic.beltPool; } catch (Exception) { }
                    if (bp != null)
                    {
                        for (int k = 1; k < bp.Length; k++)
                        {
                            if (bp[k].id != k) continue;
                            ItemProto proto = ProtoOf(f, bp[k].entityId);
                            if (proto == null || proto.prefabDesc == null) continue;
                            int b = proto.prefabDesc.beltSpeed;
                            if (b <= 0) continue;
                            if (bp[k].speed != b) bp[k].speed = b;
                        }
                    }
                    if (Sum(HexKind.BeltSpeed) > 0 || insWasOn)
                    {
                        InserterComponent[] ip = null;
                        try { ip = fs.inserterPool; } catch (Exception) { }
                        int n = ip != null ? Math.Min(ip.Length, fs.inserterCursor) : 0;
                        if (ip != null && n > 1)
                        {
                            int isp = 1 + (int)Math.Round(Sum(HexKind.BeltSpeed)); if (isp < 1) isp = 1;
                            for (int k = 1; k < n; k++)
                            {
                                if (ip[k].id != k) continue;
                                ItemProto proto = ProtoOf(f, ip[k].entityId);
                                if (proto == null || proto.prefabDesc == null) continue;
                                int b2;
                                // A missing inserter baseline is taken from the built inserter's
                                // current swing time.
                                if (!baseInsStt.TryGetValue(proto.ID, out b2)) { b2 = ip[k].stt; baseInsStt[proto.ID] = b2; }
                                if (b2 <= 0) continue;
                                int vv = Math.Max(1, b2 / isp);
                                // The progress counter is rescaled with the swing time so the
                                // fraction done is kept, e.g. time 3000 of old 10000 becomes 1500
                                // of new 5000.
                                if (ip[k].stt != vv) { int oldV = ip[k].stt > 0 ? ip[k].stt : vv; long scaled = (long)ip[k].time * vv / oldV; ip[k].time = (int)(scaled < 0 ? 0 : scaled); ip[k].stt = vv; }
                            }
                        }
                    }
                }
                // Built ejectors and silos store their frame counts times 10000, so the prototype
                // frames are multiplied by 10000 when copied.
                if (eject || ejWasOn)
                {
                    EjectorComponent[] ep = fs.ejectorPool;
                    if (ep != null)
                    {
                        int n = Math.Min(ep.Length, fs.ejectorCursor);
                        for (int k = 1; k < n; k++)
                        {
                            if (ep[k].id != k) continue;
                            ItemProto proto = ProtoOf(f, ep[k].entityId);
                            if (proto == null || proto.prefabDesc == null) continue;
                            int cc = proto.prefabDesc.ejectorChargeFrame * 10000; if (cc > 0 && ep[k].chargeSpend != cc) ep[k].chargeSpend = cc;
                            int cl = proto.prefabDesc.ejectorColdFrame * 10000; if (cl > 0 && ep[k].coldSpend != cl) ep[k].coldSpend = cl;
                        }
                    }
                    SiloComponent[] silos = fs.siloPool;
                    if (silos != null)
                    {
                        int n = Math.Min(silos.Length, fs.siloCursor);
                        for (int k = 1; k < n; k++)
                        {
                            if (silos[k].id != k) continue;
                            ItemProto proto = ProtoOf(f, silos[k].entityId);
                            if (proto == null || proto.prefabDesc == null) continue;
                            int cc = proto.prefabDesc.siloChargeFrame * 10000; if (cc > 0 && silos[k].chargeSpend != cc) silos[k].chargeSpend = cc;
                            int cl = proto.prefabDesc.siloColdFrame * 10000; if (cl > 0 && silos[k].coldSpend != cl) silos[k].coldSpend = cl;
                        }
                    }
                }
            });

            // Stores this pass's lever states so the next pass knows which levers must still be
            // restored.
            asmWasOn = over; beltWasOn = (Sum(HexKind.BeltSpeed) > 0); insWasOn = beltWasOn; fracWasOn = frac; ejWasOn = eject;
        }

        // game's own base chance, from recipe output over input count
        private static float BaseFracProb(int fluidId)
        {
            try
            {
                RecipeProto[] rr = RecipeProto.fractionatorRecipes;
                if (rr == null) return 0f;
                for (int i = 0; i < rr.Length; i++)
                {
                    RecipeProto r = rr[i];
                    if (r == null || r.Items == null) continue;
                    if (r.Items[0] != fluidId) continue;
                    int inc = (r.ItemCounts != null && r.ItemCounts.Length > 0) ? r.ItemCounts[0] : 1;
                    int outId = (r.Results != null && r.Results.Length > 0) ? r.Results[0] : 0;
                    int outc = (r.ResultCounts != null && r.ResultCounts.Length > 0) ? r.ResultCounts[0] : 1;
                    if (inc <= 0) return 0f;
                    return outId > 0 ? (float)outc / (float)inc : 0f;
                }
            }
            catch (Exception) { }
            return 0f;
        }

        /// <summary>
        /// Keeps veins from running out: empty veins and those below VEIN_REFILL_BELOW are set to
        /// VEIN_TOPUP, while amounts between the two limits are left alone.
        /// </summary>
        private static void VeinKeepPass()
        {
            ForEachFactory(delegate(PlanetFactory f)
            {
                VeinData[] vp = null;
                try { vp = f.veinPool; } catch (Exception) { }
                if (vp == null) return;
                for (int k = 1; k < vp.Length; k++)
                {
                    if (vp[k].id != k) continue;
                    if (vp[k].amount <= 0) { vp[k].amount = VEIN_TOPUP; continue; }
                    if (vp[k].amount >= VEIN_TOPUP) continue;
                    if (vp[k].amount < VEIN_REFILL_BELOW) vp[k].amount = VEIN_TOPUP;
                }
            });
        }

        /// <summary>
        /// Scales the player's turret prototypes: ranges and the ROF value are multiplied by 1 +
        /// WizMul while on, the muzzle and round intervals are always written back to their bases,
        /// and everything returns to its base when off.
        /// </summary>
        private static void TurretPass(bool on)
        {
            turretDone = on; int turretTotal = 0;
            foreach (ItemProto p in LDB.items.dataArray)
            {
                if (p == null || p.prefabDesc == null) continue;
                PrefabDesc pd = p.prefabDesc;
                if (!pd.isTurret) continue;
                // Enemy and dark fog turret prototypes are skipped.
                if (pd.isEnemy || pd.isDFGroundTurret || pd.isDFSpaceTurret) continue;
                float br; if (!baseRange.TryGetValue(p.ID, out br)) { baseRange[p.ID] = pd.turretMaxAttackRange; br = pd.turretMaxAttackRange; }
                float bs; if (!baseSpaceRange.TryGetValue(p.ID, out bs)) { baseSpaceRange[p.ID] = pd.turretSpaceAttackRange; bs = pd.turretSpaceAttackRange; }
                int ri; if (!baseRof.TryGetValue(p.ID, out ri)) { baseRof[p.ID] = pd.turretROF; ri = pd.turretROF; }
                int rMuz; if (!baseMuzzleIv.TryGetValue(p.ID, out rMuz)) { baseMuzzleIv[p.ID] = pd.turretMuzzleInterval; rMuz = pd.turretMuzzleInterval; }
                int rRnd; if (!baseRoundIv.TryGetValue(p.ID, out rRnd)) { baseRoundIv[p.ID] = pd.turretRoundInterval; rRnd = pd.turretRoundInterval; }
                float v = on ? (float)(br * (1.0 + HexNew.WizMul())) : br;
                float vSp = (on && bs > 0f) ? (float)(bs * (1.0 + HexNew.WizMul())) : bs;
                int rnew = (on && ri > 0) ? (int)Math.Round(ri * (1.0 + HexNew.WizMul())) : ri;
                if (pd.turretMaxAttackRange != v) pd.turretMaxAttackRange = v;
                if (pd.turretSpaceAttackRange != vSp) pd.turretSpaceAttackRange = vSp;
                if (pd.turretMuzzleInterval != rMuz) pd.turretMuzzleInterval = rMuz;
                if (pd.turretRoundInterval != rRnd) pd.turretRoundInterval = rRnd;
                if (pd.turretROF != rnew) pd.turretROF = rnew;
                turretTotal++;
            }
            if (!turretLogged) { turretLogged = true; Plugin.Log.LogInfo("turret prefab scan: " + turretTotal + " turrets"); }
        }

        private static bool pcIdsReady = false;

        // identifies our own consumer write, so an unchanged one can be restored instead of banking the boosted value as the new base
        private static readonly Dictionary<long, long[]> pcWrote = new Dictionary<long, long[]>();
        private static bool pcWasOn = false, genWasOn = false, windWasOn = false, dropWasOn = false;

        /// <summary>
        /// Divides the power use of particle assemblers and silos by 1 + 9 * WizMul while on, e.g.
        /// WizMul 1 turns 1,000,000 per tick into 100,000, with work use at least 1; off writes the
        /// bases back.
        /// </summary>
        private static void PowerCutPass(bool on)
        {
            pcWasOn = on;
            int boosted = 0;
            foreach (ItemProto p in LDB.items.dataArray)
            {
                if (p == null || p.name == null || p.prefabDesc == null) continue;
                if (!IsPowerCutTarget(p.ID)) continue;
                long bw; if (!baseWork.TryGetValue(p.ID, out bw)) { baseWork[p.ID] = p.prefabDesc.workEnergyPerTick; bw = p.prefabDesc.workEnergyPerTick; }
                long bi; if (!baseIdle.TryGetValue(p.ID, out bi)) { baseIdle[p.ID] = p.prefabDesc.idleEnergyPerTick; bi = p.prefabDesc.idleEnergyPerTick; }
                long newW = on ? Math.Max(1L, (long)Math.Round(bw / (1.0 + 9.0 * HexNew.WizMul()))) : bw;
                long newI = on ? (long)Math.Round(bi / (1.0 + 9.0 * HexNew.WizMul())) : bi;
                if (p.prefabDesc.workEnergyPerTick != newW) p.prefabDesc.workEnergyPerTick = newW;
                if (p.prefabDesc.idleEnergyPerTick != newI) p.prefabDesc.idleEnergyPerTick = newI;
                boosted++;
            }

            // built consumers carry their own copy of the power values
            int pcTotal = 0;
            ForEachFactory(delegate(PlanetFactory f)
            {
                PowerSystem ps = f.powerSystem;
                if (ps == null || ps.consumerPool == null) return;
                int planetId = f.planet != null ? f.planet.id : 0;
                int n = Math.Min(ps.consumerCursor, ps.consumerPool.Length);
                for (int k = 1; k < n; k++)
                {
                    if (ps.consumerPool[k].id != k) continue;
                    int ent = ps.consumerPool[k].entityId;
                    ItemProto proto = ProtoOf(f, ent);
                    if (proto == null || proto.prefabDesc == null) continue;
                    if (!IsPowerCutTarget(proto.ID)) { continue; }
                    long bw = proto.prefabDesc.workEnergyPerTick;
                    long bi = proto.prefabDesc.idleEnergyPerTick;
                    long key = ((long)planetId << 40) | (long)(uint)ent;
                    long[] wrote;
                    if (pcWrote.TryGetValue(key, out wrote))
                    {
                        // A live work value other than the one written last time means something
                        // else changed it; the entry is dropped and the consumer left alone.
                        if (ps.consumerPool[k].workEnergyPerTick != wrote[0]) { pcWrote.Remove(key); continue; }
                        if (ps.consumerPool[k].workEnergyPerTick != bw) ps.consumerPool[k].workEnergyPerTick = bw;
                        // Idle use is only rewritten when it still holds the value this code
                        // wrote.
                        if (ps.consumerPool[k].idleEnergyPerTick == wrote[1] && ps.consumerPool[k].idleEnergyPerTick != bi) ps.consumerPool[k].idleEnergyPerTick = bi;
                        wrote[0] = bw; wrote[1] = bi;
                        pcTotal++;
                        continue;
                    }
                    if (!baseWork.TryGetValue(proto.ID, out long origW)) continue;
                    long origI; if (!baseIdle.TryGetValue(proto.ID, out origI)) origI = bi;
                    // A consumer not yet tracked is taken over only when its work value is the
                    // prototype base or the current prototype value.
                    if (ps.consumerPool[k].workEnergyPerTick != origW && ps.consumerPool[k].workEnergyPerTick != bw) continue;
                    ps.consumerPool[k].workEnergyPerTick = bw;
                    if (ps.consumerPool[k].idleEnergyPerTick == origI) ps.consumerPool[k].idleEnergyPerTick = bi;
                    pcWrote[key] = new[] { bw, bi };
                    pcTotal++;
                }
            });
            if (!powerCutDone) { powerCutDone = true; Plugin.Log.LogInfo("power cut: " + boosted + " prefabs, " + pcTotal + " built consumers"); }
        }

        // disabling restores every generator we boosted
        private static void GenPass(bool on)
        {
            genWasOn = on;
            int boosted = 0;
            foreach (ItemProto p in LDB.items.dataArray)
            {
                if (p == null || p.prefabDesc == null) continue;
                PrefabDesc pd = p.prefabDesc;
                if (!pd.isPowerGen || pd.genEnergyPerTick <= 0) continue;
                if (pd.powerCatalystId > 0) continue;
                if (pd.useFuelPerTick <= 0 && pd.fuelMask == 0) continue;
                long bg; if (!baseGen.TryGetValue(p.ID, out bg)) { baseGen[p.ID] = pd.genEnergyPerTick; bg = pd.genEnergyPerTick; }
                long nv = on ? (long)Math.Round(bg * (1.0 + Sum(HexKind.GenBoost))) : bg;
                if (pd.genEnergyPerTick != nv) pd.genEnergyPerTick = nv;
                boosted++;
            }
            ForEachFactory(delegate(PlanetFactory f)
            {
                PowerSystem ps = f.powerSystem;
                if (ps == null || ps.genPool == null) return;
                int planetId = f.planet != null ? f.planet.id : 0;
                int n = Math.Min(ps.genCursor, ps.genPool.Length);
                for (int k = 1; k < n; k++)
                {
                    if (ps.genPool[k].id != k) continue;
                    ItemProto proto = ProtoOf(f, ps.genPool[k].entityId);
                    if (proto == null || proto.prefabDesc == null || proto.name == null) continue;
                    if (!baseGen.TryGetValue(proto.ID, out long bg)) continue;
                    long nv = on ? (long)Math.Round(bg * (1.0 + Sum(HexKind.GenBoost))) : bg;
                    long key = ((long)planetId << 40) | (long)(uint)ps.genPool[k].entityId;
                    long[] wrote;
                    if (genWrote.TryGetValue(key, out wrote))
                    {
                        if (ps.genPool[k].genEnergyPerTick != wrote[0]) { genWrote.Remove(key); continue; }
                        if (ps.genPool[k].genEnergyPerTick != nv) ps.genPool[k].genEnergyPerTick = nv;
                        wrote[0] = nv; continue;
                    }
                    // An untracked generator is only taken over when it shows the base or the new
                    // value.
                    if (ps.genPool[k].genEnergyPerTick != bg && ps.genPool[k].genEnergyPerTick != nv) continue;
                    ps.genPool[k].genEnergyPerTick = nv;
                    genWrote[key] = new[] { nv };
                }
            } );
            if (!genLogged) { genLogged = true; Plugin.Log.LogInfo("thermal power buildings: " + boosted); }
        }

        /// <summary>
        /// Multiplies each planet's wind strength and luminosity by 1 + 10 * WizMul, 11 when WizMul
        /// is 1, through ScaleFromBase so turning off restores the bases.
        /// </summary>
        private static void WindPass(bool on)
        {
            windWasOn = on; int c = 0;
            try
            {
                StarData[] stars = GameMain.galaxy != null ? GameMain.galaxy.stars : null;
                if (stars == null) return;
                double f = on ? (1.0 + 10.0 * HexNew.WizMul()) : 1.0;
                foreach (StarData s in stars)
                {
                    if (s == null || s.planets == null) continue;
                    foreach (PlanetData p in s.planets)
                    {
                        if (p == null) continue;
                        p.windStrength = (float)ScaleFromBase("wind" + p.id, p.windStrength, f, f);
                        p.luminosity = (float)ScaleFromBase("lum" + p.id, p.luminosity, f, f);
                        c++;
                    }
                }
            }
            catch (Exception) { }
            if (!windLogged) { windLogged = true; Plugin.Log.LogInfo("wind/solar x11 on " + c + " planets"); }
        }

        /// <summary>
        /// Enemy hp multiplier for the drop card, 1 + 0.5 * WizMul, and 1 without the card.
        /// </summary>
        internal static double DropEnemyHpMul()
        {
            if (Sum(HexKind.DropBoost) <= 0) return 1.0;
            return 1.0 + 0.5 * HexNew.WizMul();
        }

        /// <summary>
        /// Sets the game's enemy drop scale through Layer to 1 + 30 * WizMul times its base, or
        /// back to the base with multiplier 1; the enemy prefab count is only used in the log.
        /// </summary>
        private static void DropPass(bool on)
        {
            dropWasOn = on;
            int c = 0;
            foreach (ItemProto p in LDB.items.dataArray)
            {
                if (p == null || p.prefabDesc == null) continue;
                if (p.prefabDesc.isEnemy && p.prefabDesc.enemyMaxEnergy > 0) c++;
            }
            if (GameMain.history != null) GameMain.history.enemyDropScale = (float)Layer("drop", GameMain.history.enemyDropScale, 0, on ? (1.0 + 30.0 * HexNew.WizMul()) : 1.0);
            if (!dropLogged) { dropLogged = true; Plugin.Log.LogInfo("drop boost on " + c + " enemy prefabs"); }
        }

        /// <summary>
        /// Adds round(2 * WizMul) units to station storage for every ore type present in the veins
        /// of the station's planet, capped at the slot's max; stations are gathered into one set so
        /// a station in both pools is filled once.
        /// </summary>
        private static void StationMinePass()
        {
            HashSet<StationComponent> spList = new HashSet<StationComponent>();
            try { if (GameMain.data.galacticTransport != null && GameMain.data.galacticTransport.stationPool != null) spList.UnionWith(GameMain.data.galacticTransport.stationPool); } catch (Exception) { }
            try { if (GameMain.data.factories != null) foreach (PlanetFactory f in GameMain.data.factories) if (f != null && f.transport != null && f.transport.stationPool != null) spList.UnionWith(f.transport.stationPool); } catch (Exception) { } // planetary stations live on the factory
            if (spList.Count == 0) return;
            ForEachFactory(delegate(PlanetFactory f)
            {
                PlanetData pl = f.planet;
                if (pl == null) return;
                VeinData[] vp = f.veinPool;
                if (vp == null) return;
                List<int> prods = new List<int>();
                // Vein products are gathered once per factory without duplicates.
                int vn = Math.Min(f.veinCursor, vp.Length);
                for (int k = 1; k < vn; k++)
                {
                    if (vp[k].id != k || vp[k].productId <= 0) continue;
                    if (!prods.Contains(vp[k].productId)) prods.Add(vp[k].productId);
                }
                if (prods.Count == 0) return;
                foreach (StationComponent sp in spList)
                {
                    if (sp == null || sp.storage == null || sp.planetId != pl.id) continue;
                    foreach (int item in prods)
                    {
                        for (int i = 0; i < sp.storage.Length; i++)
                        {
                            if (sp.storage[i].itemId != item) continue;
                            int max = sp.storage[i].max;
                            if (max <= 0) continue;
                            int cap = sp.storage[i].count + (int)Math.Round(2.0 * HexNew.WizMul());
                            sp.storage[i].count = Math.Min(max, cap);
                            // Only the first storage slot holding each product is filled.
                            break;
                        }
                    }
                }
            });
        }

        // true restore on disable: remembers the original base and our last written value
        private static double ScaleFromBase(string key, double cur, double mul, double lastMul)
        {
            double origBase = BGet(key, double.NaN);
            double lastW = BGet(key + "#w", double.NaN);
            // No stored base, or one at 0 or below, takes the live value as the base.
            if (double.IsNaN(origBase) || origBase <= 0) origBase = cur;
            if (!double.IsNaN(lastW) && Math.Abs(cur - lastW) > Math.Abs(lastW) * 0.01 + 1e-6)
            {
                double lastMulDiv = BGet(key + "#lm", lastMul); origBase = cur / (lastMulDiv > 1e-6 ? lastMulDiv : 1.0);
            }
            double target = origBase * mul;
            BSet(key, origBase);
            BSet(key + "#w", target);
            BSet(key + "#lm", mul);
            return target;
        }
        /// <summary>
        /// Runs the action on each factory up to factoryCount that has a factory system; an
        /// exception in one factory is swallowed so the rest still run.
        /// </summary>
        private static void ForEachFactory(Action<PlanetFactory> act)
        {
            try { if (GameMain.data == null) return; PlanetFactory[] fs = GameMain.data.factories; if (fs == null) return; int n = Math.Min(GameMain.data.factoryCount, fs.Length); for (int k = 0; k < n; k++) { PlanetFactory f = fs[k]; if (f == null || f.factorySystem == null) continue; try { act(f); } catch (Exception) { } } }
            catch (Exception) { }
        }

        /// <summary>
        /// Item proto of an entity, or null when the id is out of range, the slot is free (its id
        /// does not match) or the lookup throws.
        /// </summary>
        private static ItemProto ProtoOf(PlanetFactory f, int entityId)
        {
            try
            {
                if (!(entityId > 0 && f.entityPool != null && entityId < f.entityPool.Length)) return null;
                if (f.entityPool[entityId].id != entityId) return null;
                return LDB.items.Select(f.entityPool[entityId].protoId);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Makes the next Tick run ApplyAll and every throttled pass.
        /// </summary>
        internal static void ForceReapply() { sig = -1; dirtyPass = true; }

        /// <summary>
        /// Clears the saved layers that belong to a card when that card is removed.
        /// </summary>
        internal static void PruneOrphanFlags(string id)
        {
            try
            {
                // keyed to the removed card only
                if (id == "crown_weight") { HexState.Bases["crownL"] = 0; HexState.Bases.Remove("crownK"); Plugin.Log.LogInfo("crown removed: layers reset to 0"); }
                else if (id == "wizard_hat") { HexState.Bases["wiz"] = 0; HexState.Bases["wizP"] = 0; Plugin.Log.LogInfo("wizard hat removed: +100% reset"); }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Clears the crown and wizard layers of every card that is no longer owned.
        /// </summary>
        internal static void PruneAllOrphans()
        {
            try
            {
                if (!HexState.Owned.Contains("crown_weight")) { HexState.Bases["crownL"] = 0; HexState.Bases.Remove("crownK"); }
                if (!HexState.Owned.Contains("wizard_hat")) { HexState.Bases["wiz"] = 0; HexState.Bases["wizP"] = 0; }
            }
            catch (Exception) { }
        }
        // a death halves the crown layers and the kill progress
        internal static void OnMechaKill(Mecha m)
        {
            try
            {
                int layers = HexNew.CrownLayers(); if (layers <= 0) return;
                int half = layers / 2;
                HexState.Bases["crownL"] = half;
                HexState.Bases["crownK"] = half * 1000.0;
                HexState.Save();
                if (m != null) ApplyAll(m);
                Plugin.Log.LogInfo("crown: died, layers " + layers + " -> " + half);
            }
            catch (Exception) { }
        }

        // kill buff restore, on/cooldown fields only
        private static bool kbLoaded = false;
        private static double ammoBonusCache = 0;
        private static double buffEnd = 0, nextBuffAllowed = 0;

        private static bool laserApplied = false;
        private static bool ammoWasOn = false;

        /// <summary>
        /// Amount set on a vein when it is refilled.
        /// </summary>
        private const int VEIN_TOPUP = 10000000;

        // depleted boosted veins are topped up below this amount, untouched above it
        private const int VEIN_REFILL_BELOW = 200000;
        /// <summary>
        /// Upper limit for the ground and space fleet counts.
        /// </summary>
        private const int CapSlots = 8;
        private static double hpFrac = 0, shFrac = 0;
        private static int appliedFleet = 0;
        private static bool convKinetic = false, convBlast = false;
        /// <summary>
        /// Plain sum of all mods of a kind over the owned cards, with no wizard scaling and no
        /// HardOff check; a card listed twice counts twice and unknown ids are skipped.
        /// </summary>
        internal static double SumRaw(HexKind k)
        {
            double s = 0;
            foreach (string id in HexState.Owned)
            {
                HexDef d = Catalog.Get(id);
                if (d == null) continue;
                foreach (var kv in d.Mods) if (kv.Key == k) s += kv.Value;
            }
            return s;
        }

        /// <summary>
        /// Card sum as the effects use it: 0 under HardOff, and for every kind but the three count
        /// kinds multiplied by WizMul when it is above 1, e.g. 0.2 becomes 0.4 at WizMul 2.
        /// </summary>
        internal static double Sum(HexKind k)
        {
            if (HardOff) return 0;
            double s = SumRaw(k);
            if (k == HexKind.GrantMatrices || k == HexKind.SlotAdd || k == HexKind.RerollAllPrism) return s;
            double wz = HexNew.WizMul();
            if (wz > 1) s *= wz;
            return s;
        }

        /// <summary>
        /// Ten slots plus the rounded slot cards, and never fewer than the cards already owned.
        /// </summary>
        internal static int Slots()
        {
            int b = 10;
            int s = b + (int)Math.Round(Sum(HexKind.SlotAdd));
            if (HexState.Owned != null && HexState.Owned.Count > s) s = HexState.Owned.Count;
            return s;
        }

        /// <summary>
        /// True for any non-zero sum, negative sums included.
        /// </summary>
        internal static bool Has(HexKind k) { return Sum(k) != 0; }

        /// <summary>
        /// hp multiplier as (1 + HpPct) times the quest bonus times the crown multiplier, e.g. 1.5
        /// * 1.35 * 1.1 = 2.2275.
        /// </summary>
        internal static double HpMulTotal()
        {
            double aq = (HexState.QuestDone && Sum(HexKind.KillQuest) > 0) ? (1 + Sum(HexKind.AllStatsPct)) : 1.0;
            aq *= HexNew.CrownStatMul();
            return (1.0 + Sum(HexKind.HpPct)) * aq;
        }
        internal static double KillHpBonus()
        {
            if (Sum(HexKind.KillHp) <= 0) return 0;
            return BGet("killHp", 0);
        }

        // one-step layer, the clean base is kept and cards only rescale and add on top
        private static void ApplyHpLayer(Mecha m)
        {
            double live = m.hpMax;
            double clean;
            // Without a stored clean base the clean value is derived from the legacy flat and
            // multiplier keys, or from the live field when those are missing.
            if (!HexState.Bases.ContainsKey("hp#c"))
            {
                double f = BGet("hp#f", -1), lm = BGet("hp#m", -1);
                clean = (f >= 0 && lm > 0.01) ? (live - f) / lm : live;
            }
            else
            {
                double w = BGet("hp#w", -1);
                // The stored clean base is trusted only while the live field still holds this
                // code's last write; any other value means the game changed hpMax and that value
                // becomes the new clean base.
                clean = (w >= 0 && Math.Abs(live - w) < 0.5) ? BGet("hp#c", live) : live;
            }
            // The clean base and the target are both kept at 1000 or more.
            if (clean < 1000) clean = 1000;
            double hpScale = HpScale(m);
            int upgrade = UpgradeAppliedFor(m, clean);
            double baseApplied = (clean + upgrade) * hpScale;
            double targetApplied = baseApplied * HpMulTotal() + Sum(HexKind.HpFlat) + KillHpBonus();
            // The target is kept at 2e9, below the int limit of the fields it is written to.
            if (targetApplied > 2e9) targetApplied = 2e9;
            if (targetApplied < 1000) targetApplied = 1000;
            int g = HpMaxFieldFor(m, targetApplied, hpScale);
            // The legacy flat and multiplier keys are set to 0 and 1 so later calls no longer
            // derive from them.
            BSet("hp#c", clean); BSet("hp#w", g); BSet("hp#f", 0); BSet("hp#m", 1);
            HpStallGuard(m, g, clean);
            HpRatioGuard(m);
            int oldMax = m.hpMax, oldApplied = m.hpMaxApplied;
            if (g != oldMax)
            {
                m.hpMax = g;
                int appliedNow = m.hpMaxApplied;
                int deltaApplied = appliedNow - oldApplied;
                // When the applied max grows, current hp grows by the same amount, capped at the
                // new max, so a bigger pool does not look like damage.
                if (deltaApplied > 0 && m.hp > 0) { long nhp = (long)m.hp + deltaApplied; if (nhp > appliedNow) nhp = appliedNow; m.hp = (int)nhp; }
            }
            int capNow = m.hpMaxApplied;
            // hp is always clamped into 0 to the applied max after the write.
            if (capNow > 0 && m.hp > capNow) m.hp = capNow;
            if (m.hp < 0) m.hp = 0;
            // Logged only when the written field value changes.
            if (g != lastHpWritten)
            {
                lastHpWritten = g;
                Plugin.Log.LogInfo("hp layer: clean=" + Math.Round(clean) + " mul=" + HpMulTotal().ToString("0.###") + " flat=" + Math.Round(Sum(HexKind.HpFlat)) + " kill=" + Math.Round(KillHpBonus()) + " -> hpMax=" + g + " applied=" + m.hpMaxApplied + " hp=" + m.hp + " scale=" + hpScale.ToString("0.###") + " targetApplied=" + Math.Round(targetApplied));
            }
        }

        // game-wide hp scale applied on top of the field
        internal static double HpScale(Mecha m)
        {
            double v = 1.0;
            try { if (m != null && m.history != null) v = m.history.globalHPScale; } catch (Exception) { }
            if (v < 0.001) v = 1.0;
            return v;
        }

        // share of the upgrade bonus the game applies for a given field value
        private static int UpgradeAppliedFor(Mecha m, double fieldHpMax)
        {
            if (m == null) return 0;
            double frac = fieldHpMax / 150000.0;
            if (frac > 1) frac = 1;
            if (frac < 0) frac = 0;
            return (int)(m.hpMaxUpgrade * frac + 0.5);
        }

        // solves for the hpMax field that yields the wanted applied max
        private static int HpMaxFieldFor(Mecha m, double targetApplied, double hpScale)
        {
            double want = targetApplied / hpScale;
            double field = want;
            for (int i = 0; i < 4; i++)
            {
                double next = want - UpgradeAppliedFor(m, field);
                if (next < 1000) next = 1000;
                if (Math.Abs(next - field) < 0.5) { field = next; break; }
                field = next;
            }
            int r = (int)Math.Round(field);
            if (r < 1000) r = 1000;
            return r;
        }

        /// <summary>
        /// Runs two checks: an hpMax field above 100,000,000 is rebuilt from the clean base and
        /// capped there; then hp that stays at one value below the cap for 4 seconds is logged and
        /// the regen values are repaired.
        /// </summary>
        private static void HpStallGuard(Mecha m, int tgt, double clean)
        {
            int cap = m.hpMaxApplied;
            if (cap <= 0) return;
            if (m.hpMax > 100000000)
            {
                double sc = HpScale(m);
                double want = (clean + UpgradeAppliedFor(m, clean)) * sc * HpMulTotal() + Sum(HexKind.HpFlat) + KillHpBonus();
                if (want > 2e9) want = 2e9;
                if (want < 1000) want = 1000;
                int reset = HpMaxFieldFor(m, want, sc);
                if (reset > 100000000) reset = 100000000;
                Plugin.Log.LogWarning("hp max exploded (" + m.hpMax + "), reset to " + reset + " (clean=" + Math.Round(clean) + ")");
                m.hpMax = reset;
                BSet("hp#w", reset);
                int capNow = m.hpMaxApplied;
                if (capNow > 0 && m.hp > capNow) m.hp = capNow;
            }
            // Full or zero hp stops the timer, and any change in hp starts it again.
            if (m.hp <= 0 || m.hp >= cap) { hpStallLast = -1; hpStallSince = -1; }
            else if (m.hp != hpStallLast) { hpStallLast = m.hp; hpStallSince = Time.time; }
            else if (hpStallSince < 0) hpStallSince = Time.time;
            else
            {
                double stalled = Time.time - hpStallSince;
                // Less than 4 seconds at one value is not treated as a stall.
                if (stalled < 4) return;
                if (Time.time - hpStallLogAt > 10)
                {
                    hpStallLogAt = Time.time;
                    Plugin.Log.LogWarning("hp stall: hp=" + m.hp + " applied=" + cap + " hpMax=" + m.hpMax + " clean=" + Math.Round(clean) + " recover=" + m.hpRecover + " cd=" + m.hpRecoverCD + " mul=" + HpMulTotal().ToString("0.###") + " shield=" + m.energyShieldEnergy + "/" + m.energyShieldCapacity);
                }
                bool repaired = false;
                // A regen rate of 0 or less is set to 50.
                if (m.hpRecover <= 0)
                {
                    m.hpRecover = 50;
                    repaired = true;
                    Plugin.Log.LogWarning("hp stall: hpRecover was <= 0, restored to 50");
                }
                // A cooldown still running after 12 seconds of stall is cleared.
                if (m.hpRecoverCD > 0 && stalled > 12)
                {
                    m.hpRecoverCD = 0;
                    repaired = true;
                    Plugin.Log.LogWarning("hp stall: hpRecoverCD stuck at >0 for " + Math.Round(stalled) + "s, cleared");
                }
                // After a repair the timer starts over, so the next repair waits for a new stall.
                if (repaired) { hpStallLast = -1; hpStallSince = -1; }
            }
        }

        /// <summary>
        /// On the first call hp below 5% of the applied max (hp * 20 &lt; cap) is filled to the
        /// max; later, when the max grows, hp is raised to keep the old ratio, e.g. 500 of 1000
        /// becomes 1000 of 2000, and it is never lowered.
        /// </summary>
        private static void HpRatioGuard(Mecha m)
        {
            int cap = m.hpMaxApplied;
            if (cap <= 0) return;
            int hp = m.hp;
            if (hpPrevApplied <= 0)
            {
                if (hp > 0 && hp * 20L < cap)
                {
                    Plugin.Log.LogInfo("hp resync on load: hp=" + hp + " applied=" + cap + " -> " + cap);
                    m.hp = cap;
                    hp = cap;
                }
                hpPrevApplied = cap;
                hpPrevHp = hp;
            }
            else
            {
                if (cap > hpPrevApplied && hp > 0 && hpPrevHp > 0)
                {
                    long scaled = (long)hpPrevHp * cap / hpPrevApplied;
                    if (scaled > cap) scaled = cap;
                    // hp within one point of the scaled value is left as it is.
                    if (hp < scaled - 1)
                    {
                        if (Time.time - hpGrowLogAt > 10)
                        {
                            hpGrowLogAt = Time.time;
                            Plugin.Log.LogInfo("hp pool grew: applied " + hpPrevApplied + " -> " + cap + ", hp " + hp + " -> " + scaled);
                        }
                        m.hp = (int)scaled;
                        hp = m.hp;
                    }
                }
                hpPrevApplied = cap;
                hpPrevHp = hp;
            }
        }

        /// <summary>
        /// Reapplies the hp layer after the game recalculated hpMax, so the clean base picks up the
        /// new value.
        /// </summary>
        internal static void RestoreHpAfterEditor()
        {
            Mecha m = GameMain.mainPlayer != null ? GameMain.mainPlayer.mecha : null;
            if (m == null) return;
            ApplyHpLayer(m);
            Plugin.Log.LogDebug("mecha editor recalculated hpMax; hex layers re-applied -> " + m.hpMax);
        }

        /// <summary>
        /// Applied max when positive, otherwise the raw field; 0 for a null mecha.
        /// </summary>
        internal static int HpCap(Mecha m)
        {
            if (m == null) return 0;
            int ap = m.hpMaxApplied;
            return ap > 0 ? ap : m.hpMax;
        }

        // re-derives the cached laser baselines from the boosted values after a tech upgrade
        internal static void RebaseLaserOnTech()
        {
            if (Sum(HexKind.LaserBoost) <= 0) return;
            if (!HexState.Bases.ContainsKey("laserOn")) return;
            Mecha m = GameMain.mainPlayer != null ? GameMain.mainPlayer.mecha : null;
            if (m == null) return;
            double wz = HexNew.WizMul(); double base10 = 1.0 + 10.0 * wz; double base5 = 1.0 + 5.0 * wz;
            int c = (int)Math.Round(base10);
            BSet("laserB_dL", m.laserLocalDamage / base10); BSet("laserB_dS", m.laserSpaceDamage / base10);
            BSet("laserB_rL", m.laserLocalAttackRange / base5); BSet("laserB_rS", m.laserSpaceAttackRange / base5);
            BSet("laserB_iL", m.laserLocalInterval * c); BSet("laserB_iS", m.laserSpaceInterval * c);
        }

        /// <summary>
        /// Progress line shown for a card id; ids with no progress, and any exception, give null.
        /// </summary>
        internal static string ProgressText(string id)
        {
            try
            {
                switch (id)
                {
                    case "kill_hp": return "已叠加：机甲耐久上限 +" + (long)Math.Round(KillHpBonus());
                    case "crown_weight":
                        // Crown progress is counted in thousands per layer, and the remainder is
                        // the progress toward the next layer.
                        int cl = HexNew.CrownLayers(); double ck = HexNew.CrownKillProgress(); double rem = ck % 1000;
                        return "当前 " + cl + " 层：全属性 +" + ((HexNew.CrownStatMul() - 1) * 100).ToString("0.#") + "% · 移速 -" + ((1 - HexNew.CrownSpeedMul()) * 100).ToString("0.#") + "%（下一层 " + (long)Math.Round(rem) + "/1000）";
                    case "wicked":
                        // Ammo damage bonus is 0.1% per bullet used, doubled with any stack boost
                        // card.
                        double bul = HexNew.AmmoUsed(); double amp = 0.1 * bul * (Sum(HexKind.StackBoost) > 0 ? 2 : 1);
                        return "已使用 " + (long)Math.Round(bul) + " 发弹药：对应武器伤害 +" + amp.ToString("0.##") + "%";
                    case "wizard_hat": return HexNew.WizardDone() ? "任务已完成：所有海克斯数值效果 +100%" : "任务进度：" + FmtCount((long)Math.Round(HexNew.WizardProgress())) + " / " + FmtCount(1000000000) + " 矩阵";
                    case "kill_quest": return HexState.QuestDone ? "任务已完成：全属性 +" + (Sum(HexKind.AllStatsPct) * 100).ToString("0.#") + "%" : ("任务进度：" + HexState.KillProgress + " / " + (long)SumRaw(HexKind.KillQuest) + " 击杀");
                    default: return null;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Counts of 100,000,000 or more and of 10,000 or more are divided by that amount and shown
        /// with up to two decimals and the matching unit, e.g. 123456 shows 12.35 with the
        /// ten-thousand unit.
        /// </summary>
        private static string FmtCount(long v)
        {
            if (v >= 100000000) return (v / 100000000.0).ToString("0.##") + "亿";
            if (v >= 10000) return (v / 10000.0).ToString("0.##") + "万";
            return v.ToString();
        }

        /// <summary>
        /// Runs the one-time effect of a card when it is first acquired; the id is added to
        /// OnceDone and saved before the effect runs, so a failing effect is not repeated.
        /// </summary>
        internal static void OnAcquire(string id)
        {
            HexDef d = Catalog.Get(id);
            if (d == null || !d.Once || HexState.OnceDone.Contains(id)) return;
            HexState.OnceDone.Add(id); HexState.Save();
            try
            {
                if (d.Id == "grant_matrix") GrantMatrices((int)Sum(HexKind.GrantMatrices));
                else if (d.Id == "pandora") RerollPrism();
                else if (d.Id == "crown_me") GrantRandomPrism();
            }
            catch (Exception ex) { Plugin.Log.LogWarning("acquire " + id + ": " + ex.Message); }
        }

        /// <summary>
        /// Picks one random prismatic card that is not owned, excluding this card and goliath when
        /// the Mms flag is off, adds it and runs its own acquire step.
        /// </summary>
        private static void GrantRandomPrism()
        {
            List<string> pool = new List<string>();
            foreach (HexDef p in Catalog.All)
            {
                if (p.R != Rarity.Prism) continue;
                if (p.Id == "crown_me") continue;
                if (p.Id == "goliath" && !Compat.Mms) continue;
                if (HexState.Owned.Contains(p.Id)) continue;
                pool.Add(p.Id);
            }
            if (pool.Count == 0) return;
            string pick = pool[rng.Next(pool.Count)];
            if (HexState.Owned.Contains(pick)) return;
            HexState.Owned.Add(pick); HexState.Save();
            Plugin.Log.LogInfo("crown me: granted prism " + pick);
            OnAcquire(pick);
        }

        /// <summary>
        /// Gives each unlocked item whose name contains the matrix word up to each units, retrying
        /// while the package keeps accepting and at most 200 times; ok counts items that received
        /// at least one unit.
        /// </summary>
        private static void GrantMatrices(int each)
        {
            List<int> ids = new List<int>();
            foreach (ItemProto p in LDB.items.dataArray)
            {
                if (p == null || p.name == null) continue;
                if (p.name.Contains("矩阵") || p.name.Contains("Matrix")) ids.Add(p.ID);
            }
            int ok = 0;
            foreach (int item in ids)
            {
                if (item <= 0) continue;
                try
                {
                    if (!GameMain.history.ItemUnlocked(item)) continue;
                    int left = each, guard = 0;
                    while (left > 0 && guard++ < 200)
                    {
                        int stored = GameMain.mainPlayer.package.AddItem(item, left, 0, out int inc, false);
                        if (stored <= 0) break;
                        left -= stored;
                    }
                    if (left < each) ok++;
                    Plugin.Log.LogInfo("granted " + item + ", left=" + left);
                }
                catch (Exception ex) { Plugin.Log.LogWarning("grant " + item + ": " + ex.Message); }
            }
            Plugin.Log.LogInfo("granted " + each + " x" + ok + " matrices");
        }

        /// <summary>
        /// Item id by exact name, then by the English name from EnglishName; 0 when neither is
        /// found.
        /// </summary>
        private static int ItemId(string name)
        {
            try
            {
                ItemProto[] arr = LDB.items.dataArray;
                foreach (ItemProto p in arr) if (p != null && p.name == name) return p.ID;
                string en = EnglishName(name);
                if (en != null) { foreach (ItemProto p in arr) if (p != null && p.name == en) return p.ID; }
            }
            catch (Exception) { }
            return 0;
        }

        /// <summary>
        /// Maps two fixed item names to English; any other name gives null.
        /// </summary>
        internal static string EnglishName(string cn)
        {
            if (cn == "宇宙矩阵") return "Universe Matrix";
            if (cn == "机甲核心") return "Mecha Core";
            return null;
        }

        // pandora hex: replace every owned hex with a random prismatic one, once, on acquire
        private static void RerollPrism()
        {
            Random r = new Random();
            List<HexDef> prisms = new List<HexDef>(Catalog.Pool(Rarity.Prism));
            if (!Compat.Mms) prisms.RemoveAll(delegate (HexDef d) { return d != null && d.Id == "goliath"; });
            if (prisms.Count == 0) return;
            // Fisher-Yates shuffle, so every order of the prism list is equally likely.
            for (int i = prisms.Count - 1; i > 0; i--)
            {
                int j = r.Next(i + 1);
                HexDef t = prisms[i]; prisms[i] = prisms[j]; prisms[j] = t;
            }
            List<string> targets = new List<string>();
            foreach (string id in HexState.Owned) if (!targets.Contains(id)) targets.Add(id);
            int slots = targets.Count;

            if (slots > prisms.Count) Plugin.Log.LogWarning("pandora: " + slots + " slots but only " + prisms.Count + " prismatic hexes, filling the rest from other rarities to avoid duplicates");
            List<string> picks = new List<string>();
            for (int pi = 0; pi < slots && pi < prisms.Count; pi++) picks.Add(prisms[pi].Id);
            if (slots > prisms.Count)
            {
                HashSet<string> used = new HashSet<string>(picks);
                List<string> extra = new List<string>();
                foreach (HexDef d in Catalog.All)
                {
                    if (d == null || used.Contains(d.Id)) continue;
                    if (d.Id == "goliath" && !Compat.Mms) continue;
                    extra.Add(d.Id);
                }
                for (int q = 0; q < extra.Count && picks.Count < slots; q++) if (used.Add(extra[q])) picks.Add(extra[q]);
                for (int q = 0; picks.Count < slots; q++) picks.Add(prisms[q % prisms.Count].Id);
            }
            // The new set replaces the old and the caches are cleared before the acquire steps, so
            // those steps see the new cards.
            HexState.Owned.Clear();
            HexState.Owned.AddRange(picks);
            Invalidate();
            string[] snapshot = HexState.Owned.ToArray();
            // Iterates a copy because an acquire step such as the random prism grant adds to
            // Owned.
            foreach (string newId in snapshot) OnAcquire(newId);
            PruneAllOrphans();
            HexState.Save();
            Plugin.Log.LogInfo("pandora: rerolled " + slots + " hexes to prismatic, distinct=" + (prisms.Count >= slots ? slots : prisms.Count));
        }

        /// <summary>
        /// Rebuilds the four damage type scales from their stored bases: moves converted damage
        /// between types, multiplies everything by the card factors and doubles one type chosen by
        /// HexNew.FateIndex.
        /// </summary>
        internal static void ApplyDamageScales()
        {
            if (GameMain.history == null) return;
            GameHistoryData h = GameMain.history;
            double dmgMul = 1.0 + Sum(HexKind.WeaponDmgPct);
            double cr = Sum(HexKind.CritDmg);
            if (cr <= 0 && Sum(HexKind.CritEffectDouble) > 0) cr = 1.0;
            // Expected crit value folded into the multiplier, e.g. chance 0.3 and crit damage 1
            // give x1.3; holding only the double card counts as crit damage 1.
            if (cr > 0) dmgMul *= (1.0 + CritChanceRaw() * cr * (1.0 + Sum(HexKind.CritEffectDouble)));
            if (HexState.QuestDone && Sum(HexKind.KillQuest) > 0) dmgMul *= (1 + Sum(HexKind.AllStatsPct));
            if (buffOn) dmgMul *= (1 + Sum(HexKind.KillBuff));
            dmgMul *= (1.0 + HexNew.AmmoBonus());
            dmgMul *= HexNew.CrownStatMul();
            // Right after migration the live values are stored as the last writes, so DmgBase does
            // not read them as outside changes.
            if (dmgSeed)
            {
                BSet("dmgK_w", h.kineticDamageScale); BSet("dmgE_w", h.energyDamageScale);
                BSet("dmgB_w", h.blastDamageScale); BSet("dmgM_w", h.magneticDamageScale);
                dmgSeed = false; HexState.Save();
            }
            // When the bases were missing, they are recovered once by dividing the live values by
            // the current multiplier.
            if (dmgInvert)
            {
                dmgInvert = false;
                if (dmgMul > 0)
                {
                    BSet("dmgK", h.kineticDamageScale / dmgMul); BSet("dmgE", h.energyDamageScale / dmgMul);
                    BSet("dmgB", h.blastDamageScale / dmgMul); BSet("dmgM", h.magneticDamageScale / dmgMul);
                    BSet("dmgK_w", h.kineticDamageScale); BSet("dmgE_w", h.energyDamageScale);
                    BSet("dmgB_w", h.blastDamageScale); BSet("dmgM_w", h.magneticDamageScale);
                    Plugin.Log.LogInfo("damage baseline recovered from 0.9.19 wipe (divided by " + dmgMul.ToString("0.###") + ")");
                }
            }
            double dk0 = DmgBase("dmgK", h.kineticDamageScale), de0 = DmgBase("dmgE", h.energyDamageScale);
            double db0 = DmgBase("dmgB", h.blastDamageScale), dm0 = DmgBase("dmgM", h.magneticDamageScale);
            bool wantK = Sum(HexKind.KineticToBlast) > 0, wantE = Sum(HexKind.BlastToEnergy) > 0;
            double k2b = BGet("k2b", 0), b2e = BGet("b2e", 0);
            // Kinetic base moves into blast and the moved amount is kept in "k2b" so removing the
            // card moves it back, e.g. kinetic 1 and blast 1 become 0 and 2.
            if (wantK) { k2b = dk0 > 0 ? dk0 : 0; db0 += k2b; dk0 = 0; }
            else if (k2b > 0) { dk0 += k2b; db0 -= k2b; k2b = 0; if (db0 < 0) db0 = 0; }
            // Runs after the kinetic step, so blast that already includes converted kinetic damage
            // moves into energy as a whole, kept in "b2e".
            if (wantE) { b2e = db0 > 0 ? db0 : 0; de0 += b2e; db0 = 0; }
            else if (b2e > 0) { db0 += b2e; de0 -= b2e; b2e = 0; if (de0 < 0) de0 = 0; }
            BSet("k2b", k2b); BSet("b2e", b2e);
            double dk = dk0 * dmgMul, de = de0 * dmgMul;
            double db = db0 * dmgMul, dm = dm0 * dmgMul;
            int target = HexNew.FateIndex();
            // FateIndex 0 to 3 doubles kinetic, energy, blast or magnetic; any other value doubles
            // none.
            if (target == 0) dk *= 2.0; else if (target == 1) de *= 2.0; else if (target == 2) db *= 2.0; else if (target == 3) dm *= 2.0;
            h.kineticDamageScale = (float)dk; h.energyDamageScale = (float)de;
            h.blastDamageScale = (float)db; h.magneticDamageScale = (float)dm;
            // Written values are stored so the next DmgBase can see outside changes.
            BSet("dmgK_w", dk); BSet("dmgE_w", de); BSet("dmgB_w", db); BSet("dmgM_w", dm);
        }
        /// <summary>
        /// Changes a mecha field by reflection: an int field becomes cur + v when adding or cur * v
        /// otherwise; a float field is multiplied by v and left unchanged when adding. Unknown
        /// names are warned about once.
        /// </summary>
        private static void ApplyMechaField(Mecha m, string name, double v, bool add)
        {
            try
            {
                FieldInfo f = typeof(Mecha).GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f == null) { if (loggedMissing.Add(name)) Plugin.Log.LogWarning("mecha field not found: " + name); return; }
                if (f.FieldType == typeof(int)) f.SetValue(m, (int)((int)f.GetValue(m) + (add ? v : ((int)f.GetValue(m)) * (v - 1))));
                else if (f.FieldType == typeof(float)) f.SetValue(m, (float)((float)f.GetValue(m) * (add ? 1.0 : v)));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Multiplies all eight weapon range fields by factor; callers pass new / old so repeated
        /// calls do not compound.
        /// </summary>
        private static void ApplyMechaRange(Mecha m, double factor)
        {
            string[] rs = { "bulletLocalAttackRange","bulletSpaceAttackRange","cannonLocalAttackRange","cannonSpaceAttackRange","missileLocalAttackRange","missileSpaceAttackRange","plasmaLocalAttackRange","plasmaSpaceAttackRange" };
            foreach (string n in rs) ApplyMechaField(m, n, factor, false);
        }
        /// <summary>
        /// Stored damage base for a type, with any change made by others since the last write added
        /// to it, e.g. base 1.0, last write 2.0, live 2.5 gives base 1.5.
        /// </summary>
        private static double DmgBase(string key, double cur)
        {
            double b = BaseOf(key, cur);
            // an outside change to the live value since our last write is folded into the base
            double lastW = BGet(key + "_w", b), go = cur - lastW;
            if (Math.Abs(go) > 0.0001) { b += go; BSet(key, b); }
            return b;
        }

        /// <summary>
        /// Stored base, or the live value stored and saved on the first read.
        /// </summary>
        private static double BaseOf(string key, double cur)
        {
            double b;
            if (HexState.Bases.TryGetValue(key, out b)) return b;
            HexState.Bases[key] = cur; HexState.Save();
            return cur;
        }

        /// <summary>
        /// Soft reset after a card change: forces ApplyAll, the throttled passes, a cache refresh
        /// and a fresh laser check.
        /// </summary>
        internal static void Invalidate()
        {
            sig = -1;
            laserApplied = false;
            lastRegen = -1;
            dirtyPass = true;
            cacheValid = false;
        }

        /// <summary>
        /// Full reset: also drops all tracking of written values, snapshots, kill and warper
        /// baselines, regen leftovers and the kill buff timers, so the next frames rebuild them
        /// from the live game.
        /// </summary>
        internal static void InvalidateHard()
        {
            pcWrote.Clear();
            genWrote.Clear();
            seenProduced = new System.Runtime.CompilerServices.ConditionalWeakTable<int[], SeenProd>();
            sig = -1;
            laserApplied = false;
            lastRegen = -1;
            cacheValid = false;
            lastKills = -1;
            lastWarper.Clear();
            hpFrac = 0;
            shFrac = 0;
            buffOn = false;
            buffEnd = 0;
            nextBuffAllowed = 0;
            kbLoaded = false;
            ammoWasOn = false;
            convKinetic = false;
            convBlast = false;
            dirtyPass = true;
            HexNew.Reset();
        }

        internal static bool LaserBoostOn { get { return Sum(HexKind.LaserBoost) > 0; } }

        // right click starts the kill buff: 120s active, 600s cooldown
        internal static void CheckHotkey()
        {
            try
            {
                if (GameMain.data == null || GameMain.mainPlayer == null) return;
                if (Sum(HexKind.KillBuff) <= 0) return;
                double now = GameMain.gameTime;
                if (Input.GetMouseButtonDown(1))
                {
                    // A press during the cooldown only logs the remaining time.
                    if (now < nextBuffAllowed)
                    {
                        Plugin.Log.LogInfo("kill buff on cooldown: " + (int)(nextBuffAllowed - now) + "s");
                        return;
                    }
                    buffEnd = now + 120;
                    nextBuffAllowed = now + 600;
                    KbStore();
                    ApplyKillBuff(true);
                    Plugin.Log.LogInfo("kill buff activated (120s), next at +600s");
                }
                if (buffEnd > 0 && now > buffEnd && buffOn)
                {
                    ApplyKillBuff(false);
                    buffEnd = 0;
                    KbStore();
                }
                if (buffOn && buffEnd > 0 && now > buffEnd)
                {
                    ApplyKillBuff(false);
                    buffEnd = 0;
                    KbStore();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Time until the buff can be started again, not time the buff stays on; 0 when ready or
        /// without the card.
        /// </summary>
        internal static double KillBuffRemain()
        {
            try
            {
                if (Sum(HexKind.KillBuff) <= 0) return 0;
                double now = GameMain.gameTime;
                if (now >= nextBuffAllowed) return 0;
                return nextBuffAllowed - now;
            }
            catch (Exception) { return 0; }
        }

        internal static double KillBuffCooldownTotal() { return 600; }

        internal static bool KillBuffActive() { return buffOn; }

        /// <summary>
        /// Saves the end and next-allowed times so ApplyAll can restore a running buff after a
        /// load.
        /// </summary>
        private static void KbStore()
        {
            BSet("kbEnd", buffEnd);
            BSet("kbNext", nextBuffAllowed);
            HexState.Save();
        }

        /// <summary>
        /// Does nothing when the state is unchanged; otherwise stores it and rewrites the damage
        /// scales, which read buffOn.
        /// </summary>
        private static void ApplyKillBuff(bool on)
        {
            if (GameMain.history == null) return;
            if (on == buffOn) return;
            buffOn = on;
            ApplyDamageScales();
            HexState.Save();
            Plugin.Log.LogInfo("kill buff " + (on ? "on" : "off"));
        }

        /// <summary>
        /// Full reapply after a card change, covering hp, shield, movement, core energy, damage,
        /// drone ratios, stars, weapon fields, laser, fleet and the HexNew effects, ending with a
        /// cache refresh.
        /// </summary>
        internal static void ApplyAll(Mecha m)
        {
            // The first call restores the saved kill buff times and turns the buff on if its end
            // time is still ahead.
            if (!kbLoaded)
            {
                kbLoaded = true;
                buffEnd = BGet("kbEnd", 0);
                nextBuffAllowed = BGet("kbNext", 0);
                if (buffEnd > GameMain.gameTime) ApplyKillBuff(true);
            }
            cacheValid = false;
            // A legacy hp base is turned into the flat hp key that ApplyHpLayer reads, then
            // removed so this runs once.
            double legacyHp = BGet("hpLegacyBase", -1);
            if (legacyHp >= 0)
            {
                double flat = m.hpMax - legacyHp;
                BSet("hp#f", flat > 0 ? flat : 0);
                HexState.Bases.Remove("hpLegacyBase");
            }
            double allMul = (HexState.QuestDone && Sum(HexKind.KillQuest) > 0) ? (1 + Sum(HexKind.AllStatsPct)) : 1.0;
            allMul *= HexNew.CrownStatMul();
            // Movement also takes the crown and temporary speed multipliers on top of the stat
            // multiplier.
            double moveMul = allMul * HexNew.CrownSpeedMul() * HexNew.TempSpeedMul();
            ApplyHpLayer(m);

            int escape = (int)HexNew.EscapeShieldBonus();
            int shield;
            // Three shield cases: shield from hp is held, it was just removed (shOn still set), or
            // neither.
            if (Sum(HexKind.ShieldFromHp) > 0) shield = ShieldFromHpTarget(m);
            else if (BGet("shOn", 0) > 0)
            {
                double sm = 1.0 + Sum(HexKind.ShieldPct);
                // On removal the held base times the shield card gives the capacity, and the layer
                // keys are reset so later calls use the normal layer path.
                shield = (int)Math.Round(BGet("shBase", 0) * sm) + escape;
                HexState.Bases["shield#f"] = 0;
                HexState.Bases["shield#m"] = sm;
                HexState.Bases["shOn"] = 0;
                HexState.Bases["shHeld"] = 0;
            }
            else shield = (int)Math.Round(Layer("shield", m.energyShieldCapacity - escape, 0, (1.0 + Sum(HexKind.ShieldPct)) * allMul)) + escape;
            if (shield < 0) shield = 0;
            // Capacity is only written when it differs by more than 1.
            if (Math.Abs(m.energyShieldCapacity - shield) > 1) m.energyShieldCapacity = shield;
            if (Sum(HexKind.ShieldFromHp) > 0 && m.energyShieldEnergy < m.energyShieldCapacity) m.energyShieldEnergy = m.energyShieldCapacity;
            if (m.energyShieldEnergy > m.energyShieldCapacity) m.energyShieldEnergy = m.energyShieldCapacity;

            // Movement speeds go through Layer, so the previous multiplier is divided out before
            // the new one is applied.
            m.walkSpeed = (float)Layer("walk", m.walkSpeed, 0, (1.0 + Sum(HexKind.WalkPct)) * moveMul);
            m.jumpSpeed = (float)Layer("jump", m.jumpSpeed, 0, (1.0 + Sum(HexKind.JumpPct)) * moveMul);
            m.maxSailSpeed = (float)Layer("sail", m.maxSailSpeed, 0, (1.0 + Sum(HexKind.SailPct)) * moveMul);
            m.maxWarpSpeed = (float)Layer("warp", m.maxWarpSpeed, 0, (1.0 + Sum(HexKind.WarpPct)) * moveMul);

            if (BGet("questCore", 0) > 0 && BGet("coreMig", 0) <= 0)
            {
                BSet("coreMig", 1);
                if (!HexState.Bases.ContainsKey("core")) BSet("core", m.coreEnergyCap / 1.25);
            }
            // Core energy takes only the stat multiplier.
            m.coreEnergyCap = Layer("core", m.coreEnergyCap, 0, allMul);

            ApplyDamageScales();
            // Drone and ship ratios are multiplied by the change since the last apply, through
            // ApplyHistory.
            ApplyHistory(HexKind.DroneDmgPct, (1.0 + Sum(HexKind.DroneDmgPct)) * allMul, delegate(GameHistoryData h, double v)
            {
                float r = (float)v;
                h.combatDroneDamageRatio *= r;
                h.combatShipDamageRatio *= r;
            });
            ApplyHistory(HexKind.DroneRofPct, (1.0 + Sum(HexKind.DroneRofPct)) * allMul, delegate(GameHistoryData h, double v)
            {
                float r = (float)v;
                h.combatDroneROFRatio *= r;
                h.combatShipROFRatio *= r;
            });
            ApplyHistory(HexKind.DroneDurPct, (1.0 + Sum(HexKind.DroneDurPct)) * allMul, delegate(GameHistoryData h, double v)
            {
                float r = (float)v;
                h.combatDroneDurabilityRatio *= r;
                h.combatShipDurabilityRatio *= r;
            });
            ApplyStars();

            double rof = 1.0 + Sum(HexKind.AmmoRofPct);
            if (rof < 0.1) rof = 0.1;
            int muzzle = (int)Math.Round(Sum(HexKind.MuzzleAdd));
            if (muzzle < 0) muzzle = 0;
            HexNew.CraftMuzzlePass(muzzle);
            // ROF fields are layered with the ROF multiplier, which never goes below 0.1.
            SetMechaIntLayer(m, "bulletROF", "rof_bulletROF", 0, rof, 1);
            foreach (string n in new[] { "cannonROF", "plasmaROF", "missileROF" }) SetMechaIntLayer(m, n, "rof_" + n, 0, rof, 1);
            // Muzzle counts and bullet damage are layered with multiplier 1, which divides any
            // stored multiplier out of the live value.
            SetMechaIntLayer(m, "bulletMuzzleCount", "muz_bullet", 0, 1, 1);
            foreach (string n in new[] { "cannonMuzzleCount", "plasmaMuzzleCount", "missileMuzzleCount" }) SetMechaIntLayer(m, n, "muz_" + n, 0, 1, 1);
            SetMechaFloatLayer(m, "bulletDamageScale", "dmg_bullet", 1);

            bool ammoOn = Sum(HexKind.AmmoAll) > 0;
            // When the all-ammo card goes away, the laser and bomb toggles are switched off.
            if (!ammoOn && ammoWasOn)
            {
                m.laserActive = false;
                try
                {
                    FieldInfo bomb = typeof(Mecha).GetField("bombActive", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (bomb != null) bomb.SetValue(m, false);
                }
                catch (Exception) { }
                Plugin.Log.LogInfo("ammo all removed: laser/bomb toggles restored");
            }
            ammoWasOn = ammoOn;

            double range = 1.0 + Sum(HexKind.RangePct);
            double rangeWas;
            applied.TryGetValue(HexKind.RangePct, out rangeWas);
            if (rangeWas <= 0) rangeWas = 1;
            // Range is applied as the ratio between the new and the last applied multiplier, so
            // repeated calls do not stack.
            if (Math.Abs(range - rangeWas) > 1e-6)
            {
                ApplyMechaRange(m, range / rangeWas);
                SetApplied(HexKind.RangePct, range);
            }

            double laser = Sum(HexKind.LaserBoost);
            double lwz = laser > 0 ? HexNew.WizMul() : 1.0;
            double lDmg = 1.0 + 10.0 * lwz, lRange = 1.0 + 5.0 * lwz;
            int lIv = (int)Math.Round(lDmg);
            if (GameMain.mainPlayer != null && GameMain.mainPlayer.mecha != null)
            {
                Mecha pm = GameMain.mainPlayer.mecha;
                bool laserOn = HexState.Bases.ContainsKey("laserOn");
                // When the wizard multiplier differs from the one used to boost the laser, the
                // bases are restored and the laser keys cleared, so the block below applies the
                // new factor.
                if (laser > 0 && laserOn && Math.Abs(BGet("laserW", 1) - lwz) > 1e-9)
                {
                    pm.laserLocalDamage = (int)BGet("laserB_dL", pm.laserLocalDamage);
                    pm.laserSpaceDamage = (int)BGet("laserB_dS", pm.laserSpaceDamage);
                    pm.laserLocalAttackRange = (float)BGet("laserB_rL", pm.laserLocalAttackRange);
                    pm.laserSpaceAttackRange = (float)BGet("laserB_rS", pm.laserSpaceAttackRange);
                    pm.laserLocalInterval = (int)BGet("laserB_iL", pm.laserLocalInterval);
                    pm.laserSpaceInterval = (int)BGet("laserB_iS", pm.laserSpaceInterval);
                    RemoveBases("laser");
                    laserApplied = false;
                    Plugin.Log.LogInfo("laser boost re-applying for wizard factor " + lwz);
                }
                if (laser > 0)
                {
                    laserApplied = true;
                    if (!HexState.Bases.ContainsKey("laserOn"))
                    {
                        // Saves marked with the legacy laser flag already carry fixed x11 damage
                        // and x6 range boosts, so the bases are derived by dividing and the live
                        // values are not boosted again.
                        if (BGet("laserLegacyFix", 0) > 0)
                        {
                            BSet("laserB_dL", pm.laserLocalDamage / 11.0);
                            BSet("laserB_dS", pm.laserSpaceDamage / 11.0);
                            BSet("laserB_rL", pm.laserLocalAttackRange / 6.0);
                            BSet("laserB_rS", pm.laserSpaceAttackRange / 6.0);
                            BSet("laserB_iL", pm.laserLocalInterval * 11.0);
                            BSet("laserB_iS", pm.laserSpaceInterval * 11.0);
                            BSet("laserB_fleet", 0);
                            HexState.Bases.Remove("laserLegacyFix");
                        }
                        else
                        {
                            BSet("laserB_dL", pm.laserLocalDamage);
                            BSet("laserB_dS", pm.laserSpaceDamage);
                            BSet("laserB_rL", pm.laserLocalAttackRange);
                            BSet("laserB_rS", pm.laserSpaceAttackRange);
                            BSet("laserB_iL", pm.laserLocalInterval);
                            BSet("laserB_iS", pm.laserSpaceInterval);
                            // Bases are cached before boosting, including the ground fleet count,
                            // which is then set to 0.
                            try { if (pm.groundCombatModule != null) BSet("laserB_fleet", pm.groundCombatModule.fleetCount); } catch (Exception) { }
                            pm.laserLocalDamage = (int)(pm.laserLocalDamage * lDmg);
                            pm.laserSpaceDamage = (int)(pm.laserSpaceDamage * lDmg);
                            pm.laserLocalAttackRange *= (float)lRange;
                            pm.laserSpaceAttackRange *= (float)lRange;
                            // Intervals are divided by the rounded damage factor and kept at least
                            // 1.
                            if (pm.laserLocalInterval > 0) pm.laserLocalInterval = Math.Max(1, pm.laserLocalInterval / lIv);
                            if (pm.laserSpaceInterval > 0) pm.laserSpaceInterval = Math.Max(1, pm.laserSpaceInterval / lIv);
                            try { if (pm.groundCombatModule != null) pm.groundCombatModule.fleetCount = 0; } catch (Exception) { }
                            BSet("laserW", lwz);
                        }
                        BSet("laserOn", 1);
                        HexState.Bases["laserDone"] = 1;
                        HexState.Save();
                        Plugin.Log.LogInfo("laser boost applied (baseline cached, x" + lDmg.ToString("0.##") + ")");
                    }
                    ApplyAmmoLock(pm);
                }
                else if (laserApplied || laserOn || HexState.Bases.ContainsKey("laserDone"))
                {
                    laserApplied = false;
                    ReleaseAmmoLock(pm);
                    if (HexState.Bases.ContainsKey("laserOn"))
                    {
                        pm.laserLocalDamage = (int)BGet("laserB_dL", pm.laserLocalDamage);
                        pm.laserSpaceDamage = (int)BGet("laserB_dS", pm.laserSpaceDamage);
                        pm.laserLocalAttackRange = (float)BGet("laserB_rL", pm.laserLocalAttackRange);
                        pm.laserSpaceAttackRange = (float)BGet("laserB_rS", pm.laserSpaceAttackRange);
                        pm.laserLocalInterval = (int)BGet("laserB_iL", pm.laserLocalInterval);
                        pm.laserSpaceInterval = (int)BGet("laserB_iS", pm.laserSpaceInterval);
                        try { if (pm.groundCombatModule != null && HexState.Bases.ContainsKey("laserB_fleet")) pm.groundCombatModule.fleetCount = (int)BGet("laserB_fleet", pm.groundCombatModule.fleetCount); } catch (Exception) { }
                    }
                    // Removes every key starting with "laser", so the next time the card is held
                    // the bases are cached again.
                    RemoveBases("laser");
                    HexState.Save();
                    Plugin.Log.LogInfo("laser boost rolled back (card removed)");
                }
            }
            // Ship damage gets 1 + 0.2 * WizMul while the laser card is held.
            ApplyHistory(HexKind.LaserBoost, laser > 0 ? 1.0 + 0.2 * lwz : 1.0, delegate(GameHistoryData h, double v)
            {
                h.combatShipDamageRatio *= (float)v;
            });

            if (GameMain.history != null)
            {
                // Each conversion is done once per session, as tracked by the conv flags, by
                // adding the source scale to the target and zeroing the source.
                if (Sum(HexKind.KineticToBlast) > 0 && !convKinetic)
                {
                    GameMain.history.blastDamageScale += GameMain.history.kineticDamageScale;
                    GameMain.history.kineticDamageScale = 0f;
                    convKinetic = true;
                    Plugin.Log.LogInfo("kinetic damage converted to blast");
                }
                if (Sum(HexKind.BlastToEnergy) > 0 && !convBlast)
                {
                    GameMain.history.energyDamageScale += GameMain.history.blastDamageScale;
                    GameMain.history.blastDamageScale = 0f;
                    convBlast = true;
                    Plugin.Log.LogInfo("blast damage converted to energy");
                }
            }

            int fleet = (int)Math.Round(Sum(HexKind.FleetAdd));
            // The laser card forces the fleet bonus to 0.
            if (Sum(HexKind.LaserBoost) > 0) fleet = 0;
            int fleetWas = (int)BaseOf("fleetDone", appliedFleet);
            if (fleet != fleetWas)
            {
                // Only the change since the stored fleet bonus is applied, with each module
                // clamped to 0..CapSlots.
                int delta = fleet - fleetWas;
                try
                {
                    bool done = false;
                    if (m.groundCombatModule != null)
                    {
                        m.groundCombatModule.fleetCount = Math.Max(0, Math.Min(CapSlots, m.groundCombatModule.fleetCount + delta));
                        done = true;
                    }
                    if (m.spaceCombatModule != null)
                    {
                        m.spaceCombatModule.fleetCount = Math.Max(0, Math.Min(CapSlots, m.spaceCombatModule.fleetCount + delta));
                        done = true;
                    }
                    // The new bonus is stored only if at least one combat module exists, so a
                    // missing module makes a later call try again.
                    if (done)
                    {
                        appliedFleet = fleet;
                        HexState.Bases["fleetDone"] = fleet;
                        HexState.Save();
                        Plugin.Log.LogInfo("fleet +" + fleet);
                    }
                }
                catch (Exception) { }
            }
            HexNew.FateRoll();
            HexNew.ApplyAll(m);
            RefreshCache();
            Plugin.Log.LogInfo("effects applied, owned=" + HexState.Owned.Count);
        }

        /// <summary>
        /// Keys are collected first because a dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private static void RemoveBases(string prefix)
        {
            List<string> drop = new List<string>();
            foreach (string k in HexState.Bases.Keys) if (k.StartsWith(prefix, StringComparison.Ordinal)) drop.Add(k);
            foreach (string k in drop) HexState.Bases.Remove(k);
        }

        /// <summary>
        /// Stored value for key, or dflt when it is missing.
        /// </summary>
        private static double BGet(string key, double dflt)
        {
            double v; return HexState.Bases.TryGetValue(key, out v) ? v : dflt;
        }

        private static void BSet(string key, double v) { HexState.Bases[key] = v; }

        /// <summary>
        /// Returns base * mul + flat, where base = (live - last flat) / last multiplier, e.g. live
        /// 7.5 with stored x1.5 gives base 5, and x2 then returns 10; the new flat and multiplier
        /// are stored.
        /// </summary>
        private static double Layer(string key, double cur, double flat, double mul)
        {
            // the previous flat and multiplier are taken out of the live value before the new ones go on
            double lastMul = BGet(key + "#m", 1); if (lastMul <= 1e-9 || lastMul > 1e9) lastMul = 1;
            double nb = (cur - BGet(key + "#f", 0)) / lastMul;
            BSet(key + "#f", flat); BSet(key + "#m", mul);
            return nb * mul + flat;
        }

        /// <summary>
        /// Layers an int mecha field found by reflection, rounds the result, keeps it at min or
        /// more and writes only when it changed.
        /// </summary>
        private static void SetMechaIntLayer(Mecha m, string fieldName, string key, double flat, double mul, int min)
        {
            try
            {
                FieldInfo f = typeof(Mecha).GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f == null) { if (loggedMissing.Add(fieldName)) Plugin.Log.LogWarning("mecha field not found: " + fieldName); return; }
                int cur = Convert.ToInt32(f.GetValue(m));
                int v = (int)Math.Round(Layer(key, cur, flat, mul));
                if (v < min) v = min;
                if (v != cur) f.SetValue(m, v);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Float version with no flat part; writes only when the change exceeds 0.000001.
        /// </summary>
        private static void SetMechaFloatLayer(Mecha m, string fieldName, string key, double mul)
        {
            try
            {
                FieldInfo f = typeof(Mecha).GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f == null) { if (loggedMissing.Add(fieldName)) Plugin.Log.LogWarning("mecha field not found: " + fieldName); return; }
                float cur = (float)Convert.ToDouble(f.GetValue(m));
                float v = (float)Layer(key, cur, 0, mul);
                if (Math.Abs(v - cur) > 0.000001f) f.SetValue(m, v);
            }
            catch (Exception) { }
        }

        // remembers the ammo selection once, then keeps the mecha on laser only
        private static void ApplyAmmoLock(Mecha m)
        {
            try
            {
                // The player's ammo choice and auto-replenish setting are saved only the first
                // time, so ReleaseAmmoLock can put them back.
                if (!HexState.Bases.ContainsKey("rbAmmo")) { BSet("rbAmmo", m.ammoItemId); BSet("rbAuto", m.autoReplenishAmmo ? 1 : 0); HexState.Save(); }
                if (m.ammoItemId != 0) m.ammoItemId = 0;
                if (m.autoReplenishAmmo) m.autoReplenishAmmo = false;
            }
            catch (Exception) { }
        }

        private static void ReleaseAmmoLock(Mecha m)
        {
            // Nothing was saved, so there is nothing to restore.
            if (!HexState.Bases.ContainsKey("rbAmmo")) return;
            try
            {
                int id = (int)BGet("rbAmmo", 0);
                bool auto = BGet("rbAuto", 0) > 0;
                if (m.ammoItemId != id) m.ammoItemId = id;
                m.autoReplenishAmmo = auto;
            }
            catch (Exception) { }
            HexState.Bases.Remove("rbAmmo"); HexState.Bases.Remove("rbAuto"); HexState.Save();
        }

        // max(held shield base, share of max hp) * shield percent, plus the escape bonus
        private static int ShieldFromHpTarget(Mecha m)
        {
            double sh = 1.0 + Sum(HexKind.ShieldPct);
            double lm = BGet("shield#m", 1); if (lm <= 1e-9) lm = 1;
            double curBase = (m.energyShieldCapacity - HexNew.EscapeShieldBonus() - BGet("shield#f", 0)) / lm;
            double fromHp = HpCap(m) * Sum(HexKind.ShieldFromHp);
            double heldMax = BGet("shBase", -1);
            bool held = BGet("shHeld", 0) > 0, wasOn = BGet("shOn", 0) > 0;
            double b;
            if (!held)
            {
                // On the first hold the hp share is subtracted only if the card was already on,
                // since then the capacity already includes it.
                double first = wasOn ? curBase - fromHp : curBase;
                if (first < 0) first = 0;
                heldMax = first; BSet("shHeld", 1);
            }
            else
            {
                double srcUp = curBase - fromHp;
                if (srcUp < 0) srcUp = 0;
                if (heldMax < 0) heldMax = srcUp;
                else if (srcUp > heldMax * 1.02 + 256) heldMax = srcUp;
            }
            BSet("shBase", heldMax);
            BSet("shield#f", 0); BSet("shield#m", sh); BSet("shOn", 1);
            b = Math.Max(heldMax, HpCap(m) * Sum(HexKind.ShieldFromHp)) * sh;
            return (int)Math.Round(b + HexNew.EscapeShieldBonus());
        }

        /// <summary>
        /// Every frame, sets the shield capacity to the hp-based target when it differs by more
        /// than 1 and fills the shield to the new capacity.
        /// </summary>
        private static void KeepShieldFromHp(Mecha m)
        {
            try
            {
                if (m == null) return;
                if (Sum(HexKind.ShieldFromHp) <= 0) return;
                int target = ShieldFromHpTarget(m);
                if (target <= 0) return;
                if (Math.Abs(m.energyShieldCapacity - target) <= 1) return;
                long old = m.energyShieldCapacity;
                m.energyShieldCapacity = target;
                if (m.energyShieldEnergy < m.energyShieldCapacity) m.energyShieldEnergy = m.energyShieldCapacity;
                Plugin.Log.LogInfo("shield from hp: capacity " + old + " -> " + target + " (hpMax=" + m.hpMax + ", x" + Sum(HexKind.ShieldFromHp).ToString("0.##") + ")");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("shield from hp: " + ex.Message); }
        }

        /// <summary>
        /// Calls setter with target / last applied, so the live fields change only by the
        /// difference, e.g. 1.2 applied and 1.5 wanted multiplies by 1.25; a missing entry counts
        /// as 1 and an exception leaves the stored value unchanged.
        /// </summary>
        private static void ApplyHistory(HexKind k, double target, Action<GameHistoryData, double> setter)
        {
            if (GameMain.history == null) return;
            double cur;
            applied.TryGetValue(k, out cur);
            if (cur <= 0) cur = 1.0;
            if (Math.Abs(target - cur) < 1e-6) return;
            try { setter(GameMain.history, target / cur); SetApplied(k, target); }
            catch (Exception ex) { Plugin.Log.LogWarning("apply hist " + k + ": " + ex.Message); }
        }

        /// <summary>
        /// Each change is saved at once, mirrored under the kind's name.
        /// </summary>
        private static void SetApplied(HexKind k, double v)
        {
            applied[k] = v; HexState.Applied[k.ToString()] = v; HexState.Save();
        }

        /// <summary>
        /// After a load: rebuilds the applied multipliers from the save, skipping names that are
        /// not kinds, migrates old layouts and flags damage base recovery when the bases are
        /// missing but cards are owned.
        /// </summary>
        internal static void RestoreApplied()
        {
            applied.Clear();
            foreach (var kv in HexState.Applied)
            {
                HexKind k;
                if (Enum.TryParse(kv.Key, out k)) applied[k] = kv.Value;
            }
            Migrate();
            dmgInvert = !HexState.Bases.ContainsKey("dmgK") && HexState.Owned.Count > 0;
            if (dmgInvert) Plugin.Log.LogInfo("damage baseline missing (0.9.19 wipe), will recover on first apply");
            cacheValid = false;
            RefreshCache();
        }

        /// <summary>
        /// Once per save, up to schema 2: keeps a legacy hp base, divides the old drop multiplier
        /// out of the live scale, sets the laser and fleet flags, then removes every stored base
        /// except the kept keys.
        /// </summary>
        private static void Migrate()
        {
            // runs once per save, up to layer schema 2
            double sv;
            if (HexState.Bases.TryGetValue("schema", out sv) && sv >= 2) return;
            double lb;
            if (HexState.Bases.TryGetValue("hpBase", out lb) && lb > 0) HexState.Bases["hpLegacyBase"] = lb;
            // the old multiplicative drop boost is divided back out of the live value
            try
            {
                if (GameMain.history != null)
                {
                    double v;
                    // Only when the stored drop multiplier is above 1 and the live scale is still
                    // above it.
                    if (HexState.Applied.TryGetValue("DropBoost", out v) && v > 1 && GameMain.history.enemyDropScale > (float)v)
                    {
                        GameMain.history.enemyDropScale /= (float)v;
                        Plugin.Log.LogInfo("legacy enemy drop normalized: /" + v);
                    }
                }
            }
            catch (Exception) { }
            if (HexState.Owned.Contains("laser_only")) HexState.Bases["laserDone"] = 1;
            if (HexState.Owned.Contains("fleet_baron")) HexState.Bases["fleetDone"] = Sum(HexKind.FleetAdd);

            dmgSeed = true;
            dmgInvert = !HexState.Bases.ContainsKey("dmgK") && HexState.Owned.Count > 0;
            if (HexState.Bases.ContainsKey("laserDone") && !HexState.Bases.ContainsKey("laserOn")) BSet("laserLegacyFix", 1);
            List<string> drop = new List<string>();
            foreach (string k in HexState.Bases.Keys)
            {
                // Fleet, laser, schema, legacy hp, damage base and damage write keys and the quest
                // core flag survive; every other base is removed and rebuilt on the next apply.
                if (k == "fleetDone" || k == "laserDone" || k == "schema" || k == "hpLegacyBase") continue;
                if (k == "dmgK" || k == "dmgE" || k == "dmgB" || k == "dmgM") continue;
                if (k == "dmgK_w" || k == "dmgE_w" || k == "dmgB_w" || k == "dmgM_w") continue;
                if (k == "laserLegacyFix" || k == "questCore") continue;
                drop.Add(k);
            }
            foreach (string k in drop) HexState.Bases.Remove(k);
            HexState.Bases["schema"] = 2; HexState.Save();
            Plugin.Log.LogInfo("state migrated to layer schema 2 (dropped " + drop.Count + " legacy baselines)");
        }
    }
}
