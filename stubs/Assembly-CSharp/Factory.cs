// Stand-in for the game's assembly (Assembly-CSharp): factory — planet factory, factory system, entities,
// recipes, proliferator tables, power consumers. Written from the mod's calls only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Moves items between planet machines by entity id: InsertInto and PickFrom look up the entity's
/// assembler, lab, fractionator, ejector or silo id and work on that component in FactorySystem's
/// pools, whose cursors start at 1 so that slot 0 means none. Recipe inputs are taken while a slot
/// holds fewer than four times the recipe count plus four. Research-mode labs are ticked together:
/// a change of current tech refills the shared LabComponent.matrixPoints, and summed hashes go to
/// the tech's state, which unlocks and dequeues the tech when full. Removing an entity returns its
/// items to the main player, and inserter state is written and read back in one field order.
/// </summary>
public enum ERecipeType { None, Smelt, Assemble, Chemical, Particle, Fractionate, Research }

public static partial class Cargo
{
    // Per proliferator level 0..10: extra products, extra speed, extra power (per mille) and power ratio.
    public static double[] incTableMilli = Table(i => i * 0.0625);
    public static double[] accTableMilli = Table(i => i * 0.25);
    public static int[] powerTable = { 0, 300, 700, 1100, 1500, 1900, 2300, 2700, 3100, 3500, 3900 };
    public static double[] powerTableRatio = Table(i => 1 + powerTable[i] / 1000.0);

    static double[] Table(Func<int, double> f)
    {
        var t = new double[11];
        for (int i = 0; i < t.Length; i++) t[i] = f(i);
        return t;
    }
}

public partial class RecipeProto
{
    public static RecipeProto[] fractionatorRecipes = new RecipeProto[0];
    public int ID;
    public ERecipeType Type;
    public int TimeSpend;
    public int[] Items;
    public int[] ItemCounts;
    public int[] Results;
    public int[] ResultCounts;
    public bool productive;
}

public partial class RecipeExecuteData
{
    public int[] requires;
    public int[] requireCounts;
    public int[] products;
    public int[] productCounts;
    public int timeSpend;
    public int extraTimeSpend;

    public RecipeExecuteData() { }
    public RecipeExecuteData(RecipeProto recipe)
    {
        requires = (int[])recipe.Items.Clone();
        requireCounts = (int[])recipe.ItemCounts.Clone();
        products = (int[])recipe.Results.Clone();
        productCounts = (int[])recipe.ResultCounts.Clone();
        timeSpend = recipe.TimeSpend * 10000;
        extraTimeSpend = timeSpend;
    }
}

public partial struct PowerConsumerComponent
{
    public int id;
    public int entityId;
    public long workEnergyPerTick;
    public long idleEnergyPerTick;
    public long requiredEnergy;

    // permillage is 1000 plus the proliferator surcharge.
    public void SetRequiredEnergy(bool working, int permillage)
    {
        requiredEnergy = working ? workEnergyPerTick * permillage / 1000 : idleEnergyPerTick;
    }
}

public partial struct EntityData
{
    public int id;
    public int protoId;
    public int modelIndex;
    public Vector3 pos;
    public int beltId;
    public int combatStatId;
    public int assemblerId;
    public int labId;
    public int fractionatorId;
    public int ejectorId;
    public int siloId;
    public int inserterId;
    public int minerId;
}

public partial struct PrebuildData
{
    public int id;
    public int protoId;
    public int modelIndex;
    public Vector3 pos;
}

public partial struct SignData
{
    public uint signType;
    public int iconId0;
}

// Items handed to the player in one take-out.
public partial class ItemBundle
{
}

public partial struct AnimData
{
    public float time;
}

public partial class PlanetTransport
{
    public PlanetFactory factory;
    public StationComponent[] stationPool = new StationComponent[8];
    public int stationCursor = 1;
}

public partial class EnemyGroundSystem
{
    public EnemyBasePool bases = new EnemyBasePool();
}

public partial class EnemyBasePool
{
    public DFGBaseComponent[] buffer = new DFGBaseComponent[8];
}

public partial class PlanetFactory
{
    // Typed ids for PickFrom(uint): the top byte names the pool, the low 24 bits the index.
    public const uint TypedAssembler = 0x02000000u;
    public const uint TypedLab = 0x07000000u;

    public int index;
    public int planetId;
    public PlanetData planet;
    public GameData gameData;
    public EntityData[] entityPool = new EntityData[16];
    public int entityCursor = 1;
    public SignData[] entitySignPool = new SignData[16];
    public PrebuildData[] prebuildPool = new PrebuildData[8];
    public int prebuildCursor = 1;
    public VeinData[] veinPool = new VeinData[16];
    public int veinCursor = 1;
    public VeinGroup[] veinGroups;
    public AnimData[] veinAnimPool = new AnimData[16];
    public EnemyData[] enemyPool = new EnemyData[8];
    public int enemyCursor = 1;
    public EnemyGroundSystem enemySystem;
    public FactorySystem factorySystem;
    public PowerSystem powerSystem;
    public CargoTraffic cargoTraffic;
    public PlanetTransport transport;
    public SkillSystem skillSystem;

    public PlanetFactory() { factorySystem = new FactorySystem(this); }

    // Hands a machine's items to it: assembler/lab inputs, lab matrices, fractionator fluid, ejector and silo
    // ammunition. Returns how many were taken; remainInc is the inc of what was refused.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int InsertInto(int entityId, int offset, int itemId, byte itemCount, byte itemInc, out byte remainInc)
    {
        remainInc = itemInc;
        if (entityId <= 0 || entityId >= entityCursor || entityPool[entityId].id != entityId || itemId <= 0 || itemCount == 0) return 0;
        ref EntityData entity = ref entityPool[entityId];
        FactorySystem fs = factorySystem;
        if (entity.assemblerId > 0)
        {
            ref AssemblerComponent a = ref fs.assemblerPool[entity.assemblerId];
            return InsertInput(a.recipeExecuteData, a.served, a.incServed, itemId, itemCount, itemInc, ref remainInc);
        }
        if (entity.labId > 0)
        {
            ref LabComponent lab = ref fs.labPool[entity.labId];
            if (!lab.researchMode) return InsertInput(lab.recipeExecuteData, lab.served, lab.incServed, itemId, itemCount, itemInc, ref remainInc);
            int k = itemId - 6001;
            if (lab.matrixServed == null || k < 0 || k >= lab.matrixServed.Length || LabComponent.matrixPoints[k] <= 0 || lab.matrixServed[k] >= LabComponent.matrixPoints[k] * 4 + 4) return 0;
            lab.matrixServed[k] += itemCount;
            lab.matrixIncServed[k] += itemInc;
            remainInc = 0;
            return itemCount;
        }
        if (entity.fractionatorId > 0)
        {
            ref FractionatorComponent f = ref fs.fractionatorPool[entity.fractionatorId];
            if (f.fluidId == 0 && f.fluidInputCount == 0) f.fluidId = itemId;
            if (f.fluidId != itemId || f.fluidInputCount >= f.fluidInputMax) return 0;
            f.fluidInputCount += itemCount;
            f.fluidInputInc += itemInc;
            remainInc = 0;
            return itemCount;
        }
        if (entity.ejectorId > 0)
        {
            ref EjectorComponent e = ref fs.ejectorPool[entity.ejectorId];
            if (e.bulletId != itemId || e.bulletCount >= 20) return 0;
            e.bulletCount += itemCount;
            e.bulletInc += itemInc;
            remainInc = 0;
            return itemCount;
        }
        if (entity.siloId > 0)
        {
            ref SiloComponent s = ref fs.siloPool[entity.siloId];
            if (s.bulletId != itemId || s.bulletCount >= 20) return 0;
            s.bulletCount += itemCount;
            s.bulletInc += itemInc;
            remainInc = 0;
            return itemCount;
        }
        return 0;
    }

    static int InsertInput(RecipeExecuteData recipe, int[] served, int[] incServed, int itemId, byte count, byte inc, ref byte remainInc)
    {
        if (recipe == null || served == null) return 0;
        for (int i = 0; i < recipe.requires.Length; i++)
        {
            if (recipe.requires[i] != itemId) continue;
            if (served[i] >= recipe.requireCounts[i] * 4 + 4) return 0;
            served[i] += count;
            incServed[i] += inc;
            remainInc = 0;
            return count;
        }
        return 0;
    }

    // Takes one product out of the entity's machine, honouring the filter and the receiver's needs (item ids).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int PickFrom(int entityId, int offset, int filter, int[] needs, out byte stack, out byte inc)
    {
        stack = 1;
        inc = 0;
        if (entityId <= 0 || entityId >= entityCursor || entityPool[entityId].id != entityId) return 0;
        ref EntityData entity = ref entityPool[entityId];
        if (entity.assemblerId > 0) return PickAssembler(entity.assemblerId, filter, needs);
        if (entity.labId > 0) return PickLab(entity.labId, filter, needs);
        if (entity.fractionatorId > 0)
        {
            ref FractionatorComponent f = ref factorySystem.fractionatorPool[entity.fractionatorId];
            if (f.productOutputCount > 0 && Wanted(f.productId, filter, needs))
            {
                f.productOutputCount--;
                return f.productId;
            }
            if (f.fluidOutputCount > 0 && Wanted(f.fluidId, filter, needs))
            {
                inc = (byte)Math.Min(255, f.fluidOutputInc / f.fluidOutputCount);
                f.fluidOutputCount--;
                f.fluidOutputInc -= inc;
                return f.fluidId;
            }
        }
        return 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int PickFrom(uint typedId, int offset, int filter, int[] needs, out byte stack, out byte inc)
    {
        stack = 1;
        inc = 0;
        uint type = typedId & 0xFF000000u;
        int index = (int)(typedId & 0x00FFFFFFu);
        if (index <= 0) return 0;
        if (type == TypedAssembler) return PickAssembler(index, filter, needs);
        if (type == TypedLab) return PickLab(index, filter, needs);
        return 0;
    }

    int PickAssembler(int id, int filter, int[] needs)
    {
        if (id >= factorySystem.assemblerCursor) return 0;
        ref AssemblerComponent a = ref factorySystem.assemblerPool[id];
        return a.id == id ? PickProduct(a.produced, a.recipeExecuteData?.products, filter, needs) : 0;
    }

    int PickLab(int id, int filter, int[] needs)
    {
        if (id >= factorySystem.labCursor) return 0;
        ref LabComponent lab = ref factorySystem.labPool[id];
        return lab.id == id ? PickProduct(lab.produced, lab.recipeExecuteData?.products, filter, needs) : 0;
    }

    static int PickProduct(int[] produced, int[] products, int filter, int[] needs)
    {
        if (produced == null || products == null) return 0;
        for (int k = 0; k < produced.Length && k < products.Length; k++)
        {
            if (produced[k] <= 0 || !Wanted(products[k], filter, needs)) continue;
            produced[k]--;
            return products[k];
        }
        return 0;
    }

    static bool Wanted(int itemId, int filter, int[] needs)
        => (filter == 0 || filter == itemId) && (needs == null || Array.IndexOf(needs, itemId) >= 0);

    // The item ids the entity's machine is asking for, or null when it takes anything.
    internal int[] NeedsOf(int entityId)
    {
        if (entityId <= 0 || entityId >= entityCursor || entityPool[entityId].id != entityId) return null;
        ref EntityData entity = ref entityPool[entityId];
        if (entity.assemblerId > 0)
        {
            ref AssemblerComponent a = ref factorySystem.assemblerPool[entity.assemblerId];
            a.UpdateNeeds();
            return a.needs;
        }
        if (entity.labId > 0)
        {
            ref LabComponent lab = ref factorySystem.labPool[entity.labId];
            if (lab.researchMode) lab.UpdateNeedsResearch();
            else lab.UpdateNeedsAssemble();
            return lab.needs;
        }
        return null;
    }

    // Sends the products of the entity's assembler, then of its lab, to the main player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EntityFastTakeOut(int entityId, bool toPackage)
    {
        Player player = GameMain.mainPlayer;
        if (player == null || entityId <= 0 || entityId >= entityCursor || entityPool[entityId].id != entityId) return;
        ref EntityData entity = ref entityPool[entityId];
        ItemBundle bundle = new ItemBundle();
        if (entity.assemblerId > 0)
        {
            ref AssemblerComponent a = ref factorySystem.assemblerPool[entity.assemblerId];
            int[] products = a.recipeExecuteData?.products;
            int[] produced = a.produced;
            for (int k = 0; produced != null && products != null && k < produced.Length; k++)
            {
                if (produced[k] <= 0) continue;
                int item = products[k], count = produced[k], inc = 0;
                player.SendItemToPlayer(ref item, ref count, ref inc, toPackage, bundle);
                produced[k] = count;
            }
        }
        if (entity.labId > 0)
        {
            ref LabComponent lab = ref factorySystem.labPool[entity.labId];
            int[] products = lab.recipeExecuteData?.products;
            int[] produced = lab.produced;
            for (int k = 0; produced != null && products != null && k < produced.Length; k++)
            {
                if (produced[k] <= 0) continue;
                int item = products[k], count = produced[k], inc = 0;
                player.SendItemToPlayer(ref item, ref count, ref inc, toPackage, bundle);
                produced[k] = count;
            }
        }
    }

    // Returns the machine's items to the main player and frees the entity and its components.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveEntityWithComponents(int id)
    {
        if (id <= 0 || id >= entityCursor || entityPool[id].id != id) return;
        ref EntityData entity = ref entityPool[id];
        FactorySystem fs = factorySystem;
        Player player = GameMain.mainPlayer;
        if (entity.assemblerId > 0)
        {
            if (player != null) fs.TakeBackItems_Assembler(player, entity.assemblerId);
            fs.assemblerPool[entity.assemblerId] = default;
        }
        if (entity.labId > 0)
        {
            if (player != null) fs.TakeBackItems_Lab(player, entity.labId);
            fs.labPool[entity.labId] = default;
        }
        if (entity.fractionatorId > 0) fs.fractionatorPool[entity.fractionatorId] = default;
        if (entity.ejectorId > 0) fs.ejectorPool[entity.ejectorId] = default;
        if (entity.siloId > 0) fs.siloPool[entity.siloId] = default;
        if (entity.inserterId > 0) fs.inserterPool[entity.inserterId] = default;
        if (entity.minerId > 0 && fs.minerPool != null) fs.minerPool[entity.minerId] = default;
        entity = default;
        if (id < entitySignPool.Length) entitySignPool[id] = default;
    }

    // Removes a dead enemy and counts the kill for this factory.
    public void KillEnemyFinally(int enemyId, ref CombatStat stat)
    {
        if (enemyId <= 0 || enemyId >= enemyPool.Length || enemyPool[enemyId].id != enemyId) return;
        GameMain.data?.statistics?.kill?.RegisterFactoryKill(index, enemyPool[enemyId].modelIndex);
        enemyPool[enemyId] = default;
    }

    public void InitVeinGroups(int count)
    {
        veinGroups = new VeinGroup[Math.Max(1, count)];
    }

    public int AddVeinGroup(EVeinType type, Vector3 pos)
    {
        int id = veinGroups?.Length ?? 0;
        VeinGroup[] groups = new VeinGroup[id + 1];
        if (veinGroups != null) Array.Copy(veinGroups, groups, id);
        groups[id].type = type;
        groups[id].pos = pos;
        veinGroups = groups;
        return id;
    }

    public int AddVeinData(VeinData vein)
    {
        if (veinCursor >= veinPool.Length)
        {
            Array.Resize(ref veinPool, veinPool.Length * 2);
            Array.Resize(ref veinAnimPool, veinPool.Length);
        }
        int id = veinCursor++;
        vein.id = id;
        veinPool[id] = vein;
        return id;
    }

    public void RecalculateVeinGroup(int group)
    {
        if (veinGroups == null || group <= 0 || group >= veinGroups.Length) return;
        int count = 0;
        long amount = 0;
        for (int i = 1; i < veinCursor; i++)
        {
            if (veinPool[i].id != i || veinPool[i].groupIndex != group) continue;
            count++;
            amount += veinPool[i].amount;
        }
        veinGroups[group].count = count;
        veinGroups[group].amount = amount;
    }

    public void RemoveVeinWithComponents(int id)
    {
        if (id <= 0 || id >= veinCursor || veinPool[id].id != id) return;
        veinPool[id] = default;
        if (id < veinAnimPool.Length) veinAnimPool[id] = default;
    }

    // Exhaustion notices, newest last: (vein type, group, position, last vein of a miner).
    public readonly List<(int type, int group, Vector3 pos, bool wasLast)> veinExhaustedNotices = new List<(int, int, Vector3, bool)>();

    public void NotifyVeinExhausted(int veinType, int group, Vector3 pos, bool wasLast)
        => veinExhaustedNotices.Add((veinType, group, pos, wasLast));
}

public partial class FactorySystem
{
    public PlanetFactory factory;
    public PlanetData planet;
    public AssemblerComponent[] assemblerPool = new AssemblerComponent[8];
    public int assemblerCursor = 1;
    public LabComponent[] labPool = new LabComponent[8];
    public int labCursor = 1;
    public FractionatorComponent[] fractionatorPool = new FractionatorComponent[8];
    public int fractionatorCursor = 1;
    public EjectorComponent[] ejectorPool = new EjectorComponent[8];
    public int ejectorCursor = 1;
    public SiloComponent[] siloPool = new SiloComponent[8];
    public int siloCursor = 1;
    public InserterComponent[] inserterPool = new InserterComponent[8];
    public InserterPose[] inserterPosePool = new InserterPose[8];
    public int inserterCursor = 1;
    public MinerComponent[] minerPool = new MinerComponent[8];
    public int minerCursor = 1;
    // The tech whose matrix costs LabComponent.matrixPoints currently holds.
    public int researchTechId;

    public FactorySystem(PlanetFactory factory)
    {
        this.factory = factory;
        planet = factory?.planet;
    }

    // Research-mode labs work on the history's current tech: matrixPoints is refilled when the tech changes,
    // finished hashes go to its TechState, and once they reach hashNeeded the tech is unlocked and dequeued.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTickLabResearchMode(long time, bool isActive)
    {
        GameHistoryData history = GameMain.history;
        if (history == null) return;
        int techId = history.currentTech;
        if (techId != researchTechId)
        {
            int[] points = LabComponent.matrixPoints;
            Array.Clear(points, 0, points.Length);
            TechProto tech = techId > 0 ? LDB.techs.Select(techId) : null;
            if (tech != null && tech.Items != null && tech.ItemPoints != null)
            {
                for (int j = 0; j < tech.Items.Length && j < tech.ItemPoints.Length; j++)
                {
                    int k = tech.Items[j] - 6001;
                    if (k >= 0 && k < points.Length) points[k] = tech.ItemPoints[j];
                }
            }
            researchTechId = techId;
        }
        if (techId <= 0 || !history.techStates.TryGetValue(techId, out TechState state)) return;
        if (state.unlocked)
        {
            history.DequeueTech();
            return;
        }
        SignData[] signs = factory?.entitySignPool;
        float speed = history.techSpeed;
        int hashes = 0;
        for (int i = 1; i < labCursor; i++)
        {
            ref LabComponent lab = ref labPool[i];
            if (lab.id != i || !lab.researchMode) continue;
            if (lab.techId != techId) lab.SetFunction(true, 0, techId, signs);
            hashes += lab.InternalUpdateResearch(1f, speed, null);
            lab.UpdateNeedsResearch();
        }
        if (hashes == 0) return;
        state.hashUploaded += hashes;
        history.techStates[techId] = state;
        if (state.hashUploaded < state.hashNeeded) return;
        history.UnlockTech(techId);
        history.DequeueTech();
    }

    // Products first, then the inputs still held.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeBackItems_Assembler(Player player, int asmId)
    {
        ref AssemblerComponent a = ref assemblerPool[asmId];
        if (a.id != asmId || a.recipeExecuteData == null) return;
        int[] produced = a.produced;
        for (int k = 0; k < produced.Length; k++)
        {
            if (produced[k] > 0) player.TryAddItemToPackage(a.recipeExecuteData.products[k], produced[k], 0, true, a.entityId, false);
            produced[k] = 0;
        }
        for (int i = 0; i < a.served.Length; i++)
        {
            if (a.served[i] > 0) player.TryAddItemToPackage(a.recipeExecuteData.requires[i], a.served[i], a.incServed[i], true, a.entityId, false);
            a.served[i] = 0;
            a.incServed[i] = 0;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeBackItems_Lab(Player player, int labId)
    {
        ref LabComponent lab = ref labPool[labId];
        if (lab.id != labId) return;
        if (lab.produced != null && lab.recipeExecuteData != null)
        {
            int[] produced = lab.produced;
            for (int k = 0; k < produced.Length; k++)
            {
                if (produced[k] > 0) player.TryAddItemToPackage(lab.recipeExecuteData.products[k], produced[k], 0, true, lab.entityId, false);
                produced[k] = 0;
            }
            for (int i = 0; i < lab.served.Length; i++)
            {
                if (lab.served[i] > 0) player.TryAddItemToPackage(lab.recipeExecuteData.requires[i], lab.served[i], lab.incServed[i], true, lab.entityId, false);
                lab.served[i] = 0;
                lab.incServed[i] = 0;
            }
        }
        if (lab.matrixServed != null)
        {
            for (int k = 0; k < lab.matrixServed.Length; k++)
            {
                if (lab.matrixServed[k] > 0) player.TryAddItemToPackage(6001 + k, lab.matrixServed[k], lab.matrixIncServed[k], true, lab.entityId, false);
                lab.matrixServed[k] = 0;
                lab.matrixIncServed[k] = 0;
            }
        }
    }

    public bool WillMinerLoseAllVeins(int veinId)
    {
        for (int i = 1; i < minerCursor && i < minerPool.Length; i++)
        {
            ref MinerComponent miner = ref minerPool[i];
            if (miner.id != i || miner.veins == null || miner.veinCount <= 0) continue;
            bool others = false, mined = false;
            for (int v = 0; v < miner.veinCount; v++)
            {
                if (miner.veins[v] == veinId) mined = true;
                else others = true;
            }
            if (mined && !others) return true;
        }
        return false;
    }

    public void Export(BinaryWriter w)
    {
        w.Write(inserterCursor);
        for (int i = 1; i < inserterCursor; i++)
        {
            ref InserterComponent ins = ref inserterPool[i];
            w.Write(ins.id); w.Write(ins.entityId); w.Write(ins.pickTarget); w.Write(ins.insertTarget);
            w.Write(ins.pickOffset); w.Write(ins.insertOffset); w.Write(ins.filter); w.Write(ins.stt); w.Write(ins.time);
            w.Write((int)ins.stage); w.Write(ins.itemId); w.Write(ins.itemCount); w.Write(ins.itemInc);
            Vector3 p = inserterPosePool[i].pos2;
            w.Write(p.x); w.Write(p.y); w.Write(p.z);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(BinaryReader r)
    {
        inserterCursor = r.ReadInt32();
        int capacity = Math.Max(8, inserterCursor);
        inserterPool = new InserterComponent[capacity];
        inserterPosePool = new InserterPose[capacity];
        for (int i = 1; i < inserterCursor; i++)
        {
            ref InserterComponent ins = ref inserterPool[i];
            ins.id = r.ReadInt32(); ins.entityId = r.ReadInt32(); ins.pickTarget = r.ReadInt32(); ins.insertTarget = r.ReadInt32();
            ins.pickOffset = r.ReadInt32(); ins.insertOffset = r.ReadInt32(); ins.filter = r.ReadInt32(); ins.stt = r.ReadInt32(); ins.time = r.ReadInt32();
            ins.stage = (EInserterStage)r.ReadInt32(); ins.itemId = r.ReadInt32(); ins.itemCount = r.ReadByte(); ins.itemInc = r.ReadByte();
            inserterPosePool[i].pos2 = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }
    }
}
