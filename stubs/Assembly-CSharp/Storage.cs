// Stand-in for the game's assembly (Assembly-CSharp): item storage (packages, boxes, ammo storage).
// Written from the mod's calls only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

public partial class StorageComponent
{
    public partial struct GRID
    {
        public int itemId;
        public int filter;
        public int count;
        public int inc;
        public int stackSize;
    }

    // Stack size per item id.
    public static int[] itemStackCount = NewStackCounts();

    /// <summary>
    /// Every item id below 12000 gets a stack size of 100 in this stub, whereas the game sets each
    /// item's stack size from its own prototype.
    /// </summary>
    static int[] NewStackCounts()
    {
        var counts = new int[12000];
        for (int i = 0; i < counts.Length; i++) counts[i] = 100;
        return counts;
    }

    public int size;
    public GRID[] grids;
    // Item that last found no room (a hint for callers); cleared whenever room may have appeared.
    public int lastFullItem = -1;
    public event Action onStorageChange;

    public StorageComponent() { }

    public StorageComponent(int size)
    {
        this.size = size;
        grids = new GRID[size];
    }

    public void NotifyStorageChange() => onStorageChange?.Invoke();

    public void ResetOptimizationFlags() => lastFullItem = -1;

    public int GetItemCount(int itemId)
    {
        int total = 0;
        for (int i = 0; i < size; i++)
            if (grids[i].itemId == itemId) total += grids[i].count;
        return total;
    }

    // Takes up to count from the last slots first; inc is the spray carried by what was taken.
    public int TakeItem(int itemId, int count, out int inc)
    {
        inc = 0;
        int taken = 0;
        for (int i = size - 1; i >= 0 && taken < count; i--)
        {
            ref GRID grid = ref grids[i];
            if (grid.itemId != itemId || grid.count <= 0) continue;
            int take = Math.Min(grid.count, count - taken);
            int takeInc = (int)((long)grid.inc * take / grid.count);
            grid.count -= take;
            grid.inc -= takeInc;
            taken += take;
            inc += takeInc;
            if (grid.count > 0) continue;
            grid.inc = 0;
            grid.itemId = grid.filter;
            if (grid.filter == 0) grid.stackSize = 0;
        }
        if (taken > 0)
        {
            lastFullItem = -1;
            NotifyStorageChange();
        }
        return taken;
    }

    // Tops up slots already holding the item, then fills empty slots (a filter must match) up to the item's
    // stack size. Returns how many were added; remainInc is the spray of what was not.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddItemStacked(int itemId, int count, int inc, out int remainInc)
    {
        remainInc = inc;
        if (itemId <= 0 || count <= 0) return 0;
        int left = count;
        int n = this.size;
        for (int i = 0; i < n && left > 0; i++)
        {
            if (this.grids[i].itemId != itemId) continue;
            int space = this.grids[i].stackSize - this.grids[i].count;
            if (space <= 0) continue;
            int add = space < left ? space : left;
            int addInc = (int)((long)remainInc * add / left);
            this.grids[i].count = this.grids[i].count + add;
            this.grids[i].inc += addInc;
            left -= add;
            remainInc -= addInc;
        }
        int stackMax = StorageComponent.itemStackCount[itemId];
        for (int j = 0; j < n && left > 0; j++)
        {
            if (this.grids[j].count > 0 || this.grids[j].filter != 0 && this.grids[j].filter != itemId) continue;
            int add = stackMax < left ? stackMax : left;
            int addInc = (int)((long)remainInc * add / left);
            this.grids[j].itemId = itemId;
            this.grids[j].stackSize = stackMax;
            this.grids[j].count = add;
            this.grids[j].inc = addInc;
            left -= add;
            remainInc -= addInc;
        }
        lastFullItem = left > 0 ? itemId : -1;
        if (left < count) NotifyStorageChange();
        return count - left;
    }

    // Sort's own placement: filtered slots for the item first, then empty slots in order.
    public int AddItemForSort(int itemId, int count, int inc, out int remainInc)
    {
        remainInc = inc;
        int left = count;
        for (int pass = 0; pass < 2 && left > 0; pass++)
        {
            for (int i = 0; i < size && left > 0; i++)
            {
                ref GRID grid = ref grids[i];
                bool fits = pass == 0 ? grid.filter == itemId : grid.filter == 0 && (grid.itemId == itemId || grid.count == 0);
                if (!fits) continue;
                if (grid.count == 0) grid.stackSize = itemStackCount[itemId];
                int add = Math.Min(grid.stackSize - grid.count, left);
                if (add <= 0) continue;
                int addInc = (int)((long)remainInc * add / left);
                grid.itemId = itemId;
                grid.count += add;
                grid.inc += addInc;
                left -= add;
                remainInc -= addInc;
            }
        }
        return count - left;
    }

    // Gathers every item, clears the slots (filters stay) and lays the items out again by item id.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sort(bool isNotify = true)
    {
        var totals = new SortedDictionary<int, long[]>();
        for (int i = 0; i < size; i++)
        {
            ref GRID grid = ref grids[i];
            if (grid.itemId > 0 && grid.count > 0)
            {
                if (!totals.TryGetValue(grid.itemId, out long[] total)) totals[grid.itemId] = total = new long[2];
                total[0] += grid.count;
                total[1] += grid.inc;
            }
            grid.itemId = grid.filter;
            grid.count = 0;
            grid.inc = 0;
            grid.stackSize = grid.filter > 0 ? itemStackCount[grid.filter] : 0;
        }
        foreach (var pair in totals) AddItemForSort(pair.Key, (int)pair.Value[0], (int)pair.Value[1], out _);
        ResetOptimizationFlags();
        if (isNotify) NotifyStorageChange();
    }

    public void Export(BinaryWriter w)
    {
        w.Write(size);
        for (int i = 0; i < size; i++)
        {
            w.Write(grids[i].itemId); w.Write(grids[i].filter); w.Write(grids[i].count); w.Write(grids[i].inc); w.Write(grids[i].stackSize);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(BinaryReader r)
    {
        size = r.ReadInt32();
        grids = new GRID[size];
        for (int i = 0; i < size; i++)
        {
            grids[i].itemId = r.ReadInt32(); grids[i].filter = r.ReadInt32(); grids[i].count = r.ReadInt32(); grids[i].inc = r.ReadInt32(); grids[i].stackSize = r.ReadInt32();
        }
        ResetOptimizationFlags();
    }
}
