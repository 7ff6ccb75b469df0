/*
 * Drives the mecha window's card bar through the game harness. Each test starts a new game and
 * opens the window with OpenBar. It then changes card, draw or item state through Harness,
 * HexState or the player package, advances frames so the bar repaints, and reads the bar's
 * children by path (hex-count, draw-hex, reforge-hex, slot-pages, hex-slots/hex-slot-N). xUnit
 * calls Dispose after every test, which closes the draw screen and the window and restores the
 * width one test narrows. OpenBar and Click are internal, so other test classes can reuse them.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace TallaDor.Tests
{
    public class MechaBarTests : IDisposable
    {
        /// <summary>
        /// Every helper reads this one shared window, so its width and open state would carry into
        /// the next test if Dispose did not reset them.
        /// </summary>
        static UIMechaWindow Window => UIRoot.instance.uiGame.mechaWindow;

        /// <summary>Opens the mecha window and lets the bar build and refresh (the slots repaint at most every 0.12 s).</summary>
        internal static Transform OpenBar()
        {
            Window._Open();
            // Each 0.13 s frame passes the 0.12 s repaint gap, so the second frame gives a refresh
            // after the frame that builds the bar.
            Harness.Frame(0.13f);
            Harness.Frame(0.13f);
            // Find returns null when no child has this name, which the first test checks against.
            return Window.rectTrans.Find("hextech-footer");
        }

        /// <summary>
        /// A single frame just past the 0.12 s gap, so each call allows at most one repaint of the
        /// slots.
        /// </summary>
        static void Repaint() => Harness.Frame(0.13f);
        static Text TextAt(Transform bar, string path) => bar.Find(path).GetComponent<Text>();
        static Button ButtonAt(Transform bar, string path) => bar.Find(path).GetComponent<Button>();
        /// <summary>
        /// Columns count from 0 within the visible page, so after paging, hex-slot-0 holds the
        /// first card of that page.
        /// </summary>
        static HexSlotPointer Slot(Transform bar, int col) => bar.Find("hex-slots/hex-slot-" + col).GetComponent<HexSlotPointer>();

        /// <summary>
        /// Calls the slot's IPointerClickHandler directly with a fresh event that carries only the
        /// button. Left and right clicks reach the handler without any raycast.
        /// </summary>
        internal static void Click(Transform bar, int col, PointerEventData.InputButton button) =>
            bar.Find("hex-slots/hex-slot-" + col).GetComponent<IPointerClickHandler>().OnPointerClick(new PointerEventData(null) { button = button });

        /// <summary>
        /// Asserts that the package accepted the full count of item 6006, so a test fails outright
        /// instead of going on with fewer items than it asked for.
        /// </summary>
        static void GiveMatrices(int count)
        {
            StorageComponent package = GameMain.mainPlayer.package;
            // Grows a smaller package to 500 grids so large counts fit; Array.Resize keeps the
            // existing grids. A package of 500 or more is left as it is.
            if (package.size < 500) { package.size = 500; Array.Resize(ref package.grids, 500); }
            Assert.Equal(count, GameMain.mainPlayer.TryAddItemToPackage(6006, count, 0, true, 0, false));
        }

        public void Dispose()
        {
            // The draw screen is closed before the window so neither is left open for the next
            // test.
            if (HexState.Drawing) DrawUI.Close();
            // Restores the width of 600 that the paging test lowers to 400, keeping the height.
            Window.rectTrans.sizeDelta = new Vector2(600f, Window.rectTrans.sizeDelta.y);
            Window._Close();
            // One frame lets the close take effect before the next test calls NewGame.
            Harness.Frame();
        }

        [Fact]
        public void OpeningTheWindowBuildsTheBarOnceAndCountsOwnedCards()
        {
            Harness.NewGame();
            Transform bar = OpenBar();
            Assert.NotNull(bar);
            // A new game owns no cards, so the count starts at 0 out of 10.
            Assert.Equal("海克斯 0/10", TextAt(bar, "hex-count").text);
            Harness.TakeCard("weapon_all");
            // Two repaints run after taking the card before the count is read.
            Repaint(); Repaint();
            Assert.Equal("海克斯 1/10", TextAt(bar, "hex-count").text);
            // Counts the window's children by name, so a second build of the footer during the
            // repaints would fail this.
            Assert.Single(Enumerable.Range(0, Window.rectTrans.childCount), i => Window.rectTrans.GetChild(i).gameObject.name == "hextech-footer");
        }

        [Fact]
        public void TheDrawButtonOpensTheDrawScreenOnlyWhileDrawsArePending()
        {
            Harness.NewGame();
            Transform bar = OpenBar();
            Button draw = ButtonAt(bar, "draw-hex");
            // A new game starts with one pending draw, which enables the button and is shown on
            // its label.
            Assert.True(draw.interactable);
            Assert.Equal("海克斯抽奖 · 剩 1 次", TextAt(bar, "draw-hex/label").text);
            draw.onClick.Invoke();
            // The click sets Drawing at once; the bar hides itself one frame later while the draw
            // screen is up.
            Assert.True(HexState.Drawing);
            Harness.Frame();
            Assert.False(bar.gameObject.activeSelf);
            DrawUI.Close();
            // Pending is cleared by hand, so after a frame and a repaint the bar is visible again
            // and the button is disabled.
            HexState.Pending = 0;
            Harness.Frame(); Repaint();
            Assert.True(bar.gameObject.activeSelf);
            Assert.False(draw.interactable);
            // Goes through OnPointerClick rather than onClick, so a disabled button does nothing
            // and Drawing stays false.
            draw.OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
            Assert.False(HexState.Drawing);
        }

        [Fact]
        public void ReforgeTakesTheMatricesAndTradesACardForADraw()
        {
            Harness.NewGame();
            Harness.TakeCard("weapon_all");
            GiveMatrices(9999);
            Transform bar = OpenBar();
            Button reforge = ButtonAt(bar, "reforge-hex");
            // 9,999 of item 6006 is one short of the 10,000 price on the label, so the button
            // starts disabled. Adding 1 enables it after a repaint.
            Assert.False(reforge.interactable);
            GiveMatrices(1);
            Repaint();
            Assert.True(reforge.interactable);
            Assert.Equal("重铸海克斯 · 10,000", TextAt(bar, "reforge-hex/label").text);

            reforge.OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
            // The click takes all 10,000 and opens the draw screen at once.
            Assert.Equal(0, GameMain.mainPlayer.package.GetItemCount(6006));
            Assert.True(HexState.Drawing);
            Harness.Frame(0.3f);
            // The click lands on the draw screen after its 0.3 s frame. Afterwards the owned card
            // is gone and one draw is pending: a card traded for a draw.
            Harness.ClickCanvas(416f + 213f, 199f + 18f);
            Assert.Empty(HexState.Owned);
            Assert.Equal(1, HexState.Pending);
            Assert.False(HexState.Drawing);

            GiveMatrices(30000);
            Harness.TakeCard("hp_big");
            Repaint(); Repaint();
            Assert.False(reforge.interactable);
            // Right after a reforge, the label shows a countdown that starts at 59 or 60 followed
            // by two digits. The button stays disabled even with 30,000 items and a card owned.
            Assert.Matches(@"^重铸 (59|60):\d\d$", TextAt(bar, "reforge-hex/label").text);
            // onClick.Invoke skips the interactable check, yet nothing is drawn or taken, so the
            // reforge handler itself also waits out the countdown.
            reforge.onClick.Invoke();
            Assert.False(HexState.Drawing);
            Assert.Equal(30000, GameMain.mainPlayer.package.GetItemCount(6006));
        }

        [Fact]
        public void SlotsPageWhenTheWindowIsNarrow()
        {
            Harness.NewGame();
            string[] ids = { "weapon_all", "hp_big", "move_all", "crit_def", "turret", "range", "kill_buff" };
            foreach (string id in ids) Harness.TakeCard(id);
            // The width drops to 400 before the bar is built, so fewer columns fit than the seven
            // cards owned.
            Window.rectTrans.sizeDelta = new Vector2(400f, Window.rectTrans.sizeDelta.y);
            Transform bar = OpenBar();
            Assert.True(bar.Find("slot-pages").gameObject.activeSelf);
            // Seven cards make two pages. The first page holds six, since hex-slot-6 is missing or
            // hidden, and page two opens with the seventh card, kill_buff.
            Assert.Equal("1 / 2", TextAt(bar, "slot-pages/page-number").text);
            Assert.Equal("weapon_all", Slot(bar, 0).Card.Id);
            Assert.False(bar.Find("hex-slots/hex-slot-6") != null && bar.Find("hex-slots/hex-slot-6").gameObject.activeSelf);
            Button previous = ButtonAt(bar, "slot-pages/previous"), next = ButtonAt(bar, "slot-pages/next");
            // Previous is disabled on the first page, and next is disabled on the last.
            Assert.False(previous.interactable);
            next.OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
            Assert.Equal("2 / 2", TextAt(bar, "slot-pages/page-number").text);
            Assert.Equal("kill_buff", Slot(bar, 0).Card.Id);
            // Columns past the last card keep a null Card instead of disappearing.
            Assert.Null(Slot(bar, 1).Card);
            Assert.False(next.interactable);
            previous.OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
            Assert.Equal("weapon_all", Slot(bar, 0).Card.Id);
        }

        [Fact]
        public void HoveringASlotShowsItsProgressText()
        {
            Harness.NewGame();
            Harness.TakeCard("kill_quest");
            Transform bar = OpenBar();
            HexSlotPointer slot = Slot(bar, 0);
            slot.OnPointerEnter(new PointerEventData(null));
            // The tip needs more than 0.1 s of hover: after one 0.1 s frame none exists, and after
            // a second frame it does.
            Harness.Frame(0.1f);
            Assert.Null(UIRoot.instance.buttonTipTransform.Find("button-tip"));
            Harness.Frame(0.1f);
            Transform tip = UIRoot.instance.buttonTipTransform.Find("button-tip");
            Assert.NotNull(tip);
            UIButtonTip shown = tip.GetComponent<UIButtonTip>();
            Assert.Equal(Catalog.Get("kill_quest").Name, shown.titleText.text);
            // Contains rather than Equal lets the tip text hold more than the progress line.
            Assert.Contains(Effects.ProgressText("kill_quest"), shown.tipText.text);
            slot.OnPointerExit(new PointerEventData(null));
            // Leaving the slot hides the tip object without destroying it.
            Assert.False(tip.gameObject.activeSelf);
        }

        [Fact]
        public void RightClickOnKillBuffStartsTheBuffOnceUntilItsCooldownEnds()
        {
            Harness.NewGame();
            Harness.TakeCard("kill_buff");
            Transform bar = OpenBar();
            // A left click does not start the buff; only the right button does.
            Click(bar, 0, PointerEventData.InputButton.Left);
            Assert.False(Effects.KillBuffActive());

            // Marks the log position so LoggedSince sees only lines from this click on.
            int mark = Harness.LogMark();
            double t = GameMain.gameTime;
            Click(bar, 0, PointerEventData.InputButton.Right);
            Assert.True(Harness.LoggedSince(mark, "kill buff on"));
            // The buff doubles active damage. kbEnd and kbNext are absolute game times: the end is
            // 120 s after the start, and the next use is allowed 600 s after it.
            Assert.Equal(2, Effects.ActiveDamageMultiplier);
            Assert.Equal(t + 120, HexState.Bases["kbEnd"]);
            Assert.Equal(t + 600, HexState.Bases["kbNext"]);
            Repaint();
            Assert.True(bar.Find("hex-slots/hex-slot-0/cooldown").GetComponent<Image>().enabled);
            // The cooldown overlay shows the full 600 s right after the start.
            Assert.Equal("600", TextAt(bar, "hex-slots/hex-slot-0/seconds").text);

            // 60 frames later the cooldown still runs, so a second right click leaves kbNext
            // unchanged.
            Harness.Frames(60);
            Click(bar, 0, PointerEventData.InputButton.Right);
            Assert.Equal(t + 600, HexState.Bases["kbNext"]);
        }

        [Fact]
        public void EarthAwakeningNeedsALandedPlanetThenRaisesAVein()
        {
            Harness.NewGame();
            Harness.TakeCard("earth_awakening");
            Transform bar = OpenBar();
            PlanetData planet = GameMain.localPlanet;
            PlanetFactory factory = planet.factory;
            // Clears the popups so the assertion sees only this click's message.
            UIRealtimeTip.popups.Clear();
            // With no local planet the click only shows the popup: veinCursor stays 1 and no
            // cooldown starts.
            GameMain.localPlanet = null;
            Click(bar, 0, PointerEventData.InputButton.Right);
            Assert.Equal(new[] { "大地苏醒：请先降落到已加载的固态行星。" }, UIRealtimeTip.popups);
            Assert.Equal(1, factory.veinCursor);
            Assert.Equal(0, EarthAwakening.RemainingTicks(GameMain.gameTick));

            GameMain.localPlanet = planet;
            // A resource multiplier of 2 is set before the raise. The raise fills vein slots 1 to
            // 20 (cursor 1 → 21) with 20,000 each, and the last group sums to 20 × 20,000 =
            // 400,000.
            GameMain.data.gameDesc.resourceMultiplier = 2f;
            Click(bar, 0, PointerEventData.InputButton.Right);
            Assert.Equal(21, factory.veinCursor);
            VeinGroup group = factory.veinGroups[factory.veinGroups.Length - 1];
            Assert.Equal(20, group.count);
            Assert.Equal(20 * 20000L, group.amount);
            Assert.All(Enumerable.Range(1, 20), i => Assert.Equal(20000, factory.veinPool[i].amount));
            // A successful raise starts the full cooldown and counts one use for this planet.
            Assert.Equal(EarthAwakening.CooldownTicks, EarthAwakening.RemainingTicks(GameMain.gameTick));
            Assert.Equal(1, EarthAwakening.Uses(planet.id));
        }
    }
}
