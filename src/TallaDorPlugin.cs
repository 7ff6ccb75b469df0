/*
 * Adds Harmony patches to the player's mecha and to combat drones. Shield damage on the player's
 * mecha goes through a critical-defense roll first. The last rolled hit is kept per thread so that
 * AlreadyRolled can report it once. Drone laser and plasma attacks are rewritten so that the store
 * that finishes each projectile calls a finisher, which adds extra copies to the skill system
 * pools. The ammo fire tick runs once for each loaded slot, and each slot's chamber is kept in a
 * per-mecha bank. SaveChambers writes that bank to HexState.Bases, ReadBank reads it back, and
 * PrepareRedeploy on a loaded game discards both.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace TallaDor
{
    // Applies the critical defense roll to energy shield damage on the player's mecha and remembers
    // the rolled hit so it is not rolled a second time in the same tick.
    [HarmonyPatch]
    internal static class ShieldCriticalDefense
    {
        /// <summary>
        /// Each thread sees its own copy of these fields, so a hit recorded on one thread is never
        /// matched by AlreadyRolled on another; a null pendingMecha means no hit is recorded.
        /// </summary>
        [ThreadStatic] private static Mecha pendingMecha;
        [ThreadStatic] private static int pendingDamage;
        [ThreadStatic] private static long pendingTick;

        /// <summary>
        /// GetMethods without binding flags returns public methods only, so one prefix and postfix
        /// pair covers every public overload named EnergyShieldResist.
        /// </summary>
        [HarmonyTargetMethods]
        static IEnumerable<MethodBase> Targets()
        {
            return typeof(Mecha).GetMethods().Where(method => method.Name == "EnergyShieldResist");
        }

        [HarmonyPrefix]
        static void Pre(Mecha __instance, ref int __0, out bool __state)
        {
            // The roll happens only for the player's own mecha, only while its shield holds energy
            // and the damage is positive, and only with critical defense on and the hard switch
            // off.
            __state = __instance == GameMain.mainPlayer?.mecha
                && __instance.energyShieldEnergy > 0
                && __0 > 0
                && !Effects.HardOff
                && Effects.CritDefOn();
            // Any new resist call on the recorded mecha drops the earlier record, even when this
            // call does not roll, so an older hit cannot be matched later.
            if (__instance == pendingMecha) pendingMecha = null;
            // The damage is rewritten before the original method runs, so the shield resists the
            // rolled amount.
            if (__state) __0 = Effects.OnMechaDamage(__instance, __0);
        }

        [HarmonyPostfix]
        static void Post(Mecha __instance, int __0, bool __state)
        {
            // Only hits that were rolled and still have positive damage are recorded; __state
            // carries the prefix's decision over to the postfix.
            if (!__state || __0 <= 0) return;
            pendingMecha = __instance; pendingDamage = __0; pendingTick = GameMain.gameTick;
        }

        /// <summary>
        /// A match needs the same mecha, the same damage and the same game tick, and it clears the
        /// record. Example: a hit of 120 recorded at tick 500 makes AlreadyRolled(m, 120) true once
        /// at tick 500 and false afterwards, while AlreadyRolled(m, 119) is false.
        /// </summary>
        internal static bool AlreadyRolled(Mecha mecha, int damage)
        {
            if (mecha != pendingMecha || pendingDamage != damage || pendingTick != GameMain.gameTick)
                return false;
            pendingMecha = null;
            return true;
        }
    }

    // Drone lasers are spawned by UnitComponent, not Mecha.FireLaser. Copy only the final projectile.
    [HarmonyPatch(typeof(UnitComponent), nameof(UnitComponent.RunBehavior_Engage_AttackLaser_Ground))]
    internal static class DoubleLaserPatch
    {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
            => DoubleDroneShot.PatchAttack(instructions, typeof(LocalLaserOneShot), nameof(LocalLaserOneShot.life),
                typeof(DoubleLaserPatch), nameof(FinishLaser));

        private static void FinishLaser(ref LocalLaserOneShot shot, int life, PlanetFactory factory)
        {
            // This performs the store that the inserted call replaced, so the original projectile
            // is complete before any copy is made.
            shot.life = life;
            if (Effects.DoubleShotCopies <= 0 || Effects.HardOff) return;
            LocalLaserOneShot copy = shot;
            for (int i = 0; i < Effects.DoubleShotCopies; i++)
            {
                // Add returns a reference into the pool, and each copy keeps the id of its new
                // entry while taking every other field from the original shot. With
                // DoubleShotCopies at 2, one shot becomes three entries.
                ref LocalLaserOneShot added = ref factory.skillSystem.fighterLasers.Add();
                copy.id = added.id; added = copy;
            }
        }
    }

    [HarmonyPatch(typeof(UnitComponent), nameof(UnitComponent.RunBehavior_Engage_AttackPlasma_Ground))]
    internal static class DoublePlasmaPatch
    {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
            => DoubleDroneShot.PatchAttack(instructions, typeof(LocalGeneralProjectile),
                nameof(LocalGeneralProjectile.targetCombatStatId), typeof(DoublePlasmaPatch), nameof(FinishPlasma));

        private static void FinishPlasma(ref LocalGeneralProjectile shot, int combatStat, PlanetFactory factory)
        {
            shot.targetCombatStatId = combatStat;
            if (Effects.DoubleShotCopies <= 0 || Effects.HardOff) return;
            LocalGeneralProjectile copy = shot;
            SkillSystem skills = factory.skillSystem;
            // The target is rebuilt from the projectile's target id and type plus its astroId, so
            // the incoming damage can be registered against it.
            SkillTarget target = new SkillTarget { id = copy.target.id, type = copy.target.type, astroId = copy.astroId };
            // This value is computed once and shared, because every copy carries the same damage.
            copy.damageIncoming = skills.CalculateDamageIncoming(ref target, copy.damage, 1);
            for (int i = 0; i < Effects.DoubleShotCopies; i++)
            {
                // Each copy registers its own negative incoming HP on the target and keeps the
                // returned combat stat id, so copies never share the original's id.
                copy.targetCombatStatId = skills.AddCombatStatHPIncoming(ref target, -copy.damageIncoming);
                ref LocalGeneralProjectile added = ref skills.fighterPlasmas.Add();
                copy.id = added.id; added = copy;
            }
        }
    }

    internal static class DoubleDroneShot
    {
        /// <summary>
        /// The walk runs backward over the method body and turns each stfld of completeField into
        /// ldarg_1 followed by a call to finish. The stack then holds the projectile reference, the
        /// value and argument 1, which matches finish's (ref projectile, value, PlanetFactory)
        /// parameters. Walking backward means an insert at i never shifts instructions that have
        /// not been visited yet.
        /// </summary>
        internal static IEnumerable<CodeInstruction> PatchAttack(IEnumerable<CodeInstruction> instructions, Type projectile,
            string completeField, Type patch, string finish)
        {
            List<CodeInstruction> code = instructions.ToList();
            FieldInfo complete = AccessTools.Field(projectile, completeField);
            int inserted = 0;
            for (int i = code.Count - 1; i >= 0; i--)
            {
                CodeInstruction instruction = code[i];
                if (instruction.opcode != OpCodes.Stfld || !object.Equals(instruction.operand, complete)) continue;
                CodeInstruction push = new CodeInstruction(OpCodes.Ldarg_1);
                // The labels move onto the inserted push, so any branch that targeted the store
                // now enters at the push and still pushes argument 1.
                push.labels.AddRange(instruction.labels); instruction.labels.Clear();
                instruction.opcode = OpCodes.Call; instruction.operand = AccessTools.Method(patch, finish);
                code.Insert(i, push); inserted++;
            }
            // Exactly two stores must match; any other count throws, so the patch fails instead of
            // copying a wrong number of shots.
            if (inserted != 2) throw new InvalidOperationException("Drone shot creation changed");
            return code;
        }
    }

    [HarmonyPatch(typeof(Mecha), nameof(Mecha.PrepareRedeploy))]
    internal static class AmmoRedeployPatch
    {
        [HarmonyPostfix]
        static void Post(Mecha __instance)
        {
            // This applies only in a loaded game and only to the player's mecha, and it drops both
            // the bank and the saved chamber keys.
            if (!HexState.IsLoadedGame || __instance != GameMain.mainPlayer?.mecha) return;
            AmmoSlotFirePatch.DiscardChambers(__instance);
        }
    }

    // Runs the vanilla fire condition once for the selected ammo slot and once more for every other
    // loaded slot, swapping each slot's own chamber state into the mecha while it is ticked.
    [HarmonyPatch(typeof(Mecha), nameof(Mecha.TickAmmoFireCondition))]
    internal static class AmmoSlotFirePatch
    {
        /// <summary>
        /// This flag is set while Pre ticks the slots itself. Nested TickAmmoFireCondition calls
        /// then run vanilla, and SaveChambers and BeforeLoad can tell that a borrowed chamber is
        /// loaded.
        /// </summary>
        [ThreadStatic] private static bool runningSlot;

        /// <summary>
        /// This drops every bank but leaves the saved keys, so the next use rebuilds the bank from
        /// HexState.Bases.
        /// </summary>
        internal static void Reset()
            => banks = new ConditionalWeakTable<Mecha, AmmoBank>();

        // True when this mecha had a bank or saved chamber state was discarded.
        internal static bool DiscardChambers(Mecha mecha)
        {
            bool removed = banks.Remove(mecha);
            List<string> stale = new List<string>();
            // The keys are gathered first, because removing entries while enumerating a dictionary
            // throws.
            foreach (string key in HexState.Bases.Keys)
                if (key.StartsWith("ammoChamber", StringComparison.Ordinal)) stale.Add(key);
            foreach (string key in stale) HexState.Bases.Remove(key);
            return removed || stale.Count > 0;
        }

        /// <summary>
        /// Slots is indexed by the 1-based ammo slot number, and index 0 is unused. Main is the
        /// slot whose chamber currently sits in the mecha's own fields, or 0 for none; its entry in
        /// Slots is not current while it is loaded.
        /// </summary>
        private sealed class AmmoBank
        {
            internal Chamber[] Slots;
            internal int Main;
        }

        /// <summary>
        /// A bank lives only as long as its mecha, because the table keeps no strong reference to
        /// the key.
        /// </summary>
        private static ConditionalWeakTable<Mecha, AmmoBank> banks = new ConditionalWeakTable<Mecha, AmmoBank>();

        private struct Chamber
        {
            internal int Item;
            internal int Inc;
            internal int Bullets;
            internal int MuzzleFire;
            internal int RoundFire;
            internal int MuzzleIndex;

            internal static Chamber Read(Mecha mecha)
                => new Chamber { Item = mecha.ammoItemId, Inc = mecha.ammoInc, Bullets = mecha.ammoBulletCount,
                    MuzzleFire = mecha.ammoMuzzleFire, RoundFire = mecha.ammoRoundFire, MuzzleIndex = mecha.ammoMuzzleIndex };

            internal void Write(Mecha mecha)
            {
                mecha.ammoItemId = Item; mecha.ammoInc = Inc; mecha.ammoBulletCount = Bullets;
                mecha.ammoMuzzleFire = MuzzleFire; mecha.ammoRoundFire = RoundFire; mecha.ammoMuzzleIndex = MuzzleIndex;
            }
        }

        private static AmmoBank ReadBank(Mecha mecha)
        {
            // The chamber count is capped by both the declared size and the length of the grid
            // array.
            int slots = Math.Min(mecha.ammoStorage.size, mecha.ammoStorage.grids.Length);
            AmmoBank bank = new AmmoBank { Slots = new Chamber[slots + 1] };
            for (int slot = 1; slot < bank.Slots.Length; slot++)
            {
                // Keys look like "ammoChamber3.bullets", and a missing key reads as 0.
                string prefix = "ammoChamber" + slot + ".";
                bank.Slots[slot] = new Chamber { Item = ReadInt(prefix + "item"), Inc = ReadInt(prefix + "inc"),
                    Bullets = ReadInt(prefix + "bullets"), MuzzleFire = ReadInt(prefix + "muzzle"),
                    RoundFire = ReadInt(prefix + "round"), MuzzleIndex = ReadInt(prefix + "index") };
            }
            return bank;
        }

        private static int ReadInt(string key)
            => HexState.Bases.TryGetValue(key, out double value) ? (int)value : 0;

        internal static void SaveChambers()
        {
            Mecha mecha = GameMain.mainPlayer == null ? null : GameMain.mainPlayer.mecha;
            // Saving is skipped during a tick, because the mecha then holds a borrowed chamber and
            // the bank is only partly updated. The chamber held in the mecha for Main is not
            // written here.
            if (runningSlot || mecha == null || !banks.TryGetValue(mecha, out AmmoBank bank)) return;
            for (int slot = 1; slot < bank.Slots.Length; slot++)
            {
                Chamber chamber = bank.Slots[slot]; string prefix = "ammoChamber" + slot + ".";
                WriteInt(prefix + "item", chamber.Item); WriteInt(prefix + "inc", chamber.Inc); WriteInt(prefix + "bullets", chamber.Bullets);
                WriteInt(prefix + "muzzle", chamber.MuzzleFire); WriteInt(prefix + "round", chamber.RoundFire); WriteInt(prefix + "index", chamber.MuzzleIndex);
            }
        }

        private static void WriteInt(string key, int value)
        {
            // A zero value removes the key, and ReadInt returns 0 for a missing key, so the round
            // trip holds and empty chambers leave no keys behind.
            if (value == 0) HexState.Bases.Remove(key); else HexState.Bases[key] = value;
        }

        /// <summary>
        /// This returns false with laser boost on, or after moving the selected slot's stored
        /// chamber into an empty mecha chamber and clearing the stored copy. While a side slot is
        /// being ticked, findAnother is forced to false, and the result is true only when the
        /// borrowed chamber is empty.
        /// </summary>
        internal static bool BeforeLoad(Mecha mecha, ref bool findAnother)
        {
            if (Effects.LaserBoostOn) return false;
            if (runningSlot) { findAnother = false; return mecha.ammoBulletCount <= 0; }
            if (mecha.ammoBulletCount > 0 || GameMain.mainPlayer == null || mecha != GameMain.mainPlayer.mecha) return true;
            if (mecha.ammoSelectSlot <= 0 || mecha.ammoStorage == null || mecha.ammoStorage.grids == null) return true;
            // On first use the bank is built from the saved state.
            AmmoBank bank = banks.GetValue(mecha, ReadBank);
            int slot = mecha.ammoSelectSlot;
            if (slot >= bank.Slots.Length || bank.Slots[slot].Bullets <= 0) return true;
            bank.Slots[slot].Write(mecha); bank.Slots[slot] = default(Chamber); return false;
        }

        [HarmonyPrefix]
        static bool Pre(Mecha __instance, Mecha.DFireFunc fireCallback)
        {
            // A nested call made by this prefix runs the original method.
            if (runningSlot) return true;
            // With laser boost on, the original method is skipped and no slot is ticked.
            if (Effects.LaserBoostOn) return false;
            if (GameMain.mainPlayer == null || __instance != GameMain.mainPlayer.mecha) return true;
            StorageComponent storage = __instance.ammoStorage;
            int current = __instance.ammoSelectSlot;
            if (!Effects.AmmoAllOn || Effects.HardOff || current <= 0 || storage == null || storage.grids == null)
            {
                // Main is reset so that re-enabling the feature cannot park the mecha's chamber in
                // a slot it no longer belongs to.
                if (banks.TryGetValue(__instance, out AmmoBank disabled)) disabled.Main = 0;
                return true;
            }

            AmmoBank bank = banks.GetValue(__instance, ReadBank);
            int slots = Math.Min(storage.size, storage.grids.Length);
            // The bank grows when storage has gained slots, and new entries start empty; it never
            // shrinks.
            if (slots >= bank.Slots.Length) Array.Resize(ref bank.Slots, slots + 1);
            if (current > slots) return true;

            // When the selection has changed, the mecha's chamber belongs to the old Main, so it
            // is parked there and the new slot's stored chamber is loaded. Example: with Main at 1
            // and slot 3 selected, the mecha's chamber goes to Slots[1], and Slots[3] is written
            // to the mecha and then cleared.
            if (bank.Main > 0 && current != bank.Main)
            {
                bank.Slots[bank.Main] = Chamber.Read(__instance); bank.Slots[current].Write(__instance);
                bank.Slots[current] = default(Chamber);
            }
            else if (__instance.ammoBulletCount <= 0 && bank.Slots[current].Bullets > 0)
            {
                // When the selection is the same but the chamber has run dry, it is refilled from
                // the stored chamber, for example one that ReadBank restored from a save.
                bank.Slots[current].Write(__instance); bank.Slots[current] = default(Chamber);
            }
            bank.Main = current;
            // The selection and its state are saved so that the finally block can restore them
            // after the side slots run.
            int state = __instance.ammoSelectSlotState;
            Chamber main = Chamber.Read(__instance);
            runningSlot = true;
            try
            {
                __instance.TickAmmoFireCondition(fireCallback);
                // The main chamber and the slot state are read again after its own tick, so the
                // finally block writes back what the fire tick left.
                main = Chamber.Read(__instance); state = __instance.ammoSelectSlotState;
                for (int slot = 1; slot <= slots; slot++)
                {
                    // This skips the selected slot and any slot with no stored bullets and no
                    // items in its grid. Grids are 0-based, so slot 1 uses grids[0].
                    if (slot == current || (bank.Slots[slot].Bullets <= 0 && storage.grids[slot - 1].count <= 0)) continue;
                    __instance.ammoSelectSlot = slot;
                    bank.Slots[slot].Write(__instance);
                    try
                    {
                        // An empty borrowed chamber carries no item id into the tick.
                        if (__instance.ammoBulletCount <= 0) __instance.ammoItemId = 0;
                        __instance.TickAmmoFireCondition(fireCallback);
                    }
                    finally { bank.Slots[slot] = Chamber.Read(__instance); }
                }
            }
            finally
            {
                // The main chamber, selection, state and guard are always restored, even after an
                // exception, so the mecha leaves the tick as if only the selected slot were
                // active.
                main.Write(__instance); __instance.ammoSelectSlot = current;
                __instance.ammoSelectSlotState = state; runningSlot = false;
            }
            // Returning false skips the original method, because it has already run for every
            // slot.
            return false;
        }
    }
}
