// Stand-in for the MoreMegaStructure mod, written only from TallaDor's calls (src/MmsBridge.cs and
// src/MmsSlots.cs): a BepInEx plug-in that lets each star's Dyson sphere be built as another
// megastructure (EMegaType) and does each structure's job in its plainest form. Like the mod, its
// Awake hooks the game with Harmony; the methods TallaDor patches are kept out of inlining.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using crecheng.DSPModSave;
using HarmonyLib;

namespace MoreMegaStructure
{
    public enum EMegaType
    {
        DysonSphere = 0,
        MatterDecompressor = 1,
        ScienceNexus = 2,
        WarpArray = 3,
        StarCannon = 4,
        CrystalReconstructor = 5,
        StarAssembly = 6
    }

    [BepInPlugin("Gnimaerd.DSP.plugin.MoreMegaStructure", "MoreMegaStructure", "1.0.0")]
    [BepInDependency("crecheng.DSPModSave")]
    public class MoreMegaStructure : BaseUnityPlugin, IModCanSave
    {
        /// <summary>The megastructure type built at each star (EMegaType as int, 0 = Dyson sphere).</summary>
        public static int[] StarMegaStructureType = new int[0];
        /// <summary>The Star Assembler starts a cycle only when all its inputs are there.</summary>
        public static bool NoWasteResources = true;
        /// <summary>When set, Star Assembler products are sent to the player's package.</summary>
        public static bool isRemoteReceiveingGear;

        static GameData bound;

        void Awake()
        {
            var h = new Harmony("Gnimaerd.DSP.plugin.MoreMegaStructure");
            h.Patch(AccessTools.Method(typeof(GameData), nameof(GameData.GameTick)),
                postfix: new HarmonyMethod(typeof(MoreMegaStructure), nameof(GameTickPost)));
            h.Patch(AccessTools.Method(typeof(PowerGeneratorComponent), nameof(PowerGeneratorComponent.GameTick_Gamma)),
                prefix: new HarmonyMethod(typeof(MoreMegaStructure), nameof(GameTick_GammaBody)));
            h.Patch(AccessTools.Method(typeof(PowerSystem), nameof(PowerSystem.GameTick)),
                prefix: new HarmonyMethod(typeof(ReceiverPatchers), nameof(ReceiverPatchers.RequestDysonSpherePowerPrePatch)));
            h.Patch(AccessTools.Method(typeof(UIPowerGeneratorWindow), nameof(UIPowerGeneratorWindow._OnUpdate)),
                postfix: new HarmonyMethod(typeof(UIReceiverPatchers), nameof(UIReceiverPatchers.UIOnUpdatePostPatch)));
            h.Patch(AccessTools.Method(typeof(StationComponent), nameof(StationComponent.CalcTripEnergyCost)),
                postfix: new HarmonyMethod(typeof(WarpArray), nameof(WarpArray.TripCostPatcher)));
            h.Patch(AccessTools.Method(typeof(StationComponent), nameof(StationComponent.InternalTickRemote)),
                prefix: new HarmonyMethod(typeof(WarpArray), nameof(WarpArray.StationShipUpdatesPrePatch)));
            h.Patch(AccessTools.Method(typeof(EjectorComponent), nameof(EjectorComponent.InternalUpdate)),
                prefix: new HarmonyMethod(typeof(MoreMegaStructure), nameof(EjectorUpdatePatch)));
            Logger.LogInfo("MoreMegaStructure loaded");
        }

        /// <summary>Starts the mod's tables over whenever a different game is running.</summary>
        public static void EnsureBound()
        {
            if (GameMain.data == bound) return;
            Reset(GameMain.data);
        }

        static void Reset(GameData data)
        {
            bound = data;
            int stars = data?.galaxy?.starCount ?? 0;
            StarMegaStructureType = new int[stars];
            StarAssembly.Reset(stars);
            WarpArray.Reset(stars);
            StarCannon.RefreshStarCannonProperties();
        }

        public static int TypeOf(int starIndex) =>
            starIndex >= 0 && starIndex < StarMegaStructureType.Length ? StarMegaStructureType[starIndex] : 0;

        /// <summary>Builds a megastructure of the given type at a star; its swarm's sails are taken down.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetMegaStructure(int starIndex, int type)
        {
            EnsureBound();
            if (starIndex < 0 || starIndex >= StarMegaStructureType.Length) return;
            StarMegaStructureType[starIndex] = type;
            DysonSwarm swarm = GameMain.data.dysonSpheres[starIndex]?.swarm;
            if (type != (int)EMegaType.DysonSphere && swarm != null)
                for (int orbit = 0; orbit < swarm.sailCountByOrbit.Length; orbit++)
                    swarm.RemoveSailsByOrbit(orbit);
            if (type == (int)EMegaType.StarAssembly) StarAssembly.InitStar(starIndex);
            WarpArray.RefreshWarpArrays();
            StarCannon.RefreshStarCannonProperties();
        }

        /// <summary>After the game's tick: the structures of every star do their work.</summary>
        static void GameTickPost()
        {
            EnsureBound();
            DysonSphere[] spheres = GameMain.data.dysonSpheres;
            WarpArray.RefreshWarpArrays();
            StarCannon.StarCannonUpdate();
            for (int i = 0; i < spheres.Length && i < StarMegaStructureType.Length; i++)
                if (spheres[i] != null && StarMegaStructureType[i] == (int)EMegaType.StarAssembly)
                    StarAssembly.InternalUpdate(spheres[i]);
        }

        /// <summary>Ejectors launch sails only at a star whose structure is a Dyson sphere.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool EjectorUpdatePatch(ref uint __result)
        {
            EnsureBound();
            int star = GameMain.localPlanet?.star != null ? GameMain.localPlanet.star.index : -1;
            if (star < 0 || star >= GameMain.galaxy.starCount) return true;
            if (StarMegaStructureType[star] == (int)EMegaType.DysonSphere) return true;
            __result = 0u;
            return false;
        }

        /// <summary>
        /// Ray receivers in product mode at a megastructure star: the structure's energy becomes
        /// the chosen product when the structure can make it. At a Dyson sphere the game's own
        /// photon mode runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GameTick_GammaBody(ref PowerGeneratorComponent __instance, long energy, bool keyFrame, int[] productRegister, PlanetFactory factory)
        {
            int star = factory.planetId / 100 - 1;
            int type = TypeOf(star);
            if (type == (int)EMegaType.DysonSphere) return true;
            __instance.warmup = energy > 0 ? Math.Min(1f, __instance.warmup + 0.01f) : Math.Max(0f, __instance.warmup - 0.01f);
            int mega;
            if (__instance.productId <= 0) return false;
            if (!ReceiverPatchers.ProductId2MegaType.TryGetValue(__instance.productId, out mega) || mega != type) return false;
            ref float stock = ref __instance.productCount;
            stock += (float)(energy * __instance.warmup / (double)__instance.productHeat);
            if (keyFrame && __instance.insertTarget > 0 && __instance.productCount >= 1f)
            {
                int count = factory.InsertInto(__instance.insertTarget, 0, __instance.productId, (byte)Math.Min(4f, __instance.productCount), 0, out byte remainInc);
                if (count > 0)
                {
                    __instance.productCount -= count;
                    if (productRegister != null) productRegister[__instance.productId] += count;
                }
            }
            return false;
        }

        public void Export(BinaryWriter w)
        {
            EnsureBound();
            w.Write(StarMegaStructureType.Length);
            foreach (int t in StarMegaStructureType) w.Write(t);
            StarAssembly.Export(w);
        }

        public void Import(BinaryReader r)
        {
            Reset(GameMain.data);
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                int t = r.ReadInt32();
                if (i < StarMegaStructureType.Length) StarMegaStructureType[i] = t;
            }
            StarAssembly.Import(r);
            WarpArray.RefreshWarpArrays();
            StarCannon.RefreshStarCannonProperties();
        }

        public void IntoOtherSave() => Reset(GameMain.data);
    }
}
