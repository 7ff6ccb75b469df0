using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TallaDor.Tests
{
    /// <summary>Cards that change power, planets and stars.</summary>
    public class PowerCardTests
    {
        static PlanetFactory Factory => GameMain.data.factories[0];
        static PowerSystem Power => Factory.powerSystem;
        static PrefabDesc Prefab(int item) => LDB.items.Select(item).prefabDesc;

        /// <summary>Builds a machine as the game does: an entity, then its components with the prefab's values.</summary>
        internal static int Build(int item)
        {
            PlanetFactory f = Factory;
            PrefabDesc desc = Prefab(item);
            if (f.entityCursor >= f.entityPool.Length) Array.Resize(ref f.entityPool, f.entityPool.Length * 2);
            int entity = f.entityCursor++;
            f.entityPool[entity] = new EntityData { id = entity, protoId = item, modelIndex = desc.modelIndex };
            int gen = desc.isPowerGen ? f.powerSystem.NewGeneratorComponent(entity, desc) : 0;
            int pc = desc.isPowerConsumer ? f.powerSystem.NewConsumerComponent(entity, desc.workEnergyPerTick, desc.idleEnergyPerTick) : 0;
            FactorySystem fs = f.factorySystem;
            if (desc.isAssembler)
            {
                if (fs.assemblerCursor >= fs.assemblerPool.Length) Array.Resize(ref fs.assemblerPool, fs.assemblerPool.Length * 2);
                int id = fs.assemblerCursor++;
                fs.assemblerPool[id] = new AssemblerComponent { id = id, entityId = entity, pcId = pc, speed = desc.assemblerSpeed };
                f.entityPool[entity].assemblerId = id;
                return id;
            }
            if (desc.isEjector)
            {
                if (fs.ejectorCursor >= fs.ejectorPool.Length) Array.Resize(ref fs.ejectorPool, fs.ejectorPool.Length * 2);
                int id = fs.ejectorCursor++;
                fs.ejectorPool[id] = new EjectorComponent { id = id, entityId = entity, pcId = pc, bulletId = 1501, chargeSpend = desc.ejectorChargeFrame * 10000, coldSpend = desc.ejectorColdFrame * 10000 };
                f.entityPool[entity].ejectorId = id;
                return id;
            }
            if (desc.isSilo)
            {
                if (fs.siloCursor >= fs.siloPool.Length) Array.Resize(ref fs.siloPool, fs.siloPool.Length * 2);
                int id = fs.siloCursor++;
                fs.siloPool[id] = new SiloComponent { id = id, entityId = entity, pcId = pc, bulletId = 1503, chargeSpend = desc.siloChargeFrame * 10000, coldSpend = desc.siloColdFrame * 10000 };
                f.entityPool[entity].siloId = id;
                return id;
            }
            return gen > 0 ? gen : pc;
        }


        static long Consumer(int pcId) => Power.consumerPool[pcId].workEnergyPerTick;

        [Fact]
        public void PowerCutGivesParticleCollidersAndSilosATenthOfTheirWorkPower()
        {
            Harness.NewGame();
            FactorySystem fs = Factory.factorySystem;
            int collider = Build(2310), silo = Build(2312);
            fs.assemblerPool[collider].replicating = true;
            fs.siloPool[silo].bulletCount = 10;
            Harness.TakeCard("power_cut");
            Assert.Equal(20000, Prefab(2310).workEnergyPerTick);
            Assert.Equal(30000, Prefab(2312).workEnergyPerTick);
            Assert.Equal(4500, Prefab(2303).workEnergyPerTick);
            fs.assemblerPool[collider].SetPCState(Power.consumerPool);
            fs.siloPool[silo].SetPCState(Power.consumerPool);
            Harness.Frame();
            Assert.Equal(20000 + 30000, Power.energyRequired);

            Harness.RemoveCard("power_cut");
            Assert.Equal(200000, Prefab(2310).workEnergyPerTick);
            Assert.Equal(200000, Consumer(fs.assemblerPool[collider].pcId));
            Assert.Equal(300000, Consumer(fs.siloPool[silo].pcId));
        }

        [Fact]
        public void AColliderBuiltAfterPowerCutIsTakenIsAdoptedByTheNextGlobalPass()
        {
            Harness.NewGame();
            Harness.TakeCard("power_cut");
            int collider = Build(2310);
            int pc = Factory.factorySystem.assemblerPool[collider].pcId;
            Assert.Equal(20000, Consumer(pc));
            Harness.Frames(600 * 30);
            Harness.RemoveCard("power_cut");
            Assert.Equal(200000, Consumer(pc));
        }

        [Fact]
        public void ZealotMakesThermalPlantsGenerateFiveTimesAsMuch()
        {
            Harness.NewGame();
            int plant = Build(2204), solar = Build(2205);
            Power.genPool[plant].fuelId = 1006;
            Power.genPool[plant].fuelCount = 50;
            Harness.TakeCard("zealot");
            Harness.Frame();
            Assert.Equal(180000, Prefab(2204).genEnergyPerTick);
            Assert.Equal(180000, Power.genPool[plant].capacityCurrentTick);
            Assert.Equal(6000, Power.genPool[solar].capacityCurrentTick);

            Harness.RemoveCard("zealot");
            Harness.Frame();
            Assert.Equal(36000, Prefab(2204).genEnergyPerTick);
            Assert.Equal(36000, Power.genPool[plant].capacityCurrentTick);
        }

        [Fact]
        public void WindMultipliesPlanetWindAndLightByElevenAsThePlanetDetailShows()
        {
            Harness.NewGame();
            PlanetData planet = GameMain.localPlanet;
            int turbine = Build(2203);
            UIPlanetDetail detail = UIRoot.instance.uiGame.planetDetail;
            detail.planet = planet;
            Harness.TakeCard("wind");
            Harness.Frame();
            Assert.Equal(11f, planet.windStrength, 3);
            Assert.Equal(11f, planet.luminosity, 3);
            Assert.Equal(55000, Power.genPool[turbine].capacityCurrentTick);
            detail.OnPlanetDataSet();
            Assert.Equal(new[] { "1100 %", "1100 %" }, Rows(detail));

            Harness.RemoveCard("wind");
            Harness.Frame();
            Assert.Equal(1f, planet.windStrength, 3);
            Assert.Equal(1f, planet.luminosity, 3);
            detail.RefreshDynamicProperties();
            Assert.Equal(new[] { "100 %", "100 %" }, Rows(detail));
        }

        [Fact]
        public void StarLumDoublesStarLuminosityAndDysonSphereGeneration()
        {
            Harness.NewGame();
            StarData star = GameMain.localPlanet.star;
            DysonSphere sphere = GameMain.data.dysonSpheres[0];
            sphere.nodeCount = 10;
            sphere.needRecalculatePower = true;
            Harness.Frame();
            Assert.Equal(15000, sphere.energyGenCurrentTick);
            Harness.TakeCard("star_lum");
            Harness.Frame();
            Assert.Equal(2f, star.luminosity, 3);
            Assert.Equal(2f, GameMain.localPlanet.luminosity, 3);
            Assert.Equal(30000, sphere.energyGenCurrentTick);
            var fresh = new DysonSphere();
            fresh.Init(GameMain.data, star);
            Assert.Equal(1500, fresh.energyGenPerNode);

            Harness.RemoveCard("star_lum");
            Harness.Frame();
            Assert.Equal(1f, star.luminosity, 3);
            Assert.Equal(15000, sphere.energyGenCurrentTick);
        }

        /// <summary>The planet detail's first two rows (wind, light) as the player reads them.</summary>
        static string[] Rows(UIPlanetDetail detail) =>
            HarmonyLib.Traverse.Create(detail).Field<System.Collections.Generic.List<UIResAmountEntry>>("entries").Value.Take(2).Select(e => e.valueText.text).ToArray();

        static int Launches(int ticks, Func<float, uint> update, Func<int> count)
        {
            int before = count();
            for (int i = 0; i < ticks; i++) update(1f);
            return count() - before;
        }

        [Fact]
        public void EjectorLaunchesFiveTimesAsFastAndDoublesSailPower()
        {
            Harness.NewGame();
            FactorySystem fs = Factory.factorySystem;
            int ejector = Build(2311), silo = Build(2312);
            fs.ejectorPool[ejector].bulletCount = 1000;
            fs.siloPool[silo].bulletCount = 1000;
            DysonSphere sphere = GameMain.data.dysonSpheres[0];
            sphere.swarm.sailCount = 100;
            Harness.TakeCard("ejector");
            Harness.Frame();
            Assert.Equal(50, Launches(600, p => fs.ejectorPool[ejector].InternalUpdate(p, null), () => fs.ejectorPool[ejector].launchCount));
            Assert.Equal(17, Launches(600, p => fs.siloPool[silo].InternalUpdate(p, null), () => fs.siloPool[silo].launchCount));
            Assert.Equal(80000, sphere.energyGenCurrentTick);

            Harness.RemoveCard("ejector");
            Harness.Frames(30);
            Assert.Equal(10, Launches(600, p => fs.ejectorPool[ejector].InternalUpdate(p, null), () => fs.ejectorPool[ejector].launchCount));
            Assert.Equal(3, Launches(600, p => fs.siloPool[silo].InternalUpdate(p, null), () => fs.siloPool[silo].launchCount));
            Assert.Equal(40000, sphere.energyGenCurrentTick);
        }

        [Fact]
        public void ElectricFieldDoublesGeneratorOutputAndGivesRayReceiversSixTimes()
        {
            Harness.NewGame();
            int solar = Build(2205), receiver = Build(2208);
            DysonSphere sphere = GameMain.data.dysonSpheres[0];
            sphere.nodeCount = 2000;
            sphere.needRecalculatePower = true;
            var window = new GameObject("Power Generator Window").AddComponent<UIPowerGeneratorWindow>();
            window.powerSystem = Power;
            window.factory = Factory;
            window.generatorId = solar;
            Harness.TakeCard("electric_field");
            Power.genPool[receiver].warmup = 1f;
            Harness.Frame();
            Assert.Equal(12000, Power.genPool[solar].capacityCurrentTick);
            Assert.Equal(1500000, Power.genPool[receiver].capacityCurrentTick);
            Assert.Equal(6000, Power.genPool[solar].genEnergyPerTick);
            window._OnUpdate();
            Assert.Equal("720,000 W", window.powerText.text);

            Harness.RemoveCard("electric_field");
            Harness.Frame();
            Assert.Equal(6000, Power.genPool[solar].capacityCurrentTick);
            Assert.Equal(250000, Power.genPool[receiver].capacityCurrentTick);
            window._OnUpdate();
            Assert.Equal("360,000 W", window.powerText.text);
        }
    }
}
