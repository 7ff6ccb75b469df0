/*
 * Runs the add-on: Awake installs Harmony patches, crash hooks and a background stall watchdog,
 * then builds and checks the card catalog and detects companion add-ons. Each frame, Update stamps
 * a heartbeat that the watchdog thread reads, tracks slow frames to switch Effects.SafeMode, and
 * handles the F8–F10 hotkeys. It binds saved card state once per loaded game and runs the heavier
 * Effects pass every 30th live frame. Import and Export pass raw save bytes to HexState, and
 * EnsureSaveState rebinds them to the live game. Compat caches which companions are present so
 * other code can branch on them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using crecheng.DSPModSave;

namespace TallaDor
{
    // Soft dependencies only affect load ordering.
    [BepInDependency("Gnimaerd.DSP.plugin.MoreMegaStructure", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Compat.BattleGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(FleetBonus.FleetCapGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Compat.OrbitalRingGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Compat.GenesisBookGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.mandao.CondensedProduction", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("crecheng.DSPModSave", "1.2.2")]
    [ModSaveSettings(LoadOrder = LoadOrder.LateLoad)]
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin, IModCanSave
    {
        /// <summary>
        /// Also serves as the Harmony instance id in InstallPatches, so every patch this add-on
        /// installs is grouped under it.
        /// </summary>
        public const string GUID = "mirovik.TallaDor";
        public const string NAME = "Hextech Protocol: Stellar【正式版？】";
        public const string VERSION = "1.0.10";
        // marker for log diagnosis; bump whenever the patch set behind it changes
        internal const string BUILD_TAG = "standard-draws";
        /// <summary>
        /// Assigned first thing in Awake; static helpers such as Compat.Detect log through it, so
        /// they must not run before Awake.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Counts live frames only, because Update returns before the increment outside a running
        /// game; every 30th count runs Watch.Award and Effects.Tick.
        /// </summary>
        private int tick;
        /// <summary>
        /// Watchdog adds one for each frame of a second or more and subtracts one for each shorter
        /// frame. Two slow frames in a row give 2 and enter safe mode, but slow, fast, slow gives
        /// 1, 0, 1 and does not.
        /// </summary>
        private static int slowRun;           // consecutive slow seconds
        /// <summary>
        /// Counts frames in a row under 0.25 s while in safe mode; a single slower frame sets it
        /// back to zero.
        /// </summary>
        private static int safeRecoverFrames; // recovered frames for safe-mode release (hysteresis)
        /// <summary>
        /// Unscaled frame time summed since the last diagnostic line; together with frameCnt it
        /// gives the average that is logged every 900 frames.
        /// </summary>
        private static float frameAcc;        // real-frame diagnostics
        private static int frameCnt;

        // ---- crash diagnostics ---------------------------------------------
        internal static long MainTick;                 // Environment.TickCount of the Unity main thread (Interlocked, set in Update)
        /// <summary>
        /// Makes sure only one watchdog thread is ever started.
        /// </summary>
        private static bool stallThreadStarted;
        /// <summary>
        /// Real time of the last hb.txt write. It starts at 0, so the first write happens once five
        /// real seconds have passed since startup.
        /// </summary>
        private static double hbClock;

        /// <summary>
        /// A folder under the BepInEx config path, or null if the path lookup throws; every writer
        /// skips its output when this is null.
        /// </summary>
        internal static string CrashDir
        {
            get { try { return Path.Combine(Paths.ConfigPath, "TallaDor"); } catch (Exception) { return null; } }
        }

        /// <summary>
        /// Appends one timestamped line and swallows every IO error. It is called from the Unity
        /// log callback, the unhandled-exception handler and the watchdog thread, so a failed write
        /// must not reach those callers.
        /// </summary>
        private static void CrashWrite(string tag, string text)
        {
            try
            {
                string dir = CrashDir;
                if (dir == null) return;
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "crash.log"),
                    $"[{DateTime.Now:HH:mm:ss}] {tag}: {text}{Environment.NewLine}");
            }
            catch (Exception) { }
        }

        private void InstallCrashProbe()
        {
            try
            {
                // The threaded event also reports messages logged off the main thread. Only
                // Exception, Error and Assert entries are written; warnings and info are dropped.
                Application.logMessageReceivedThreaded += (cond, stack, type) =>
                {
                    if (type == LogType.Exception || type == LogType.Error || type == LogType.Assert)
                        CrashWrite("unity", cond + " | " + stack);
                };
                AppDomain.CurrentDomain.UnhandledException += (o, e) => CrashWrite("unhandled", Convert.ToString(e.ExceptionObject));
                // Gives crash.log a closing line with the paint counters on a normal exit, so a
                // log that ends without one points to a freeze or a kill.
                Application.quitting += () => CrashWrite("quitting", "paint=" + Effects.PaintCalls + "/" + Effects.PaintHits + " safe=" + Effects.SafeMode);
            }
            catch (Exception) { }
        }

        // main thread frozen in native code produces NO managed exception;
        // the watchdog thread notices the heartbeat going cold and records the effect phase that was active
        private void StartStallWatchdog()
        {
            if (stallThreadStarted) return;
            stallThreadStarted = true;
            try
            {
                // Polls MainTick, which Update sets on the main thread; a native freeze stops
                // Update, so the stamp stops moving.
                var t = new System.Threading.Thread(() =>
                {
                    long warnedAt = 0;
                    while (true)
                    {
                        try
                        {
                            // With a 2 s poll and a 6 s threshold, a stall is reported between 6
                            // and 8 s after the last Update.
                            System.Threading.Thread.Sleep(2000);
                            long now = Environment.TickCount;
                            // Update writes this long from another thread, so both sides use
                            // Interlocked to keep the 64-bit value from tearing.
                            long last = System.Threading.Interlocked.Read(ref MainTick);
                            if (last == 0) continue;            // main thread never ticked yet
                            long gap = now - last;
                            // Example: last=100000 and now=107500 give gap=7500, so the line
                            // "stalled 7s" is written. warnedAt then limits a long stall to one
                            // line every 10 s.
                            if (gap >= 6000 && now - warnedAt > 10000)
                            {
                                warnedAt = now;
                                // Phase is "tick" only while Effects.Tick runs in Update, so
                                // phase=tick here places the freeze inside the effects pass. These
                                // statics are read without locks, so the values may be slightly
                                // out of date.
                                CrashWrite("stall", "main thread stalled " + (gap / 1000) + "s, phase=" + Effects.Phase +
                                    " hardOff=" + Effects.HardOff + " paintOn=" + Effects.PaintEnabled +
                                    " paint=" + Effects.PaintCalls + "/" + Effects.PaintHits + " safe=" + Effects.SafeMode +
                                    " owned=" + HexState.Owned.Count);
                            }
                        }
                        catch (Exception) { }
                    }
                });
                // A background thread does not keep the process alive, so the endless loop never
                // blocks quitting.
                t.IsBackground = true;
                t.Start();
                Log.LogInfo("stall watchdog started");
            }
            catch (Exception e) { Log.LogWarning("stall watchdog: " + e.Message); }
        }

        /// <summary>
        /// Overwrites hb.txt at most every five real seconds. Unlike crash.log it holds only the
        /// latest state, which is what remains after a hard freeze.
        /// </summary>
        private void Heartbeat()
        {
            try
            {
                double now = Time.realtimeSinceStartup;
                if (now - hbClock < 5.0) return;
                hbClock = now;
                string dir = CrashDir;
                if (dir == null) return;
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "hb.txt"),
                    VERSION + " t=" + now.ToString("0") + "s paint=" + Effects.PaintCalls + "/" + Effects.PaintHits +
                    " safe=" + Effects.SafeMode + " paintOn=" + Effects.PaintEnabled + " phase=" + Effects.Phase +
                    " hardOff=" + Effects.HardOff + " owned=" + HexState.Owned.Count +
                    " planet=" + (GameMain.data != null && GameMain.data.localPlanet != null));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Created the first time the mecha window is seen active in LateUpdate, then reused.
        /// </summary>
        private MechaPanelBar mechaBar;

        /// <summary>
        /// All steps share one try, so an exception in an earlier step skips the later ones. If
        /// InstallPatches throws, the catalog is never built and the Compat flags stay false.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            try
            {
                InstallPatches();
                InstallCrashProbe();
                StartStallWatchdog();
                Catalog.Build();
                Catalog.Verify();
                // Runs once here; the soft dependencies above make those companions load first
                // when they are installed. MMS can still be found later through Compat.RetryMms.
                Compat.Detect();
                MmsBridge.Ensure();
                Log.LogInfo($"{VERSION} installed, hexes={Catalog.All.Count}, build={BUILD_TAG}");
            }
            catch (Exception e) { Log.LogError("awake: " + e); }
        }

        /// <summary>
        /// PatchAll applies every attribute-based patch class in the assembly; subsystems that
        /// patch by hand then install on the same instance. A PatchAll failure is logged and
        /// installation continues.
        /// </summary>
        private void InstallPatches()
        {
            Harmony h = new Harmony(GUID);
            int count = 0;
            try
            {
                h.PatchAll(typeof(Plugin).Assembly);
                // Lists only methods patched under this Harmony id, so the count covers PatchAll
                // alone, not the hand-installed hooks below.
                foreach (MethodBase mb in h.GetPatchedMethods())
                {
                    count++;
                    Log.LogInfo("patched: " + (mb.DeclaringType != null ? mb.DeclaringType.Name : "?") + "." + mb.Name);
                }
                Log.LogInfo($"harmony patches installed: {count} target method(s)");
            }
            catch (Exception e) { Log.LogWarning("harmony PatchAll: " + e.Message); }
            // Not wrapped in its own try, so an exception here, in HexResearch or in FleetBonus
            // reaches Awake and skips everything after it.
            GameplayHooks.Install(h);
            HexResearch.Install(h);
            // Wrapped on its own, so a failure in the belt hooks still lets the fleet, droplet and
            // inc-probe installs run.
            try { HexBelts.Install(h); }
            catch (Exception e) { Log.LogWarning("belt speed hooks: " + e); }
            FleetBonus.Install(h);
            DspDropletCompatibility.DropletPool.Install(Log);
            try
            {
                // Looks up the overload by its exact parameter list; the out parameter has to be
                // given as a by-ref byte type, or no overload matches and null comes back.
                MethodInfo insertInto = AccessTools.Method(typeof(PlanetFactory), nameof(PlanetFactory.InsertInto), new Type[]
                {
                    typeof(int), typeof(int), typeof(int), typeof(byte), typeof(byte), typeof(byte).MakeByRefType()
                });
                if (insertInto == null) Log.LogWarning("InsertInto(int,int,int,byte,byte,out byte) not found, inc probe off");
                else
                {
                    h.Patch(insertInto, prefix: new HarmonyMethod(typeof(InsertIncProbe).GetMethod(nameof(InsertIncProbe.Pre))));
                    Log.LogInfo("inc probe installed on PlanetFactory.InsertInto");
                }
            }
            catch (Exception e) { Log.LogWarning("inc probe: " + e.Message); }
        }

        /// <summary>
        /// Patches a single class in isolation, so that its failure is logged without stopping
        /// other patches.
        /// </summary>
        private void PatchOne(Harmony h, Type t)
        {
            try { h.CreateClassProcessor(t).Patch(); Log.LogInfo("patch ok: " + t.Name); }
            catch (Exception e) { Log.LogWarning("patch failed: " + t.Name + " :: " + e.Message); }
        }

        /// <summary>
        /// Example: frames of 1.2 s and then 1.5 s take slowRun to 1 and then 2, which turns on
        /// safe mode. Release needs 1800 frames in a row under 0.25 s, so how long that takes
        /// depends on the frame rate.
        /// </summary>
        private void Watchdog()
        {
            float dt = Time.unscaledDeltaTime;
            frameAcc += dt;
            frameCnt++;
            // Menus and loading screens set the counter back to zero, so a long load hitch never
            // triggers safe mode.
            bool live = GameMain.isRunning && !GameMain.isLoading && GameMain.data != null;
            if (!live) slowRun = 0; else if (dt >= 1f) slowRun++; else if (slowRun > 0) slowRun--;
            if (slowRun >= 2 && !Effects.SafeMode)
            {
                Effects.SafeMode = true;
                Log.LogWarning("watchdog: frame stall " + dt.ToString("0.0") + "s (x" + slowRun + ") -> spray and critical production paused while frames recover");
            }
            // release with hysteresis: demand 1800 clean frames in a row
            if (Effects.SafeMode)
            {
                // The recovery count keeps running even outside live play, so time spent in menus
                // can count toward release.
                if (dt < 0.25f) safeRecoverFrames++; else safeRecoverFrames = 0;
                if (safeRecoverFrames >= 1800)
                {
                    safeRecoverFrames = 0;
                    Effects.SafeMode = false;
                    Log.LogInfo("watchdog: frame time clean for 60s, safe mode released");
                }
            }
            if (frameCnt >= 900)
            {
                // Example: 15 s summed over 900 frames logs 15/900*1000 = 16.7 ms.
                Log.LogInfo("diag: avg frame " + (frameAcc / frameCnt * 1000f).ToString("0.0") + "ms, paint " + Effects.PaintCalls + " calls / " + Effects.PaintHits + " hits, incIns=" + Effects.IncInserts + ", types=" + Effects.PaintTypesText() + ", safeMode=" + Effects.SafeMode);
                frameAcc = 0f; frameCnt = 0;
            }
        }

        void Update()
        {
            try
            {
                // Set before anything else, so the heartbeat still moves when a later step throws.
                // Exchange matches the Interlocked.Read on the watchdog thread.
                System.Threading.Interlocked.Exchange(ref MainTick, Environment.TickCount);  // stall-watchdog heartbeat
                // Swallowed on its own, so a watchdog error cannot skip the hotkeys.
                try { Watchdog(); } catch (Exception) { }
                // F10 and F9 are checked before the running-game test, so they also work in menus.
                // ForceReapply makes the hard-off change take effect at once instead of at the
                // next 30-frame pass.
                if (Input.GetKeyDown(KeyCode.F10))
                {
                    Effects.HardOff = !Effects.HardOff;
                    Effects.ForceReapply();
                    Log.LogWarning("hextech hard-off " + (Effects.HardOff ? "ON (all effects disabled)" : "OFF (effects restored)") + " (F10)");
                }
                if (Input.GetKeyDown(KeyCode.F9))
                {
                    Effects.PaintEnabled = !Effects.PaintEnabled;
                    Log.LogWarning("spray paint " + (Effects.PaintEnabled ? "ON" : "OFF") + " (F9)");
                }
                // Also placed before the running-game test, so hb.txt keeps updating in menus and
                // during loading.
                Heartbeat();
                if (DSPGame.IsMenuDemo || !(GameMain.isRunning && !GameMain.isLoading) || GameMain.data == null) return;
                // Runs before any effect code on each live frame, so the first frame of a loaded
                // save binds card state before Effects uses it.
                EnsureSaveState();
                if (Input.GetKeyDown(KeyCode.F8)) DrawUI.Open();
                Effects.UpdateKillBuff();
                HexResearch.Update();
                TankMining.Tick(GameMain.gameTick);
                if (++tick % 30 != 0) return;
                Watch.Award();
                Effects.SetPhase("tick");
                // Measures Effects.Tick with the millisecond tick count; a pass over 300 ms is
                // logged with the last phase.
                int t0 = Environment.TickCount;
                Effects.Tick();
                int dt = Environment.TickCount - t0;
                if (dt > 300) Log.LogWarning("slow tick: " + dt + "ms, last phase=" + Effects.Phase);
                Effects.SetPhase("idle");
            }
            catch (Exception e) { Log.LogWarning("update: " + e.Message); }
        }

        // ---- save data ----
        public void Import(BinaryReader reader)
        {
            // Takes every byte left in the stream as the payload. The checked cast throws
            // OverflowException if more than int.MaxValue bytes remain.
            byte[] payload = reader.ReadBytes(checked((int)(reader.BaseStream.Length - reader.BaseStream.Position)));
            HexState.StageSnapshot(GameMain.data, payload);
        }
        /// <summary>
        /// Stages a null payload in place of saved bytes.
        /// </summary>
        public void IntoOtherSave() { HexState.StageSnapshot(GameMain.data, null); }
        public void Export(BinaryWriter writer) { HexState.WriteGameSnapshot(writer); }
        // runs once per loaded save: reset one-shot consumers and rebind to the live save data
        internal static void EnsureSaveState()
        {
            // Does its work while HexState.IsLoadedGame reads false; once it reads true, later
            // frames skip the body.
            if (!HexState.IsLoadedGame && GameMain.data != null && !DSPGame.IsMenuDemo)
            {
                AmmoSlotFirePatch.Reset();
                HexState.Attach(GameMain.data);
                GameplayHooks.RepairBackpack(GameMain.mainPlayer?.package);
                OutputBuffers.Restore();
                MmsSlots.Restore();
                // orphan clean BEFORE the first effects pass
                Effects.PruneAllOrphans();
                // ToArray makes the loop run over a copy, so OnAcquire can change Owned without
                // breaking the enumeration.
                foreach (string id in HexState.Owned.ToArray()) Effects.OnAcquire(id);
                Effects.RestoreApplied();
                Effects.InvalidateHard();
                Log.LogInfo("save loaded: " + GameMain.data.gameName + " (owned=" + HexState.Owned.Count + ", pending=" + HexState.Pending + ")");
            }
        }

        // ---- mecha surface ----
        void LateUpdate()
        {
            // Runs after Update each frame; the bar is refreshed only while the mecha window
            // exists and is active.
            if (DSPGame.IsMenuDemo || !GameMain.isRunning || GameMain.isLoading || GameMain.mainPlayer?.mecha == null) return;
            UIMechaWindow win = UIRoot.instance?.uiGame?.mechaWindow;
            if (win == null || win.rectTrans == null || !win.gameObject.activeInHierarchy) return;
            if (mechaBar == null) mechaBar = MechaPanelBar.Create(win);
            mechaBar.Refresh();
        }

        void OnGUI()
        {
            // draw above ordinary GUI layers, then restore the previous depth
            int prevDepth = GUI.depth;
            // A lower GUI.depth draws on top, so -100 puts the draw panel above ordinary GUI;
            // finally restores the depth even if drawing throws.
            GUI.depth = -100;
            try
            {
                DrawUI.OnGUI();
            }
            catch (Exception e) { Log.LogWarning("gui: " + e.Message); }
            finally { GUI.depth = prevDepth; }
        }
    }

    /// <summary>
    /// Flags are set once by Detect in Awake. Mms alone can later turn true through RetryMms, and
    /// nothing here resets any flag to false.
    /// </summary>
    internal static class Compat
    {
        internal static bool OrbitalRing, GenesisBook;
        internal const string BattleGuid = "com.ckcz123.DSP_Battle";
        internal const string OrbitalRingGuid = "org.ProfessorCat305.OrbitalRing";
        internal const string GenesisBookGuid = "org.LoShin.GenesisBook";
        internal static bool Tcfv;
        internal static bool Mms;

        internal static void Detect()
        {
            // Each companion is tested first by plugin GUID, ignoring case, and then by exact
            // assembly name.
            OrbitalRing = HasGuid(OrbitalRingGuid) || HasAssembly("ProjectOrbitalRing");
            GenesisBook = HasGuid(GenesisBookGuid) || HasAssembly("ProjectGenesis");
            Tcfv = HasGuid(BattleGuid) || HasGuid("ckcz123.DSP_Battle") || HasAssembly("DSP_Battle");
            Mms = DetectMms();
            Plugin.Log.LogInfo("compat: OrbitalRing=" + OrbitalRing + " GenesisBook=" + GenesisBook + " TCFV=" + Tcfv + " MMS=" + Mms);
        }

        internal static bool IsLiquidVein(int type, int product)
        {
            // If LDB.items is null, the ?. yields null and the type pattern fails, so only the
            // oil-style test can return true.
            return IsOilStyleVein(type, product) || (LDB.items?.Select(product) is ItemProto item && item.IsFluid);
        }

        // vanilla oil type plus Orbital Ring's sulfur/oil pairs
        internal static bool IsOilStyleVein(int type, int product)
        {
            // The type/product pairs count only while the OrbitalRing flag is set; otherwise only
            // type 7 matches.
            return type == (int)EVeinType.Oil || (OrbitalRing && (
                (type == 16 && product == 6202) ||
                (type == 19 && product == 1000)));
        }

        internal static void RetryMms()
        {
            // Returns at once when already true, so callers can call it repeatedly at little cost.
            if (Mms) return;
            try
            {
                if (DetectMms())
                {
                    Mms = true;
                    Plugin.Log.LogInfo("compat: MMS detected late (moremegastructure loaded after us), mms bridge will install");
                }
            }
            catch (Exception) { }
        }

        // check GUID forms, the assembly name, and finally a known type in any loaded assembly
        private static bool DetectMms()
        {
            // Checks run from cheapest to most expensive: the plugin table first, then assembly
            // names, then a type search across all assemblies.
            if (HasGuid("Gnimaerd.DSP.plugin.MoreMegaStructure") || HasGuid("MoreMegaStructure")) return true;
            if (HasAssembly("MoreMegaStructure")) return true;
            return HasType("MoreMegaStructure.StarAssembly");
        }

        private static bool HasType(string fullName)
        {
            try
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (a == null) continue;
                    // The false argument makes GetType return null instead of throwing when the
                    // type is missing.
                    if (a.GetType(fullName, false) != null) return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        private static bool HasGuid(string guid)
        {
            try
            {
                if (Chainloader.PluginInfos == null) return false;
                foreach (KeyValuePair<string, PluginInfo> kv in Chainloader.PluginInfos)
                    if (kv.Key != null && kv.Key.ToLowerInvariant() == guid.ToLowerInvariant()) return true;
            }
            catch (Exception) { }
            return false;
        }

        private static bool HasAssembly(string assemblyName)
        {
            try
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (a == null) continue;
                    AssemblyName n = a.GetName();
                    // Compares the simple assembly name exactly, including case.
                    if (n.Name == assemblyName) return true;
                }
            }
            catch (Exception) { }
            return false;
        }
    }
}
