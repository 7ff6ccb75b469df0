// Stand-in for the game's assembly (Assembly-CSharp): world — game data, galaxy, power, Dyson sphere,
// research history, save files. Written from the mod's calls only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Models a one-star, one-planet world with power, a Dyson sphere, research and save files.
/// GameData.GameTick first runs the hives' decision step, then each sphere's tick, then each
/// factory's power tick. The sphere tick resets the energy already granted, so ray receivers then
/// request energy from that tick's fresh output. In the power tick, generator capacity and
/// discharging exchangers serve consumers first and then charging exchangers; generators and
/// exchangers are then scaled to the share actually drawn. Research state lives in GameHistoryData,
/// and a tech bought out is paid from the main player's package. GameSave writes a binary file in a
/// fixed field order; loading reads the fields back in that order, rebuilds the world through
/// GameData.NewGame and installs it with GameMain.SetCurrent.
/// </summary>
public enum EPlanetType { None, Solid, Ocean, Gas }

// ---------------------------------------------------------------- power

public partial struct PowerGeneratorComponent
{
    public int id, entityId;
    public bool wind, photovoltaic, geothermal, gamma;
    public long genEnergyPerTick;
    public long capacityCurrentTick, generateCurrentTick;
    public float currentStrength;
    // Fuel generators: the loaded stack, the energy left in the unit being burnt and the yield bonus
    // that EnergyCap_Fuel derives from the stack's proliferator level.
    public int fuelId;
    public short fuelCount, fuelInc;
    public long fuelEnergy;
    public double fuelYield;
    public float gthStrength;
    // Ray receivers: lens points, warm-up and, in photon mode, the product item and its heat.
    public int catalystPoint, catalystIncPoint;
    public float warmup;
    public int productId;
    public float productCount;
    public long productHeat;
    public int insertTarget;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public long EnergyCap_Fuel()
    {
        int level = fuelCount > 0 ? Math.Min(10, fuelInc / fuelCount) : 0;
        fuelYield = 1.0 + Cargo.incTableMilli[level];
        double speed = 1.0 + Cargo.accTableMilli[level];
        capacityCurrentTick = fuelCount > 0 || fuelEnergy > 0 ? (long)(genEnergyPerTick * speed) : 0;
        return capacityCurrentTick;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenEnergyByFuel(long energy)
    {
        currentStrength = genEnergyPerTick > 0 ? (float)((double)energy / genEnergyPerTick) : 0f;
        while (fuelEnergy < energy && fuelCount > 0)
        {
            int inc = fuelInc / fuelCount;
            fuelInc -= (short)inc;
            fuelCount--;
            ItemProto fuel = LDB.items.Select(fuelId);
            fuelEnergy += (long)((fuel != null ? fuel.HeatValue : 0) * (fuelYield > 0 ? fuelYield : 1.0));
        }
        fuelEnergy = Math.Max(0, fuelEnergy - energy);
        if (fuelCount == 0 && fuelEnergy == 0) fuelId = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public long EnergyCap_Wind(float windStrength)
    {
        capacityCurrentTick = (long)(windStrength * genEnergyPerTick);
        return capacityCurrentTick;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public long EnergyCap_PV(float luminosity)
    {
        capacityCurrentTick = (long)(luminosity * genEnergyPerTick);
        return capacityCurrentTick;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public long EnergyCap_GTH()
    {
        capacityCurrentTick = (long)(gthStrength * genEnergyPerTick);
        return capacityCurrentTick;
    }

    // Energy a receiver asks of its star's sphere: full output, doubled by a lens.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public long RequiresCurrent_Gamma()
    {
        int level = catalystPoint > 0 ? Math.Min(10, catalystIncPoint / catalystPoint) : 0;
        double lens = catalystPoint > 0 ? 2.0 * (1.0 + Cargo.incTableMilli[level]) : 1.0;
        return (long)(genEnergyPerTick * lens);
    }

    // Grid output the receiver can give now, limited by its warm-up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public long MaxOutputCurrent_Gamma()
    {
        int level = catalystPoint > 0 ? Math.Min(10, catalystIncPoint / catalystPoint) : 0;
        double lens = catalystPoint > 0 ? 2.0 * (1.0 + Cargo.incTableMilli[level]) : 1.0;
        return productId > 0 ? 0 : (long)(genEnergyPerTick * lens * warmup);
    }

    // Power mode: the capacity this tick from the energy the sphere granted.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public long EnergyCap_Gamma_Req(long received)
    {
        warmup = received > 0 ? Math.Min(1f, warmup + 0.01f) : Math.Max(0f, warmup - 0.01f);
        int level = catalystPoint > 0 ? Math.Min(10, catalystIncPoint / catalystPoint) : 0;
        double lens = catalystPoint > 0 ? 2.0 * (1.0 + Cargo.incTableMilli[level]) : 1.0;
        capacityCurrentTick = Math.Min(received, (long)(genEnergyPerTick * lens * warmup));
        return capacityCurrentTick;
    }

    // Photon mode: the granted energy becomes product items, handed to insertTarget on key frames.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick_Gamma(long energy, bool keyFrame, int[] productRegister, PlanetFactory factory)
    {
        warmup = energy > 0 ? Math.Min(1f, warmup + 0.01f) : Math.Max(0f, warmup - 0.01f);
        if (productId <= 0) return;
        double made = energy * warmup / (double)productHeat;
        if (!(made > 0) || double.IsInfinity(made)) return;
        productCount += (float)made;
        if (keyFrame && insertTarget > 0 && productCount >= 1f)
        {
            int count = factory.InsertInto(insertTarget, 0, productId, (byte)Math.Min(4f, productCount), 0, out byte remainInc);
            if (count > 0)
            {
                productCount -= count;
                if (productRegister != null) productRegister[productId] += count;
            }
        }
    }
}

public partial struct PowerExchangerComponent
{
    public int id;
    // 1 charges empty accumulators from surplus power, -1 discharges full ones into the grid.
    public int state;
    public short emptyCount, fullCount, emptyInc, fullInc;
    public long energyPerTick, maxPoolEnergy, currPoolEnergy, currEnergyPerTick;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public long CalculateActualEnergyPerTick(bool isOutput)
    {
        int level = fullCount > 0 ? Math.Min(10, fullInc / fullCount) : 0;
        currEnergyPerTick = isOutput ? (long)(energyPerTick * (1.0 + Cargo.incTableMilli[level])) : energyPerTick;
        return currEnergyPerTick;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InputUpdate(long energy)
    {
        currPoolEnergy += energy;
        if (currPoolEnergy < maxPoolEnergy || emptyCount <= 0) return;
        short inc = (short)(emptyInc / emptyCount);
        fullInc += inc;
        fullCount++;
        emptyInc -= inc;
        emptyCount--;
        currPoolEnergy -= maxPoolEnergy;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public long OutputUpdate(long energy)
    {
        if (currPoolEnergy < energy && fullCount > 0)
        {
            short inc = (short)(fullInc / fullCount);
            emptyInc += inc;
            emptyCount++;
            fullInc -= inc;
            fullCount--;
            currPoolEnergy += maxPoolEnergy;
        }
        long given = Math.Min(energy, currPoolEnergy);
        currPoolEnergy -= given;
        return given;
    }
}

public partial class PowerSystem
{
    public PlanetFactory factory;
    public PlanetData planet;
    public PowerGeneratorComponent[] genPool = new PowerGeneratorComponent[16];
    public int genCursor = 1;
    public PowerConsumerComponent[] consumerPool = new PowerConsumerComponent[16];
    public int consumerCursor = 1;
    public PowerExchangerComponent[] excPool = new PowerExchangerComponent[8];
    public int excCursor = 1;
    // Results of the last tick.
    public long nominalGeneration, energyRequired;

    public PowerSystem(PlanetFactory factory)
    {
        this.factory = factory;
        planet = factory?.planet;
    }

    public int NewGeneratorComponent(int entityId, PrefabDesc desc)
    {
        if (genCursor >= genPool.Length) Array.Resize(ref genPool, genPool.Length * 2);
        int id = genCursor++;
        genPool[id] = new PowerGeneratorComponent
        {
            id = id, entityId = entityId, genEnergyPerTick = desc.genEnergyPerTick, gamma = desc.gammaRayReceiver,
            wind = desc.windForcedPower, photovoltaic = desc.photovoltaic, geothermal = desc.geothermal,
            gthStrength = desc.geothermal ? 1f : 0f
        };
        return id;
    }

    public int NewConsumerComponent(int entityId, long workEnergyPerTick, long idleEnergyPerTick)
    {
        if (consumerCursor >= consumerPool.Length) Array.Resize(ref consumerPool, consumerPool.Length * 2);
        int id = consumerCursor++;
        consumerPool[id] = new PowerConsumerComponent { id = id, entityId = entityId, workEnergyPerTick = workEnergyPerTick, idleEnergyPerTick = idleEnergyPerTick };
        return id;
    }

    // Sums what the generators can give, serves the consumers first, charges or discharges the
    // exchangers with what is left over or missing, then burns fuel for the share actually drawn.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick(long time)
    {
        // All generators, consumers and exchangers of the planet are balanced here as one pool.
        // The game's PowerSystem keeps separate power networks and balances each network on its
        // own.
        PlanetData planet = factory != null && factory.planet != null ? factory.planet : this.planet;
        float wind = planet != null ? planet.windStrength : 0f;
        float light = planet != null ? planet.luminosity : 0f;
        DysonSphere sphere = planet?.star != null && GameMain.data?.dysonSpheres != null && planet.star.index < GameMain.data.dysonSpheres.Length
            ? GameMain.data.dysonSpheres[planet.star.index] : null;
        int[] productRegister = GameMain.data?.statistics?.production?.RegisterOf(factory);
        long demand = 0;
        for (int i = 1; i < consumerCursor; i++)
            if (consumerPool[i].id == i) demand += consumerPool[i].requiredEnergy;
        long chargeDemand = 0, dischargeCap = 0;
        for (int i = 1; i < excCursor; i++)
        {
            ref PowerExchangerComponent exchanger = ref excPool[i];
            if (exchanger.id != i) continue;
            if (exchanger.state > 0 && exchanger.emptyCount > 0) chargeDemand += exchanger.CalculateActualEnergyPerTick(false);
            else if (exchanger.state < 0 && (exchanger.fullCount > 0 || exchanger.currPoolEnergy > 0)) dischargeCap += exchanger.CalculateActualEnergyPerTick(true);
            else exchanger.currEnergyPerTick = 0;
        }
        long nominal = 0, generation = 0;
        int count = genCursor;
        for (int i = 1; i < count; i++)
        {
            ref PowerGeneratorComponent generator = ref genPool[i];
            if (generator.id != i) continue;
            nominal += generator.genEnergyPerTick;
            long cap;
            if (generator.wind) cap = generator.EnergyCap_Wind(wind);
            else if (generator.photovoltaic) cap = generator.EnergyCap_PV(light);
            else if (generator.geothermal) cap = generator.EnergyCap_GTH();
            else if (generator.gamma)
            {
                long granted = sphere != null ? sphere.RequestEnergy(generator.RequiresCurrent_Gamma()) : 0;
                if (generator.productId > 0) { generator.GameTick_Gamma(granted, time % 10 == 0, productRegister, factory); cap = 0; }
                else cap = generator.EnergyCap_Gamma_Req(granted);
            }
            else cap = generator.EnergyCap_Fuel();
            generator.capacityCurrentTick = cap;
            generation += cap;
        }
        long supply = generation + dischargeCap;
        long toConsumers = Math.Min(demand, supply);
        long toCharge = Math.Min(chargeDemand, supply - toConsumers);
        long used = toConsumers + toCharge;
        long fromGenerators = Math.Min(used, generation);
        long fromExchangers = used - fromGenerators;
        double genRatio = generation > 0 ? (double)fromGenerators / generation : 0.0;
        double chargeRatio = chargeDemand > 0 ? (double)toCharge / chargeDemand : 0.0;
        double dischargeRatio = dischargeCap > 0 ? (double)fromExchangers / dischargeCap : 0.0;
        for (int i = 1; i < count; i++)
        {
            ref PowerGeneratorComponent generator = ref genPool[i];
            if (generator.id != i) continue;
            generator.generateCurrentTick = (long)(generator.capacityCurrentTick * genRatio);
            if (!generator.wind && !generator.photovoltaic && !generator.geothermal && !generator.gamma)
                generator.GenEnergyByFuel(generator.generateCurrentTick);
        }
        for (int i = 1; i < excCursor; i++)
        {
            ref PowerExchangerComponent exchanger = ref excPool[i];
            if (exchanger.id != i || exchanger.currEnergyPerTick <= 0) continue;
            if (exchanger.state > 0) exchanger.InputUpdate((long)(exchanger.currEnergyPerTick * chargeRatio));
            else if (exchanger.state < 0) exchanger.OutputUpdate((long)(exchanger.currEnergyPerTick * dischargeRatio));
        }
        nominalGeneration = nominal;
        energyRequired = demand + chargeDemand;
    }
}

// ---------------------------------------------------------------- stars, planets, spheres

public partial class GalaxyData
{
    public int seed;
    public StarData[] stars;
    public int starCount;
}

public partial class StarData
{
    public int id, index;
    public string name;
    public GalaxyData galaxy;
    public float luminosity = 1f;
    public PlanetData[] planets;

    // The luminosity a Dyson sphere works with: luminosity^0.33, rounded to three decimals.
    public float dysonLumino => (float)Math.Round((float)Math.Pow(luminosity, 0.33) * 1000f) / 1000f;
}

public partial class PlanetData
{
    public int id, index;
    public string name;
    public StarData star;
    public EPlanetType type;
    public float radius = 200f, realRadius = 200f;
    public float waterHeight;
    public int waterItemId;
    public float windStrength = 1f, luminosity = 1f;
    public PlanetFactory factory;
    public bool factoryLoaded;
    public PlanetRawData data;
    public PlanetPhysics physics;
    public FactoryModel factoryModel;
    public PlanetAuxData aux;
    public VeinGroup[] runtimeVeinGroups;
}

// Terrain of a planet: a smooth sphere of the given height.
public partial class PlanetRawData
{
    public float height;
    /// <summary>
    /// The direction argument is ignored. The game's version reads the planet's terrain height data
    /// for that direction.
    /// </summary>
    public float QueryModifiedHeight(Vector3 direction) => height;
}

public partial class PlanetPhysics
{
    public readonly List<ColliderData> colliders = new List<ColliderData>();
    public bool colliderDirty;

    public int AddColliderData(ColliderData collider)
    {
        colliders.Add(collider);
        colliderDirty = true;
        return colliders.Count;
    }

    public void SetPlanetPhysicsColliderDirty() => colliderDirty = true;
}

// Rendering side of a loaded factory; the stand-in draws nothing.
public partial class FactoryModel
{
    public void CheckVeinAnimBuffer() { }
}

public partial class DysonSphere
{
    public GameData gameData;
    public StarData starData;
    public DysonSwarm swarm;
    public long energyGenPerSail, energyGenPerNode, energyGenPerFrame, energyGenPerShell;
    public int nodeCount, frameCount, shellCount;
    public bool needRecalculatePower;
    // Structure output, recomputed when needRecalculatePower is set; the swarm is counted each tick.
    public long energyGenStructure;
    public long energyGenOriginalCurrentTick, energyGenCurrentTick, energyReqCurrentTick;
    // Energy the dark fog hives drew from this star in the current tick.
    public long energyDFHivesTaken;

    public long energyGenCurrentTick_Swarm => swarm != null ? swarm.sailCount * energyGenPerSail : 0;

    public double energyDFHivesDebuffCoef
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => energyGenOriginalCurrentTick > 0 ? Math.Max(0.0, 1.0 - (double)energyDFHivesTaken / energyGenOriginalCurrentTick) : 1.0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(GameData data, StarData star)
    {
        gameData = data;
        starData = star;
        float lumino = star.dysonLumino;
        energyGenPerSail = (long)(400 * lumino);
        energyGenPerNode = (long)(1500 * lumino);
        energyGenPerFrame = (long)(40 * lumino);
        energyGenPerShell = (long)(10 * lumino);
        swarm = new DysonSwarm { sphere = this, starData = star };
        needRecalculatePower = true;
    }

    public void GameTick(long time)
    {
        if (needRecalculatePower)
        {
            energyGenStructure = nodeCount * energyGenPerNode + frameCount * energyGenPerFrame + shellCount * energyGenPerShell;
            needRecalculatePower = false;
        }
        energyGenOriginalCurrentTick = energyGenStructure + energyGenCurrentTick_Swarm;
        energyGenCurrentTick = (long)(energyGenOriginalCurrentTick * energyDFHivesDebuffCoef);
        energyDFHivesTaken = 0;
        energyReqCurrentTick = 0;
    }

    // Grants a receiver what is still free of this tick's output.
    public long RequestEnergy(long request)
    {
        long granted = Math.Max(0, Math.Min(request, energyGenCurrentTick - energyReqCurrentTick));
        energyReqCurrentTick += granted;
        return granted;
    }
}

public partial struct SailBullet
{
    public int id;
    public int orbitId;
}

public partial class DysonSwarm
{
    public DysonSphere sphere;
    public StarData starData;
    public SailBullet[] bulletPool = new SailBullet[32];
    public int bulletCursor = 1;
    public int sailCount;
    public int[] sailCountByOrbit = new int[21];

    public void RemoveSailsByOrbit(int orbitId)
    {
        if (orbitId < 0 || orbitId >= sailCountByOrbit.Length) return;
        sailCount -= sailCountByOrbit[orbitId];
        sailCountByOrbit[orbitId] = 0;
        for (int i = 1; i < bulletCursor; i++)
            if (bulletPool[i].id == i && bulletPool[i].orbitId == orbitId) bulletPool[i] = default;
    }
}

// ---------------------------------------------------------------- game data

public partial class GameDesc
{
    public int galaxySeed;
    public DateTime creationTime;
    public float resourceMultiplier = 1f;
    public bool isInfiniteResource => resourceMultiplier >= 100f;
}

public partial class GameStatData
{
    public ProductionStatistics production;
    public KillStatistics kill;
}

public partial class ProductionStatistics
{
    public FactoryProductionStat[] factoryStatPool;

    public int[] RegisterOf(PlanetFactory factory) =>
        factory != null && factoryStatPool != null && (uint)factory.index < (uint)factoryStatPool.Length ? factoryStatPool[factory.index]?.productRegister : null;
}

public partial class FactoryProductionStat
{
    public int[] productRegister = new int[12000];
    public int[] consumeRegister = new int[12000];
}

public partial class GamePreferences
{
    public int mineralExhaustionAlertMode;
}

public partial class GameData
{
    public string gameName;
    public GameDesc gameDesc;
    public GalaxyData galaxy;
    public GameHistoryData history;
    public GameStatData statistics;
    public PlanetFactory[] factories;
    public int factoryCount;
    public DysonSphere[] dysonSpheres;
    public PlanetData localPlanet;
    public Player mainPlayer;
    public SpaceSector spaceSector;

    // A new game: one star with one solid planet, its factory and power system, the research
    // history and the main player with mecha and package.
    public static GameData NewGame(GameDesc desc)
    {
        // The game generates a galaxy of many stars from the seed. Here galaxySeed only names the
        // game and the galaxy, and one star with one planet is built.
        var data = new GameData { gameDesc = desc, gameName = "Game " + desc.galaxySeed };
        var star = new StarData { id = 1, index = 0, name = "Star 1", luminosity = 1f };
        var planet = new PlanetData
        {
            id = star.id * 100 + 1, index = 0, name = "Planet 1", star = star, type = EPlanetType.Solid,
            waterItemId = 1000, data = new PlanetRawData { height = 200.2f }, physics = new PlanetPhysics(),
            factoryModel = new FactoryModel(), runtimeVeinGroups = new VeinGroup[0]
        };
        star.planets = new[] { planet };
        data.galaxy = new GalaxyData { seed = desc.galaxySeed, stars = new[] { star }, starCount = 1 };
        star.galaxy = data.galaxy;
        planet.aux = new PlanetAuxData(planet);
        data.history = new GameHistoryData();
        data.dysonSpheres = new DysonSphere[data.galaxy.starCount];
        data.dysonSpheres[0] = new DysonSphere();
        data.dysonSpheres[0].Init(data, star);
        var factory = new PlanetFactory();
        factory.planet = planet;
        factory.gameData = data;
        factory.index = 0;
        factory.planetId = planet.id;
        factory.powerSystem = new PowerSystem(factory);
        if (factory.factorySystem != null) factory.factorySystem.planet = planet;
        if (factory.cargoTraffic == null) factory.cargoTraffic = new CargoTraffic { factory = factory };
        if (factory.transport == null) factory.transport = new PlanetTransport { factory = factory };
        planet.factory = factory;
        planet.factoryLoaded = true;
        data.factories = new PlanetFactory[8];
        data.factories[0] = factory;
        data.factoryCount = 1;
        data.localPlanet = planet;
        data.statistics = new GameStatData
        {
            production = new ProductionStatistics { factoryStatPool = new[] { new FactoryProductionStat() } },
            kill = new KillStatistics()
        };
        var player = new Player();
        if (player.mecha == null) player.mecha = new Mecha();
        player.mecha.player = player;
        if (player.package == null) player.package = new StorageComponent();
        if (player.package.grids == null)
        {
            player.package.size = 80;
            player.package.grids = new StorageComponent.GRID[80];
        }
        player.mecha.groundCombatModule.Setup(CombatModuleComponent.LaunchSlots, data);
        player.mecha.spaceCombatModule.Setup(CombatModuleComponent.LaunchSlots, data);
        data.mainPlayer = player;
        // One skill system for the sector and every planet: combat stats, projectiles and damage.
        var skills = new SkillSystem { history = data.history, astroFactories = new PlanetFactory[planet.id + 1] };
        data.spaceSector = new SpaceSector { skillSystem = skills };
        skills.sector = data.spaceSector;
        skills.astroFactories[planet.id] = factory;
        factory.skillSystem = skills;
        factory.enemySystem = new EnemyGroundSystem();
        return data;
    }

    public void GameTick(long time)
    {
        if (spaceSector != null)
            foreach (EnemyDFHiveSystem hive in spaceSector.dfHivesByAstro) hive?.DecisionAI();
        if (dysonSpheres != null)
            foreach (DysonSphere sphere in dysonSpheres) sphere?.GameTick(time);
        for (int i = 0; i < factoryCount; i++) factories[i]?.powerSystem?.GameTick(time);
    }
}

public static partial class GameMain
{
    public static GameData data;
    public static Player mainPlayer;
    public static GameHistoryData history;
    public static GalaxyData galaxy;
    public static StarData localStar;
    public static PlanetData localPlanet;
    public static GPUInstancingManager gpuiManager;
    public static GamePreferences preferences = new GamePreferences();
    public static bool isRunning, isLoading, isPaused;
    public static long gameTick;
    public static double gameTime;

    public static GameData StartNewGame(GameDesc desc)
    {
        SetCurrent(GameData.NewGame(desc), 0);
        return data;
    }

    internal static void SetCurrent(GameData game, long tick)
    {
        data = game;
        mainPlayer = game.mainPlayer;
        history = game.history;
        galaxy = game.galaxy;
        localPlanet = game.localPlanet;
        localStar = game.localPlanet?.star;
        gpuiManager = new GPUInstancingManager { activeFactory = game.localPlanet?.factory };
        gameTick = tick;
        gameTime = tick / 60.0;
        isLoading = false;
        isPaused = false;
        isRunning = true;
    }
}

public static partial class DSPGame
{
    public static bool IsMenuDemo;
}

public partial class Configs
{
    public static Configs builtin;
    public UIButtonTip uiButtonTipPrefab;
}

// ---------------------------------------------------------------- research

public partial struct TechState
{
    public bool unlocked;
    public int curLevel;
    public long hashUploaded, hashNeeded;
}

public partial class GameHistoryData
{
    public int techSpeed = 1;
    public float miningSpeedScale = 1f, miningCostRate = 1f;
    public float kineticDamageScale = 1f, energyDamageScale = 1f, blastDamageScale = 1f, magneticDamageScale = 1f;
    public float combatDroneDamageRatio = 1f, combatDroneROFRatio = 1f, combatDroneDurabilityRatio = 1f;
    public float combatShipDamageRatio = 1f, combatShipROFRatio = 1f, combatShipDurabilityRatio = 1f;
    public float enemyDropScale = 1f, globalHPScale = 1f, globalHpEnhancement;
    public int[] techQueue = new int[8];
    public Dictionary<int, TechState> techStates = new Dictionary<int, TechState>();
    public HashSet<int> recipeUnlocked = new HashSet<int>();

    public GameHistoryData()
    {
        var byTech = new HashSet<int>();
        foreach (TechProto tech in LDB.techs.dataArray)
        {
            techStates[tech.ID] = new TechState { unlocked = false, curLevel = tech.Level, hashNeeded = tech.HashNeeded };
            if (tech.UnlockRecipes != null) byTech.UnionWith(tech.UnlockRecipes);
        }
        foreach (RecipeProto recipe in LDB.recipes.dataArray)
            if (!byTech.Contains(recipe.ID)) recipeUnlocked.Add(recipe.ID);
    }

    public int currentTech => techQueue != null && techQueue.Length > 0 ? techQueue[0] : 0;

    public bool RecipeUnlocked(int recipeId) => recipeUnlocked.Contains(recipeId);

    public bool TechUnlocked(int techId) => techStates.TryGetValue(techId, out TechState state) && state.unlocked;

    public bool PreTechUnlocked(int techId)
    {
        TechProto tech = LDB.techs.Select(techId);
        if (tech == null) return false;
        if (tech.PreTechs != null)
            foreach (int pre in tech.PreTechs)
                if (!TechUnlocked(pre)) return false;
        return true;
    }

    public void DequeueTech() => RemoveTechInQueue(0);

    public void RemoveTechInQueue(int index)
    {
        if (index < 0 || index >= techQueue.Length) return;
        Array.Copy(techQueue, index + 1, techQueue, index, techQueue.Length - index - 1);
        techQueue[techQueue.Length - 1] = 0;
    }

    // Unlocks a tech: its recipes, then each unlock function with its value.
    public void UnlockTech(int techId)
    {
        TechProto tech = LDB.techs.Select(techId);
        if (tech == null || TechUnlocked(techId)) return;
        techStates.TryGetValue(techId, out TechState state);
        state.unlocked = true;
        techStates[techId] = state;
        if (tech.UnlockRecipes != null)
            foreach (int recipe in tech.UnlockRecipes) recipeUnlocked.Add(recipe);
        if (tech.UnlockFunctions != null)
            for (int i = 0; i < tech.UnlockFunctions.Length && i < tech.UnlockValues.Length; i++)
                UnlockTechFunction(tech.UnlockFunctions[i], tech.UnlockValues[i], state.curLevel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnlockTechFunction(int func, double value, int level)
    {
        Mecha mecha = GameMain.mainPlayer?.mecha;
        switch (func)
        {
            // Any function code not listed below does nothing in this stub. The game's version
            // handles many more unlock functions.
            case 3: if (mecha != null) mecha.walkSpeed += (float)value; break;
            case 6: if (mecha != null) mecha.coreEnergyCap += value; break;
            case 11: if (mecha != null) mecha.maxSailSpeed += (float)value; break;
            case 27: if (mecha != null) mecha.maxWarpSpeed += (float)value; break;
            case 61: kineticDamageScale += (float)value; break;
            case 62: energyDamageScale += (float)value; break;
            case 63: blastDamageScale += (float)value; break;
            case 64: magneticDamageScale += (float)value; break;
            case 66: if (mecha != null) mecha.energyShieldCapacity += (long)value; break;
            case 67: combatDroneDamageRatio += (float)value; break;
            case 68: combatDroneROFRatio += (float)value; break;
            case 69: combatDroneDurabilityRatio += (float)value; break;
            case 71: combatShipDamageRatio += (float)value; break;
            case 72: combatShipROFRatio += (float)value; break;
            case 73: combatShipDurabilityRatio += (float)value; break;
            case 82: if (mecha != null) { mecha.laserLocalDamage += (int)value; mecha.laserSpaceDamage += (int)value; } break;
            case 83: if (mecha != null) { mecha.laserLocalAttackRange += (float)value; mecha.laserSpaceAttackRange += (float)value; } break;
        }
    }

    // Pays a tech outright with its matrix points from the main player's package.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BuyoutTech(int techId)
    {
        TechProto tech = LDB.techs.Select(techId);
        StorageComponent package = GameMain.mainPlayer?.package;
        if (tech == null || package == null || TechUnlocked(techId)) return false;
        int[] points = tech.ItemPoints;
        for (int i = 0; i < tech.Items.Length; i++)
            if (package.GetItemCount(tech.Items[i]) < points[i]) return false;
        for (int i = 0; i < tech.Items.Length; i++)
            package.TakeItem(tech.Items[i], points[i], out int inc);
        UnlockTech(techId);
        int queued = Array.IndexOf(techQueue, techId);
        if (queued >= 0) RemoveTechInQueue(queued);
        return true;
    }
}

// ---------------------------------------------------------------- save files

public static partial class GameConfig
{
    // Ends with a directory separator: save files are named by concatenation.
    public static string gameSaveFolder = Path.Combine(Path.GetTempPath(), "stand-in-saves") + Path.DirectorySeparatorChar;
}

public static partial class CommonUtils
{
    private const string Invalid = "<>:\"|?*";

    public static string ValidFileName(string name) => Clean(name, true);

    public static string ValidPathedFileName(string name) => Clean(name, false);

    private static string Clean(string name, bool separators)
    {
        if (name == null) return "";
        var sb = new StringBuilder(name.Length);
        foreach (char c in name)
            sb.Append(c < 32 || Invalid.IndexOf(c) >= 0 || separators && (c == '/' || c == '\\') ? '_' : c);
        return sb.ToString().Trim();
    }
}

public static partial class GameSave
{
    public static bool AllowRecursive;
    private const int Version = 1;

    private static string SavePath(string saveName) =>
        GameConfig.gameSaveFolder + (AllowRecursive ? CommonUtils.ValidPathedFileName(saveName) : CommonUtils.ValidFileName(saveName)) + ".dsv";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SaveCurrentGame(string saveName)
    {
        GameData data = GameMain.data;
        if (data == null || string.IsNullOrEmpty(saveName)) return false;
        string path = SavePath(saveName);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The game's save writes every factory and much more world state. This one writes only the
        // history, the local planet's entities, belts and factory system, and the mecha's core
        // level, max HP and package.
        using var w = new BinaryWriter(File.Create(path));
        w.Write(Version);
        w.Write(data.gameName ?? "");
        w.Write(data.gameDesc.galaxySeed);
        w.Write(data.gameDesc.creationTime.Ticks);
        w.Write(data.gameDesc.resourceMultiplier);
        w.Write(GameMain.gameTick);
        GameHistoryData h = data.history;
        w.Write(h.techSpeed);
        foreach (float f in new[] { h.miningSpeedScale, h.miningCostRate, h.kineticDamageScale, h.energyDamageScale, h.blastDamageScale,
            h.magneticDamageScale, h.combatDroneDamageRatio, h.combatDroneROFRatio, h.combatDroneDurabilityRatio, h.combatShipDamageRatio,
            h.combatShipROFRatio, h.combatShipDurabilityRatio, h.enemyDropScale })
            w.Write(f);
        w.Write(h.techQueue.Length);
        foreach (int id in h.techQueue) w.Write(id);
        w.Write(h.techStates.Count);
        foreach (var kv in h.techStates) { w.Write(kv.Key); w.Write(kv.Value.unlocked); w.Write(kv.Value.curLevel); w.Write(kv.Value.hashUploaded); w.Write(kv.Value.hashNeeded); }
        w.Write(h.recipeUnlocked.Count);
        foreach (int id in h.recipeUnlocked) w.Write(id);
        PlanetFactory factory = data.localPlanet.factory;
        w.Write(factory.entityCursor);
        for (int i = 1; i < factory.entityCursor; i++)
        {
            ref EntityData e = ref factory.entityPool[i];
            w.Write(e.id); w.Write(e.protoId); w.Write(e.pos.x); w.Write(e.pos.y); w.Write(e.pos.z); w.Write(e.beltId);
        }
        factory.cargoTraffic.Export(w);
        factory.factorySystem.Export(w);
        w.Write(data.mainPlayer.mecha.coreLevel);
        w.Write(data.mainPlayer.mecha.hpMax);
        data.mainPlayer.package.Export(w);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool LoadCurrentGame(string saveName)
    {
        if (string.IsNullOrEmpty(saveName)) return false;
        string path = SavePath(saveName);
        if (!File.Exists(path)) return false;
        GameMain.isLoading = true;
        using var r = new BinaryReader(File.OpenRead(path));
        if (r.ReadInt32() != Version) { GameMain.isLoading = false; return false; }
        string name = r.ReadString();
        var desc = new GameDesc { galaxySeed = r.ReadInt32(), creationTime = new DateTime(r.ReadInt64()), resourceMultiplier = r.ReadSingle() };
        long tick = r.ReadInt64();
        GameData data = GameData.NewGame(desc);
        data.gameName = name;
        GameHistoryData h = data.history;
        h.techSpeed = r.ReadInt32();
        h.miningSpeedScale = r.ReadSingle(); h.miningCostRate = r.ReadSingle();
        h.kineticDamageScale = r.ReadSingle(); h.energyDamageScale = r.ReadSingle(); h.blastDamageScale = r.ReadSingle(); h.magneticDamageScale = r.ReadSingle();
        h.combatDroneDamageRatio = r.ReadSingle(); h.combatDroneROFRatio = r.ReadSingle(); h.combatDroneDurabilityRatio = r.ReadSingle();
        h.combatShipDamageRatio = r.ReadSingle(); h.combatShipROFRatio = r.ReadSingle(); h.combatShipDurabilityRatio = r.ReadSingle();
        h.enemyDropScale = r.ReadSingle();
        h.techQueue = new int[r.ReadInt32()];
        for (int i = 0; i < h.techQueue.Length; i++) h.techQueue[i] = r.ReadInt32();
        for (int i = r.ReadInt32(); i > 0; i--) h.techStates[r.ReadInt32()] = new TechState { unlocked = r.ReadBoolean(), curLevel = r.ReadInt32(), hashUploaded = r.ReadInt64(), hashNeeded = r.ReadInt64() };
        h.recipeUnlocked.Clear();
        for (int i = r.ReadInt32(); i > 0; i--) h.recipeUnlocked.Add(r.ReadInt32());
        PlanetFactory factory = data.localPlanet.factory;
        factory.entityCursor = r.ReadInt32();
        factory.entityPool = new EntityData[Math.Max(16, factory.entityCursor)];
        for (int i = 1; i < factory.entityCursor; i++)
            factory.entityPool[i] = new EntityData { id = r.ReadInt32(), protoId = r.ReadInt32(), pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), beltId = r.ReadInt32() };
        factory.cargoTraffic.Import(r);
        factory.factorySystem.Import(r);
        data.mainPlayer.mecha.coreLevel = r.ReadInt32();
        data.mainPlayer.mecha.hpMax = r.ReadInt32();
        data.mainPlayer.package.Import(r);
        GameMain.SetCurrent(data, tick);
        return true;
    }
}

// ---------------------------------------------------------------- utilities

public static partial class Maths
{
    // A rotation whose up axis points away from the planet centre at pos, turned by angle degrees
    // about that axis.
    public static Quaternion SphericalRotation(Vector3 pos, float angle)
    {
        Vector3 up = pos.normalized;
        Vector3 north = Vector3.up - up * Vector3.Dot(up, Vector3.up);
        if (north.sqrMagnitude < 1e-6f) north = Vector3.forward - up * Vector3.Dot(up, Vector3.forward);
        double half = angle * Math.PI / 360.0;
        return Quaternion.LookRotation(north, up) * new Quaternion(0f, (float)Math.Sin(half), 0f, (float)Math.Cos(half));
    }
}

public static partial class StringBuilderUtility
{
    // Writes energy in K/M/G/T form ("12.5 MJ", or W for power per tick × 60) so that its last
    // character lands at endIndex, filling the rest of the line before it with fill.
    public static void WriteKMGEnergy(StringBuilder sb, int endIndex, long energy, bool joule, char separator, char fill)
    {
        double value = joule ? energy : energy * 60.0;
        string[] prefixes = { "", "k", "M", "G", "T", "P" };
        int p = 0;
        while (Math.Abs(value) >= 1000 && p < prefixes.Length - 1) { value /= 1000; p++; }
        string text = value.ToString(p == 0 ? "0" : "0.##", System.Globalization.CultureInfo.InvariantCulture) + separator + prefixes[p] + (joule ? "J" : "W");
        int start = endIndex - text.Length + 1;
        for (int i = 0; i <= endIndex && i < sb.Length; i++)
            sb[i] = i >= start ? text[i - start] : fill;
    }
}
