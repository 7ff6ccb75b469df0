/*
 * Declares the two enums the rest of the code shares: a three-step rarity, and the list of effect
 * kinds that Effects adds up by kind.
 */
namespace TallaDor
{
    /// <summary>
    /// The members have implicit values: Silver is 0, Gold is 1 and Prism is 2.
    /// </summary>
    public enum Rarity { Silver, Gold, Prism }

    // Gameplay-effect vocabulary.
    public enum HexKind
    {
        // player
        HpFlat, HpPct, ShieldPct, ShieldFromHp, WalkPct, JumpPct, SailPct, WarpPct,
        /// <summary>
        /// HexKind values follow declaration order. Adding a member in the middle renumbers every
        /// member after it, which changes any kind stored as an int.
        /// </summary>
        RegenHpPct, RegenShieldPct, FleetAdd, GrantMatrices, RerollAllPrism,
        // combat
        StackBoost, AllStatsPct, WeaponDmgPct, DroneAllPct, KineticToBlast, BlastToEnergy,
        RangePct, LaserBoost, MuzzleAdd, PenetrationPct, KillHp, KillQuest,
        // power
        DroneDmgPct, DroneRofPct, DroneDurPct, StarLumPct, Fractionator, WarperRefund,
        // buildings
        AmmoAll, AmmoRofPct, CritHex, CritDouble, CritDmg, CritProd, SprayLight, SprayHeavy, KillBuff,
        /// <summary>
        /// MmsBridge reads AssemblerSpeed to scale interstellar assembly speed. CritProd lets it
        /// add extra products there, and GoliathFlag turns on its other hooks.
        /// </summary>
        EjectorSpeed, TurretBoost, VeinGuard, AssemblerSpeed, RecipeFree, BeltSpeed, PowerCut,
        WindBoost, DropBoost, StationMine, GenBoost,
        TurretHpPct, CraftRangePct, PowerDrainPct, AmmoDmgStack, KillHealPct, KillShieldPct,
        LaserAlways, LaserDmgPct, LaserCostPct, StackSizeMax, TechSpeedPct, WizardAllPct,
        // v1.0.6 goliath
        SlotAdd, GoliathFlag,
        // v1.0.7
        CritEffectDouble, ErodeEnemyHp,
        // v1.0.8
        CrownLayer,
        // v1.0.10
        EscapePlan, FirstAid, FateWeapon,
        // v1.0.11
        DamageTakenPct, CritHealPct,
        // v1.0.12
        RefreshFree, FreeDelete,
        // v1.0.13
        SprayProductPct, SpraySpeedPct, SprayPowerPct,
        // v1.0.14
        SolarSailPowerPct,
    }
}
