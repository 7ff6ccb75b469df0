/*
 * Persists per-save hex progress and turns the mecha core level into pending draws. HexState keeps
 * run state in static fields and mirrors them into a serializable Blob, written as JSON under the
 * config folder in one file per save key. Load either restores that file or, when none exists,
 * resets everything and grants one free draw. Watch.Award reads the core level, computes how many
 * draws that level has earned, adds any surplus over AwardedSteps to Pending and saves at once.
 * Load returns early until the game has a name and galaxy seed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;

namespace TallaDor {
    internal static class HexState {
        /// <summary>
        /// JsonUtility cannot serialize Dictionary, so Bases and Applied are stored as parallel key
        /// and value lists. Drawing and LoadedKey are not part of the blob and are not persisted.
        /// </summary>
        [Serializable] private class Blob {
            public int awardedSteps;
            public int pending;
            public List<string> owned = new List<string>();
            public string[] options;
            public bool needRoll = true;
            public int refreshCount;
            public bool deleteUsed;
            public bool inited;
            public long killProgress;
            public List<string> onceDone = new List<string>();
            public bool questDone;
            /// <summary>
            /// Entries pair by index with baseVals, and appliedKeys likewise with appliedVals.
            /// </summary>
            public List<string> baseKeys = new List<string>();
            public List<double> baseVals = new List<double>();
            public List<string> appliedKeys = new List<string>();
            public List<double> appliedVals = new List<double>();
        }

        internal static int AwardedSteps = 0;   // 机甲 level milestones already awarded (ledger)
        internal static int Pending = 0;     // draws remaining to open
        internal static readonly List<string> Owned = new List<string>();
        internal static string[] Options = new string[3];  // current open choices (null = stale, reroll)
        internal static bool NeedRoll = true;  // Options need redraw (post-pick)
        internal static int RefreshCount = 0;  // how many refreshes used on current options
        internal static bool DeleteUsed = false;
        internal static bool Drawing = false;  // re-entrancy guard for offers
        /// <summary>
        /// Watch.Award sets and saves this the first time it runs for a save, so the first-load log
        /// line appears once per save.
        /// </summary>
        internal static bool Inited = false;
        internal static long KillProgress = 0;
        internal static bool QuestDone = false;
        internal static readonly List<string> OnceDone = new List<string>(); // once-only hexes already granted/triggered
        internal static readonly Dictionary<string, double> Bases = new Dictionary<string, double>(); // snapshot of game base + mod values
        internal static readonly Dictionary<string, double> Applied = new Dictionary<string, double>(); // last total we pushed, per key

        /// <summary>
        /// Tries LoadedKey, then CurrentKey, then "default". For example, game "Alpha" with seed
        /// 1234 maps to TallaDor/Alpha_1234.json under the BepInEx config path. Load never reaches
        /// the default file because of its early return, but Save can.
        /// </summary>
        private static string SavePath {
            get {
                string k = LoadedKey;
                if (string.IsNullOrEmpty(k)) k = CurrentKey();
                if (string.IsNullOrEmpty(k)) k = "default";
                return Path.Combine(Paths.ConfigPath, "TallaDor", k + ".json");
            }
        }
        internal static string LoadedKey = "";

        // gameName + galaxySeed identify a save (settles at game entry)
        internal static string CurrentKey() {
            // Any exception, such as game data not existing yet, becomes null, which Load treats
            // as "not started".
            try { return GameMain.data.gameName + "_" + GameMain.data.gameDesc.galaxySeed; }
            catch (Exception) { return null; }
        }

        internal static void Load() {
            try {
                // Returning here leaves every static field as it was.
                if (string.IsNullOrEmpty(CurrentKey())) return; // game not started yet; skip
                string path = SavePath;
                if (!File.Exists(path)) {
                    // Fresh save (new game / new run): clear all run state and grant one
                    // free opening draw so every save begins with a pick in hand.
                    Owned.Clear();
                    OnceDone.Clear();
                    Options = new string[] { null, null, null };
                    RefreshCount = 0;
                    DeleteUsed = false;
                    NeedRoll = true;
                    KillProgress = 0;
                    QuestDone = false;
                    // Pending starts at 1 while the ledger is 0, so the next Award adds the
                    // level's earned draws on top. At core level 1, earned is 1, giving Pending 2.
                    HexState.Pending = 1;
                    HexState.AwardedSteps = 0;
                    Inited = false;
                    Bases.Clear();
                    Applied.Clear();
                    // Writing the file now means the next Load takes the restore branch instead of
                    // resetting again.
                    Save();
                    Effects.OnStateLoaded();
                    Plugin.Log.LogInfo("new save: free draw granted (pending=" + Pending + ", build=release)");
                    return;
                }
                string s = File.ReadAllText(path);
                Blob b = JsonUtility.FromJson<Blob>(s);
                if (b == null) return;
                AwardedSteps = b.awardedSteps;
                Pending = b.pending;
                Owned.Clear(); if (b.owned != null) Owned.AddRange(b.owned);
                Options = b.options ?? new string[] { null, null, null };
                RefreshCount = b.refreshCount;
                DeleteUsed = b.deleteUsed;
                NeedRoll = b.needRoll;
                // Forces a redraw when options are missing, shorter than three, or have an empty
                // first slot, whatever needRoll was saved as.
                if (Options == null || Options.Length < 3 || string.IsNullOrEmpty(Options[0])) NeedRoll = true;
                // Scanning from the end, IndexOf returns the first occurrence, so later copies are
                // removed. For example, ["a","b","a"] becomes ["a","b"].
                for (int i = Owned.Count - 1; i >= 0; i--) if (Owned.IndexOf(Owned[i]) != i) Owned.RemoveAt(i); // drop duplicates
                // Relies on Catalog.Build having run first. With an empty catalog, Get returns
                // null for every id and all owned hexes would be dropped.
                for (int i = Owned.Count - 1; i >= 0; i--) if (Catalog.Get(Owned[i]) == null) Owned.RemoveAt(i); // prune gone hex ids
                Inited = b.inited;
                KillProgress = b.killProgress;
                OnceDone.Clear(); if (b.onceDone != null) OnceDone.AddRange(b.onceDone);
                for (int i = OnceDone.Count - 1; i >= 0; i--) if (Catalog.Get(OnceDone[i]) == null) OnceDone.RemoveAt(i); // prune gone hex ids
                Bases.Clear();
                if (b.baseKeys != null && b.baseVals != null)
                    for (int i = 0; i < b.baseKeys.Count && i < b.baseVals.Count; i++) Bases[b.baseKeys[i]] = b.baseVals[i];
                QuestDone = b.questDone;
                Applied.Clear();
                if (b.appliedKeys != null && b.appliedVals != null)
                    for (int i = 0; i < b.appliedKeys.Count && i < b.appliedVals.Count; i++) Applied[b.appliedKeys[i]] = b.appliedVals[i];
                // Runs only after every field is restored, so the effects see a complete state.
                Effects.OnStateLoaded();
            } catch (Exception e) { Plugin.Log.LogWarning("state load: " + e.Message); }
        }

        internal static void Save() {
            try {
                string path = SavePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                Blob b = new Blob { awardedSteps = AwardedSteps, pending = Pending, refreshCount = RefreshCount, deleteUsed = DeleteUsed, needRoll = NeedRoll, inited = Inited, killProgress = KillProgress, onceDone = new List<string>(OnceDone), questDone = QuestDone, options = Options };
                b.owned.AddRange(Owned);
                foreach (KeyValuePair<string, double> kv in Bases) { b.baseKeys.Add(kv.Key); b.baseVals.Add(kv.Value); }
                foreach (KeyValuePair<string, double> kv in Applied) { b.appliedKeys.Add(kv.Key); b.appliedVals.Add(kv.Value); }
                // Pretty-printed JSON replaces the whole file each time, and failures are only
                // logged.
                File.WriteAllText(path, JsonUtility.ToJson(b, true));
            } catch (Exception e) { Plugin.Log.LogWarning("state save: " + e.Message); }
        }
    }

    internal static class Watch {
        // Draws are earned from the 机甲核心 level: one per ten levels, plus
        // one each on reaching levels 1, 3, 5 and 7.
        static int techId = -1;
        /// <summary>
        /// Lets the level line be logged only when the level changes, not on every call.
        /// </summary>
        static int lastLogged = -1;
        /// <summary>
        /// Caches a found id in techId. A failed search returns -1 without caching, so it repeats,
        /// and logs its warning, on every call until a match exists.
        /// </summary>
        static int TechId() {
            if (techId > 0) return techId;
            // Prefer exact "机甲核心" (highest level); else the first tech whose
            // name holds 机甲 and 核心; else one holding Mecha and Core.
            TechProto[] arr = LDB.techs != null ? LDB.techs.dataArray : null;
            if (arr == null) return -1;
            TechProto best = null;
            for (int i = 0; i < arr.Length; i++) {
                TechProto p = arr[i];
                // Among exact name matches, the one with the highest Level wins.
                if (p == null || p.name != "机甲核心") continue;
                if (best == null || p.Level > best.Level) best = p;
            }
            if (best == null) {
                // name fragment 机甲 + 核心
                for (int i = 0; i < arr.Length; i++) {
                    TechProto p = arr[i];
                    if (p == null || p.name == null) continue;
                    // The fallback searches take the first match in array order rather than the
                    // highest level.
                    if (p.name.Contains("机甲") && p.name.Contains("核心")) { best = p; break; }
                }
            }
            if (best == null) {
                for (int i = 0; i < arr.Length; i++) {
                    TechProto p = arr[i];
                    if (p == null || p.name == null) continue;
                    if (p.name.Contains("Mecha") && p.name.Contains("Core")) { best = p; break; }
                }
            }
            if (best == null) {
                // diagnostic: list any tech whose name contains 核心 or 机甲
                List<string> near = new List<string>();
                for (int i = 0; i < arr.Length; i++) {
                    TechProto p = arr[i];
                    if (p == null || p.name == null) continue;
                    if (p.name.Contains("核心") || p.name.Contains("机甲")) near.Add(p.name + "#" + p.ID + " Lv" + p.Level + "/max" + p.MaxLevel);
                }
                Plugin.Log.LogWarning("机甲核心 NOT FOUND. candidates: " + string.Join(", ", near.ToArray()));
                return -1;
            }
            techId = best.ID;
            Plugin.Log.LogInfo("mecha core tech id=" + techId + " name=" + best.name + " Level=" + best.Level + " MaxLevel=" + best.MaxLevel);
            return techId;
        }

        internal static void Award() {
            try {
                if (GameMain.history == null || GameMain.history.techStates == null) return;
                int id = TechId();
                if (id <= 0) return;
                TechState ts;
                if (!GameMain.history.techStates.TryGetValue(id, out ts)) return;
                int cur = ts.curLevel;
                // Prefer the mecha's own coreLevel; fall back to the tech's curLevel.
                int cl = 0;
                try { if (GameMain.mainPlayer != null && GameMain.mainPlayer.mecha != null) cl = GameMain.mainPlayer.mecha.coreLevel; } catch (Exception) {}
                // A positive coreLevel wins. A zero reading, or a failed read, falls back to the
                // tech's curLevel.
                int e = (cl > 0) ? cl : cur;
                // Integer division truncates, so levels 11, 21 and 31 each add a step. For
                // example, e=23 gives 22/10=2, plus early 4, for earned 6; e=0 gives -1/10=0.
                int stepsBoss = Math.Max(0, (e - 1) / 10);   // one per ten levels
                // For example, e=4 gives 2, and any level from 7 upward gives the full 4.
                int early = (e >= 1 ? 1 : 0) + (e >= 3 ? 1 : 0) + (e >= 5 ? 1 : 0) + (e >= 7 ? 1 : 0);   // one-time steps at levels 1, 3, 5, 7
                int earned = stepsBoss + early;
                if (e != lastLogged) {
                    lastLogged = e;
                    Plugin.Log.LogInfo("mecha core level " + e + " (tech " + cur + ", coreLevel " + cl + ", max " + ts.maxLevel + ", unlocked=" + ts.unlocked
                        + ", steps=" + stepsBoss + ", early=" + early + ", earned=" + earned + ", awarded=" + HexState.AwardedSteps + ")");
                }
                if (!HexState.Inited) {
                    // First load of this save: mark it initialised, then reconcile below.
                    HexState.Inited = true;
                    HexState.Save();
                    Plugin.Log.LogInfo("first load at level " + e + " (earned=" + earned + ", awarded=" + HexState.AwardedSteps + ") -> reconcile");
                }
                // Grant one draw per step earned above the ledger; lower the
                // ledger when the level has dropped below it.
                bool reconciled = earned > HexState.AwardedSteps;
                if (reconciled) {
                    int n = earned - HexState.AwardedSteps;
                    HexState.AwardedSteps = earned;
                    // Several steps earned at once add several draws in one pass.
                    HexState.Pending += n;
                    HexState.NeedRoll = true;
                    HexState.Save();
                    // Signals elsewhere in the plugin that a new draw is waiting.
                    Plugin.NewDrawPending = true;
                    Plugin.Log.LogInfo("mecha core level " + e + " -> +" + n + " draw(s), earned=" + earned + ", pending=" + HexState.Pending);
                } else if (earned < HexState.AwardedSteps && e > 0 && GameMain.isRunning && GameMain.mainPlayer != null && GameMain.mainPlayer.mecha != null) {
                    HexState.AwardedSteps = earned; HexState.Save();
                    Plugin.Log.LogInfo("mecha core level " + e + " -> ledger lowered to " + earned);
                }
            } catch (Exception ex) { Plugin.Log.LogWarning("watch: " + ex.Message); }
        }
    }
}
