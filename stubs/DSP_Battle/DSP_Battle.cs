// Stand-in for the DSP_Battle mod: a BepInEx plug-in under the mod's GUID that saves through DSPModSave,
// a pool of 25 water droplets that tick with the game and are saved with it, the fleet command handlers,
// and relic prefixes on the game's damage methods that reduce the damage Dark Fog takes. Only the types,
// members and method shapes TallaDor uses; written from TallaDor's calls only, it is not the mod.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using crecheng.DSPModSave;
using HarmonyLib;

namespace DSP_Battle
{
    [BepInPlugin("com.ckcz123.DSP_Battle", "DSP_Battle", "0.0.1")]
    [BepInDependency("crecheng.DSPModSave")]
    public class DspBattlePlugin : BaseUnityPlugin, IModCanSave
    {
        void Awake()
        {
            Droplets.Init();
            var h = new Harmony("com.ckcz123.DSP_Battle");
            h.Patch(AccessTools.Method(typeof(SkillSystem), nameof(SkillSystem.DamageObject)),
                prefix: new HarmonyMethod(typeof(RelicFunctionPatcher), nameof(RelicFunctionPatcher.DamageObjectPrePatch)));
            h.Patch(AccessTools.Method(typeof(SkillSystem), nameof(SkillSystem.DamageGroundObjectByLocalCaster)),
                prefix: new HarmonyMethod(typeof(RelicFunctionPatcher), nameof(RelicFunctionPatcher.DamageGroundObjectByLocalCasterPrePatch)));
            h.Patch(AccessTools.Method(typeof(SkillSystem), nameof(SkillSystem.DamageGroundObjectByRemoteCaster)),
                prefix: new HarmonyMethod(typeof(RelicFunctionPatcher), nameof(RelicFunctionPatcher.DamageGroundObjectByRemoteCastPrePatch)));
        }

        // The droplets move with the game's clock.
        void Update()
        {
            if (GameMain.isRunning && !GameMain.isPaused && GameMain.data != null) Droplets.GameData_GameTick(GameMain.gameTick);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Export(BinaryWriter w)
        {
            w.Write(Configs.versionCode);
            Droplets.Export(w);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Import(BinaryReader r)
        {
            Configs.versionWhenImporting = r.ReadInt32();
            Droplets.Import(r);
        }

        public void IntoOtherSave()
        {
            Configs.versionWhenImporting = Configs.versionCode;
            Droplets.Init();
        }
    }

    public static class Configs
    {
        public static int versionCode = 30240800;
        // The version of the save being read; older saves have older layouts.
        public static int versionWhenImporting = 30240800;
        // The difficulty, and the share of damage Dark Fog takes at each (easy, normal, hard).
        public static int difficulty = 2;
        public static List<float> voidEnemyTakeDamageFactor = new List<float> { 1f, 0.8f, 0.6f };
        // Relics the player holds: each hardened shell takes 5 % off a hit on space units, the
        // resist relic takes a percentage off.
        public static int shellRelics = 2;
        public static int resistPercent = 10;
    }

    public class Droplet
    {
        public static int bulletCnt = 25;
        public int index;
        public int fleetIndex = -1, state = -1, targetEnemyId = -1;
        public int[] bulletIds = new int[bulletCnt];
        public int swarmIndex = -1, randSeed;

        public Droplet(int index) { this.index = index; randSeed = index; }

        public void Export(BinaryWriter w)
        {
            w.Write(fleetIndex); w.Write(state); w.Write(targetEnemyId);
            for (int i = 0; i < bulletCnt; i++) w.Write(bulletIds[i]);
            w.Write(swarmIndex); w.Write(randSeed);
        }

        public void Import(BinaryReader r)
        {
            fleetIndex = r.ReadInt32(); state = r.ReadInt32(); targetEnemyId = r.ReadInt32();
            for (int i = 0; i < bulletCnt; i++) bulletIds[i] = r.ReadInt32();
            swarmIndex = r.ReadInt32(); randSeed = r.ReadInt32();
        }

        // Takes the sails this droplet rode on back out of its star's swarm, except the one kept.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryRemoveOtherBullets(int keep)
        {
            DysonSwarm swarm = swarmIndex >= 0 && GameMain.data?.dysonSpheres != null && swarmIndex < GameMain.data.dysonSpheres.Length
                ? GameMain.data.dysonSpheres[swarmIndex]?.swarm : null;
            if (swarm == null) return;
            for (int j = 0; j < bulletCnt; j++)
            {
                if (j == keep) continue;
                bool inPool = swarm.bulletPool.Length > bulletIds[j];
                if (inPool && bulletIds[j] > 0) swarm.bulletPool[bulletIds[j]] = default;
                bulletIds[j] = 0;
            }
        }

        // One step: a droplet of a fleet follows its fleet, the others stay docked.
        public void Update(CombatModuleComponent module)
        {
            state = module != null && fleetIndex >= 0 && fleetIndex < module.fleetCount ? 1 : fleetIndex >= 0 ? 0 : -1;
        }
    }

    public static class Droplets
    {
        public static int dropletArrayLength = 25;
        public static Droplet[] dropletPool;
        public static List<int> warpRushCharge;

        public static void Init()
        {
            dropletArrayLength = 25;
            dropletPool = new Droplet[25];
            warpRushCharge = new List<int>();
            for (int i = 0; i < 25; i++) { dropletPool[i] = new Droplet(i); warpRushCharge.Add(0); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void GameData_GameTick(long time)
        {
            CombatModuleComponent module = GameMain.mainPlayer?.mecha?.spaceCombatModule;
            Droplet[] pool = dropletPool;
            for (int i = 0; i < pool.Length; i++) pool[i].Update(module);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Export(BinaryWriter w)
        {
            int count = dropletArrayLength;
            for (int i = 0; i < count; i++) dropletPool[i].Export(w);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Import(BinaryReader r)
        {
            int count = dropletArrayLength;
            for (int i = 0; i < count; i++) dropletPool[i].Import(r);
        }
    }

    // The fleet command buttons: each sends the droplets of the fleet (or of all fleets) out or home.
    public static class DropletFleetPatchers
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnCommandButtonClickPostPatch(int fleetIndex) => Command(fleetIndex, 1);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnCommandButtonRightClickPostPatch(int fleetIndex) => Command(fleetIndex, 0);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UIZSFleetEntryOnUpdatePostPatch(int fleetIndex) => Command(fleetIndex, -2);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnAllCommandButtonClickPostPatch() => Command(-1, 1);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnAllCommandButtonRightClickPostPatch() => Command(-1, 0);

        // Three droplets ride with each fleet: fleet f owns droplets 3f..3f+2.
        static void Command(int fleetIndex, int state)
        {
            Droplet[] pool = Droplets.dropletPool;
            for (int i = 0; i < Droplets.dropletArrayLength; i++)
            {
                if (fleetIndex >= 0 && i / 3 != fleetIndex) continue;
                pool[i].fleetIndex = i / 3;
                if (state >= 0) pool[i].state = state;
            }
        }
    }

    // Relics: prefixes on the game's damage methods. Dark Fog units take the difficulty's share of
    // each hit, less their evolve level × 100 of plating; space units also lose 5 % per hardened shell
    // relic and the resist relic's percentage.
    public static class RelicFunctionPatcher
    {
        static EvolveData noEvolve;

        static ref EvolveData SpaceEvolve(SkillSystem skills, ref SkillTarget target)
        {
            SpaceSector sector = skills.sector;
            if (sector == null || target.id <= 0 || target.id >= sector.enemyPool.Length) return ref noEvolve;
            int hive = sector.enemyPool[target.id].originAstroId - 1000000;
            if ((uint)hive < (uint)sector.dfHivesByAstro.Length && sector.dfHivesByAstro[hive] != null) return ref sector.dfHivesByAstro[hive].evolve;
            return ref noEvolve;
        }

        static ref EvolveData GroundEvolve(PlanetFactory factory, int enemyId)
        {
            if (factory == null || enemyId <= 0 || enemyId >= factory.enemyPool.Length) return ref noEvolve;
            DFGBaseComponent[] bases = factory.enemySystem?.bases?.buffer;
            int owner = factory.enemyPool[enemyId].owner;
            if (bases != null && owner > 0 && owner < bases.Length && bases[owner] != null) return ref bases[owner].evolve;
            return ref noEvolve;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DamageObjectPrePatch(SkillSystem __instance, ref int damage, int count, ref SkillTarget target, SkillTarget caster)
        {
            if (target.type != ETargetType.Enemy || damage <= 0) return;
            ref EvolveData evolve = ref SpaceEvolve(__instance, ref target);
            int plating = evolve.level * 100;
            int shells = Configs.shellRelics;
            int resist = Configs.resistPercent;
            float hit = damage - plating;
            hit = hit * Configs.voidEnemyTakeDamageFactor[Configs.difficulty];
            hit = hit * (1f - 0.05f * shells);
            hit = hit * (100f - resist) / 100f;
            damage = Math.Max(1, (int)hit + plating);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DamageGroundObjectByLocalCasterPrePatch(SkillSystem __instance, PlanetFactory factory, ref int damage, int count, ref SkillTargetLocal target, SkillTargetLocal caster)
        {
            if (target.type != ETargetType.Enemy || damage <= 0) return;
            ref EvolveData evolve = ref GroundEvolve(factory, target.id);
            int plating = evolve.level * 100;
            float hit = damage - plating;
            hit = hit * Configs.voidEnemyTakeDamageFactor[Configs.difficulty];
            damage = Math.Max(1, (int)hit + plating);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DamageGroundObjectByRemoteCastPrePatch(SkillSystem __instance, PlanetFactory factory, ref int damage, int count, ref SkillTargetLocal target, SkillTarget caster)
        {
            if (target.type != ETargetType.Enemy || damage <= 0) return;
            ref EvolveData evolve = ref GroundEvolve(factory, target.id);
            int plating = evolve.level * 100;
            float hit = damage - plating;
            hit = hit * Configs.voidEnemyTakeDamageFactor[Configs.difficulty];
            damage = Math.Max(1, (int)hit + plating);
        }
    }
}
