// Stand-in for the CondensedProduction mod: a BepInEx plug-in under the mod's GUID that moves machine
// output in stacks (BeltStack) — miners and fractionators hand out their products through its batch
// calls (MinerPatch.MinerInsert, FractionatorPatch.ProductOutputBatch), patched into the game methods
// in place of the single-item calls — and works out how many recipe cycles a machine's inputs cover
// (MultEngine). Only the types, members and method shapes TallaDor uses; written from TallaDor's calls
// only, it is not the mod.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;

namespace CondensedProduction
{
    [BepInPlugin("com.mandao.CondensedProduction", "CondensedProduction", "0.0.1")]
    public class CondensedProductionPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            var h = new Harmony("com.mandao.CondensedProduction");
            h.Patch(AccessTools.Method(typeof(MinerComponent), nameof(MinerComponent.InternalUpdate)),
                transpiler: new HarmonyMethod(typeof(MinerPatch), nameof(MinerPatch.Transpiler)) { priority = Priority.First });
            h.Patch(AccessTools.Method(typeof(FractionatorComponent), nameof(FractionatorComponent.InternalUpdate)),
                transpiler: new HarmonyMethod(typeof(FractionatorPatch), nameof(FractionatorPatch.Transpiler)) { priority = Priority.First });
        }
    }

    // The stack size products leave in.
    public static class BeltStack
    {
        public static int MaxStack { get; set; } = 4;
        public static bool Enabled { get; set; } = true;
    }

    // How many recipe cycles to consume at once: as many as every input covers, at most MaxStack.
    public static class MultEngine
    {
        // Cycles it has worked out so far (its statistics).
        public static long Cycles;

        public static int GetAsmKConsume(ref AssemblerComponent machine) => Consume(machine.recipeExecuteData, machine.served);

        public static int GetLabKConsume(ref LabComponent machine) => Consume(machine.recipeExecuteData, machine.served);

        static int Consume(RecipeExecuteData recipe, int[] served)
        {
            int k = BeltStack.Enabled ? BeltStack.MaxStack : 1;
            if (recipe?.requireCounts != null && served != null)
                for (int i = 0; i < recipe.requireCounts.Length && i < served.Length; i++)
                    if (recipe.requireCounts[i] > 0) k = Math.Min(k, served[i] / recipe.requireCounts[i]);
            k = Math.Max(1, k);
            Cycles += k;
            return k;
        }
    }

    public static class MinerPatch
    {
        // A miner hands out a whole stack of what it holds, not four at most.
        public static int MinerInsert(PlanetFactory factory, int entityId, int offset, int itemId, byte itemCount, byte itemInc, out byte remainInc, ref MinerComponent miner)
        {
            byte count = BeltStack.Enabled ? (byte)Math.Max(itemCount, Math.Min(miner.productCount, BeltStack.MaxStack)) : itemCount;
            return factory.InsertInto(entityId, offset, itemId, count, itemInc, out remainInc);
        }

        // factory.InsertInto(…) becomes MinerInsert(factory, …, ref this).
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var insert = AccessTools.Method(typeof(PlanetFactory), nameof(PlanetFactory.InsertInto));
            foreach (var op in instructions)
            {
                if (op.opcode == OpCodes.Callvirt && Equals(op.operand, insert))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(op);
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MinerPatch), nameof(MinerInsert)));
                    continue;
                }
                yield return op;
            }
        }
    }

    public static class FractionatorPatch
    {
        // The product belt takes a whole stack of the fractionator's products; the caller takes one more
        // off the count, as for a single item.
        public static bool ProductOutputBatch(CargoTraffic traffic, int beltId, int itemId, byte count, byte inc, ref FractionatorComponent fractionator)
        {
            int stack = BeltStack.Enabled ? Math.Max(count, Math.Min(fractionator.productOutputCount, BeltStack.MaxStack)) : count;
            if (!traffic.TryInsertItemAtHead(beltId, itemId, (byte)stack, inc)) return false;
            fractionator.productOutputCount -= stack - 1;
            return true;
        }

        // The product's traffic.TryInsertItemAtHead(belt, this.productId, …) becomes ProductOutputBatch(…, ref this).
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var insert = AccessTools.Method(typeof(CargoTraffic), nameof(CargoTraffic.TryInsertItemAtHead));
            var product = AccessTools.Field(typeof(FractionatorComponent), nameof(FractionatorComponent.productId));
            for (int i = 3; i < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Callvirt || !Equals(code[i].operand, insert) || !Equals(code[i - 3].operand, product)) continue;
                code[i] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(FractionatorPatch), nameof(ProductOutputBatch))).MoveLabelsFrom(code[i]);
                code.Insert(i, new CodeInstruction(OpCodes.Ldarg_0));
                break;
            }
            return code;
        }
    }
}
