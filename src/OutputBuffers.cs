/*
 * Remembers how much of each produced output was sprayed, so consumers can be credited with
 * matching spray increments, four per item. Array marks hang off each native output array by
 * identity, and scalar marks off each factory by entity id. Deposits and SetScalar record
 * additions, while TakeArray, PeekScalar and UseScalar draw them down, and counts are capped by
 * what the output holds. Store and Restore copy the marks to and from HexState.Bases under
 * "sprayBuffer." keys, rebuilding the tables on load.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace TallaDor
{
    // Tracks sprayed output in mod-owned side tables keyed by the native output
    // arrays and by factory entities. Native production and save blocks remain
    // untouched.
    internal static class OutputBuffers
    {
        const string KeyPrefix = "sprayBuffer.";

        sealed class ArrayMarks
        {
            internal readonly Mark[] Slots;
            internal ArrayMarks(int length) { Slots = new Mark[length]; }
        }
        /// <summary>
        /// ConditionalWeakTable matches keys by reference and does not keep them alive, so marks
        /// disappear with their array or factory. Each ArrayMarks is sized to its array on first
        /// use and also serves as that array's lock.
        /// </summary>
        static ConditionalWeakTable<int[], ArrayMarks> arrays =
            new ConditionalWeakTable<int[], ArrayMarks>();
        static ConditionalWeakTable<PlanetFactory, ConcurrentDictionary<int, Mark>> scalars =
            new ConditionalWeakTable<PlanetFactory, ConcurrentDictionary<int, Mark>>();
        /// <summary>
        /// A mark counts only for its Item; a lookup for any other item treats it as zero.
        /// </summary>
        struct Mark { internal int Item, Count; }

        internal static void MarkArray(int[] output, int slot, int item, int added)
        {
            if (!(item > 0 && added > 0) || !ProductionSpray.Active) return;
            DepositArray(output, slot, item, added, added);
        }
        // `coated` is added to the mark; `received` is the part of output[slot]
        // that was just added and is not counted in the earlier mark.
        internal static void DepositArray(int[] output, int slot, int item, int coated, int received)
        {
            // Example: an old mark of 5 for the same item, with output now 7 after receiving 3.
            // The earlier output was 4, so the base is min(5, 4) = 4 and the new count is 7. A
            // different item discards the old mark.
            var marks = arrays.GetValue(output, counts => new ArrayMarks(counts.Length));
            lock (marks)
            {
                var old = marks.Slots[slot];
                int baseCount = old.Item == item ? Math.Min(old.Count, output[slot] - received) : 0;
                marks.Slots[slot] = new Mark { Item = item, Count = Math.Max(0, baseCount) + coated };
            }
        }
        // alreadyTaken means output[] has already been reduced by count.
        internal static int TakeArray(int[] output, int[] items, int item, int count, bool alreadyTaken)
        {
            if (output == null || items == null || item <= 0 || count <= 0) return 0;
            if (!arrays.TryGetValue(output, out var marks)) return 0;
            // IndexOf returns -1 when the item is absent, and that becomes a huge unsigned value
            // that fails the bounds check.
            int slot = Array.IndexOf(items, item);
            if ((uint)slot >= (uint)marks.Slots.Length) return 0;
            lock (marks)
            {
                var mark = marks.Slots[slot];
                if (mark.Item != item) return 0;
                // Reconstruct, without changing, the pre-drain retained amount.
                int before = output[slot] + (alreadyTaken ? count : 0);
                // Example with alreadyTaken: output is now 2 after 3 were taken and the mark is 6.
                // Then before is 5 and consumed is 3, so the mark becomes min(6, 5) − 3 = 2 and 12
                // increments are returned.
                int consumed = Math.Min(count, Math.Min(before, mark.Count));
                mark.Count = Math.Max(0, Math.Min(mark.Count, before) - consumed);
                marks.Slots[slot] = mark;
                return Inc(consumed);
            }
        }

        // Only an increase from `previous` to `current` is marked.
        internal static void SetScalar(PlanetFactory factory, int entity, int item, int previous, int current)
        {
            if (!(factory != null && entity > 0 && item > 0 && current > previous) || !ProductionSpray.Active) return;
            var marks = scalars.GetOrCreateValue(factory);
            marks.TryGetValue(entity, out var old);
            // Example: previous 2, current 5 and an old mark of 4 for the same item give a base of
            // min(2, 4) = 2 and a new count of 5.
            int baseCount = old.Item == item ? Math.Min(previous, old.Count) : 0;
            marks[entity] = new Mark { Item = item, Count = Math.Max(0, baseCount) + current - previous };
        }
        internal static int PeekScalar(PlanetFactory factory, int entity, int item, int present, int outgoing)
        {
            if (!(factory != null && scalars.TryGetValue(factory, out var marks)
                && marks.TryGetValue(entity, out var mark) && mark.Item == item)) return 0;
            // Reads the mark without changing it; UseScalar applies the actual consumption.
            return Inc(Math.Min(outgoing, Math.Min(present, mark.Count)));
        }
        internal static void UseScalar(PlanetFactory factory, int entity, int item, int consumedInc)
        {
            if (factory == null || consumedInc <= 0) return;
            if (!(scalars.TryGetValue(factory, out var marks)
                && marks.TryGetValue(entity, out var mark) && mark.Item == item)) return;
            // Converts the consumed increments back to items, rounding up.
            mark.Count -= (consumedInc + 3) / 4;
            // Example: 5 consumed increments remove (5 + 3) / 4 = 2 items, and a mark that reaches
            // zero is dropped.
            if (mark.Count <= 0) marks.TryRemove(entity, out _);
            else marks[entity] = mark;
        }
        internal static void RemoveScalar(PlanetFactory factory, int entity)
        {
            if (factory != null && scalars.TryGetValue(factory, out var marks))
                marks.TryRemove(entity, out _);
        }

        /// <summary>
        /// Four increments per item, with negative counts treated as zero; the long product is
        /// clamped so large counts cannot overflow.
        /// </summary>
        static int Inc(int count) => (int)Math.Min(int.MaxValue, 4L * Math.Max(0, count));

        internal static void Store()
        {
            // Keys are collected first because a dictionary cannot change while it is enumerated.
            // Clearing every old key keeps marks that have since vanished from being saved again.
            var stale = new System.Collections.Generic.List<string>();
            foreach (var pair in HexState.Bases)
                if (pair.Key.StartsWith(KeyPrefix, StringComparison.Ordinal)) stale.Add(pair.Key);
            foreach (var key in stale) HexState.Bases.Remove(key);
            Synchronize(true);
        }
        internal static void Restore()
        {
            // Fresh tables drop every mark from the previous session before the saved ones are
            // read back.
            arrays = new ConditionalWeakTable<int[], ArrayMarks>();
            scalars = new ConditionalWeakTable<PlanetFactory, ConcurrentDictionary<int, Mark>>();
            Synchronize(false);
        }

        static void Synchronize(bool saving)
        {
            var factories = GameMain.data?.factories;
            if (factories == null) return;
            // Keys start with "sprayBuffer.<planetId>.", then "a." or "l." plus the entity id for
            // assemblers and labs, or "s." plus entity id and item for scalar marks. Pool index 0
            // is skipped, and only entries whose id equals their index are synced.
            for (int f = 0; f < Math.Min(GameMain.data.factoryCount, factories.Length); f++)
            {
                var factory = factories[f];
                var factorySystem = factory?.factorySystem;
                if (factorySystem == null) continue;
                string factoryKey = KeyPrefix + factory.planetId + ".";
                if (factorySystem.assemblerPool != null)
                    for (int i = 1; i < Math.Min(factorySystem.assemblerCursor, factorySystem.assemblerPool.Length); i++)
                        { ref var assembler = ref factorySystem.assemblerPool[i];
                          if (assembler.id == i) SyncArray(saving, factoryKey + "a." + assembler.entityId,
                              assembler.produced, assembler.recipeExecuteData?.products); }
                if (factorySystem.labPool != null)
                    for (int i = 1; i < Math.Min(factorySystem.labCursor, factorySystem.labPool.Length); i++)
                        { ref var lab = ref factorySystem.labPool[i];
                          if (lab.id == i) SyncArray(saving, factoryKey + "l." + lab.entityId,
                              lab.produced, lab.recipeExecuteData?.products); }
                if (saving)
                {
                    if (scalars.TryGetValue(factory, out var marks))
                        foreach (var pair in marks)
                            HexState.Bases[factoryKey + "s." + pair.Key + "." + pair.Value.Item] = pair.Value.Count;
                }
                else
                {
                    string prefix = factoryKey + "s.";
                    foreach (var pair in HexState.Bases)
                    {
                        // Only keys with exactly two integer segments, an entity id and an item,
                        // and a positive count become marks.
                        if (!pair.Key.StartsWith(prefix, StringComparison.Ordinal) || pair.Value <= 0) continue;
                        var segments = pair.Key.Substring(prefix.Length).Split('.');
                        if (segments.Length == 2 && int.TryParse(segments[0], out int id)
                            && int.TryParse(segments[1], out int item))
                            scalars.GetOrCreateValue(factory)[id] = new Mark { Item = item, Count = (int)pair.Value };
                    }
                }
            }
        }
        /// <summary>
        /// Saving skips arrays that never got a mark and stores each slot's count, capped at
        /// current output, under prefix, slot and item. Loading recreates marks only where the slot
        /// still holds that item with positive output, again capped at output, so after a recipe
        /// change the old key is no longer matched.
        /// </summary>
        static void SyncArray(bool saving, string prefix, int[] output, int[] items)
        {
            if (output == null || items == null) return;
            if (saving && !arrays.TryGetValue(output, out _)) return;
            for (int s = 0; s < Math.Min(output.Length, items.Length); s++)
            {
                if (items[s] <= 0 || output[s] <= 0) continue;
                string key = prefix + "." + s + "." + items[s];
                if (saving)
                {
                    var mark = arrays.GetValue(output, counts => new ArrayMarks(counts.Length)).Slots[s];
                    if (mark.Item == items[s] && mark.Count > 0) HexState.Bases[key] = Math.Min(mark.Count, output[s]);
                }
                else if (HexState.Bases.TryGetValue(key, out var count) && count > 0)
                    arrays.GetValue(output, counts => new ArrayMarks(counts.Length)).Slots[s] =
                        new Mark { Item = items[s], Count = Math.Min(output[s], (int)count) };
            }
        }
    }
}
