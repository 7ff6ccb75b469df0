/*
 * Exercises the plug-in's hotkeys and its crash-watch features through the host. F10 switches
 * every card's effect off and back on, F9 switches spray paint on picked products off and on, and
 * frame times drive safe mode in and out. A one-recipe assembler is written straight into the
 * factory pools, run for one cycle and emptied by PickFrom, so the inc of the picked item can be
 * read. The crash-log and heartbeat tests read files from the TallaDor folder under the BepInEx
 * config path and treat a missing file as empty text.
 */
using System;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.IO;
using System.Threading;
using BepInEx;
using UnityEngine;
using Xunit;

namespace TallaDor.Tests
{
    public class HotkeyTests
    {
        static string CrashFile(string name) => Path.Combine(Paths.ConfigPath, "TallaDor", name);
        static string CrashLog() => File.Exists(CrashFile("crash.log")) ? File.ReadAllText(CrashFile("crash.log")) : "";

        /// <summary>
        /// The four damage scales in a fixed order, so whole arrays can be compared before and
        /// after a hotkey.
        /// </summary>
        static float[] DamageScales()
        {
            GameHistoryData h = GameMain.history;
            return new[] { h.kineticDamageScale, h.energyDamageScale, h.blastDamageScale, h.magneticDamageScale };
        }

        [Fact]
        public void F10TurnsEveryCardOffAndRestoresItsValues()
        {
            Harness.NewGame();
            float[] without = DamageScales();
            Harness.TakeCard("weapon_all");
            Harness.Frames(30);
            float[] with = DamageScales();
            // weapon_all must raise each of the four scales by 25 percent, for example 1 becomes
            // 1.25, compared to four decimal places.
            for (int i = 0; i < 4; i++) Assert.Equal(without[i] * 1.25f, with[i], 4);

            Harness.Press(KeyCode.F10);
            Harness.Frames(30);
            Assert.True(Harness.Logged("hextech hard-off ON"));
            // Hard-off must restore exactly the values from before the card, not only roughly.
            Assert.Equal(without, DamageScales());

            Harness.Press(KeyCode.F10);
            Harness.Frames(30);
            Assert.True(Harness.Logged("hextech hard-off OFF"));
            // The second press must restore the with-card values, so turning the cards back on
            // reapplies them.
            Assert.Equal(with, DamageScales());
        }

        /// <summary>An assembler (entity) making item 1102 from 1101, one cycle per update.</summary>
        static int Assembler(PlanetFactory f)
        {
            // Post-increments both cursors, so each call takes the next free entity slot and the
            // next free assembler slot, and returns the entity id.
            int e = f.entityCursor++, a = f.factorySystem.assemblerCursor++;
            // The entity points at its assembler through assemblerId, which ProduceAndPick and
            // PickFrom both rely on.
            f.entityPool[e] = new EntityData { id = e, assemblerId = a };
            f.factorySystem.assemblerPool[a] = new AssemblerComponent
            {
                id = a, entityId = e, speed = 10000, served = new int[1], incServed = new int[1], needs = new int[1], produced = new int[1],
                recipeExecuteData = new RecipeExecuteData { requires = new[] { 1101 }, requireCounts = new[] { 1 }, products = new[] { 1102 }, productCounts = new[] { 1 }, timeSpend = 10000 },
            };
            return e;
        }

        /// <summary>The assembler runs one cycle, then an inserter picks the product; returns the picked inc.</summary>
        static byte ProduceAndPick(PlanetFactory f, int entity)
        {
            ref AssemblerComponent a = ref f.factorySystem.assemblerPool[f.entityPool[entity].assemblerId];
            // Exactly one unit of input is served, enough for one cycle.
            a.served[0] = 1;
            a.InternalUpdate(1f, new int[12000], new int[12000]);
            // PickFrom must hand out the product item as a single stack; the inc it reports is the
            // value under test.
            Assert.Equal(1102, f.PickFrom(entity, 0, 0, null, out byte stack, out byte inc));
            Assert.Equal(1, stack);
            return inc;
        }

        [Fact]
        public void F9TurnsTheSprayPaintOfPickedProductsOffAndOn()
        {
            Harness.NewGame();
            Harness.TakeCard("spray_heavy");
            PlanetFactory f = GameMain.data.factories[0];
            int entity = Assembler(f);
            // With spray_heavy owned, the picked product must carry an inc of at least 4.
            Assert.True(ProduceAndPick(f, entity) >= 4);

            Harness.Press(KeyCode.F9);
            Assert.True(Harness.Logged("spray paint OFF"));
            // With spray paint off, the same cycle must produce an unsprayed product with inc 0.
            Assert.Equal(0, ProduceAndPick(f, entity));

            Harness.Press(KeyCode.F9);
            Assert.True(Harness.Logged("spray paint ON"));
            Assert.True(ProduceAndPick(f, entity) >= 4);
        }

        [Fact]
        public void TwoSlowFramesEnterSafeModeAndCleanFramesLeaveIt()
        {
            Harness.NewGame();
            Harness.Frames(5);
            // A single 1.2 s frame followed by a normal frame must not trigger safe mode; it takes
            // two slow frames in a row.
            Harness.Frame(1.2f);
            Harness.Frame();
            Assert.False(Effects.SafeMode);

            Harness.Frames(5);
            int mark = Harness.LogMark();
            Harness.Frame(1.2f);
            Harness.Frame(1.2f);
            Assert.True(Effects.SafeMode);
            Assert.True(Harness.LoggedSince(mark, "watchdog: frame stall"));

            // Safe mode must hold through 1799 frames of 0.2 s and end on the 1800th, which pins
            // the exit to that exact boundary.
            Harness.Frames(1799, 0.2f);
            Assert.True(Effects.SafeMode);
            Harness.Frame(0.2f);
            Assert.False(Effects.SafeMode);
        }

        [Fact]
        public void UnityErrorsAndTheQuitLeaveLinesInTheCrashLog()
        {
            Harness.NewGame();
            string error = "test error " + Guid.NewGuid().ToString("N");
            Debug.LogError(error);
            Debug.Log("plain info " + error);
            // Raises the quit event directly; the crash log must then hold a quitting line with
            // the paint counts and safe=False.
            Application.RaiseQuitting();
            string log = CrashLog();
            Assert.Contains("unity: " + error, log);
            // Ordinary Debug.Log output must stay out of the crash log; only errors are copied,
            // with the "unity: " prefix.
            Assert.DoesNotContain("plain info", log);
            Assert.Matches(@"\] quitting: paint=\d+/\d+ safe=False", log);
        }

        [Fact]
        public void TheWatchdogThreadLogsAStallWhenUpdateStopsForSixSeconds()
        {
            Harness.NewGame();
            // Only text written after this point counts, so stall lines from earlier tests are
            // ignored.
            int before = CrashLog().Length;
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < 12 && !CrashLog().Substring(before).Contains("stall: main thread stalled")) Thread.Sleep(100);
            Assert.Contains("stall: main thread stalled", CrashLog().Substring(before));
            // The stall must not be reported before roughly six seconds have passed.
            Assert.True(clock.Elapsed.TotalSeconds >= 5.9, "stall logged after " + clock.Elapsed);
            // One frame resumes the update loop for the tests that follow.
            Harness.Frame();
        }

        [Fact]
        public void TheHeartbeatFileHoldsTheStateAndIsRewrittenAfterFiveSeconds()
        {
            Harness.NewGame();
            Harness.TakeCard("weapon_all");
            string HeartBeat() => File.Exists(CrashFile("hb.txt")) ? File.ReadAllText(CrashFile("hb.txt")) : "";
            string old = HeartBeat();
            // Waits up to 400 frames for the file to change, so the first reading is a fresh write
            // rather than one left by an earlier test.
            for (int i = 0; i < 400 && HeartBeat() == old; i++) Harness.Frame();
            string first = HeartBeat();
            Assert.StartsWith("1.0.10 t=", first);
            // The owned count of 1 comes from the weapon_all card taken above.
            Assert.EndsWith(" owned=1 planet=True", first);

            // At 60 frames per second, 295 frames is about 4.92 s, so the file must be unchanged;
            // 10 more frames bring the total to about 5.08 s, and by then it must have been
            // rewritten.
            Harness.Frames(295);
            Assert.Equal(first, HeartBeat());
            Harness.Frames(10);
            Assert.NotEqual(first, HeartBeat());
        }
    }
}
