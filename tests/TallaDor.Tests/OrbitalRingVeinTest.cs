using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace TallaDor.Tests
{
    public static class CompanionChecks
    {
        /// <summary>With OrbitalRing loaded, earth_awakening on a planet holding every other vein kind raises none of OrbitalRing's liquid ones.</summary>
        public static void EarthAwakeningLeavesOrbitalRingsLiquidVeins()
        {
            Harness.NewGame();
            Harness.TakeCard("earth_awakening");
            PlanetFactory factory = GameMain.localPlanet.factory;
            foreach (VeinProto kind in LDB.veins.dataArray.Where(p => p.ID != 16 && p.ID != 19))
                factory.AddVeinData(new VeinData { type = (EVeinType)kind.ID, productId = kind.MiningItem, amount = 100 });
            int veins = factory.veinCursor;
            UIMechaWindow window = UIRoot.instance.uiGame.mechaWindow;
            window._Open();
            Harness.Frame(0.13f);
            Harness.Frame(0.13f);
            UIRealtimeTip.popups.Clear();
            window.rectTrans.Find("hextech-footer/hex-slots/hex-slot-0").GetComponent<IPointerClickHandler>()
                .OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Right });
            window._Close();
            Assert.Equal(new[] { "大地苏醒：本星球已拥有所有可生成的固体矿脉。" }, UIRealtimeTip.popups);
            Assert.Equal(veins, factory.veinCursor);
        }
    }
}
