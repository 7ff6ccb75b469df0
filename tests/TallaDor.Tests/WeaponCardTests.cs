// Cards that change weapons, drones and fleets: each card is taken on the draw screen, then the
// patched game method is run as the game runs it, or the game state the card changes is read.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TallaDor.Tests
{
    public class WeaponCardTests
    {
        static GameHistoryData History => GameMain.history;
        static Mecha Mecha => GameMain.mainPlayer.mecha;
        static SkillSystem Skills => GameMain.data.spaceSector.skillSystem;


        /// <summary>A Dark Fog unit in space, from a hive of the given evolve level (100 hp units of armour per level).</summary>
        static SkillTarget SpaceEnemy(int level)
        {
            // Replaces the sector's hive list with a single hive at the local star, so the evolve
            // level given here is the only one that applies to the new unit.
            SpaceSector sector = GameMain.data.spaceSector;
            EnemyProto proto = LDB.enemies.Select(2);
            sector.dfHivesByAstro = new[] { new EnemyDFHiveSystem { starData = GameMain.localStar, evolve = new EvolveData { level = level } } };
            // The unit takes the next free pool slot, and the cursor is advanced past it.
            int id = sector.enemyCursor++;
            sector.enemyPool[id] = new EnemyData { id = id, modelIndex = proto.ModelIndex, astroId = 1000000, originAstroId = 1000000 };
            return new SkillTarget { id = id, type = ETargetType.Enemy, astroId = 1000000 };
        }

        /// <summary>
        /// Returned by ref, so reads after a hit see the live combat stat and not a copy.
        /// </summary>
        static ref CombatStat StatOf(SkillTarget enemy) => ref Skills.combatStats.buffer[GameMain.data.spaceSector.enemyPool[enemy.id].combatStatId];

        /// <summary>The hp a Dark Fog unit loses to one hit of the given damage from the mecha (or another caster).</summary>
        static int HitFromMecha(SkillTarget enemy, int damage, ETargetType caster = ETargetType.Player)
        {
            // Adds zero incoming hp before the first read, the same step the tests take before
            // reading StatOf. The result is the stat's hp before the hit minus its hp after it.
            Skills.AddCombatStatHPIncoming(ref enemy, 0);
            int before = StatOf(enemy).hp;
            Skills.DamageObject(damage, 1, ref enemy, new SkillTarget { type = caster, astroId = enemy.astroId });
            return before - StatOf(enemy).hp;
        }

        /// <summary>
        /// The order is kinetic, energy, blast, magnetic; the expected arrays in the tests follow
        /// it.
        /// </summary>
        static float[] DamageScales => new[] { History.kineticDamageScale, History.energyDamageScale, History.blastDamageScale, History.magneticDamageScale };

        /// <summary>Puts magazines into an ammo bay slot (1-based), as the player does.</summary>
        static void LoadBay(int slot, int magazines) =>
            Mecha.ammoStorage.grids[slot - 1] = new StorageComponent.GRID { itemId = Magazine, count = magazines, stackSize = 100 };

        /// <summary>
        /// The item id that LoadBay puts into the ammo bay.
        /// </summary>
        const int Magazine = 1601;

        static PlayerAction_Combat Combat(SkillTarget target) =>
            new PlayerAction_Combat { player = GameMain.mainPlayer, skillSystem = Skills, target = target };

        [Fact]
        public void WeaponAllScalesEveryDamageTypeByAQuarter()
        {
            Harness.NewGame();
            Harness.TakeCard("weapon_all");
            // Without the card each bullet does 100, as the two-bay test shows. One tick with one
            // magazine therefore loses 100 × 1.25 = 125 hp.
            Assert.Equal(new[] { 1.25f, 1.25f, 1.25f, 1.25f }, DamageScales);
            LoadBay(1, 1);
            SkillTarget enemy = SpaceEnemy(0);
            Skills.AddCombatStatHPIncoming(ref enemy, 0);
            int hp = StatOf(enemy).hp;
            Combat(enemy).GameTick();
            Assert.Equal(125, hp - StatOf(enemy).hp);
            Harness.RemoveCard("weapon_all");
            Assert.Equal(new[] { 1f, 1f, 1f, 1f }, DamageScales);
        }
        [Fact]
        public void KineticToBlastFoldsKineticIntoBlastWithATenthMore()
        {
            Harness.NewGame();
            Harness.TakeCard("kinetic_to_blast");
            // Kinetic drops to 0, and blast becomes (1 + 1) × 1.1 = 2.2.
            Assert.Equal(new[] { 0f, 1f, 2.2f, 1f }, DamageScales);
            Harness.RemoveCard("kinetic_to_blast");
            Assert.Equal(new[] { 1f, 1f, 1f, 1f }, DamageScales);
        }

        [Fact]
        public void BlastToEnergyFoldsBlastIntoEnergyWithATenthMore()
        {
            Harness.NewGame();
            Harness.TakeCard("blast_to_energy");
            // Energy becomes (1 + 1) × 1.1 = 2.2, and blast drops to 0.
            Assert.Equal(new[] { 1f, 2.2f, 0f, 1f }, DamageScales);
            Harness.RemoveCard("blast_to_energy");
            Assert.Equal(new[] { 1f, 1f, 1f, 1f }, DamageScales);
        }

        [Fact]
        public void WickedAddsAHalfPermilleToKineticDamagePerBulletFired()
        {
            Harness.NewGame();
            Harness.TakeCard("wicked");
            LoadBay(1, 1);
            Mecha.LoadAmmo(true);
            PlayerAction_Combat combat = Combat(SpaceEnemy(0));
            // Ten fires empty the loaded magazine. Kinetic becomes 1 + 10 × 0.0005 = 1.005, and
            // energy is untouched.
            for (int i = 0; i < 10; i++) combat.AmmoFireProcedure();
            Harness.Frames(30);
            Assert.Equal(0, Mecha.ammoBulletCount);
            Assert.Equal(1.005f, History.kineticDamageScale, 5);
            Assert.Equal(1f, History.energyDamageScale);
            Harness.RemoveCard("wicked");
            Assert.Equal(1f, History.kineticDamageScale);
        }

        [Fact]
        public void PenetrateLetsMechaHitsIgnoreDarkFogArmour()
        {
            Harness.NewGame();
            SkillTarget enemy = SpaceEnemy(3);
            // With no card, a level 3 unit takes 1000 − 300 armour = 700 from a 1000 hit.
            Assert.Equal(700, HitFromMecha(enemy, 1000));
            Harness.TakeCard("penetrate");
            // With the card, hits from the player and from craft both ignore armour.
            Assert.Equal((1000, 1000), (HitFromMecha(enemy, 1000), HitFromMecha(enemy, 1000, ETargetType.Craft)));
            // Hits from an enemy caster still lose 300 to armour.
            Assert.Equal(700, HitFromMecha(enemy, 1000, ETargetType.Enemy));
            Harness.RemoveCard("penetrate");
            Assert.Equal(700, HitFromMecha(enemy, 1000));
        }

        [Fact]
        public void CritDmgDoublesACriticalHitOnDarkFog()
        {
            Harness.NewGame();
            Harness.TakeCard("crit_def");
            Harness.TakeCard("critical_chance");
            Harness.TakeCard("crit_dmg");
            SkillTarget enemy = SpaceEnemy(0);
            // With the other two crit cards held, the hit comes out at 2000. It drops to 1000 once
            // crit_dmg is removed, so the doubling comes from crit_dmg.
            Assert.Equal(2000, HitFromMecha(enemy, 1000));
            Harness.RemoveCard("crit_dmg");
            Assert.Equal(1000, HitFromMecha(enemy, 1000));
        }

        [Fact]
        public void KillBuffDoublesDamageForTwoMinutes()
        {
            Harness.NewGame();
            Harness.TakeCard("kill_buff");
            SkillTarget enemy = SpaceEnemy(0);
            Effects.ActivateKillBuff();
            Assert.Equal(2000, HitFromMecha(enemy, 1000));
            // At 119 s in the buff still doubles the hit.
            Harness.Frames(119 * 60);
            Assert.Equal(2000, HitFromMecha(enemy, 1000));
            // 61 more frames makes 7201 frames in all, just past 120 s at 60 frames a second, and
            // the buff is over.
            Harness.Frames(61);
            Assert.False(Effects.KillBuffActive());
            Effects.ActivateKillBuff(); // refused: the 600 s cooldown still runs
            Assert.Equal(1000, HitFromMecha(enemy, 1000));
        }

        [Fact]
        public void LaserOnlyHoldsAmmoAndGroundFleetAndBoostsTheLaser()
        {
            Harness.NewGame();
            Mecha.autoReplenishAmmo = true;
            Harness.TakeCard("laser_only");
            // Laser damage goes from 100 to 1100, and laser range from 40/400 to 240/2400, as the
            // removal check below shows.
            Assert.Equal((1100, 1100, 240f, 2400f), (Mecha.laserLocalDamage, Mecha.laserSpaceDamage, Mecha.laserLocalAttackRange, Mecha.laserSpaceAttackRange));
            Assert.Equal(1.2f, History.combatShipDamageRatio, 5);
            // The ground fleet count drops to 0 and the space fleet keeps 8; auto-replenish of
            // ammo is switched off.
            Assert.Equal((0, 8), (Mecha.groundCombatModule.fleetCount, Mecha.spaceCombatModule.fleetCount));
            Assert.False(Mecha.autoReplenishAmmo);
            Mecha.laserActive = true; Mecha.coreEnergy = 1e6; Mecha.reactorPowerGen = 1000;
            Mecha.UpdateCombatStats(1.0);
            Assert.Equal(11000, Mecha.laserEnergy);
            LoadBay(1, 1);
            PlayerAction_Combat combat = Combat(SpaceEnemy(0));
            combat.GameTick();
            // With the card, a tick leaves the magazine unloaded in its bay and fires no bullet.
            Assert.Equal((0, 1), (Mecha.ammoBulletCount, Mecha.ammoStorage.grids[0].count));

            Harness.RemoveCard("laser_only");
            Assert.Equal((100, 100, 40f, 400f), (Mecha.laserLocalDamage, Mecha.laserSpaceDamage, Mecha.laserLocalAttackRange, Mecha.laserSpaceAttackRange));
            Assert.Equal(1f, History.combatShipDamageRatio, 5);
            Assert.Equal(8, Mecha.groundCombatModule.fleetCount);
            Assert.True(Mecha.autoReplenishAmmo);
            combat.GameTick();
            // After removal, the same tick loads the magazine and fires one bullet, leaving 9
            // bullets and an empty bay.
            Assert.Equal((9, 0), (Mecha.ammoBulletCount, Mecha.ammoStorage.grids[0].count));
        }

        [Fact]
        public void LightningStrikesTriplesAmmoFireRateAndStretchesAmmoRange()
        {
            Harness.NewGame();
            Harness.TakeCard("lightning_strikes");
            // Each fire rate is three times its value without the card: 600, 120, 300 and 60.
            Assert.Equal((1800, 360, 900, 180), (Mecha.bulletROF, Mecha.cannonROF, Mecha.plasmaROF, Mecha.missileROF));
            // Each range is 1.6 times its value without the card, for example 40 × 1.6 = 64 and
            // 400 × 1.6 = 640.
            Assert.Equal(new[] { 64f, 640f, 80f, 800f, 96f, 960f, 80f, 800f }, Ranges(), new Near());
            Harness.RemoveCard("lightning_strikes");
            Assert.Equal((600, 120, 300, 60), (Mecha.bulletROF, Mecha.cannonROF, Mecha.plasmaROF, Mecha.missileROF));
            Assert.Equal(new[] { 40f, 400f, 50f, 500f, 60f, 600f, 50f, 500f }, Ranges(), new Near());
        }

        /// <summary>
        /// The order is bullet, cannon, missile and plasma, each as local then space; the expected
        /// arrays follow it.
        /// </summary>
        static float[] Ranges() => new[] { Mecha.bulletLocalAttackRange, Mecha.bulletSpaceAttackRange, Mecha.cannonLocalAttackRange, Mecha.cannonSpaceAttackRange,
            Mecha.missileLocalAttackRange, Mecha.missileSpaceAttackRange, Mecha.plasmaLocalAttackRange, Mecha.plasmaSpaceAttackRange };

        /// <summary>
        /// Compares floats with a tolerance of 1e-3, so results such as 40 × 1.6 need not match to
        /// the last bit.
        /// </summary>
        sealed class Near : IEqualityComparer<float>
        {
            public bool Equals(float a, float b) => Math.Abs(a - b) < 1e-3f;
            /// <summary>
            /// Every value hashes alike, because values within the tolerance must stay equal in
            /// hash too; a hash of the float itself would break that.
            /// </summary>
            public int GetHashCode(float f) => 0;
        }

        [Fact]
        public void AmmoAllFiresEveryLoadedBayAtDoubleRate()
        {
            Harness.NewGame();
            Harness.TakeCard("ammo_all");
            Assert.Equal(1200, Mecha.bulletROF);
            LoadBay(1, 2);
            LoadBay(2, 2);
            SkillTarget enemy = SpaceEnemy(0);
            Skills.AddCombatStatHPIncoming(ref enemy, 0);
            int hp = StatOf(enemy).hp;
            Combat(enemy).GameTick();
            // One tick takes one magazine from each loaded bay, leaving 1 in each.
            Assert.Equal((1, 1), (Mecha.ammoStorage.grids[0].count, Mecha.ammoStorage.grids[1].count));
            // The loss is one 100-damage bullet from each of the two bays.
            Assert.Equal(200, hp - StatOf(enemy).hp);
            Assert.Equal((1, 1), (Mecha.ammoSelectSlot, Mecha.ammoSelectSlotState));
            Harness.RemoveCard("ammo_all");
            Assert.Equal(600, Mecha.bulletROF);
        }

        [Fact]
        public void DoubleShotAddsTwoProjectilesToEachGroundDroneShot()
        {
            Harness.NewGame();
            PlanetFactory factory = GameMain.data.factories[0];
            var drone = new UnitComponent { id = 1, target = new SkillTargetLocal { id = 1, type = ETargetType.Enemy } };
            Harness.TakeCard("double_shot");
            int lasers = Skills.fighterLasers.cursor, plasmas = Skills.fighterPlasmas.cursor;
            drone.RunBehavior_Engage_AttackLaser_Ground(factory, 50);
            drone.RunBehavior_Engage_AttackPlasma_Ground(factory, 80);
            // With the card, each drone shot adds 3 projectiles to its buffer instead of 1.
            Assert.Equal((3, 3), (Skills.fighterLasers.cursor - lasers, Skills.fighterPlasmas.cursor - plasmas));
            // Every added laser keeps the full damage of 50 and the normal laser life; the damage
            // is not split among them.
            Assert.All(Skills.fighterLasers.buffer.Skip(lasers).Take(3), shot => Assert.Equal((50, UnitComponent.LaserLife), (shot.damage, shot.life)));
            Harness.RemoveCard("double_shot");
            lasers = Skills.fighterLasers.cursor;
            drone.RunBehavior_Engage_AttackLaser_Ground(factory, 50);
            // Without the card, a shot adds a single laser.
            Assert.Equal(1, Skills.fighterLasers.cursor - lasers);
        }

        [Fact]
        public void DroneAllRaisesDroneAndShipDamageRateAndDurability()
        {
            Harness.NewGame();
            Harness.TakeCard("drone_all");
            // Damage goes to 1.5, fire rate to 1.6 and durability to 2, each for both drones and
            // ships.
            Assert.Equal(new[] { 1.5f, 1.5f, 1.6f, 1.6f, 2f, 2f }, DroneRatios(), new Near());
            Harness.RemoveCard("drone_all");
            Assert.Equal(new[] { 1f, 1f, 1f, 1f, 1f, 1f }, DroneRatios(), new Near());
        }

        static float[] DroneRatios() => new[] { History.combatDroneDamageRatio, History.combatShipDamageRatio, History.combatDroneROFRatio,
            History.combatShipROFRatio, History.combatDroneDurabilityRatio, History.combatShipDurabilityRatio };

        [Fact]
        public void FleetBaronAddsFourFleetsToEachModuleAndTheFleetPanel()
        {
            Harness.NewGame();
            UIZS_FleetPanel panel = UIRoot.instance.uiGame.fleetPanel;
            Harness.TakeCard("fleet_baron");
            CombatModuleComponent ground = Mecha.groundCombatModule, space = Mecha.spaceCombatModule;
            // Each module goes from 8 fleets to 12.
            Assert.Equal((12, 12), (ground.fleetCount, space.fleetCount));
            // The fleet and pose arrays grow to 16. The last slot carries the module's standard
            // fleet proto, so indexing up to 15 is valid.
            Assert.Equal((16, 16, 16, 16), (ground.moduleFleets.Length, ground.moduleFleetPoses.Length, space.moduleFleets.Length, space.moduleFleetPoses.Length));
            Assert.Equal((CombatModuleComponent.GroundFleetProto, CombatModuleComponent.SpaceFleetProto), (ground.moduleFleets[15].protoId, space.moduleFleets[15].protoId));
            Assert.Equal(new[] { 1.25f, 1.25f }, new[] { History.combatDroneDamageRatio, History.combatShipDamageRatio }, new Near());
            panel.RefreshCompletely();
            // After a full refresh, the panel shows 12 active entries for ground and for space.
            Assert.Equal((12, 12), (UIZS_FleetPanel.gFleetEntries.Count(e => e.gameObject.activeSelf), UIZS_FleetPanel.sFleetEntries.Count(e => e.gameObject.activeSelf)));
            Harness.RemoveCard("fleet_baron");
            Assert.Equal((8, 8), (ground.fleetCount, space.fleetCount));
            Assert.Equal(1f, History.combatDroneDamageRatio, 5);
            panel.RefreshCompletely();
            Assert.Equal(8, UIZS_FleetPanel.gFleetEntries.Count(e => e.gameObject.activeSelf));
        }

        [Fact]
        public void RangeStretchesDroneAndShipAttackRange()
        {
            Harness.NewGame();
            PrefabDesc groundFleet = LDB.fleets.Select(1).prefabDesc, fighter = LDB.items.Select(5101).prefabDesc;
            Harness.TakeCard("range");
            // Each craft attack range is 1.75 times its value without the card, for example 40 →
            // 70 and 30 → 52.5.
            Assert.Equal(new[] { 70f, 140f, 52.5f, 105f }, new[] { groundFleet.craftUnitAttackRange0, groundFleet.craftUnitAttackRange1, fighter.craftUnitAttackRange0, fighter.craftUnitAttackRange1 }, new Near());
            Harness.RemoveCard("range");
            Assert.Equal(new[] { 40f, 80f, 30f, 60f }, new[] { groundFleet.craftUnitAttackRange0, groundFleet.craftUnitAttackRange1, fighter.craftUnitAttackRange0, fighter.craftUnitAttackRange1 }, new Near());
        }

        [Fact]
        public void TurretDoublesRangeFireRateAndProjectileLifeAndSextuplesDurability()
        {
            Harness.NewGame();
            ItemProto gun = LDB.items.Select(3001);
            PrefabDesc prefab = gun.prefabDesc;
            Harness.TakeCard("turret");
            Assert.Equal((120f, 20), (prefab.turretMaxAttackRange, prefab.turretROF));
            // HpMax goes from 4000 to 24000, six times as much, in both the item and the per-model
            // table.
            Assert.Equal((24000, 24000), (gun.HpMax, SkillSystem.HpMaxByModelIndex[gun.ModelIndex]));
            // The gauss projectile's lifemax doubles.
            Assert.Equal(2 * TurretComponent.GaussLife, ShootGauss(prefab).lifemax);
            Harness.RemoveCard("turret");
            Assert.Equal((60f, 10), (prefab.turretMaxAttackRange, prefab.turretROF));
            Assert.Equal((4000, 4000), (gun.HpMax, SkillSystem.HpMaxByModelIndex[gun.ModelIndex]));
            Assert.Equal(TurretComponent.GaussLife, ShootGauss(prefab).lifemax);
        }

        static LocalGeneralProjectile ShootGauss(PrefabDesc prefab)
        {
            var turret = new TurretComponent { id = 1, entityId = 1, target = new SkillTarget { id = 1, type = ETargetType.Enemy } };
            turret.Shoot_Gauss(GameMain.data.factories[0], prefab, 100);
            // The projectile just fired sits at cursor − 1 in the gauss projectile buffer.
            return Skills.turretGaussProjectiles.buffer[Skills.turretGaussProjectiles.cursor - 1];
        }

        [Fact]
        public void DropMultipliesDarkFogDropsAndToughensDarkFogAlreadyAlive()
        {
            Harness.NewGame();
            SkillTarget enemy = SpaceEnemy(0);
            int model = LDB.enemies.Select(2).ModelIndex;
            Skills.AddCombatStatHPIncoming(ref enemy, 0);
            // A level 0 unit of this proto starts with 12000 max hp.
            Assert.Equal(12000, StatOf(enemy).hpMax);
            Harness.TakeCard("drop");
            Assert.Equal(41f, History.enemyDropScale);
            // The card raises the per-model max hp to 21000 and the upgrade value to 2100.
            Assert.Equal((21000, 2100), (SkillSystem.HpMaxByModelIndex[model], SkillSystem.HpUpgradeByModelIndex[model]));
            // The unit already alive gets the new max, and its hp is raised to 21000 with it.
            Assert.Equal((21000, 21000), (StatOf(enemy).hpMax, StatOf(enemy).hp));
            Harness.RemoveCard("drop");
            Assert.Equal(1f, History.enemyDropScale);
            // Removing the card puts the model table and the live unit back to 12000.
            Assert.Equal((12000, 12000), (SkillSystem.HpMaxByModelIndex[model], StatOf(enemy).hpMax));
        }
    }
}
