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

        /// <summary>Removes an owned card as a player does: F8, the remove button, then the card's row.</summary>
        static void RemoveCard(string id)
        {
            int row = HexState.Owned.IndexOf(id);
            Assert.True(row >= 0, id + " is not owned");
            if (HexState.Pending <= 0) HexState.Pending = 1;
            if (!HexState.Drawing) Harness.Press(KeyCode.F8);
            Harness.Frames(20);
            Harness.ClickCanvas(214f, 669f);
            Harness.Frame();
            Harness.ClickCanvas(629f, 196.5f + 42f * row);
            Assert.DoesNotContain(id, HexState.Owned);
            if (HexState.Drawing) Harness.Press(KeyCode.F8);
        }

        /// <summary>A Dark Fog unit in space, from a hive of the given evolve level (100 hp units of armour per level).</summary>
        static SkillTarget SpaceEnemy(int level)
        {
            SpaceSector sector = GameMain.data.spaceSector;
            EnemyProto proto = LDB.enemies.Select(2);
            sector.dfHivesByAstro = new[] { new EnemyDFHiveSystem { starData = GameMain.localStar, evolve = new EvolveData { level = level } } };
            int id = sector.enemyCursor++;
            sector.enemyPool[id] = new EnemyData { id = id, modelIndex = proto.ModelIndex, astroId = 1000000, originAstroId = 1000000 };
            return new SkillTarget { id = id, type = ETargetType.Enemy, astroId = 1000000 };
        }

        static ref CombatStat StatOf(SkillTarget enemy) => ref Skills.combatStats.buffer[GameMain.data.spaceSector.enemyPool[enemy.id].combatStatId];

        /// <summary>The hp a Dark Fog unit loses to one hit of the given damage from the mecha.</summary>
        static int HitFromMecha(SkillTarget enemy, int damage)
        {
            Skills.AddCombatStatHPIncoming(ref enemy, 0);
            int before = StatOf(enemy).hp;
            Skills.DamageObject(damage, 1, ref enemy, new SkillTarget { type = ETargetType.Player, astroId = enemy.astroId });
            return before - StatOf(enemy).hp;
        }

        [Fact]
        public void WeaponAllScalesEveryDamageTypeByAQuarter()
        {
            Harness.NewGame();
            Harness.TakeCard("weapon_all");
            Assert.Equal(new[] { 1.25f, 1.25f, 1.25f, 1.25f },
                new[] { History.kineticDamageScale, History.energyDamageScale, History.blastDamageScale, History.magneticDamageScale });
            RemoveCard("weapon_all");
            Assert.Equal(new[] { 1f, 1f, 1f, 1f },
                new[] { History.kineticDamageScale, History.energyDamageScale, History.blastDamageScale, History.magneticDamageScale });
        }
    }
}
