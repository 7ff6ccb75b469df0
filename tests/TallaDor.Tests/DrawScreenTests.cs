// The draw screen as a player uses it — earn draws, open, pick, refresh, remove, close.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TallaDor.Tests
{
    public class DrawScreenTests
    {
        /// <summary>
        /// Item id of the matrices in the player's package that pay for refreshes after the free
        /// ones; the refresh test expects 50 of them per paid refresh.
        /// </summary>
        const int Matrix = 6006;
        const string MissingMatrices = "宇宙矩阵不足，无法刷新。";
        const string SlotsFull = "槽位已满，先移除一张海克斯。";

        static StorageComponent Package => GameMain.mainPlayer.package;

        /// <summary>
        /// Names of the clips played by the AudioSource on the live object named TallaDorSfx; First
        /// throws if that object does not exist.
        /// </summary>
        static List<string> Played => GameObject.Live.First(g => g.name == "TallaDorSfx").GetComponent<AudioSource>().Played;

        /// <summary>The labels of a full frame's last OnGUI pass (a repaint).</summary>
        static IReadOnlyList<string> ShownLabels() { Harness.Frame(); return GUI.Labels.ToList(); }

        /// <summary>
        /// Points on the 1280x720 canvas, converted to screen points by Harness.ClickCanvas.
        /// </summary>
        static void ClickRefresh() => Harness.ClickCanvas(640f, 669f);
        static void ClickRemove() => Harness.ClickCanvas(214f, 669f);
        /// <summary>
        /// Removal rows are 42 units apart, starting at 178, and each click hits 18 units below a
        /// row's top. For example, k = 0 gives (629, 196), the same point Harness.RemoveCard uses.
        /// </summary>
        static void ClickRemovalRow(int k) => Harness.ClickCanvas(416f + 213f, 178f + 42f * k + 18f);
        static void ClickHeaderClose() => Harness.ClickCanvas(1226f, 47f);

        /// <summary>Opens the screen on these three cards and waits out the fade-in.</summary>
        static void OpenOn(params string[] ids)
        {
            HexState.Options = ids;
            // Keeps the screen from rolling its own offer, so exactly these three ids are shown.
            HexState.NeedRoll = false;
            Harness.Press(KeyCode.F8);
            // Twenty frames pass the fade-in; a click made before it ends picks nothing, as the
            // second-card test shows.
            Harness.Frames(20);
        }

        static void EarnDraws(int coreLevel)
        {
            GameMain.mainPlayer.mecha.coreLevel = coreLevel;
            // Thirty frames give the mod time to see the new core level and grant draws.
            Harness.Frames(30);
        }

        [Fact]
        public void RaisingTheCoreLevelFromZeroToOneAddsADraw()
        {
            Harness.NewGame();
            // A new game starts with one pending draw.
            Assert.Equal(1, HexState.Pending);
            EarnDraws(1);
            Assert.Equal(2, HexState.Pending);
            Assert.True(Harness.Logged("mecha core level 1 -> +1 draw(s)"));
            Harness.Frames(30);
            // Further frames at the same level must not grant the draw again.
            Assert.Equal(2, HexState.Pending);
        }

        [Fact]
        public void F8OpensThreeDifferentUnownedCardsAndF8AgainCloses()
        {
            Harness.NewGame();
            EarnDraws(1);
            Harness.TakeCard("weapon_all");
            Harness.Press(KeyCode.F8);
            Assert.True(HexState.Drawing);
            string[] offered = HexState.Options;
            // Distinct ids that all resolve in Catalog must number exactly three.
            Assert.Equal(3, offered.Distinct().Count(id => Catalog.Get(id) != null));
            // weapon_all was taken first, so the offer must leave out owned cards.
            Assert.DoesNotContain(offered, id => HexState.Owned.Contains(id));
            Assert.Contains(Catalog.Get(offered[1]).Name, ShownLabels());
            Harness.Press(KeyCode.F8);
            Assert.False(HexState.Drawing);
        }

        [Fact]
        public void AClickOnTheSecondCardAfterTheFadeInTakesIt()
        {
            Harness.NewGame();
            HexState.Options = new[] { "stack_boost", "weapon_all", "zealot" };
            HexState.NeedRoll = false;
            Harness.Press(KeyCode.F8);
            Harness.ClickCard(1);
            // This click lands before the fade-in ends and must take nothing.
            Assert.Empty(HexState.Owned);
            Harness.Frames(20);
            Harness.ClickCard(1);
            Assert.True(Harness.Logged("picked weapon_all, owned=1"));
            Assert.Equal(new[] { "weapon_all" }, HexState.Owned);
            Assert.Equal(0, HexState.Pending);
            Assert.False(HexState.Drawing);
            // Taking weapon_all applies its 25 percent bonus at once, for example kinetic scale 1
            // becomes 1.25.
            Assert.Equal(1.25f, GameMain.history.kineticDamageScale, 3);
        }

        [Fact]
        public void ThreeRefreshesAreFreeThenEachCostsMatricesFromThePackage()
        {
            Harness.NewGame();
            OpenOn("weapon_all", "stack_boost", "zealot");
            // Each of the first three refreshes raises RefreshCount, changes the offer and keeps
            // it valid without any matrices in the package.
            for (int i = 1; i <= 3; i++)
            {
                string[] before = HexState.Options;
                ClickRefresh();
                Assert.Equal(i, HexState.RefreshCount);
                Assert.False(before.SequenceEqual(HexState.Options));
                Assert.True(DrawUI.IsValidOffer(HexState.Options));
                Harness.Frames(20);
            }
            // After three free refreshes, the button label shows the price of 50.
            Assert.Contains("刷新候选　·　50 宇宙矩阵", ShownLabels());

            Package.AddItemStacked(Matrix, 49, 0, out _);
            string[] offer = HexState.Options;
            ClickRefresh();
            Assert.Contains(MissingMatrices, ShownLabels());
            // With only 49 matrices the refresh is refused: nothing is taken, and the count and
            // the offer stay the same.
            Assert.Equal(49, Package.GetItemCount(Matrix));
            Assert.Equal(3, HexState.RefreshCount);
            Assert.Equal(offer, HexState.Options);

            Package.AddItemStacked(Matrix, 51, 0, out _);
            ClickRefresh();
            // 49 + 51 = 100 matrices; the paid refresh takes 50 and leaves 50.
            Assert.Equal(50, Package.GetItemCount(Matrix));
            Assert.Equal(4, HexState.RefreshCount);
            Assert.False(offer.SequenceEqual(HexState.Options));
            Assert.DoesNotContain(MissingMatrices, ShownLabels());
        }

        [Fact]
        public void RemoveOpensTheListAndTakesTheChosenCardOncePerRound()
        {
            Harness.NewGame();
            EarnDraws(1);
            Harness.TakeCard("weapon_all");
            Harness.TakeCard("stack_boost");
            Assert.Equal(1.25f, GameMain.history.kineticDamageScale, 3);
            EarnDraws(2);
            OpenOn("zealot", "move_all", "vein");

            ClickRemove();
            Assert.True(DrawUI.CancelMode);
            Assert.Contains("移除一项已选海克斯", ShownLabels());
            ClickRemovalRow(0);
            Assert.True(Harness.Logged("deleted a hex, owned=1"));
            // Row 0 is the first owned card, weapon_all, so only stack_boost remains and its
            // kinetic bonus is gone.
            Assert.Equal(new[] { "stack_boost" }, HexState.Owned);
            Assert.False(DrawUI.CancelMode);
            Assert.Equal(1f, GameMain.history.kineticDamageScale, 3);

            ClickRemove();
            // A second removal in the same round is refused, and the list does not open.
            Assert.False(DrawUI.CancelMode);
            Assert.Contains("本轮已移除", ShownLabels());
            Assert.Equal(new[] { "stack_boost" }, HexState.Owned);
        }

        [Fact]
        public void WithAllElevenSlotsFullAPickTakesNothingAndTheListRemovesTheLast()
        {
            Harness.NewGame();
            string[] eleven = { "crown_me", "weapon_all", "stack_boost", "crit_def", "drone_all", "never_stop_guide", "vein", "shield_from_hp", "kinetic_to_blast", "blast_to_energy", "move_all" };
            // Eleven owned cards fill every slot.
            HexState.Owned.AddRange(eleven);
            Harness.Frames(30);
            OpenOn("turret", "purist", "regen_ocean");
            Harness.ClickCard(0);
            Assert.Contains(SlotsFull, ShownLabels());
            Assert.Equal(eleven, HexState.Owned);
            Assert.Equal(1, HexState.Pending);
            Assert.True(HexState.Drawing);
            // A pick that finds every slot full keeps the draw pending, keeps the screen open and
            // switches to the removal list.
            Assert.True(DrawUI.CancelMode);
            // move_all is the eleventh row, below the ninth, so RemoveCard scrolls the list before
            // clicking it.
            Harness.RemoveCard("move_all");
            Assert.Equal(eleven.Take(10), HexState.Owned);
        }

        [Fact]
        public void EscapeWhileOpenClosesTheScreenAndIsUsedUp()
        {
            Harness.NewGame();
            Harness.Press(KeyCode.F8);
            Assert.True(HexState.Drawing);
            VFInput.escape = true;
            UIRoot.instance.EscapeInputLogic();
            Assert.False(HexState.Drawing);
            // The escape flag is cleared, so the key is used up by the draw screen.
            Assert.False(VFInput.escape);
        }

        [Fact]
        public void OpenPickRefreshRemoveAndCloseEachPlayTheirSound()
        {
            Harness.NewGame();
            EarnDraws(1);
            Harness.TakeCard("weapon_all");
            // Sounds played before this mark, during setup, are not counted.
            int mark = Played.Count;
            OpenOn("stack_boost", "zealot", "vein");
            ClickRefresh();
            ClickRemove();
            ClickRemovalRow(0);
            Harness.Frames(20);
            ClickHeaderClose();
            Assert.False(HexState.Drawing);
            OpenOn("zealot", "vein", "stack_boost");
            Harness.ClickCard(2);
            // Hover sounds are filtered out; every other sound must appear in exactly this order.
            Assert.Equal(new[] { "vh_open", "vh_refresh", "vh_remove", "vh_close", "vh_open", "vh_pick" },
                Played.Skip(mark).Where(n => n != "vh_hover"));
        }
    }
}
