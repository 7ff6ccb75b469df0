// Stand-in for the MoreMegaStructure mod: the Warp Array, the Star Cannon and the ray receivers of
// the Matter Decompressor and Crystal Reconstructor. Written only from TallaDor's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace MoreMegaStructure
{
    /// <summary>
    /// A star built as a Warp Array covers the stars within its radius (the stand-in galaxy has no
    /// star positions, so an array covers its own star): logistics trips there cost half, and
    /// ships there are warped by the array, so the warpers they carry go back to their station.
    /// </summary>
    public static class WarpArray
    {
        /// <summary>For each star, the index of the array covering it, or -1.</summary>
        public static int[] starIsInWhichWarpArray = new int[0];
        /// <summary>For each star built as a Warp Array, its radius in light years.</summary>
        public static double[] warpRadius = new double[0];

        internal static void Reset(int stars)
        {
            starIsInWhichWarpArray = new int[stars];
            warpRadius = new double[stars];
            for (int i = 0; i < stars; i++) starIsInWhichWarpArray[i] = -1;
        }

        /// <summary>Radius in light years from the structure's energy per tick: 1 ly per 10 MW.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static double GetRadiusByEnergyPerFrame(long energyPerFrame)
        {
            return energyPerFrame > 0 ? energyPerFrame / 10000000.0 : 0.0;
        }

        public static void RefreshWarpArrays()
        {
            int[] types = MoreMegaStructure.StarMegaStructureType;
            if (starIsInWhichWarpArray.Length != types.Length) Reset(types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                starIsInWhichWarpArray[i] = -1;
                warpRadius[i] = 0;
            }
            for (int i = 0; i < types.Length; i++)
            {
                if (types[i] != (int)EMegaType.WarpArray) continue;
                DysonSphere sphere = GameMain.data?.dysonSpheres?[i];
                warpRadius[i] = GetRadiusByEnergyPerFrame(sphere != null ? sphere.energyGenCurrentTick : 0);
                starIsInWhichWarpArray[i] = i;
            }
        }

        /// <summary>Postfix of the station's trip cost: a trip from a star in a Warp Array costs half.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TripCostPatcher(ref StationComponent __instance, ref long __result)
        {
            int star = __instance.planetId / 100 - 1;
            if (star >= 0 && star < starIsInWhichWarpArray.Length && starIsInWhichWarpArray[star] >= 0)
                __result /= 2;
        }

        /// <summary>Prefix of the station's ship update: ships in a Warp Array hand their warpers back.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StationShipUpdatesPrePatch(ref StationComponent __instance)
        {
            int star = __instance.planetId / 100 - 1;
            if (star < 0 || star >= starIsInWhichWarpArray.Length || starIsInWhichWarpArray[star] < 0) return;
            ShipData[] ships = __instance.workShipDatas;
            if (ships == null) return;
            for (int j = 0; j < __instance.workShipCount; j++)
            {
                while (ships[j].warperCnt > 0)
                {
                    ships[j].warperCnt--;
                    __instance.warperCount++;
                }
            }
        }
    }

    /// <summary>
    /// The Star Cannon: once fired it charges for chargingTimeNeed ticks, shoots, then cools down
    /// for cooldownTimeNeed ticks (state -2, time running from -(charge + cooldown) up to -charge)
    /// and is ready again (state 0).
    /// </summary>
    public static class StarCannon
    {
        public static int cooldownTimeNeed = 600, chargingTimeNeed = 60;
        public static int time, state;
        public static int shots;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RefreshStarCannonProperties()
        {
            cooldownTimeNeed = 600;
            chargingTimeNeed = 60;
        }

        /// <summary>Fires when ready and a star is built as a Star Cannon.</summary>
        public static bool Fire()
        {
            if (state != 0 || Array.IndexOf(MoreMegaStructure.StarMegaStructureType, (int)EMegaType.StarCannon) < 0) return false;
            state = 1;
            time = 0;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StarCannonUpdate()
        {
            if (state == 1)
            {
                time++;
                if (time < chargingTimeNeed) return;
                shots++;
                state = -2;
                time = -(chargingTimeNeed + cooldownTimeNeed);
            }
            else if (state == -2)
            {
                time++;
                if (time < -chargingTimeNeed) return;
                state = 0;
                time = 0;
            }
        }
    }

    /// <summary>Which products a megastructure's receivers can make, and the energy each item takes.</summary>
    public static class ReceiverPatchers
    {
        public static Dictionary<int, int> ProductId2MegaType = new Dictionary<int, int>
        {
            { 1001, (int)EMegaType.MatterDecompressor }, { 1002, (int)EMegaType.MatterDecompressor },
            { 1003, (int)EMegaType.MatterDecompressor }, { 1004, (int)EMegaType.MatterDecompressor },
            { 1014, (int)EMegaType.CrystalReconstructor }
        };

        public static Dictionary<int, long> productHeat = new Dictionary<int, long>
        {
            { 1001, 10000000L }, { 1002, 10000000L }, { 1003, 10000000L }, { 1004, 10000000L }, { 1014, 50000000L }
        };

        /// <summary>
        /// Prefix of the planet's power tick: a receiver at a megastructure star whose product that
        /// structure cannot make goes back to power mode.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RequestDysonSpherePowerPrePatch(ref PowerSystem __instance)
        {
            PlanetFactory factory = __instance.factory;
            if (factory == null) return;
            int type = MoreMegaStructure.TypeOf(factory.planetId / 100 - 1);
            if (type == (int)EMegaType.DysonSphere) return;
            for (int i = 1; i < __instance.genCursor; i++)
            {
                ref PowerGeneratorComponent gen = ref __instance.genPool[i];
                if (gen.id != i || !gen.gamma || gen.productId <= 0) continue;
                int mega;
                if (!ProductId2MegaType.TryGetValue(gen.productId, out mega) || mega != type) gen.productId = 0;
            }
        }
    }

    /// <summary>The receiver window's product buttons for the Matter Decompressor (1) and Crystal Reconstructor (5).</summary>
    public static class UIReceiverPatchers
    {
        public static List<int> buttonIndex2ItemId_1 = new List<int> { 1001, 1002, 1003, 1004 };
        public static List<int> buttonIndex2ItemId_5 = new List<int> { 1014 };
        /// <summary>The product buttons the open window shows, by button index.</summary>
        public static List<int> shownProducts = new List<int>();
        /// <summary>Whether the open window's receiver makes a product its structure can make.</summary>
        public static bool shownProductValid;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UIOnUpdatePostPatch(ref UIPowerGeneratorWindow __instance)
        {
            if (__instance.factory == null || __instance.powerSystem == null) return;
            int type = MoreMegaStructure.TypeOf(__instance.factory.planetId / 100 - 1);
            List<int> choices = type == (int)EMegaType.MatterDecompressor ? buttonIndex2ItemId_1
                : type == (int)EMegaType.CrystalReconstructor ? buttonIndex2ItemId_5 : null;
            shownProducts = choices != null ? new List<int>(choices) : new List<int>();
            int product = __instance.powerSystem.genPool[__instance.generatorId].productId;
            shownProductValid = product > 0 && ReceiverPatchers.ProductId2MegaType.ContainsKey(product);
        }

        /// <summary>A product button of the receiver window: the receiver makes that product.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnProductSetButtonClick(UIPowerGeneratorWindow window, int index)
        {
            if (window == null || window.factory == null || window.powerSystem == null) return;
            int type = MoreMegaStructure.TypeOf(window.factory.planetId / 100 - 1);
            List<int> choices = type == (int)EMegaType.MatterDecompressor ? buttonIndex2ItemId_1
                : type == (int)EMegaType.CrystalReconstructor ? buttonIndex2ItemId_5 : null;
            if (choices == null || index < 0 || index >= choices.Count) return;
            int item = choices[index];
            if (!ReceiverPatchers.productHeat.ContainsKey(item)) return;
            ref PowerGeneratorComponent gen = ref window.powerSystem.genPool[window.generatorId];
            gen.productId = item;
            gen.productHeat = ReceiverPatchers.productHeat[item];
            gen.productCount = 0f;
        }
    }
}
