// Stand-in for the game's assembly (Assembly-CSharp): logistics — miners, veins, belts, stations, ships,
// planet grid, colliders and vein models. Written from the mod's calls only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum EMinerType { None, Water, Vein, Oil }

/// <summary>
/// Only None and Oil are named in this stub, unlike the game's enum, which also names the other
/// vein kinds (iron, copper, stone and more), so any other stored type shows here as an unnamed
/// number.
/// </summary>
public enum EVeinType { None = 0, Oil = 7 }

public partial struct VeinData
{
    // Oil output per tick grows with the vein's amount by this factor.
    public const float oilSpeedMultiplier = 0.00004f;
    public int id;
    public EVeinType type;
    public short modelIndex;
    public short groupIndex;
    public int amount;
    public int productId;
    public Vector3 pos;
    public int modelId;
    public int colliderId;
}

public partial struct VeinGroup
{
    public EVeinType type;
    public Vector3 pos;
    public int count;
    public long amount;
}

public partial class VeinProto
{
    public int ID;
    public string name;
    public string description;
    public int MiningItem;
    public int ModelIndex;
    public int ModelCount;
    public PrefabDesc prefabDesc;
    public Sprite iconSprite;
}

public partial struct ColliderData
{
    public Vector3 pos;
    public Vector3 ext;
    public Quaternion q;
    public float radius;
    public int objId;
    public EObjectType objType;
    public int link;

    // A copy of this prefab collider placed on an object at position/rotation, chained to link.
    public ColliderData BindToObject(int objId, int link, EObjectType objType, Vector3 position, Quaternion rotation)
    {
        ColliderData bound = this;
        bound.objId = objId;
        bound.link = link;
        bound.objType = objType;
        bound.pos = position + rotation * pos;
        bound.q = rotation * q;
        return bound;
    }
}

public partial class GPUInstancingManager
{
    public PlanetFactory activeFactory;
    public readonly List<(int modelIndex, int objId, Vector3 pos, Quaternion rot)> instances = new() { default };

    // Returns the new model id, or 0 when the model index has no renderer.
    public int AddModel(int modelIndex, int objId, Vector3 pos, Quaternion rot, bool setBuffer)
    {
        if (modelIndex <= 0) return 0;
        // This stub only appends to instances and ignores setBuffer, unlike the game's manager,
        // which also puts the model into the GPU instancing buffers it draws from. Slot 0 of
        // instances is taken by a default entry, so the first model gets id 1.
        instances.Add((modelIndex, objId, pos, rot));
        return instances.Count - 1;
    }
}

public partial class PlanetGrid
{
    // Grid squares along a great circle.
    public int segment;

    public PlanetGrid(int segment) { this.segment = segment; }

    // Grid squares between from and to, measured at the radius of pos.
    public float CalcSegmentsAcross(Vector3 pos, Vector3 from, Vector3 to)
    {
        float square = (float)(2.0 * Math.PI * pos.magnitude / segment);
        return square > 0f ? (to - from).magnitude / square : float.NaN;
    }
}

public partial class PlanetAuxData
{
    public PlanetData planet;
    public PlanetGrid mainGrid;

    public PlanetAuxData(PlanetData planet)
    {
        this.planet = planet;
        mainGrid = new PlanetGrid(Math.Max(4, (int)Math.Round(planet.radius * 5f)));
    }
}

public partial struct MinerComponent
{
    public const int MaxBuffer = 50;
    public int id;
    public int entityId;
    public EMinerType type;
    public int speed;
    public int period;
    public int time;
    public int[] veins;
    public int veinCount;
    public int currentVeinIndex;
    public float costCarry;
    public int productId;
    public int productCount;
    public int insertTarget;

    // Advances by power × speed × miningSpeed; each period mines one item, taking miningRate from the vein
    // (fractions carry), then hands the buffer to the entity it feeds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalUpdate(PlanetFactory factory, VeinData[] veinPool, float power, float miningRate, float miningSpeed, int[] productRegister)
    {
        if (power > 0f && period > 0 && productCount < MaxBuffer)
        {
            float rate = type == EMinerType.Oil && veinCount > 0 ? veinPool[veins[0]].amount * VeinData.oilSpeedMultiplier : 1f;
            time += (int)(power * speed * miningSpeed * rate);
            while (time >= period && productCount < MaxBuffer)
            {
                time -= period;
                if (type != EMinerType.Water)
                {
                    int tried = 0;
                    while (tried < veinCount && veinPool[veins[currentVeinIndex]].amount <= 0)
                    {
                        currentVeinIndex = (currentVeinIndex + 1) % veinCount;
                        tried++;
                    }
                    if (tried >= veinCount) { time = 0; break; }
                    ref VeinData vein = ref veinPool[veins[currentVeinIndex]];
                    productId = vein.productId;
                    costCarry += miningRate;
                    int cost = (int)costCarry;
                    costCarry -= cost;
                    vein.amount = Math.Max(0, vein.amount - cost);
                    currentVeinIndex = (currentVeinIndex + 1) % veinCount;
                }
                productCount++;
                if (productRegister != null && productId > 0) productRegister[productId]++;
            }
        }
        if (productCount > 0 && productId > 0 && insertTarget > 0)
        {
            int sent = factory.InsertInto(insertTarget, 0, productId, (byte)Math.Min(4, productCount), 0, out byte _);
            productCount -= sent;
        }
    }
}

public partial struct BeltComponent
{
    public int id;
    public int entityId;
    public int speed;
    public int segPathId;
    public int segIndex;
    public int segLength;
}

public partial class CargoPath
{
    // Path units one cargo occupies.
    public const int CargoSpacing = 10;

    public struct CargoSlot { public int pos; public int item; public byte stack; public byte inc; }

    public int id;
    public int pathLength;
    public bool closed;
    public List<int> belts = new List<int>();
    // (start, length, speed) triples ordered by start.
    public int[] chunks = new int[0];
    public int chunkCount;
    public int buckleSpeed;
    public CargoPath outputPath;
    public int outputIndex;
    // Ordered head first (largest pos first).
    public CargoSlot[] cargos = new CargoSlot[8];
    public int cargoCount;

    // Hands the head cargo on (output path, or across the buckle of a closed loop), then moves every
    // cargo forward by the speed of its chunk, keeping CargoSpacing behind the one ahead.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (cargoCount == 0 || chunkCount == 0) return;
        int end = pathLength - 1;
        if (cargos[0].pos >= end)
        {
            if (outputPath != null)
            {
                if (outputPath.TryInsertCargo(outputIndex, cargos[0])) RemoveAt(0);
            }
            else if (closed)
            {
                int wrapped = cargos[0].pos + buckleSpeed - pathLength;
                if (wrapped >= 0 && (cargoCount == 1 || wrapped <= cargos[cargoCount - 1].pos - CargoSpacing))
                {
                    CargoSlot cargo = cargos[0];
                    cargo.pos = wrapped;
                    RemoveAt(0);
                    cargos[cargoCount++] = cargo;
                }
            }
        }
        for (int i = 0; i < cargoCount; i++)
        {
            int pos = cargos[i].pos;
            int speed = 0;
            if (chunkCount == 1) speed = chunks[2];
            else if (pos >= chunks[(chunkCount - 1) * 3]) speed = chunks[(chunkCount - 1) * 3 + 2];
            else
                for (int c = 0; c < chunkCount; c++)
                    if (pos < chunks[c * 3] + chunks[c * 3 + 1]) { speed = chunks[c * 3 + 2]; break; }
            int cap = i == 0 ? end : cargos[i - 1].pos - CargoSpacing;
            cargos[i].pos = Math.Max(pos, Math.Min(pos + speed, cap));
        }
    }

    public bool TryInsertCargo(int index, CargoSlot cargo)
    {
        if (index < 0 || index >= pathLength) return false;
        int at = 0;
        while (at < cargoCount && cargos[at].pos > index) at++;
        if (at > 0 && cargos[at - 1].pos - index < CargoSpacing) return false;
        if (at < cargoCount && index - cargos[at].pos < CargoSpacing) return false;
        if (cargoCount == cargos.Length) Array.Resize(ref cargos, cargoCount * 2);
        Array.Copy(cargos, at, cargos, at + 1, cargoCount - at);
        cargo.pos = index;
        cargos[at] = cargo;
        cargoCount++;
        return true;
    }

    void RemoveAt(int at)
    {
        Array.Copy(cargos, at + 1, cargos, at, cargoCount - at - 1);
        cargoCount--;
    }

    // Writes speed over [start, start + length), cutting the chunks it overlaps and merging equal neighbours.
    public void InsertChunk(int start, int length, int speed)
    {
        var result = new List<int>(chunkCount * 3 + 6);
        int end = start + length;
        for (int c = 0; c < chunkCount; c++)
            if (chunks[c * 3] < start)
                AddChunk(result, chunks[c * 3], Math.Min(chunks[c * 3] + chunks[c * 3 + 1], start) - chunks[c * 3], chunks[c * 3 + 2]);
        AddChunk(result, start, length, speed);
        for (int c = 0; c < chunkCount; c++)
        {
            int from = Math.Max(chunks[c * 3], end), to = chunks[c * 3] + chunks[c * 3 + 1];
            if (to > from) AddChunk(result, from, to - from, chunks[c * 3 + 2]);
        }
        chunks = result.ToArray();
        chunkCount = result.Count / 3;
    }

    static void AddChunk(List<int> list, int start, int length, int speed)
    {
        if (length <= 0) return;
        int n = list.Count;
        if (n > 0 && list[n - 1] == speed && list[n - 3] + list[n - 2] == start) { list[n - 2] += length; return; }
        list.Add(start);
        list.Add(length);
        list.Add(speed);
    }

    // The joint of a closed loop moves at the slower of the loop's two ends.
    public void SyncBuckleSpeed()
    {
        buckleSpeed = closed && chunkCount > 0 ? Math.Min(chunks[2], chunks[chunkCount * 3 - 1]) : 0;
    }
}

public partial class CargoTraffic
{
    public PlanetFactory factory;
    public BeltComponent[] beltPool = new BeltComponent[16];
    public int beltCursor = 1;
    public CargoPath[] pathPool = new CargoPath[16];
    public int pathCursor = 1;

    // Puts one cargo on the belt at the start of its path segment; false when the belt is missing or crowded.
    public bool TryInsertItemAtHead(int beltId, int itemId, byte stack, byte inc)
    {
        if (beltId <= 0 || beltId >= beltCursor || beltPool[beltId].id != beltId) return false;
        ref BeltComponent belt = ref beltPool[beltId];
        CargoPath path = belt.segPathId > 0 && belt.segPathId < pathCursor ? pathPool[belt.segPathId] : null;
        return path != null && path.TryInsertCargo(belt.segIndex, new CargoPath.CargoSlot { item = itemId, stack = stack, inc = inc });
    }

    /// <summary>
    /// This stub writes only the belt and path pools, with no version number first, unlike the
    /// game's CargoTraffic.Export, which also writes a version and its splitter and other pools.
    /// Data written by one cannot be read by the other.
    /// </summary>
    public void Export(BinaryWriter w)
    {
        w.Write(beltCursor);
        for (int i = 1; i < beltCursor; i++)
        {
            ref BeltComponent b = ref beltPool[i];
            w.Write(b.id); w.Write(b.entityId); w.Write(b.speed); w.Write(b.segPathId); w.Write(b.segIndex); w.Write(b.segLength);
        }
        w.Write(pathCursor);
        for (int i = 1; i < pathCursor; i++)
        {
            CargoPath p = pathPool[i];
            w.Write(p != null);
            if (p == null) continue;
            w.Write(p.id); w.Write(p.pathLength); w.Write(p.closed); w.Write(p.outputPath?.id ?? 0); w.Write(p.outputIndex);
            w.Write(p.belts.Count);
            foreach (int belt in p.belts) w.Write(belt);
            w.Write(p.chunkCount);
            for (int c = 0; c < p.chunkCount * 3; c++) w.Write(p.chunks[c]);
            w.Write(p.cargoCount);
            for (int c = 0; c < p.cargoCount; c++)
            {
                w.Write(p.cargos[c].pos); w.Write(p.cargos[c].item); w.Write(p.cargos[c].stack); w.Write(p.cargos[c].inc);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(BinaryReader r)
    {
        beltCursor = r.ReadInt32();
        beltPool = new BeltComponent[Math.Max(16, beltCursor)];
        for (int i = 1; i < beltCursor; i++)
            beltPool[i] = new BeltComponent
            {
                id = r.ReadInt32(), entityId = r.ReadInt32(), speed = r.ReadInt32(),
                segPathId = r.ReadInt32(), segIndex = r.ReadInt32(), segLength = r.ReadInt32()
            };
        pathCursor = r.ReadInt32();
        pathPool = new CargoPath[Math.Max(16, pathCursor)];
        var outputs = new int[pathPool.Length];
        for (int i = 1; i < pathCursor; i++)
        {
            if (!r.ReadBoolean()) continue;
            var p = new CargoPath { id = r.ReadInt32(), pathLength = r.ReadInt32(), closed = r.ReadBoolean() };
            outputs[i] = r.ReadInt32();
            p.outputIndex = r.ReadInt32();
            for (int n = r.ReadInt32(); n > 0; n--) p.belts.Add(r.ReadInt32());
            p.chunkCount = r.ReadInt32();
            p.chunks = new int[p.chunkCount * 3];
            for (int c = 0; c < p.chunks.Length; c++) p.chunks[c] = r.ReadInt32();
            p.cargoCount = r.ReadInt32();
            p.cargos = new CargoPath.CargoSlot[Math.Max(8, p.cargoCount)];
            for (int c = 0; c < p.cargoCount; c++)
                p.cargos[c] = new CargoPath.CargoSlot { pos = r.ReadInt32(), item = r.ReadInt32(), stack = r.ReadByte(), inc = r.ReadByte() };
            pathPool[i] = p;
        }
        for (int i = 1; i < pathCursor; i++)
        {
            if (pathPool[i] == null) continue;
            if (outputs[i] > 0 && outputs[i] < pathCursor) pathPool[i].outputPath = pathPool[outputs[i]];
            pathPool[i].SyncBuckleSpeed();
        }
    }
}

public partial struct StationStore
{
    public int itemId;
    public int count;
    public int inc;
    public int max;
}

public partial struct ShipData
{
    // 0 docked, 1 travelling; direction 1 outbound, -1 homebound.
    public int stage;
    public int direction;
    public int otherGId;
    public float t;
    public bool warping;
    public int warperCnt;
    public int itemId;
    public int itemCount;
}

public partial class StationComponent
{
    // Stand-in trip lengths: within a star system, and between stars (planet ids hold 100 per star).
    public const double PlanetTrip = 40000.0, StarTrip = 2400000.0;
    public int id;
    public int gid;
    public int planetId;
    public bool isStellar;
    public bool isCollector;
    public bool isVeinCollector;
    public StationStore[] storage;
    public long energy;
    public int warperCount;
    public ShipData[] workShipDatas;
    public int workShipCount;
    public int idleShipCount;
    // Orbital collector: items per tick for each storage slot, and the fractions carried.
    public float[] collectionPerTick;
    public float[] currentCollections;
    // Vein collector: the miner whose output lands in storage[0].
    public int minerId;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public long CalcTripEnergyCost(double trip, bool canWarp)
    {
        return (long)(trip * 300.0) + (canWarp ? 100000000L : 0L);
    }

    // Orbital collection: each slot gains collectionPerTick × collectSpeedRate, whole items at a time.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCollection(PlanetFactory factory, float collectSpeedRate, int[] productRegister)
    {
        if (!isCollector || storage == null || collectionPerTick == null || currentCollections == null) return;
        for (int i = 0; i < storage.Length && i < collectionPerTick.Length; i++)
        {
            if (storage[i].itemId <= 0 || storage[i].count >= storage[i].max) continue;
            currentCollections[i] += collectionPerTick[i] * collectSpeedRate;
            int gained = Math.Min((int)currentCollections[i], storage[i].max - storage[i].count);
            if (gained <= 0) continue;
            currentCollections[i] -= gained;
            storage[i].count += gained;
            if (productRegister != null) productRegister[storage[i].itemId] += gained;
        }
    }

    // Vein collection: moves the station miner's output into storage[0].
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVeinCollection(PlanetFactory factory)
    {
        if (!isVeinCollector || storage == null || storage.Length == 0 || minerId <= 0) return;
        ref MinerComponent miner = ref factory.factorySystem.minerPool[minerId];
        if (miner.productCount <= 0 || miner.productId <= 0) return;
        if (storage[0].itemId != miner.productId)
        {
            if (storage[0].count > 0) return;
            storage[0].itemId = miner.productId;
        }
        int moved = Math.Min(miner.productCount, storage[0].max - storage[0].count);
        if (moved <= 0) return;
        miner.productCount -= moved;
        storage[0].count += moved;
    }

    // Ships leave when the station can pay the trip energy, loading cargo and (for interstellar trips) up to
    // two warpers from warperCount; a ship warps once per leg by spending one warper, unloads at the other
    // station and on return gives its unused warpers back and goes idle.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalTickRemote(StationComponent[] gStationPool, float shipSailSpeed, float shipWarpSpeed, int shipCarries)
    {
        ShipData[] ships = workShipDatas;
        for (int j = 0; j < workShipCount; j++)
        {
            StationComponent other = gStationPool[ships[j].otherGId];
            if (other == null) continue;
            bool interstellar = other.planetId / 100 != planetId / 100;
            double trip = interstellar ? StarTrip : PlanetTrip;
            if (ships[j].stage == 0)
            {
                long cost = CalcTripEnergyCost(trip, interstellar && warperCount > 0);
                if (energy < cost) continue;
                energy -= cost;
                while (interstellar && warperCount > 0 && ships[j].warperCnt < 2)
                {
                    warperCount--;
                    ships[j].warperCnt++;
                }
                ships[j].itemCount = Take(ships[j].itemId, shipCarries);
                ships[j].stage = 1;
                ships[j].direction = 1;
                ships[j].t = 0f;
                continue;
            }
            if (interstellar && !ships[j].warping && ships[j].warperCnt > 0)
            {
                ships[j].warperCnt--;
                ships[j].warping = true;
            }
            ships[j].t += (float)((ships[j].warping ? shipWarpSpeed : shipSailSpeed) / trip);
            if (ships[j].t < 1f) continue;
            ships[j].t = 0f;
            ships[j].warping = false;
            if (ships[j].direction > 0)
            {
                ships[j].itemCount -= other.Give(ships[j].itemId, ships[j].itemCount);
                ships[j].direction = -1;
                continue;
            }
            warperCount += ships[j].warperCnt;
            Give(ships[j].itemId, ships[j].itemCount);
            ships[j] = ships[--workShipCount];
            ships[workShipCount] = default;
            idleShipCount++;
            j--;
        }
    }

    int Take(int itemId, int count)
    {
        if (storage == null || itemId <= 0) return 0;
        for (int s = 0; s < storage.Length; s++)
            if (storage[s].itemId == itemId)
            {
                int taken = Math.Min(count, storage[s].count);
                storage[s].count -= taken;
                return taken;
            }
        return 0;
    }

    int Give(int itemId, int count)
    {
        if (storage == null || itemId <= 0 || count <= 0) return 0;
        for (int s = 0; s < storage.Length; s++)
            if (storage[s].itemId == itemId)
            {
                int given = Math.Min(count, storage[s].max - storage[s].count);
                storage[s].count += given;
                return given;
            }
        return 0;
    }
}
