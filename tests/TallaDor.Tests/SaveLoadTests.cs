/*
 * Round-trip tests of the per-save mod data that sits in a .moddsv file next to each game save.
 * Each test builds state in a harness game and saves it. Some tests then edit or delete the
 * .moddsv file through ReadBlocks and WriteBlocks, or drop a legacy JSON progress file in the
 * config folder. The test then reloads through Load and checks HexState, history and mecha values,
 * and the log lines written since a LogMark. The cases are a normal reload, legacy factory values,
 * a missing block, JSON migration and a damaged block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

namespace TallaDor.Tests
{
    public class SaveLoadTests
    {
        /// <summary>
        /// The key of this mod's block inside the .moddsv file; the damaged-block test cuts and
        /// compares the bytes stored under it.
        /// </summary>
        const string ModKey = Plugin.GUID;

        /// <summary>
        /// Builds the path by plain string concatenation, so save "T" becomes gameSaveFolder
        /// followed by "T.moddsv".
        /// </summary>
        static string ModFile(string save) => GameConfig.gameSaveFolder + save + ".moddsv";

        /// <summary>The blocks of a .moddsv file as DSPModSave writes them: count, then key, length and bytes.</summary>
        static Dictionary<string, byte[]> ReadBlocks(string save)
        {
            var blocks = new Dictionary<string, byte[]>();
            using var r = new BinaryReader(File.OpenRead(ModFile(save)));
            // The layout is an Int32 block count, then for each block a length-prefixed string
            // key, an Int32 byte length and the raw bytes. A count of zero or less gives an empty
            // dictionary, and a repeated key keeps its last bytes.
            for (int n = r.ReadInt32(); n > 0; n--) { string key = r.ReadString(); blocks[key] = r.ReadBytes(r.ReadInt32()); }
            return blocks;
        }

        static void WriteBlocks(string save, Dictionary<string, byte[]> blocks)
        {
            // File.Create truncates the existing file. The writer then mirrors ReadBlocks' layout,
            // so the blocks it is given become the whole file.
            using var w = new BinaryWriter(File.Create(ModFile(save)));
            w.Write(blocks.Count);
            foreach (var b in blocks) { w.Write(b.Key); w.Write(b.Value.Length); w.Write(b.Value); }
        }

        static void Load(string save)
        {
            // Another game is started before loading, so state left in memory from the game that
            // was just saved cannot pass for loaded state.
            Harness.NewGame("Other");
            Assert.True(GameSave.LoadCurrentGame(save));
            Harness.Frame();
        }

        [Fact]
        public void ASavedGameLoadsWithItsCardsDrawsAndRefreshesAndEffectsAppliedOnce()
        {
            Harness.NewGame("T");
            Harness.TakeCard("weapon_all");
            Harness.TakeCard("move_all");
            GameMain.mainPlayer.mecha.coreLevel = 2;
            Harness.Frames(31);
            // After 31 frames with core level 2, two draws are pending; the save must carry this
            // count across.
            Assert.Equal(2, HexState.Pending);
            Harness.Press(KeyCode.F8);
            Harness.Frames(20);
            // The click at this canvas point on the draw screen counts as one refresh, as the next
            // assertion checks.
            Harness.ClickCanvas(640f, 669f);
            Assert.Equal(1, HexState.RefreshCount);
            DrawUI.Close();
            Assert.Equal(1.25f, GameMain.history.kineticDamageScale, 4);
            Assert.True(GameSave.SaveCurrentGame("T"));

            int mark = Harness.LogMark();
            Load("T");
            Assert.True(Harness.LoggedSince(mark, "save loaded: T (owned=2, pending=2)"));
            Assert.Equal(new[] { "weapon_all", "move_all" }, HexState.Owned);
            Assert.Equal(1, HexState.RefreshCount);
            Harness.Frames(31);
            // After another 31 frames, kinetic damage is still 1.25 rather than 1.25 × 1.25 =
            // 1.5625, so the loaded weapon_all effect has not been applied a second time.
            Assert.Equal(1.25f, GameMain.history.kineticDamageScale, 4);
            Assert.True(HexState.CanSave);
        }

        [Fact]
        public void ALoadedGameGetsLegacyStackCapsBeltSpeedsAndInserterSpansBackAndNativeValuesUnchanged()
        {
            // The same factory is saved twice. On the legacy pass the values are a stack size of
            // 1000000, belt speed 2, chunk value 2 and inserter stt 15000. On the native pass they
            // are 100, 1, 1 and 60000. Both passes must load as (100, 1, 1, 60000).
            foreach (bool legacy in new[] { true, false })
            {
                Harness.NewGame("Factory");
                PlanetFactory f = GameMain.data.localPlanet.factory;
                f.entityPool[1] = new EntityData { id = 1, protoId = 2001, pos = new Vector3(2.5f, 200f, 0f), beltId = 1 };
                f.entityPool[2] = new EntityData { id = 2, protoId = 2011, pos = new Vector3(0f, 200f, 0f), inserterId = 1 };
                f.entityCursor = 3;
                var path = new CargoPath { id = 1, pathLength = 100, belts = { 1 } };
                path.InsertChunk(0, 100, legacy ? 2 : 1);
                (f.cargoTraffic.pathPool[1], f.cargoTraffic.pathCursor) = (path, 2);
                (f.cargoTraffic.beltPool[1], f.cargoTraffic.beltCursor) = (new BeltComponent { id = 1, entityId = 1, speed = legacy ? 2 : 1, segPathId = 1, segLength = 100 }, 2);
                FactorySystem fs = f.factorySystem;
                (fs.inserterPool[1], fs.inserterPosePool[1].pos2, fs.inserterCursor) = (new InserterComponent { id = 1, entityId = 2, pickTarget = 1, stt = legacy ? 15000 : 60000 }, f.entityPool[1].pos, 2);
                GameMain.mainPlayer.package.grids[0] = new StorageComponent.GRID { itemId = 1001, count = 5, stackSize = legacy ? 1000000 : 100 };
                Assert.True(GameSave.SaveCurrentGame("Factory"));

                Load("Factory");
                f = GameMain.data.localPlanet.factory;
                Assert.Equal((100, 1, 1, 60000), (GameMain.mainPlayer.package.grids[0].stackSize, f.cargoTraffic.beltPool[1].speed,
                    f.cargoTraffic.pathPool[1].chunks[2], f.factorySystem.inserterPool[1].stt));
            }
        }

        [Fact]
        public void ASaveWithoutTheModsBlockStartsFresh()
        {
            Harness.NewGame("Plain");
            Harness.TakeCard("weapon_all");
            Assert.True(GameSave.SaveCurrentGame("Plain"));
            // Deleting the .moddsv file leaves a plain game save with no mod block at all.
            File.Delete(ModFile("Plain"));

            Load("Plain");
            // weapon_all is not kept. The result is the same state as a fresh start: station_mine
            // owned, one draw pending and no refreshes.
            Assert.Equal(new[] { "station_mine" }, HexState.Owned);
            Assert.Equal(1, HexState.Pending);
            Assert.Equal(0, HexState.RefreshCount);
            Assert.True(HexState.CanSave);
        }

        [Fact]
        public void AnOldJsonProgressFileIsMigratedOnTheFirstLoadOnly()
        {
            Harness.NewGame("Old");
            Mecha mecha = GameMain.mainPlayer.mecha;
            int clean = mecha.hpMaxApplied;
            mecha.hpMax += 80000;
            Assert.True(GameSave.SaveCurrentGame("Old"));
            File.Delete(ModFile("Old"));
            string dir = Path.Combine(BepInEx.Paths.ConfigPath, "TallaDor");
            Directory.CreateDirectory(dir);
            // The legacy file is found by the name "<save>_<galaxySeed>.json" in a TallaDor folder
            // under the BepInEx config path.
            string json = Path.Combine(dir, "Old_" + GameMain.data.gameDesc.galaxySeed + ".json");
            File.WriteAllText(json, "{\n  \"awardedSteps\": 1,\n  \"pending\": 2,\n  \"owned\": [\"weapon_all\", \"move_all\", \"hp_big\"],\n" +
                "  \"options\": [\"\", \"\", \"\"],\n  \"needRoll\": true,\n  \"deleteUsed\": false,\n  \"inited\": true,\n  \"questDone\": false,\n" +
                "  \"refreshCount\": 2,\n  \"killProgress\": 5,\n  \"onceDone\": [],\n  \"baseKeys\": [\"hpBase\"],\n  \"baseVals\": [300000],\n" +
                "  \"appliedKeys\": [],\n  \"appliedVals\": []\n}");

            int mark = Harness.LogMark();
            Load("Old");
            Assert.True(Harness.LoggedSince(mark, "migrated legacy hex progress for Old from " + Path.GetFileName(json)));
            Assert.Contains("weapon_all", HexState.Owned);
            Assert.Contains("move_all", HexState.Owned);
            Assert.Equal(2, HexState.Pending);
            Assert.Equal(2, HexState.RefreshCount);
            Assert.Equal(5, HexState.KillProgress);
            Harness.Frames(31);
            // The expected hp starts from clean, read before hpMax was raised by 80000. The result
            // is therefore clean × 1.1 plus 50000 points converted by DurabilityUnitsPerPoint,
            // rounded, and the raise made before saving does not count.
            Assert.Equal((int)Math.Round(clean * 1.1 + 50000 * Effects.DurabilityUnitsPerPoint), GameMain.mainPlayer.mecha.hpMaxApplied);
            // After migration, a sibling ".migrated" file exists whose text begins with the game's
            // creation ticks and a "|".
            Assert.StartsWith(GameMain.data.gameDesc.creationTime.Ticks + "|", File.ReadAllText(json + ".migrated"));

            Assert.True(GameSave.SaveCurrentGame("Old"));
            mark = Harness.LogMark();
            Load("Old");
            // On the second load the progress comes from the .moddsv block, and no migration line
            // is logged.
            Assert.False(Harness.LoggedSince(mark, "migrated legacy"));
            Assert.Contains("move_all", HexState.Owned);
        }

        [Fact]
        public void ADamagedBlockLoadsEmptyRefusesSavingAndIsWrittenBackUnchanged()
        {
            Harness.NewGame("Broken");
            Harness.TakeCard("weapon_all");
            Assert.True(GameSave.SaveCurrentGame("Broken"));
            var blocks = ReadBlocks("Broken");
            // The block is cut to its first 9 bytes, and the range throws if the block is shorter
            // than that.
            byte[] damaged = blocks[ModKey][..9];
            blocks[ModKey] = damaged;
            WriteBlocks("Broken", blocks);

            int mark = Harness.LogMark();
            Load("Broken");
            Assert.True(Harness.LoggedSince(mark, "Hex snapshot load:"));
            Assert.Empty(HexState.Owned);
            Assert.Equal(0, HexState.Pending);
            // A block that failed to load leaves an empty state, with saving refused and F8
            // opening no draw screen.
            Assert.False(HexState.CanSave);
            Harness.Press(KeyCode.F8);
            Assert.False(HexState.Drawing);

            Assert.True(GameSave.SaveCurrentGame("Broken"));
            // The game save itself still succeeds, and the block is written back byte for byte as
            // the damaged 9 bytes rather than replaced by the empty state.
            Assert.Equal(damaged, ReadBlocks("Broken")[ModKey]);
        }
    }
}
