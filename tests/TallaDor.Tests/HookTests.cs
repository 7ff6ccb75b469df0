/*
 * Checks that every game method the plug-in hooks carries exactly the expected number of each kind
 * of Harmony patch owned by the plug-in's own id. It also checks that no start-up log line
 * contains a known failure marker. Each Table row is split into a type, a method name and an
 * expected kinds string, which is compared with what Kinds reads back from Harmony for each
 * overload declared under that name. All mismatches and failure lines are collected before the
 * asserts, so one run reports every problem at once.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace TallaDor.Tests
{
    public class HookTests
    {
        // Each game method the plug-in hooks, with the hooks the plug-in puts on it under its own id:
        // P prefixes, O postfixes, T transpilers, F finalizers. A name stands for every overload declared on the type.
        static readonly string[] Table =
        {
            // attribute classes (PatchAll)
            "UIRoot.EscapeInputLogic P1", "Mecha.get_hpMaxApplied O1", "AssemblerComponent.InternalUpdate P1 O1 T1",
            "LabComponent.InternalUpdateAssemble P1 O1 T1", "Mecha.Kill P1", "Mecha.TakeDamage P1 O1",
            "UIMechaEditor.CalcMechaProperty P1 O1", "GameHistoryData.UnlockTechFunction P4 F3", "Mecha.LoadAmmo P1",
            "Mecha.EnergyShieldResist P1 O1", "UnitComponent.RunBehavior_Engage_AttackLaser_Ground T1",
            "UnitComponent.RunBehavior_Engage_AttackPlasma_Ground T1", "Mecha.PrepareRedeploy O1", "Mecha.TickAmmoFireCondition P1",
            // ExtendedDurability
            "CombatStat.HandleZeroHp T1", "Mecha.Respawn O1", "UIMechaWindow.UpdateProps T1", "UIMechaEnergy._OnUpdate T1",
            "UIZS_MechaStatBars._OnUpdate T1", "UIMechaMoveTip.CheckMechaHealthLow T1",
            // GameplayHooks
            "PlayerAction_Combat.AmmoFireProcedure T1", "SkillSystem.DamageObject T1", "SkillSystem.DamageGroundObjectByLocalCaster T1",
            "SkillSystem.DamageGroundObjectByRemoteCaster T1", "AssemblerComponent.UpdateNeeds O1", "LabComponent.InternalUpdateResearch P1 T1",
            "UILabWindow._OnUpdate T1", "UITechTree.RefreshDataValueText T1", "LabComponent.UpdateNeedsAssemble O1",
            "FractionatorComponent.InternalUpdate T3", "EjectorComponent.InternalUpdate T1", "SiloComponent.InternalUpdate T1",
            "PowerExchangerComponent.CalculateActualEnergyPerTick T1", "PowerGeneratorComponent.EnergyCap_Fuel T2",
            "PowerGeneratorComponent.EnergyCap_Gamma_Req T2", "PowerGeneratorComponent.MaxOutputCurrent_Gamma T2",
            "PowerGeneratorComponent.RequiresCurrent_Gamma T2", "PowerGeneratorComponent.EnergyCap_Wind T1",
            "PowerGeneratorComponent.EnergyCap_PV T1", "PowerGeneratorComponent.EnergyCap_GTH T1", "PowerGeneratorComponent.GenEnergyByFuel T1",
            "PowerSystem.GameTick T1", "UIPowerGeneratorWindow._OnUpdate T1", "ItemProto.GetPropValue T2", "Mecha.UpdateCombatStats O1 T1",
            "DysonSphere.Init T1", "UIPlanetDetail.RefreshDynamicProperties O1", "TurretComponent.Shoot_Gauss T1",
            "TurretComponent.Shoot_Plasma T1", "TurretComponent.Shoot_LocalPlasma T1", "AssemblerComponent.SetPCState T1",
            "LabComponent.SetPCState T1", "EjectorComponent.SetPCState T1", "SiloComponent.SetPCState T1", "FractionatorComponent.SetPCState T1",
            "MinerComponent.InternalUpdate P1 T1", "StorageComponent.Sort P1", "StorageComponent.Import O1", "UIStorageGrid.OnGridMouseDown T1",
            "StationComponent.InternalTickRemote T1", "StationComponent.UpdateCollection P1 T1", "GameSave.LoadCurrentGame O1",
            "GameSave.SaveCurrentGame P1",
            // ProductionSpray
            "PowerGeneratorComponent.GameTick_Gamma T1", "PowerExchangerComponent.InputUpdate T1", "PowerExchangerComponent.OutputUpdate T1",
            "StationComponent.UpdateVeinCollection T1", "PlanetFactory.PickFrom O1", "UIAssemblerWindow.OnProductIcon0Click T1",
            "UIAssemblerWindow.OnProductIcon1Click T1", "PlanetFactory.EntityFastTakeOut T1", "FactorySystem.TakeBackItems_Assembler T1",
            "FactorySystem.TakeBackItems_Lab T1", "UILabWindow.OnProductButtonClick T1", "UIPowerGeneratorWindow.OnProductButtonClick T1",
            "UIFractionatorWindow.OnProductUIButtonClick T1", "LabComponent.UpdateOutputToNext T1", "PlanetFactory.RemoveEntityWithComponents P1",
            // HexResearch
            "FactorySystem.GameTickLabResearchMode P1 T1 F1", "GameHistoryData.BuyoutTech T1", "UITechNode.UpdateInfoDynamic T1",
            "UITechNode.UpdateInfoComplete T1", "UITechTip.UpdateInfoComplete T1",
            // HexBelts
            "CargoPath.Update T1", "CargoTraffic.Import O1", "InserterComponent.InternalUpdate T1", "InserterComponent.InternalUpdateNoAnim T1",
            "FactorySystem.Import O1",
            // FleetBonus (native path) and the inc probe
            "CombatModuleComponent.Setup T1", "UIMechaWindow._OnCreate T1", "UIZS_FleetPanel.RefreshCompletely P1",
            "PlanetFactory.InsertInto P1",
        };

        /// <summary>
        /// Substrings of the plug-in's failure messages; any log line that contains one of them,
        /// anywhere in the line, fails the start-up test.
        /// </summary>
        static readonly string[] FailureLines =
        {
            "awake:", "harmony PatchAll:", "gameplay hook failed", "Durability hooks:", "Durability display", "production spray (",
            "spray output:", "Parallel lab research:", "Parallel research cost:", "belt speed hooks:", "fleet capacity:", "inc probe off",
            "inc probe:", "mecha field not found", "effects:", "update:",
        };

        /// <summary>
        /// Builds the same "P1 O1 T1" style string the table uses, in the fixed order P, O, T, F,
        /// and leaves out kinds with a count of zero. A method with no patches at all yields an
        /// empty string, so it never matches a table row.
        /// </summary>
        static string Kinds(MethodBase m)
        {
            Patches info = Harmony.GetPatchInfo(m);
            // Counts only patches whose owner is Plugin.GUID, so patches from companion plug-ins
            // on the same method do not change the result; a null collection counts as zero.
            int Own(System.Collections.ObjectModel.ReadOnlyCollection<Patch> ps) => ps?.Count(p => p.owner == Plugin.GUID) ?? 0;
            var parts = new[] { ("P", Own(info?.Prefixes)), ("O", Own(info?.Postfixes)), ("T", Own(info?.Transpilers)), ("F", Own(info?.Finalizers)) };
            return string.Join(" ", parts.Where(p => p.Item2 > 0).Select(p => p.Item1 + p.Item2));
        }

        [Fact]
        public void EveryHookOfThePlugInIsInstalledAndTheStartLogsNoFailure()
        {
            Harness.NewGame();
            Harness.Frames(60);
            Assembly game = typeof(PlanetFactory).Assembly;
            var missing = new System.Collections.Generic.List<string>();
            foreach (string row in Table)
            {
                // Splits at the first space only, so "Mecha.TakeDamage P1 O1" gives
                // "Mecha.TakeDamage" and the whole remainder "P1 O1" as the expected kinds.
                string[] cells = row.Split(' ', 2);
                // The first dot separates the type from the method, so table types are top-level
                // names without a namespace, and names like "get_hpMaxApplied" keep their
                // underscore intact.
                int dot = cells[0].IndexOf('.');
                // throwOnError is true, so a misspelt type name throws and fails the test at once
                // instead of being collected as a missing row.
                Type type = game.GetType(cells[0].Substring(0, dot), true);
                // DeclaredOnly with every visibility and both instance and static, so each
                // overload declared on the type must match the same kinds string, while inherited
                // methods are ignored.
                var methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name == cells[0].Substring(dot + 1)).ToList();
                // A name that matches nothing on the type is recorded, so a renamed game method
                // shows up rather than being silently skipped.
                if (methods.Count == 0) missing.Add(row + " <- no such method");
                foreach (MethodInfo m in methods)
                    if (Kinds(m) != cells[1]) missing.Add(row + " <- " + m + ": " + Kinds(m));
            }
            // Every public AddItem* but AddItemForSort carries the cap transpiler.
            foreach (MethodInfo m in typeof(StorageComponent).GetMethods().Where(m => m.Name.StartsWith("AddItem") && m.Name != "AddItemForSort"))
                if (Kinds(m) != "T1") missing.Add("StorageComponent." + m + ": " + Kinds(m));
            // The message joins every collected mismatch with line breaks, so a failing run lists
            // all bad rows together.
            Assert.True(missing.Count == 0, string.Join("\n", missing));
            // The plug-in's own summary line must report this exact count of target methods.
            Assert.True(Harness.Logged("harmony patches installed: 14 target method(s)"));
            // The log list is locked while it is copied, because the log event handler appends to
            // it under the same lock.
            string[] failures; lock (Harness.Log) failures = Harness.Log.Where(l => l != null && FailureLines.Any(l.Contains)).ToArray();
            Assert.True(failures.Length == 0, string.Join("\n", failures));
        }
    }
}
