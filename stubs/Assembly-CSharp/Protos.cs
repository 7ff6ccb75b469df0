// Stand-in for the game's assembly (Assembly-CSharp): prototypes and the LDB data set (a small
// plain set built in code). Written from the mod's calls only.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

public enum EItemType { Unknown, Resource, Material, Component, Building, Matrix, Turret, Fighter }

public class ProtoSet<T> where T : class
{
    public T[] dataArray;
    private readonly Dictionary<int, T> byId = new Dictionary<int, T>();

    public ProtoSet(T[] data, Func<T, int> id)
    {
        dataArray = data;
        foreach (T proto in data) byId[id(proto)] = proto;
    }

    public T Select(int id) => byId.TryGetValue(id, out T proto) ? proto : null;
}

public partial class PrefabDesc
{
    public int modelIndex;
    // Power
    public bool isPowerGen, windForcedPower, photovoltaic, geothermal, gammaRayReceiver;
    public long genEnergyPerTick;
    public bool isPowerConsumer;
    public long workEnergyPerTick, idleEnergyPerTick;
    // Production
    public bool isAssembler;
    public int assemblerSpeed;
    public ERecipeType assemblerRecipeType;
    public int labAssembleSpeed;
    public bool isEjector, isSilo;
    public int ejectorChargeFrame, ejectorColdFrame, siloChargeFrame, siloColdFrame;
    public EMinerType minerType;
    public int minerPeriod;
    // Logistics
    public int beltSpeed, inserterSTT;
    // Combat
    public bool isTurret, isEnemy, isDFGroundTurret, isDFSpaceTurret, isCraftUnit;
    public float turretMaxAttackRange, turretSpaceAttackRange;
    public int turretROF, turretMuzzleInterval, turretRoundInterval;
    public int enemyMaxEnergy;
    public float craftUnitAttackRange0, craftUnitAttackRange1;
    // Colliders
    public bool hasBuildCollider;
    public ColliderData buildCollider;
    public ColliderData[] buildColliders;
    public ColliderData[] colliders = new ColliderData[0];
}

public partial class ModelProto
{
    public int ID;
    public string name;
    public PrefabDesc prefabDesc;
    public int HpMax;
}

public partial class ItemProto
{
    public int ID, index;
    public string name;
    public EItemType Type;
    public bool IsFluid;
    public long HeatValue;
    public int ModelIndex, ModelCount;
    public int HpMax;
    public PrefabDesc prefabDesc;
    public List<RecipeProto> recipes = new List<RecipeProto>();

    public static int[] kFighterGroundIds = { 5101 };
    public static int[] kFighterSpaceSmallIds = { 5111 };
    public static int[] kFighterSpaceLargeIds = { 5112 };

    public const int PropEnergy = 0, PropDurability = 1;

    // Tooltip values: the building's power (generation for generators) and its model durability.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetPropValue(int index)
    {
        // Only the energy and durability indices are handled, and every other index gives an empty
        // string, whereas the game's item tooltip fills in many more properties.
        switch (index)
        {
            case PropEnergy:
                if (prefabDesc == null) return "";
                long energy = prefabDesc.isPowerGen ? prefabDesc.genEnergyPerTick : prefabDesc.workEnergyPerTick;
                var sb = new StringBuilder(new string(' ', 16));
                StringBuilderUtility.WriteKMGEnergy(sb, 15, energy, false, ' ', ' ');
                return sb.ToString().Trim();
            case PropDurability:
                ModelProto model = LDB.models.Select(ModelIndex);
                if (model == null) return "";
                int hp = model.HpMax;
                return hp.ToString();
        }
        return "";
    }
}

public partial class TechProto
{
    public int ID;
    public string name;
    public bool IsLabTech;
    public int[] Items, ItemPoints;
    public int Level = 1;
    public long HashNeeded;
    public int[] PreTechs, UnlockRecipes, UnlockFunctions;
    public double[] UnlockValues;
}

public static partial class LDB
{
    public static ProtoSet<ItemProto> items;
    public static ProtoSet<RecipeProto> recipes;
    public static ProtoSet<TechProto> techs;
    public static ProtoSet<ModelProto> models;
    public static ProtoSet<VeinProto> veins;
    public static ProtoSet<FleetProto> fleets;
    public static ProtoSet<EnemyProto> enemies;

    static LDB()
    {
        var itemList = new List<ItemProto>();
        var modelList = new List<ModelProto>();
        void Item(int id, string name, EItemType type, PrefabDesc desc = null, int hp = 0, bool fluid = false, long heat = 0)
        {
            var item = new ItemProto { ID = id, index = itemList.Count, HpMax = hp, name = name, Type = type, IsFluid = fluid, HeatValue = heat, prefabDesc = desc };
            if (desc != null)
            {
                var model = new ModelProto { ID = modelList.Count + 1, name = name, prefabDesc = desc, HpMax = hp };
                modelList.Add(model);
                desc.modelIndex = item.ModelIndex = model.ID;
                item.ModelCount = 1;
            }
            itemList.Add(item);
        }
        Item(1000, "Water", EItemType.Resource, fluid: true);
        for (int i = 1; i <= 5; i++) Item(1000 + i, "Ore " + i, EItemType.Resource);
        Item(1006, "Fuel Ore", EItemType.Resource, heat: 2_000_000);
        Item(1007, "Crude Oil", EItemType.Resource, fluid: true, heat: 4_000_000);
        Item(1014, "Crystal Ore", EItemType.Resource);
        Item(1801, "Photon", EItemType.Material, heat: 1_000_000);
        Item(1802, "Particle", EItemType.Component);
        Item(2001, "Belt", EItemType.Building, new PrefabDesc { beltSpeed = 1 }, 150);
        Item(2011, "Inserter", EItemType.Building, new PrefabDesc { inserterSTT = 30000, isPowerConsumer = true, workEnergyPerTick = 300, idleEnergyPerTick = 10 }, 150);
        Item(2203, "Wind Turbine", EItemType.Building, new PrefabDesc { isPowerGen = true, windForcedPower = true, genEnergyPerTick = 5000 }, 300);
        Item(2204, "Thermal Plant", EItemType.Building, new PrefabDesc { isPowerGen = true, genEnergyPerTick = 36000 }, 500);
        Item(2205, "Solar Panel", EItemType.Building, new PrefabDesc { isPowerGen = true, photovoltaic = true, genEnergyPerTick = 6000 }, 200);
        Item(2208, "Ray Receiver", EItemType.Building, new PrefabDesc { isPowerGen = true, gammaRayReceiver = true, genEnergyPerTick = 250000 }, 500);
        Item(2301, "Mining Machine", EItemType.Building, new PrefabDesc { minerType = EMinerType.Vein, minerPeriod = 600000, isPowerConsumer = true, workEnergyPerTick = 7000, idleEnergyPerTick = 400 }, 300);
        Item(2303, "Assembler", EItemType.Building, new PrefabDesc { isAssembler = true, assemblerSpeed = 10000, isPowerConsumer = true, workEnergyPerTick = 4500, idleEnergyPerTick = 200 }, 300);
        Item(2306, "Water Pump", EItemType.Building, new PrefabDesc { minerType = EMinerType.Water, minerPeriod = 1200000, isPowerConsumer = true, workEnergyPerTick = 5000, idleEnergyPerTick = 200 }, 300);
        Item(2307, "Oil Extractor", EItemType.Building, new PrefabDesc { minerType = EMinerType.Oil, minerPeriod = 600000, isPowerConsumer = true, workEnergyPerTick = 14000, idleEnergyPerTick = 400 }, 300);
        Item(2310, "Particle Collider", EItemType.Building, new PrefabDesc { isAssembler = true, assemblerSpeed = 10000, assemblerRecipeType = ERecipeType.Particle, isPowerConsumer = true, workEnergyPerTick = 200000, idleEnergyPerTick = 2000 }, 500);
        Item(2311, "Sail Ejector", EItemType.Building, new PrefabDesc { isEjector = true, ejectorChargeFrame = 40, ejectorColdFrame = 20, isPowerConsumer = true, workEnergyPerTick = 20000, idleEnergyPerTick = 500 }, 500);
        Item(2312, "Rocket Silo", EItemType.Building, new PrefabDesc { isSilo = true, siloChargeFrame = 120, siloColdFrame = 60, isPowerConsumer = true, workEnergyPerTick = 300000, idleEnergyPerTick = 5000 }, 1000);
        Item(2901, "Lab", EItemType.Building, new PrefabDesc { labAssembleSpeed = 10000, isPowerConsumer = true, workEnergyPerTick = 8000, idleEnergyPerTick = 200 }, 300);
        Item(3001, "Gun Turret", EItemType.Turret, new PrefabDesc { isTurret = true, turretMaxAttackRange = 60f, turretROF = 10, turretMuzzleInterval = 6, turretRoundInterval = 30 }, 4000);
        Item(5101, "Ground Fighter", EItemType.Fighter, new PrefabDesc { isCraftUnit = true, craftUnitAttackRange0 = 30f, craftUnitAttackRange1 = 60f }, 500);
        Item(5111, "Space Fighter", EItemType.Fighter, new PrefabDesc { isCraftUnit = true, craftUnitAttackRange0 = 400f, craftUnitAttackRange1 = 800f }, 1000);
        Item(5112, "Space Frigate", EItemType.Fighter, new PrefabDesc { isCraftUnit = true, craftUnitAttackRange0 = 800f, craftUnitAttackRange1 = 1600f }, 8000);
        for (int i = 1; i <= 6; i++) Item(6000 + i, "Matrix " + i, EItemType.Matrix);
        Item(1601, "Magazine", EItemType.Component);

        var veinList = new List<VeinProto>();
        int[] mined = { 1001, 1002, 1003, 1004, 1005, 1006, 1007, 1014 };
        for (int i = 0; i < mined.Length; i++)
        {
            var desc = new PrefabDesc { colliders = new[] { new ColliderData { radius = 1.5f } } };
            var model = new ModelProto { ID = modelList.Count + 1, name = "Vein " + (i + 1), prefabDesc = desc };
            modelList.Add(model);
            veinList.Add(new VeinProto { ID = i + 1, name = "Vein " + (i + 1), description = "Yields item " + mined[i], MiningItem = mined[i], ModelIndex = model.ID, ModelCount = 1, prefabDesc = desc });
        }

        var enemyList = new List<EnemyProto>();
        foreach (var (id, hp) in new[] { (1, 1000), (2, 12000) })
        {
            var desc = new PrefabDesc { isEnemy = true, enemyMaxEnergy = hp };
            var model = new ModelProto { ID = modelList.Count + 1, name = "Enemy " + id, prefabDesc = desc, HpMax = hp };
            modelList.Add(model);
            enemyList.Add(new EnemyProto { ID = id, ModelIndex = model.ID, ModelCount = 1 });
        }

        var fleetList = new List<FleetProto>
        {
            new FleetProto { ID = 1, prefabDesc = new PrefabDesc { isCraftUnit = true, craftUnitAttackRange0 = 40f, craftUnitAttackRange1 = 80f } },
            new FleetProto { ID = 2, prefabDesc = new PrefabDesc { isCraftUnit = true, craftUnitAttackRange0 = 600f, craftUnitAttackRange1 = 1200f } }
        };

        var recipeList = new List<RecipeProto>();
        void Recipe(int id, ERecipeType type, int[] inputs, int[] inputCounts, int result, int time)
        {
            recipeList.Add(new RecipeProto { ID = id, Type = type, Items = inputs, ItemCounts = inputCounts, Results = new[] { result }, ResultCounts = new[] { 1 }, TimeSpend = time });
        }
        for (int i = 1; i <= 6; i++) Recipe(i, ERecipeType.Research, new[] { 1000 + i }, new[] { 2 }, 6000 + i, 180 * i);
        Recipe(7, ERecipeType.Particle, new[] { 1801 }, new[] { 2 }, 1802, 120);
        Recipe(8, ERecipeType.Fractionate, new[] { 1000 }, new[] { 100 }, 1001, 60);
        Recipe(9, ERecipeType.Fractionate, new[] { 1007 }, new[] { 10 }, 1006, 60);

        var techList = new List<TechProto>();
        void Tech(int id, string name, int[] pre, int[] matrices, int[] points, int[] recipes, int[] functions, double[] values)
        {
            techList.Add(new TechProto { ID = id, name = name, IsLabTech = true, HashNeeded = id == 1 ? 60 : 120, PreTechs = pre, Items = matrices, ItemPoints = points, UnlockRecipes = recipes, UnlockFunctions = functions, UnlockValues = values });
        }
        Tech(1, "Matrix Research", new int[0], new[] { 6001 }, new[] { 10 }, new[] { 2, 3, 4, 5, 6 }, new int[0], new double[0]);
        Tech(2, "Kinetic Weapons", new[] { 1 }, new[] { 6001, 6002 }, new[] { 10, 10 }, new int[0], new[] { 61 }, new[] { 0.1 });
        Tech(3, "Energy Weapons", new[] { 1 }, new[] { 6001, 6002 }, new[] { 10, 10 }, new int[0], new[] { 62 }, new[] { 0.1 });
        Tech(4, "Drone Engines", new[] { 1 }, new[] { 6001, 6003 }, new[] { 10, 10 }, new int[0], new[] { 67, 71 }, new[] { 0.1, 0.1 });
        Tech(5, "Mecha Mobility", new[] { 1 }, new[] { 6001 }, new[] { 20 }, new int[0], new[] { 3 }, new[] { 1.0 });
        Tech(6, "Particle Physics", new[] { 1 }, new[] { 6002, 6003 }, new[] { 10, 10 }, new[] { 7 }, new[] { 82 }, new[] { 10.0 });

        items = new ProtoSet<ItemProto>(itemList.ToArray(), p => p.ID);
        models = new ProtoSet<ModelProto>(modelList.ToArray(), p => p.ID);
        veins = new ProtoSet<VeinProto>(veinList.ToArray(), p => p.ID);
        enemies = new ProtoSet<EnemyProto>(enemyList.ToArray(), p => p.ID);
        fleets = new ProtoSet<FleetProto>(fleetList.ToArray(), p => p.ID);
        recipes = new ProtoSet<RecipeProto>(recipeList.ToArray(), p => p.ID);
        RecipeProto.fractionatorRecipes = recipeList.FindAll(r => r.Type == ERecipeType.Fractionate).ToArray();
        techs = new ProtoSet<TechProto>(techList.ToArray(), p => p.ID);
        foreach (RecipeProto recipe in recipeList)
            foreach (int result in recipe.Results) items.Select(result)?.recipes.Add(recipe);
    }
}
