// Stand-in for the game's assembly (Assembly-CSharp): combat — the mecha and the player. Written from the mod's calls only.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Mecha
{
    public delegate void DFireFunc();

    public Player player;
    public GameHistoryData history;
    public int coreLevel;
    public double coreEnergy = 1e8, coreEnergyCap = 1e8, reactorPowerGen;
    public float walkSpeed = 8f, jumpSpeed = 30f, maxSailSpeed = 2000f, maxWarpSpeed = 480000f;

    // Durability in hp units; hpRecover is units per second, hpRecoverCD is ticks of delay after a hit.
    public int hp = 300000, hpMax = 300000, hpMaxUpgrade, hpRecover = 500, hpRecoverCD;
    double hpRecoverCarry;
    public long energyShieldCapacity = 1000000, energyShieldEnergy = 1000000, energyShieldEnergyRate = 1, energyShieldRechargeSpeed = 1000;

    public bool laserActive;
    public double laserEnergy, laserEnergyCapacity = 1_000_000;
    public int laserLocalDamage = 100, laserSpaceDamage = 100, laserLocalInterval = 20, laserSpaceInterval = 20, laserLocalEnergyCost = 2000, laserSpaceEnergyCost = 2000;
    public float laserLocalAttackRange = 40f, laserSpaceAttackRange = 400f;

    // Guns: ROF is rounds per minute, muzzle count is shots per round.
    public float bulletLocalAttackRange = 40f, bulletSpaceAttackRange = 400f, cannonLocalAttackRange = 50f, cannonSpaceAttackRange = 500f;
    public float missileLocalAttackRange = 60f, missileSpaceAttackRange = 600f, plasmaLocalAttackRange = 50f, plasmaSpaceAttackRange = 500f;
    public int bulletROF = 600, cannonROF = 120, plasmaROF = 300, missileROF = 60;
    public int bulletMuzzleCount = 1, cannonMuzzleCount = 1, plasmaMuzzleCount = 1, missileMuzzleCount = 1;

    // Ammo: slots are 1-based over ammoStorage.grids; the chamber holds the loaded rounds.
    public const int RoundsPerAmmoItem = 10;
    public StorageComponent ammoStorage = new StorageComponent(3);
    public EAmmoType activeAmmoType;
    public bool autoReplenishAmmo;
    public int ammoSelectSlot = 1, ammoSelectSlotState;
    public int ammoItemId, ammoInc, ammoBulletCount, ammoMuzzleFire, ammoRoundFire, ammoMuzzleIndex;

    public CombatModuleComponent groundCombatModule = new CombatModuleComponent(false), spaceCombatModule = new CombatModuleComponent(true);

    // Field cap plus the upgrade share (full at 150000), times the global hp scale.
    public int hpMaxApplied
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            float share = Math.Clamp(hpMax / 150000f, 0f, 1f);
            double scale = history != null && history.globalHPScale > 0 ? history.globalHPScale : 1;
            return (int)Math.Min(int.MaxValue, (hpMax + (int)(hpMaxUpgrade * share + 0.5)) * scale + 0.5);
        }
    }

    public double reactorPowerForWeaponEnhanced => coreEnergy > 0 ? reactorPowerGen : 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(int damage)
    {
        if (damage <= 0 || hp <= 0 || (player != null && player.invincible)) return;
        hp -= damage;
        hpRecoverCD = 360;
        if (hp <= 0) Kill();
    }

    // The shield soaks damage at energyShieldEnergyRate energy per hp unit; returns true when it took all of it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EnergyShieldResist(ref int damage)
    {
        if (damage <= 0 || energyShieldEnergy <= 0) return false;
        long rate = Math.Max(1, energyShieldEnergyRate);
        long need = damage * rate;
        if (energyShieldEnergy >= need) { energyShieldEnergy -= need; damage = 0; return true; }
        damage -= (int)(energyShieldEnergy / rate);
        energyShieldEnergy = 0;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Kill()
    {
        hp = 0;
        energyShieldEnergy = 0;
        hpRecoverCD = 0;
        laserActive = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Respawn()
    {
        hp = hpMaxApplied;
        energyShieldEnergy = energyShieldCapacity;
        hpRecoverCD = 0;
        hpRecoverCarry = 0;
    }

    // Regenerates hp and shield over the seconds passed and recharges the laser from the reactor.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCombatStats(double seconds)
    {
        if (hpRecoverCD > 0) hpRecoverCD = Math.Max(0, hpRecoverCD - (int)(seconds * 60 + 0.5));
        else if (hp > 0)
        {
            hpRecoverCarry += hpRecover * seconds;
            int gain = (int)hpRecoverCarry;
            hpRecoverCarry -= gain;
            int cap = hpMaxApplied;
            if (hp < cap) hp = (int)Math.Min(cap, (long)hp + gain);
            else hpRecoverCarry = 0;
        }
        if (energyShieldEnergy < energyShieldCapacity)
            energyShieldEnergy = Math.Min(energyShieldCapacity, energyShieldEnergy + (long)(energyShieldRechargeSpeed * seconds));
        if (laserActive)
            laserEnergy = Math.Min(laserEnergyCapacity, laserEnergy + reactorPowerForWeaponEnhanced * seconds);
    }

    // Loads one ammo item from the selected slot into the empty chamber; findAnother moves the selection to a filled slot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadAmmo(bool findAnother)
    {
        if (ammoBulletCount > 0 || ammoStorage?.grids == null) return;
        StorageComponent.GRID[] grids = ammoStorage.grids;
        int slots = Math.Min(ammoStorage.size, grids.Length);
        int slot = ammoSelectSlot;
        if (slot < 1 || slot > slots || grids[slot - 1].count <= 0)
        {
            if (!findAnother) return;
            slot = 0;
            for (int i = 1; i <= slots && slot == 0; i++) if (grids[i - 1].count > 0) slot = i;
            if (slot == 0) { ammoItemId = 0; return; }
            ammoSelectSlot = slot;
        }
        ref StorageComponent.GRID grid = ref grids[slot - 1];
        int inc = grid.inc / grid.count;
        ammoItemId = grid.itemId;
        ammoInc = inc;
        grid.inc -= inc;
        if (--grid.count == 0) { grid.inc = 0; if (grid.filter == 0) grid.itemId = 0; }
        ammoBulletCount = RoundsPerAmmoItem;
        ammoMuzzleFire = 0;
    }

    // One tick of the gun: counts down the round interval, reloads an empty chamber and fires one muzzle.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TickAmmoFireCondition(DFireFunc fireCallback)
    {
        if (ammoRoundFire > 0) ammoRoundFire--;
        if (ammoBulletCount <= 0) LoadAmmo(true);
        ammoSelectSlotState = ammoBulletCount > 0 ? 1 : 0;
        if (ammoBulletCount <= 0 || ammoRoundFire > 0) return;
        int muzzles, rof;
        switch (activeAmmoType)
        {
            case EAmmoType.Cannon: muzzles = cannonMuzzleCount; rof = cannonROF; break;
            case EAmmoType.Plasma: muzzles = plasmaMuzzleCount; rof = plasmaROF; break;
            case EAmmoType.Missile: case EAmmoType.EMCapsule: muzzles = missileMuzzleCount; rof = missileROF; break;
            default: muzzles = bulletMuzzleCount; rof = bulletROF; break;
        }
        if (ammoMuzzleFire <= 0) ammoMuzzleFire = Math.Max(1, muzzles);
        fireCallback?.Invoke();
        ammoMuzzleIndex = (ammoMuzzleIndex + 1) % Math.Max(1, muzzles);
        if (--ammoMuzzleFire <= 0) ammoRoundFire = Math.Max(1, 3600 / Math.Max(1, rof));
    }

    // Redeploying empties the chamber; its rounds are lost.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareRedeploy()
    {
        ammoItemId = 0; ammoInc = 0; ammoBulletCount = 0;
        ammoMuzzleFire = 0; ammoRoundFire = 0; ammoMuzzleIndex = 0;
    }
}

public partial class Player
{
    public Mecha mecha;
    public StorageComponent package;
    public Vector3 position;
    public bool invincible;
    public int inhandItemId, inhandItemCount, inhandItemInc;

    // Returns how many items went into the package; with throwTrash the rest is discarded rather than handed back.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int TryAddItemToPackage(int itemId, int count, int inc, bool throwTrash, int objId = 0, bool useBan = false)
    {
        if (itemId <= 0 || count <= 0 || package == null) return 0;
        return package.AddItemStacked(itemId, count, inc, out _);
    }

    // Sends a stack to the package or to the hand; count and inc keep what was not taken.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendItemToPlayer(ref int itemId, ref int count, ref int inc, bool toPackage, ItemBundle sentList)
    {
        if (itemId <= 0 || count <= 0) return;
        if (toPackage)
        {
            int added = TryAddItemToPackage(itemId, count, inc, false);
            int incAdded = (int)((long)inc * added / count);
            count -= added;
            inc -= incAdded;
        }
        else if (inhandItemId == 0 || inhandItemId == itemId)
        {
            inhandItemId = itemId;
            inhandItemCount += count;
            inhandItemInc += inc;
            count = 0;
            inc = 0;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHandItemInc_Unsafe(int inc) => inhandItemInc = inc;
}
