/*
 * Runs the mod's companion integration tests against a host booted once with five companion
 * assemblies loaded ahead of the mod. Each test starts a new game through Harness, then plants
 * components straight into the first factory's pools, moving each pool's cursor past the planted
 * slot so the game's loops reach it. It then takes a card by its id and either drives frames or
 * calls a component's update directly before checking the companion's state. Parallel test runs
 * are switched off for the whole assembly because Harness, GameMain and the companions' statics
 * are shared, and the statics these tests overwrite are put back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TallaDor.Tests
{
    /// <summary>
    /// Boots the host with the five companion stand-ins loaded before the mod, as examples/Host loads
    /// them, so the mod's Awake wires each one itself. This project runs in its own test process.
    /// </summary>
    public sealed class CompanionMods
    {
        /// <summary>
        /// Each name goes through Assembly.Load, so each must resolve as an assembly this test
        /// project can load by simple name.
        /// </summary>
        static readonly string[] Assemblies = { "DSP_Battle", "VoidFleetCap", "CondensedProduction", "ProjectOrbitalRing", "ProjectGenesis" };

        /// <summary>
        /// xUnit builds one instance of this class fixture for all tests of CompanionModTests, so
        /// the host boots once; each test then resets play with Harness.NewGame.
        /// </summary>
        public CompanionMods() => Harness.Boot(Assemblies.Select(Assembly.Load).ToArray());
    }

    /// <summary>The mod with its companion mods loaded.</summary>
    public class CompanionModTests : IClassFixture<CompanionMods>
    {
        /// <summary>
        /// Read on every access, so after NewGame it gives the new game's first factory rather than
        /// a stale one.
        /// </summary>
        static PlanetFactory Factory => GameMain.data.factories[0];

        static CombatModuleComponent SpaceModule => GameMain.mainPlayer.mecha.spaceCombatModule;

        [Fact]
        public void WithDspBattleFleetBaronGivesThreeDropletsPerSpaceFleetAndASaveKeepsThem()
        {
            // The pool sizes below follow from the fleet count: 16 space fleets × 3 droplets = 48,
            // and the pool, its length field and the warp rush charge list must all agree on it.
            Harness.NewGame();
            Assert.True(Harness.Logged("TheyComeFromVoid droplet pool and save compatibility installed."));
            CombatModuleComponent module = SpaceModule;
            Harness.TakeCard("fleet_baron");
            Harness.Frames(30);
            Assert.Equal(16, module.moduleFleets.Length);
            Assert.Equal(48, DSP_Battle.Droplets.dropletPool.Length);
            Assert.Equal(48, DSP_Battle.Droplets.dropletArrayLength);
            Assert.Equal(48, DSP_Battle.Droplets.warpRushCharge.Count);

            // Init runs between the save and the load, so the 48 slots and the marker in slot 40
            // that are checked afterwards can only come back from the save.
            DSP_Battle.Droplets.dropletPool[40].bulletIds[0] = 77;
            Assert.True(GameSave.SaveCurrentGame("droplets"));
            DSP_Battle.Droplets.Init();
            Assert.True(GameSave.LoadCurrentGame("droplets"));
            Harness.Frame();
            Assert.Equal(48, DSP_Battle.Droplets.dropletPool.Length);
            Assert.Equal(77, DSP_Battle.Droplets.dropletPool[40].bulletIds[0]);
        }

        [Fact]
        public void WithDspBattlePenetrateHalvesARelicsDamageReduction()
        {
            // The failure line for this hook must be absent from the whole log, not just from this
            // game.
            Assert.False(Harness.Logged("gameplay hook failed (ResolveBattleReduction)"));
            Harness.NewGame();
            int[] hpMax = SkillSystem.HpMaxByModelIndex;
            try
            {
                // Model index 1 gets 100000 hp; the enemy planted in slot 1 uses that model, and
                // the original table is restored in finally.
                SkillSystem.HpMaxByModelIndex = new[] { 0, 100000 };
                PlanetFactory factory = Factory;
                factory.enemyPool[1] = new EnemyData { id = 1, modelIndex = 1, astroId = factory.planetId };
                factory.enemyCursor = Math.Max(factory.enemyCursor, 2);
                var skills = new SkillSystem();
                int Hit()
                {
                    var target = new SkillTargetLocal { id = 1, type = ETargetType.Enemy };
                    // Before the first hit the enemy may have no combat stat yet, so full hp
                    // (100000) is assumed; later hits read the stat's current hp.
                    int before = factory.enemyPool[1].combatStatId > 0 ? skills.combatStats.buffer[factory.enemyPool[1].combatStatId].hp : 100000;
                    skills.DamageGroundObjectByLocalCaster(factory, 1000, 1, ref target, new SkillTargetLocal { type = ETargetType.Player });
                    return before - skills.combatStats.buffer[factory.enemyPool[1].combatStatId].hp;
                }
                // A 1000-damage hit costs 600 hp, so 400 is taken off; after penetrate it costs
                // 800, leaving a 200 reduction, half the first.
                Assert.Equal(600, Hit());
                Harness.TakeCard("penetrate");
                Assert.Equal(800, Hit());
            }
            finally { SkillSystem.HpMaxByModelIndex = hpMax; }
        }

        [Fact]
        public void WithVoidFleetCapFleetBaronAddsFourFleetsToItsFleetSync()
        {
            Harness.NewGame();
            CombatModuleComponent module = SpaceModule;
            Harness.Frame();
            Assert.Equal(10, module.fleetCount);
            Harness.TakeCard("fleet_baron");
            Harness.Frame();
            Assert.Equal(14, module.fleetCount);
            // Only a lower bound, because Sync grows the arrays when they are short but never
            // shrinks them.
            Assert.True(module.moduleFleets.Length >= 14);
        }

        /// <summary>
        /// Builds item 2303 through PowerCardTests.Build and sets its recipe by hand: served,
        /// incServed and needs are sized to the recipe's inputs and produced to its results, as the
        /// assembler's update indexes them that way.
        /// </summary>
        static int BuildAssembler(int recipeId)
        {
            int asm = PowerCardTests.Build(2303);
            RecipeProto recipe = LDB.recipes.Select(recipeId);
            ref AssemblerComponent a = ref Factory.factorySystem.assemblerPool[asm];
            a.recipeId = recipeId;
            a.recipeType = recipe.Type;
            a.recipeExecuteData = new RecipeExecuteData(recipe);
            a.served = new int[recipe.Items.Length];
            a.incServed = new int[recipe.Items.Length];
            a.needs = new int[recipe.Items.Length];
            a.produced = new int[recipe.Results.Length];
            return asm;
        }

        [Fact]
        public void WithCondensedProductionSprayedMinerAndFractionatorOutputGoesThroughItsBatchCalls()
        {
            Assert.True(Harness.Logged("CondensedProduction free batch integration active"));
            Harness.NewGame();
            int stack = CondensedProduction.BeltStack.MaxStack;
            try
            {
                // A cap of 8 makes the batch size visible: from 10 mined items one batch of 8
                // leaves, leaving 2 behind.
                CondensedProduction.BeltStack.MaxStack = 8;
                FactorySystem fs = Factory.factorySystem;
                int asm = BuildAssembler(1);
                int target = fs.assemblerPool[asm].entityId;
                // The miner's insert target is the assembler's entity, so its output lands in
                // served[0] without a belt.
                fs.minerPool[1] = new MinerComponent { id = 1, type = EMinerType.Vein, speed = 10000, period = 600000, veins = new int[0], productId = 1001, productCount = 10, insertTarget = target };
                fs.minerCursor = Math.Max(fs.minerCursor, 2);
                Harness.TakeCard("spray_heavy");
                fs.minerPool[1].InternalUpdate(Factory, Factory.veinPool, 0f, 1f, 1f, null);
                Assert.Equal(8, fs.assemblerPool[asm].served[0]);
                // With spray_heavy each of the 8 items carries 4, so the batch brings 32.
                Assert.Equal(4 * 8, fs.assemblerPool[asm].incServed[0]);
                Assert.Equal(2, fs.minerPool[1].productCount);

                CargoTraffic traffic = Factory.cargoTraffic;
                var path = new CargoPath { id = 1, pathLength = 100 };
                traffic.pathPool[1] = path;
                traffic.pathCursor = Math.Max(traffic.pathCursor, 2);
                // Belt 1 lies on path 1 and the fractionator's belt2 points at it, so its output
                // appears as a cargo on that path.
                traffic.beltPool[1] = new BeltComponent { id = 1, segPathId = 1 };
                traffic.beltCursor = Math.Max(traffic.beltCursor, 2);
                fs.fractionatorPool[1] = new FractionatorComponent { id = 1, productId = 1802, productOutputCount = 10, productOutputMax = 30, belt2 = 1 };
                fs.fractionatorCursor = Math.Max(fs.fractionatorCursor, 2);
                fs.fractionatorPool[1].InternalUpdate(Factory, 1f, null, new int[12000], new int[12000]);
                Assert.Equal(1, path.cargoCount);
                // One cargo of stack 8 and inc 32, taken from the 10 waiting products, which
                // leaves 2.
                Assert.Equal((8, 4 * 8), (path.cargos[0].stack, path.cargos[0].inc));
                Assert.Equal(2, fs.fractionatorPool[1].productOutputCount);
            }
            finally { CondensedProduction.BeltStack.MaxStack = stack; }
        }

        [Fact]
        public void WithCondensedProductionEndlessRecursionsFreeCycleGoesThroughItsBatchEngine()
        {
            Harness.NewGame();
            FactorySystem fs = Factory.factorySystem;
            int asm = BuildAssembler(7);
            fs.assemblerPool[asm].served[0] = 2;
            Harness.TakeCard("endless_recursion");
            // Captured before the update, so the later check shows this one update ran the batch
            // engine.
            long cycles = CondensedProduction.MultEngine.Cycles;
            int[] produced = new int[12000], consumed = new int[12000];
            fs.assemblerPool[asm].InternalUpdate(1f, produced, consumed);
            Assert.True(fs.assemblerPool[asm].replicating);
            // served[0] is still 2 after the assembler started replicating, so the cycle consumed
            // none of its input.
            Assert.Equal(2, fs.assemblerPool[asm].served[0]);
            Assert.True(CondensedProduction.MultEngine.Cycles > cycles);
        }

        [Fact]
        public void WithOrbitalRingStationMineCollectsFromASulfurVeinAsAnOilStyleVein()
        {
            Harness.NewGame();
            PlanetFactory factory = Factory;
            // The station's only store takes item 6202, and the sulfur vein starts at 100000.
            factory.veinPool[1] = ProjectOrbitalRing.ProjectOrbitalRing.NewSulfurVein(1, 100000);
            factory.veinCursor = Math.Max(factory.veinCursor, 2);
            factory.transport.stationPool[1] = new StationComponent { id = 1, planetId = factory.planetId, storage = new[] { new StationStore { itemId = 6202, max = 10000 } } };
            factory.transport.stationCursor = Math.Max(factory.transport.stationCursor, 2);
            Harness.TakeCard("station_mine");
            // 181 frames pass two or three 60-tick collections, so with 20 per collection the
            // total lies between 40 and 60.
            Harness.Frames(60 * 3 + 1);
            int collected = factory.transport.stationPool[1].storage[0].count;
            // Pumped: 5 × 0.00004 × 100000 = 20 per 60 ticks (a solid vein gives 1).
            Assert.InRange(collected, 40, 60);
            // Whatever the station got must have come out of the vein, one for one.
            Assert.Equal(100000 - collected, factory.veinPool[1].amount);
        }

        /// <summary>With OrbitalRing loaded, earth_awakening on a planet holding every other vein kind raises none of OrbitalRing's liquid ones.</summary>
        [Fact]
        public void WithOrbitalRingEarthAwakeningRaisesNoneOfItsLiquidVeins()
        {
            Harness.NewGame();
            Harness.TakeCard("earth_awakening");
            PlanetFactory factory = GameMain.localPlanet.factory;
            // One 100-amount vein of every kind except IDs 16 and 19 is added to the local planet.
            foreach (VeinProto kind in LDB.veins.dataArray.Where(p => p.ID != 16 && p.ID != 19))
                factory.AddVeinData(new VeinData { type = (EVeinType)kind.ID, productId = kind.MiningItem, amount = 100 });
            // Any vein the card raised would push the cursor past this value.
            int veins = factory.veinCursor;
            Transform bar = MechaBarTests.OpenBar();
            UIRealtimeTip.popups.Clear();
            MechaBarTests.Click(bar, 0, PointerEventData.InputButton.Right);
            UIRoot.instance.uiGame.mechaWindow._Close();
            // Exactly one popup: the card's message that the planet already holds every solid vein
            // it can raise.
            Assert.Equal(new[] { "大地苏醒：本星球已拥有所有可生成的固体矿脉。" }, UIRealtimeTip.popups);
            Assert.Equal(veins, factory.veinCursor);
        }

        [Fact]
        public void WithGenesisBookAColliderBuiltAfterPowerCutIsAdoptedWithinSixtyPasses()
        {
            Harness.NewGame();
            // The private static pass counter of Effects is read by reflection, as the test needs
            // its phase within each 600-pass cycle.
            FieldInfo counter = typeof(Effects).GetField("globalPassCounter", BindingFlags.NonPublic | BindingFlags.Static);
            // Start well away from the 600-pass boundary, so only the ten times faster cadence can help.
            while (Convert.ToInt64(counter.GetValue(null)) % 600 is 0 or > 400) Harness.Frames(30);
            Harness.TakeCard("power_cut");
            int collider = PowerCardTests.Build(2310);
            int pc = Factory.factorySystem.assemblerPool[collider].pcId;
            // 60 × 30 = 1800 frames under power_cut before the card is taken off again.
            Harness.Frames(60 * 30);
            Harness.RemoveCard("power_cut");
            // With the GenesisBook flag on, the collider built after the cut ends at 200000 per
            // tick once the card is removed.
            Assert.Equal(200000, Factory.powerSystem.consumerPool[pc].workEnergyPerTick);

            Compat.GenesisBook = false;
            try
            {
                while (Convert.ToInt64(counter.GetValue(null)) % 600 is 0 or > 400) Harness.Frames(30);
                Harness.TakeCard("power_cut");
                collider = PowerCardTests.Build(2310);
                pc = Factory.factorySystem.assemblerPool[collider].pcId;
                Harness.Frames(60 * 30);
                Harness.RemoveCard("power_cut");
                // With the flag off the same steps leave 20000, a tenth, as only the slower
                // cadence applies.
                Assert.Equal(20000, Factory.powerSystem.consumerPool[pc].workEnergyPerTick);
            }
            finally { Compat.GenesisBook = true; }
        }
    }
}
