// One-shot cards, each taken by clicking it on the draw screen.
using System;
using System.Linq;
using Xunit;

namespace TallaDor.Tests
{
    public class OneShotCardTests
    {
        static StorageComponent Package => GameMain.mainPlayer.package;
        static Mecha Mecha => GameMain.mainPlayer.mecha;

        /// <summary>The random pick has one outcome: every other card of that rarity counts as spent (OnceDone), which the mod's draw rules exclude.</summary>
        static void OnlyLeft(string rarityOf, params string[] keep)
        {
            Rarity r = Catalog.Get(rarityOf).R;
            foreach (HexDef c in Catalog.Pool(r))
                if (!keep.Contains(c.Id) && !HexState.OnceDone.Contains(c.Id)) HexState.OnceDone.Add(c.Id);
        }

        [Fact]
        public void GrantMatrixFillsThePackageWithEachUnlockedMatrixOnceAndTheRestLater()
        {
            Harness.NewGame();
            GameMain.history.recipeUnlocked.Add(2);
            Harness.TakeCard("grant_matrix");
            Assert.Equal(80 * 100, Package.GetItemCount(6001) + Package.GetItemCount(6002));

            Package.size = 2100;
            Array.Resize(ref Package.grids, 2100);
            Harness.Frames(30);
            Assert.Equal(100000, Package.GetItemCount(6001));
            Assert.Equal(100000, Package.GetItemCount(6002));
            Assert.Equal(0, Package.GetItemCount(6003));
            Harness.Frames(60);
            Assert.Equal(100000, Package.GetItemCount(6001));
            Assert.False(Catalog.CanOffer(Catalog.Get("grant_matrix")));
        }

        [Fact]
        public void TransmuteIsReplacedByAnUnownedCardOfItsRarityWhoseEffectApplies()
        {
            Harness.NewGame();
            OnlyLeft("lightning_strikes", "lightning_strikes");
            int rof = Mecha.bulletROF;
            Harness.TakeCard("transmute_gold");
            Assert.Equal(new[] { "lightning_strikes" }, HexState.Owned);
            Assert.Contains("transmute_gold", HexState.OnceDone);
            Assert.Equal(rof * 3, Mecha.bulletROF);
        }

        [Fact]
        public void TransmuteChaosIsOfferedOnlyWithThreeFreeSlotsAndBecomesThreeCards()
        {
            Harness.NewGame();
            foreach (HexDef c in Catalog.All.Where(c => c.Once && c.Id != "transmute_chaos")) HexState.OnceDone.Add(c.Id);
            string[] plain = Catalog.All.Where(c => !c.Once && c.R == Rarity.Silver).Select(c => c.Id).ToArray();
            HexState.Owned.AddRange(plain.Take(Effects.Slots() - 2));
            HexDef chaos = Catalog.Get("transmute_chaos");
            Assert.False(Catalog.CanOffer(chaos));
            HexState.Owned.RemoveAt(0);
            Assert.True(Catalog.CanOffer(chaos));

            string[] before = HexState.Owned.ToArray();
            Harness.TakeCard("transmute_chaos");
            string[] gained = HexState.Owned.Except(before).ToArray();
            Assert.Equal(3, gained.Length);
            Assert.Equal(before.Length + 3, HexState.Owned.Count);
            Assert.DoesNotContain("transmute_chaos", HexState.Owned);
            Assert.Contains("transmute_chaos", HexState.OnceDone);
        }

        [Fact]
        public void PandoraReplacesAllOwnedCardsWithAsManyPrismCardsEachApplied()
        {
            Harness.NewGame();
            Harness.TakeCard("weapon_all");
            Assert.Equal(1.25f, GameMain.history.kineticDamageScale, 3);
            OnlyLeft("pandora", "pandora", "ammo_all", "drop");
            int rof = Mecha.bulletROF;
            float drop = GameMain.history.enemyDropScale;
            Harness.TakeCard("pandora");
            Assert.Equal(new[] { "ammo_all", "drop" }, HexState.Owned.OrderBy(id => id));
            Assert.Equal(1f, GameMain.history.kineticDamageScale, 3);
            Assert.Equal(rof * 2, Mecha.bulletROF);
            Assert.Equal(drop * 41, GameMain.history.enemyDropScale, 3);
        }

        [Fact]
        public void CrownMeAddsASlotAndARandomPrismCard()
        {
            Harness.NewGame();
            Assert.Equal(10, Effects.Slots());
            OnlyLeft("crown_me", "crown_me", "ammo_all");
            int rof = Mecha.bulletROF;
            Harness.TakeCard("crown_me");
            Assert.Equal(11, Effects.Slots());
            Assert.Equal(new[] { "crown_me", "ammo_all" }, HexState.Owned);
            Assert.Equal(rof * 2, Mecha.bulletROF);
        }
    }
}
