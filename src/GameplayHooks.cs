/*
 * Rewrites and wraps game methods so that damage, free ingredients, proliferator rates, research,
 * mining, power, turret and backpack behaviour pass through static helpers that read Effects and
 * HexState. Install calls Patch once per target. Patch resolves helper names through Hook and
 * Helper and turns any exception into a logged warning, so a method whose instruction layout no
 * longer matches loses only its own hook. Transpilers find anchor instructions and throw when the
 * expected shape is absent. Shared state is the pendingRecipes roll cache, filled while inputs are
 * checked and cleared when production starts, plus two batch delegates bound once at install.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TallaDor {
  static class GameplayHooks {
    /// <summary>
    /// Plugin ID listed in the after set that Hook gives the storage hooks, so ReadStorageCaps and
    /// SortBackpack are applied after any patches registered under it.
    /// </summary>
    const string DeliverySlotsTweaks = "starfi5h.plugin.DeliverySlotsTweaks";
    /// <summary>
    /// RestoreLegacyStorageCaps replaces a slot stackSize equal to LegacyStackCap with the item's
    /// own cap after import. BackpackStackCap is 2^29-1; BackpackCap returns it for the player's
    /// backpack, and StoreAddSlotCap treats it as a marker so it is never kept as a slot's
    /// stackSize.
    /// </summary>
    const int LegacyStackCap = 1000000, BackpackStackCap = 536870911;
    /// <summary>
    /// RecipeFreeIndex returns this marker when the whole cycle is free. It returns -1 when nothing
    /// is free and a value of zero or more for the one free ingredient slot, so the marker must
    /// differ from every valid slot index.
    /// </summary>
    const int AllIngredients = -2;
    /// <summary>
    /// Indexed by damage type 0 to 3, matching the numbers RecordShot passes to AddAmmo and the
    /// type AmmoBonus receives.
    /// </summary>
    static readonly string[] ammoKeys = { "ammoKinetic", "ammoEnergy", "ammoBlast", "ammoMagnetic" };
    /// <summary>
    /// Signatures of the external per-machine batch methods bound in BindCondensedProduction; the
    /// machine structs go by ref to match those methods.
    /// </summary>
    delegate int AssemblerBatch(ref AssemblerComponent machine);
    delegate int LabBatch(ref LabComponent machine);
    /// <summary>
    /// One cached free-cycle decision for a machine, stored against its served array so a
    /// two-ingredient recipe rolls once per cycle instead of on every tick; it is rerolled when
    /// Recipe or Chance no longer match.
    /// </summary>
    sealed class PendingRecipe {
      internal RecipeExecuteData Recipe;
      internal double Chance;
      internal bool Free;
    }
    /// <summary>
    /// Running totals for one item while the backpack is sorted; long fields keep the sum of many
    /// int slots from overflowing.
    /// </summary>
    sealed class SortStack { internal long Count, Inc; }
    static AssemblerBatch assemblerBatch;
    static LabBatch labBatch;
    /// <summary>
    /// Keyed by the served array's identity, so each machine gets its own entry and the entry can
    /// go once that array is no longer referenced.
    /// </summary>
    static readonly ConditionalWeakTable<int[], PendingRecipe> pendingRecipes = new();

    internal static void Install(Harmony harmony) {
      // Binds the optional batch delegates; if the plugin is absent or binding fails they stay
      // null and the free-cycle code skips the call.
      BindCondensedProduction();
      // Kept in its own try so a failure there does not stop the hooks below from being installed.
      try { ExtendedDurability.Install(harmony); }
      catch (Exception ex) { Plugin.Log.LogError("Durability hooks: " + ex); }
      Patch(harmony, typeof(PlayerAction_Combat), "AmmoFireProcedure", nameof(CountShots));
      Patch(harmony, typeof(SkillSystem), "DamageObject", nameof(ResolveEnemyDamage));
      Patch(harmony, typeof(SkillSystem), "DamageGroundObjectByLocalCaster", nameof(ResolveEnemyDamage));
      Patch(harmony, typeof(SkillSystem), "DamageGroundObjectByRemoteCaster", nameof(ResolveEnemyDamage));
      Patch(harmony, typeof(AssemblerComponent), "InternalUpdate", nameof(SkipFreeIngredient));
      // The fourth argument is a postfix, so UpdateAssemblerNeeds runs after UpdateNeeds and can
      // clear entries for free ingredients.
      Patch(harmony, typeof(AssemblerComponent), "UpdateNeeds", null, nameof(UpdateAssemblerNeeds));
      Patch(harmony, typeof(LabComponent), "InternalUpdateAssemble", nameof(SkipFreeIngredient));
      // The research method is patched twice: once with BoostLabResearch as a prefix, the fifth
      // argument of the MethodBase overload, and once with the proliferator-rate transpiler.
      var labResearch = AccessTools.Method(typeof(LabComponent), nameof(LabComponent.InternalUpdateResearch));
      Patch(harmony, labResearch, null, null, nameof(BoostLabResearch));
      Patch(harmony, labResearch, nameof(ApplyProliferatorRates));
      Patch(harmony, typeof(UILabWindow), "_OnUpdate", nameof(ShowLabResearchRate));
      Patch(harmony, typeof(UITechTree), "RefreshDataValueText", nameof(ShowTechResearchRate));
      Patch(harmony, typeof(LabComponent), "UpdateNeedsAssemble", null, nameof(UpdateLabNeeds));
      foreach (var machineType in new[] { typeof(FractionatorComponent), typeof(EjectorComponent), typeof(SiloComponent) })
        Patch(harmony, machineType, "InternalUpdate", nameof(ApplyProliferatorRates));
      // The fractionator update receives this second transpiler after the proliferator one above;
      // each searches for its own anchors.
      Patch(harmony, typeof(FractionatorComponent), "InternalUpdate", nameof(ReturnFreeFractionatorFeed));
      Patch(harmony, typeof(PowerExchangerComponent), "CalculateActualEnergyPerTick", nameof(ApplyProliferatorRates));
      // These generator methods get both the proliferator-rate transpiler and, below, the
      // output-scaling transpiler.
      foreach (var method in new[] { "EnergyCap_Fuel", "EnergyCap_Gamma_Req", "MaxOutputCurrent_Gamma", "RequiresCurrent_Gamma" })
        Patch(harmony, typeof(PowerGeneratorComponent), method, nameof(ApplyProliferatorRates));
      foreach (var method in new[] { "EnergyCap_Fuel", "EnergyCap_Wind", "EnergyCap_PV", "EnergyCap_Gamma_Req",
          "MaxOutputCurrent_Gamma", "RequiresCurrent_Gamma", "EnergyCap_GTH", "GenEnergyByFuel" })
        Patch(harmony, typeof(PowerGeneratorComponent), method, nameof(ScaleGeneratorOutput));
      Patch(harmony, typeof(PowerSystem), "GameTick", nameof(ScaleGeneratorOutput));
      Patch(harmony, typeof(UIPowerGeneratorWindow), "_OnUpdate", nameof(ScaleGeneratorOutput));
      // GetPropValue also receives ShowTurretDurability below; the two rewrite different field
      // loads.
      Patch(harmony, typeof(ItemProto), nameof(ItemProto.GetPropValue), nameof(ScaleGeneratorTooltip));
      // SpeedLaserRecharge rewrites the method body and ApplyOceanRecovery runs as its postfix.
      Patch(harmony, typeof(Mecha), "UpdateCombatStats", nameof(SpeedLaserRecharge), nameof(ApplyOceanRecovery));
      Patch(harmony, typeof(DysonSphere), "Init", nameof(UseUnboostedSphereLuminosity));
      Patch(harmony, typeof(UIPlanetDetail), "RefreshDynamicProperties", null, nameof(RefreshPlanetPowerValues));
      Patch(harmony, typeof(ItemProto), nameof(ItemProto.GetPropValue), nameof(ShowTurretDurability));
      foreach (var method in new[] { "Shoot_Gauss", "Shoot_Plasma", "Shoot_LocalPlasma" })
        Patch(harmony, typeof(TurretComponent), method, nameof(ExtendTurretProjectiles));
      // Each SetPCState gets ReduceProliferatorPower, which picks its anchor by whether the
      // declaring type is the fractionator.
      foreach (var machineType in new[] { typeof(AssemblerComponent), typeof(LabComponent),
          typeof(EjectorComponent), typeof(SiloComponent), typeof(FractionatorComponent) })
        Patch(harmony, machineType, "SetPCState", nameof(ReduceProliferatorPower));
      // ApplyMiningRates is the prefix here, so it edits the mining arguments before vanilla reads
      // them.
      Patch(harmony, AccessTools.Method(typeof(MinerComponent), nameof(MinerComponent.InternalUpdate)), null, null,
        nameof(ApplyMiningRates));
      // Every public AddItem overload except AddItemForSort gets the cap-reading transpiler, and
      // Sort gets SortBackpack as a prefix that can replace the vanilla sort.
      foreach (var method in typeof(StorageComponent).GetMethods())
        if (method.Name.StartsWith("AddItem", StringComparison.Ordinal) && method.Name != nameof(StorageComponent.AddItemForSort))
          Patch(harmony, method, nameof(ReadStorageCaps));
        else if (method.Name == nameof(StorageComponent.Sort))
          Patch(harmony, method, null, null, nameof(SortBackpack));
      // Postfix, so the stack sizes Import has just read are the ones corrected.
      Patch(harmony, typeof(StorageComponent), nameof(StorageComponent.Import), null, nameof(RestoreLegacyStorageCaps));
      Patch(harmony, typeof(UIStorageGrid), "OnGridMouseDown", nameof(AllowBackpackGridStacking));
      Patch(harmony, typeof(StationComponent), "InternalTickRemote", nameof(RefundShipWarper));
      // Prefix, so ScaleCollector changes collectSpeedRate before vanilla uses it.
      Patch(harmony, AccessTools.Method(typeof(StationComponent), nameof(StationComponent.UpdateCollection)), null, null,
        nameof(ScaleCollector));
      // CaptureLoadedSave is the postfix and reads the load result through __result;
      // PrepareHexSnapshot below is a prefix and runs before SaveCurrentGame.
      Patch(harmony, AccessTools.Method(typeof(GameSave), nameof(GameSave.LoadCurrentGame)), null,
        nameof(CaptureLoadedSave), null);
      Patch(harmony, AccessTools.Method(typeof(GameSave), nameof(GameSave.SaveCurrentGame)), null, null,
        nameof(PrepareHexSnapshot));
      ProductionSpray.Install(harmony);
      // Looks for the optional RelicFunctionPatcher type in every loaded assembly; when none has
      // it, the three battle hooks below are skipped.
      var relicType = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType("DSP_Battle.RelicFunctionPatcher", false)).FirstOrDefault(type => type != null);
      if (relicType != null) {
        Patch(harmony, relicType, "DamageObjectPrePatch", nameof(ResolveBattleReduction));
        Patch(harmony, relicType, "DamageGroundObjectByLocalCasterPrePatch", nameof(ResolveBattleReduction));
        Patch(harmony, relicType, "DamageGroundObjectByRemoteCastPrePatch", nameof(ResolveBattleReduction));
      }
    }

    /// <summary>
    /// Resolves the method with AccessTools and hands it to the MethodBase overload, passing back
    /// its 1 or 0.
    /// </summary>
    internal static int Patch(Harmony harmony, Type type, string name, string transpiler, string postfix = null)
      => Patch(harmony, AccessTools.Method(type, name), transpiler, postfix);

    /// <summary>
    /// Returns 1 when Harmony accepts the patch and 0 on any failure, including an unresolved
    /// target; transpilers that throw during patching land in the same catch.
    /// </summary>
    static int Patch(Harmony harmony, MethodBase method, string transpiler, string postfix = null,
        string prefix = null) {
      try {
        // AccessTools returns null for a missing method, so the null is turned into an exception
        // to reach the shared warning path.
        if (method == null) throw new MissingMethodException();
        harmony.Patch(method, prefix: Hook(prefix), postfix: Hook(postfix), transpiler: Hook(transpiler));
        Plugin.Log.LogInfo($"gameplay hook: {method.DeclaringType.Name}.{method.Name}");
        return 1;
      } catch (Exception ex) { Plugin.Log.LogWarning($"gameplay hook failed ({transpiler ?? postfix ?? prefix}): {ex}"); return 0; }
    }

    /// <summary>
    /// Returns null for an empty hook slot, so Patch can pass all three hook kinds unconditionally.
    /// </summary>
    static HarmonyMethod Hook(string name) {
      if (name == null) return null;
      var hook = new HarmonyMethod(Helper(name));
      // Harmony applies this transpiler ahead of patches registered under the named plugin ID on
      // the same method.
      if (name == nameof(SkipFreeIngredient)) hook.before = new[] { "com.mandao.CondensedProduction" };
      // Priority 0 plus the after list place the storage hooks after other patches on those
      // methods.
      if (name == nameof(ReadStorageCaps) || name == nameof(SortBackpack)) { hook.priority = 0; hook.after = new[] { DeliverySlotsTweaks }; }
      return hook;
    }
    static MethodInfo Helper(string name) => AccessTools.Method(typeof(GameplayHooks), name);

    /// <summary>
    /// The single store to ammoBulletCount becomes a static call to RecordShot; the Mecha reference
    /// and new count already on the stack become its two arguments. Single throws if the store is
    /// missing or repeated, which Patch logs.
    /// </summary>
    static IEnumerable<CodeInstruction> CountShots(IEnumerable<CodeInstruction> instructions) {
      var bulletCount = AccessTools.Field(typeof(Mecha), nameof(Mecha.ammoBulletCount));
      var code = instructions.ToList();
      var store = code.Single(i => i.opcode == OpCodes.Stfld && Equals(i.operand, bulletCount));
      store.opcode = OpCodes.Call;
      store.operand = Helper(nameof(RecordShot));
      return code;
    }

    /// <summary>
    /// Performs the store first so the vanilla count is always kept, then counts the shot only for
    /// the main player's mecha and only while the AmmoDmgStack effects sum above zero.
    /// </summary>
    static void RecordShot(Mecha mecha, int remaining) {
      mecha.ammoBulletCount = remaining;
      if (mecha.player == null || mecha.player != GameMain.mainPlayer || Effects.Sum(HexKind.AmmoDmgStack) <= 0) return;
      switch (mecha.activeAmmoType) {
        case EAmmoType.Bullet: AddAmmo(0); break;                  // Kinetic
        // A cannon shot adds to both the kinetic and blast counters but to ammoFired only once.
        case EAmmoType.Cannon: AddAmmo(0); AddAmmo(2); break;      // Kinetic + Blast
        case EAmmoType.Plasma: AddAmmo(1); break;                  // Energy
        case EAmmoType.Missile: AddAmmo(2); break;                 // Blast
        case EAmmoType.EMCapsule: AddAmmo(3); break;               // Magnetic
        // Unknown ammo types return before ammoFired is raised.
        default: return;
      }
      HexState.Bases["ammoFired"] = GetCounter("ammoFired") + 1;
    }

    /// <summary>
    /// Increments the named counter in HexState.Bases, starting from zero when the key is absent.
    /// </summary>
    static void AddAmmo(int damageType) {
      var key = ammoKeys[damageType];
      HexState.Bases[key] = GetCounter(key) + 1;
    }

    /// <summary>
    /// __result is the load outcome and __0 the first argument, the save name. Nothing is recorded
    /// for a failed load, the menu demo, missing game data or an empty name.
    /// </summary>
    static void CaptureLoadedSave(bool __result, string __0) {
      if (!__result || DSPGame.IsMenuDemo || GameMain.data == null || string.IsNullOrEmpty(__0)) return;
      // Kept as a path when recursive saves are allowed, reduced to a file name otherwise.
      var relativePath = GameSave.AllowRecursive ? CommonUtils.ValidPathedFileName(__0) : CommonUtils.ValidFileName(__0);
      HexState.RecordNativeLoad(GameMain.data, relativePath);
    }

    static void PrepareHexSnapshot() {
      if (DSPGame.IsMenuDemo || GameMain.data == null) return;
      Plugin.EnsureSaveState();
      if (!HexState.CanSave) return;
      Effects.SyncKills();
      // Reads WizardDone before and after FlushWizardProduction; only when the flush itself
      // completes the wizard are all effects reapplied to the main mecha.
      bool wizardActivated = HexNew.WizardDone();
      HexNew.FlushWizardProduction();
      if (!wizardActivated && HexNew.WizardDone() && GameMain.mainPlayer?.mecha != null)
        Effects.ApplyAll(GameMain.mainPlayer.mecha);
      Watch.Award();
    }

    /// <summary>
    /// Missing counters read as zero, so callers need no existence check.
    /// </summary>
    static double GetCounter(string key)
      => HexState.Bases.TryGetValue(key, out var value) ? value : 0;

    internal static double AmmoCount() => GetCounter("ammoFired");
    internal static double LegacyAmmoCount() => GetCounter("ammoUsed");
    /// <summary>
    /// Product of the type's shot count, the AmmoDmgStack sum and StackEffect; 200 kinetic shots
    /// with a sum of 0.001 and a StackEffect of 1 give 0.2.
    /// </summary>
    internal static double AmmoBonus(int type) => GetCounter(ammoKeys[type]) * Effects.Sum(HexKind.AmmoDmgStack) * HexNew.StackEffect();

    /// <summary>
    /// In DamageObject the damage is argument 1, the target argument 3 and the caster argument 4;
    /// the two ground methods shift each by one. casterArgument holds the caster index, whose type
    /// field decides which side struck.
    /// </summary>
    static IEnumerable<CodeInstruction> ResolveEnemyDamage(IEnumerable<CodeInstruction> instructions, MethodBase original) {
      var codes = instructions.ToList();
      bool space = original.Name == nameof(SkillSystem.DamageObject);
      bool local = original.Name == nameof(SkillSystem.DamageGroundObjectByLocalCaster);
      byte casterArgument = (byte)(space ? 4 : 5);
      // Only the local-caster ground method takes SkillTargetLocal; the other two use SkillTarget,
      // so the type field must come from the matching struct.
      var targetType = local ? typeof(SkillTargetLocal) : typeof(SkillTarget);
      var targetKind = AccessTools.Field(targetType, "type");
      var evolveLevel = AccessTools.Field(typeof(EvolveData), "level");
      // The first load of EvolveData.level anchors the armour calculation; two instructions later
      // the constant 100 must be pushed, and any other shape throws so the method stays unpatched.
      int armor = codes.FindIndex(i => i.opcode == OpCodes.Ldfld && Equals(i.operand, evolveLevel));
      if (armor < 0 || codes[armor + 2].opcode != OpCodes.Ldc_I4_S || Convert.ToInt32(codes[armor + 2].operand) != 100)
        throw new InvalidOperationException("Enemy armor calculation changed");
      // The constant becomes a load of the caster, its type field and a call to ArmorScale, so the
      // value is 100 as before or 0 when penetration applies.
      var caster = codes[armor + 2];
      caster.opcode = OpCodes.Ldarg_S;
      caster.operand = casterArgument;
      codes.InsertRange(armor + 3, new[] {
        new CodeInstruction(OpCodes.Ldfld, targetKind),
        new CodeInstruction(OpCodes.Call, Helper(nameof(ArmorScale)))
      });
      // At the very start the damage argument is replaced with SpaceHit or GroundHit of damage,
      // target and caster type, before any vanilla code reads it. This insert comes after the
      // armour edit so the armour index found above was still valid.
      codes.InsertRange(0, new[] {
        new CodeInstruction(space ? OpCodes.Ldarg_1 : OpCodes.Ldarg_2),
        new CodeInstruction(space ? OpCodes.Ldarg_3 : OpCodes.Ldarg_S, space ? null : (object)(byte)4),
        new CodeInstruction(OpCodes.Ldarg_S, casterArgument),
        new CodeInstruction(OpCodes.Ldfld, targetKind),
        new CodeInstruction(OpCodes.Call, Helper(space ? nameof(SpaceHit) : nameof(GroundHit))),
        new CodeInstruction(OpCodes.Starg_S, (byte)(space ? 1 : 2))
      });
      return codes;
    }

    /// <summary>
    /// Player, Craft and None count as player side; everything else keeps vanilla damage and
    /// armour.
    /// </summary>
    static bool PlayerSide(ETargetType caster)
      => caster is ETargetType.Player or ETargetType.Craft or ETargetType.None;

    /// <summary>
    /// Value used in place of vanilla's 100: 0 only while penetration is on, HardOff is off and the
    /// caster is player side.
    /// </summary>
    static int ArmorScale(ETargetType caster)
      => Effects.PenetrationOn && !Effects.HardOff && PlayerSide(caster) ? 0 : 100;

    /// <summary>
    /// Applies the same armour edit to the optional battle plugin's damage prefixes and also wraps
    /// their extra reduction stages, each in a helper that shrinks the reduction when ArmorScale
    /// gives 0.
    /// </summary>
    static IEnumerable<CodeInstruction> ResolveBattleReduction(IEnumerable<CodeInstruction> instructions, MethodBase original) {
      var codes = instructions.ToList();
      bool space = original.Name == "DamageObjectPrePatch";
      byte casterArgument = (byte)(space ? 4 : 5);
      var targetType = original.Name == "DamageGroundObjectByLocalCasterPrePatch" ? typeof(SkillTargetLocal) : typeof(SkillTarget);
      var targetKind = AccessTools.Field(targetType, "type");
      var evolveLevel = AccessTools.Field(typeof(EvolveData), "level");
      int armor = codes.FindIndex(i => i.opcode == OpCodes.Ldfld && Equals(i.operand, evolveLevel));
      // The 100 constant must fall within the four instructions after the level load; the count is
      // clamped so FindIndex stays inside the list.
      int factorIndex = armor < 0 ? -1 : codes.FindIndex(armor + 1, Math.Min(4, codes.Count - armor - 1),
        i => i.opcode == OpCodes.Ldc_I4_S && Convert.ToInt32(i.operand) == 100);
      if (factorIndex < 0) throw new InvalidOperationException("DSP_Battle armor calculation changed");

      var multipliers = new List<int>();
      int percentStage = -1;
      var voidEnemyFactor = AccessTools.Field(AccessTools.TypeByName("DSP_Battle.Configs"), "voidEnemyTakeDamageFactor");
      // Scans only past the armour constant, so every recorded index lies above factorIndex.
      for (int i = factorIndex + 1; i + 3 < codes.Count; i++) {
        // First stage kind: the voidEnemyTakeDamageFactor field, an indexer call two instructions
        // on and a multiply after it. The indexer call's index is recorded so the looked-up factor
        // is wrapped before it is multiplied in.
        if (Equals(codes[i].operand, voidEnemyFactor) && codes[i + 2].opcode == OpCodes.Callvirt &&
            codes[i + 2].operand is MethodInfo getter && getter.Name == "get_Item" && codes[i + 3].opcode == OpCodes.Mul)
          multipliers.Add(i + 2);

        if (codes[i].opcode != OpCodes.Sub) continue;
        // Second stage kind: a subtraction between two multiplies with the float 0.05 four
        // instructions back; its result is wrapped as a factor whose full value is 1.
        if (i >= 5 && codes[i - 1].opcode == OpCodes.Mul && codes[i + 1].opcode == OpCodes.Mul &&
            codes[i - 4].opcode == OpCodes.Ldc_R4 && Convert.ToSingle(codes[i - 4].operand) == 0.05f)
          multipliers.Add(i);
        // Percent stage: 100 minus a value, multiplied, then divided by 100; the subtraction's
        // result goes through BattlePercentFactor, whose full value is 100.
        if (i >= 3 && codes[i - 3].opcode == OpCodes.Ldc_R4 && Convert.ToSingle(codes[i - 3].operand) == 100f &&
            codes[i + 1].opcode == OpCodes.Mul && codes[i + 2].opcode == OpCodes.Ldc_R4 &&
            Convert.ToSingle(codes[i + 2].operand) == 100f && codes[i + 3].opcode == OpCodes.Div)
          percentStage = i;
      }

      // The space prefix must show two factor stages and the percent stage, the ground prefixes
      // exactly one factor stage; anything else throws so no partial rewrite is applied.
      if (multipliers.Count != (space ? 2 : 1) || (space && percentStage < 0))
        throw new InvalidOperationException("DSP_Battle reduction stages changed");
      if (space) codes.InsertRange(percentStage + 1, new[] {
        new CodeInstruction(OpCodes.Ldarg_S, casterArgument),
        new CodeInstruction(OpCodes.Ldfld, targetKind),
        new CodeInstruction(OpCodes.Call, Helper(nameof(BattlePercentFactor)))
      });
      // Factor stages are inserted from the last index back so the earlier recorded indices stay
      // valid.
      for (int i = multipliers.Count - 1; i >= 0; i--)
        codes.InsertRange(multipliers[i] + 1, new[] {
          new CodeInstruction(OpCodes.Ldarg_S, casterArgument),
          new CodeInstruction(OpCodes.Ldfld, targetKind),
          new CodeInstruction(OpCodes.Call, Helper(nameof(BattleDamageFactor)))
        });

      // The armour constant is edited last because it precedes every other recorded index.
      var caster = codes[factorIndex];
      caster.opcode = OpCodes.Ldarg_S;
      caster.operand = casterArgument;
      codes.InsertRange(factorIndex + 1, new[] {
        new CodeInstruction(OpCodes.Ldfld, targetKind),
        new CodeInstruction(OpCodes.Call, Helper(nameof(ArmorScale)))
      });
      return codes;
    }

    static float BattleDamageFactor(float factor, ETargetType caster) => PenetrateReduction(factor, 1f, caster);
    static float BattlePercentFactor(float percent, ETargetType caster) => PenetrateReduction(percent, 100f, caster);
    /// <summary>
    /// Moves a reduction factor toward its full value by half of WizMul, at most all the way: 0.6
    /// with full 1 and WizMul 1 becomes 0.6 + 0.4 × 0.5 = 0.8, and WizMul 2 or more gives 1.
    /// Factors at or above full, and hits where ArmorScale is not 0, are unchanged.
    /// </summary>
    static float PenetrateReduction(float factor, float full, ETargetType caster) {
      if (factor >= full || ArmorScale(caster) != 0) return factor;
      return (float)(factor + (full - factor) * Math.Min(1d, 0.5 * HexNew.WizMul()));
    }

    /// <summary>
    /// Only enemy targets whose astroId is a space-sector astro are boosted.
    /// </summary>
    static int SpaceHit(int damage, ref SkillTarget target, ETargetType caster) {
      if (target.type != ETargetType.Enemy || !SpaceSector.IsSectorAstro(target.astroId)) return damage;
      return OutgoingHit(damage, caster);
    }

    /// <summary>
    /// Ground hits boost any enemy target without a location check.
    /// </summary>
    static int GroundHit(int damage, ref SkillTargetLocal target, ETargetType caster)
      => target.type == ETargetType.Enemy ? OutgoingHit(damage, caster) : damage;

    /// <summary>
    /// Non-positive damage, enemy-side casters and HardOff keep the damage. Otherwise it is
    /// multiplied by the active multiplier and, on a crit roll, by 1 plus the crit extra: 1000 at
    /// 1.5 with a 0.5 extra gives 2250 on a crit and 1500 without. The result is rounded and
    /// clamped to int.MaxValue.
    /// </summary>
    static int OutgoingHit(int damage, ETargetType caster) {
      if (damage <= 0 || !PlayerSide(caster) || Effects.HardOff) return damage;
      double multiplier = Effects.ActiveDamageMultiplier;
      double bonus = Effects.OutgoingCritExtra;
      if (bonus > 0 && Effects.Roll(Effects.CritChanceRaw())) multiplier *= 1 + bonus;
      return (int)Math.Min(int.MaxValue, Math.Round(damage * multiplier));
    }

    /// <summary>
    /// Returns the index of the third ingredient with both a positive item and a positive quantity,
    /// or -1 when fewer qualify; items {1, 0, 2, 3} with all quantities 1 give 3, since slot 1 is
    /// skipped.
    /// </summary>
    internal static int FreeIngredientIndex(int count, Func<int, int> item, Func<int, int> quantity) {
      int used = 0;
      for (int i = 0; i < count; i++)
        if (item(i) > 0 && quantity(i) > 0 && ++used == 3) return i;
      return -1;
    }

    /// <summary>
    /// Resolves the plugin through the BepInEx chainloader; nothing happens when it is not loaded
    /// or has no instance.
    /// </summary>
    static void BindCondensedProduction() {
      if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.mandao.CondensedProduction", out var plugin) || plugin.Instance == null) return;
      try {
        // throwOnError is true, so a missing type ends in the catch and is logged, as does a
        // failed delegate creation.
        var engine = plugin.Instance.GetType().Assembly.GetType("CondensedProduction.MultEngine", true);
        assemblerBatch = (AssemblerBatch)Delegate.CreateDelegate(typeof(AssemblerBatch),
          AccessTools.Method(engine, "GetAsmKConsume"));
        labBatch = (LabBatch)Delegate.CreateDelegate(typeof(LabBatch),
          AccessTools.Method(engine, "GetLabKConsume"));
        Plugin.Log.LogInfo("CondensedProduction free batch integration active");
      } catch (Exception ex) { Plugin.Log.LogWarning("CondensedProduction batch API: " + ex); }
    }

    /// <summary>
    /// When the whole cycle is free and the delegate is bound, it is called on a struct copy with
    /// served cleared. Whatever that method writes stays on the copy, and the machine's served
    /// array is out of its reach. Its return value is unused; the free index is returned as
    /// computed.
    /// </summary>
    static int AssemblerFreeIndex(ref AssemblerComponent assembler) {
      int free = RecipeFreeIndex(assembler.recipeExecuteData, assembler.served, true, true);
      if (free == AllIngredients && assemblerBatch != null) { var copy = assembler; copy.served = null; assemblerBatch(ref copy); }
      return free;
    }
    /// <summary>
    /// Passes eureka as false, so labs never get a single free ingredient, only whole free cycles.
    /// </summary>
    static int LabFreeIndex(ref LabComponent lab) {
      int free = RecipeFreeIndex(lab.recipeExecuteData, lab.served, true, false);
      if (free == AllIngredients && labBatch != null) { var copy = lab; copy.served = null; labBatch(ref copy); }
      return free;
    }

    /// <summary>
    /// HardOff, SafeMode or missing recipe arrays give -1. A single free slot needs both eureka and
    /// RecipeFreeOn; whole free cycles need a positive FreeCycleChance.
    /// </summary>
    static int RecipeFreeIndex(RecipeExecuteData recipe, int[] served, bool allowRoll, bool eureka) {
      if (Effects.HardOff || Effects.SafeMode || recipe?.requires == null || recipe.requireCounts == null) return -1;
      double chance = Effects.FreeCycleChance;
      eureka &= Effects.RecipeFreeOn;
      if (chance <= 0 && !eureka) return -1;
      int used = 0;
      // Counts valid ingredients over the shorter array. At the third one the answer is fixed:
      // that slot when eureka holds, otherwise -1, so recipes with three or more ingredients never
      // get a whole free cycle.
      for (int i = 0; i < Math.Min(recipe.requires.Length, recipe.requireCounts.Length); i++) {
        if (recipe.requires[i] <= 0 || recipe.requireCounts[i] <= 0) continue;
        if (++used == 3) return eureka ? i : -1;
      }
      if (chance <= 0) return -1;
      // One ingredient is free whenever the chance is positive; two are free outright at a chance
      // of 1 or more. Zero ingredients fall through to -1.
      if (used == 1 || used == 2 && chance >= 1) return AllIngredients;
      // Two ingredients with a chance between 0 and 1 are rolled, but only when rolling is allowed
      // and a served array exists to key the cache; the needs postfixes pass allowRoll false and
      // get -1 here.
      if (used != 2 || !allowRoll || served == null) return -1;

      var pending = pendingRecipes.GetValue(served, _ => new PendingRecipe());
      // A roll is kept until the recipe object or chance changes: with chance 0.3 the first tick
      // rolls once, and later ticks reuse that result until FinishRecipeStart removes the entry.
      if (pending.Recipe != recipe || pending.Chance != chance) {
        pending.Recipe = recipe;
        pending.Chance = chance;
        pending.Free = Effects.Roll(chance);
      }
      return pending.Free ? AllIngredients : -1;
    }

    /// <summary>
    /// Runs right after production starts, so the next cycle gets a fresh roll.
    /// </summary>
    static void FinishRecipeStart(int[] served) {
      if (Effects.FreeCycleChance > 0 && served != null) pendingRecipes.Remove(served);
    }

    /// <summary>
    /// Finds the branch taken when fractionSuccess is false and adds a jump to the same target,
    /// placed just after the following finally block and taken whenever FreeFractionatorFeed is
    /// true.
    /// </summary>
    static IEnumerable<CodeInstruction> ReturnFreeFractionatorFeed(IEnumerable<CodeInstruction> instructions) {
      var codes = instructions.ToList();
      var success = AccessTools.Field(typeof(FractionatorComponent), "fractionSuccess");
      int successRead = codes.FindIndex(i => i.opcode == OpCodes.Ldfld && Equals(i.operand, success));
      if (successRead < 0 || codes[successRead + 1].opcode != OpCodes.Brfalse &&
          codes[successRead + 1].opcode != OpCodes.Brfalse_S) throw new InvalidOperationException("Fractionator input return branch changed");
      // The target must lie past the end of that finally block, since the new jump leaves from
      // just after it.
      var returnFeed = (Label)codes[successRead + 1].operand;
      int returnAt = codes.FindIndex(i => i.labels.Contains(returnFeed));
      int finallyEnd = codes.FindIndex(successRead + 2, i => i.opcode == OpCodes.Endfinally);
      if (returnAt <= finallyEnd || finallyEnd < 0) throw new InvalidOperationException("Fractionator production registers changed");
      int feed = finallyEnd + 1;
      var freeFeed = new CodeInstruction(OpCodes.Call, Helper(nameof(FreeFractionatorFeed)));
      // Labels move onto the inserted call so any branch that targeted this point runs the check
      // first.
      freeFeed.labels.AddRange(codes[feed].labels);
      codes[feed].labels.Clear();
      codes.InsertRange(feed, new[] { freeFeed, new CodeInstruction(OpCodes.Brtrue, returnFeed) });
      return codes;
    }

    /// <summary>
    /// Any positive chance counts; unlike assemblers, nothing is rolled.
    /// </summary>
    static bool FreeFractionatorFeed() => Effects.FreeCycleChance > 0 && !Effects.HardOff && !Effects.SafeMode;

    /// <summary>
    /// True for every slot when the whole cycle is free, otherwise only for the one free slot.
    /// </summary>
    static bool SkipIngredient(int slot, int free) => free == AllIngredients || slot == free;

    /// <summary>
    /// Passes the machine's own incUsed by ref so RecipeProliferator can set it.
    /// </summary>
    static int AssemblerRecipeProliferator(int level, int free,
        ref AssemblerComponent machine) => RecipeProliferator(level, free, machine.recipeExecuteData,
        machine.served, machine.incServed, ref machine.incUsed);
    static int LabRecipeProliferator(int level, int free,
        ref LabComponent machine) => RecipeProliferator(level, free, machine.recipeExecuteData,
        machine.served, machine.incServed, ref machine.incUsed);

    /// <summary>
    /// Only for whole free cycles, the level vanilla would use is replaced. Starting at 10, it
    /// drops to the lowest per-ingredient level, incServed divided by served, each raised to at
    /// least the PaintAmount(1) floor. With served {4, 6} and incServed {8, 6} the levels are 2 and
    /// 1, so the result is the larger of 1 and the floor. No valid ingredients gives 10.
    /// </summary>
    static int RecipeProliferator(int level, int free, RecipeExecuteData recipe,
        int[] served, int[] incServed, ref bool incUsed) {
      if (free != AllIngredients) return level;
      int result = 10, floor = ProductionSpray.PaintAmount(1, 0);
      for (int i = 0; i < Math.Min(recipe.requires.Length, recipe.requireCounts.Length); i++) {
        if (recipe.requires[i] <= 0 || recipe.requireCounts[i] <= 0) continue;
        int progress = served != null && incServed != null && i < served.Length && i < incServed.Length &&
            served[i] > 0 ? incServed[i] / served[i] : 0;
        result = Math.Min(result, Math.Max(floor, progress));
      }
      // incUsed is set for a positive level and never cleared here.
      if (result > 0) incUsed = true;
      return result;
    }

    /// <summary>
    /// Handles assembler InternalUpdate and lab InternalUpdateAssemble. It finds the two input
    /// loops by their backward branches and adds a skip for free slots to each body. It computes
    /// the free index once into a new local before the loops, routes the starting proliferator
    /// level through the recipe helper, and calls FinishRecipeStart once production starts.
    /// </summary>
    static IEnumerable<CodeInstruction> SkipFreeIngredient(IEnumerable<CodeInstruction> instructions,
        ILGenerator generator, MethodBase original) {
      var codes = instructions.ToList();
      // The first load of requireCounts marks where the input loops begin; the free-index setup
      // goes two instructions before it.
      int firstInput = codes.FindIndex(i => i.opcode == OpCodes.Ldfld && Equals(i.operand, AccessTools.Field(typeof(RecipeExecuteData), nameof(RecipeExecuteData.requireCounts))));
      if (firstInput < 0) throw new InvalidOperationException("Assembler input loops not found");
      var inputEnds = new List<int>();
      // A loop end is a blt whose target lies between the anchor and the branch; the instructions
      // five and four before it must be the +1 increment.
      for (int index = firstInput + 5; index < codes.Count && inputEnds.Count < 2; index++) {
        if (codes[index].opcode != OpCodes.Blt && codes[index].opcode != OpCodes.Blt_S) continue;
        var body = (Label)codes[index].operand;
        int start = codes.FindIndex(c => c.labels.Contains(body));
        if (start > firstInput && start < index) {
          if (codes[index - 5].opcode != OpCodes.Ldc_I4_1 || codes[index - 4].opcode != OpCodes.Add)
            throw new InvalidOperationException("Assembler input loop changed");
          inputEnds.Add(index);
        }
      }
      if (inputEnds.Count != 2) throw new InvalidOperationException("Assembler input loops changed");

      bool lab = original.DeclaringType == typeof(LabComponent);
      var served = AccessTools.Field(original.DeclaringType, "served");
      var replicating = AccessTools.Field(original.DeclaringType, "replicating");
      // The first store of true into replicating after the second loop is where production starts.
      int productionStart = codes.FindIndex(inputEnds[1] + 1,
        i => i.opcode == OpCodes.Stfld && Equals(i.operand, replicating));
      if (productionStart < 0 || codes[productionStart - 1].opcode != OpCodes.Ldc_I4_1)
        throw new InvalidOperationException("Production start changed");
      codes.InsertRange(productionStart + 1, new[] {
        new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, served), new CodeInstruction(OpCodes.Call, Helper(nameof(FinishRecipeStart)))
      });
      var freeIndex = generator.DeclareLocal(typeof(int));

      // The constant 10 within ten instructions after the first loop is the initial proliferator
      // level; the free index and machine are pushed after it so the helper returns the level to
      // use.
      int levels = codes.FindIndex(inputEnds[0] + 1, i => i.opcode == OpCodes.Ldc_I4_S && Convert.ToInt32(i.operand) == 10);
      if (levels < 0 || levels > inputEnds[0] + 10) throw new InvalidOperationException("Production proliferator initialization changed");
      codes.InsertRange(levels + 1, new[] {
        new CodeInstruction(OpCodes.Ldloc, freeIndex), new CodeInstruction(OpCodes.Ldarg_0),
        new CodeInstruction(OpCodes.Call, Helper(lab ? nameof(LabRecipeProliferator) : nameof(AssemblerRecipeProliferator)))
      });
      // The three instructions just inserted sit before the second loop's end, so its recorded
      // index moves by three.
      inputEnds[1] += 3;
      // Loops are handled from last to first so inserting into the second cannot shift the first.
      // skip labels the instruction just before the +1, and a copy of the instruction two before
      // the branch supplies SkipIngredient's slot argument.
      for (int j = inputEnds.Count - 1; j >= 0; j--) {
        int end = inputEnds[j];
        var skip = generator.DefineLabel();
        codes[end - 6].labels.Add(skip);
        var body = (Label)codes[end].operand;
        int at = codes.FindIndex(i => i.labels.Contains(body));
        var slotLoad = new CodeInstruction(codes[end - 2].opcode, codes[end - 2].operand);
        // The body label moves to the new check, so every pass, including the first, asks
        // SkipIngredient before running the body for that slot.
        codes[at].labels.Remove(body);
        slotLoad.labels.Add(body);
        codes.InsertRange(at, new[] {
          slotLoad, new CodeInstruction(OpCodes.Ldloc, freeIndex),
          new CodeInstruction(OpCodes.Call, Helper(nameof(SkipIngredient))),
          new CodeInstruction(OpCodes.Brtrue, skip)
        });
      }
      // Done last because it inserts before every other edit; labels move onto the new first
      // instruction so branches into this point also compute the free index.
      var startFree = new CodeInstruction(OpCodes.Ldarg_0);
      startFree.labels.AddRange(codes[firstInput - 2].labels);
      codes[firstInput - 2].labels.Clear();
      codes.InsertRange(firstInput - 2, new[] {
        startFree, new CodeInstruction(OpCodes.Call, Helper(lab ? nameof(LabFreeIndex) : nameof(AssemblerFreeIndex))),
        new CodeInstruction(OpCodes.Stloc, freeIndex)
      });
      // Labs also pass every read of speed in the assembly update through LabAssemblySpeed.
      if (lab) {
        var speed = AccessTools.Field(typeof(LabComponent), nameof(LabComponent.speed));
        for (int i = codes.Count - 1; i >= 0; i--)
          if (codes[i].opcode == OpCodes.Ldfld && Equals(codes[i].operand, speed))
            codes.Insert(i + 1, new CodeInstruction(OpCodes.Call, Helper(nameof(LabAssemblySpeed))));
      }
      // The rewritten list also gets the proliferator-rate edit, which expects two table lookups
      // for these two methods.
      return ApplyProliferatorRates(codes, original);
    }

    /// <summary>
    /// A speed of 10000 with a multiplier of 1.5 gives 15000; the product is truncated and clamped
    /// to int.MaxValue. Under HardOff the speed passes through.
    /// </summary>
    static int LabAssemblySpeed(int speed)
      => (int)Math.Min(int.MaxValue, speed * (Effects.HardOff ? 1 : Effects.LabSpeedMultiplier));

    /// <summary>
    /// Prefix writing back the second argument, the research speed, so vanilla researches at the
    /// scaled rate.
    /// </summary>
    static void BoostLabResearch(ref float __1) => __1 = LabResearchSpeed(__1);
    /// <summary>
    /// Returns speed unchanged under HardOff, at a multiplier of exactly 1, or for non-positive
    /// speed; otherwise 2 at 1.5 gives 3.
    /// </summary>
    static float LabResearchSpeed(float speed) {
      double multiplier = Effects.HardOff ? 1 : Effects.LabSpeedMultiplier;
      return multiplier == 1 || speed <= 0 ? speed : (float)(speed * multiplier);
    }
    /// <summary>
    /// The scale call goes right after the float conversion of techSpeed, so only the value shown
    /// in the window changes.
    /// </summary>
    static IEnumerable<CodeInstruction> ShowLabResearchRate(IEnumerable<CodeInstruction> instructions) {
      var codes = instructions.ToList();
      var field = AccessTools.Field(typeof(GameHistoryData), nameof(GameHistoryData.techSpeed));
      int read = codes.FindIndex(i => i.opcode == OpCodes.Ldfld && Equals(i.operand, field));
      if (read < 0 || read + 1 >= codes.Count || codes[read + 1].opcode != OpCodes.Conv_R4)
        throw new InvalidOperationException("Lab research rate display changed");
      codes.Insert(read + 2, new CodeInstruction(OpCodes.Call, Helper(nameof(LabResearchSpeed))));
      return codes;
    }

    // The tech-tree date estimate reads the same lab speed field directly before
    // formatting it for display, so it needs the same read-only presentation hook.
    static IEnumerable<CodeInstruction> ShowTechResearchRate(IEnumerable<CodeInstruction> instructions) {
      var codes = instructions.ToList();
      var field = AccessTools.Field(typeof(GameHistoryData), nameof(GameHistoryData.techSpeed));
      var toString = AccessTools.Method(typeof(int), nameof(int.ToString), new[] { typeof(string) });
      int patched = 0;
      // Each match is the address of techSpeed, a format string and int.ToString(string). Loading
      // the value instead of its address lets the static FormatTechResearchRate take the same two
      // stack items.
      for (int i = 0; i + 2 < codes.Count; i++) {
        if (codes[i].opcode != OpCodes.Ldflda || !Equals(codes[i].operand, field) ||
            codes[i + 1].opcode != OpCodes.Ldstr || !Equals(codes[i + 2].operand, toString)) continue;
        codes[i].opcode = OpCodes.Ldfld;
        codes[i + 2].operand = Helper(nameof(FormatTechResearchRate));
        patched++;
      }
      // No match throws, and Patch logs the failure.
      if (patched == 0) throw new InvalidOperationException("Tech tree research rate display changed");
      return codes;
    }

    /// <summary>
    /// The int speed is scaled as a float and formatted with the same format string.
    /// </summary>
    static string FormatTechResearchRate(int speed, string format)
      => LabResearchSpeed(speed).ToString(format);

    static IEnumerable<CodeInstruction> SpeedLaserRecharge(IEnumerable<CodeInstruction> instructions) {
      var codes = instructions.ToList();
      // The single load of hpRecover becomes a call to ExtendedDurability.Recover, which consumes
      // the same Mecha reference.
      var hpRecover = codes.Single(op => op.LoadsField(AccessTools.Field(typeof(Mecha), nameof(Mecha.hpRecover))));
      hpRecover.opcode = OpCodes.Call;
      hpRecover.operand = AccessTools.Method(typeof(ExtendedDurability), nameof(ExtendedDurability.Recover));
      var power = AccessTools.PropertyGetter(typeof(Mecha), nameof(Mecha.reactorPowerForWeaponEnhanced));
      var laserActive = AccessTools.Field(typeof(Mecha), nameof(Mecha.laserActive));
      int active = codes.FindIndex(i => i.opcode == OpCodes.Ldfld && Equals(i.operand, laserActive));
      // The first weapon-power getter call after the laserActive load is the recharge value; its
      // result is passed through LaserRechargeRate.
      int replenish = codes.FindIndex(active + 1, i => i.opcode == OpCodes.Call && Equals(i.operand, power));
      if (active < 0 || replenish <= active)
        throw new InvalidOperationException("Laser recharge calculation changed");
      codes.Insert(replenish + 1, new CodeInstruction(OpCodes.Call, Helper(nameof(LaserRechargeRate))));
      return codes;
    }

    /// <summary>
    /// With LaserBoostOn and WizMul 1 the rate becomes 11 times the vanilla rate.
    /// </summary>
    static double LaserRechargeRate(double rate)
      => Effects.LaserBoostOn ? rate * (1 + 10 * HexNew.WizMul()) : rate;

    static IEnumerable<CodeInstruction> UseUnboostedSphereLuminosity(IEnumerable<CodeInstruction> instructions) {
      var codes = instructions.ToList();
      var getter = AccessTools.PropertyGetter(typeof(StarData), nameof(StarData.dysonLumino));
      // The single dysonLumino getter call becomes Effects.SphereInitializationLuminosity, which
      // takes the same StarData from the stack.
      var luminosity = codes.Single(op => op.opcode == OpCodes.Callvirt && Equals(op.operand, getter));
      luminosity.opcode = OpCodes.Call;
      luminosity.operand = AccessTools.Method(typeof(Effects), nameof(Effects.SphereInitializationLuminosity));
      return codes;
    }

    /// <summary>
    /// Fractionators scale the first double element read after the powerTableRatio load; the other
    /// machines scale the value summed just before SetRequiredEnergy(bool, int), which must be an
    /// add.
    /// </summary>
    static IEnumerable<CodeInstruction> ReduceProliferatorPower(IEnumerable<CodeInstruction> instructions, MethodBase original) {
      var codes = instructions.ToList();
      bool fractionator = original.DeclaringType == typeof(FractionatorComponent);
      int start;
      if (fractionator) {
        var ratio = AccessTools.Field(typeof(Cargo), nameof(Cargo.powerTableRatio));
        start = codes.FindIndex(i => i.opcode == OpCodes.Ldsfld && Equals(i.operand, ratio));
        start = start < 0 ? -1 : codes.FindIndex(start + 1,
          i => i.opcode == OpCodes.Ldelem_R8);
      } else {
        var setEnergy = AccessTools.Method(typeof(PowerConsumerComponent), nameof(PowerConsumerComponent.SetRequiredEnergy), new[] { typeof(bool), typeof(int) });
        int setRequired = codes.FindIndex(op => op.opcode == OpCodes.Call && Equals(op.operand, setEnergy));
        start = setRequired - 1;
        if (start >= 0 && codes[start].opcode != OpCodes.Add) start = -1;
      }
      if (start < 0) throw new InvalidOperationException("Proliferator power calculation changed");
      codes.Insert(start + 1, new CodeInstruction(OpCodes.Call,
        Helper(fractionator ? nameof(ScaleFractionatorPower) : nameof(ScaleProliferatorPower))));
      return codes;
    }

    /// <summary>
    /// Only the part above 1000 is scaled: 1500 with SprayPowerKeep 0.4 gives 1000 + 200 = 1200.
    /// Values at or below 1000, HardOff and SafeMode pass through.
    /// </summary>
    static int ScaleProliferatorPower(int perMille) => perMille <= 1000 || Effects.HardOff || Effects.SafeMode
      ? perMille : 1000 + (int)Math.Round((perMille - 1000) * Effects.SprayPowerKeep);

    /// <summary>
    /// Same rule as a ratio: 2.0 with SprayPowerKeep 0.4 gives 1.4.
    /// </summary>
    static double ScaleFractionatorPower(double factor) => factor <= 1 || Effects.HardOff || Effects.SafeMode
      ? factor : 1 + (factor - 1) * Effects.SprayPowerKeep;

    /// <summary>
    /// Wraps each double read from incTableMilli or accTableMilli with the output or speed helper;
    /// the scan runs from the end so inserting after a lookup leaves earlier indices intact.
    /// </summary>
    static IEnumerable<CodeInstruction> ApplyProliferatorRates(IEnumerable<CodeInstruction> instructions, MethodBase original = null) {
      var codes = instructions.ToList();
      var output = AccessTools.Field(typeof(Cargo), nameof(Cargo.incTableMilli));
      var speed = AccessTools.Field(typeof(Cargo), nameof(Cargo.accTableMilli));
      int patched = 0;
      for (int i = codes.Count - 1; i >= 0; i--) {
        if (codes[i].opcode != OpCodes.Ldsfld || !Equals(codes[i].operand, output) && !Equals(codes[i].operand, speed)) continue;
        int next = codes.FindIndex(i + 1, inst => inst.opcode == OpCodes.Ldelem_R8);
        // The element read must follow within ten instructions of the table load.
        if (next < 0 || next - i > 10) throw new InvalidOperationException("Proliferator level lookup changed");
        var helper = Equals(codes[i].operand, output) ? nameof(ProliferatorOutput) : nameof(ProliferatorSpeed);
        codes.Insert(next + 1, new CodeInstruction(OpCodes.Call, Helper(helper)));
        patched++;
      }
      // Assembler update, lab assembly and EnergyCap_Fuel must show two lookups, and every other
      // hooked method exactly one; a null original also expects two.
      bool singleTable = original != null && original.DeclaringType != typeof(AssemblerComponent) &&
        (original.DeclaringType != typeof(LabComponent) || original.Name != nameof(LabComponent.InternalUpdateAssemble)) &&
        original.Name != "EnergyCap_Fuel";
      int expected = singleTable ? 1 : 2;
      if (patched != expected) throw new InvalidOperationException("Proliferator lookups changed");
      return codes;
    }

    /// <summary>
    /// A bonus of 0.25 with a multiplier of 2 becomes 0.5; SafeMode or HardOff leave it unchanged.
    /// </summary>
    static double ProliferatorOutput(double bonus) => Effects.SafeMode || Effects.HardOff ? bonus : bonus * Effects.ProliferatorOutputMultiplier;
    static double ProliferatorSpeed(double bonus) => Effects.SafeMode || Effects.HardOff ? bonus : bonus * Effects.ProliferatorSpeedMultiplier;

    /// <summary>
    /// Uses allowRoll false, so a two-ingredient recipe waiting on a roll keeps requesting its
    /// inputs.
    /// </summary>
    static void UpdateAssemblerNeeds(ref AssemblerComponent __instance)
      => SilenceNeeds(__instance.needs, RecipeFreeIndex(__instance.recipeExecuteData, __instance.served, false, true));
    static void UpdateLabNeeds(ref LabComponent __instance)
      => SilenceNeeds(__instance.needs, RecipeFreeIndex(__instance.recipeExecuteData, __instance.served, false, false));
    /// <summary>
    /// Clears all needs for a whole free cycle or one entry for a single free slot; indices outside
    /// the array are ignored.
    /// </summary>
    static void SilenceNeeds(int[] needs, int free) {
      if (needs == null) return;
      if (free == AllIngredients) Array.Clear(needs, 0, needs.Length);
      else if (free >= 0 && free < needs.Length) needs[free] = 0;
    }

    /// <summary>
    /// __0 is the first argument of UpdateCombatStats, passed on unchanged; only the main player's
    /// mecha is affected.
    /// </summary>
    static void ApplyOceanRecovery(Mecha __instance, double __0) {
      if (__instance != GameMain.mainPlayer?.mecha) return;
      Effects.ApplyOceanRecovery(__instance, __0);
    }

    /// <summary>
    /// Rows are told apart by icon: the sprite8 row is rewritten from windStrength and the sprite9
    /// row from luminosity, while other rows keep their text.
    /// </summary>
    static void RefreshPlanetPowerValues(UIPlanetDetail __instance,
        List<UIResAmountEntry> ___entries, Sprite ___sprite8, Sprite ___sprite9,
        UIResAmountEntry ___tipEntry) {
      var planet = __instance.planet;
      if (planet == null || ___entries == null) return;
      foreach (var entry in ___entries) {
        if (entry == null || entry.valueText == null || entry.iconImage == null) continue;
        var sprite = entry.iconImage.sprite;
        if (sprite == null) continue;
        if (sprite == ___sprite8) entry.valueString = FormatPlanetUtilization(planet.windStrength);
        else if (sprite == ___sprite9) entry.valueString = FormatPlanetUtilization(planet.luminosity);
      }
      EarthAwakening.RefreshKnownMinerals(__instance, ___entries, ___tipEntry);
    }

    /// <summary>
    /// 1.25 gives "125 %"; a midpoint such as 0.005 × 100 = 0.5 rounds away from zero to "1 %".
    /// </summary>
    static string FormatPlanetUtilization(float value)
      => Math.Round(value * 100d, MidpointRounding.AwayFromZero).ToString("0") + " %";

    /// <summary>
    /// Before each lifetime store the turret's PrefabDesc is pushed and ScaleTurretProjectileLife
    /// called, so the stored value is already scaled; the parameter index is offset by one for the
    /// instance argument.
    /// </summary>
    static IEnumerable<CodeInstruction> ExtendTurretProjectiles(IEnumerable<CodeInstruction> instructions, MethodBase original) {
      var codes = instructions.ToList();
      int prefabIndex = Array.FindIndex(original.GetParameters(), p => p.ParameterType == typeof(PrefabDesc));
      if (prefabIndex < 0) throw new InvalidOperationException("Turret shot prefab parameter changed");
      // Shoot_Gauss writes a LocalGeneralProjectile; the plasma methods write a GeneralProjectile.
      var projectile = original.Name == nameof(TurretComponent.Shoot_Gauss) ? typeof(LocalGeneralProjectile) : typeof(GeneralProjectile);
      var life = AccessTools.Field(projectile, nameof(GeneralProjectile.life));
      var lifemax = AccessTools.Field(projectile, nameof(GeneralProjectile.lifemax));
      int patches = 0;
      // Backward scan so insertions do not move stores still to be visited; labels move onto the
      // new load so branches still reach the whole sequence.
      for (int i = codes.Count - 1; i >= 0; i--) {
        if (codes[i].opcode != OpCodes.Stfld || !Equals(codes[i].operand, life) && !Equals(codes[i].operand, lifemax)) continue;
        var scale = new CodeInstruction(OpCodes.Ldarg_S, (byte)(prefabIndex + 1));
        scale.labels.AddRange(codes[i].labels);
        codes[i].labels.Clear();
        codes.InsertRange(i, new[] { scale, new CodeInstruction(OpCodes.Call, Helper(nameof(ScaleTurretProjectileLife))) });
        patches++;
      }
      // Exactly one life and one lifemax store are expected.
      if (patches != 2) throw new InvalidOperationException("Turret projectile lifetime writes changed");
      return codes;
    }

    /// <summary>
    /// Non-positive lifetimes, HardOff, a multiplier of 1 and non-player turrets pass through.
    /// Otherwise frames are scaled and rounded up: 61 frames at 1.25 give 76.25, stored as 77.
    /// </summary>
    static int ScaleTurretProjectileLife(int frames, PrefabDesc turret) {
      if (frames <= 0 || Effects.HardOff || Effects.TurretRangeMultiplier == 1 || !HexNew.IsPlayerTurret(turret)) return frames;
      return (int)Math.Min(int.MaxValue, Math.Ceiling(frames * Effects.TurretRangeMultiplier));
    }

    static IEnumerable<CodeInstruction> ShowTurretDurability(IEnumerable<CodeInstruction> instructions) {
      var codes = instructions.ToList();
      var maximum = AccessTools.Field(typeof(ModelProto), nameof(ModelProto.HpMax));
      // The first HpMax load becomes a call taking the model and the tooltip's ItemProto, loaded
      // from argument 0 just before it.
      int read = codes.FindIndex(instruction => instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, maximum));
      if (read < 0) throw new InvalidOperationException("Item tooltip model durability read changed");
      var item = new CodeInstruction(OpCodes.Ldarg_0);
      item.labels.AddRange(codes[read].labels);
      codes[read].labels.Clear();
      codes[read].opcode = OpCodes.Call;
      codes[read].operand = Helper(nameof(TurretTooltipHp));
      codes.Insert(read, item);
      return codes;
    }

    /// <summary>
    /// Player turrets show HpMax scaled by TurretHpMultiplier through HexNew.ScaleHitPoints; other
    /// items show the model's HpMax.
    /// </summary>
    static int TurretTooltipHp(ModelProto model, ItemProto item)
      => HexNew.IsPlayerTurret(item.prefabDesc) ? HexNew.ScaleHitPoints(model.HpMax, HexNew.TurretHpMultiplier) : model.HpMax;

    /// <summary>
    /// Walks each AddItem overload from the end so insertions never shift instructions still to be
    /// visited, replacing count writes and count subtractions and routing every stack cap read or
    /// write through the backpack helpers.
    /// </summary>
    static IEnumerable<CodeInstruction> ReadStorageCaps(IEnumerable<CodeInstruction> instructions, MethodBase original) {
      var codes = instructions.ToList();
      var stackCount = AccessTools.Field(typeof(StorageComponent), nameof(StorageComponent.itemStackCount));
      var stackSize = AccessTools.Field(typeof(StorageComponent.GRID), nameof(StorageComponent.GRID.stackSize));
      var count = AccessTools.Field(typeof(StorageComponent.GRID), nameof(StorageComponent.GRID.count));
      for (int i = codes.Count - 1; i >= 0; i--) {
        if (Equals(codes[i].operand, count)) {
          // The slot address and new count are already on the stack, so FillSlot takes them as its
          // arguments and the slot keeps the larger of its current count and the written value.
          if (codes[i].opcode == OpCodes.Stfld) {
            codes[i].opcode = OpCodes.Call;
            codes[i].operand = Helper(nameof(FillSlot));
          } else if (codes[i].opcode == OpCodes.Ldfld && i + 1 < codes.Count && codes[i + 1].opcode == OpCodes.Sub) {
            // A subtraction whose right side is a slot count becomes AvailableSlotSpace, which
            // never drops below zero: cap 100 with count 120 gives 0 rather than -20.
            codes[i + 1].opcode = OpCodes.Call;
            codes[i + 1].operand = Helper(nameof(AvailableSlotSpace));
          }
        }

        // A per-item cap read from itemStackCount within twelve instructions and stored to a local
        // within twelve more goes through BackpackCap, with the storage from argument 0, just
        // before the store.
        if (codes[i].opcode == OpCodes.Ldsfld && Equals(codes[i].operand, stackCount)) {
          int capRead = codes.FindIndex(i + 1, c => c.opcode == OpCodes.Ldelem_I4);
          if (capRead < 0 || capRead - i > 12) throw new InvalidOperationException("Storage item cap lookup changed");
          int slotCap = codes.FindIndex(capRead + 1, c => c.opcode.Name.StartsWith("stloc", StringComparison.Ordinal));
          if (slotCap < 0 || slotCap - capRead > 12) throw new InvalidOperationException("Storage item cap store changed");
          var loadStorage = new CodeInstruction(OpCodes.Ldarg_0);
          loadStorage.labels.AddRange(codes[slotCap].labels);
          codes[slotCap].labels.Clear();
          codes.InsertRange(slotCap, new[] {
            loadStorage,
            new CodeInstruction(OpCodes.Call, Helper(nameof(BackpackCap)))
          });
        }
        else if (codes[i].opcode == OpCodes.Ldfld && Equals(codes[i].operand, stackSize)) {
          // Every slot stackSize read also goes through BackpackCap, so backpack slots accept the
          // larger cap under Purist.
          codes.InsertRange(i + 1, new[] {
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Call, Helper(nameof(BackpackCap)))
          });
        }
        else if (codes[i].opcode == OpCodes.Stfld && Equals(codes[i].operand, stackSize)) {
          // A stackSize store becomes StoreAddSlotCap, with argument 1, used as the item ID,
          // pushed ahead of it.
          codes[i].opcode = OpCodes.Call;
          codes[i].operand = Helper(nameof(StoreAddSlotCap));
          var itemId = new CodeInstruction(OpCodes.Ldarg_1);
          itemId.labels.AddRange(codes[i].labels);
          codes[i].labels.Clear();
          codes.Insert(i, itemId);
        }
      }
      return codes;
    }

    static IEnumerable<CodeInstruction> AllowBackpackGridStacking(IEnumerable<CodeInstruction> instructions) {
      var codes = instructions.ToList();
      var cap = AccessTools.Field(typeof(StorageComponent.GRID), nameof(StorageComponent.GRID.stackSize));
      // The first stackSize read goes through BackpackCap with the grid's storage, so clicks on
      // backpack slots use the same cap as adds.
      int check = codes.FindIndex(i => i.opcode == OpCodes.Ldfld && Equals(i.operand, cap));
      if (check < 0) throw new InvalidOperationException("Inventory click stack check changed");
      codes.InsertRange(check + 1, new[] {
        new CodeInstruction(OpCodes.Ldarg_0),
        new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(UIStorageGrid), "storage")),
        new CodeInstruction(OpCodes.Call, Helper(nameof(BackpackCap)))
      });
      return codes;
    }

    /// <summary>
    /// Only the main player's package gets the large cap, and only while Purist is on and HardOff
    /// off.
    /// </summary>
    static int BackpackCap(int normal, StorageComponent storage)
      => Effects.PuristOn && !Effects.HardOff && IsBackpack(storage) ? BackpackStackCap : normal;

    static bool IsBackpack(StorageComponent storage) {
      var player = GameMain.mainPlayer;
      return player != null && storage == player.package;
    }

    /// <summary>
    /// Returning true lets the vanilla Sort run and false skips it. Storages other than the
    /// backpack always use the vanilla sort; for the backpack, broken slots are repaired first.
    /// </summary>
    static bool SortBackpack(StorageComponent __instance, bool __0) {
      if (__instance.grids == null || !IsBackpack(__instance)) return true;
      RepairBackpack(__instance);
      // Without Purist, the vanilla sort runs only when no slot exceeds its stackSize; otherwise
      // sorting is skipped and the slots stay as they are.
      if (!Effects.PuristOn || Effects.HardOff) return !Array.Exists(__instance.grids, grid => grid.count > grid.stackSize);

      // A fresh slot array is built and copied over the real slots only on success, so every early
      // false leaves the backpack untouched.
      var grids = __instance.grids;
      int length = Math.Min(__instance.size, grids.Length);
      var result = new StorageComponent.GRID[length];
      var totals = new Dictionary<int, SortStack>();

      for (int i = 0; i < length; i++) {
        var grid = grids[i];
        // Negative counts or spray, spray without items and items without a valid ID reject the
        // sort.
        if (grid.count < 0 || grid.inc < 0 || grid.count == 0 && grid.inc > 0) return false;
        if (grid.filter > 0) {
          // Filtered slots keep their filter and stackSize, falling back to the item's cap when
          // none is set.
          result[i].filter = result[i].itemId = grid.filter;
          result[i].stackSize = grid.stackSize > 0 ? grid.stackSize : ItemStackCap(result[i]);
        }
        if (grid.count == 0) continue;
        if (grid.itemId <= 0) return false;
        // Counts and spray for each item are pooled across all slots.
        if (!totals.TryGetValue(grid.itemId, out var total)) totals.Add(grid.itemId, total = new SortStack());
        total.Count += grid.count;
        total.Inc += grid.inc;
      }

      // A restricted slot may already contain that item, even if it is currently empty.
      for (int i = 0; i < length; i++) {
        int filter = result[i].filter;
        // Filtered slots draw from their item's pool first, in slot order, until the pool runs
        // out.
        if (filter > 0 && totals.TryGetValue(filter, out var existing) && existing.Count > 0) FillSortedStack(ref result[i], filter, existing);
      }

      // Remaining pools fill unfiltered slots from the front in LDB item index order, each taking
      // as many slots as its count needs; items with no proto use 10000 plus their ID as the key.
      int next = 0;
      var items = LDB.items;
      foreach (var pair in totals.OrderBy(pair => items.Select(pair.Key)?.index ?? 10000L + pair.Key)) {
        var stack = pair.Value;
        while (stack.Count > 0) {
          while (next < length && result[next].filter > 0) next++;
          if (next >= length) return false; // Preserve vanilla's rejection of impossible overflow.
          FillSortedStack(ref result[next], pair.Key, stack);
          next++;
        }
      }

      // Only the first length slots are replaced; optimization flags are reset and a change is
      // notified when the first argument is true.
      Array.Copy(result, grids, length);
      __instance.ResetOptimizationFlags();
      if (__0) __instance.NotifyStorageChange();
      return false;
    }

    /// <summary>
    /// Takes as much of a pool as fits in one slot and gives it a share of spray, with the
    /// remainder following the items left behind. With Count 10 and Inc 25 the base is 2 and the
    /// remainder 5; if only 7 fit, the slot gets 14 + (5 − 3) = 16 and the 3 left keep 9, exactly 3
    /// each.
    /// </summary>
    static void FillSortedStack(ref StorageComponent.GRID grid, int item, SortStack stack) {
      long baseInc = stack.Inc / stack.Count;
      long remainder = stack.Inc % stack.Count;
      long maxInc = baseInc + (remainder > 0 ? 1 : 0);
      // The native slot count is also 2^29-1; preserve that cap on Pristine Slate's single pile.
      long safeCount = Math.Min(BackpackStackCap, int.MaxValue / Math.Max(1, maxInc));
      // count is also limited so count times the largest per-item spray stays within int range.
      int count = (int)Math.Min(stack.Count, safeCount);
      long inc = baseInc * count + Math.Max(0, remainder - (stack.Count - count));

      grid.itemId = item;
      // A slot with no cap gets its item's cap.
      if (grid.stackSize <= 0) grid.stackSize = ItemStackCap(grid);
      grid.count = count;
      grid.inc = (int)inc;
      stack.Count -= count;
      stack.Inc -= inc;
    }

    /// <summary>
    /// A backpack slot with an item, a negative count and that count equal to its stackSize is
    /// reset to an empty slot keeping only its filter and that filter's cap. Flags are reset, a
    /// change is notified and a warning is logged only when at least one slot was reset.
    /// </summary>
    internal static void RepairBackpack(StorageComponent storage) {
      if (storage?.grids == null || !IsBackpack(storage)) return;
      int repaired = 0;
      for (int i = 0; i < Math.Min(storage.size, storage.grids.Length); i++) {
        ref var grid = ref storage.grids[i];
        if (grid.itemId <= 0 || grid.count >= 0 || grid.count != grid.stackSize) continue;
        int filter = grid.filter;
        grid = new StorageComponent.GRID { filter = filter, itemId = filter };
        grid.stackSize = ItemStackCap(grid);
        repaired++;
      }
      if (repaired == 0) return;
      storage.ResetOptimizationFlags();
      storage.NotifyStorageChange();
      Plugin.Log?.LogWarning($"removed {repaired} invalid backpack slots left by a previous sort");
    }

    static int AvailableSlotSpace(int cap, int count) => Math.Max(0, cap - count);

    static void FillSlot(ref StorageComponent.GRID grid, int count)
      => grid.count = Math.Max(grid.count, count);

    /// <summary>
    /// Turns the BackpackStackCap marker back into the item's own cap before storing, so the large
    /// cap exists only while read; other caps are stored unchanged.
    /// </summary>
    static void StoreAddSlotCap(ref StorageComponent.GRID grid, int cap, int itemId)
      => grid.stackSize = cap == BackpackStackCap ? StorageComponent.itemStackCount[itemId] : cap;

    /// <summary>
    /// Uses the item ID, falling back to the filter, and returns 0 when the table is missing or the
    /// ID is out of range.
    /// </summary>
    static int ItemStackCap(StorageComponent.GRID grid) {
      int item = grid.itemId > 0 ? grid.itemId : grid.filter;
      var counts = StorageComponent.itemStackCount;
      return counts != null && item > 0 && item < counts.Length ? counts[item] : 0;
    }

    /// <summary>
    /// Any slot whose imported stackSize equals LegacyStackCap gets its item's cap instead.
    /// </summary>
    static void RestoreLegacyStorageCaps(StorageComponent __instance) {
      if (__instance.grids == null) return;
      for (int i = 0; i < __instance.size; i++) {
        ref var grid = ref __instance.grids[i];
        if (grid.stackSize == LegacyStackCap) grid.stackSize = ItemStackCap(grid);
      }
    }

    /// <summary>
    /// Finds the single in-place decrement of a ship's warperCnt: the field address, a subtraction
    /// four instructions later and an indirect int store after it. The subtraction becomes
    /// ConsumeWarper, with the station pushed as a third argument.
    /// </summary>
    static IEnumerable<CodeInstruction> RefundShipWarper(IEnumerable<CodeInstruction> instructions, MethodBase original) {
      var code = instructions.ToList();
      var count = AccessTools.Field(typeof(ShipData), nameof(ShipData.warperCnt));
      var consume = Enumerable.Range(0, code.Count - 5).Single(k => code[k].opcode == OpCodes.Ldflda &&
        Equals(code[k].operand, count) && code[k + 4].opcode == OpCodes.Sub &&
        code[k + 5].opcode == OpCodes.Stind_I4);
      code[consume + 4].opcode = OpCodes.Call;
      code[consume + 4].operand = Helper(nameof(ConsumeWarper));
      code.Insert(consume + 4, new CodeInstruction(OpCodes.Ldarg_0));
      // For a static original, argument 0 holds a reference that is loaded through with ldind.ref
      // to get the station.
      if (original.IsStatic) code.Insert(consume + 5, new CodeInstruction(OpCodes.Ldind_Ref));
      return code;
    }

    /// <summary>
    /// Returns the same carried minus used as the subtraction it replaces; when refunds are on and
    /// the ship carried a warper, the station's warperCount rises by one through an atomic
    /// increment.
    /// </summary>
    static int ConsumeWarper(int carried, int used, StationComponent station) {
      if (Effects.WarperRefundOn && !Effects.HardOff && carried > 0) Interlocked.Increment(ref station.warperCount);
      return carried - used;
    }

    /// <summary>
    /// Collectors gather at the rate times MiningYieldMultiplier times OutputSpeedMultiplier; other
    /// stations are unchanged.
    /// </summary>
    static void ScaleCollector(StationComponent __instance, ref float collectSpeedRate) {
      if (!Effects.HardOff && __instance.isCollector) collectSpeedRate *= (float)(Effects.MiningYieldMultiplier * Effects.OutputSpeedMultiplier);
    }

    /// <summary>
    /// VeinGuardOn zeroes the miningRate argument, and miningSpeed is scaled, for example by 1.5 ×
    /// 2 = 3.
    /// </summary>
    static void ApplyMiningRates(ref float miningRate, ref float miningSpeed) {
      if (Effects.HardOff) return;
      if (Effects.VeinGuardOn) miningRate = 0f;
      miningSpeed *= (float)(Effects.MiningYieldMultiplier * Effects.OutputSpeedMultiplier);
    }

    /// <summary>
    /// Replaces every genEnergyPerTick load with a scaled read: DisplayedGeneration, taking the
    /// generator by value, for the generator window, and EffectiveGeneration, taking it by ref, for
    /// every other hooked method. As an iterator, the zero-count check runs only after Harmony has
    /// read every instruction, still inside Patch.
    /// </summary>
    static IEnumerable<CodeInstruction> ScaleGeneratorOutput(IEnumerable<CodeInstruction> instructions, MethodBase original) {
      var output = AccessTools.Field(typeof(PowerGeneratorComponent), nameof(PowerGeneratorComponent.genEnergyPerTick));
      var read = original.DeclaringType == typeof(UIPowerGeneratorWindow) ? Helper(nameof(DisplayedGeneration)) : Helper(nameof(EffectiveGeneration));
      int count = 0;
      foreach (var op in instructions) {
        if (op.opcode == OpCodes.Ldfld && Equals(op.operand, output)) {
          op.opcode = OpCodes.Call;
          op.operand = read;
          count++;
        }
        yield return op;
      }
      if (count == 0) throw new InvalidOperationException("Native generator output field is missing.");
    }

    // Tooltips embed this neutral prefab value; scale only that presentation read.
    static IEnumerable<CodeInstruction> ScaleGeneratorTooltip(IEnumerable<CodeInstruction> instructions) {
      // Every PrefabDesc.genEnergyPerTick load becomes EffectivePrefabGeneration; unlike the
      // generator hook, finding none is not an error.
      var output = AccessTools.Field(typeof(PrefabDesc), nameof(PrefabDesc.genEnergyPerTick));
      foreach (var op in instructions) {
        if (op.opcode == OpCodes.Ldfld && Equals(op.operand, output)) {
          op.opcode = OpCodes.Call;
          op.operand = Helper(nameof(EffectivePrefabGeneration));
        }
        yield return op;
      }
    }

    static long EffectiveGeneration(ref PowerGeneratorComponent generator) {
      // Gamma generators with a positive productId return the raw value; all others go through
      // ScaleGeneration.
      if (generator.gamma && generator.productId > 0) return generator.genEnergyPerTick;
      return ScaleGeneration(generator.genEnergyPerTick, generator.gamma);
    }
    static long DisplayedGeneration(PowerGeneratorComponent generator) => EffectiveGeneration(ref generator);
    static long EffectivePrefabGeneration(PrefabDesc prefab) => ScaleGeneration(prefab.genEnergyPerTick,
      prefab.gammaRayReceiver);

    /// <summary>
    /// Receivers use RayOutputMultiplier and other generators GeneratorOutputMultiplier: 200000 per
    /// tick at 1.5 gives 300000, rounded and clamped to long.MaxValue. Non-positive energy and
    /// HardOff pass through.
    /// </summary>
    static long ScaleGeneration(long energy, bool receiver) {
      if (energy <= 0 || Effects.HardOff) return energy;
      double multiplier = receiver ? Effects.RayOutputMultiplier : Effects.GeneratorOutputMultiplier;
      return multiplier == 1 ? energy :
        (long)Math.Min(long.MaxValue, Math.Round(energy * multiplier));
    }
  }
}
