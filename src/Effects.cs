/*
 * Applies the summed modifiers of the owned cards to the player's mecha, the research history,
 * item prefabs, built factory components, stars and Dyson spheres. It also runs production crits,
 * crit damage reduction, ocean regeneration, kill tracking and the effects that fire when a card
 * is acquired. Most stat writes use a layer scheme. The clean baseline and the last flat and
 * multiplier written are kept in HexState.Bases, so each reapply divides out the old layer before
 * applying the new one, and values do not compound across ticks or saves. Tick drives each cycle:
 * it rehashes the owned list to decide whether ApplyAll must run, then credits kills, runs
 * MiscTick's factory and global passes, and reasserts the HP and shield layers. RestoreApplied
 * must run after a load and before the first ApplyAll, so the applied-ratio table and migrated
 * baselines are in place.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Random = System.Random;
using BepInEx;
using BepInEx.Logging;

namespace TallaDor {
    internal static class Effects {
        /// <summary>
        /// Flat HP cards and the kill HP bonus are counted in points and multiplied by this to
        /// reach the mecha's durability units. ProgressText divides the durability maximum by it
        /// again for display.
        /// </summary>
        internal const int DurabilityUnitsPerPoint = 100;
        /// <summary>
        /// HardOff makes Sum return 0, so every card reads as absent; SafeMode pauses production
        /// crits and free cycles. Both are volatile, so a write on one thread is seen by readers on
        /// other threads.
        /// </summary>
        internal static volatile bool HardOff, SafeMode;
        // 诊断计数
        internal static long PaintCalls, PaintHits, IncInserts;
        /// <summary>
        /// These flags and rates are snapshots that RefreshCache fills from Sum. Hot paths read a
        /// field instead of walking every owned card. The values stay stale until RefreshCache runs
        /// again after a change.
        /// </summary>
        internal static bool AmmoAllOn;
        internal static int DoubleShotCopies;
        internal static bool RecipeFreeOn;
        internal static double FreeCycleChance;
        internal static double LabOutputBonus;
        internal static bool CritProdOn, PuristOn;
        internal static bool PenetrationOn, WarperRefundOn, VeinGuardOn;
        internal static double OutgoingCritExtra, CritDefenseReduction;
        internal static bool SprayHeavyOn;
        /// <summary>
        /// Each thread gets its own Random, because System.Random is not thread-safe. Roll creates
        /// it lazily on first use in each thread and seeds it from a Guid hash, so threads started
        /// in the same tick do not share a seed.
        /// </summary>
        [ThreadStatic] private static Random hitRandom;
        private static bool cachedCritDef; internal static bool WizardTaskOn;
        private static double cachedCrit;
        /// <summary>
        /// Cleared by Invalidate, InvalidateHard and ApplyAll. While it is false, CritChanceRaw
        /// falls back to a live Sum, and CritDefOn and CritProdChance rebuild the cache.
        /// </summary>
        private static bool cacheValid;
        /// <summary>
        /// Both values are in game-time seconds. They are persisted as kbEnd and kbNext so that an
        /// active buff and its cooldown survive a reload.
        /// </summary>
        private static double buffEnd, nextBuffAllowed;
        /// <summary>
        /// ApplyAll reads the stored buff times only once per session. InvalidateHard clears this
        /// flag so they are read again.
        /// </summary>
        private static bool kbLoaded;
        /// <summary>
        /// Built lazily from every model whose prefab is flagged isEnemy, then reused. It stays
        /// null while the model table is unavailable, so later calls retry.
        /// </summary>
        private static int[] darkFogModels;
        /// <summary>
        /// -1 means no baseline has been taken yet. The first valid total only records a baseline
        /// and credits nothing.
        /// </summary>
        private static long lastKills = -1;

        /// <summary>
        /// Adds every modifier of kind k across the owned cards, skipping IDs the catalog does not
        /// know. An ID owned twice is counted twice. The sum ignores HardOff and the wizard factor,
        /// so quest goals stay readable while effects are paused.
        /// </summary>
        internal static double SumRaw(HexKind k) { double v = 0; foreach (string id in HexState.Owned) { HexDef d = Catalog.Get(id); if (d == null) continue; foreach (var kv in d.Mods) if (kv.Key == k) v += kv.Value; } return v; }

        /// <summary>
        /// Returns 0 under HardOff. GrantMatrices, SlotAdd and RerollAllPrism are counts and keep
        /// their raw value. Every other kind is scaled by WizMul when it exceeds 1; for example,
        /// HpPct cards of 0.2 and 0.3 with WizMul 2 give 1.0.
        /// </summary>
        internal static double Sum(HexKind k) {
            if (HardOff) return 0;
            double v = SumRaw(k);
            if (k == HexKind.GrantMatrices || k == HexKind.SlotAdd || k == HexKind.RerollAllPrism) return v;
            double w = HexNew.WizMul();
            if (w > 1) v *= w;
            return v;
        }
        /// <summary>
        /// The base is 10 slots. crown_me adds one while it is owned or once it has ever been
        /// acquired, so the extra slot outlives the card after it leaves Owned.
        /// </summary>
        internal static int Slots() => 10 + (HexState.OnceDone.Contains("crown_me") || HexState.Owned.Contains("crown_me") ? 1 : 0);
        internal static bool Has(HexKind k) => Sum(k) != 0;
        /// <summary>
        /// The quest multiplier counts only once the quest is done and a KillQuest card is still
        /// owned. For example, HpPct 0.5, AllStatsPct 0.2 and a crown multiplier of 1.1 give 1.5 ×
        /// 1.2 × 1.1 = 1.98.
        /// </summary>
        internal static double HpMulTotal() {
            double all = (HexState.QuestDone && Sum(HexKind.KillQuest) > 0) ? 1 + Sum(HexKind.AllStatsPct) : 1;
            all *= HexNew.CrownStatMul();
            return (1 + Sum(HexKind.HpPct)) * all;
        }

        /// <summary>
        /// The bonus is the stored flat killHp plus the stored kill count × the per-kill value ×
        /// StackEffect. It reads 0 while no KillHp card is owned, but the stored kill counter is
        /// kept for a later return of the card.
        /// </summary>
        internal static double KillHpBonus() { double per = Sum(HexKind.KillHp); if (per <= 0) return 0; return BGet("killHp", 0) + BGet("killHpKills", 0) * per * HexNew.StackEffect(); }
        /// <summary>
        /// Rebuilds the mecha's durability cap from a clean value that excludes every card layer.
        /// That clean value must first be recovered from hpMax, because the game or the mecha
        /// editor can rewrite hpMax between calls. priorApplied is the cap from before an editor
        /// recalculation, and ExtendedDurability resizes from it.
        /// </summary>
        private static void ApplyHpLayer(Mecha m, int priorApplied = 0) {
            double hpMax = m.hpMax;
            double clean;
            // Without hp#c, the state is the older flat/multiplier layer. hpMax is unwound as
            // (hpMax − hp#f) / hp#m, falling back to hpMax itself when those keys are missing.
            if (!HexState.Bases.ContainsKey("hp#c")) {
                double prevFlat = BGet("hp#f", -1), prevMul = BGet("hp#m", -1);
                clean = (prevFlat >= 0 && prevMul > 0.01) ? (hpMax - prevFlat) / prevMul : hpMax;
            } else {
                double w = BGet("hp#w", -1);
                // If hpMax still holds the value written last time (within 0.5), the stored clean
                // value is reused. Otherwise something outside rewrote hpMax, and the new value is
                // taken as clean.
                clean = (w >= 0 && Math.Abs(hpMax - w) < 0.5) ? BGet("hp#c", hpMax) : hpMax;
            }
            // Keeps the clean value at least 1, so the later multiplications never produce a zero
            // or negative cap.
            if (clean < 1) clean = 1;

            double hpScale = HpScale(m);
            // The game's applied cap is (field + upgrade share) × global scale. The card layer
            // multiplies that and adds the flat points. For example, clean 1000, no upgrade, scale
            // 1, multiplier 1.5 and HpFlat 2 give 1500 + 200 = 1700.
            int upgrade = UpgradeAppliedFor(m, clean);
            double legacyApplied = (clean + upgrade) * hpScale;
            double target = legacyApplied * HpMulTotal() + DurabilityUnitsPerPoint * (Sum(HexKind.HpFlat) + KillHpBonus());
            // The exact long target, clamped to 9e18, goes to ExtendedDurability. The int-based
            // fields get a copy capped at two billion, so they cannot overflow.
            long exactTarget = (long)Math.Round(Math.Max(1, Math.Min(9_000_000_000_000_000.0, target)));
            target = Math.Min(exactTarget, ExtendedDurability.NativeLimit);
            if (target < 1) target = 1;
            int actualField = HpMaxFieldFor(m, target, hpScale);

            // Records the clean value and the field actually written, so the next call can tell
            // its own write from an outside change. hp#f and hp#m are reset to identity, so the
            // legacy path never unwinds again.
            BSet("hp#c", clean);
            BSet("hp#w", actualField);
            BSet("hp#f", 0); BSet("hp#m", 1);
            HpStallGuard(m, clean);
            // Read before hpMax changes, so ExtendedDurability.Resize sees the cap that was in
            // force before this pass.
            int previous = priorApplied > 0 ? priorApplied : m.hpMaxApplied;
            m.hpMax = actualField;
            // The exact durability is stored only when the card layer changed the value. 0 is
            // written when the target equals the plain game value.
            ExactMechaDurability.Set(m, target != legacyApplied
                ? (int)Math.Round(target) : 0);
            ExtendedDurability.Resize(m, exactTarget, previous);
            // The mecha's current hp is clamped into 0..cap after the resize, because a lowered
            // cap could leave hp above it.
            int cap = m.hpMaxApplied;
            if (cap > 0 && m.hp > cap) m.hp = cap;
            if (m.hp < 0) m.hp = 0;
            // Logs only when the written field changes; this runs every tick and would otherwise
            // flood the log.
            if (lastHpWritten != actualField) { lastHpWritten = actualField; Plugin.Log.LogInfo("hp layer: clean=" + Math.Round(clean) + " mul=" + HpMulTotal().ToString("0.###") + " flat=" + Math.Round(Sum(HexKind.HpFlat)) + " kill=" + Math.Round(KillHpBonus()) + " -> hpMax=" + actualField + " applied=" + m.hpMaxApplied + " hp=" + m.hp + " scale=" + hpScale.ToString("0.###") + " targetApplied=" + Math.Round(target)); }
        }

        /// <summary>
        /// Falls back to 1 when the history is missing, when reading it throws, or when the scale
        /// is below 0.001. That keeps HpMaxFieldFor from dividing by a value near zero.
        /// </summary>
        internal static double HpScale(Mecha m) {
            double hpScale = 1;
            try {
                if (m != null && m.history != null) hpScale = m.history.globalHPScale;
            } catch (Exception) { }
            if (hpScale < 0.001) hpScale = 1;
            return hpScale;
        }

        /// <summary>
        /// The upgrade share grows linearly with the field hpMax and is full at 150000, rounded
        /// half up. For example, hpMaxUpgrade 2000 at a field of 75000 gives factor 0.5 and adds
        /// 1000.
        /// </summary>
        private static int UpgradeAppliedFor(Mecha m, double fieldHpMax) {
            if (m == null) return 0;
            float factor = Mathf.Clamp01((float)fieldHpMax / 150000f);
            return (int)(m.hpMaxUpgrade * factor + 0.5);
        }

        /// <summary>
        /// Inverts field + UpgradeAppliedFor(field) = target / scale. The upgrade term depends on
        /// the field itself, so this uses a binary search over a nondecreasing function. The search
        /// finds the smallest field whose sum reaches the target, then takes that field or the one
        /// below, whichever lands closer; a tie goes to the lower one. For example, a target of
        /// 1700 with no upgrade and scale 1 returns 1700.
        /// </summary>
        private static int HpMaxFieldFor(Mecha m, double targetApplied, double hpScale) {
            double targetField = targetApplied / hpScale;
            int low = 1;
            // The upgrade share is never negative, so the ceiling of targetField is always an
            // upper bound. It is capped one below int.MaxValue.
            int high = (int)Math.Min(int.MaxValue - 1,
                Math.Max(1, Math.Ceiling(targetField)));
            while (low < high) {
                int mid = low + (high - low) / 2;
                if (mid + UpgradeAppliedFor(m, mid) < targetField) low = mid + 1;
                else high = mid;
            }
            // A result of 1 has no lower candidate to compare against.
            if (low == 1) return low;
            double higherError = low + UpgradeAppliedFor(m, low) - targetField;
            double lowerError = targetField
                - ((low - 1) + UpgradeAppliedFor(m, low - 1));
            return higherError < lowerError ? low : low - 1;
        }

        /// <summary>
        /// Watches for hp stuck at one value below the cap. The stuck time is counted in seconds of
        /// gameTick / 60. The timer resets when hp is full, zero, or changes. After 4 seconds it
        /// warns at most once every 10 seconds. A non-positive hpRecover is restored to 50. Once
        /// stuck past 12 seconds, a recover cooldown above 360 is cleared. Any repair restarts the
        /// timer.
        /// </summary>
        private static void HpStallGuard(Mecha m, double clean) {
            int cap = m.hpMaxApplied;
            if (cap <= 0) return;
            if (m.hp <= 0 || m.hp >= cap) { hpStallLast = -1; hpStallSince = -1; return; }
            if (m.hp != hpStallLast) { hpStallLast = m.hp; hpStallSince = GameMain.gameTick / 60.0; return; }
            if (hpStallSince < 0) { hpStallSince = GameMain.gameTick / 60.0; return; }
            double stuck = GameMain.gameTick / 60.0 - hpStallSince;
            if (stuck < 4) return;
            if (GameMain.gameTick / 60.0 - hpStallLogAt > 10) { hpStallLogAt = GameMain.gameTick / 60.0; Plugin.Log.LogWarning("hp stall: hp=" + m.hp + " applied=" + cap + " hpMax=" + m.hpMax + " clean=" + Math.Round(clean) + " recover=" + m.hpRecover + " cd=" + m.hpRecoverCD + " mul=" + HpMulTotal().ToString("0.###") + " shield=" + m.energyShieldEnergy + "/" + m.energyShieldCapacity); }
            bool repaired = false;
            if (m.hpRecover <= 0) { m.hpRecover = 50; repaired = true; Plugin.Log.LogWarning("hp stall: hpRecover was <= 0, restored to 50"); }
            if (m.hpRecoverCD > 360 && stuck > 12) { m.hpRecoverCD = 0; repaired = true; Plugin.Log.LogWarning("hp stall: hpRecoverCD stuck at >0 for " + Math.Round(stuck) + "s, cleared"); }
            if (repaired) { hpStallLast = -1; hpStallSince = -1; }
        }

        /// <summary>
        /// Reapplies the card layers after the mecha editor recalculates hpMax. It is skipped while
        /// saving is not possible, during loading, and in the menu demo. previousCap is the cap
        /// from before the recalculation and is passed on as ApplyHpLayer's priorApplied.
        /// </summary>
        internal static void RestoreHpAfterEditor(int previousCap) {
            if (!HexState.CanSave || GameMain.isLoading || DSPGame.IsMenuDemo) return;
            Mecha m = GameMain.mainPlayer != null ? GameMain.mainPlayer.mecha : null;
            if (m == null) return;
            ApplyHpLayer(m, previousCap);
            Plugin.Log.LogDebug("mecha editor recalculated hpMax; hex layers re-applied -> " + m.hpMax);
        }

        /// <summary>
        /// Uses the applied cap when the game has set one, otherwise the raw hpMax.
        /// </summary>
        internal static int HpCap(Mecha m) {
            if (m == null) return 0;
            int cap = m.hpMaxApplied;
            return cap > 0 ? cap : m.hpMax;
        }

        /// <summary>
        /// Opens a pair around the game's laser research. The stored baselines are written back at
        /// ×1, so research modifies clean values. Returns null when no laser boost baseline exists.
        /// EndLaserResearch expects the mecha returned here.
        /// </summary>
        internal static Mecha BeginLaserResearch() {
            Mecha m = GameMain.mainPlayer?.mecha;
            if (m == null || !HexState.Bases.ContainsKey("laserOn")) return null;
            WriteLaserFields(m, 1.0, 1.0);
            return m;
        }

        /// <summary>
        /// Takes the fields after research as the new baselines, then reapplies damage × (1 + 10 ×
        /// laserW) and range × (1 + 5 × laserW). For example, a damage baseline of 100 with laserW
        /// 1 becomes 1100.
        /// </summary>
        internal static void EndLaserResearch(Mecha mecha) {
            BSet("laserB_dL", mecha.laserLocalDamage);
            BSet("laserB_dS", mecha.laserSpaceDamage);
            BSet("laserB_rL", mecha.laserLocalAttackRange);
            BSet("laserB_rS", mecha.laserSpaceAttackRange);
            double wizard = BGet("laserW", 1.0);
            WriteLaserFields(mecha, 1.0 + 10.0 * wizard, 1.0 + 5.0 * wizard);
        }

        /// <summary>
        /// Each field is its stored baseline × the factor. The current field value stands in when
        /// no baseline key exists yet. Damage is truncated to int.
        /// </summary>
        private static void WriteLaserFields(Mecha mecha, double damage, double range) {
            mecha.laserLocalDamage = (int)(BGet("laserB_dL", mecha.laserLocalDamage) * damage);
            mecha.laserSpaceDamage = (int)(BGet("laserB_dS", mecha.laserSpaceDamage) * damage);
            mecha.laserLocalAttackRange = (float)BGet("laserB_rL", mecha.laserLocalAttackRange) * (float)range;
            mecha.laserSpaceAttackRange = (float)BGet("laserB_rS", mecha.laserSpaceAttackRange) * (float)range;
        }

        /// <summary>
        /// Builds the status line for a card's progress display. Returns null for cards without
        /// special text, and also when any lookup throws. Under HardOff every card except
        /// earth_awakening shows only the paused message.
        /// </summary>
        internal static string ProgressText(string id) {
            try {
                if (HardOff && id != "earth_awakening") return "海克斯效果已暂停";
                if (id == "station_mine") return TankMining.Status();
                if (id == "earth_awakening") return EarthAwakening.StatusText();
                if (id == "super_brain") return HexResearch.StatusText();
                if (id == "electric_field") return "发电功率 ×" + GeneratorOutputMultiplier.ToString("0.##") + " · 射线发电 ×" + RayOutputMultiplier.ToString("0.##");
                if (id == "lightning_strikes") return "弹药射速 ×" + (1 + Sum(HexKind.AmmoRofPct)).ToString("0.##") + " · 弹药射程 ×" + (1 + Sum(HexKind.RangePct)).ToString("0.##");
                if (id == "turret") return TurretProgressText();
                if (id == "mad_scientist") return "制造 / 研究速度 ×" + LabSpeedMultiplier.ToString("0.##") + " · 矩阵产出 ×" + (1 + LabOutputBonus).ToString("0.##");
                // Single-ingredient recipes are always free. Two-ingredient recipes use
                // FreeCycleChance, capped at 100% for display.
                if (id == "endless_recursion") return SafeMode ? "免费批次暂缓" : "免料概率：单原料 100% · 双原料 " + Math.Min(1, FreeCycleChance).ToString("0.##%") + (ProductionSpray.Active ? " · 免费原料按三级喷涂结算" : "");
                if (id == "spray_heavy") return "新产物自动喷涂：" + (ProductionSpray.Active ? "三级" : "暂缓") + " · 增产剂额外耗电 ×" + SprayPowerKeep.ToString("0.##");
                if (id == "shield_from_hp") return ShieldFromHpProgress(GameMain.mainPlayer?.mecha);
                if (id == "regen_ocean") {
                    Mecha m = GameMain.mainPlayer?.mecha;
                    if (m == null) return null;
                    // Health per second is the durability maximum × RegenHpPct / 100. Shield per
                    // second is the shield capacity × RegenShieldPct.
                    double health = ExtendedDurability.Maximum(m) * Sum(HexKind.RegenHpPct) / DurabilityUnitsPerPoint;
                    long shield = (long)Math.Round(m.energyShieldCapacity * Sum(HexKind.RegenShieldPct));
                    return "每秒回复 " + health.ToString("0.##") + " 点耐久、" + FormatShieldEnergy(shield) + " 护盾";
                }
                if (id == "crit_def") return "共用暴击率 " + CritChanceRaw().ToString("0%") + " · 暴击减伤 " + CritDefenseReduction.ToString("0%");
                if (id == "crit_dmg") return "共用暴击率 " + CritChanceRaw().ToString("0%") + " · 暴击伤害 ×" + (1 + OutgoingCritExtra).ToString("0.##");
                if (id == "crit_prod") return "共用暴击率 " + CritChanceRaw().ToString("0.##%") + (SafeMode ? " · 生产暴击暂缓" : " · 当前生产暴击率 " + CritProdChance().ToString("0.##%") + " · 暴击产出 ×" + (1 + ProductionCritBonus));
                if (id == "critical_chance" || id == "crit_double") return "共用暴击率 " + CritChanceRaw().ToString("0.##%") + (!CritProdOn ? "" : SafeMode ? " · 生产暴击暂缓" : " · 暴击产出 ×" + (1 + ProductionCritBonus));
                if (id == "lonely_warrior") return "当前星系 " + HexNew.LocalFogUnits + " 个黑雾单位 · 攻速与耐久 +" + HexNew.LonelyBonus.ToString("0.##%");
                // Shows the counted kills and the bonus points. The durability maximum is shown in
                // points, after dividing by DurabilityUnitsPerPoint.
                if (id == "kill_hp") return "有效击杀 " + ((long)BGet("killHpKills", 0)) + " 次 · 耐久上限 +" + ((long)Math.Round(KillHpBonus())) + "\n当前耐久上限 " + (ExtendedDurability.Maximum(GameMain.mainPlayer?.mecha) / DurabilityUnitsPerPoint).ToString("N0");
                // Every 1000 crown kills form a layer, and the remainder shows progress toward the
                // next one. For example, a progress total of 2350 shows 350/1000.
                if (id == "crown_weight") { int layers = HexNew.CrownLayers(); double total = HexNew.CrownKillProgress(); double rem = total % 1000; double statPct = (HexNew.CrownStatMul() - 1) * 100, speedPct = (1 - HexNew.CrownSpeedMul()) * 100; return "当前 " + layers + " 层：全属性 +" + statPct.ToString("0.#") + "% · 移速 -" + speedPct.ToString("0.#") + "%（下一层 " + (long)Math.Round(rem) + "/1000）"; }
                if (id == "wicked") return "已击发 " + GameplayHooks.AmmoCount().ToString("0") + " 发：动能 +" + GameplayHooks.AmmoBonus(0).ToString("0.##%") + " / 能量 +" + GameplayHooks.AmmoBonus(1).ToString("0.##%") + " / 爆破 +" + GameplayHooks.AmmoBonus(2).ToString("0.##%") + " / 电磁 +" + GameplayHooks.AmmoBonus(3).ToString("0.##%") + (GameplayHooks.LegacyAmmoCount() > 0 ? "（旧版未分类装弹记录 " + GameplayHooks.LegacyAmmoCount().ToString("0") + "）" : "");
                // The crit line is appended only once the wizard task is done, production crits
                // are on, and SafeMode is off.
                if (id == "wizard_hat") { string task = HexNew.WizardDone() ? "任务已完成 · 海克斯数值效果 +100%" : "任务进度：" + FmtCount((long)Math.Round(HexNew.WizardProgress())) + " / " + FmtCount(1000000000L) + " 宇宙矩阵"; return task + (CritProdOn && HexNew.WizardDone() && !SafeMode ? "\n共用暴击率 " + CritChanceRaw().ToString("0.##%") + " · 暴击产出 ×" + (1 + ProductionCritBonus) : ""); }
                if (id == "kill_quest") { if (HexState.QuestDone) return "任务已完成：全属性 +" + (Sum(HexKind.AllStatsPct) * 100).ToString("0.#") + "%"; return "任务进度：" + HexState.KillProgress + " / " + ((long)SumRaw(HexKind.KillQuest)) + " 击杀"; }
            } catch (Exception) { }
            return null;
        }

        /// <summary>
        /// The before/after line for item 3001 appears only after TurretPass has recorded that
        /// prefab's baseline range.
        /// </summary>
        private static string TurretProgressText() {
            string text = "射程 ×" + TurretRangeMultiplier.ToString("0.##") + " · 射速 ×" + TurretRangeMultiplier.ToString("0.##") + " · 耐久 ×" + HexNew.TurretHpMultiplier.ToString("0.##");
            ItemProto proto = LDB.items?.Select(3001);
            if (proto?.prefabDesc != null && baseRange.TryGetValue(proto.ID, out float baseline)) text += "\n" + proto.name + "：" + baseline.ToString("0.#") + " → " + proto.prefabDesc.turretMaxAttackRange.ToString("0.#") + " 米";
            return text;
        }

        /// <summary>
        /// Chinese large-number units: values of at least 10^8 are shown in 亿 and values of at
        /// least 10^4 in 万, with two decimals. For example, 123456789 becomes 1.23 followed by 亿.
        /// </summary>
        private static string FmtCount(long v) { if (v >= 100000000) return (v / 100000000.0).ToString("0.##") + "亿"; if (v >= 10000) return (v / 10000.0).ToString("0.##") + "万"; return v.ToString(); }

        /// <summary>
        /// super_brain restarts its research on every acquire. One-shot cards run their effect only
        /// once. The ID is added to OnceDone before the effect runs, so a throwing effect is not
        /// retried, and the nested OnAcquire calls from grants and rerolls cannot repeat it.
        /// </summary>
        internal static void OnAcquire(string id) {
            if (id == "super_brain") HexResearch.Start();
            HexDef d = Catalog.Get(id);
            if (d == null || !d.Once || HexState.OnceDone.Contains(id)) return;
            HexState.OnceDone.Add(id);
            try {
                // The matrix count per type is the unscaled GrantMatrices total, because Sum
                // exempts that kind from the wizard factor.
                if (d.Id == "grant_matrix") GrantMatrices((int)Sum(HexKind.GrantMatrices));
                else if (d.Id == "pandora") RerollPrism();
                else if (d.Id == "crown_me") GrantRandomPrism();
                else if (d.Id == "transmute_gold") Transmute(d.Id, Rarity.Gold, 1);
                else if (d.Id == "transmute_prism") Transmute(d.Id, Rarity.Prism, 1);
                else if (d.Id == "transmute_chaos") Transmute(d.Id, null, 3);
            } catch (Exception e) { Plugin.Log.LogWarning("acquire " + id + ": " + e.Message); }
        }

        /// <summary>
        /// Picks one weighted prism card, excluding transmute_chaos, crown_me itself, ineligible
        /// cards and cards already owned. The pick is added without a slot check, and its own
        /// acquire effect runs at once. Nothing happens when the pool is empty.
        /// </summary>
        private static void GrantRandomPrism() {
            var pool = Catalog.Pool(Rarity.Prism);
            pool.RemoveAll(card => card.Id == "transmute_chaos" || card.Id == "crown_me" || !Catalog.Eligible(card) || HexState.Owned.Contains(card.Id));
            HexDef pick = Catalog.PickWeighted(pool, cardRandom);
            if (pick == null) return;
            string grantedId = pick.Id;
            HexState.Owned.Add(grantedId);
            Plugin.Log.LogInfo("crown me: granted prism " + grantedId);
            OnAcquire(grantedId);
        }

        /// <summary>
        /// Consumes the transmute card only if it is owned. Then it grants up to count new cards
        /// while free slots remain. The pool is rebuilt on every round, so cards picked earlier are
        /// excluded. For example, chaos with 10 of 10 slots drops to 9 and grants one card,
        /// stopping at the slot limit. A null rarity lets ChooseRarity pick the rarity first.
        /// </summary>
        private static void Transmute(string id, Rarity? rarity, int count) {
            if (!HexState.Owned.Remove(id)) return;
            var granted = new List<string>(count);
            while (granted.Count < count && HexState.Owned.Count < Slots()) {
                List<HexDef> pool = Catalog.All.FindAll(card =>
                    (!rarity.HasValue || card.R == rarity.Value)
                    && card.Id != "transmute_chaos" && card.Id != id
                    && Catalog.Eligible(card)
                    && !HexState.Owned.Contains(card.Id));
                if (!rarity.HasValue) pool = Catalog.ChooseRarity(pool, cardRandom);
                HexDef pick = Catalog.PickWeighted(pool, cardRandom);
                if (pick == null) break;
                granted.Add(pick.Id);
                HexState.Owned.Add(pick.Id);
            }
            // Acquire effects run only after every grant is in Owned, so chained effects see the
            // full set.
            foreach (string grantedId in granted) OnAcquire(grantedId);
        }

        /// <summary>
        /// Pending deliveries live in Bases as this prefix plus the item ID, mapped to a count.
        /// They persist through saves until the package accepts them.
        /// </summary>
        private const string MatrixGrantPrefix = "matrixGrant#";

        /// <summary>
        /// Records each matrix type with an unlocked recipe as owed, overwriting rather than adding
        /// to any pending amount, then tries to deliver at once.
        /// </summary>
        private static void GrantMatrices(int each) {
            if (each <= 0 || GameMain.history?.recipeUnlocked == null) return;
            foreach (ItemProto item in LDB.items.dataArray)
                if (MatrixRecipeUnlocked(item, GameMain.history)) BSet(MatrixGrantPrefix + item.ID, each);
            DeliverMatrices(GameMain.mainPlayer);
        }

        private static bool MatrixRecipeUnlocked(ItemProto item, GameHistoryData history) {
            if (item == null || item.Type != EItemType.Matrix || item.recipes == null) return false;
            foreach (RecipeProto recipe in item.recipes)
                if (recipe != null && history.RecipeUnlocked(recipe.ID)) return true;
            return false;
        }

        /// <summary>
        /// Runs every Tick until all pending counts are delivered. The keys are collected first,
        /// because Bases is changed inside the delivery loop, and changing a Dictionary during
        /// enumeration throws. Entries with an unparsable ID, or whose recipe is no longer
        /// unlocked, are discarded. A partial add keeps the remainder; for example, 100 owed with
        /// 60 accepted leaves 40.
        /// </summary>
        private static void DeliverMatrices(Player player) {
            GameHistoryData history = GameMain.history;
            if (player?.package == null || history?.recipeUnlocked == null) return;
            List<string> keys = null;
            foreach (var pending in HexState.Bases) {
                if (pending.Value <= 0 || !pending.Key.StartsWith(MatrixGrantPrefix, StringComparison.Ordinal)) continue;
                if (keys == null) keys = new List<string>();
                keys.Add(pending.Key);
            }
            if (keys == null) return;
            int tempStack;
            foreach (string key in keys) {
                if (!int.TryParse(key.Substring(MatrixGrantPrefix.Length), out int itemId)
                    || !MatrixRecipeUnlocked(LDB.items.Select(itemId), history)) {
                    HexState.Bases.Remove(key);
                    continue;
                }
                int count = (int)BGet(key, 0);
                int added = player.package.AddItemStacked(itemId, count, 0, out tempStack);
                if (added <= 0) continue;
                if (added >= count) HexState.Bases.Remove(key); else BSet(key, count - added);
            }
        }

        /// <summary>
        /// Looks up an item ID by its localized name, then by the English name for the two names
        /// EnglishName knows. Returns 0 when nothing matches or the item table throws.
        /// </summary>
        private static int ItemId(string name) {
            try {
                var data = LDB.items.dataArray;
                foreach (var it in data) if (it != null && it.name == name) return it.ID;
                string en = EnglishName(name);
                if (en != null) foreach (var it in data) if (it != null && it.name == en) return it.ID;
            } catch (Exception) { }
            return 0;
        }
        internal static string EnglishName(string cn) {
            if (cn == "宇宙矩阵") return "Universe Matrix";
            if (cn == "机甲核心") return "Mecha Core";
            return null;
        }

        /// <summary>
        /// Replaces the owned cards with distinct weighted picks. The count is the number of
        /// distinct IDs owned. Prism cards are drawn first, and non-prism eligible cards are used
        /// once the prism pool runs dry. A picked card is removed from its source list, so it
        /// cannot come up twice from the same list.
        /// </summary>
        private static void RerollPrism() {
            int count = new HashSet<string>(HexState.Owned).Count;
            var pool = Catalog.Pool(Rarity.Prism);
            // transmute_chaos is excluded when fewer than two slots beyond the reroll count would
            // be free.
            pool.RemoveAll(card => card.Id == "transmute_chaos" && Slots() - count < 2 || !Catalog.Eligible(card));
            List<HexDef> fallback = Catalog.All.FindAll(card => card.R != Rarity.Prism && Catalog.Eligible(card));
            var rerolled = new List<string>(count);
            while (rerolled.Count < count) {
                List<HexDef> source = pool.Count > 0 ? pool : fallback;
                HexDef pick = Catalog.PickWeighted(source, cardRandom);
                if (pick == null) break;
                rerolled.Add(pick.Id);
                source.Remove(pick);
            }
            // The owned list is replaced before any acquire effect runs, then the state kept for
            // cards no longer owned is pruned.
            HexState.Owned.Clear(); HexState.Owned.AddRange(rerolled);
            Invalidate();
            foreach (string id in rerolled) OnAcquire(id);
            PruneAllOrphans();
            Plugin.Log.LogInfo("pandora: rerolled " + count + " slots into " + rerolled.Count + " distinct cards");
        }

        /// <summary>
        /// Runs before the game applies a weapon damage research, mapping tech functions 61 to 64
        /// to kinetic, energy, blast and magnetic. The field is reset to its clean baseline, and
        /// that value is recorded as written. The research increment then lands on the baseline,
        /// and the next DmgBase absorbs it as an outside change; for example, base 2.0 plus an
        /// increment of 0.1 gives a new base of 2.1.
        /// </summary>
        internal static void BeginWeaponResearch(GameHistoryData history, int function) {
            switch (function) {
                case 61: PrepareWeaponResearch("dmgK", ref history.kineticDamageScale); break;
                case 62: PrepareWeaponResearch("dmgE", ref history.energyDamageScale); break;
                case 63: PrepareWeaponResearch("dmgB", ref history.blastDamageScale); break;
                case 64: PrepareWeaponResearch("dmgM", ref history.magneticDamageScale); break;
            }
        }

        private static void PrepareWeaponResearch(string key, ref float field) {
            field = (float)DmgBase(key, field); BSet(key + "_w", field);
        }

        /// <summary>
        /// Rebuilds all four weapon damage scales from clean baselines. ActiveDamageMultiplier is
        /// only published for the kill buff and is not part of this product. After a migration,
        /// dmgSeed records the current fields as written, so they are not mistaken for outside
        /// changes.
        /// </summary>
        internal static void ApplyDamageScales() {
            if (GameMain.history == null) return;
            GameHistoryData h = GameMain.history;
            double mulDmgAll = 1 + Sum(HexKind.WeaponDmgPct);
            if (HexState.QuestDone && Sum(HexKind.KillQuest) > 0) mulDmgAll *= 1 + Sum(HexKind.AllStatsPct);
            ActiveDamageMultiplier = buffOn ? 1 + Sum(HexKind.KillBuff) : 1;
            mulDmgAll *= HexNew.CrownStatMul();
            if (dmgSeed) { BSet("dmgK_w", h.kineticDamageScale); BSet("dmgE_w", h.energyDamageScale); BSet("dmgB_w", h.blastDamageScale); BSet("dmgM_w", h.magneticDamageScale); dmgSeed = false; }
            // With cards owned but no stored baseline, the live fields are assumed to already
            // include the multiplier. The baselines are recovered by division; for example, a
            // kinetic scale of 3.0 under a multiplier of 1.5 gives a base of 2.0.
            if (dmgInvert) { dmgInvert = false; if (mulDmgAll > 0) { BSet("dmgK", h.kineticDamageScale / mulDmgAll); BSet("dmgE", h.energyDamageScale / mulDmgAll); BSet("dmgB", h.blastDamageScale / mulDmgAll); BSet("dmgM", h.magneticDamageScale / mulDmgAll); BSet("dmgK_w", h.kineticDamageScale); BSet("dmgE_w", h.energyDamageScale); BSet("dmgB_w", h.blastDamageScale); BSet("dmgM_w", h.magneticDamageScale); Plugin.Log.LogInfo("damage baseline recovered from 0.9.19 wipe (divided by " + mulDmgAll.ToString("0.###") + ")"); } }
            double kinetic = DmgBase("dmgK", h.kineticDamageScale), energy = DmgBase("dmgE", h.energyDamageScale), blast = DmgBase("dmgB", h.blastDamageScale), magnetic = DmgBase("dmgM", h.magneticDamageScale);
            // Runs once per load, and only after tech states and the tech table exist. The flag is
            // cleared before the repair.
            if (repairDamageOnLoad && h.techStates != null && LDB.techs?.dataArray != null) {
                repairDamageOnLoad = false;
                kinetic = RepairDamageBaseline(h, "dmgK", 61, kinetic);
                energy = RepairDamageBaseline(h, "dmgE", 62, energy);
                blast = RepairDamageBaseline(h, "dmgB", 63, blast);
                magnetic = RepairDamageBaseline(h, "dmgM", 64, magnetic);
            }
            // Each damage type also gets its own ammo-count bonus on top of the shared multiplier.
            kinetic *= mulDmgAll * (1 + GameplayHooks.AmmoBonus(0)); energy *= mulDmgAll * (1 + GameplayHooks.AmmoBonus(1)); blast *= mulDmgAll * (1 + GameplayHooks.AmmoBonus(2)); magnetic *= mulDmgAll * (1 + GameplayHooks.AmmoBonus(3));
            // The conversion bonus is 10% scaled by WizMul. It applies to the already multiplied
            // values, so the bonus compounds with them.
            ConvertDamage(ref kinetic, ref energy, ref blast, Sum(HexKind.KineticToBlast) > 0, Sum(HexKind.BlastToEnergy) > 0, 0.1 * HexNew.WizMul());
            // FateIndex doubles exactly one damage type. Any other index leaves all four types
            // unchanged.
            int fate = HexNew.FateIndex(); if (fate == 0) kinetic *= 2; else if (fate == 1) energy *= 2; else if (fate == 2) blast *= 2; else if (fate == 3) magnetic *= 2;
            h.kineticDamageScale = (float)kinetic; h.energyDamageScale = (float)energy; h.blastDamageScale = (float)blast; h.magneticDamageScale = (float)magnetic;
            // The float values written are stored, so DmgBase can next compare against what the
            // game really holds.
            BSet("dmgK_w", h.kineticDamageScale); BSet("dmgE_w", h.energyDamageScale); BSet("dmgB_w", h.blastDamageScale); BSet("dmgM_w", h.magneticDamageScale);
        }

        /// <summary>
        /// Keeps a finite baseline below 1000. Otherwise it rebuilds 1 + levels × increment from
        /// every tech unlocking this function, with each increment rounded to three decimals.
        /// </summary>
        private static double RepairDamageBaseline(GameHistoryData history, string key, int function, double current) {
            if (!double.IsNaN(current) && !double.IsInfinity(current) && Math.Abs(current) < 1000.0)
                return current;
            double baseline = 1.0;
            foreach (TechProto tech in LDB.techs.dataArray) {
                if (tech?.UnlockFunctions == null || tech.UnlockValues == null
                    || !history.techStates.TryGetValue(tech.ID, out TechState state)) continue;
                // Counts the completed levels. For example, a tech with Level 1 and curLevel 3
                // that is not yet unlocked counts 2 levels; unlocked, it counts 3.
                int levels = Math.Max(0, state.curLevel - tech.Level + (state.unlocked ? 1 : 0));
                if (levels == 0) continue;
                for (int i = 0; i < Math.Min(tech.UnlockFunctions.Length, tech.UnlockValues.Length); i++) {
                    if (tech.UnlockFunctions[i] != function) continue;
                    double increment = Math.Round(tech.UnlockValues[i] * 1000, MidpointRounding.AwayFromZero) / 1000.0;
                    baseline += levels * increment;
                }
            }
            // A large value within 64× the rebuilt baseline, or within 1000, is still kept. Only a
            // value beyond that, or a non-finite one, is replaced and stored.
            if (!double.IsNaN(current) && !double.IsInfinity(current)
                && Math.Abs(current) <= Math.Max(1_000.0, Math.Abs(baseline) * 64))
                return current;
            BSet(key, baseline);
            Plugin.Log.LogInfo("Recovered inflated weapon baseline " + key + ": " + current + " -> " + baseline);
            return baseline;
        }

        /// <summary>
        /// Kinetic is folded into blast first, then blast, including what was converted, is folded
        /// into energy, with the bonus applied at each step. For example, k=2, e=1, b=1 with both
        /// on and bonus 0.1 gives b=3.3, then e=(1+3.3)×1.1=4.73, with k and b at 0.
        /// </summary>
        internal static void ConvertDamage(ref double kinetic, ref double energy, ref double blast,
            bool kineticToBlast, bool blastToEnergy, double bonus = .1) {
            if (kineticToBlast) { blast = (blast + kinetic) * (1 + bonus); kinetic = 0; }
            if (blastToEnergy) { energy = (energy + blast) * (1 + bonus); blast = 0; }
        }

        // ---------------- 机甲：绝对值层 / 比率层 ----------------
        private static void ApplyMechaField(Mecha m, string name, double v, bool add) {
            // Finds the field by reflection. A missing name is warned about only once, through
            // loggedMissing. With add set, int fields get v added; otherwise they are scaled to
            // about cur × v and truncated. Float fields are multiplied by v only when add is
            // false. Every failure is swallowed.
            try {
                var f = typeof(Mecha).GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f == null) {
                    if (loggedMissing.Add(name)) Plugin.Log.LogWarning("mecha field not found: " + name);
                    return;
                }
                if (f.FieldType == typeof(int)) f.SetValue(m, (int)((int)f.GetValue(m) + (add ? v : (int)f.GetValue(m) * (v - 1))));
                else if (f.FieldType == typeof(float)) f.SetValue(m, (float)((float)f.GetValue(m) * (add ? 1 : v)));
            } catch (Exception) { }
        }

        /// <summary>
        /// The factor is relative. ApplyAll passes the ratio of the new multiplier to the
        /// previously applied one, so repeated calls do not compound.
        /// </summary>
        private static void ApplyMechaRange(Mecha m, double factor) {
            string[] rangeFields = { "bulletLocalAttackRange", "bulletSpaceAttackRange", "cannonLocalAttackRange", "cannonSpaceAttackRange",
                "missileLocalAttackRange", "missileSpaceAttackRange", "plasmaLocalAttackRange", "plasmaSpaceAttackRange" };
            foreach (string fn in rangeFields) ApplyMechaField(m, fn, factor, false);
        }

        /// <summary>
        /// Returns the clean baseline for a damage key. Any difference between the live field and
        /// the value written last time is added to the baseline as an outside change, such as
        /// research. The written value is narrowed to float to match the field, so float rounding
        /// is not taken as a change.
        /// </summary>
        private static double DmgBase(string key, double cur) {
            double baseV = BaseOf(key, cur);
            double prevWritten = (float)BGet(key + "_w", baseV);
            double external = cur - prevWritten;
            if (Math.Abs(external) > .0001) { baseV += external; BSet(key, baseV); }
            return baseV;
        }
        /// <summary>
        /// Holds the multiplier last applied for each kind that is written relatively. It is
        /// mirrored into HexState.Applied so saves can restore it.
        /// </summary>
        private static readonly Dictionary<HexKind, double> applied = new Dictionary<HexKind, double>();
        /// <summary>
        /// The first value seen for a key becomes its stored baseline.
        /// </summary>
        private static double BaseOf(string key, double cur) {
            double v; if (HexState.Bases.TryGetValue(key, out v)) return v;
            HexState.Bases[key] = cur; return cur;
        }
        private static readonly HashSet<string> onceDone = new HashSet<string>();

        private static void SetApplied(HexKind k, double v) { applied[k] = v; HexState.Applied[k.ToString()] = v; }
        /// <summary>
        /// Must run after a save is loaded. It rebuilds the applied table from the saved strings,
        /// skipping names that are not HexKind values, then migrates old state. dmgInvert is
        /// computed again after Migrate, and the cache is rebuilt.
        /// </summary>
        internal static void RestoreApplied() {
            applied.Clear();
            foreach (var kv in HexState.Applied) { HexKind k; if (Enum.TryParse(kv.Key, out k)) applied[k] = kv.Value; }
            Migrate();
            if (HexState.Owned.Contains("wizard_hat")) HexNew.RestoreCompletedWizardTask();
            dmgInvert = !HexState.Bases.ContainsKey("dmgK") && HexState.Owned.Count > 0;
            if (dmgInvert) Plugin.Log.LogInfo("damage baseline missing (0.9.19 wipe), will recover on first apply");
            cacheValid = false; RefreshCache();
        }

        /// <summary>
        /// Runs only on saves below schema 2. It moves the old HP base aside for ApplyAll, divides
        /// a legacy drop boost out of the global drop scale, and sets completion markers. Then it
        /// deletes every Bases key except the keep-list and the tank-related keys, and stamps
        /// schema 2.
        /// </summary>
        private static void Migrate() {
            double schema; if (HexState.Bases.TryGetValue("schema", out schema) && schema >= 2) return;
            double hpOrig;
            if (HexState.Bases.TryGetValue("hpBase", out hpOrig) && hpOrig > 0) HexState.Bases["hpLegacyBase"] = hpOrig;
            try {
                if (GameMain.history != null) {
                    double old;
                    if (HexState.Applied.TryGetValue("DropBoost", out old) && old > 1 && GameMain.history.enemyDropScale > (float)old) { GameMain.history.enemyDropScale /= (float)old; Plugin.Log.LogInfo("legacy enemy drop normalized: /" + old); }
                }
            } catch (Exception) { }
            if (HexState.Owned.Contains("laser_only")) HexState.Bases["laserDone"] = 1;
            if (HexState.Owned.Contains("fleet_baron")) HexState.Bases["fleetDone"] = Sum(HexKind.FleetAdd);
            // Makes the next ApplyDamageScales record the live damage fields as written, so
            // migration does not read them as outside changes.
            dmgSeed = true;
            dmgInvert = !HexState.Bases.ContainsKey("dmgK") && HexState.Owned.Count > 0;
            if (HexState.Bases.ContainsKey("laserDone") && !HexState.Bases.ContainsKey("laserOn")) BSet("laserLegacyFix", 1);
            var dead = new List<string>();
            foreach (string k in HexState.Bases.Keys) {
                if (k == HexState.TankGift || k.StartsWith("tank.", StringComparison.Ordinal)) continue;
                if (k=="fleetDone" || k=="laserDone" || k=="schema" || k=="hpLegacyBase" || k=="dmgK" || k=="dmgE" || k=="dmgB" || k=="dmgM" || k=="dmgK_w" || k=="dmgE_w" || k=="dmgB_w" || k=="dmgM_w" || k=="laserLegacyFix" || k=="questCore") continue;
                dead.Add(k);
            }
            foreach (string k in dead) HexState.Bases.Remove(k);
            HexState.Bases["schema"] = 2;
            Plugin.Log.LogInfo("state migrated to layer schema 2 (dropped " + dead.Count + " legacy baselines)");
        }

        /// <summary>
        /// A soft reset. Clearing sig forces Tick to run ApplyAll, and dirtyPass forces MiscTick to
        /// run every global and factory pass.
        /// </summary>
        internal static void Invalidate() { sig = -1; laserApplied = false; dirtyPass = true; cacheValid = false; }

        /// <summary>
        /// A full reset for a new session. It forgets the per-building write records, the stellar
        /// baselines, the ocean recovery carry and the kill buff, and lets ApplyAll read the stored
        /// buff times again.
        /// </summary>
        internal static void InvalidateHard() {
            pcWrote.Clear(); genWrote.Clear();
            legacyMineRestored = false; legacyMinerComponentsRestored = false;
            ResetStellarBaselines();
            sig=-1; laserApplied=false; cacheValid=false;
            recoveryMecha=null; hpFrac=0; shFrac=0;
            buffOn=false; buffEnd=0; nextBuffAllowed=0; kbLoaded=false;
            dirtyPass = true;
            HexNew.Reset();
        }
        internal static bool LaserBoostOn { get { return Sum(HexKind.LaserBoost) > 0; } }

        /// <summary>
        /// Ends the buff once game time passes buffEnd. The cooldown keeps running from
        /// nextBuffAllowed.
        /// </summary>
        internal static void UpdateKillBuff() { if (buffOn && !(buffEnd <= 0) && GameMain.gameTime >= buffEnd) { buffEnd = 0; ApplyKillBuff(false); KbStore(); } }
        /// <summary>
        /// Starts a 120-second buff with a 600-second cooldown, both counted from activation; for
        /// example, at t=1000 the buff ends at 1120 and the next is allowed at 1600. The times are
        /// stored before the buff is applied.
        /// </summary>
        internal static void ActivateKillBuff() { if (!GameMain.isRunning || GameMain.isPaused || GameMain.isLoading || Sum(HexKind.KillBuff) <= 0) return; double now = GameMain.gameTime; if (now < nextBuffAllowed) return; buffEnd = now + 120; nextBuffAllowed = now + 600; KbStore(); ApplyKillBuff(true); }
        /// <summary>
        /// Returns the remaining cooldown rather than the buff time, and 0 when no KillBuff card is
        /// owned.
        /// </summary>
        internal static double KillBuffRemain() { try { if (Sum(HexKind.KillBuff) <= 0) return 0; double now = GameMain.gameTime; if (now >= nextBuffAllowed) return 0; return nextBuffAllowed - now; } catch (Exception) { return 0; } }
        internal static double KillBuffCooldownTotal() { return 600; }
        internal static bool KillBuffActive() { return buffOn; }

        private static void KbStore() { BSet("kbEnd", buffEnd); BSet("kbNext", nextBuffAllowed); }
        /// <summary>
        /// A no-op when the state is unchanged. Otherwise the damage scales are rebuilt so
        /// ActiveDamageMultiplier follows the buff.
        /// </summary>
        private static void ApplyKillBuff(bool on) {
            if (GameMain.history == null) return;
            if (on == buffOn) return;
            buffOn = on;
            ApplyDamageScales();
            Plugin.Log.LogInfo("kill buff " + (on ? "on" : "off"));
        }
        private static bool buffOn;

        // ---------------- 周期应用 ----------------
        internal static void Tick() {
            // Runs each cycle. Any exception is logged and ends the pass, so one failing step
            // skips the rest for this tick.
            try {
                if (GameMain.mainPlayer == null) return;
                Mecha m = GameMain.mainPlayer.mecha;
                if (m == null) return;
                // Hashes the owned IDs in order. Adding, removing or reordering cards changes the
                // value, and any sig of -1 forces ApplyAll.
                int s = 17;
                foreach (string id in HexState.Owned) s = s * 31 + id.GetHashCode();
                if (s != sig) { sig = s; dirtyPass = true; ApplyAll(m); }
                KillTick(m);
                // Drone rate and durability are reapplied only when the local fog count changed.
                if (HexNew.UpdateLocalFog()) ApplyDroneDefenseAndSpeed(CollectAllStatsMultiplier());
                FleetBonus.Apply(m);
                DeliverMatrices(GameMain.mainPlayer);
                MiscTick();
                // The HP layer is reasserted every tick, so outside rewrites of hpMax are absorbed
                // quickly.
                ApplyHpLayer(m, 0);
                // While a conversion card is owned, the damage scales are rebuilt every tick.
                if (Sum(HexKind.KineticToBlast) > 0 || Sum(HexKind.BlastToEnergy) > 0) ApplyDamageScales();
                KeepShieldFromHp(m);
                HexNew.Tick(m);
                Compat.RetryMms();
                MmsBridge.Ensure();
            } catch (Exception e) { Plugin.Log.LogWarning("effects: " + e.Message); }
        }

        /// <summary>
        /// Adds ocean regeneration for the elapsed seconds, ignoring zero, negative or non-finite
        /// spans. The sub-unit carry is dropped when a different mecha is passed in or the mecha is
        /// dead.
        /// </summary>
        internal static void ApplyOceanRecovery(Mecha mecha, double seconds) {
            if (HardOff || seconds <= 0 || double.IsNaN(seconds) || double.IsInfinity(seconds)) return;
            if (!cacheValid) RefreshCache();
            if (recoveryMecha != mecha || mecha.hp <= 0) { recoveryMecha = mecha; hpFrac = shFrac = 0; }
            if (mecha.hp <= 0) return;
            if (oceanHpRate > 0) {
                long max = ExtendedDurability.Maximum(mecha);
                ExtendedDurability.Heal(mecha, RecoveryGain(ref hpFrac, max, max - ExtendedDurability.Current(mecha), oceanHpRate, seconds));
            } else hpFrac = 0;
            if (oceanShieldRate > 0) {
                long cap = mecha.energyShieldCapacity;
                mecha.energyShieldEnergy += RecoveryGain(ref shFrac, cap, cap - mecha.energyShieldEnergy, oceanShieldRate, seconds);
            } else shFrac = 0;
        }

        /// <summary>
        /// Carries fractions between calls, so small per-frame gains are not lost to rounding. For
        /// example, maximum 1000, rate 0.01 and 0.05 seconds give 0.5, so nothing is added yet; the
        /// next equal call reaches 1.0 and adds 1. The gain never exceeds what is missing, and the
        /// carry is cleared when the pool fills.
        /// </summary>
        private static long RecoveryGain(ref double fraction, long maximum, long missing, double rate, double seconds) {
            if (maximum <= 0 || missing <= 0) { fraction = 0; return 0; }
            double total = fraction + maximum * rate * seconds;
            long gain = (long)Math.Min(missing, Math.Floor(total + 1e-9));
            fraction = gain == missing ? 0 : Math.Max(0, total - gain);
            return gain;
        }

        /// <summary>
        /// After a load, this drops kills queued before the state existed. Kill counting for
        /// durability is turned on only while kill_hp is owned, the damage repair is armed, and the
        /// kill baseline is reset, so kills from before the load are not credited.
        /// </summary>
        internal static void OnStateLoaded() {
            ExtendedDurability.OnLoad();
            ExtendedDurability.DrainKills();
            ExtendedDurability.Counting = HexState.Owned.Contains("kill_hp");
            repairDamageOnLoad = HexState.CanSave;
            HexBelts.UpdateBonus();
            lastKills = TotalKills();
        }

        /// <summary>
        /// Sums enemy kills over the factory and star kill pools for every model flagged isEnemy.
        /// Returns -1 while statistics or models are unavailable, which KillTick treats as unknown.
        /// </summary>
        internal static long TotalKills() {
            KillStatistics kill = GameMain.data?.statistics?.kill;
            if (kill == null) return -1;
            if (darkFogModels == null) {
                ModelProto[] models = LDB.models?.dataArray;
                if (models == null) return -1;
                var ids = new List<int>();
                foreach (ModelProto model in models) if (model != null && model.prefabDesc != null && model.prefabDesc.isEnemy) ids.Add(model.ID);
                if (ids.Count == 0) return -1;
                darkFogModels = ids.ToArray();
            }
            return SumDarkFogKills(kill.factoryKillStatPool, darkFogModels) + SumDarkFogKills(kill.starKillStatPool, darkFogModels);
        }

        private static long SumDarkFogKills(AstroKillStat[] locations, int[] models) {
            long total = 0;
            if (locations == null) return total;
            foreach (AstroKillStat location in locations) {
                KillStat[] pool = location != null ? location.killStatPool : null;
                if (pool == null) continue;
                foreach (int model in models) {
                    // A single unsigned compare rejects both negative IDs and IDs past the pool's
                    // end.
                    if ((uint)model >= (uint)pool.Length) continue;
                    int[] counts = pool[model]?.total;
                    if (counts != null && counts.Length >= 7) total += (uint)counts[6];
                }
            }
            return total;
        }

        internal static void SyncKills() {
            Mecha m = GameMain.mainPlayer?.mecha;
            if (m != null) KillTick(m);
        }

        /// <summary>
        /// Feeds two counters. Kills drained from ExtendedDurability raise the kill_hp count and
        /// rebuild the HP layer. The global enemy kill total is compared with the last reading. A
        /// first reading, or a total that dropped, only rebases. Under HardOff the baseline still
        /// advances, so those kills are never credited.
        /// </summary>
        internal static void KillTick(Mecha m) {
            long drained = ExtendedDurability.DrainKills();
            if (drained > 0 && Sum(HexKind.KillHp) > 0) {
                BSet("killHpKills", BGet("killHpKills", 0) + drained);
                ApplyHpLayer(m, 0);
            }
            long now = TotalKills();
            if (now < 0) return;
            long before = lastKills;
            lastKills = now;
            if (before < 0 || now <= before || HardOff) return;
            CreditKills(m, now - before);
        }

        /// <summary>
        /// Quest progress is capped at the goal. Reaching the goal sets QuestDone and runs ApplyAll
        /// at once, so the all-stats multiplier takes effect.
        /// </summary>
        private static void CreditKills(Mecha m, long delta) {
            HexNew.OnKill(m, delta);
            long goal = (long)SumRaw(HexKind.KillQuest);
            if (goal <= 0 || HexState.QuestDone) return;
            HexState.KillProgress = Math.Min(goal, HexState.KillProgress + delta);
            if (HexState.KillProgress < goal) return;
            HexState.QuestDone = true;
            ApplyAll(m);
            Plugin.Log.LogInfo("quest complete: all stats +" + Sum(HexKind.AllStatsPct).ToString("0.#%"));
        }

        private static readonly HashSet<string> loggedMissing = new HashSet<string>();
        private static int lastHpWritten = -1;
        /// <summary>
        /// hpStallLogAt starts at -10, so the first stall warning can log immediately.
        /// </summary>
        private static int hpStallLast = -1;
        private static double hpStallSince = -1, hpStallLogAt = -10;
        private static Mecha recoveryMecha;
        /// <summary>
        /// Sub-unit carries for ocean regeneration, plus the regeneration rates cached by
        /// RefreshCache.
        /// </summary>
        private static double hpFrac, shFrac, oceanHpRate, oceanShieldRate;
        /// <summary>
        /// Set by card changes and Invalidate, cleared at the end of MiscTick. While set, every
        /// global pass runs at once instead of waiting for its period.
        /// </summary>
        private static volatile bool dirtyPass = true;
        private static bool dmgSeed, dmgInvert;
        private static bool repairDamageOnLoad;
        internal static double SprayPowerKeep=1;
        internal static volatile string Phase="boot";
        internal static volatile bool PaintEnabled=true;
        /// <summary>
        /// Counts each noted type, capped at 1,000,000. ConcurrentDictionary allows updates from
        /// several threads at once.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<uint,int> PaintTypes=new System.Collections.Concurrent.ConcurrentDictionary<uint,int>();
        internal static double LabSpeedMultiplier=1, OutputSpeedMultiplier=1, TurretRangeMultiplier=1, MiningYieldMultiplier=1, GeneratorOutputMultiplier=1, RayOutputMultiplier=1, ProliferatorOutputMultiplier=1, ProliferatorSpeedMultiplier=1;
        /// <summary>
        /// The extra items added per production crit, set by RefreshCache.
        /// </summary>
        internal static int ProductionCritBonus=1;
        internal static double ActiveDamageMultiplier=1;
        private static readonly Random cardRandom = new Random();
        /// <summary>
        /// Snapshots produced counts, keyed by the produced array instance. ConditionalWeakTable
        /// drops an entry once its array is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<int[], int[]> productionBefore = new ConditionalWeakTable<int[], int[]>();
        internal static double CritChanceRaw() { return cacheValid ? cachedCrit : Math.Min(1, Sum(HexKind.CritHex)); }
        internal static void SetPhase(string p){ Phase=p; }
        internal static void NotePaintType(uint type){ PaintTypes.AddOrUpdate(type,1,(key,count)=>Math.Min(1000000,count+1)); }
        internal static void NoteIncInsert(){ Interlocked.Increment(ref IncInserts); }
        internal static string PaintTypesText(){ if(PaintTypes.Count==0)return "-"; var keys=new List<string>(); foreach(var kv in PaintTypes) keys.Add("0x"+kv.Key.ToString("X8")+"="+kv.Value); return string.Join(",",keys.ToArray()); }
        internal static string ItemName(int itemId) { try { if(LDB.items!=null&&itemId>0){ var p=LDB.items.Select(itemId); if(p!=null&&!string.IsNullOrEmpty(p.name))return p.name; } } catch(Exception){} return "?"; }
        /// <summary>
        /// Certain and impossible chances return without touching the random generator.
        /// </summary>
        internal static bool Roll(double chance) { if(chance<=0)return false; if(chance>=1)return true; if(hitRandom==null)hitRandom=new Random(Guid.NewGuid().GetHashCode()); return hitRandom.NextDouble()<chance; }
        /// <summary>
        /// Rebuilds every cached flag and rate from Sum. If anything throws, cacheValid stays false,
        /// so the next reader retries.
        /// </summary>
        internal static void RefreshCache() {
            try {
                AmmoAllOn = Sum(HexKind.AmmoAll) > 0;
                ExtendedDurability.Counting = Sum(HexKind.KillHp) > 0;
                DoubleShotCopies = (int)Math.Round(Sum(HexKind.MuzzleAdd));
                RecipeFreeOn = Sum(HexKind.RecipeFree) > 0;
                FreeCycleChance = Sum(HexKind.EndlessRecursion);
                LabSpeedMultiplier=1+Sum(HexKind.LabScience);
                // The lab output bonus equals WizMul while any lab science boost is owned, and is
                // 0 otherwise.
                LabOutputBonus = LabSpeedMultiplier>1 ? HexNew.WizMul() : 0;
                CritProdOn = Sum(HexKind.CritProd) > 0;
                PuristOn = Sum(HexKind.StackSizeMax) > 0;
                PenetrationOn = Sum(HexKind.PenetrationPct) > 0;
                WarperRefundOn = Sum(HexKind.WarperRefund) > 0;
                VeinGuardOn = Sum(HexKind.VeinGuard) > 0;
                OutputSpeedMultiplier=1+Sum(HexKind.AssemblerSpeed);
                TurretRangeMultiplier=1+Sum(HexKind.TurretBoost);
                MiningYieldMultiplier=1+Sum(HexKind.VeinGuard);
                GeneratorOutputMultiplier=1+Sum(HexKind.PowerOutputPct);
                // The ray output multiplier builds on the generator multiplier instead of on 1.
                RayOutputMultiplier=GeneratorOutputMultiplier+Sum(HexKind.RayPowerOutputPct);
                // With no doubling card and WizMul 1, critEffect is 1: crits do ×2 damage (extra
                // 1) and yield 1 extra item. With the doubling card, critEffect is 2: ×4 damage
                // (extra 3) and 3 extra items.
                double critEffect = (Sum(HexKind.CritEffectDouble) > 0 ? 2 : 1) * HexNew.WizMul();
                OutgoingCritExtra = SumRaw(HexKind.CritDmg) > 0 && !HardOff ? 2 * critEffect - 1 : 0;
                ProductionCritBonus=(int)(2*critEffect)-1;
                cachedCritDef = !HardOff && HexState.Owned.Contains("crit_def");
                oceanHpRate = Sum(HexKind.RegenHpPct);
                oceanShieldRate = Sum(HexKind.RegenShieldPct);
                // Crit defense removes half the damage per unit of critEffect, capped at 100%.
                CritDefenseReduction = cachedCritDef ? Math.Min(1, 0.5 * critEffect) : 0;
                cachedCrit = Math.Min(1, Sum(HexKind.CritHex));
                SprayHeavyOn=Sum(HexKind.SprayHeavy)>0;
                ProliferatorOutputMultiplier=1+Sum(HexKind.SprayProductPct);
                ProliferatorSpeedMultiplier=1+Sum(HexKind.SpraySpeedPct);
                SprayPowerKeep=Math.Max(0,1+Sum(HexKind.SprayPowerPct));
                WizardTaskOn=Sum(HexKind.WizardAllPct)>0 && !HexNew.WizardDone();
                cacheValid = true;
            } catch (Exception) { }
        }
        internal static bool CritDefOn() { if(!cacheValid)RefreshCache(); return cachedCritDef; }
        internal static double CritProdChance() { if(!cacheValid)RefreshCache(); return CritProdOn && !SafeMode && !HardOff ? cachedCrit : 0; }

        /// <summary>
        /// Snapshots the produced counts, but only when some effect can change outputs: spraying,
        /// production crits or the lab bonus, or the wizard task while item 6006 is an output. The
        /// snapshot array is reused for the same produced array.
        /// </summary>
        internal static void BeforeProduction(int[] produced, int[] items, bool critEligible) {
            if (HardOff||produced==null||items==null||(!ProductionSpray.Active&&!(critEligible ? CritProdOn && !SafeMode : LabOutputBonus>0)&&(!WizardTaskOn||Array.IndexOf(items,HexNew.UniverseMatrixId)<0))) return;
            int[] before = productionBefore.GetValue(produced, current => new int[current.Length]);
            Array.Copy(produced, before, produced.Length);
        }

        /// <summary>
        /// Rolls once per produced item until the headroom is reached; for example, 3 items at a
        /// 25% chance with 1 extra each give 0 to 3. A certain crit skips the rolls. The headroom
        /// keeps the caller's counts from overflowing.
        /// </summary>
        internal static int ExtraCriticalProducts(int count, double chance, int extraPerCrit, int headroom) {
            if (count<=0||chance<=0||extraPerCrit<=0||headroom<=0) return 0;
            if(chance>=1) return (int)Math.Min(headroom,(long)count*extraPerCrit);
            long extra=0;
            for(int i=0;i<count&&extra<headroom;i++) if(Roll(chance)) extra+=extraPerCrit;
            return (int)Math.Min(headroom,extra);
        }

        /// <summary>
        /// Locks on the register array itself and saturates at int.MaxValue instead of wrapping.
        /// </summary>
        internal static void AddProductStat(int[] productRegister, int item, int count) {
            if (productRegister == null || item < 0 || item >= productRegister.Length || count <= 0) return;
            lock (productRegister) productRegister[item] = (int)Math.Min(int.MaxValue, (long)productRegister[item] + count);
        }

        /// <summary>
        /// Compares each slot with the snapshot from BeforeProduction and does nothing without one.
        /// Labs add delta × LabOutputBonus, truncated, for items 6001 to 6006 only; for example, a
        /// delta of 2 with bonus 1 adds 2. Other producers roll crits. The extra items are also
        /// counted in the product statistics and output buffers.
        /// </summary>
        internal static void AfterProduction(int[] produced, int[] items, int[] productRegister, bool lab = false) {
            if (HardOff||produced==null||items==null||(!ProductionSpray.Active&&!(lab ? LabOutputBonus>0 : CritProdOn && !SafeMode)&&(!WizardTaskOn||Array.IndexOf(items,HexNew.UniverseMatrixId)<0))) return;
            int[] before;
            if (!productionBefore.TryGetValue(produced, out before)) return;
            double chance = lab ? 0 : CritProdChance();
            for (int i = 0; i < Math.Min(produced.Length, items.Length); i++) {
                int delta=produced[i]-before[i]; if(delta<=0)continue;
                int extra = lab && LabOutputBonus>0 && items[i]>=6001 && items[i]<=6006 ? (int)Math.Min((double)int.MaxValue-produced[i],delta*LabOutputBonus) : ExtraCriticalProducts(delta,chance,ProductionCritBonus,int.MaxValue-produced[i]);
                int item = items[i];
                produced[i] += extra;
                AddProductStat(productRegister, item, extra);
                OutputBuffers.MarkArray(produced, i, item, delta+extra);
                if(WizardTaskOn) HexNew.RecordProduction(item,delta+extra);
            }
        }

        /// <summary>
        /// HexNew adjusts the damage first. Then, with crit defense on, a crit roll cuts it,
        /// rounding up; for example, 100 damage with 0.5 reduction becomes 50. Non-positive damage
        /// and HardOff pass the value through.
        /// </summary>
        internal static int OnMechaDamage(Mecha m, int dmg) {
            try {
                if (dmg <= 0) return dmg;
                if(HardOff)return dmg;
                dmg=HexNew.OnDamage(dmg);
                if (!CritDefOn()) return dmg;
                if (Roll(CritChanceRaw()))return (int)Math.Ceiling(dmg*(1-CritDefenseReduction));
            } catch (Exception) { }
            return dmg;
        }

        /// <summary>
        /// Each prefab value is captured the first time a pass sees it, before any card changes it.
        /// Turning a card off restores these baselines.
        /// </summary>
        private static readonly Dictionary<int,long> baseGen=new Dictionary<int,long>();
        private static readonly Dictionary<int,float> baseRange=new Dictionary<int,float>();
        private static readonly Dictionary<int,float> baseSpaceRange=new Dictionary<int,float>();
        private static readonly Dictionary<int,int> baseRof=new Dictionary<int,int>();
        private static readonly Dictionary<int,int> baseMuzzleIv=new Dictionary<int,int>();
        private static readonly Dictionary<int,int> baseRoundIv=new Dictionary<int,int>();
        private static readonly Dictionary<int,int> baseAssembler=new Dictionary<int,int>();
        private static readonly Dictionary<int,int> baseEjCharge=new Dictionary<int,int>(), baseEjCold=new Dictionary<int,int>();
        private static readonly Dictionary<int,int> baseSlCharge=new Dictionary<int,int>(), baseSlCold=new Dictionary<int,int>();
        private static readonly Dictionary<int,long> baseWork=new Dictionary<int,long>(), baseIdle=new Dictionary<int,long>();
        private static readonly HashSet<int> pcIds=new HashSet<int>();
        /// <summary>
        /// Keyed by planet ID in the high bits and entity ID in the low 32 bits. Each entry holds
        /// the values last written to that built component, so a later pass can tell its own write
        /// from another writer's.
        /// </summary>
        private static readonly Dictionary<long,long[]> pcWrote=new Dictionary<long,long[]>();
        private static readonly Dictionary<long,long[]> genWrote=new Dictionary<long,long[]>();
        private static bool pcIdsReady;
        private static bool laserApplied;
        internal static bool IsPowerCutTarget(int itemId){ if(!pcIdsReady)BuildPowerCutIds(); return pcIds.Contains(itemId); }
        /// <summary>
        /// The cut targets are assemblers with a Particle recipe type and silos. The set is built
        /// once and logged.
        /// </summary>
        private static void BuildPowerCutIds(){ pcIdsReady=true; try{ foreach(var p in LDB.items.dataArray){ if(p==null||p.prefabDesc==null)continue; var d=p.prefabDesc; bool isTarget=d.isAssembler&&d.assemblerRecipeType==ERecipeType.Particle||d.isSilo; if(isTarget)pcIds.Add(p.ID);} Plugin.Log.LogInfo("power cut targets: "+pcIds.Count+" ids ["+string.Join(",",new List<int>(pcIds).ConvertAll(x=>x.ToString()).ToArray())+"]"); }catch(Exception ex){Plugin.Log.LogWarning("power cut ids: "+ex.Message);} }
        /// <summary>
        /// Runs once per loaded game. Miner components whose speed equals exactly the stock speed ×
        /// the old combined rate go back to stock; for example, vein guard with WizMul 1 gives rate
        /// 2, so miners at 20000 are reset to 10000. A rate of 1 or less changes nothing.
        /// </summary>
        private static void RestoreLegacyMinerComponents(bool veinOn, bool overOn) {
            if (legacyMinerComponentsRestored || !HexState.IsLoadedGame) return;
            legacyMinerComponentsRestored = true;
            double rate = (veinOn ? 1 + HexNew.WizMul() : 1) * (overOn ? 1 + Sum(HexKind.AssemblerSpeed) : 1);
            if (rate <= 1) return;
            int legacySpeed = (int)Math.Round(StockMinerSpeed * rate);
            ForEachFactory(factory => {
                FactorySystem fs=factory.factorySystem;
                if(fs?.minerPool==null)return;
                for(int i=1;i<Math.Min(fs.minerCursor,fs.minerPool.Length);i++) {
                    ref MinerComponent miner = ref fs.minerPool[i];
                    if (miner.id == i && miner.speed == legacySpeed)
                        miner.speed = StockMinerSpeed;
                }
            });
        }
        /// <summary>
        /// Runs once per session. If a mining multiplier was stored, it is divided out of the
        /// global mining scale through Layer with a multiplier of 1, which also resets the stored
        /// layer.
        /// </summary>
        private static void RestoreLegacyMiningScale() {
            if (legacyMineRestored) return;
            legacyMineRestored = true;
            if (GameMain.history == null) return;
            double mul;
            if (!HexState.Bases.TryGetValue("mine#m", out mul)) return;
            if (Math.Abs(mul - 1) < 1e-9) return;
            GameMain.history.miningSpeedScale = (float)Layer("mine", GameMain.history.miningSpeedScale, 0, 1);
            Plugin.Log.LogInfo("mine: legacy global miningSpeedScale restored, now " + GameMain.history.miningSpeedScale);
        }
        private static bool legacyMineRestored;
        private static bool legacyMinerComponentsRestored;
        private const int StockMinerSpeed = 10000;
        private static int globalPassCounter, speedCounter;
        private static double lastAmmoCount;
        private static bool asmWasOn, fracWasOn, ejWasOn;

        /// <summary>
        /// Runs the factory-speed pass on every tenth call, and the global passes every 600 calls,
        /// or every 60 with the compatibility flag set; a dirty pass runs both at once. Each pass
        /// also runs while its card was on last time, so a removed card gets one run that restores
        /// the baselines.
        /// </summary>
        internal static void MiscTick() {
            try {
                if (GameMain.data == null) return;
                globalPassCounter++;
                bool dirty=dirtyPass;
                bool globalPass=dirty || globalPassCounter%(Compat.GenesisBook?60:600)==0;
                double ammoCount=GameplayHooks.AmmoCount();
                // A change in the fired-ammo count shifts the per-type ammo bonus, so the damage
                // scales are rebuilt.
                if(Math.Abs(ammoCount-lastAmmoCount)>0.000000001){lastAmmoCount=ammoCount;ApplyDamageScales();}
                HexBelts.UpdateBonus();
                bool veinOn=Sum(HexKind.VeinGuard)>0;
                bool overOn=Sum(HexKind.AssemblerSpeed)>0;
                bool sprayOn=Sum(HexKind.SprayHeavy)>0;
                bool fracOn=Sum(HexKind.Fractionator)>0;
                bool ejOn=Sum(HexKind.EjectorSpeed)>0;
                bool turOn=Sum(HexKind.TurretBoost)>0;
                bool pcOn=Sum(HexKind.PowerCut)>0;
                bool genOn=Sum(HexKind.GenBoost)>0;
                bool windOn=Sum(HexKind.WindBoost)>0;
                bool dropOn=Sum(HexKind.DropBoost)>0;
                RestoreLegacyMinerComponents(veinOn, overOn);
                RestoreLegacyMiningScale();
                bool factorySpeedOn=overOn||sprayOn||fracOn||ejOn;
                // The counter advances only on calls that reach this check. A remainder of 1 makes
                // the first such call run at once.
                if (factorySpeedOn || asmWasOn || fracWasOn || ejWasOn) { if (dirty || (speedCounter = speedCounter + 1) % 10 == 1) FactorySpeedPass(overOn,fracOn,ejOn); }
                if (globalPass) {
                    if (turOn || turretDone) TurretPass(turOn);
                    if (pcOn || pcWasOn || Sum(HexKind.PowerDrainPct)>0) PowerCutPass(pcOn);
                    if (genOn || genWasOn) GenPass(genOn);
                    if (windOn || windWasOn) WindPass(windOn);
                    if (dropOn || dropWasOn) DropPass(dropOn);
                    if ((Sum(HexKind.StarLumPct)>0||Sum(HexKind.SolarSailPowerPct)>0||windOn||starsWasOn)) ApplyStars();
                }
                // While the laser boost is owned, the ammo lock is reasserted every tick.
                if(Sum(HexKind.LaserBoost)>0&&GameMain.mainPlayer!=null&&GameMain.mainPlayer.mecha!=null) ApplyAmmoLock(GameMain.mainPlayer.mecha);
                dirtyPass=false;
            } catch (Exception e) { Plugin.Log.LogWarning("misc: " + e.Message); }
        }
        private static bool pcWasOn, genWasOn, windWasOn, dropWasOn;
        private static int sig=-1;

        /// <summary>
        /// Works in two stages. First, prefab values are set from their cached baselines: for
        /// example, assembler speed 10000 with AssemblerSpeed 0.5 becomes 15000. Second, each built
        /// component is copied from its prefab. The *WasOn flags at the end keep one more pass
        /// running after a card is removed.
        /// </summary>
        private static void FactorySpeedPass(bool over, bool frac, bool eject) {
            double wiz = HexNew.WizMul();
            double asmMul = over ? 1 + Sum(HexKind.AssemblerSpeed) : 1;
            bool launchersBoosted = eject || over;
            // Launch frames are divided by this rate. With the ejector card, WizMul 1 and no
            // assembler boost, the rate is 5, so a 120-frame charge becomes 24 frames.
            double launchRate = (eject ? 1 + 4 * wiz : 1) * asmMul;
            // The fractionator chance is the base chance × 50 × WizMul, capped at 1.
            double fracMul = 50 * wiz;
            foreach (var proto in LDB.items.dataArray) {
                if (proto == null || proto.prefabDesc == null) continue;
                PrefabDesc d = proto.prefabDesc;
                if (d.isAssembler && d.assemblerSpeed > 0) {
                    int baseSpeed;
                    if (!baseAssembler.TryGetValue(proto.ID, out baseSpeed)) { baseAssembler[proto.ID] = d.assemblerSpeed; baseSpeed = d.assemblerSpeed; }
                    int want = over ? (int)Math.Round(baseSpeed * asmMul) : baseSpeed;
                    if (want < 1) want = 1;
                    if (d.assemblerSpeed != want) d.assemblerSpeed = want;
                }
                if (d.isEjector) {
                    int charge, cold;
                    if (!baseEjCharge.TryGetValue(proto.ID, out charge)) { baseEjCharge[proto.ID] = d.ejectorChargeFrame; charge = d.ejectorChargeFrame; }
                    if (!baseEjCold.TryGetValue(proto.ID, out cold)) { baseEjCold[proto.ID] = d.ejectorColdFrame; cold = d.ejectorColdFrame; }
                    d.ejectorChargeFrame = launchersBoosted ? LaunchFrames(charge, launchRate) : charge;
                    d.ejectorColdFrame = launchersBoosted ? LaunchFrames(cold, launchRate) : cold;
                }
                if (d.isSilo) {
                    int charge, cold;
                    if (!baseSlCharge.TryGetValue(proto.ID, out charge)) { baseSlCharge[proto.ID] = d.siloChargeFrame; charge = d.siloChargeFrame; }
                    if (!baseSlCold.TryGetValue(proto.ID, out cold)) { baseSlCold[proto.ID] = d.siloColdFrame; cold = d.siloColdFrame; }
                    d.siloChargeFrame = launchersBoosted ? LaunchFrames(charge, launchRate) : charge;
                    d.siloColdFrame = launchersBoosted ? LaunchFrames(cold, launchRate) : cold;
                }
            }
            ForEachFactory(f => {
                FactorySystem fs = f.factorySystem;
                if (fs == null) return;
                if (over || asmWasOn) {
                    AssemblerComponent[] asms = fs.assemblerPool;
                    if (asms != null) {
                        int lim = Math.Min(asms.Length, fs.assemblerCursor);
                        for (int i = 1; i < lim; i++) {
                            if (asms[i].id != i) continue;
                            ItemProto p = ProtoOf(f, asms[i].entityId);
                            if (p == null || p.prefabDesc == null) continue;
                            int speed = p.prefabDesc.assemblerSpeed;
                            if (speed > 0 && asms[i].speed != speed) asms[i].speed = speed;
                        }
                    }
                }
                if (over || asmWasOn) {
                    LabComponent[] labs = null;
                    try { labs = fs.labPool; } catch (Exception) { }
                    int lim = labs != null ? Math.Min(labs.Length, fs.labCursor) : 0;
                    if (labs != null && lim > 1) {
                        // Lab speed comes from the prefab's labAssembleSpeed, which this pass
                        // never changes. That prefab value always stays the baseline.
                        double labMul = 1 + Sum(HexKind.AssemblerSpeed);
                        for (int i = 1; i < lim; i++) {
                            if (labs[i].id != i) continue;
                            ItemProto p = ProtoOf(f, labs[i].entityId);
                            if (p == null || p.prefabDesc == null) continue;
                            int baseSpeed = p.prefabDesc.labAssembleSpeed;
                            if (baseSpeed <= 0) continue;
                            int want = over ? (int)Math.Round(baseSpeed * labMul) : baseSpeed;
                            if (want < 1) want = 1;
                            if (labs[i].speed != want) labs[i].speed = want;
                        }
                    }
                }
                if (frac || fracWasOn || over || asmWasOn) {
                    FractionatorComponent[] fracs = fs.fractionatorPool;
                    if (fracs != null) {
                        int lim = Math.Min(fracs.Length, fs.fractionatorCursor);
                        for (int i = 1; i < lim; i++) {
                            if (fracs[i].id != i) continue;
                            // The fractionator base chance is read from its recipe rather than
                            // from a cached value, so restoring it needs no stored state.
                            float baseProb = BaseFracProb(fracs[i].fluidId);
                            float want = (float)(frac ? Math.Min(1, baseProb * fracMul) : baseProb);
                            if (baseProb > 0 && Math.Abs(fracs[i].produceProb - want) > 1e-5f) fracs[i].produceProb = want;
                        }
                    }
                }
                if (launchersBoosted || ejWasOn) {
                    EjectorComponent[] ejectors = fs.ejectorPool;
                    if (ejectors != null) {
                        int lim = Math.Min(ejectors.Length, fs.ejectorCursor);
                        for (int i = 1; i < lim; i++) {
                            if (ejectors[i].id != i) continue;
                            ItemProto p = ProtoOf(f, ejectors[i].entityId);
                            if (p == null || p.prefabDesc == null) continue;
                            // Built ejectors and silos hold their spend values as the prefab frame
                            // count × 10000.
                            int charge = p.prefabDesc.ejectorChargeFrame * 10000;
                            if (charge > 0 && ejectors[i].chargeSpend != charge) ejectors[i].chargeSpend = charge;
                            int cold = p.prefabDesc.ejectorColdFrame * 10000;
                            if (cold > 0 && ejectors[i].coldSpend != cold) ejectors[i].coldSpend = cold;
                        }
                    }
                    SiloComponent[] silos = fs.siloPool;
                    if (silos != null) {
                        int lim = Math.Min(silos.Length, fs.siloCursor);
                        for (int i = 1; i < lim; i++) {
                            if (silos[i].id != i) continue;
                            ItemProto p = ProtoOf(f, silos[i].entityId);
                            if (p == null || p.prefabDesc == null) continue;
                            int charge = p.prefabDesc.siloChargeFrame * 10000;
                            if (charge > 0 && silos[i].chargeSpend != charge) silos[i].chargeSpend = charge;
                            int cold = p.prefabDesc.siloColdFrame * 10000;
                            if (cold > 0 && silos[i].coldSpend != cold) silos[i].coldSpend = cold;
                        }
                    }
                }
            });
            asmWasOn = over;
            fracWasOn = frac;
            ejWasOn = launchersBoosted;
        }

        /// <summary>
        /// Rounds half away from zero with a minimum of 1 frame; for example, 7 frames at rate 2
        /// give 4.
        /// </summary>
        internal static int LaunchFrames(int baseline, double rate) {
            return Math.Max(1, (int)Math.Round(baseline / rate, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Takes the first fractionator recipe whose first input is this fluid and returns the
        /// result count / input count; for example, 1 output per 100 inputs gives 0.01. Returns 0
        /// when there is no result, the input count is not positive, or the lookup throws.
        /// </summary>
        private static float BaseFracProb(int fluidId) {
            try {
                RecipeProto[] recipes = RecipeProto.fractionatorRecipes;
                if (recipes == null) return 0;
                foreach (RecipeProto r in recipes) {
                    if (r == null || r.Items == null || r.Items.Length == 0 || r.Items[0] != fluidId) continue;
                    int need = r.ItemCounts != null && r.ItemCounts.Length > 0 ? r.ItemCounts[0] : 1;
                    int result = r.Results != null && r.Results.Length > 0 ? r.Results[0] : 0;
                    int got = r.ResultCounts != null && r.ResultCounts.Length > 0 ? r.ResultCounts[0] : 1;
                    if (need <= 0) return 0;
                    return result > 0 ? (float)got / need : 0;
                }
            } catch (Exception) { }
            return 0;
        }

        private static bool turretDone, turretLogged;
        /// <summary>
        /// Player turret prefabs get their range, space range and turretROF scaled by 1 +
        /// TurretBoost. The muzzle and round intervals are held at their baselines. With the card
        /// off, every value returns to its recorded baseline.
        /// </summary>
        private static void TurretPass(bool on){turretDone=on;double m=1+Sum(HexKind.TurretBoost);
            int seen=0;
            foreach(var proto in LDB.items.dataArray){
                if(proto==null||proto.prefabDesc==null)continue;PrefabDesc d=proto.prefabDesc;if(!HexNew.IsPlayerTurret(d))continue;float baseline;
                if(!baseRange.TryGetValue(proto.ID,out baseline)){baseline=d.turretMaxAttackRange;baseRange[proto.ID]=baseline;}
                float spaceBase;if(!baseSpaceRange.TryGetValue(proto.ID,out spaceBase)){spaceBase=d.turretSpaceAttackRange;baseSpaceRange[proto.ID]=spaceBase;}
                int rofBase;if(!baseRof.TryGetValue(proto.ID,out rofBase)){rofBase=d.turretROF;baseRof[proto.ID]=rofBase;}
                int muzzleBase;if(!baseMuzzleIv.TryGetValue(proto.ID,out muzzleBase)){muzzleBase=d.turretMuzzleInterval;baseMuzzleIv[proto.ID]=muzzleBase;}
                int roundBase;if(!baseRoundIv.TryGetValue(proto.ID,out roundBase)){roundBase=d.turretRoundInterval;baseRoundIv[proto.ID]=roundBase;}
                float want=on?(float)(baseline*m):baseline;
                float wantSpace=on&&spaceBase>0?(float)(spaceBase*m):spaceBase;
                int wantRof=on&&rofBase>0?(int)Math.Round(rofBase*m):rofBase;
                if(d.turretMaxAttackRange!=want)d.turretMaxAttackRange=want;
                if(d.turretSpaceAttackRange!=wantSpace)d.turretSpaceAttackRange=wantSpace;
                if(d.turretMuzzleInterval!=muzzleBase)d.turretMuzzleInterval=muzzleBase;
                if(d.turretRoundInterval!=roundBase)d.turretRoundInterval=roundBase;
                if(d.turretROF!=wantRof)d.turretROF=wantRof;
                seen++;}
            if(!turretLogged){turretLogged=true;Plugin.Log.LogInfo("turret prefab scan: "+seen+" turrets");}
        }
        private static bool powerCutDone;
        /// <summary>
        /// Prefab work energy becomes the baseline × overload × the cut 1/(1 + 9 × WizMul), at
        /// least 1 unless the baseline is 0; for example, 100000 with WizMul 1 gives 10000. Built
        /// consumers are then set to the prefab values. A consumer is adopted only while it holds
        /// the baseline or the prefab value, and it is released once another writer changes it.
        /// </summary>
        private static void PowerCutPass(bool on){double overload=1+Sum(HexKind.PowerDrainPct);pcWasOn=on||overload!=1;double cut=on?1.0/(1.0+9*HexNew.WizMul()):1.0; int pN=0;
            foreach(var p in LDB.items.dataArray){if(p==null||p.prefabDesc==null)continue;if(!IsPowerCutTarget(p.ID))continue;
                long bw;if(!baseWork.TryGetValue(p.ID,out bw)){baseWork[p.ID]=p.prefabDesc.workEnergyPerTick;bw=p.prefabDesc.workEnergyPerTick;}
                long bi;if(!baseIdle.TryGetValue(p.ID,out bi)){baseIdle[p.ID]=p.prefabDesc.idleEnergyPerTick;bi=p.prefabDesc.idleEnergyPerTick;}
                long wantW=bw==0?0:Math.Max(1,(long)Math.Round(bw*overload*cut));long wantI=HexNew.ScaleEnergy(bi,overload);
                if(p.prefabDesc.workEnergyPerTick!=wantW)p.prefabDesc.workEnergyPerTick=wantW;if(p.prefabDesc.idleEnergyPerTick!=wantI)p.prefabDesc.idleEnergyPerTick=wantI;pN++;}
            int built=0;
            ForEachFactory(f=>{
                PowerSystem ps=f.powerSystem;if(ps==null||ps.consumerPool==null)return;
                int pn=f.planet!=null?f.planet.id:0;
                for(int i=1;i<Math.Min(ps.consumerCursor,ps.consumerPool.Length);i++){
                    if(ps.consumerPool[i].id!=i)continue;
                    int entityId=ps.consumerPool[i].entityId;
                    ItemProto proto=ProtoOf(f,entityId);if(proto==null||proto.prefabDesc==null)continue;
                    if(!IsPowerCutTarget(proto.ID))continue;
                    long prefabWork=proto.prefabDesc.workEnergyPerTick,prefabIdle=proto.prefabDesc.idleEnergyPerTick;
                    // Shifting the planet ID up by 40 bits keeps keys unique across planets for
                    // any non-negative entity ID.
                    long key=((long)pn<<40)+(uint)entityId;long[] wrote;
                    if(pcWrote.TryGetValue(key,out wrote)){
                        if(ps.consumerPool[i].workEnergyPerTick==wrote[0]){
                            if(ps.consumerPool[i].workEnergyPerTick!=prefabWork)ps.consumerPool[i].workEnergyPerTick=prefabWork;
                            if(ps.consumerPool[i].idleEnergyPerTick==wrote[1]&&ps.consumerPool[i].idleEnergyPerTick!=prefabIdle)ps.consumerPool[i].idleEnergyPerTick=prefabIdle;
                            wrote[0]=prefabWork;wrote[1]=prefabIdle;built++;continue;
                        }
                        pcWrote.Remove(key);continue;
                    }
                    long bw;if(!baseWork.TryGetValue(proto.ID,out bw))continue;
                    long bi;if(!baseIdle.TryGetValue(proto.ID,out bi))bi=prefabIdle;
                    if(ps.consumerPool[i].workEnergyPerTick==bw||ps.consumerPool[i].workEnergyPerTick==prefabWork){
                        ps.consumerPool[i].workEnergyPerTick=prefabWork;
                        long wantI=(long)Math.Round(bi*overload*cut);if(ps.consumerPool[i].idleEnergyPerTick==bi||ps.consumerPool[i].idleEnergyPerTick==wantI)ps.consumerPool[i].idleEnergyPerTick=prefabIdle;
                        pcWrote[key]=new long[]{prefabWork,prefabIdle};built++;}
                }});
            if(!powerCutDone){powerCutDone=true;Plugin.Log.LogInfo("power cut: "+pN+" prefabs, "+built+" built consumers");}
        }
        private static bool genLogged;
        /// <summary>
        /// Only item 2204's generator output is scaled, by 1 + GenBoost. Built generators follow
        /// the same ownership rule as the power cut pass. A generator is adopted only while it
        /// holds the baseline or the target, and forgotten once another writer changes it.
        /// </summary>
        private static void GenPass(bool on){genWasOn=on;int n=0;
            foreach(var proto in LDB.items.dataArray){if(proto==null||proto.prefabDesc==null)continue;PrefabDesc d=proto.prefabDesc;if(!d.isPowerGen||d.genEnergyPerTick<=0)continue;
                if(proto.ID!=2204) continue;
                long baseG;if(!baseGen.TryGetValue(proto.ID,out baseG)){baseGen[proto.ID]=d.genEnergyPerTick;baseG=d.genEnergyPerTick;}
                long want=on?(long)Math.Round(baseG*(1+Sum(HexKind.GenBoost))):baseG;
                if(d.genEnergyPerTick!=want)d.genEnergyPerTick=want;
                n++;}
            ForEachFactory(f=>{PowerSystem ps=f.powerSystem;if(ps==null||ps.genPool==null)return;int pn=f.planet!=null?f.planet.id:0;
                for(int i=1;i<Math.Min(ps.genCursor,ps.genPool.Length);i++){if(ps.genPool[i].id!=i)continue;ItemProto proto=ProtoOf(f,ps.genPool[i].entityId);if(proto==null||proto.prefabDesc==null)continue;long baseG;if(!baseGen.TryGetValue(proto.ID,out baseG))continue;
                    long want=on?(long)Math.Round(baseG*(1+Sum(HexKind.GenBoost))):baseG;long key=((long)pn<<40)+(uint)ps.genPool[i].entityId;
                    long[] wrote;if(genWrote.TryGetValue(key,out wrote)){if(ps.genPool[i].genEnergyPerTick==wrote[0]){if(ps.genPool[i].genEnergyPerTick!=want)ps.genPool[i].genEnergyPerTick=want;wrote[0]=want;}else genWrote.Remove(key);continue;}
                    if(ps.genPool[i].genEnergyPerTick==baseG||ps.genPool[i].genEnergyPerTick==want){ps.genPool[i].genEnergyPerTick=want;genWrote[key]=new long[]{want};}}});
            if(!genLogged){genLogged=true;Plugin.Log.LogInfo("thermal power buildings: "+n);}
        }
        private static bool windLogged;
        /// <summary>
        /// Planet wind strength is scaled by 1 + 10 × WizMul while the card is on, and returns to
        /// its remembered base when off. Any exception ends the pass quietly.
        /// </summary>
        private static void WindPass(bool on){windWasOn=on;int n=0;try{StarData[] stars=GameMain.galaxy!=null?GameMain.galaxy.stars:null;if(stars==null)return;double mult=on?1+10*HexNew.WizMul():1.0;
                foreach(StarData s in stars){if(s==null||s.planets==null)continue;foreach(PlanetData pl in s.planets){if(pl==null)continue;
                    pl.windStrength=(float)ScaleFromBase("wind"+pl.id,pl.windStrength,mult);n++;}}}catch(Exception){}
            if(!windLogged){windLogged=true;Plugin.Log.LogInfo("wind/solar x11 on "+n+" planets");}
        }
        /// <summary>
        /// Enemy durability is raised by 75% × WizMul while a drop boost card is owned.
        /// </summary>
        internal static double DropEnemyHpMul() {
            if (Sum(HexKind.DropBoost) <= 0) return 1;
            return 1 + 0.75 * HexNew.WizMul();
        }
        private static bool dropLogged;
        /// <summary>
        /// The drop scale goes through Layer. The old multiplier is divided out before 1 +
        /// DropBoost is applied, and turning the card off writes a multiplier of 1.
        /// </summary>
        private static void DropPass(bool on){dropWasOn=on;GameHistoryData h=GameMain.history;if(h==null)return;
            double mult=1+Sum(HexKind.DropBoost);h.enemyDropScale=(float)Layer("drop",h.enemyDropScale,0,mult);
            if(on && !dropLogged){dropLogged=true;Plugin.Log?.LogInfo("dark fog drop multiplier x"+mult);}
        }
        private static readonly Dictionary<string,double> stellarBase=new Dictionary<string,double>();
        private static readonly Dictionary<string,double> stellarWritten=new Dictionary<string,double>();
        private static readonly Dictionary<string,double> stellarMultiplier=new Dictionary<string,double>();
        private static readonly Dictionary<int,StarData> knownStars=new Dictionary<int,StarData>();
        private static readonly Dictionary<int,DysonSphere> knownSpheres=new Dictionary<int,DysonSphere>();
        /// <summary>
        /// For a star that ApplyStars has scaled with a multiplier other than 1, this returns its
        /// stored unboosted luminosity raised to 0.33 and rounded to three decimals. Every other
        /// star gets the game's dysonLumino.
        /// </summary>
        internal static float SphereInitializationLuminosity(StarData star){
            StarData known;if(!knownStars.TryGetValue(star.index,out known)||known!=star)return star.dysonLumino;string key="star"+star.index;double multiplier;double baseValue;
            if(!stellarMultiplier.TryGetValue(key,out multiplier)||multiplier==1||!stellarBase.TryGetValue(key,out baseValue))return star.dysonLumino;return Mathf.Round((float)Math.Pow((float)baseValue,0.33f)*1000f)/1000f;
        }
        /// <summary>
        /// Keeps an in-memory baseline per key. If the current value is more than 1% away from both
        /// the last value written and the baseline, another writer changed it, and the baseline is
        /// rebuilt by dividing by the last multiplier. For example, base 1 written ×2 as 2 and then
        /// set to 3 elsewhere gives a new base of 1.5. Smaller drifts are treated as rounding.
        /// </summary>
        private static double ScaleFromBase(string key,double current,double multiplier){double baseValue;
            if(!stellarBase.TryGetValue(key,out baseValue))baseValue=current;else{double previous=stellarWritten[key];if(Math.Abs(current-previous)>Math.Abs(previous)*0.01+0.000001&&Math.Abs(current-baseValue)>Math.Abs(baseValue)*0.01+0.000001)baseValue=current/Math.Max(0.000001,stellarMultiplier[key]);}
            double written=baseValue*multiplier;stellarBase[key]=baseValue;stellarWritten[key]=written;stellarMultiplier[key]=multiplier;return written;
        }
        private static void ResetStellarBaselines(){stellarBase.Clear();stellarWritten.Clear();stellarMultiplier.Clear();knownStars.Clear();knownSpheres.Clear();}
        private static bool starsWasOn;
        private static bool starCompatLogged;
        /// <summary>
        /// Scales star luminosity by 1 + StarLumPct. Planet luminosity also takes the wind factor 1
        /// + 10 × WindBoost. Dyson sphere yields per node, frame and shell take the star factor,
        /// and sails also take 1 + SolarSailPowerPct. A star or sphere that was replaced by a new
        /// object loses its stale baseline. A sphere whose yields changed is marked for power
        /// recalculation.
        /// </summary>
        private static void ApplyStars(){try{double lumPct=Sum(HexKind.StarLumPct);double sailPct=1+Sum(HexKind.SolarSailPowerPct);double windPct=1+Sum(HexKind.WindBoost)*10;starsWasOn=lumPct>0||sailPct>1||windPct>1;
            StarData[] stars=GameMain.galaxy!=null?GameMain.galaxy.stars:null;if(stars==null)return;double starMul=1+lumPct;if(starMul<0.0001)starMul=1;
            for(int i=0;i<stars.Length;i++){if(stars[i]==null)continue;StarData star=stars[i];string key="star"+star.index;StarData known;if(!knownStars.TryGetValue(star.index,out known)||known!=star){knownStars[star.index]=star;stellarBase.Remove(key);}star.luminosity=(float)ScaleFromBase(key,star.luminosity,starMul);
                PlanetData[] ps=stars[i].planets;if(ps==null)continue;for(int j=0;j<ps.Length;j++){if(ps[j]==null)continue;ps[j].luminosity=(float)ScaleFromBase("plum"+ps[j].id,ps[j].luminosity,starMul*windPct);}}
            DysonSphere[] spheres=GameMain.data!=null?GameMain.data.dysonSpheres:null;if(spheres!=null){for(int i=0;i<spheres.Length;i++){DysonSphere ds=spheres[i];if(ds==null)continue;DysonSphere known;if(!knownSpheres.TryGetValue(i,out known)||known!=ds){knownSpheres[i]=ds;stellarBase.Remove("dsSail"+i);stellarBase.Remove("dsNode"+i);stellarBase.Remove("dsFrame"+i);stellarBase.Remove("dsShell"+i);}
                bool changed=false;long wantSail=(long)Math.Round(ScaleFromBase("dsSail"+i,ds.energyGenPerSail,starMul*sailPct));long wantNode=(long)Math.Round(ScaleFromBase("dsNode"+i,ds.energyGenPerNode,starMul));long wantFrame=(long)Math.Round(ScaleFromBase("dsFrame"+i,ds.energyGenPerFrame,starMul));long wantShell=(long)Math.Round(ScaleFromBase("dsShell"+i,ds.energyGenPerShell,starMul));
                if(ds.energyGenPerSail!=wantSail){ds.energyGenPerSail=wantSail;changed=true;}if(ds.energyGenPerNode!=wantNode){ds.energyGenPerNode=wantNode;changed=true;}if(ds.energyGenPerFrame!=wantFrame){ds.energyGenPerFrame=wantFrame;changed=true;}if(ds.energyGenPerShell!=wantShell){ds.energyGenPerShell=wantShell;changed=true;}
                if(changed)ds.needRecalculatePower=true;}}
            if(Compat.OrbitalRing&&!starCompatLogged){starCompatLogged=true;Plugin.Log.LogInfo("stars: OrbitalRing detected, external luminosity writes are absorbed instead of re-multiplied");}
            }catch(Exception e){Plugin.Log.LogWarning("stars: "+e.Message);}
        }

        internal static void ForceReapply() { sig = -1; dirtyPass = true; }
        /// <summary>
        /// Clears the saved state of a removed card: the research timer, the crown layers and kill
        /// progress, or the wizard bonus.
        /// </summary>
        internal static void PruneOrphanFlags(string id) {
            try {
                if (id == "super_brain") HexResearch.ClearTimer();
                if (id == "crown_weight") { HexState.Bases["crownL"] = 0; HexState.Bases.Remove("crownK"); Plugin.Log.LogInfo("crown removed: layers reset to 0"); }
                else if (id == "wizard_hat") { HexState.Bases["wiz"] = 0; HexState.Bases["wizP"] = 0; Plugin.Log.LogInfo("wizard hat removed: +100% reset"); }
            } catch (Exception) { }
        }
        /// <summary>
        /// Performs the same cleanup for every tracked card that is no longer owned. Used after
        /// bulk changes such as a reroll.
        /// </summary>
        internal static void PruneAllOrphans() {
            try {
                if (!HexState.Owned.Contains("super_brain")) HexResearch.ClearTimer();
                if (!HexState.Owned.Contains("crown_weight")) { HexState.Bases["crownL"] = 0; HexState.Bases.Remove("crownK"); }
                if (!HexState.Owned.Contains("wizard_hat")) { HexState.Bases["wiz"] = 0; HexState.Bases["wizP"] = 0; }
            } catch (Exception) { }
        }
        /// <summary>
        /// Reacts only to the player's own mecha. Pending kills are credited first, then crown
        /// layers are halved by integer division while progress inside the current layer is kept.
        /// For example, 5 layers with 5370 progress become 2 layers with 2370.
        /// </summary>
        internal static void OnMechaKill(Mecha m) {
            try {
                if (m == null || m != GameMain.mainPlayer?.mecha) return;
                KillTick(m);
                int layers=HexNew.CrownLayers(); if(layers <= 0) return;
                int next=layers/2;
                HexState.Bases["crownL"]=next;HexState.Bases["crownK"]=next*1000.0+HexNew.CrownKillProgress()%1000;
                ApplyAll(m);
                Plugin.Log.LogInfo("crown: died, layers "+layers+" -> "+next);
            } catch(Exception){}
        }

        /// <summary>
        /// Reapplies every mecha and history layer in a fixed order: kill buff restore, legacy HP
        /// base, HP and shield, movement, core, damage, drones, stars, guns, laser, fleet. HexNew
        /// and RefreshCache run last, so the cached flags see the final state.
        /// </summary>
        internal static void ApplyAll(Mecha m) {
            // Once per session, the stored buff times are read back, and a buff still running in
            // game time is switched on again.
            if (!kbLoaded) { kbLoaded = true; buffEnd = BGet("kbEnd", 0); nextBuffAllowed = BGet("kbNext", 0); if (buffEnd > GameMain.gameTime) ApplyKillBuff(true); }
            cacheValid=false;
            double migBase = BGet("hpLegacyBase", -1);
            // An HP base left by migration becomes the flat part of the old HP layer, with a
            // multiplier of 1, so ApplyHpLayer can unwind it on its legacy path. The key is then
            // removed.
            if (migBase >= 0) { double legacyFlat = m.hpMax - migBase; BSet("hp#f", legacyFlat > 0 ? legacyFlat : 0); BSet("hp#m", 1); HexState.Bases.Remove("hpLegacyBase"); }
            double qMul = CollectAllStatsMultiplier();
            double legMul = qMul / HexNew.CrownStatMul() * HexNew.CrownSpeedMul() * HexNew.TempSpeedMul();

            ApplyHpLayer(m, 0);
            ApplyShieldLayer(m, qMul);
            m.walkSpeed = (float)Layer("walk", m.walkSpeed, 0, (1 + Sum(HexKind.WalkPct)) * legMul);
            m.jumpSpeed = (float)Layer("jump", m.jumpSpeed, 0, (1 + Sum(HexKind.JumpPct)) * legMul);
            m.maxSailSpeed = (float)Layer("sail", m.maxSailSpeed, 0, (1 + Sum(HexKind.SailPct)) * legMul);
            m.maxWarpSpeed = (float)Layer("warp", m.maxWarpSpeed, 0, (1 + Sum(HexKind.WarpPct)) * legMul);
            // Runs once. With questCore set and no core baseline stored, the baseline is taken as
            // the current core cap divided by 1.25.
            if (BGet("questCore", 0) > 0 && BGet("coreMig", 0) <= 0) { BSet("coreMig", 1); if (!HexState.Bases.ContainsKey("core")) BSet("core", m.coreEnergyCap / 1.25); }
            m.coreEnergyCap = Layer("core", m.coreEnergyCap, 0, qMul);

            ApplyDamageScales();
            // Drone and ship damage ratios are scaled only by the change since the last applied
            // multiplier.
            ApplyHistory(HexKind.DroneDmgPct, (1 + Sum(HexKind.DroneDmgPct)) * qMul,
                (h, v) => { float f = (float)v; h.combatDroneDamageRatio *= f; h.combatShipDamageRatio *= f; });
            ApplyDroneDefenseAndSpeed(qMul);
            ApplyStars();

            // 枪炮系
            double rofMul = 1 + Sum(HexKind.AmmoRofPct); if (rofMul < .1) rofMul = .1;
            // The fire-rate factor is floored at 0.1 before this call, and each layered rate stays
            // at least 1.
            SetMechaIntLayer(m, "bulletROF", "rof_bulletROF", 0, rofMul, 1);
            foreach (string fn in new[] { "cannonROF", "plasmaROF", "missileROF" }) SetMechaIntLayer(m, fn, "rof_" + fn, 0, rofMul, 1);
            // Muzzle counts are layered with a multiplier of 1, which divides out any multiplier
            // stored earlier and keeps them at the clean value.
            SetMechaIntLayer(m, "bulletMuzzleCount", "muz_bullet", 0, 1, 1);
            foreach (string fn in new[] { "cannonMuzzleCount", "plasmaMuzzleCount", "missileMuzzleCount" }) SetMechaIntLayer(m, fn, "muz_" + fn, 0, 1, 1);
            double rangeMul = 1 + Sum(HexKind.RangePct);
            // A missing or non-positive record counts as 1. Only the ratio between the new and the
            // old range multiplier is applied, and only when it changed.
            double prevRangeMul; applied.TryGetValue(HexKind.RangePct, out prevRangeMul); if (prevRangeMul <= 0) prevRangeMul = 1;
            if (Math.Abs(rangeMul - prevRangeMul) > .000001) { ApplyMechaRange(m, rangeMul / prevRangeMul); SetApplied(HexKind.RangePct, rangeMul); }

            double laserBoost = Sum(HexKind.LaserBoost);
            double laserWizFactor = laserBoost > 0 ? HexNew.WizMul() : 1;
            double laserDamageMul = 1 + 10 * laserWizFactor, laserRangeMul = 1 + 5 * laserWizFactor;
            if (GameMain.mainPlayer != null && GameMain.mainPlayer.mecha != null) {
                Mecha mm = GameMain.mainPlayer.mecha;
                bool laserOn = HexState.Bases.ContainsKey("laserOn");
                // When WizMul changed since the boost was cached, the baselines and intervals are
                // restored, the laser keys are cleared, and the boost is rebuilt below with the
                // new factor.
                if (laserBoost > 0 && laserOn && Math.Abs(BGet("laserW", 1.0) - laserWizFactor) > 1e-9) {
                    WriteLaserFields(mm, 1.0, 1.0);
                    mm.laserLocalInterval = (int)BGet("laserB_iL", mm.laserLocalInterval);
                    mm.laserSpaceInterval = (int)BGet("laserB_iS", mm.laserSpaceInterval);
                    RemoveBases("laser"); laserApplied = false;
                    Plugin.Log.LogInfo("laser boost re-applying for wizard factor " + laserWizFactor);
                }
                if (laserBoost > 0) {
                    laserApplied = true;
                    // Saves without the laserRealCharge marker get their stored base intervals
                    // back.
                    if (laserOn && !HexState.Bases.ContainsKey("laserRealCharge")) { mm.laserLocalInterval = (int)BGet("laserB_iL", mm.laserLocalInterval); mm.laserSpaceInterval = (int)BGet("laserB_iS", mm.laserSpaceInterval); }
                    if (!HexState.Bases.ContainsKey("laserOn")) {
                        // With the legacy marker, the live fields still hold the old boost, damage
                        // × 11 and range × 6 with the interval divided by 11, so the baselines are
                        // recovered by undoing that; for example, damage 1100 gives a base of 100.
                        if (BGet("laserLegacyFix", 0) > 0) { BSet("laserB_dL", mm.laserLocalDamage / 11.0); BSet("laserB_dS", mm.laserSpaceDamage / 11.0); BSet("laserB_rL", mm.laserLocalAttackRange / 6.0); BSet("laserB_rS", mm.laserSpaceAttackRange / 6.0); BSet("laserB_iL", mm.laserLocalInterval * 11.0); BSet("laserB_iS", mm.laserSpaceInterval * 11.0); HexState.Bases.Remove("laserLegacyFix"); }
                        else { BSet("laserB_dL", mm.laserLocalDamage); BSet("laserB_dS", mm.laserSpaceDamage); BSet("laserB_rL", mm.laserLocalAttackRange); BSet("laserB_rS", mm.laserSpaceAttackRange); BSet("laserB_iL", mm.laserLocalInterval); BSet("laserB_iS", mm.laserSpaceInterval); }
                        // laserDone stays set after the boost is cached, so a later removal still
                        // triggers the rollback branch below.
                        BSet("laserOn", 1); BSet("laserW", laserWizFactor); HexState.Bases["laserDone"] = 1;
                        Plugin.Log.LogInfo("laser boost applied (baseline cached, x" + laserDamageMul.ToString("0.##") + ")");
                    }
                    WriteLaserFields(mm, laserDamageMul, laserRangeMul);
                    BSet("laserRealCharge", 1); ApplyAmmoLock(mm);
                } else if (laserApplied || laserOn || HexState.Bases.ContainsKey("laserDone")) {
                    laserApplied = false; ReleaseAmmoLock(mm);
                    if (HexState.Bases.ContainsKey("laserOn")) {
                        mm.laserLocalDamage = (int)BGet("laserB_dL", mm.laserLocalDamage); mm.laserSpaceDamage = (int)BGet("laserB_dS", mm.laserSpaceDamage);
                        mm.laserLocalAttackRange = (float)BGet("laserB_rL", mm.laserLocalAttackRange); mm.laserSpaceAttackRange = (float)BGet("laserB_rS", mm.laserSpaceAttackRange);
                        mm.laserLocalInterval = (int)BGet("laserB_iL", mm.laserLocalInterval); mm.laserSpaceInterval = (int)BGet("laserB_iS", mm.laserSpaceInterval);
                    }
                    RemoveBases("laser"); Plugin.Log.LogInfo("laser boost rolled back (card removed)");
                }
            }
            // Ship damage gets 20% × the wizard factor while a laser boost card is owned, applied
            // relatively through the recorded multiplier.
            ApplyHistory(HexKind.LaserBoost, laserBoost > 0 ? 1 + 0.2 * laserWizFactor : 1,
                (h, v) => { h.combatShipDamageRatio *= (float)v; });

            FleetBonus.Apply(m);

            HexNew.FateRoll(); HexNew.ApplyAll(m); RefreshCache();
            Plugin.Log.LogInfo("effects applied, owned=" + HexState.Owned.Count);
        }

        /// <summary>
        /// Removing by prefix clears laserOn, laserW, laserDone, the laserB_* baselines and the
        /// markers together.
        /// </summary>
        private static void RemoveBases(string prefix) {
            var dead = new List<string>();
            foreach (string k in HexState.Bases.Keys) if (k.StartsWith(prefix, StringComparison.Ordinal)) dead.Add(k);
            foreach (string k in dead) HexState.Bases.Remove(k);
        }
        private static double BGet(string key, double dflt) { double v; return HexState.Bases.TryGetValue(key, out v) ? v : dflt; }
        private static void BSet(string key, double v) { HexState.Bases[key] = v; }

        /// <summary>
        /// Unwinds the stored layer from the current value, then applies the new one. For example,
        /// current 12 with flat 0 and stored multiplier 1.2 gives clean 10, and a new multiplier of
        /// 1.5 returns 15. A game change from 12 to 14 yields a clean 11.67, so the change
        /// survives. A stored multiplier outside (1e-9, 1e9] is treated as 1.
        /// </summary>
        private static double Layer(string key, double cur, double flat, double mul) {
            double pm = BGet(key + "#m", 1); if (pm <= 1e-9 || pm > 1e9) pm = 1;
            double curClean = (cur - BGet(key + "#f", 0)) / pm;
            BSet(key + "#f", flat); BSet(key + "#m", mul);
            return curClean * mul + flat;
        }

        /// <summary>
        /// Layers an int mecha field found by reflection, rounding the result and flooring it at
        /// min. The field is written only when the value changes; a missing field is warned about
        /// once.
        /// </summary>
        private static void SetMechaIntLayer(Mecha m, string fieldName, string key, double flat, double mul, int min) {
            try { var f = typeof(Mecha).GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance); if (f == null) { if (loggedMissing.Add(fieldName)) Plugin.Log.LogWarning("mecha field not found: " + fieldName); return; }
                int curV = Convert.ToInt32(f.GetValue(m));
                int want = (int)Math.Round(Layer(key, curV, flat, mul)); if (want < min) want = min;
                if (want != curV) f.SetValue(m, want);
            } catch (Exception) { }
        }
        /// <summary>
        /// The float counterpart of SetMechaIntLayer, with no flat part. Changes of 1e-6 or less
        /// are not written back.
        /// </summary>
        private static void SetMechaFloatLayer(Mecha m, string fieldName, string key, double mul) {
            try { var f = typeof(Mecha).GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance); if (f == null) { if (loggedMissing.Add(fieldName)) Plugin.Log.LogWarning("mecha field not found: " + fieldName); return; }
                float curV = (float)Convert.ToDouble(f.GetValue(m));
                float want = (float)Layer(key, curV, 0, mul);
                if (Math.Abs(want - curV) > .000001f) f.SetValue(m, want);
            } catch (Exception) { }
        }

        /// <summary>
        /// The ammo item and auto-replenish setting are remembered the first time only. An ammo ID
        /// cleared while bullets remain is put back, and auto-replenish is held off.
        /// </summary>
        private static void ApplyAmmoLock(Mecha m) {
            try {
                if (!HexState.Bases.ContainsKey("rbAmmo")) { BSet("rbAmmo", m.ammoItemId); BSet("rbAuto", m.autoReplenishAmmo ? 1 : 0); }
                if (m.ammoItemId == 0 && m.ammoBulletCount > 0) m.ammoItemId = (int)BGet("rbAmmo", 0);
                if (m.autoReplenishAmmo) m.autoReplenishAmmo = false;
            } catch (Exception) { }
        }
        /// <summary>
        /// Restores the remembered ammo item and auto-replenish setting, then drops the keys.
        /// Without a remembered state this does nothing.
        /// </summary>
        private static void ReleaseAmmoLock(Mecha m) {
            if (!HexState.Bases.ContainsKey("rbAmmo")) return;
            try { int a = (int)BGet("rbAmmo", 0); bool auto = BGet("rbAuto", 0) > 0;
                if (m.ammoItemId == 0 && m.ammoBulletCount > 0) m.ammoItemId = a;
                m.autoReplenishAmmo = auto; } catch (Exception) { }
            HexState.Bases.Remove("rbAmmo"); HexState.Bases.Remove("rbAuto");
        }

        /// <summary>
        /// The bonus is the capacity left after the base × multiplier plus the escape bonus. The
        /// number in parentheses divides that bonus by the shield energy rate × 100.
        /// </summary>
        private static string ShieldFromHpProgress(Mecha mecha) {
            if (mecha == null) return null;
            double graceBase = BGet("shield#base", mecha.energyShieldCapacity) * BGet("shield#m", 1);
            long grace = (long)Math.Round(Math.Min(9e15, graceBase + HexNew.EscapeShieldBonus()));
            long bonus = Sum(HexKind.ShieldFromHp) > 0
                ? Math.Max(0, mecha.energyShieldCapacity - grace) : 0;
            string text = "额外护盾上限 +" + FormatShieldEnergy(bonus);
            double outputRate = mecha.energyShieldEnergyRate;
            return outputRate > 0
                ? text + "（" + (bonus / (outputRate * DurabilityUnitsPerPoint)).ToString("N0") + " 点）"
                : text;
        }

        /// <summary>
        /// Writes the energy into the end of a 16-character space buffer in KMG form, then trims
        /// the padding.
        /// </summary>
        private static string FormatShieldEnergy(long amount) {
            var text = new System.Text.StringBuilder(new string(' ', 16));
            StringBuilderUtility.WriteKMGEnergy(text,text.Length-1,amount,true,' ',' ');
            return text.ToString().Trim();
        }

        /// <summary>
        /// Capacity is the clean base × (1 + ShieldPct) × the stats multiplier, plus the durability
        /// maximum × ShieldFromHp × the energy rate, plus the escape bonus. When the capacity
        /// changed outside the layer, the change divided by the old multiplier joins the base. For
        /// example, base 1000 written ×2 as 2000 and then raised to 2500 gives a base of 1250.
        /// </summary>
        private static void ApplyShieldLayer(Mecha mecha, double statMultiplier) {
            double derived = ExtendedDurability.Maximum(mecha)
                * Sum(HexKind.ShieldFromHp)
                * Math.Max(0, mecha.energyShieldEnergyRate);
            long grace = HexNew.EscapeShieldBonus();
            double mul = (1 + Sum(HexKind.ShieldPct)) * statMultiplier;
            double baseS = BGet("shield#base", -1);
            double prevM = Math.Max(0.01, BGet("shield#m", 1));
            double prevWrote = BGet("shield#w", mecha.energyShieldCapacity);
            // With no stored base, the base is taken from the older shBase keys, or recovered by
            // removing the old flat parts and dividing by the old multiplier.
            if (baseS < 0) { double prevF = BGet("escBonus", 0); baseS = BGet("shOn", 0) > 0 ? BGet("shBase", 0) : (mecha.energyShieldCapacity - prevF - BGet("shield#f", 0)) / prevM; }
            else if (mecha.energyShieldCapacity != prevWrote && mecha.energyShieldCapacity != Math.Round(baseS * prevM)) baseS += (mecha.energyShieldCapacity - prevWrote) / prevM;
            if (baseS < 0) baseS = 0;
            double scaled = baseS * mul + derived;
            long budget = (long)Math.Round(Math.Min(9e15, scaled + grace));
            long raise = Math.Max(0, budget - mecha.energyShieldCapacity);
            mecha.energyShieldCapacity = budget;
            // Growth in capacity from the derived or escape parts is also added as stored energy.
            // Energy is then clamped so it never exceeds the new capacity.
            if (raise > 0 && (derived > 0 || grace > 0)) mecha.energyShieldEnergy += Math.Min(raise, Math.Max(0, budget - mecha.energyShieldEnergy));
            mecha.energyShieldEnergy = Math.Min(mecha.energyShieldEnergy, budget);
            BSet("shield#base", baseS); BSet("shield#w", budget); BSet("shield#m", mul); BSet("shield#f", derived);
            BSet("shBase", baseS); BSet("shOn", derived > 0 ? 1 : 0);
        }

        /// <summary>
        /// Reasserts the shield layer each tick only while a shield-from-HP or escape bonus
        /// applies. The multiplier matches CollectAllStatsMultiplier.
        /// </summary>
        private static void KeepShieldFromHp(Mecha mecha) {
            if (Sum(HexKind.ShieldFromHp) <= 0 && HexNew.EscapeShieldBonus() <= 0) return;
            double all = (HexState.QuestDone && Has(HexKind.KillQuest)) ? 1 + Sum(HexKind.AllStatsPct) : 1;
            all *= HexNew.CrownStatMul();
            ApplyShieldLayer(mecha, all);
        }

        /// <summary>
        /// Visits each factory that has a factory system. An exception inside one factory is
        /// swallowed, so the remaining planets are still processed.
        /// </summary>
        private static void ForEachFactory(Action<PlanetFactory> act){
            try{if(GameMain.data==null)return;PlanetFactory[] facs=GameMain.data.factories;if(facs==null)return;
                int lim=Math.Min(GameMain.data.factoryCount,facs.Length);
                for(int f=0;f<lim;f++){PlanetFactory fac=facs[f];if(fac==null||fac.factorySystem==null)continue;
                    try{act(fac);}catch(Exception){}
                }}catch(Exception){}
        }
        /// <summary>
        /// Returns null for an entity ID outside the pool, a slot whose ID no longer matches, or a
        /// failed lookup.
        /// </summary>
        private static ItemProto ProtoOf(PlanetFactory f, int entityId) {
            try {
                if (entityId <= 0 || f.entityPool == null || entityId >= f.entityPool.Length) return null;
                if (f.entityPool[entityId].id != entityId) return null;
                return LDB.items.Select(f.entityPool[entityId].protoId);
            } catch (Exception) { return null; }
        }

        // ---------------- 机甲科技完成的相对重应用 ----------------
        internal static double MechaTechMultiplier(int function) {
            // Returns the layer multiplier stored for the mecha stat tied to each tech function. 1
            // is returned for other functions or when nothing is stored.
            switch (function) {
                case 3: return BGet("walk#m", 1);
                case 6: return BGet("core#m", 1);
                case 11: return BGet("sail#m", 1);
                case 27: return BGet("warp#m", 1);
                case 66: return BGet("shield#m", 1);
            }
            return 1;
        }

        /// <summary>
        /// Returns the drone multiplier last applied for each combat tech function. Function 71
        /// also multiplies in the laser boost's ship damage factor.
        /// </summary>
        internal static float CombatTechMultiplier(int function) {
            switch (function) {
                case 67: return AppliedMultiplier(HexKind.DroneDmgPct);
                case 68:
                case 72: return AppliedMultiplier(HexKind.DroneRofPct);
                case 69:
                case 73: return AppliedMultiplier(HexKind.DroneDurPct);
                case 71: return AppliedMultiplier(HexKind.DroneDmgPct) * AppliedMultiplier(HexKind.LaserBoost);
            }
            return 1;
        }

        /// <summary>
        /// A missing or non-positive record counts as 1.
        /// </summary>
        private static float AppliedMultiplier(HexKind kind) {
            double value;
            return applied.TryGetValue(kind, out value) && value > 0 ? (float)value : 1;
        }

        /// <summary>
        /// The quest bonus counts only after completion while a kill quest card is owned, and is
        /// then multiplied by the crown multiplier.
        /// </summary>
        private static double CollectAllStatsMultiplier() {
            double all = (HexState.QuestDone && Sum(HexKind.KillQuest) > 0) ? 1 + Sum(HexKind.AllStatsPct) : 1;
            return all * HexNew.CrownStatMul();
        }

        /// <summary>
        /// The lonely-warrior bonus is added to the card percentages before the stats multiplier,
        /// and covers both drones and ships.
        /// </summary>
        private static void ApplyDroneDefenseAndSpeed(double qMul) {
            ApplyHistory(HexKind.DroneRofPct, (1 + Sum(HexKind.DroneRofPct)
                + HexNew.LonelyBonus) * qMul,
                (h, v) => { float f = (float)v; h.combatDroneROFRatio *= f; h.combatShipROFRatio *= f; });
            ApplyHistory(HexKind.DroneDurPct, (1 + Sum(HexKind.DroneDurPct)
                + HexNew.LonelyBonus) * qMul,
                (h, v) => { float f = (float)v; h.combatDroneDurabilityRatio *= f; h.combatShipDurabilityRatio *= f; });
        }

        /// <summary>
        /// Writes relatively: the setter multiplies by target / previous; for example, a previous
        /// 1.2 and target 1.5 give ×1.25. Changes under 1e-6 are skipped. The new target is
        /// recorded only when the setter succeeds, so a failed write is retried against the old
        /// ratio.
        /// </summary>
        private static void ApplyHistory(HexKind k, double target, Action<GameHistoryData, double> setter) {
            if (GameMain.history == null) return;
            double prev;
            applied.TryGetValue(k, out prev); if (prev <= 0) prev = 1;
            if (Math.Abs(target - prev) < .000001) return;
            try { setter(GameMain.history, target / prev); SetApplied(k, target); }
            catch (Exception e) { Plugin.Log.LogWarning("apply hist " + k + ": " + e.Message); }
        }
    }

}
