// Stand-in for the VoidFleetCap mod: a BepInEx plug-in under the mod's GUID whose FleetSync widens the
// mecha's combat modules by its capacity level, every frame. Written from TallaDor's calls only; it is
// not the mod.
using System;
using System.Runtime.CompilerServices;
using BepInEx;

namespace VoidFleetCap
{
    [BepInPlugin("aimod.VoidFleetCap", "VoidFleetCap", "0.0.1")]
    public class VoidFleetCapPlugin : BaseUnityPlugin
    {
        // The capacity level (the mod's setting); 7 and below leave the native eight fleets.
        public static int CapLevel = 8;

        void Update()
        {
            Mecha mecha = GameMain.isRunning ? GameMain.mainPlayer?.mecha : null;
            if (mecha == null) return;
            FleetSync.Sync(mecha.groundCombatModule, CapLevel);
            FleetSync.Sync(mecha.spaceCombatModule, CapLevel);
        }
    }

    public static class FleetSync
    {
        // Each level above 7 adds two fleets to the native eight: new slots carry slot 0's fleet and
        // reuse the launch poses in turn.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Sync(CombatModuleComponent c, int level)
        {
            if (c == null || level <= 7 || c.moduleFleets == null || c.moduleFleetPoses == null) return;
            int want = 8 + 2 * (level - 7);
            int native = Math.Min(c.moduleFleets.Length, c.moduleFleetPoses.Length);
            if (native == 0) return;
            if (c.moduleFleets.Length < want)
            {
                ModuleFleet[] fleets = c.moduleFleets;
                CombatModuleComponent.FleetPose[] poses = c.moduleFleetPoses;
                Array.Resize(ref fleets, want);
                Array.Resize(ref poses, want);
                for (int i = native; i < want; i++)
                {
                    fleets[i] = ModuleFleet.Create(fleets[0].protoId);
                    poses[i] = poses[i % native];
                }
                c.moduleFleets = fleets;
                c.moduleFleetPoses = poses;
            }
            c.fleetCount = want;
        }
    }
}
