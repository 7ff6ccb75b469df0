// Stand-in for the game's assembly (Assembly-CSharp): combat — skills, enemies, drones, turrets, fleets, kill statistics. Written from the mod's calls only.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps combat state in flat pools whose slot 0 stays unused, so an id of 0 means none. An enemy
/// gets its CombatStat on its first hit or first booked incoming damage, with hp from the model
/// tables plus an upgrade per evolve level of its hive or ground base; those tables are built when
/// SkillSystem is first touched, so LDB.models must be filled by then. Each damage call takes 100
/// armour per evolve level off the total and deals at least 1; at zero hp HandleZeroHp removes the
/// enemy through the sector or its planet factory, which can count the kill. Drones and turrets
/// append shots to SkillSystem pools without dealing damage themselves.
/// </summary>
public enum EAmmoType { Bullet, Cannon, Plasma, Missile, EMCapsule }
public enum ETargetType { None, Player, Craft, Enemy }
public enum EObjectType { Enemy = 4, Vein = 5 }
public enum ECraftSize { ECS_Small, ECS_Large }

// Pool with slot 0 unused; Add hands out the next slot by reference and stamps its id.
public partial class DataPool<T>
{
    public delegate void IdSetter(ref T item, int id);
    public T[] buffer = new T[16];
    public int cursor = 1;
    readonly IdSetter setId;
    public DataPool(IdSetter setId = null) { this.setId = setId; }

    public ref T Add()
    {
        if (cursor >= buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
        ref T item = ref buffer[cursor];
        item = default;
        setId?.Invoke(ref item, cursor);
        cursor++;
        return ref item;
    }
}

public partial struct SkillTarget { public int id; public ETargetType type; public int astroId; }
public partial struct SkillTargetLocal { public int id; public ETargetType type; }
public partial struct EvolveData { public int level; }

public partial struct CombatStat
{
    public int id, hp, hpMax, hpIncoming, astroId, objectId, objectType;
    public SkillTarget lastCaster;

    // An enemy at zero hp dies through its planet factory or the space sector; the stat slot is then freed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleZeroHp(SkillSystem skillSystem)
    {
        if (objectType == (int)EObjectType.Enemy)
        {
            if (SpaceSector.IsSectorAstro(astroId)) skillSystem.sector.KillEnemyFinal(objectId, ref this);
            else skillSystem.astroFactories[astroId].KillEnemyFinally(objectId, ref this);
        }
        hp = 0;
        id = 0;
    }
}

public partial struct EnemyData { public int id, unitId, modelIndex, astroId, originAstroId, owner, combatStatId; }
public partial class EnemyProto { public int ID, ModelIndex, ModelCount; }
public partial class DFGBaseComponent { public int id; public EvolveData evolve; }

public partial class EnemyDFHiveSystem
{
    public StarData starData;
    public DysonSphere dysonSphere;
    public EvolveData evolve;
    public long energy;

    // The hive takes 1% of its star's swarm power, recorded on its sphere, and turns it into energy at a tenth more per evolve level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DecisionAI()
    {
        DysonSphere sphere = dysonSphere;
        if (sphere == null || sphere.energyGenCurrentTick_Swarm <= 0) return;
        long swarm = sphere.energyGenCurrentTick_Swarm;
        long transfer = evolve.level * swarm / 1000 + swarm / 100;
        energy += transfer;
        sphere.energyDFHivesTaken += swarm / 100;
    }
}

public partial class SpaceSector
{
    public SkillSystem skillSystem;
    public EnemyData[] enemyPool = new EnemyData[16];
    public int enemyCursor = 1;
    public EnemyDFHiveSystem[] dfHivesByAstro = new EnemyDFHiveSystem[0];

    // Planets have astro ids star*100+n (n>0); stars, hives (1000000+) and everything else belong to the sector.
    public static bool IsSectorAstro(int astroId) => astroId >= 1000000 || astroId % 100 == 0;

    public void KillEnemyFinal(int enemyId, ref CombatStat combatStat)
    {
        if (enemyId <= 0 || enemyId >= enemyPool.Length || enemyPool[enemyId].id != enemyId) return;
        ref EnemyData enemy = ref enemyPool[enemyId];
        int hive = enemy.originAstroId - 1000000;
        StarData star = (uint)hive < (uint)dfHivesByAstro.Length ? dfHivesByAstro[hive]?.starData : null;
        if (star != null) GameMain.data?.statistics?.kill?.RegisterStarKill(star.index, enemy.modelIndex);
        enemy = default;
    }
}

public partial struct LocalLaserOneShot { public int id, astroId, damage, muzzle, life; public SkillTargetLocal target; }
public partial struct LocalGeneralProjectile { public int id, astroId, damage, damageIncoming, targetCombatStatId, muzzle, life, lifemax; public SkillTargetLocal target; }
public partial struct GeneralProjectile { public int id, damage, life, lifemax; public SkillTarget target; }

public partial class SkillSystem
{
    // Durability by model: the model's hp; enemies gain a tenth of it per evolve level.
    public static int[] HpMaxByModelIndex = ModelTable(m => m.HpMax), HpUpgradeByModelIndex = ModelTable(m => m.prefabDesc != null && m.prefabDesc.isEnemy ? m.HpMax / 10 : 0);
    static EvolveData noEvolve;

    public GameHistoryData history;
    public SpaceSector sector;
    public PlanetFactory[] astroFactories = new PlanetFactory[0];
    public DataPool<CombatStat> combatStats = new DataPool<CombatStat>((ref CombatStat s, int id) => s.id = id);
    public DataPool<LocalLaserOneShot> fighterLasers = new DataPool<LocalLaserOneShot>((ref LocalLaserOneShot s, int id) => s.id = id);
    public DataPool<LocalGeneralProjectile> fighterPlasmas = new DataPool<LocalGeneralProjectile>((ref LocalGeneralProjectile s, int id) => s.id = id);
    public DataPool<LocalGeneralProjectile> turretGaussProjectiles = new DataPool<LocalGeneralProjectile>((ref LocalGeneralProjectile s, int id) => s.id = id);
    public DataPool<GeneralProjectile> turretPlasmaProjectiles = new DataPool<GeneralProjectile>((ref GeneralProjectile s, int id) => s.id = id);

    EnemyData[] EnemiesAt(int astroId, PlanetFactory factory)
    {
        if (SpaceSector.IsSectorAstro(astroId)) return sector?.enemyPool;
        if (factory == null && (uint)astroId < (uint)astroFactories.Length) factory = astroFactories[astroId];
        return factory?.enemyPool;
    }

    static int[] ModelTable(Func<ModelProto, int> value)
    {
        int length = 1;
        foreach (ModelProto model in LDB.models.dataArray) length = Math.Max(length, model.ID + 1);
        var table = new int[length];
        foreach (ModelProto model in LDB.models.dataArray) table[model.ID] = value(model);
        return table;
    }

    static bool Alive(EnemyData[] enemies, int id) => enemies != null && id > 0 && id < enemies.Length && enemies[id].id == id;

    // Space enemies evolve with their hive, ground enemies with their base.
    ref EvolveData EvolveOf(int astroId, PlanetFactory factory, ref EnemyData enemy)
    {
        if (SpaceSector.IsSectorAstro(astroId))
        {
            int hive = enemy.originAstroId - 1000000;
            EnemyDFHiveSystem[] hives = sector?.dfHivesByAstro;
            if (hives != null && (uint)hive < (uint)hives.Length && hives[hive] != null) return ref hives[hive].evolve;
            return ref noEvolve;
        }
        if (factory == null && (uint)astroId < (uint)astroFactories.Length) factory = astroFactories[astroId];
        DFGBaseComponent[] bases = factory?.enemySystem?.bases?.buffer;
        if (bases != null && enemy.owner > 0 && enemy.owner < bases.Length && bases[enemy.owner] != null) return ref bases[enemy.owner].evolve;
        return ref noEvolve;
    }

    // The enemy's combat stat, created on first use from the model's hp and its evolve level.
    ref CombatStat StatOf(int astroId, PlanetFactory factory, ref EnemyData enemy)
    {
        if (enemy.combatStatId <= 0 || combatStats.buffer[enemy.combatStatId].id != enemy.combatStatId)
        {
            int model = enemy.modelIndex;
            int hpMax = model < HpMaxByModelIndex.Length ? HpMaxByModelIndex[model] : 0;
            if (model < HpUpgradeByModelIndex.Length) hpMax += EvolveOf(astroId, factory, ref enemy).level * HpUpgradeByModelIndex[model];
            ref CombatStat created = ref combatStats.Add();
            created.hp = created.hpMax = Math.Max(1, hpMax);
            created.astroId = astroId;
            created.objectId = enemy.id;
            created.objectType = (int)EObjectType.Enemy;
            enemy.combatStatId = created.id;
        }
        return ref combatStats.buffer[enemy.combatStatId];
    }

    void Hit(int astroId, PlanetFactory factory, ref EnemyData enemy, int dealt, SkillTarget caster)
    {
        ref CombatStat stat = ref StatOf(astroId, factory, ref enemy);
        stat.hp -= Math.Max(1, dealt);
        stat.lastCaster = caster;
        if (stat.hp <= 0) stat.HandleZeroHp(this);
    }

    public int CalculateDamageIncoming(ref SkillTarget target, int damage, int count) => damage * count;

    // Books expected hp change on the target's combat stat and returns that stat's id.
    public int AddCombatStatHPIncoming(ref SkillTarget target, int hpIncoming)
    {
        EnemyData[] enemies = EnemiesAt(target.astroId, null);
        if (target.type != ETargetType.Enemy || !Alive(enemies, target.id)) return 0;
        ref CombatStat stat = ref StatOf(target.astroId, null, ref enemies[target.id]);
        stat.hpIncoming += hpIncoming;
        return stat.id;
    }

    // Each evolve level gives the enemy 100 hp units of armour against every hit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DamageObject(int damage, int count, ref SkillTarget target, SkillTarget caster)
    {
        EnemyData[] enemies = EnemiesAt(target.astroId, null);
        if (target.type != ETargetType.Enemy || !Alive(enemies, target.id)) return;
        int level = EvolveOf(target.astroId, null, ref enemies[target.id]).level;
        int armor = 100 * level;
        Hit(target.astroId, null, ref enemies[target.id], damage * count - armor, caster);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DamageGroundObjectByLocalCaster(PlanetFactory factory, int damage, int count, ref SkillTargetLocal target, SkillTargetLocal caster)
    {
        EnemyData[] enemies = factory.enemyPool;
        if (target.type != ETargetType.Enemy || !Alive(enemies, target.id)) return;
        int level = EvolveOf(factory.planetId, factory, ref enemies[target.id]).level;
        int armor = 100 * level;
        SkillTarget source = new SkillTarget { id = caster.id, type = caster.type, astroId = factory.planetId };
        Hit(factory.planetId, factory, ref enemies[target.id], damage * count - armor, source);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DamageGroundObjectByRemoteCaster(PlanetFactory factory, int damage, int count, ref SkillTargetLocal target, SkillTarget caster)
    {
        EnemyData[] enemies = factory.enemyPool;
        if (target.type != ETargetType.Enemy || !Alive(enemies, target.id)) return;
        int level = EvolveOf(factory.planetId, factory, ref enemies[target.id]).level;
        int armor = 100 * level;
        Hit(factory.planetId, factory, ref enemies[target.id], damage * count - armor, caster);
    }
}

public partial class PlayerAction_Combat
{
    public Player player;
    public SkillSystem skillSystem;
    public SkillTarget target;
    public int roundDamage = 100;

    public void GameTick()
    {
        if (target.id > 0) player.mecha.TickAmmoFireCondition(AmmoFireProcedure);
    }

    // Fires one round of the chamber at the current target, scaled by the history's scale for the round's damage type.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmmoFireProcedure()
    {
        Mecha mecha = player.mecha;
        if (mecha.ammoBulletCount <= 0) return;
        mecha.ammoBulletCount--;
        GameHistoryData h = GameMain.history;
        float scale = mecha.activeAmmoType switch { EAmmoType.Plasma => h.energyDamageScale, EAmmoType.Missile => h.blastDamageScale, EAmmoType.EMCapsule => h.magneticDamageScale, _ => h.kineticDamageScale };
        SkillTarget caster = new SkillTarget { type = ETargetType.Player, astroId = target.astroId };
        skillSystem?.DamageObject((int)(roundDamage * scale), 1, ref target, caster);
    }
}

// A combat drone; it fires from two emitters in turn.
public partial struct UnitComponent
{
    public const int LaserLife = 12, PlasmaLife = 60;
    public int id, muzzleIndex;
    public SkillTargetLocal target;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RunBehavior_Engage_AttackLaser_Ground(PlanetFactory factory, int damage)
    {
        ref LocalLaserOneShot shot = ref factory.skillSystem.fighterLasers.Add();
        shot.astroId = factory.planetId;
        shot.target = target;
        shot.damage = damage;
        if (muzzleIndex == 0) { shot.muzzle = 0; shot.life = LaserLife; muzzleIndex = 1; }
        else { shot.muzzle = 1; shot.life = LaserLife; muzzleIndex = 0; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RunBehavior_Engage_AttackPlasma_Ground(PlanetFactory factory, int damage)
    {
        SkillSystem skills = factory.skillSystem;
        SkillTarget aim = new SkillTarget { id = target.id, type = target.type, astroId = factory.planetId };
        ref LocalGeneralProjectile shot = ref skills.fighterPlasmas.Add();
        shot.astroId = factory.planetId;
        shot.target = target;
        shot.damage = damage;
        shot.life = shot.lifemax = PlasmaLife;
        shot.damageIncoming = skills.CalculateDamageIncoming(ref aim, damage, 1);
        int stat = skills.AddCombatStatHPIncoming(ref aim, -shot.damageIncoming);
        if (muzzleIndex == 0) { shot.muzzle = 0; shot.targetCombatStatId = stat; muzzleIndex = 1; }
        else { shot.muzzle = 1; shot.targetCombatStatId = stat; muzzleIndex = 0; }
    }
}

// A defence turret; each kind of shot has its own projectile life.
public partial struct TurretComponent
{
    public const int GaussLife = 30, PlasmaLife = 120, LocalPlasmaLife = 60;
    public int id, entityId;
    public SkillTarget target;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot_Gauss(PlanetFactory factory, PrefabDesc pdesc, int damage)
    {
        ref LocalGeneralProjectile shot = ref factory.skillSystem.turretGaussProjectiles.Add();
        shot.astroId = factory.planetId;
        shot.target = new SkillTargetLocal { id = target.id, type = target.type };
        shot.damage = damage;
        shot.life = shot.lifemax = GaussLife;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot_Plasma(PlanetFactory factory, PrefabDesc pdesc, int damage)
    {
        ref GeneralProjectile shot = ref factory.skillSystem.turretPlasmaProjectiles.Add();
        shot.target = target;
        shot.damage = damage;
        shot.life = shot.lifemax = PlasmaLife;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot_LocalPlasma(PlanetFactory factory, PrefabDesc pdesc, int damage)
    {
        ref GeneralProjectile shot = ref factory.skillSystem.turretPlasmaProjectiles.Add();
        shot.target = new SkillTarget { id = target.id, type = target.type, astroId = factory.planetId };
        shot.damage = damage;
        shot.life = shot.lifemax = LocalPlasmaLife;
    }
}

public partial class FleetProto { public int ID; public PrefabDesc prefabDesc; }

// One fleet slot of a combat module; every fighter of a craft size carries the same item.
public partial struct ModuleFleet
{
    public int protoId, fleetId, smallItemId, largeItemId;

    public static ModuleFleet Create(int protoId) => new ModuleFleet { protoId = protoId };

    // index is the fighter slot; this stand-in keeps one item per craft size, so every index (and -1, all) sets it.
    public void SetItemId(int index, int itemId, ECraftSize size = ECraftSize.ECS_Small)
    {
        if (size == ECraftSize.ECS_Large) largeItemId = itemId; else smallItemId = itemId;
    }
}

public partial class CombatModuleComponent
{
    public struct FleetPose { public Vector3 position; public Quaternion rotation; }

    public const int LaunchSlots = 8, GroundFleetProto = 1, SpaceFleetProto = 2;
    public bool isSpace;
    public int fleetCount;
    public Transform[] launchTemplates = new Transform[0];
    public ModuleFleet[] moduleFleets = new ModuleFleet[0];
    public FleetPose[] moduleFleetPoses = new FleetPose[0];

    public CombatModuleComponent() { }

    // A mecha's module: one launch template per native fleet slot, side by side.
    public CombatModuleComponent(bool isSpace)
    {
        this.isSpace = isSpace;
        launchTemplates = new Transform[LaunchSlots];
        for (int i = 0; i < LaunchSlots; i++)
        {
            launchTemplates[i] = new GameObject((isSpace ? "space" : "ground") + " launch " + i).transform;
            launchTemplates[i].localPosition = new Vector3(2f * i - LaunchSlots + 1f, 0f, -2f);
        }
    }

    // One fleet slot per launch template (or per slot already held); a new slot carries the module's
    // fleet with its fighters, and every slot takes its template's local pose.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(int fleetCount, GameData gameData)
    {
        Transform[] templates = launchTemplates;
        int capacity = Math.Max(templates.Length, moduleFleets.Length);
        if (moduleFleets.Length < capacity)
        {
            int held = moduleFleets.Length;
            Array.Resize(ref moduleFleets, capacity);
            for (int i = held; i < capacity; i++)
            {
                ModuleFleet fleet = ModuleFleet.Create(isSpace ? SpaceFleetProto : GroundFleetProto);
                if (isSpace)
                {
                    fleet.SetItemId(-1, ItemProto.kFighterSpaceSmallIds[0], ECraftSize.ECS_Small);
                    fleet.SetItemId(-1, ItemProto.kFighterSpaceLargeIds[0], ECraftSize.ECS_Large);
                }
                else fleet.SetItemId(-1, ItemProto.kFighterGroundIds[0]);
                moduleFleets[i] = fleet;
            }
        }
        if (moduleFleetPoses.Length < capacity) moduleFleetPoses = new FleetPose[capacity];
        for (int i = 0; i < capacity; i++)
        {
            moduleFleetPoses[i].position = templates[i].localPosition;
            moduleFleetPoses[i].rotation = templates[i].localRotation;
        }
        this.fleetCount = Math.Min(fleetCount, capacity);
    }

    public void RecycleFleet(int index) => moduleFleets[index].fleetId = 0;
}

// Kill counts per location (factory index or star index) and enemy model; total[6] is the all-time count.
public partial class KillStat { public int[] total = new int[7]; }
public partial class AstroKillStat
{
    public KillStat[] killStatPool = new KillStat[0];

    public void Count(int modelIndex)
    {
        if (modelIndex >= killStatPool.Length) Array.Resize(ref killStatPool, modelIndex + 1);
        (killStatPool[modelIndex] ??= new KillStat()).total[6]++;
    }
}

public partial class KillStatistics
{
    public AstroKillStat[] factoryKillStatPool = new AstroKillStat[0], starKillStatPool = new AstroKillStat[0];

    public void RegisterFactoryKill(int factoryIndex, int modelIndex) => Register(ref factoryKillStatPool, factoryIndex, modelIndex);
    public void RegisterStarKill(int starIndex, int modelIndex) => Register(ref starKillStatPool, starIndex, modelIndex);

    static void Register(ref AstroKillStat[] pool, int index, int modelIndex)
    {
        if (index < 0 || modelIndex < 0) return;
        if (index >= pool.Length) Array.Resize(ref pool, index + 1);
        (pool[index] ??= new AstroKillStat()).Count(modelIndex);
    }
}
