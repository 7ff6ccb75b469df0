/*
 * Speeds up conveyor belts and loader arms by one shared integer multiplier, and repairs boosted
 * speeds that a save may hold. Install rewrites the IL of the cargo-path and inserter update
 * methods so that every belt-speed read and every inserter travel increment passes through
 * MotionSpeed, which multiplies by the current multiplier. UpdateBonus recomputes that multiplier
 * from the card effects; the patched update loops read it on every tick. Two Import postfixes run
 * after a factory loads: one sets belts and their path chunks back to native speed, and the other
 * rebuilds inserter STT values from the native value and the grid span each inserter covers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TallaDor
{
    internal static class HexBelts
    {
        /// <summary>
        /// Read by the patched update loops on every tick and written by UpdateBonus; 1 leaves
        /// motion unchanged.
        /// </summary>
        private static volatile int multiplier = 1;
        private static readonly AccessTools.FieldRef<CargoPath, int> ChunkCount =
            AccessTools.FieldRefAccess<CargoPath, int>("chunkCount");

        /// <summary>
        /// The effect sum is rounded to a whole step and added to the base of 1, so a sum of 1.0
        /// gives 2 and a sum of 0.4 rounds to 0 and gives 1.
        /// </summary>
        internal static void UpdateBonus()
        {
            multiplier = 1 + (int)Math.Round(Effects.Sum(HexKind.BeltSpeed));
        }

        internal static void Install(Harmony harmony)
        {
            // Only the belt speed reads are scaled; the rest of the native
            // update is left as it is.
            harmony.Patch(AccessTools.Method(typeof(CargoPath), "Update"),
                transpiler: new HarmonyMethod(typeof(HexBelts),
                    nameof(ScaleCargoMotion)));
            // A postfix on the belt import, so boosted speeds stored in a save are brought back to
            // native values once loading finishes.
            harmony.Patch(AccessTools.Method(typeof(CargoTraffic), "Import"),
                postfix: new HarmonyMethod(typeof(HexBelts),
                    nameof(RestoreNativeBelts)));

            // One transpiler serves both inserter updates, so the animated and the non-animated
            // paths use the same travel scaling.
            var scaleInserter = new HarmonyMethod(typeof(HexBelts),
                nameof(ScaleInserterMotion));
            harmony.Patch(AccessTools.Method(typeof(InserterComponent),
                    "InternalUpdate"), transpiler: scaleInserter);
            harmony.Patch(AccessTools.Method(typeof(InserterComponent),
                    "InternalUpdateNoAnim"), transpiler: scaleInserter);
            harmony.Patch(AccessTools.Method(typeof(FactorySystem), "Import"),
                postfix: new HarmonyMethod(typeof(HexBelts),
                    nameof(RestoreInserterSpans)));
        }

        /// <summary>
        /// Finds the int array reads that fetch belt speeds inside the cargo path update and places
        /// a call to MotionSpeed right after each one, so the loaded speed is scaled before the
        /// native code uses it.
        /// </summary>
        private static IEnumerable<CodeInstruction> ScaleCargoMotion(
            IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var chunks = AccessTools.Field(typeof(CargoPath), "chunks");
            var motionSpeed = AccessTools.Method(typeof(HexBelts),
                nameof(MotionSpeed));
            int scaled = 0;
            // Scanning from the end lets an insertion at i+1 leave every index still to be visited
            // unchanged; stopping at 5 keeps i-4 inside the list.
            for (int i = code.Count - 1; i >= 5; i--)
            {
                if (code[i].opcode != OpCodes.Ldelem_I4) continue;
                // Matches chunks[2], the speed slot of the first chunk, read directly from the
                // chunks field.
                bool segmentSpeed = code[i - 1].opcode == OpCodes.Ldc_I4_2
                    && Equals(code[i - 2].operand, chunks);
                // Matches array[x*3+2], the speed slot of chunk x, because chunks are stored as
                // (start, length, speed) triples.
                bool beltSpeed = code[i - 1].opcode == OpCodes.Add
                    && code[i - 2].opcode == OpCodes.Ldc_I4_2
                    && code[i - 3].opcode == OpCodes.Mul
                    && code[i - 4].opcode == OpCodes.Ldc_I4_3;
                if (!segmentSpeed && !beltSpeed) continue;
                code.Insert(i + 1, new CodeInstruction(OpCodes.Call, motionSpeed));
                scaled++;
            }
            // Any count but three means the target method no longer has the expected shape, so
            // patching stops with an exception instead of scaling only some of the reads.
            if (scaled != 3)
                throw new InvalidOperationException(
                    "CargoPath speed reads changed: " + scaled);
            return code;
        }

        /// <summary>
        /// Multiplies in long and caps at int.MaxValue, so a speed of 2,000,000,000 with multiplier
        /// 2 gives 2147483647 and does not wrap to a negative value.
        /// </summary>
        private static int MotionSpeed(int speed)
        {
            return (int)Math.Min(
                int.MaxValue, (long)speed * multiplier);
        }

        /// <summary>
        /// Finds each (int)(x * 10000f) in the inserter update and sends the converted int through
        /// InserterAdvance, so the travel increment per tick grows with the multiplier.
        /// </summary>
        private static IEnumerable<CodeInstruction> ScaleInserterMotion(
            IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var advance = AccessTools.Method(typeof(HexBelts),
                nameof(InserterAdvance));
            int scaled = 0;
            // Starts three from the end so that i+2 stays in range; the backward walk keeps the
            // insertions from moving indices not yet visited.
            for (int i = code.Count - 3; i >= 0; i--)
            {
                if (code[i].opcode != OpCodes.Ldc_R4
                    || !Equals(code[i].operand, 10000f)
                    || code[i + 1].opcode != OpCodes.Mul
                    || code[i + 2].opcode != OpCodes.Conv_I4) continue;
                code.Insert(i + 3, new CodeInstruction(OpCodes.Call, advance));
                scaled++;
            }
            // At least one match is required; none means the pattern is gone and the patch fails.
            if (scaled == 0)
                throw new InvalidOperationException("Inserter travel increment changed");
            return code;
        }

        private static int InserterAdvance(int advance)
        {
            return MotionSpeed(advance);
        }

        // After CargoTraffic.Import, undo a saved 2x/3x belt speed and put the
        // native speed back on the belt's path segment.
        private static void RestoreNativeBelts(CargoTraffic __instance)
        {
            // A missing entity pool or belt pool leaves the loaded data as it is.
            EntityData[] entities = __instance.factory?.entityPool;
            BeltComponent[] belts = __instance.beltPool;
            if (entities == null || belts == null) return;
            var changed = new HashSet<CargoPath>();
            for (int id = 1;
                 id < Math.Min(__instance.beltCursor, belts.Length);
                 id++)
            {
                ref BeltComponent belt = ref belts[id];
                // Skips free slots whose id does not match; the uint cast also rejects negative
                // entity ids.
                if (belt.id != id || (uint)belt.entityId >= (uint)entities.Length)
                    continue;
                // The item's prefab holds the native belt speed; the saved
                // BeltComponent.speed may already be a boosted value.
                int nativeSpeed = LDB.items
                    .Select(entities[belt.entityId].protoId)?.prefabDesc?.beltSpeed
                    ?? 0;
                // Without a positive native speed from the item prefab, no multiple can be
                // recognised.
                if (nativeSpeed <= 0) continue;
                // A saved speed of exactly two or three times native counts as boosted; for native
                // 1 and saved 3, the belt speed is set back to 1.
                bool beltBoosted = WasBoosted(belt.speed, nativeSpeed);
                if (beltBoosted) belt.speed = nativeSpeed;
                CargoPath[] paths = __instance.pathPool;
                if (paths == null || belt.segPathId <= 0
                    || belt.segPathId >= paths.Length) continue;
                CargoPath path = paths[belt.segPathId];
                if (path == null || path.chunks == null
                    || ChunkCount(path) <= 0 || belt.segIndex < 0) continue;
                // A belt already at native speed is still repaired when its path segment holds a
                // doubled or tripled speed; otherwise nothing needs changing.
                if (!beltBoosted && (belt.speed != nativeSpeed
                    || !WasBoosted(SegmentSpeed(path, belt.segIndex),
                        nativeSpeed))) continue;
                // Use the belt's segment length, or the rest of the path for
                // its last belt, and check that it fits the path.
                int length = belt.segLength;
                // The last belt in the path's list owns everything from its segIndex to the path
                // end, so its stored segLength is not used.
                if (path.belts.Count > 0
                    && path.belts[path.belts.Count - 1] == id)
                    length = path.pathLength - belt.segIndex;
                if (length <= 0 || length > path.pathLength - belt.segIndex)
                    continue;
                // Writes a chunk with the native speed over [segIndex, segIndex + length),
                // replacing the boosted speed on that stretch of the path.
                path.InsertChunk(belt.segIndex, length, nativeSpeed);
                if (path.closed) changed.Add(path);
            }
            // Closed loops are collected in a set, so each changed path is synced once after all
            // its belts are fixed, not once per belt.
            foreach (CargoPath path in changed) path.SyncBuckleSpeed();
        }

        /// <summary>
        /// Compares in long, so doubling or tripling a large baseline cannot overflow.
        /// </summary>
        private static bool WasBoosted(int observed, int baseline)
        {
            return observed == 2L * baseline || observed == 3L * baseline;
        }

        /// <summary>
        /// Binary search over the chunk triples, which are ordered by start; with chunks [0,10,1,
        /// 10,5,3] and offset 12, the first probe moves lower to 1 and the second finds 10 &lt;= 12
        /// &lt; 15 and returns 3.
        /// </summary>
        private static int SegmentSpeed(CargoPath path, int offset)
        {
            int lower = 0;
            int upper = ChunkCount(path) - 1;
            while (lower <= upper)
            {
                int mid = lower + (upper - lower) / 2;
                int chunk = mid * 3;
                int start = path.chunks[chunk];
                if (offset < start) upper = mid - 1;
                else if (offset >= start + path.chunks[chunk + 1]) lower = mid + 1;
                else return path.chunks[chunk + 2];
            }
            // An offset outside every chunk gives 0, which is never twice or three times a
            // positive baseline.
            return 0;
        }

        // After FactorySystem.Import, rebuild an inserter's STT from its
        // building's native STT and the grid span it covers.
        private static void RestoreInserterSpans(FactorySystem __instance)
        {
            PlanetFactory factory = __instance.factory;
            // Falls back to the factory's planet when the system has none; the radius test rejects
            // a planet without usable geometry.
            PlanetData planet = __instance.planet ?? factory?.planet;
            EntityData[] entities = factory?.entityPool;
            InserterComponent[] inserters = __instance.inserterPool;
            InserterPose[] poses = __instance.inserterPosePool;
            if (planet == null || planet.radius <= 0f
                || entities == null || inserters == null || poses == null) return;
            PlanetGrid grid = planet.aux?.mainGrid;
            // Bounded by the cursor and both pool lengths, so the pose lookup by inserter id stays
            // in range.
            int span = Math.Min(__instance.inserterCursor,
                Math.Min(inserters.Length, poses.Length));
            for (int id = 1; id < span; id++)
            {
                ref InserterComponent inserter = ref inserters[id];
                if (inserter.id != id || inserter.entityId <= 0
                    || inserter.entityId >= entities.Length || inserter.stt <= 0)
                    continue;
                ref EntityData entity = ref entities[inserter.entityId];
                int baseStt = LDB.items.Select(entity.protoId)?.prefabDesc?.inserterSTT
                    ?? 0;
                // Only a native STT, or one cut to a half or a third of it, is treated as
                // something to rebuild; base 30000 accepts 30000, 15000 or 10000.
                if (baseStt <= 0 || (inserter.stt != baseStt
                    && inserter.stt != baseStt / 2 && inserter.stt != baseStt / 3))
                    continue;
                Vector3 from = entity.pos;
                Vector3 to = poses[id].pos2;
                // Positions near the origin are unset, and endpoints closer than 0.1 have no span
                // to measure.
                if (from.sqrMagnitude < 1f || to.sqrMagnitude < 1f
                    || (to - from).sqrMagnitude < 0.01f) continue;
                bool pickBuilding = IsBuilding(entities, inserter.pickTarget);
                bool insertBuilding = IsBuilding(entities, inserter.insertTarget);
                Vector3 midpoint = (from + to) * 0.5f;
                // When exactly one end is a building, the span is measured around that building's
                // position and not around the arm's geometric midpoint.
                if (pickBuilding != insertBuilding)
                    midpoint = entities[pickBuilding ? inserter.pickTarget
                        : inserter.insertTarget].pos;
                if (midpoint.sqrMagnitude < 1f)
                    midpoint = (from + to) * 0.5f;
                // The grid comes from the planet's aux data, and a new aux object is built once
                // per call only when that is missing.
                grid ??= new PlanetAuxData(planet).mainGrid;
                // Two building ends take 0.3 off the span before rounding.
                float segments = grid.CalcSegmentsAcross(midpoint, from, to)
                    - (pickBuilding && insertBuilding ? 0.3f : 0f);
                // NaN or more than about 4.5 segments is left unchanged; otherwise a span of 2.2
                // rounds to 2 slots and base 30000 gives a target STT of 60000, never below 10000.
                if (float.IsNaN(segments) || segments > 4.499f) continue;
                int slots = Mathf.Clamp(Mathf.RoundToInt(segments), 1, 4);
                int targetStt = Math.Max(10000, baseStt * slots);
                if (inserter.stt == targetStt) continue;
                // For example, time 15000 at STT 30000 becomes 30000 at STT 60000, still half way;
                // long arithmetic keeps the product from overflowing.
                if (inserter.stage == EInserterStage.Sending
                    || inserter.stage == EInserterStage.Returning)
                    // Preserve travel progress when the STT changes.
                    inserter.time = (int)Math.Min(int.MaxValue,
                        (long)Math.Max(0, inserter.time) * targetStt / inserter.stt);
                inserter.stt = targetStt;
            }
        }

        /// <summary>
        /// A live slot has an id equal to its index; an entity with a belt id is not a building.
        /// </summary>
        private static bool IsBuilding(EntityData[] entities, int id)
        {
            // Native inserters can also target dynamic belts: beltId is non-zero.
            return id > 0 && id < entities.Length
                && entities[id].id == id && entities[id].beltId == 0;
        }
    }
}
