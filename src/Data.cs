/*
 * Declares the rarity tiers and the full list of upgrade kinds a hex piece can hold.
 */
namespace TallaDor
{
    /// <summary>
    /// Values are explicit and rise from Silver to Prism, so comparing the numbers orders the
    /// tiers.
    /// </summary>
    public enum Rarity { Silver = 0, Gold = 1, Prism = 2 }

    /// <summary>
    /// No member has an explicit value, so each one's number is its position from zero: HpFlat is
    /// 0, HpPct 1, ShieldPct 2. Inserting or reordering a member shifts every later value.
    /// </summary>
    public enum HexKind
    {
        HpFlat, HpPct, ShieldPct, ShieldFromHp,
        WalkPct, JumpPct, SailPct, WarpPct,
        RegenHpPct, RegenShieldPct, FleetAdd,
        GrantMatrices, RerollAllPrism,
        StackBoost,
        AllStatsPct, WeaponDmgPct, DroneAllPct,
        KineticToBlast, BlastToEnergy, RangePct, LaserBoost, MuzzleAdd, PenetrationPct,
        KillHp, KillQuest,
        DroneDmgPct, DroneRofPct, DroneDurPct,
        StarLumPct, Fractionator,
        WarperRefund, AmmoAll, AmmoRofPct,
        CritHex, CritDouble, CritDmg, CritProd,
        SprayLight, SprayHeavy,
        KillBuff,
        EjectorSpeed, TurretBoost, VeinGuard,
        AssemblerSpeed, RecipeFree, BeltSpeed,
        PowerCut, WindBoost, DropBoost,
        StationMine, GenBoost, TurretHpPct, CraftRangePct, PowerDrainPct, AmmoDmgStack,
        KillHealPct, KillShieldPct,
        LaserAlways, LaserDmgPct, LaserCostPct, StackSizeMax, TechSpeedPct,
        WizardAllPct, SlotAdd,
        GoliathFlag,
        CritEffectDouble,
        ErodeEnemyHp,
        CrownLayer,
        EscapePlan,
        FirstAid,
        FateWeapon,
        DamageTakenPct,
        CritHealPct,
        RefreshFree,
        FreeDelete,
        SprayProductPct,
        SpraySpeedPct,
        SprayPowerPct,
        SolarSailPowerPct,
        LonelyWarrior,
        LabScience,
        EndlessRecursion,
        Transmute,
        EarthAwakening,
        ParallelResearch,
        PowerOutputPct,
        /// <summary>
        /// Kinds added after this last member take the next numbers and leave earlier values
        /// unchanged.
        /// </summary>
        RayPowerOutputPct,
    }
}
