// Cards that change production and logistics: machines are built plainly in the new game's
// factory, the card is taken on the draw screen, then the patched game methods run as the game runs them.
using System;
using System.Linq;
using System.Reflection;
using Xunit;

namespace TallaDor.Tests
{
    public class ProductionCardTests
    {
        static PlanetFactory F => GameMain.data.factories[0];
        static FactorySystem Fs => F.factorySystem;
        static int[] Made => GameMain.data.statistics.production.factoryStatPool[0].productRegister;
        static int[] Used => GameMain.data.statistics.production.factoryStatPool[0].consumeRegister;

        static void Take(params string[] ids) { foreach (string id in ids) Harness.TakeCard(id); }

        static RecipeExecuteData Recipe(int[] items, int product, int ticks) => new RecipeExecuteData
        {
            requires = items, requireCounts = items.Select(_ => 1).ToArray(), products = new[] { product }, productCounts = new[] { 1 },
            timeSpend = ticks * 10000, extraTimeSpend = ticks * 10000
        };

        static int Entity(int protoId)
        {
            int id = F.entityCursor++;
            F.entityPool[id] = new EntityData { id = id, protoId = protoId };
            return id;
        }

        static int Assembler(RecipeExecuteData recipe, int work = 4500, int idle = 200)
        {
            int e = Entity(2303), id = Fs.assemblerCursor++;
            int n = recipe.requires.Length;
            Fs.assemblerPool[id] = new AssemblerComponent
            {
                id = id, entityId = e, pcId = F.powerSystem.NewConsumerComponent(e, work, idle), recipeExecuteData = recipe, speed = 10000,
                served = new int[n], incServed = new int[n], needs = new int[n], produced = new int[recipe.products.Length]
            };
            F.entityPool[e].assemblerId = id;
            return id;
        }

        static int Lab(RecipeExecuteData recipe)
        {
            int e = Entity(2901), id = Fs.labCursor++;
            Fs.labPool[id] = recipe == null
                ? new LabComponent { id = id, entityId = e, speed = 10000, researchMode = true, matrixServed = Enumerable.Repeat(10000, 6).ToArray(), matrixIncServed = new int[6], needs = new int[6] }
                : new LabComponent
                {
                    id = id, entityId = e, speed = 10000, recipeExecuteData = recipe, served = new int[recipe.requires.Length],
                    incServed = new int[recipe.requires.Length], needs = new int[recipe.requires.Length], produced = new int[1]
                };
            F.entityPool[e].labId = id;
            return id;
        }

        static int Fractionator(int fluid, int product, float prob)
        {
            int e = Entity(2303), id = Fs.fractionatorCursor++;
            Fs.fractionatorPool[id] = new FractionatorComponent
            {
                id = id, entityId = e, fluidId = fluid, productId = product, produceProb = prob, fluidInputCount = 10, fluidInputMax = 40,
                fluidOutputMax = 40, productOutputMax = 40
            };
            F.entityPool[e].fractionatorId = id;
            return id;
        }

        static int Vein(int productId, int amount, EVeinType type = EVeinType.None)
            => F.AddVeinData(new VeinData { type = type, productId = productId, amount = amount });

        static int Miner(EMinerType type, params int[] veins)
        {
            int e = Entity(type == EMinerType.Water ? 2306 : type == EMinerType.Oil ? 2307 : 2301), id = Fs.minerCursor++;
            Fs.minerPool[id] = new MinerComponent { id = id, entityId = e, type = type, speed = 10000, period = 10000, veins = veins, veinCount = veins.Length, productId = type == EMinerType.Water ? 1000 : 0 };
            F.entityPool[e].minerId = id;
            return id;
        }

        [Fact]
        public void CritProdDoublesAnAssemblersCriticalCycleButNotALabs()
        {
            Harness.NewGame();
            int a = Assembler(Recipe(new[] { 1801 }, 1802, 1));
            int l = Lab(Recipe(new[] { 1001 }, 6001, 1));
            Take("crit_prod", "crit_def", "critical_chance");
            Assert.Equal(1.0, Effects.CritProdChance());

            Fs.assemblerPool[a].served[0] = 3;
            Fs.assemblerPool[a].InternalUpdate(1f, Made, Used);
            Assert.Equal(2, Fs.assemblerPool[a].produced[0]);
            Assert.Equal(2, Made[1802]);

            Fs.labPool[l].served[0] = 3;
            Fs.labPool[l].InternalUpdateAssemble(1f, Made, Used);
            Assert.Equal(1, Fs.labPool[l].produced[0]);
            Assert.Equal(1, Made[6001]);
        }

        [Fact]
        public void F10PausesCritsAndFreeCyclesUntilPressedAgain()
        {
            Harness.NewGame();
            int a = Assembler(Recipe(new[] { 1801 }, 1802, 1));
            Take("crit_prod", "crit_def", "critical_chance", "endless_recursion");
            ref AssemblerComponent asm = ref Fs.assemblerPool[a];
            asm.served[0] = 2;

            Harness.Press(UnityEngine.KeyCode.F10);
            asm.InternalUpdate(1f, Made, Used);
            Assert.Equal((1, 1), (asm.produced[0], asm.served[0]));

            Harness.Press(UnityEngine.KeyCode.F10);
            asm.InternalUpdate(1f, Made, Used);
            Assert.Equal((3, 1), (asm.produced[0], asm.served[0]));
        }

        [Fact]
        public void OverloadTriplesMachineSpeedsAndRaisesTheirPowerByHalf()
        {
            Harness.NewGame();
            int a = Assembler(Recipe(new[] { 1801 }, 1802, 3));
            int l = Lab(Recipe(new[] { 1001 }, 6001, 3));
            int ej = Fs.ejectorCursor++, ejE = Entity(2311);
            Fs.ejectorPool[ej] = new EjectorComponent { id = ej, entityId = ejE, chargeSpend = 400000, coldSpend = 200000 };
            int si = Fs.siloCursor++, siE = Entity(2312);
            Fs.siloPool[si] = new SiloComponent { id = si, entityId = siE, chargeSpend = 1200000, coldSpend = 600000 };
            int m = Miner(EMinerType.Vein, Vein(1001, 1000));
            Take("overload");

            Assert.Equal(30000, Fs.assemblerPool[a].speed);
            Assert.Equal(30000, Fs.labPool[l].speed);
            Fs.assemblerPool[a].served[0] = 3;
            Fs.assemblerPool[a].InternalUpdate(1f, Made, Used);
            Assert.Equal(1, Fs.assemblerPool[a].produced[0]);
            Fs.labPool[l].served[0] = 3;
            Fs.labPool[l].InternalUpdateAssemble(1f, Made, Used);
            Assert.Equal(1, Fs.labPool[l].produced[0]);
            Fs.minerPool[m].InternalUpdate(F, F.veinPool, 1f, 1f, 1f, Made);
            Assert.Equal(3, Fs.minerPool[m].productCount);
            Assert.Equal((130000, 70000), (Fs.ejectorPool[ej].chargeSpend, Fs.ejectorPool[ej].coldSpend));
            Assert.Equal((400000, 200000), (Fs.siloPool[si].chargeSpend, Fs.siloPool[si].coldSpend));
            ref PowerConsumerComponent pc = ref F.powerSystem.consumerPool[Fs.assemblerPool[a].pcId];
            Assert.Equal((6750L, 300L), (pc.workEnergyPerTick, pc.idleEnergyPerTick));

            Harness.RemoveCard("overload");
            Assert.Equal(10000, Fs.assemblerPool[a].speed);
            Assert.Equal((4500L, 200L), (pc.workEnergyPerTick, pc.idleEnergyPerTick));
        }

        [Fact]
        public void RecipeFreeKeepsTheThirdInputOfARecipe()
        {
            Harness.NewGame();
            int a = Assembler(Recipe(new[] { 1001, 1002, 1003 }, 1802, 1));
            Take("recipe_free");
            ref AssemblerComponent asm = ref Fs.assemblerPool[a];
            asm.served = new[] { 1, 1, 1 };
            asm.InternalUpdate(1f, Made, Used);
            Assert.Equal(1, asm.produced[0]);
            Assert.Equal(new[] { 0, 0, 1 }, asm.served);
            asm.UpdateNeeds();
            Assert.Equal(new[] { 1001, 1002, 0 }, asm.needs);
        }

        [Fact]
        public void EndlessRecursionMakesCyclesFreeAndReturnsFractionatorInput()
        {
            Harness.NewGame();
            int one = Assembler(Recipe(new[] { 1001 }, 1802, 1));
            int two = Assembler(Recipe(new[] { 1001, 1002 }, 1802, 1));
            int fr = Fractionator(1000, 1007, 1f);
            Take("endless_recursion");

            ref AssemblerComponent a1 = ref Fs.assemblerPool[one];
            a1.served[0] = 1;
            for (int i = 0; i < 5; i++) a1.InternalUpdate(1f, Made, Used);
            Assert.Equal((5, 1), (a1.produced[0], a1.served[0]));
            a1.UpdateNeeds();
            Assert.Equal(0, a1.needs[0]);

            ref AssemblerComponent a2 = ref Fs.assemblerPool[two];
            a2.served = new[] { 400, 400 };
            for (int i = 0; i < 400; i++) a2.InternalUpdate(1f, Made, Used);
            Assert.Equal(400, a2.produced[0]);
            Assert.Equal(a2.served[0], a2.served[1]);
            Assert.InRange(400 - a2.served[0], 140, 260);

            ref FractionatorComponent f = ref Fs.fractionatorPool[fr];
            f.progress = 9999;
            f.InternalUpdate(F, 1f, F.entitySignPool, Made, Used);
            Assert.Equal((1, 1, 9), (f.productOutputCount, f.fluidOutputCount, f.fluidInputCount));
            Assert.Equal(0, Used[1000]);
        }

        [Fact]
        public void MadScientistSpeedsLabsSixfoldAndDoublesMatrixOutput()
        {
            Harness.NewGame();
            int r = Lab(null);
            int l = Lab(Recipe(new[] { 1001 }, 6001, 6));
            GameMain.history.techQueue[0] = 1;
            Take("mad_scientist");

            for (int t = 0; t < 60; t++) Fs.GameTickLabResearchMode(GameMain.gameTick + t, true);
            Assert.Equal(6L, GameMain.history.techStates[1].hashUploaded);
            Assert.Equal(10000 - 60, Fs.labPool[r].matrixServed[0]);

            Fs.labPool[l].served[0] = 2;
            Fs.labPool[l].InternalUpdateAssemble(1f, Made, Used);
            Assert.Equal(2, Fs.labPool[l].produced[0]);
            Assert.Equal(2, Made[6001]);
        }

        [Fact]
        public void SprayLightDoublesProliferatorBonusesInMachines()
        {
            Harness.NewGame();
            int prod = Assembler(Recipe(new[] { 1801 }, 1802, 100));
            int acc = Assembler(Recipe(new[] { 1801 }, 1802, 100));
            int r = Lab(null);
            int fr = Fractionator(1000, 1007, 0f);
            int ej = Fs.ejectorCursor++;
            Fs.ejectorPool[ej] = new EjectorComponent { id = ej, bulletId = 1802, bulletCount = 10, bulletInc = 40, chargeSpend = 1000000, coldSpend = 1000000 };
            int si = Fs.siloCursor++;
            Fs.siloPool[si] = new SiloComponent { id = si, bulletId = 1802, bulletCount = 10, bulletInc = 40, chargeSpend = 1000000, coldSpend = 1000000 };
            GameMain.history.techQueue[0] = 1;
            Take("spray_light");

            // level 4 spray: +25 % products and +100 % speed natively, doubled by the card
            Fs.assemblerPool[prod].productive = true;
            Fs.assemblerPool[prod].served[0] = 4; Fs.assemblerPool[prod].incServed[0] = 16;
            Fs.assemblerPool[prod].InternalUpdate(1f, Made, Used);
            Assert.Equal(5000, Fs.assemblerPool[prod].extraSpeed);
            Fs.assemblerPool[acc].served[0] = 4; Fs.assemblerPool[acc].incServed[0] = 16;
            Fs.assemblerPool[acc].InternalUpdate(1f, Made, Used);
            Assert.Equal(30000, Fs.assemblerPool[acc].speedOverride);
            Fs.labPool[r].matrixIncServed[0] = 40000;
            Fs.GameTickLabResearchMode(GameMain.gameTick, true);
            Assert.Equal(30000, Fs.labPool[r].time);
            Fs.fractionatorPool[fr].fluidInputInc = 40;
            Fs.fractionatorPool[fr].InternalUpdate(F, 1f, F.entitySignPool, Made, Used);
            Assert.Equal(500, Fs.fractionatorPool[fr].progress);
            Fs.ejectorPool[ej].InternalUpdate(1f, Used);
            Fs.siloPool[si].InternalUpdate(1f, Used);
            Assert.Equal((30000, 30000), (Fs.ejectorPool[ej].time, Fs.siloPool[si].time));
            int gen = F.powerSystem.NewGeneratorComponent(Entity(2204), LDB.items.Select(2204).prefabDesc);
            ref PowerGeneratorComponent burner = ref F.powerSystem.genPool[gen];
            (burner.genEnergyPerTick, burner.fuelId, burner.fuelCount, burner.fuelInc) = (1000, 1006, 10, 40);
            Assert.Equal(3000, burner.EnergyCap_Fuel());
            Assert.Equal(1.5, burner.fuelYield);
        }

        [Fact]
        public void SprayHeavyCoatsItemsLeavingMachinesAndCutsSprayPower()
        {
            Harness.NewGame();
            int a = Assembler(Recipe(new[] { 1801 }, 1802, 1));
            int target = Assembler(Recipe(new[] { 1802 }, 1803, 1000));
            int ins = Fs.inserterCursor++;
            Fs.inserterPool[ins] = new InserterComponent { id = ins, entityId = Entity(2011), pickTarget = Fs.assemblerPool[a].entityId, insertTarget = Fs.assemblerPool[target].entityId, stt = 10000 };
            Take("spray_heavy");
            ref AssemblerComponent asm = ref Fs.assemblerPool[a];
            asm.served[0] = 6;
            for (int t = 0; t < 6; t++) asm.InternalUpdate(1f, Made, Used);
            Assert.Equal(6, asm.produced[0]);
            int entity = asm.entityId;

            Assert.Equal(1802, F.PickFrom(entity, 0, 0, null, out byte stack, out byte inc));
            Assert.Equal(4 * stack, inc);
            Assert.Equal(1802, F.PickFrom(PlanetFactory.TypedAssembler | (uint)a, 0, 0, null, out stack, out inc));
            Assert.Equal(4 * stack, inc);
            for (int t = 0; t < 3; t++) Fs.inserterPool[ins].InternalUpdate(F, 1f);
            Assert.Equal((1, 4), (Fs.assemblerPool[target].served[0], Fs.assemblerPool[target].incServed[0]));
            F.EntityFastTakeOut(entity, true);
            StorageComponent.GRID grid = GameMain.mainPlayer.package.grids.First(g => g.itemId == 1802);
            Assert.Equal((3, 12), (grid.count, grid.inc));

            var path = new CargoPath { id = 1, pathLength = 100 };
            path.InsertChunk(0, 100, 1);
            F.cargoTraffic.pathPool[1] = path; F.cargoTraffic.pathCursor = 2;
            F.cargoTraffic.beltPool[1] = new BeltComponent { id = 1, segPathId = 1 }; F.cargoTraffic.beltCursor = 2;
            int fr = Fractionator(1000, 1007, 1f);
            Fs.fractionatorPool[fr].belt2 = 1;
            Fs.fractionatorPool[fr].progress = 9999;
            Fs.fractionatorPool[fr].InternalUpdate(F, 1f, F.entitySignPool, Made, Used);
            Assert.Equal((1007, 4), (path.cargos[0].item, (int)path.cargos[0].inc));

            int gen = F.powerSystem.NewGeneratorComponent(Entity(2208), LDB.items.Select(2208).prefabDesc);
            ref PowerGeneratorComponent receiver = ref F.powerSystem.genPool[gen];
            (receiver.productId, receiver.productHeat, receiver.warmup) = (1801, 1000, 1f);
            receiver.GameTick_Gamma(3000, false, Made, F);
            var window = new UnityEngine.GameObject("receiver").AddComponent<UIPowerGeneratorWindow>();
            (window.powerSystem, window.factory, window.generatorId) = (F.powerSystem, F, gen);
            window.OnProductButtonClick();
            Player player = GameMain.mainPlayer;
            Assert.Equal((1801, 3, 12), (player.inhandItemId, player.inhandItemCount, player.inhandItemInc));

            // level 4 spray costs +150 % power natively; the card keeps a quarter of that
            asm.served[0] = 4; asm.incServed[0] = 16;
            asm.recipeExecuteData.timeSpend = 100000;
            asm.InternalUpdate(1f, Made, Used);
            asm.SetPCState(F.powerSystem.consumerPool);
            Assert.Equal(4500L * 1375 / 1000, F.powerSystem.consumerPool[asm.pcId].requiredEnergy);
        }

        [Fact]
        public void FractionatorCardRaisesSuccessFiftyfoldUpToCertain()
        {
            Harness.NewGame();
            int half = Fractionator(1000, 1001, 0.01f), sure = Fractionator(1007, 1006, 0.1f);
            Take("fractionator");
            Assert.Equal(0.5f, Fs.fractionatorPool[half].produceProb, 4);
            Assert.Equal(1f, Fs.fractionatorPool[sure].produceProb);
            ref FractionatorComponent f = ref Fs.fractionatorPool[sure];
            for (int t = 0; t < 600; t++) f.InternalUpdate(F, 1f, F.entitySignPool, Made, Used);
            Assert.Equal((10, 0), (f.productOutputCount, f.fluidOutputCount));
        }

        [Fact]
        public void NeverStopGuideDoublesBeltsAndInsertersUntilRemoved()
        {
            Harness.NewGame();
            var path = new CargoPath { id = 1, pathLength = 1000 };
            path.InsertChunk(0, 1000, 5);
            path.TryInsertCargo(0, new CargoPath.CargoSlot { item = 1001, stack = 1 });
            int ins = Fs.inserterCursor++;
            Fs.inserterPool[ins] = new InserterComponent { id = ins, stt = 1000000, stage = EInserterStage.Sending };
            Take("never_stop_guide");

            path.Update();
            Fs.inserterPool[ins].InternalUpdate(F, 1f);
            Assert.Equal((10, 20000), (path.cargos[0].pos, Fs.inserterPool[ins].time));

            Harness.RemoveCard("never_stop_guide");
            path.Update();
            Fs.inserterPool[ins].InternalUpdateNoAnim(F, 1f);
            Assert.Equal((15, 30000), (path.cargos[0].pos, Fs.inserterPool[ins].time));
        }

        [Fact]
        public void VeinTriplesMinersAndCollectorsWithoutUsingTheVein()
        {
            Harness.NewGame();
            int ore = Vein(1001, 100), oil = Vein(1007, 25000, EVeinType.Oil);
            int vm = Miner(EMinerType.Vein, ore), om = Miner(EMinerType.Oil, oil), wm = Miner(EMinerType.Water);
            var collector = new StationComponent
            {
                id = 1, isCollector = true, storage = new[] { new StationStore { itemId = 1007, max = 1000 } },
                collectionPerTick = new[] { 1f }, currentCollections = new[] { 0f }
            };
            Take("vein");

            foreach (int m in new[] { vm, om, wm })
                Fs.minerPool[m].InternalUpdate(F, F.veinPool, 1f, GameMain.history.miningCostRate, GameMain.history.miningSpeedScale, Made);
            Assert.Equal((3, 3, 3), (Fs.minerPool[vm].productCount, Fs.minerPool[om].productCount, Fs.minerPool[wm].productCount));
            Assert.Equal((100, 25000), (F.veinPool[ore].amount, F.veinPool[oil].amount));
            collector.UpdateCollection(F, 1f, Made);
            Assert.Equal(3, collector.storage[0].count);
        }

        [Fact]
        public void StationMineFillsStationSlotsFromThePlanetsVeins()
        {
            Harness.NewGame();
            int ore = Vein(1001, 1000), oil = Vein(1007, 100000, EVeinType.Oil);
            var station = new StationComponent
            {
                id = 1, storage = new[]
                {
                    new StationStore { itemId = 1001, max = 10000 }, new StationStore { itemId = 1007, max = 10000 },
                    new StationStore { itemId = 1000, max = 10000 }, new StationStore()
                }
            };
            F.transport.stationPool[1] = station;
            F.transport.stationCursor = 2;
            Take("station_mine");
            Harness.Frames(125);

            // two 60-tick steps: one ore a step per vein, oil at 5 wells' rate, water as 100 pumps
            int oiled = station.storage[1].count;
            Assert.InRange(oiled, 39, 40);
            Assert.Equal(new[] { 2, oiled, 100, 0 }, station.storage.Select(s => s.count).ToArray());
            Assert.Equal((998, 100000 - oiled), (F.veinPool[ore].amount, F.veinPool[oil].amount));
            Assert.Equal((2, oiled, 100), (Made[1001], Made[1007], Made[1000]));
        }

        [Fact]
        public void WarperRefundLeavesTheStationsWarpersAsTheyWere()
        {
            Harness.NewGame();
            var home = new StationComponent { id = 1, gid = 1, planetId = 101, isStellar = true, energy = long.MaxValue / 2, warperCount = 2,
                storage = new[] { new StationStore { itemId = 1001, count = 100, max = 1000 } },
                workShipDatas = new[] { new ShipData { otherGId = 2, itemId = 1001 } }, workShipCount = 1 };
            var away = new StationComponent { id = 1, gid = 2, planetId = 201, isStellar = true, storage = new[] { new StationStore { itemId = 1001, max = 1000 } } };
            var pool = new[] { null, home, away };
            Take("warper_refund");

            home.InternalTickRemote(pool, 1f, (float)StationComponent.StarTrip, 50);
            Assert.Equal(0, home.warperCount);
            for (int t = 0; t < 3; t++) home.InternalTickRemote(pool, 1f, (float)StationComponent.StarTrip, 50);
            Assert.Equal((0, 1, 50), (home.workShipCount, home.idleShipCount, away.storage[0].count));
            Assert.Equal(2, home.warperCount);
        }

        [Fact]
        public void PuristLetsABackpackSlotHoldMoreThanAStack()
        {
            Harness.NewGame();
            Take("purist");
            StorageComponent package = GameMain.mainPlayer.package;
            Assert.Equal(250, package.AddItemStacked(1001, 250, 0, out _));
            Assert.Equal(250, package.grids[0].count);
            Assert.Equal(1, package.grids.Count(g => g.itemId == 1001));
            Assert.Equal(50, package.AddItemStacked(1001, 50, 0, out _));
            Assert.Equal(300, package.grids[0].count);
        }

        [Fact]
        public void SuperBrainResearchesThreeQueuedTechsAtHalfCostThenTurnsGold()
        {
            Harness.NewGame();
            GameHistoryData history = GameMain.history;
            history.UnlockTech(1);
            history.techQueue[0] = 2; history.techQueue[1] = 3; history.techQueue[2] = 4; history.techQueue[3] = 5;
            int[] labs = { Lab(null), Lab(null), Lab(null) };
            for (int i = 0; i < 3; i++) Fs.labPool[labs[i]].time = 10000 * i;
            Take("super_brain");

            long tick = GameMain.gameTick;
            for (int t = 0; t < 120; t++) Fs.GameTickLabResearchMode(tick + t, true);
            long[] hashes = new[] { 2, 3, 4 }.Select(id => history.techStates[id].hashUploaded).ToArray();
            Assert.All(hashes, h => Assert.True(h > 0));
            Assert.Equal(0L, history.techStates[5].hashUploaded);
            Assert.Equal(5 * hashes.Sum(), (long)labs.Sum(l => 10000 - Fs.labPool[l].matrixServed[0]));

            var node = new UnityEngine.GameObject("node").AddComponent<UITechNode>();
            node.techProto = LDB.techs.Select(5);
            node.UpdateInfoComplete();
            Assert.Equal("6001 ×10\n", node.costText.text);
            GameMain.mainPlayer.package.AddItemStacked(6001, 10, 0, out _);
            Assert.True(history.BuyoutTech(5));
            Assert.Equal(0, GameMain.mainPlayer.package.GetItemCount(6001));

            HexState.Bases["superBrain.endTick"] = GameMain.gameTick + 1;
            Harness.Frames(2);
            Assert.DoesNotContain("super_brain", HexState.Owned);
            Assert.Single(HexState.Owned);
            Assert.Equal(Rarity.Gold, Catalog.All.First(c => c.Id == HexState.Owned[0]).R);
        }

        [Fact]
        public void SuperBrainLanesOnFactoriesTickingAtOnceLeaveTheSharedMatrixCostsInPlace()
        {
            Harness.NewGame();
            GameHistoryData history = GameMain.history;
            history.UnlockTech(1);
            history.techQueue[0] = 2; history.techQueue[1] = 3; history.techQueue[2] = 4;
            Take("super_brain");
            int[] shared = LabComponent.matrixPoints;
            // The game ticks each planet's factory on its own worker thread.
            FactorySystem[] systems = { Fs, new PlanetFactory { index = 1 }.factorySystem };
            var errors = new System.Collections.Concurrent.ConcurrentQueue<Exception>();
            var start = new System.Threading.Barrier(systems.Length);
            var threads = systems.Select(fs => new System.Threading.Thread(() =>
            {
                start.SignalAndWait();
                try { for (long t = 0; t < 200000; t++) fs.GameTickLabResearchMode(t, true); } catch (Exception e) { errors.Enqueue(e); }
            })).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());
            Assert.Empty(errors);
            Assert.Same(shared, LabComponent.matrixPoints);
        }
    }
}
