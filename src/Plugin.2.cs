/*
 * Boots the mod and drives it every frame. Awake installs the Harmony patches, crash logging and a
 * stall-watch thread, then builds the catalog, detects companion mods and reapplies effects for
 * hexes already owned. Update stamps MainTick for the watch thread, runs the frame-time watchdog
 * that switches Effects into safe mode, handles the F8–F10 hotkeys and reloads hex state whenever
 * the save key changes; every 30th frame it also runs the effect tick and may open the draw
 * window. Diagnostics go to crash.log, which is appended to, and to hb.txt, which is overwritten
 * at most every five seconds.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TallaDor
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "mirovik.TallaDor";
        public const string NAME = "Hextech Protocol: Stellar";
        public const string VERSION = "0.9.63";
        internal const bool TEST_BUILD = false;
        internal const int TEST_DRAWS = 100;
        internal const int TEST_SLOTS = 100;
        internal const string BUILD_TAG = "release";

        /// <summary>
        /// Assigned first in Awake, because every later step and every static helper logs through
        /// it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Counts Update calls; only its remainder by 30 is used, to run the effect tick on every
        /// 30th frame.
        /// </summary>
        private int tick;
        internal static bool AutoOpenedThisSave;
        internal static bool NewDrawPending;
        /// <summary>
        /// Stall score: it rises on each frame lasting a second or more, falls by one on a faster
        /// frame, and is zeroed outside a running game.
        /// </summary>
        private static int slowRun;
        /// <summary>
        /// Counts consecutive fast frames while in safe mode; any slower frame resets it to zero.
        /// </summary>
        private static int safeRecoverFrames;
        private static float frameAcc;
        private static int frameCnt;
        /// <summary>
        /// Holds the last Environment.TickCount stamped by Update. It is read and written through
        /// Interlocked because the stall thread reads it, and 0 means Update has not run yet.
        /// </summary>
        internal static long MainTick;
        private static bool stallThreadStarted;
        private static double hbClock;

        private void Awake()
        {
            Log = Logger;
            try
            {
                // All steps share one try, so an exception in any of them skips the steps after it
                // and is only logged.
                InstallPatches();
                InstallCrashProbe();
                StartStallWatchdog();
                Catalog.Build();
                Catalog.Verify();
                Compat.Detect();
                MmsBridge.Ensure();
                HexState.Load();
                // Re-runs the acquire effect for each hex restored from saved state.
                foreach (string id in HexState.Owned) Effects.OnAcquire(id);
                Log.LogInfo(VERSION + " installed, hexes=" + Catalog.All.Count + ", build=" + BUILD_TAG);
            }
            catch (Exception ex)
            {
                Log.LogError("awake: " + ex);
            }
        }

        private void InstallPatches()
        {
            Harmony harmony = new Harmony(GUID);
            // Each patch class goes through PatchOne, so one failing target does not stop the
            // others.
            PatchOne(harmony, typeof(AssemblerCritPatch));
            PatchOne(harmony, typeof(MechaDamagePatch));
            PatchOne(harmony, typeof(MechaKillPatch));
            KillCounterPatch.TryInstall(harmony);
            PatchOne(harmony, typeof(MechaEditorHpPatch));
            PatchOne(harmony, typeof(TechUnlockLaserPatch));
            PatchOne(harmony, typeof(AmmoAllPatch));
            PatchOne(harmony, typeof(LabCritPatch));
            PatchOne(harmony, typeof(MultiShotAmmoPatch));
            try
            {
                // Resolved by exact signature: the last two byte parameters are out, hence the
                // by-ref types. The postfix is attached by hand.
                MethodInfo pickFrom = AccessTools.Method(typeof(PlanetFactory), "PickFrom",
                    new Type[] { typeof(uint), typeof(int), typeof(int), typeof(int[]), typeof(byte).MakeByRefType(), typeof(byte).MakeByRefType() });
                if (pickFrom == null)
                {
                    Log.LogWarning("PickFrom(uint,...) not found, spray disabled");
                }
                else
                {
                    harmony.Patch(pickFrom, postfix: new HarmonyMethod(typeof(SprayPickPatch).GetMethod("Post")));
                    Log.LogInfo("spray patch installed on PlanetFactory.PickFrom");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("spray patch: " + ex.Message);
            }
            try
            {
                // Only the last byte is out. The probe's prefix reads the fifth argument (index 4)
                // and counts the insert when that value is above zero.
                MethodInfo insertInto = AccessTools.Method(typeof(PlanetFactory), "InsertInto",
                    new Type[] { typeof(int), typeof(int), typeof(int), typeof(byte), typeof(byte), typeof(byte).MakeByRefType() });
                if (insertInto == null)
                {
                    Log.LogWarning("InsertInto(int,int,int,byte,byte,out byte) not found, inc probe off");
                }
                else
                {
                    harmony.Patch(insertInto, prefix: new HarmonyMethod(typeof(InsertIncProbe).GetMethod("Pre")));
                    Log.LogInfo("inc probe installed on PlanetFactory.InsertInto");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("inc probe: " + ex.Message);
            }
        }

        private void PatchOne(Harmony harmony, Type type)
        {
            try
            {
                harmony.PatchAll(type);
                Log.LogInfo("patch ok: " + type.Name);
            }
            catch (Exception ex)
            {
                Log.LogWarning("patch failed: " + type.Name + " :: " + ex.Message);
            }
        }

        private void Watchdog()
        {
            float dt = Time.unscaledDeltaTime;
            frameAcc += dt;
            frameCnt++;
            // Loading screens and menus never count toward a stall.
            bool notInGame = !(GameMain.isRunning && !GameMain.isLoading) || GameMain.data == null;
            if (notInGame) slowRun = 0;
            else if (dt >= 1f) slowRun++;
            else if (slowRun > 0) slowRun--;

            // Example: frames of 1.2s then 1.3s give scores of 1 then 2 and trip safe mode. Frames
            // of 1.2s, 0.02s and 1.5s give 1, 0 and 1 and do not trip it.
            if (slowRun >= 2 && !Effects.SafeMode)
            {
                Effects.SafeMode = true;
                // Puts the cargo power table back to its starting values when safe mode begins.
                try { CargoTables.Reset(); } catch (Exception) { }
                Log.LogWarning("watchdog: frame stall " + dt.ToString("0.0") + "s (x" + slowRun + ") -> spray paint / produced hooks disabled, cargo tables restored for this session");
            }
            if (Effects.SafeMode)
            {
                if (dt < 0.25f) safeRecoverFrames++;
                else safeRecoverFrames = 0;
                // Release needs 1800 frames in a row, each under 0.25s.
                if (safeRecoverFrames >= 1800)
                {
                    safeRecoverFrames = 0;
                    Effects.SafeMode = false;
                    Log.LogInfo("watchdog: frame time clean for 60s, safe mode released");
                }
            }
            // Every 900 frames, the average frame time in ms and the paint and insert counters are
            // logged, then the averages restart.
            if (frameCnt >= 900)
            {
                Log.LogInfo("diag: avg frame " + (frameAcc / frameCnt * 1000f).ToString("0.0") + "ms, paint " + Effects.PaintCalls + " calls / " + Effects.PaintHits + " hits, incIns=" + Effects.IncInserts + ", types=" + Effects.PaintTypesText() + ", safeMode=" + Effects.SafeMode);
                frameAcc = 0f;
                frameCnt = 0;
            }
        }

        internal static string CrashDir
        {
            get
            {
                try { return Path.Combine(Paths.ConfigPath, "TallaDor"); }
                catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// Appends one timestamped line to crash.log. It is also called from the Unity log callback
        /// and the stall thread, not only the main thread, and any IO failure is dropped.
        /// </summary>
        private static void CrashWrite(string tag, string text)
        {
            try
            {
                string dir = CrashDir;
                if (dir == null) return;
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "crash.log"), "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + tag + ": " + text + Environment.NewLine);
            }
            catch (Exception) { }
        }

        private void InstallCrashProbe()
        {
            try
            {
                // Unity errors, exceptions and asserts from any thread are copied to crash.log;
                // warnings and plain logs are not.
                Application.logMessageReceivedThreaded += (cond, stack, type) =>
                {
                    if (type == LogType.Exception || type == LogType.Error || type == LogType.Assert)
                        CrashWrite("unity", cond + " | " + stack);
                };
                AppDomain.CurrentDomain.UnhandledException += (sender, e) => CrashWrite("unhandled", Convert.ToString(e.ExceptionObject));
                Application.quitting += () => CrashWrite("quitting", "paint=" + Effects.PaintCalls + "/" + Effects.PaintHits + " safe=" + Effects.SafeMode);
            }
            catch (Exception) { }
        }

        private void StartStallWatchdog()
        {
            // The static flag keeps a second call from starting another watch thread.
            if (stallThreadStarted) return;
            stallThreadStarted = true;
            try
            {
                Thread thread = new Thread(() =>
                {
                    long lastReport = 0L;
                    while (true)
                    {
                        try
                        {
                            Thread.Sleep(2000);
                            long now = Environment.TickCount;
                            long mainTick = Interlocked.Read(ref MainTick);
                            // No Update has stamped the tick yet, so there is nothing to measure.
                            if (mainTick == 0L) continue;
                            long stalled = now - mainTick;
                            // Example: a last stamp of 100000 and a current time of 107000 give
                            // stalled = 7000, which is written as "7s". A further line waits until
                            // more than 10s after the last report.
                            if (stalled >= 6000L && now - lastReport > 10000L)
                            {
                                lastReport = now;
                                CrashWrite("stall", "main thread stalled " + (stalled / 1000L) + "s, phase=" + Effects.Phase + " hardOff=" + Effects.HardOff + " paintOn=" + Effects.PaintEnabled + " paint=" + Effects.PaintCalls + "/" + Effects.PaintHits + " safe=" + Effects.SafeMode + " owned=" + HexState.Owned.Count);
                            }
                        }
                        catch (Exception) { }
                    }
                });
                // As a background thread, it does not keep the process alive at exit.
                thread.IsBackground = true;
                thread.Start();
                Log.LogInfo("stall watchdog started");
            }
            catch (Exception ex)
            {
                Log.LogWarning("stall watchdog: " + ex.Message);
            }
        }

        private void Heartbeat()
        {
            try
            {
                double now = Time.realtimeSinceStartup;
                // Writes at most once per five seconds of real time.
                if (now - hbClock < 5d) return;
                hbClock = now;
                string dir = CrashDir;
                if (dir == null) return;
                Directory.CreateDirectory(dir);
                bool onPlanet = GameMain.data != null && GameMain.data.localPlanet != null;
                // Overwritten each time, so the file holds only the latest snapshot, unlike the
                // appended crash.log.
                File.WriteAllText(Path.Combine(dir, "hb.txt"), VERSION + " t=" + now.ToString("0") + "s paint=" + Effects.PaintCalls + "/" + Effects.PaintHits + " safe=" + Effects.SafeMode + " paintOn=" + Effects.PaintEnabled + " phase=" + Effects.Phase + " hardOff=" + Effects.HardOff + " owned=" + HexState.Owned.Count + " planet=" + onPlanet);
            }
            catch (Exception) { }
        }

        private void Update()
        {
            try
            {
                // Stamped before anything else, so a later exception in this frame still counts as
                // the main thread being alive.
                Interlocked.Exchange(ref MainTick, (long)Environment.TickCount);
                try { Watchdog(); } catch (Exception) { }

                if (Input.GetKeyDown(KeyCode.F10))
                {
                    Effects.HardOff = !Effects.HardOff;
                    // Turning hard-off on also restores the cargo table. ForceReapply runs in both
                    // directions.
                    if (Effects.HardOff)
                    {
                        try { CargoTables.Reset(); } catch (Exception) { }
                    }
                    Effects.ForceReapply();
                    Log.LogWarning("hextech hard-off " + (Effects.HardOff ? "ON (all effects disabled)" : "OFF (effects restored)") + " (F10)");
                }
                if (Input.GetKeyDown(KeyCode.F9))
                {
                    Effects.PaintEnabled = !Effects.PaintEnabled;
                    Log.LogWarning("spray paint " + (Effects.PaintEnabled ? "ON" : "OFF") + " (F9)");
                }
                if (Input.GetKeyDown(KeyCode.F8))
                {
                    try { DrawUI.Open(); } catch (Exception) { }
                }

                Heartbeat();
                Effects.CheckHotkey();

                string key = HexState.CurrentKey();
                // A new save key resets the per-save auto-open flag and reloads hex state before
                // effects are pruned and reapplied.
                if (key != null && key != HexState.LoadedKey)
                {
                    HexState.LoadedKey = key;
                    AutoOpenedThisSave = false;
                    HexState.Load();
                    Effects.PruneAllOrphans();
                    // Iterates over a copy, so Owned may change inside OnAcquire without breaking
                    // the loop.
                    foreach (string id in HexState.Owned.ToArray()) Effects.OnAcquire(id);
                    Effects.RestoreApplied();
                    Effects.InvalidateHard();
                    Log.LogInfo("save loaded: " + key + " (owned=" + HexState.Owned.Count + ", pending=" + HexState.Pending + ")");
                }

                tick++;
                // On the other 29 of every 30 frames, the award, tick and auto-open steps are
                // skipped.
                if (tick % 30 != 0) return;
                Watch.Award();
                Effects.SetPhase("tick");
                int start = Environment.TickCount;
                Effects.Tick();
                int end = Environment.TickCount;
                // Timed with the millisecond TickCount. The log names the last phase that was set,
                // which the stall line and heartbeat also report.
                if (end - start > 300)
                    Log.LogWarning("slow tick: " + (end - start) + "ms, last phase=" + Effects.Phase);
                Effects.SetPhase("idle");
                AutoOpenDraw();
            }
            catch (Exception ex)
            {
                Log.LogWarning("update: " + ex.Message);
            }
        }

        private static void AutoOpenDraw()
        {
            try
            {
                if (AutoOpenedThisSave) return;
                if (!NewDrawPending) return;
                if (HexState.Drawing || HexState.Pending <= 0) return;
                if (!GameMain.isRunning || GameMain.isPaused) return;
                if (GameMain.data == null || GameMain.mainPlayer == null) return;
                if (GameMain.data.localPlanet == null) return;
                // Set before opening, so no further automatic open happens until Update clears the
                // flag on a new save key.
                AutoOpenedThisSave = true;
                NewDrawPending = false;
                DrawUI.Open();
                Log.LogInfo("auto-opened hex draw (pending=" + HexState.Pending + ")");
            }
            catch (Exception) { }
        }

        private void OnGUI()
        {
            // A lower GUI.depth draws on top, so the draw window goes in front while a draw is in
            // progress. Depth 200 then places the panel bar behind it.
            GUI.depth = HexState.Drawing ? 0 : 200;
            try
            {
                DrawUI.OnGUI();
            }
            catch (Exception ex)
            {
                Log.LogWarning("gui: " + ex.Message);
            }
            GUI.depth = 200;
            try
            {
                MechaPanelBar.OnGUI();
            }
            catch (Exception ex)
            {
                Log.LogWarning("gui bar: " + ex.Message);
            }
        }
    }
}
