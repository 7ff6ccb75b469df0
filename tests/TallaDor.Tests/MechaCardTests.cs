// Cards that change the mecha: each card is taken on the draw screen, the effects pass or
// the patched game method changes the mecha, and removing the card brings the values back.
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TallaDor.Tests
{
    public class MechaCardTests
    {
        /// <summary>
        /// Durability units per point, as kept by Effects; flat hp bonuses are asserted as points ×
        /// U.
        /// </summary>
        const int U = Effects.DurabilityUnitsPerPoint;
        static Mecha M => GameMain.mainPlayer.mecha;
        static GameHistoryData H => GameMain.history;
        static PlanetFactory Factory => GameMain.data.factories[0];

        /// <summary>
        /// Each snapshot is a new array, so values read before a card stays fixed while the live
        /// fields change.
        /// </summary>
        static float[] DamageScales() => new[] { H.kineticDamageScale, H.energyDamageScale, H.blastDamageScale, H.magneticDamageScale };
        static float[] DroneRatios() => new[] { H.combatDroneDamageRatio, H.combatDroneROFRatio, H.combatDroneDurabilityRatio,
            H.combatShipDamageRatio, H.combatShipROFRatio, H.combatShipDurabilityRatio };
        /// <summary>
        /// Index 0 is walk speed, which move_all leaves alone; the other three are jump, sail and
        /// warp.
        /// </summary>
        static float[] Speeds() => new[] { M.walkSpeed, M.jumpSpeed, M.maxSailSpeed, M.maxWarpSpeed };

        /// <summary>Enough live frames for one effects pass.</summary>
        static void Tick() => Harness.Frames(30);


        /// <summary>
        /// Astro ids for the two hives set up in Skills; the first hive sits at the local star.
        /// </summary>
        const int LocalHive = 1000000, FarHive = 1000001;

        /// <summary>The planet's and the space sector's skill system, with a hive at the local star and one at another star.</summary>
        static SkillSystem Skills()
        {
            PlanetFactory f = Factory;
            SpaceSector sector = f.skillSystem?.sector ?? (GameMain.data.spaceSector = new SpaceSector());
            // The hives are replaced only when fewer than two exist, so repeated calls keep the
            // same hive objects. This runs before the early return, so an existing skill system
            // gets them too.
            if (sector.dfHivesByAstro.Length < 2)
                sector.dfHivesByAstro = new[] { new EnemyDFHiveSystem { starData = GameMain.localStar }, new EnemyDFHiveSystem { starData = new StarData { id = 2, index = 1 } } };
            if (f.skillSystem != null) return f.skillSystem;
            f.skillSystem = sector.skillSystem = new SkillSystem { history = H, sector = sector, astroFactories = new PlanetFactory[f.planetId + 1] };
            f.skillSystem.astroFactories[f.planetId] = f;
            return f.skillSystem;
        }

        /// <summary>
        /// Enemy of unit 1 using the model index of LDB enemy 1, placed at astroId and with that
        /// astro as its origin.
        /// </summary>
        static EnemyData Unit(int id, int astroId) => new EnemyData { id = id, unitId = 1, modelIndex = LDB.enemies.Select(1).ModelIndex, astroId = astroId, originAstroId = astroId };

        /// <summary>Kills Dark Fog units on the planet (or in the local hive) with a lethal hit from the given caster, as the skill system does.</summary>
        static void KillDarkFog(int count, ETargetType caster, bool inSpace = false)
        {
            SkillSystem skills = Skills();
            PlanetFactory f = Factory;
            // Each kill refills pool slot 1 with a new unit and hits it for 1,000,000, so every
            // kill reuses id 1. The cursor is raised to at least 2 so slot 1 lies below it.
            for (int i = 0; i < count; i++)
            {
                if (inSpace)
                {
                    skills.sector.enemyPool[1] = Unit(1, LocalHive);
                    skills.sector.enemyCursor = Math.Max(skills.sector.enemyCursor, 2);
                    var target = new SkillTarget { id = 1, type = ETargetType.Enemy, astroId = LocalHive };
                    // Between calls only the caster's type changes, and the kill-counting cards
                    // are tested on exactly that.
                    skills.DamageObject(1_000_000, 1, ref target, new SkillTarget { id = 1, type = caster, astroId = LocalHive });
                }
                else
                {
                    f.enemyPool[1] = Unit(1, f.planetId);
                    f.enemyCursor = Math.Max(f.enemyCursor, 2);
                    var target = new SkillTargetLocal { id = 1, type = ETargetType.Enemy };
                    skills.DamageGroundObjectByLocalCaster(f, 1_000_000, 1, ref target, new SkillTargetLocal { id = 1, type = caster });
                }
            }
        }

        static void AssertScaled(float[] before, float[] after, double factor)
        {
            // Compares each after value with before × factor to 3 decimals; after must be at least
            // as long as before.
            for (int i = 0; i < before.Length; i++) Assert.Equal(before[i] * factor, after[i], 3);
        }

        [Fact]
        public void HpBigRaisesDurabilityAndLowersWeaponDamage()
        {
            Harness.NewGame();
            int hp0 = M.hpMaxApplied;
            Harness.TakeCard("hp_big");
            // hp_big multiplies the base by 1.1, adds 50,000 points and rounds. For example, hp0 =
            // 1,000 gives 1,100 + 50,000 × U.
            Assert.Equal((int)Math.Round(hp0 * 1.1 + 50000 * U), M.hpMaxApplied);
            // Damage scales start at 1 in a new game, so 0.9 here is the absolute value.
            AssertScaled(new[] { 1f, 1f, 1f, 1f }, DamageScales(), 0.9);
            Harness.RemoveCard("hp_big");
            // Removal brings back the exact base, with no rounding drift from the 1.1 factor.
            Assert.Equal(hp0, M.hpMaxApplied);
            AssertScaled(new[] { 1f, 1f, 1f, 1f }, DamageScales(), 1);
        }

        [Fact]
        public void ShieldFromHpAddsTwiceTheDurabilityToTheShield()
        {
            Harness.NewGame();
            long cap0 = M.energyShieldCapacity, energy0 = M.energyShieldEnergy;
            Harness.TakeCard("shield_from_hp");
            // Computed after taking the card: twice the applied hp, times the shield's energy
            // rate.
            long add = 2L * M.hpMaxApplied * M.energyShieldEnergyRate;
            Assert.Equal(cap0 + add, M.energyShieldCapacity);
            Assert.Equal(energy0 + add, M.energyShieldEnergy);
            Harness.RemoveCard("shield_from_hp");
            Assert.Equal(cap0, M.energyShieldCapacity);
            Assert.Equal(cap0, M.energyShieldEnergy);
        }

        [Fact]
        public void MoveAllDoublesJumpSailAndWarpButNotWalk()
        {
            Harness.NewGame();
            float[] s0 = Speeds();
            Harness.TakeCard("move_all");
            Assert.Equal(s0[0], M.walkSpeed);
            // Skip(1) drops walk speed, which stays equal while the other three double.
            AssertScaled(s0.Skip(1).ToArray(), Speeds().Skip(1).ToArray(), 2);
            Harness.RemoveCard("move_all");
            AssertScaled(s0, Speeds(), 1);
        }

        [Fact]
        public void RegenOceanRestoresDurabilityAndShieldEachSecond()
        {
            Harness.NewGame();
            Harness.TakeCard("regen_ocean");
            // The hit and the emptied shield give both values a known starting point. One second
            // of UpdateCombatStats then adds 1% of max hp plus capacity/1000 on top of the normal
            // recharge. For example, a max hp of 200,000 regains 2,000.
            M.TakeDamage(100000);
            M.energyShieldEnergy = 0;
            int hp = M.hp;
            M.UpdateCombatStats(1.0);
            Assert.Equal(hp + M.hpMaxApplied / 100, M.hp);
            Assert.Equal(M.energyShieldCapacity / 1000 + M.energyShieldRechargeSpeed, M.energyShieldEnergy);
            Harness.RemoveCard("regen_ocean");
            hp = M.hp; long energy = M.energyShieldEnergy;
            M.UpdateCombatStats(1.0);
            Assert.Equal(hp, M.hp);
            // Without the card, only the normal recharge speed remains.
            Assert.Equal(energy + M.energyShieldRechargeSpeed, M.energyShieldEnergy);
        }

        [Fact]
        public void EscapePlanGivesShieldAndSpeedForAMinuteThenCoolsDown()
        {
            Harness.NewGame();
            Harness.TakeCard("escape_plan");
            float[] s0 = Speeds();
            long cap0 = M.energyShieldCapacity, energy0 = M.energyShieldEnergy;
            // A hit that leaves 50,000 hp triggers the escape. It adds 1,000,000 to shield
            // capacity and energy, and all four speeds (walk included) become six times as fast.
            M.TakeDamage(M.hp - 50000);
            Assert.Equal(cap0 + 1_000_000, M.energyShieldCapacity);
            Assert.Equal(energy0 + 1_000_000, M.energyShieldEnergy);
            AssertScaled(s0, Speeds(), 6);
            // At 60 frames a second, the escape is still on after 50 s and over after 61 s.
            Harness.Frames(50 * 60);
            AssertScaled(s0, Speeds(), 6);
            Harness.Frames(11 * 60);
            Assert.Equal(cap0, M.energyShieldCapacity);
            AssertScaled(s0, Speeds(), 1);
            // Another hit while hp is still low, during the cooldown, triggers nothing.
            M.TakeDamage(1000);
            Tick();
            Assert.Equal(cap0, M.energyShieldCapacity);
            AssertScaled(s0, Speeds(), 1);
        }

        [Fact]
        public void RemovingEscapePlanMidEscapeTakesTheShieldAndSpeedBack()
        {
            Harness.NewGame();
            Harness.TakeCard("escape_plan");
            float[] s0 = Speeds();
            long cap0 = M.energyShieldCapacity;
            M.TakeDamage(M.hp - 50000);
            Assert.Equal(cap0 + 1_000_000, M.energyShieldCapacity);
            // Removing the card during the escape takes back both the shield and the speed at
            // once.
            Harness.RemoveCard("escape_plan");
            Assert.Equal(cap0, M.energyShieldCapacity);
            AssertScaled(s0, Speeds(), 1);
        }

        [Fact]
        public void CritDefHalvesEveryHitAtFullCritChanceAndCritDoubleBlocksIt()
        {
            Harness.NewGame();
            Harness.TakeCard("crit_def");
            Harness.TakeCard("critical_chance");
            Harness.TakeCard("crit_dmg");
            // With critical_chance and crit_dmg taken, crit_def halves each hit: 1,000 damage
            // costs 500 hp, and a 1,000 shield hit costs 500 energy.
            int hp = M.hp; long energy = M.energyShieldEnergy;
            M.TakeDamage(1000);
            int shieldHit = 1000;
            M.EnergyShieldResist(ref shieldHit);
            Assert.Equal(hp - 500, M.hp);
            Assert.Equal(energy - 500, M.energyShieldEnergy);

            // crit_double then blocks the hit outright, so hp and shield energy stay unchanged.
            Harness.TakeCard("crit_double");
            hp = M.hp; energy = M.energyShieldEnergy;
            M.TakeDamage(1000);
            shieldHit = 1000;
            M.EnergyShieldResist(ref shieldHit);
            Assert.Equal(hp, M.hp);
            Assert.Equal(energy, M.energyShieldEnergy);

            // Without crit_def, the full 1,000 lands on hp.
            Harness.RemoveCard("crit_def");
            M.TakeDamage(1000);
            Assert.Equal(hp - 1000, M.hp);
        }

        [Fact]
        public void KillHpCountsMechaAndDroneKillsButNotTurretsAndStackBoostDoublesIt()
        {
            Harness.NewGame();
            Harness.TakeCard("kill_hp");
            int hp0 = M.hpMaxApplied;
            KillDarkFog(3, ETargetType.Player);
            KillDarkFog(2, ETargetType.Craft);
            KillDarkFog(1, ETargetType.Player, inSpace: true);
            KillDarkFog(4, ETargetType.None);
            Tick();
            // Only Player and Craft kills count: 3 + 2 on the ground plus 1 in space makes 6, and
            // the 4 with caster None are ignored. 6 kills × 5 points gives +30 × U.
            Assert.Equal(hp0 + 6 * 5 * U, M.hpMaxApplied);
            Harness.TakeCard("stack_boost");
            // stack_boost doubles the stacked bonus at once, with no extra tick: +60 × U.
            Assert.Equal(hp0 + 6 * 5 * 2 * U, M.hpMaxApplied);
            Harness.RemoveCard("kill_hp");
            Assert.Equal(hp0, M.hpMaxApplied);
        }

        [Fact]
        public void CrownWeightAddsALayerPerThousandKillsAndDeathHalvesThem()
        {
            Harness.NewGame();
            Harness.TakeCard("crown_weight");
            int hp0 = M.hpMaxApplied;
            float[] dmg0 = DamageScales(), drones0 = DroneRatios(), s0 = Speeds();
            long shield0 = M.energyShieldCapacity; double core0 = M.coreEnergyCap;
            // Each layer adds 4% to hp, damage scales, drone ratios, shield capacity and core
            // energy cap, and takes 8% off every speed. For example, 3 layers give ×1.12 and
            // ×0.76.
            void AssertLayers(int l)
            {
                Assert.Equal((int)Math.Round(hp0 * (1 + 0.04 * l)), M.hpMaxApplied);
                AssertScaled(dmg0, DamageScales(), 1 + 0.04 * l);
                AssertScaled(drones0, DroneRatios(), 1 + 0.04 * l);
                Assert.Equal((long)Math.Round(shield0 * (1 + 0.04 * l)), M.energyShieldCapacity);
                Assert.Equal(core0 * (1 + 0.04 * l), M.coreEnergyCap, 3);
                AssertScaled(s0, Speeds(), 1 - 0.08 * l);
            }
            // Here caster None counts, unlike for kill_hp: 1,999 kills give 1 layer, and 1,001
            // more make 3,000 and 3 layers.
            KillDarkFog(1999, ETargetType.None);
            Tick();
            AssertLayers(1);
            KillDarkFog(1001, ETargetType.Player);
            Tick();
            AssertLayers(3);
            // After the mecha dies, 1 of the 3 layers is left.
            M.Kill();
            AssertLayers(1);
            Harness.RemoveCard("crown_weight");
            AssertLayers(0);
        }

        [Fact]
        public void KillQuestDoublesTheMechaAfterTenThousandKills()
        {
            Harness.NewGame();
            Harness.TakeCard("kill_quest");
            int hp0 = M.hpMaxApplied;
            float[] dmg0 = DamageScales(), drones0 = DroneRatios(), s0 = Speeds();
            long shield0 = M.energyShieldCapacity; double core0 = M.coreEnergyCap;
            void AssertMul(double m)
            {
                Assert.Equal((int)Math.Round(hp0 * m), M.hpMaxApplied);
                AssertScaled(dmg0, DamageScales(), m);
                AssertScaled(drones0, DroneRatios(), m);
                Assert.Equal((long)Math.Round(shield0 * m), M.energyShieldCapacity);
                Assert.Equal(core0 * m, M.coreEnergyCap, 3);
                AssertScaled(s0, Speeds(), m);
            }
            // 9,999 kills leave the quest open. The 10,000th, by a drone, completes it and doubles
            // every stat, speeds included.
            KillDarkFog(9999, ETargetType.Player);
            Tick();
            Assert.False(HexState.QuestDone);
            AssertMul(1);
            KillDarkFog(1, ETargetType.Craft);
            Tick();
            Assert.True(HexState.QuestDone);
            AssertMul(2);
            Harness.RemoveCard("kill_quest");
            AssertMul(1);
        }

        [Fact]
        public void LonelyWarriorRaisesDroneRatesPerDarkFogUnitInTheLocalSystem()
        {
            Harness.NewGame();
            Harness.TakeCard("lonely_warrior");
            float[] drones0 = DroneRatios();
            PlanetFactory f = Factory;
            // Six units are local: five on the ground and one at the local hive. A factor of
            // 1.0006 is 0.0001 per local unit, so the unit at the far hive is not counted. Drone
            // and ship damage ratios stay unchanged.
            for (int k = 1; k <= 5; k++) f.enemyPool[k] = Unit(k, f.planetId);
            f.enemyCursor = 6;
            SpaceSector sector = Skills().sector;
            sector.enemyPool[1] = Unit(1, LocalHive);
            sector.enemyPool[2] = Unit(2, FarHive);
            sector.enemyCursor = 3;
            Tick();
            float[] now = DroneRatios();
            AssertScaled(new[] { drones0[0], drones0[3] }, new[] { now[0], now[3] }, 1);
            AssertScaled(new[] { drones0[1], drones0[2], drones0[4], drones0[5] }, new[] { now[1], now[2], now[4], now[5] }, 1.0006);
            Harness.RemoveCard("lonely_warrior");
            Tick();
            AssertScaled(drones0, DroneRatios(), 1);
        }

        [Fact]
        public void WizardHatCountsAssembledUniverseMatricesAndThenDoublesEveryCard()
        {
            Harness.NewGame();
            Harness.TakeCard("weapon_all");
            Harness.TakeCard("wizard_hat");
            // weapon_all alone gives a damage scale of 1.25.
            AssertScaled(new[] { 1f, 1f, 1f, 1f }, DamageScales(), 1.25);
            // The counter is set two short of 1,000,000,000, so the goal is met only after the
            // second assembler update, not the first.
            HexState.Bases["wizP"] = 1_000_000_000 - 2;
            var assembler = new AssemblerComponent
            {
                id = 1, speed = 100, served = new[] { 10 }, incServed = new int[1], needs = new int[6], produced = new int[1],
                recipeExecuteData = new RecipeExecuteData { requires = new[] { 6005 }, requireCounts = new[] { 1 }, products = new[] { 6006 }, productCounts = new[] { 1 }, timeSpend = 100 }
            };
            FactoryProductionStat stat = GameMain.data.statistics.production.factoryStatPool[0];
            // Passes factory 0's product and consume registers so the assembler's output is
            // recorded there.
            assembler.InternalUpdate(1f, stat.productRegister, stat.consumeRegister);
            Tick();
            AssertScaled(new[] { 1f, 1f, 1f, 1f }, DamageScales(), 1.25);
            assembler.InternalUpdate(1f, stat.productRegister, stat.consumeRegister);
            Tick(); Tick();
            Assert.True(HexNew.WizardDone());
            // Once done, weapon_all's +0.25 becomes +0.5; removing wizard_hat takes it back to
            // +0.25.
            AssertScaled(new[] { 1f, 1f, 1f, 1f }, DamageScales(), 1.5);
            Harness.RemoveCard("wizard_hat");
            AssertScaled(new[] { 1f, 1f, 1f, 1f }, DamageScales(), 1.25);
        }
    }
}
