/*
 * Sells a reforge for a stack of item 6006 on a cooldown, letting the player trade one owned card
 * for a new draw. All its state is three keys in HexState.Bases, so it is saved with the snapshot:
 * a use count that sets the price, the tick when the cooldown ends, and a purchased flag. Start
 * charges the price and sets the flag; Complete removes the chosen card, clears the flag and adds
 * a pending draw.
 */
using System;

namespace TallaDor
{
    // The supported exit for an unusable roster: spend shards and wait out a
    // 60 minute cooldown.
    internal static class HexReforge
    {
        const string Uses = "reforgeUses", NextTick = "reforgeNextTick", Purchased = "reforgePurchased";
        /// <summary>
        /// At 60 ticks per second, which Caption assumes, this is 3600 seconds.
        /// </summary>
        const long CooldownTicks = 216000;

        static double Get(string key) { double v; return HexState.Bases.TryGetValue(key, out v) ? v : 0; }
        internal static bool Active => Get(Purchased) > 0;

        // Doubles from 10000 with each use and saturates after 50 uses.
        internal static long Price => Cost((int)Get(Uses));
        /// <summary>
        /// Examples: 0 uses cost 10000 and 3 uses cost 80000. From 18 uses the price is above
        /// int.MaxValue, so CanOpen stays false unless a reforge is already paid.
        /// </summary>
        internal static long Cost(int uses) => uses >= 50 ? long.MaxValue : 10000L << Math.Max(0, uses);
        internal static long Remaining => Math.Max(0, (long)Get(NextTick) - GameMain.gameTick);
        /// <summary>
        /// A paid but unfinished reforge reopens without the cooldown or price checks; a missing
        /// player package counts as -1 items.
        /// </summary>
        internal static bool CanOpen => HexState.CanSave && HexState.Owned.Count > 0
            && !HexState.Drawing && HexState.Pending < int.MaxValue
            && (Active || (Remaining == 0 && Price <= int.MaxValue
            && (GameMain.mainPlayer?.package?.GetItemCount(HexNew.UniverseMatrixId) ?? -1) >= Price));

        // Taken whole; returns false and keeps the items otherwise.
        internal static bool Start()
        {
            if (!CanOpen) return false;
            // Already paid, so there is no second charge.
            if (Active) return true;
            var player = GameMain.mainPlayer;
            int requested = (int)Price;
            const int item = HexNew.UniverseMatrixId;
            int taken = player.package.TakeItem(item, requested, out int inc);
            if (taken != requested)
            {
                // A partial take is returned to the player, with its inc value, before failing.
                if (taken > 0) player.TryAddItemToPackage(item, taken, inc, true, 0, false);
                return false;
            }
            HexState.Bases[Uses] = Get(Uses) + 1;
            // The cooldown is counted from the purchase, not from completion.
            HexState.Bases[NextTick] = GameMain.gameTick + CooldownTicks;
            HexState.Bases[Purchased] = 1;
            return true;
        }

        // Removes the chosen card and grants one draw in its place.
        internal static bool Complete(int index)
        {
            if (!HexState.CanSave || !Active || (uint)index >= (uint)HexState.Owned.Count
                || HexState.Pending == int.MaxValue) return false;
            // Kills are synced before the card leaves the roster, and its orphaned flags are
            // pruned afterwards.
            Effects.SyncKills();
            var id = HexState.Owned[index];
            HexState.Owned.RemoveAt(index);
            Effects.PruneOrphanFlags(id);
            HexState.Bases.Remove(Purchased);
            HexState.Pending++;
            Effects.Tick();
            return true;
        }

        internal static string Caption()
        {
            if (Active) return "继续重铸";
            long left = Remaining;
            if (left > 0)
            {
                // Ticks round up to whole seconds and show as minutes:seconds: 216000 ticks show
                // 60:00, and 61 ticks show 00:02.
                long seconds = (left + 59) / 60;
                return "重铸 " + (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00");
            }
            return "重铸海克斯 · " + Price.ToString("N0");
        }
    }
}
