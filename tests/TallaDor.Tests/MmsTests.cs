// The goliath card with the MoreMegaStructure stand-in (stubs/MoreMegaStructure) loaded as a plug-in.
// A loaded plug-in cannot be unloaded and Compat.RetryMms then finds it on every effects pass, so
// this class loads it only inside its own tests, runs its first test first (the one that checks
// goliath is never offered without the mod) and runs after every other test class.
using System;
using System.Collections.Generic;
using System.Linq;
using MoreMegaStructure;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using Mod = MoreMegaStructure.MoreMegaStructure;

[assembly: TestCollectionOrderer("TallaDor.Tests.MmsTestsLast", "TallaDor.Tests")]

namespace TallaDor.Tests
{
    /// <summary>
    /// The same orderer type serves as both the collection and the test case orderer.
    /// </summary>
    [TestCaseOrderer("TallaDor.Tests.MmsTestsLast", "TallaDor.Tests")]
    public class MmsTests
    {
        /// <summary>
        /// Static, so it outlives each test instance; LoadMod loads the assembly at most once per
        /// run.
        /// </summary>
        static bool loaded;

        static void LoadMod()
        {
            // Boot runs on every call, but the plug-in is loaded only the first time.
            Harness.Boot();
            if (loaded) return;
            Harness.Host.LoadPlugins(typeof(Mod).Assembly);
            loaded = true;
        }

        /// <summary>A new game with the mod loaded and the bridge installed on the effects pass.</summary>
        static DysonSphere NewGame(EMegaType type, int nodes = 10000)
        {
            LoadMod();
            Harness.NewGame();
            // 30 frames give the effects pass time to find the mod before the sphere is set up.
            Harness.Frames(30);
            DysonSphere sphere = GameMain.data.dysonSpheres[0];
            // Sets the node count and flags the sphere for a power recalculation with it.
            sphere.nodeCount = nodes;
            sphere.needRecalculatePower = true;
            // Makes sphere 0 the given megastructure type; the following frame applies it.
            Mod.SetMegaStructure(0, (int)type);
            Harness.Frame();
            return sphere;
        }

        [Fact]
        public void GoliathIsOfferedOnlyWithTheMod()
        {
            Harness.Boot();
            HexDef goliath = Catalog.Get("goliath");
            Assert.NotNull(goliath);
            // The without-mod case can only be checked when nothing loaded the plug-in earlier,
            // which MmsTestsLast arranges by running this test first.
            if (!loaded)
            {
                Harness.NewGame();
                Harness.Frames(30);
                Assert.False(Catalog.CanOffer(goliath));
            }
            int mark = Harness.LogMark();
            LoadMod();
            Harness.NewGame();
            Harness.Frames(30);
            Assert.True(Compat.Mms);
            Assert.True(Catalog.CanOffer(goliath));
            // Logged searches the whole log, so these pass whether the bridge came up in this test
            // or in an earlier load.
            Assert.True(Harness.Logged("mms bridge installed, hooks=17"));
            Assert.True(Harness.Logged("compat: MMS detected late"));
            // LoggedSince checks only lines after the mark, so no failure appeared during this
            // load.
            Assert.False(Harness.LoggedSince(mark, "mms bridge failed"));
            Assert.False(Harness.LoggedSince(mark, "mms bridge: patch"));
            Harness.TakeCard("goliath");
            Assert.True(MmsBridge.Active);
        }

        [Fact]
        public void TheStarAssemblerHas24SlotsWithGoliathAnd16WithoutAndSlot20IsSaved()
        {
            DysonSphere sphere = NewGame(EMegaType.StarAssembly);
            // With 10,000 nodes and no goliath, the highest slot index is 15, giving 16 slots.
            Assert.Equal(16, StarAssembly.CalcMaxSlotIndex(sphere) + 1);
            Harness.TakeCard("goliath");
            Assert.Equal(24, StarAssembly.slotCount);
            Assert.Equal(24, StarAssembly.CalcMaxSlotIndex(sphere) + 1);

            StarAssembly.InitUI();
            StarAssembly.currentStarIndex = 0;
            StarAssembly.pickedRecipeId = 7;
            // Clicking icon 20, past the 16 ordinary slots, puts the picked recipe 7 into star 0's
            // slot 20.
            StarAssembly.recipeIcons[20].GetComponent<Button>().onClick.Invoke();
            Assert.Equal(7, StarAssembly.recipeIds[0][20]);
            // Slot 20 is cleared between save and load, so the value read back comes from the
            // save. The frame after loading lets the load finish.
            Assert.True(GameSave.SaveCurrentGame("mms slots"));
            StarAssembly.recipeIds[0][20] = 0;
            Assert.True(GameSave.LoadCurrentGame("mms slots"));
            Harness.Frame();
            Assert.Equal(7, StarAssembly.recipeIds[0][20]);
            Assert.Equal(new List<int> { 1801 }, StarAssembly.items[0][20]);

            // The load replaced the sphere, so the new one is fetched and given 10,000 nodes again
            // before goliath is removed.
            sphere = GameMain.data.dysonSpheres[0];
            sphere.nodeCount = 10000;
            sphere.needRecalculatePower = true;
            Harness.RemoveCard("goliath");
            Assert.Equal(16, StarAssembly.CalcMaxSlotIndex(sphere) + 1);
        }

        /// <summary>Energy a station pays for a ship leaving to another station on the same planet.</summary>
        static long TripCost()
        {
            // Two stations on planet 101 with one ship bound from a to b. One remote tick moves
            // the ship to stage 1, and the cost is what a's energy dropped from 1,000,000,000.
            var store = new[] { new StationStore { itemId = 1001, count = 100, max = 1000 } };
            var a = new StationComponent { id = 1, gid = 1, planetId = 101, energy = 1000000000L, storage = store,
                workShipDatas = new[] { new ShipData { otherGId = 2, itemId = 1001 } }, workShipCount = 1 };
            // b gets its own array through Clone instead of sharing a's.
            var b = new StationComponent { id = 2, gid = 2, planetId = 101, storage = (StationStore[])store.Clone() };
            a.InternalTickRemote(new[] { null, a, b }, 400f, 8000f, 100);
            Assert.Equal(1, a.workShipDatas[0].stage);
            return 1000000000L - a.energy;
        }

        [Fact]
        public void InAWarpArrayTripsCostNoEnergyAndTheRadiusDoublesWithGoliath()
        {
            NewGame(EMegaType.WarpArray);
            double radius = WarpArray.warpRadius[0];
            Assert.True(radius > 0);
            // The trip costs 6,000,000 before goliath and nothing once goliath has doubled the
            // warp radius.
            Assert.Equal(6000000L, TripCost());
            Harness.TakeCard("goliath");
            Harness.Frame();
            Assert.Equal(2 * radius, WarpArray.warpRadius[0], 9);
            Assert.Equal(0L, TripCost());
        }

        [Fact]
        public void TheStarCannonCoolsDownInHalfTheTimeWithGoliath()
        {
            NewGame(EMegaType.StarCannon);
            // Goliath halves the cooldown from 600 to 300. After firing, the charging time plus
            // 300 plus one frame returns the cannon to state 0.
            Assert.Equal(600, StarCannon.cooldownTimeNeed);
            Harness.TakeCard("goliath");
            Harness.Frame();
            Assert.Equal(300, StarCannon.cooldownTimeNeed);
            Assert.True(StarCannon.Fire());
            Harness.Frames(StarCannon.chargingTimeNeed + 300 + 1);
            Assert.Equal(0, StarCannon.state);
            Harness.RemoveCard("goliath");
            Assert.Equal(600, StarCannon.cooldownTimeNeed);
        }

        [Fact]
        public void DarkFogHivesTakeNoMegastructureEnergyWithGoliath()
        {
            DysonSphere sphere = NewGame(EMegaType.StarCannon);
            // The hive at the sphere's star takes energy, so the sphere's current generation drops
            // below the original. With goliath, the hive's energy stays where it was and
            // generation equals the original.
            sphere.swarm.sailCount = 1000;
            var hive = new EnemyDFHiveSystem { starData = sphere.starData, dysonSphere = sphere };
            GameMain.data.spaceSector.dfHivesByAstro = new[] { hive };
            Harness.Frame();
            Assert.True(hive.energy > 0);
            Assert.True(sphere.energyGenCurrentTick < sphere.energyGenOriginalCurrentTick);
            Harness.TakeCard("goliath");
            long taken = hive.energy;
            Harness.Frame();
            Assert.Equal(taken, hive.energy);
            Assert.Equal(sphere.energyGenOriginalCurrentTick, sphere.energyGenCurrentTick);
        }

        [Fact]
        public void AMatterDecompressorReceiverMakesCoalAtTwiceTheRateWithGoliath()
        {
            NewGame(EMegaType.MatterDecompressor);
            PlanetFactory factory = GameMain.data.factories[0];
            PowerSystem power = factory.powerSystem;
            // Generator at pool index 1, with the cursor at 2 so index 1 is in range.
            power.genPool[1] = new PowerGeneratorComponent { id = 1, gamma = true, genEnergyPerTick = 1000000, warmup = 1f };
            power.genCursor = 2;
            // The receiver window is built in code and pointed at that generator.
            var window = new GameObject("receiver").AddComponent<UIPowerGeneratorWindow>();
            window.powerSystem = power;
            window.factory = factory;
            window.generatorId = 1;
            // Refreshes the window to fill shownProducts, selects the item by its index there,
            // runs 60 frames and returns the generator's product count.
            float Produce(int item)
            {
                window._OnUpdate();
                UIReceiverPatchers.OnProductSetButtonClick(window, UIReceiverPatchers.shownProducts.IndexOf(item));
                Harness.Frames(60);
                Assert.Equal(item, power.genPool[1].productId);
                return power.genPool[1].productCount;
            }
            float ore = Produce(1001);
            Assert.True(ore > 0);
            // Item 1006 is not offered before goliath is taken.
            Assert.DoesNotContain(1006, UIReceiverPatchers.shownProducts);
            Harness.TakeCard("goliath");
            float coal = Produce(1006);
            Assert.Equal(2 * ore, coal, 3);
        }

        [Fact]
        public void WithCritProdAStarAssemblerCriticalCycleDoublesItsProducts()
        {
            NewGame(EMegaType.StarAssembly);
            // With these three cards, a cycle of recipe 1 yields 2 of item 6001 from 2 of item
            // 1001, where the next test shows 1 without them. Both products reach the production
            // register.
            foreach (string id in new[] { "crit_prod", "critical_chance", "crit_def" }) Harness.TakeCard(id);
            StarAssembly.currentStarIndex = 0;
            StarAssembly.pickedRecipeId = 1;
            StarAssembly.OnRecipeSelectClick(0);
            Dictionary<int, int> storage = StarAssembly.productStorage[0];
            storage[1001] = 2;
            int[] register = GameMain.data.statistics.production.factoryStatPool[0].productRegister;
            int before = register[6001];
            Harness.Frames(5);
            Assert.Equal(0, storage[1001]);
            Assert.Equal(2, storage[6001]);
            Assert.Equal(before + 2, register[6001]);
        }

        [Fact]
        public void WithEndlessRecursionAStarAssemblerOneInputRecipeUsesNone()
        {
            NewGame(EMegaType.StarAssembly);
            Harness.TakeCard("goliath");
            StarAssembly.currentStarIndex = 0;
            StarAssembly.pickedRecipeId = 1;
            StarAssembly.OnRecipeSelectClick(0);
            Dictionary<int, int> storage = StarAssembly.productStorage[0];
            storage[1001] = 2;
            // Without endless_recursion, the cycle uses both inputs and yields 1 product.
            Harness.Frames(5);
            Assert.Equal(0, storage[1001]);
            Assert.Equal(1, storage[6001]);
            Harness.TakeCard("endless_recursion");
            int made = storage[6001];
            // With endless_recursion, the 2 inputs stay untouched while the output keeps rising.
            storage[1001] = 2;
            Harness.Frames(5);
            Assert.Equal(2, storage[1001]);
            Assert.True(storage[6001] > made);
            Assert.False(Harness.Logged("free recipe cycles unavailable"));
        }
    }

    /// <summary>
    /// Runs the MmsTests collection after all others (the loaded mod stays loaded), and within it
    /// the test that checks goliath is not offered without the mod first.
    /// </summary>
    public class MmsTestsLast : ITestCollectionOrderer, ITestCaseOrderer
    {
        /// <summary>
        /// OrderBy is stable, so every collection keeps its order except the one whose name ends in
        /// .MmsTests, which moves to the end.
        /// </summary>
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
            testCollections.OrderBy(c => c.DisplayName.EndsWith("." + nameof(MmsTests), StringComparison.Ordinal) ? 1 : 0).ToList();

        /// <summary>
        /// The same stable 0/1 sort within the class puts GoliathIsOfferedOnlyWithTheMod first and
        /// keeps the rest in their given order.
        /// </summary>
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
            testCases.OrderBy(t => t.TestMethod.Method.Name == nameof(MmsTests.GoliathIsOfferedOnlyWithTheMod) ? 0 : 1).ToList();
    }
}
