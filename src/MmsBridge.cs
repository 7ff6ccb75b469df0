/*
 * Strengthens the megastructure mod's star structures by patching its methods at runtime, with all
 * of its types and fields looked up by name. Ensure resolves those types, stores reflected fields
 * in static slots and installs prefixes, postfixes, a finalizer and IL rewrites. Most of the
 * injected helpers check Active on each call, so their effect follows the Goliath hexagon. The
 * star assembly work spans a prefix that records a per-thread tick, a transpiler that calls back
 * into helpers reading that tick, and a finalizer that restores the inputs and pops it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace TallaDor {
    // Soft integration with MoreMegaStructure. While a Goliath hexagon is held,
    // the warp arrays' radius doubles and trips inside an array cost no energy,
    // the star cannon's cooldown halves, the Star Assembler gains 8 slots (up to
    // 24) and Matter Decompressor receivers produce twice as much.
    // Active is re-read on every call, so dropping the hexagon restores MMS's
    // own numbers at once.
    internal static class MmsBridge {
        /// <summary>
        /// One Harmony instance under its own id, created on the first attempt that finds the
        /// types; Patch registers every hook on it.
        /// </summary>
        private static Harmony harmony;
        /// <summary>
        /// Set only after a full pass through Ensure without an exception, and it stops every later
        /// attempt.
        /// </summary>
        private static bool installed;
        /// <summary>
        /// Counts attempts made while the other mod is present; at 40 Ensure gives up for good.
        /// </summary>
        private static int tries;

        /// <summary>
        /// Resolved by full name on each attempt and left null while the other mod's assembly has
        /// not been loaded.
        /// </summary>
        private static Type tWarp, tCannon, tAssembly, tMod, tMegaType;
        private static FieldInfo oreTypesFi, receiverHeat, megaTypesFi;
        private static FieldInfo warpCoverage;
        private static FieldInfo cannonCooldown, cannonTime, cannonState, cannonCharge;
        /// <summary>
        /// Integer values of the other mod's megastructure enum, or -1 when the enum or the name is
        /// missing, so comparisons against them fail.
        /// </summary>
        private static int megaDecomp = -1, megaCrystal = -1;
        private static FieldInfo iaStorageFi, iaIncFi;
        private static FieldInfo iaInputsFi, iaCountsFi;
        /// <summary>
        /// Item ids mined from vein entries 8 through 14, built on first use and kept once
        /// non-empty.
        /// </summary>
        private static int[] rareOres;

        /// <summary>
        /// Re-evaluated on every read, so each hook reflects the current hexagon count with no
        /// state to reset.
        /// </summary>
        internal static bool Active {
            get { return Compat.Mms && Effects.Sum(HexKind.GoliathFlag) > 0; }
        }

        /// <summary>
        /// Meant to be called repeatedly: it returns at once after success or after 40 counted
        /// attempts, and does nothing while the other mod is absent.
        /// </summary>
        internal static void Ensure() {
            if (installed || tries >= 40) return;
            if (!Compat.Mms) return;
            // The attempt is counted before the lookups, so a run that stays short of types still
            // uses up one of the 40.
            tries++;
            tWarp = FindType("MoreMegaStructure.WarpArray");
            tCannon = FindType("MoreMegaStructure.StarCannon");
            tAssembly = FindType("MoreMegaStructure.StarAssembly");
            tMod = FindType("MoreMegaStructure.MoreMegaStructure");
            tMegaType = FindType("MoreMegaStructure.EMegaType");
            // The enum type is not required here; without it EnumValue returns -1 and the checks
            // that depend on those values never match.
            if (tWarp == null || tCannon == null || tAssembly == null || tMod == null) {
                if (tries >= 40)
                    Plugin.Log.LogWarning("mms bridge: MoreMegaStructure types not found, goliath hooks disabled");
                return;
            }
            // A failure inside leaves installed false, so a later call can try again while
            // attempts remain.
            try {
                megaTypesFi = AccessTools.Field(tMod, "StarMegaStructureType");
                scienceNexus = EnumValue("ScienceNexus");
                harmony = new Harmony("Norririo.HextechProtocolStellar.mms");
                var n = 0;
                try {
                    // Slot expansion has its own try block so its failure is logged and the
                    // remaining hooks still get installed.
                    if (MmsSlots.Install(harmony, tAssembly))
                        Plugin.Log.LogInfo("mms assembly: 24 slots prepared, native save width preserved");
                    else
                        Plugin.Log.LogWarning("mms assembly: expanded slot layout unavailable");
                } catch (Exception e2) {
                    Plugin.Log.LogWarning("mms assembly slots: " + e2);
                }
                // Each Patch returns 1 on success and 0 on a missing method or a failed patch, so
                // n counts the hooks that took.
                n += Patch(tAssembly, "CalcMaxSlotIndex", null, "SlotPost");
                n += Patch(tAssembly, "GetConsumeProduceSpeedRatio", null, "IaSpeedPost");
                iaInputsFi = AccessTools.Field(tAssembly, "items");
                iaCountsFi = AccessTools.Field(tAssembly, "itemCounts");
                iaStorageFi = AccessTools.Field(tAssembly, "productStorage");
                iaIncFi = AccessTools.Field(tAssembly, "productStorageInc");
                // Prefix, finalizer and transpiler work together: IaBegin snapshots and trims
                // inputs, the transpiler calls helpers that read that snapshot, and IaEnd restores
                // inputs even when the method throws.
                n += Patch(tAssembly, "InternalUpdate", "IaBegin", null, "IaEnd", "InterstellarProduction");
                // These two transpilers need megaTypesFi and scienceNexus, which are read above
                // before any patching.
                n += Patch(tMod, "EjectorUpdatePatch", null, null, transpiler: "AllowNexusSails");
                n += Patch(tMod, "SetMegaStructure", null, null, transpiler: "KeepNexusSails");
                n += GameplayHooks.Patch(harmony, tWarp,
                    "StationShipUpdatesPrePatch", "RefundShipWarper");
                cannonCooldown = AccessTools.Field(tCannon, "cooldownTimeNeed");
                cannonTime = AccessTools.Field(tCannon, "time");
                cannonState = AccessTools.Field(tCannon, "state");
                cannonCharge = AccessTools.Field(tCannon, "chargingTimeNeed");
                // The same postfix runs after the property refresh and as a prefix to every cannon
                // update, so a cooldown rewritten by the other mod is caught before it is used.
                n += Patch(tCannon, "RefreshStarCannonProperties", null,
                    "CannonPost");
                n += Patch(tCannon, "StarCannonUpdate", "CannonPost", null);
                warpCoverage = AccessTools.Field(tWarp,
                    "starIsInWhichWarpArray");
                // Trip cost is zeroed in two places: the other mod's own trip cost patcher and the
                // station's base cost calculation.
                n += Patch(tWarp, "TripCostPatcher", null, "WarpTripPost");
                n += Patch(tWarp, "GetRadiusByEnergyPerFrame", null, "RadiusPost");
                n += Patch(typeof(StationComponent),
                    "CalcTripEnergyCost", null, "TripPost");
                // MMS lowers the Dark Fog hive debuff in a megastructure star;
                // lift it there while active, and let receivers pick the extra
                // products of the Matter Decompressor and Crystal Reconstructor.
                n += Patch(typeof(DysonSphere), "get_energyDFHivesDebuffCoef",
                    null, "DebuffPost");
                n += Patch(typeof(EnemyDFHiveSystem), "DecisionAI", null, null,
                    transpiler: "ProtectHiveTransfer");
                var receiverPatchers = FindType("MoreMegaStructure.ReceiverPatchers");
                oreTypesFi = AccessTools.Field(receiverPatchers, "ProductId2MegaType");
                megaDecomp = EnumValue("MatterDecompressor");
                megaCrystal = EnumValue("CrystalReconstructor");
                receiverHeat = AccessTools.Field(receiverPatchers, "productHeat");
                // The receiver hooks all rewrite lookups on these two dictionaries, so they are
                // skipped entirely when either field is missing.
                if (oreTypesFi != null && receiverHeat != null) {
                    var ui = FindType("MoreMegaStructure.UIReceiverPatchers");
                    n += Patch(tMod, "GameTick_GammaBody", null, null,
                        transpiler: "ReceiverOutput");
                    n += Patch(receiverPatchers, "RequestDysonSpherePowerPrePatch",
                        null, null, transpiler: "ReceiverPowerMode");
                    n += Patch(ui, "UIOnUpdatePostPatch", null, null,
                        transpiler: "ReceiverUiMode");
                    n += Patch(ui, "OnProductSetButtonClick", null, null,
                        transpiler: "ReceiverButtons");
                }
                // Set even when single hooks failed, since Patch reports those with a warning and
                // returns 0 rather than throwing.
                installed = true;
                Plugin.Log.LogInfo("mms bridge installed, hooks=" + n);
            } catch (Exception e) {
                Plugin.Log.LogWarning("mms bridge failed: " + e.Message);
            }
        }

        /// <summary>
        /// Searches every loaded assembly and returns the first match; an assembly that throws
        /// during the lookup ends the search with null.
        /// </summary>
        private static Type FindType(string fullName) {
            try {
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) {
                    var t = a.GetType(fullName, false);
                    if (t != null) return t;
                }
            } catch { }
            return null;
        }

        /// <summary>
        /// Resolves the target by name alone, so with overloads the first one returned by
        /// reflection is patched.
        /// </summary>
        private static int Patch(Type t, string name, string prefix, string postfix,
            string finalizer = null, string transpiler = null) {
            if (t == null) return 0;
            MethodInfo m = null;
            try {
                foreach (var c in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Static | BindingFlags.Instance))
                    if (c.Name == name) { m = c; break; }
            } catch { }
            // A missing target only logs and counts as 0, so a change in the other mod disables
            // that single hook.
            if (m == null) {
                Plugin.Log.LogWarning("mms bridge: method missing " + t.FullName + "." + name);
                return 0;
            }
            try {
                // Prefix and postfix must be static non-public methods of this class; finalizers
                // and transpilers are found through AccessTools.
                var pre = prefix == null ? null : new HarmonyMethod(
                    typeof(MmsBridge).GetMethod(prefix,
                        BindingFlags.Static | BindingFlags.NonPublic));
                var post = postfix == null ? null : new HarmonyMethod(
                    typeof(MmsBridge).GetMethod(postfix,
                        BindingFlags.Static | BindingFlags.NonPublic));
                var final = finalizer == null ? null : new HarmonyMethod(
                    AccessTools.Method(typeof(MmsBridge), finalizer));
                var transpile = transpiler == null ? null : new HarmonyMethod(
                    AccessTools.Method(typeof(MmsBridge), transpiler));
                harmony.Patch(m, prefix: pre, postfix: post,
                    transpiler: transpile, finalizer: final);
                return 1;
            } catch (Exception e) {
                Plugin.Log.LogWarning("mms bridge: patch " + name + " failed: " + e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Returns -1 when the enum type was not found or lacks the name, which keeps every
        /// comparison against that value false.
        /// </summary>
        private static int EnumValue(string name) {
            return tMegaType != null && Enum.IsDefined(tMegaType, name)
                ? Convert.ToInt32(Enum.Parse(tMegaType, name)) : -1;
        }

        /// <summary>
        /// The cache is filled only when at least one item was found, so a call made before the
        /// vein table is ready tries again next time.
        /// </summary>
        private static int[] RareOres() {
            if (rareOres != null) return rareOres;
            var list = new List<int>();
            for (var i = 8; i <= 14; i++) {
                var vein = LDB.veins.Select(i);
                if (vein != null && vein.MiningItem > 0) list.Add(vein.MiningItem);
            }
            if (list.Count > 0) rareOres = list.Distinct().ToArray();
            return rareOres ?? Array.Empty<int>();
        }

        /// <summary>
        /// The Decompressor adds items 1005 and 1006; the Crystal Reconstructor adds any item id of
        /// at least 1000 that appears in RareOres.
        /// </summary>
        private static bool AddedProduct(int mode, int item) {
            if (mode < 0) return false;
            if (mode == megaDecomp)
                return item == 1005 || item == 1006;
            return mode == megaCrystal && item >= 1000 &&
                Array.IndexOf(RareOres(), item) >= 0;
        }

        /// <summary>
        /// Finds the star from the factory's planet id, which is 100 per star starting at star 0:
        /// planet 305 gives 305 / 100 - 1 = 2. While active, an added product on that star's
        /// structure maps to the structure itself, bypassing the dictionary.
        /// </summary>
        private static bool TryReceiverMode(Dictionary<int, int> modes, int item,
            out int result, PlanetFactory factory) {
            // With no factory the type is -1, which never matches an added product, so the lookup
            // falls back to the other mod's dictionary.
            var type = factory == null ? -1 : MegaTypeAt(factory.planetId / 100 - 1);
            if (Active && AddedProduct(type, item)) { result = type; return true; }
            return modes.TryGetValue(item, out result);
        }

        private static bool ReceiverContains(Dictionary<int, int> modes, int item,
            PlanetFactory factory) {
            int mode;
            return TryReceiverMode(modes, item, out mode, factory);
        }

        /// <summary>
        /// Falls back to the dictionary indexer, so an unknown item throws KeyNotFoundException
        /// just as the replaced get_Item call would.
        /// </summary>
        private static int ReceiverMode(Dictionary<int, int> modes, int item,
            PlanetFactory factory) {
            int mode;
            return TryReceiverMode(modes, item, out mode, factory)
                ? mode : modes[item];
        }

        /// <summary>
        /// Each load of the product-to-megastructure dictionary followed within four instructions
        /// by a dictionary call is redirected to the helper with the same name, with the context
        /// instructions pushing the factory as a final argument.
        /// </summary>
        private static void RewriteReceiverModes(List<CodeInstruction> code,
            params CodeInstruction[] context) {
            // Walks backward so that instructions inserted at one site do not shift the indices of
            // sites not yet visited.
            for (var start = code.Count - 3; start >= 0; start--) {
                if (code[start].opcode != OpCodes.Ldsfld ||
                    !Equals(code[start].operand, oreTypesFi)) continue;
                var call = code.FindIndex(start + 1, Math.Min(4, code.Count - start - 1), op =>
                    op.opcode == OpCodes.Callvirt &&
                    (op.operand as MethodInfo)?.DeclaringType ==
                    typeof(Dictionary<int, int>));
                if (call < 0) continue;
                // ContainsKey maps to ReceiverContains, get_Item to ReceiverMode, and any other
                // dictionary call, in practice TryGetValue, to TryReceiverMode.
                var method = ((MethodInfo)code[call].operand).Name == "ContainsKey"
                    ? "ReceiverContains"
                    : ((MethodInfo)code[call].operand).Name == "get_Item"
                        ? "ReceiverMode" : "TryReceiverMode";
                // The context instructions are copied for every site, so no CodeInstruction object
                // appears twice in the method body.
                ProductionSpray.ReplaceCall(code, call,
                    AccessTools.Method(typeof(MmsBridge), method),
                    context.Select(c => new CodeInstruction(c.opcode,
                        c.operand)).ToArray());
            }
        }

        /// <summary>
        /// Argument 0 is a reference to the power system, so it is dereferenced before its factory
        /// field is read and handed to the helpers.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReceiverPowerMode(
            IEnumerable<CodeInstruction> instructions) {
            var code = instructions.ToList();
            RewriteReceiverModes(code,
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldind_Ref),
                new CodeInstruction(OpCodes.Ldfld,
                    AccessTools.Field(typeof(PowerSystem), "factory")));
            return code;
        }

        /// <summary>
        /// Button lists are widened first, then the mode lookups are redirected using the generator
        /// window's factory.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReceiverUiMode(
            IEnumerable<CodeInstruction> instructions) {
            var code = ReceiverChoices(instructions).ToList();
            RewriteReceiverModes(code,
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldind_Ref),
                new CodeInstruction(OpCodes.Ldfld,
                    AccessTools.Field(typeof(UIPowerGeneratorWindow), "factory")));
            return code;
        }

        // After each load of a receiver's product button list, widen it with
        // the products this bridge adds to that megastructure.
        private static IEnumerable<CodeInstruction> ReceiverChoices(
            IEnumerable<CodeInstruction> instructions) {
            foreach (var instruction in instructions) {
                yield return instruction;
                if (instruction.opcode != OpCodes.Ldsfld ||
                    !(instruction.operand is FieldInfo list)) continue;
                if (list.Name != "buttonIndex2ItemId_1" &&
                    list.Name != "buttonIndex2ItemId_5") continue;
                // The list is still on the stack, so pushing the type and calling
                // AddReceiverChoices replaces it with the widened list and keeps the stack
                // balanced.
                yield return new CodeInstruction(OpCodes.Ldc_I4,
                    list.Name.EndsWith("_1", StringComparison.Ordinal) ? megaDecomp : megaCrystal);
                yield return new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(MmsBridge), "AddReceiverChoices"));
            }
        }

        /// <summary>
        /// Returns the other mod's list itself while inactive, and a new list otherwise, so the
        /// shared static list is never modified.
        /// </summary>
        private static List<int> AddReceiverChoices(List<int> original, int type) {
            if (!Active || original == null) return original;
            var choices = new List<int>(original);
            // Items already offered are skipped, so the added products appear once, after the
            // original entries.
            foreach (var item in type == megaDecomp
                ? new[] { 1005, 1006 }
                : RareOres())
                if (!choices.Contains(item)) choices.Add(item);
            return choices;
        }

        /// <summary>
        /// Besides widening the buttons, product heat lookups accept the added products and manual
        /// collection goes through ProductionSpray.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReceiverButtons(
            IEnumerable<CodeInstruction> instructions) {
            var code = ReceiverChoices(instructions).ToList();
            for (var start = code.Count - 3; start >= 0; start--) {
                if (code[start].opcode != OpCodes.Ldsfld ||
                    !Equals(code[start].operand, receiverHeat)) continue;
                // Expects the heat dictionary load, then the item argument, then the call, so the
                // call sits two instructions after the load.
                var call = start + 2;
                if (code[call].opcode != OpCodes.Callvirt ||
                    !(code[call].operand is MethodInfo heatCall)) continue;
                ProductionSpray.ReplaceCall(code, call,
                    AccessTools.Method(typeof(MmsBridge),
                        heatCall.Name == "ContainsKey" ? "CanChooseHeat" : "GetHeat"));
            }
            // The player hand-off is replaced with a call that also receives local 0; when the
            // call is absent, collection is left unchanged.
            var playerAdd = AccessTools.Method(typeof(Player), nameof(Player.TryAddItemToPackage));
            var packageAdd = code.FindIndex(i => i.opcode == OpCodes.Callvirt &&
                Equals(i.operand, playerAdd));
            if (packageAdd >= 0)
                ProductionSpray.ReplaceCall(code, packageAdd,
                    AccessTools.Method(typeof(ProductionSpray), "CollectManualOutput"),
                    new CodeInstruction(OpCodes.Ldloc_0));
            return code;
        }

        /// <summary>
        /// Added products have no heat entry, so they borrow one: 1005 and 1006 use item 1001's
        /// heat, any other item uses item 1014's.
        /// </summary>
        private static long GetHeat(Dictionary<int, long> heat, int item) {
            long value;
            if (heat.TryGetValue(item, out value)) return value;
            return heat[item == 1005 ||
                item == 1006 ? 1001 : 1014];
        }

        /// <summary>
        /// Accepts added products of either structure while active, regardless of which star the
        /// window shows.
        /// </summary>
        private static bool CanChooseHeat(Dictionary<int, long> heat, int item) {
            return heat.ContainsKey(item) ||
                (Active && (AddedProduct(megaDecomp, item) ||
                    AddedProduct(megaCrystal, item)));
        }

        /// <summary>
        /// The factory is located by parameter type rather than position, and any IL shape that
        /// differs from the expected one throws, so Patch skips this hook.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReceiverOutput(
            IEnumerable<CodeInstruction> instructions, MethodBase original) {
            var code = instructions.ToList();
            var parameter = Array.FindIndex(original.GetParameters(),
                arg => arg.ParameterType == typeof(PlanetFactory));
            if (parameter < 0)
                throw new InvalidOperationException("MMS factory parameter changed");
            var factoryArg = (byte)parameter;
            // The factory parameter is pushed with ldarg.s, which only addresses the first 256
            // parameters.
            RewriteReceiverModes(code, new CodeInstruction(OpCodes.Ldarg_S, factoryArg));
            var heatField = AccessTools.Field(typeof(PowerGeneratorComponent), "productHeat");
            var heatLookup = code.FindIndex(op => op.opcode == OpCodes.Ldfld &&
                Equals(op.operand, heatField));
            // The production rate is taken as the productHeat load, one more operand and a
            // division; scaling is inserted right after that division.
            if (heatLookup < 0 || code[heatLookup + 2].opcode != OpCodes.Div)
                throw new InvalidOperationException("MMS receiver production changed");
            // The quotient stays on the stack, and ScaleReceiverProduction consumes it plus the
            // factory and leaves the scaled rate in its place.
            code.InsertRange(heatLookup + 3, new[] {
                new CodeInstruction(OpCodes.Ldarg_S, factoryArg),
                new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(MmsBridge), "ScaleReceiverProduction"))
            });
            // The first single-precision store within twelve instructions of the heat load is the
            // cached value; it is routed through StoreReceiverValue with the receiver and the
            // factory.
            var cacheValue = code.FindIndex(heatLookup + 5,
                op => op.opcode == OpCodes.Stind_R4);
            if (cacheValue < 0 || cacheValue - heatLookup > 12)
                throw new InvalidOperationException("MMS receiver cache changed");
            ProductionSpray.ReplaceCall(code, cacheValue,
                AccessTools.Method(typeof(ProductionSpray), "StoreReceiverValue"),
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldarg_S, factoryArg));
            ProductionSpray.RewriteFactoryOutputs(code, "InsertReceiver");
            return code;
        }

        // Matter Decompressor receivers produce twice as much while active.
        private static double ScaleReceiverProduction(double rate, PlanetFactory factory) {
            // The rate first passes through ProductionSpray.ProductionRate, and the doubling then
            // depends on the receiver's star.
            return ProductionSpray.ProductionRate(rate) *
                (Active && MegaTypeAt(factory.planetId / 100 - 1) == megaDecomp ? 2 : 1);
        }

        /// <summary>
        /// Raises the highest slot index by 8 and caps it at the slot count minus 1, never going
        /// below the original: 7 becomes 15, and with 24 slots 20 becomes 23.
        /// </summary>
        private static void SlotPost(ref int __result) {
            if (!Active) return;
            // The slot count is read until a value above 1 is found; before that, 16 is used as
            // the cap, which limits the index to 15.
            if (iaSlotCap <= 1) iaSlotCap = ReadSlotCount();
            var max = iaSlotCap > 1 ? iaSlotCap : MmsSlots.NativeSlots;
            var target = __result + MmsSlots.ExtraSlots;
            if (target > max - 1) target = max - 1;
            if (target < __result) target = __result;
            __result = target;
        }

        /// <summary>
        /// -1 until ReadSlotCount returns a usable value.
        /// </summary>
        private static int iaSlotCap = -1;

        private static int scienceNexus = -1;

        /// <summary>
        /// Reads the other mod's static slot count, and returns -1 when that field is missing or
        /// unreadable.
        /// </summary>
        private static int ReadSlotCount() {
            try {
                var f = tAssembly.GetField("slotCount",
                	BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (f != null) return (int)f.GetValue(null);
            } catch { }
            return -1;
        }

        /// <summary>
        /// Doubles the radius the other mod computes from the energy per frame.
        /// </summary>
        private static void RadiusPost(ref double __result) {
            if (Active) __result = __result * 2.0;
        }

        /// <summary>
        /// cannonBase holds the other mod's own cooldown and cannonApplied the value last written
        /// here, so a change made elsewhere can be told apart from this code's own write.
        /// </summary>
        private static int cannonBase, cannonApplied;

        /// <summary>
        /// Any cooldown that differs from the last written value is treated as a new base from the
        /// other mod, so halving never compounds: a base of 600 becomes 300 while active and
        /// returns to 600 once inactive.
        /// </summary>
        private static void CannonPost() {
            if (cannonCooldown == null) return;
            var current = (int)cannonCooldown.GetValue(null);
            if (cannonBase <= 0 || current != cannonApplied)
                cannonBase = current;
            var target = Active ? Math.Max(1, cannonBase / 2) : cannonBase;
            if (current != target) {
                cannonCooldown.SetValue(null, target);
                // Reloading advances positively; firing expires at -need.
                if (current > 0 && cannonState != null &&
                    Convert.ToInt32(cannonState.GetValue(null)) == -2) {
                    var needed = (int)cannonCharge.GetValue(null);
                    var elapsed = (int)cannonTime.GetValue(null);
                    // Example: needed 120, time -420, cooldown 600 to 300 gives 300 left, then
                    // time becomes -120 - 150 = -270.
                    var cooldown = Math.Max(0, -elapsed - needed);
                    cannonTime.SetValue(null, -needed -
                        (int)Math.Round(cooldown * (double)target / current));
                }
            }
            cannonApplied = target;
        }

        /// <summary>
        /// Not tied to the Goliath hexagon: the AssemblerSpeed effect sum multiplies any positive
        /// ratio, so 1.0 with a sum of 0.5 becomes 1.5.
        /// </summary>
        private static void IaSpeedPost(ref double __result) {
            if (__result <= 0) return;
            try {
                var more = Effects.Sum(HexKind.AssemblerSpeed);
                if (more <= 0) return;
                __result = __result * (1 + more);
            } catch { }
        }

        private static void TripPost(StationComponent __instance, ref long __result) {
            if (FreeWarpTrip(__instance)) __result = 0;
        }

        /// <summary>
        /// The other mod's patcher takes the station and cost by reference as its first two
        /// arguments, so writing 0 through __1 changes the cost it reports.
        /// </summary>
        private static void WarpTripPost(ref StationComponent __0, ref long __1) {
            if (FreeWarpTrip(__0)) __1 = 0;
        }

        /// <summary>
        /// A trip is free when the station's star appears in the coverage table with a non-negative
        /// array index.
        /// </summary>
        private static bool FreeWarpTrip(StationComponent station) {
            if (!Active || station == null) return false;
            var arrays = warpCoverage?.GetValue(null) as int[];
            // Planet ids hold 100 per star from star 0; the unsigned comparison also rejects a
            // negative index such as planet ids below 100.
            var i = station.planetId / 100 - 1;
            return arrays != null && (uint)i < (uint)arrays.Length &&
                arrays[i] >= 0;
        }

        /// <summary>
        /// Any star whose megastructure type is above 0 gets a coefficient of exactly 1 while
        /// active.
        /// </summary>
        private static void DebuffPost(DysonSphere __instance, ref double __result) {
            if (Active && __instance.starData != null &&
                MegaTypeAt(__instance.starData.index) > 0) __result = 1;
        }

        // Hives at a megastructure star get no swarm power from MMS's hive AI
        // while active.
        private static IEnumerable<CodeInstruction> ProtectHiveTransfer(
            IEnumerable<CodeInstruction> instructions) {
            // Looks for the second call of the swarm energy getter, then the first addition within
            // 15 instructions after it that directly follows a division.
            var code = instructions.ToList();
            var swarm = AccessTools.PropertyGetter(
                typeof(DysonSphere), "energyGenCurrentTick_Swarm");
            var gen = code.FindIndex(i => i.opcode == OpCodes.Callvirt &&
                Equals(i.operand, swarm));
            var current = gen < 0 ? -1 : code.FindIndex(gen + 1,
                i => i.opcode == OpCodes.Callvirt && Equals(i.operand, swarm));
            var transfer = current < 0 ? -1 : code.FindIndex(current + 1,
                i => i.opcode == OpCodes.Add);
            if (transfer < 0 || transfer - current > 15 ||
                code[transfer - 1].opcode != OpCodes.Div)
                throw new InvalidOperationException("Black Fog power transfer changed");
            // The sum computed by that addition stays on the stack and, with the hive pushed from
            // argument 0, is passed through HiveTransfer, which returns either 0 or the same sum.
            code.InsertRange(transfer + 1, new[] {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MmsBridge),
                    "HiveTransfer"))
            });
            return code;
        }

        /// <summary>
        /// Returns 0 only while active and only for a hive at a star whose megastructure type is
        /// above 0.
        /// </summary>
        private static long HiveTransfer(long power, EnemyDFHiveSystem hive) {
            return Active && hive.starData != null &&
                MegaTypeAt(hive.starData.index) > 0 ? 0 : power;
        }

        /// <summary>
        /// Returns -1 for a missing table or an index outside it, so callers comparing against real
        /// types or checking for above 0 treat that star as having no structure.
        /// </summary>
        private static int MegaTypeAt(int star) {
            var types = megaTypesFi == null ? null : megaTypesFi.GetValue(null) as int[];
            return types != null && star >= 0 && star < types.Length
                ? types[star] : -1;
        }

        // While active, ejectors treat a Science Nexus star like a star
        // without a megastructure, so they keep launching sails there.
        private static IEnumerable<CodeInstruction> AllowNexusSails(
            IEnumerable<CodeInstruction> instructions) {
            // Expects the table load, the star index and an element load, and inserts the mapping
            // right after the loaded type value.
            var code = instructions.ToList();
            var tableLoad = code.FindIndex(i => i.opcode == OpCodes.Ldsfld &&
                Equals(i.operand, megaTypesFi));
            if (scienceNexus < 0 || tableLoad < 0 || code[tableLoad + 2].opcode != OpCodes.Ldelem_I4)
                throw new InvalidOperationException("MMS science nexus ejector check changed");
            code.Insert(tableLoad + 3, new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(MmsBridge), "EjectorMegaType")));
            return code;
        }

        /// <summary>
        /// Reports Science Nexus as 0 while active, which is the same value MegaTypeAt comparisons
        /// treat as no megastructure.
        /// </summary>
        private static int EjectorMegaType(int type) {
            return type == scienceNexus && Active ? 0 : type;
        }

        // While active, setting a megastructure no longer removes the
        // swarm's sails.
        private static IEnumerable<CodeInstruction> KeepNexusSails(
            IEnumerable<CodeInstruction> instructions) {
            var code = instructions.ToList();
            var remove = AccessTools.Method(typeof(DysonSwarm),
                nameof(DysonSwarm.RemoveSailsByOrbit));
            // Single throws unless exactly one such call exists, which makes Patch skip this hook.
            var call = code.Single(i => i.opcode == OpCodes.Callvirt && Equals(i.operand, remove));
            // The instance call becomes a static call taking the swarm and orbit in the same stack
            // order.
            call.opcode = OpCodes.Call;
            call.operand = AccessTools.Method(typeof(MmsBridge),
                "RemoveSailsUnlessAllowed");
            return code;
        }

        private static void RemoveSailsUnlessAllowed(DysonSwarm swarm, int orbit) {
            if (!Active) swarm.RemoveSailsByOrbit(orbit);
        }

        /// <summary>
        /// Per-call state for one star assembly update: star index, product buffers before the
        /// update, trimmed input slots, and the enclosing tick.
        /// </summary>
        private sealed class AssemblyTick {
            internal int Star;
            internal List<AssemblyInputChange> Inputs;
            internal Dictionary<int, int> Before;
            internal Dictionary<int, int> IncBefore;
            /// <summary>
            /// Links to the tick that was current when this one started, so nested updates restore
            /// it on exit.
            /// </summary>
            internal AssemblyTick Previous;
        }

        /// <summary>
        /// Thread-static, so updates on different threads each see their own tick.
        /// </summary>
        [ThreadStatic]
        private static AssemblyTick currentAssembly;

        /// <summary>
        /// Holds the star's shared input lists and the slot's original item and count lists so
        /// IaEnd can put them back.
        /// </summary>
        private sealed class AssemblyInputChange {
            internal List<List<int>> Items, Counts;
            internal List<int> OriginalItems, OriginalCounts;
            internal int Slot;
        }

        /// <summary>
        /// Creates a tick only when free recipe ingredients or product settlement is in play;
        /// otherwise __state stays null and IaEnd does nothing.
        /// </summary>
        private static void IaBegin(DysonSphere __0, ref AssemblyTick __state) {
            if (__0 == null || __0.starData == null || Effects.HardOff) return;
            var freeRecipe = Effects.RecipeFreeOn && !Effects.SafeMode;
            var settleProducts = (Effects.CritProdOn && !Effects.SafeMode) ||
                ProductionSpray.Active || Effects.WizardTaskOn;
            if (!freeRecipe && !settleProducts) return;
            var tick = new AssemblyTick {
                Star = __0.starData.index,
                Previous = currentAssembly
            };
            // The tick is stored in __state for the finalizer and made current for the helpers the
            // transpiler calls during the update.
            __state = tick;
            currentAssembly = tick;
            if (settleProducts) {
                // Snapshots are copies, so FinishAssemblyProducts can count each product's rise
                // during this update.
                var store = ProductBuffer(iaStorageFi, tick.Star);
                tick.Before = store == null ? new Dictionary<int, int>() :
                    new Dictionary<int, int>(store);
                if (ProductionSpray.Active) {
                    var inc = ProductBuffer(iaIncFi, tick.Star);
                    tick.IncBefore = inc == null ? new Dictionary<int, int>() :
                        new Dictionary<int, int>(inc);
                }
            }
            if (!freeRecipe) return;
            var inputs = iaInputsFi == null ? null :
                iaInputsFi.GetValue(null) as Dictionary<int, List<List<int>>>;
            var counts = iaCountsFi == null ? null :
                iaCountsFi.GetValue(null) as Dictionary<int, List<List<int>>>;
            // Missing tables or no entry for this star leave the inputs untouched while the tick
            // itself still stays active.
            if (inputs == null || counts == null ||
                !inputs.TryGetValue(tick.Star, out var starInputs) ||
                !counts.TryGetValue(tick.Star, out var starCounts)) return;
            for (var slot = 0; slot < Math.Min(starInputs.Count, starCounts.Count); slot++) {
                var items = starInputs[slot];
                var amounts = starCounts[slot];
                // Only slots with at least three entries and matching lengths are considered, so
                // removing one ingredient still leaves two.
                if (items == null || amounts == null || items.Count < 3 ||
                    items.Count != amounts.Count) continue;
                var freeIndex = GameplayHooks.FreeIngredientIndex(items.Count,
                    i => items[i], i => amounts[i]);
                if (freeIndex < 0) continue;
                if (tick.Inputs == null) tick.Inputs = new List<AssemblyInputChange>();
                tick.Inputs.Add(new AssemblyInputChange {
                    Items = starInputs,
                    Counts = starCounts,
                    OriginalItems = items,
                    OriginalCounts = amounts,
                    Slot = slot
                });
                // The trimmed lists are new objects swapped into the slot, while the originals are
                // kept unchanged for IaEnd to restore.
                var changedItems = new List<int>(items);
                var changedCounts = new List<int>(amounts);
                changedItems.RemoveAt(freeIndex);
                changedCounts.RemoveAt(freeIndex);
                starInputs[slot] = changedItems;
                starCounts[slot] = changedCounts;
            }
        }

        /// <summary>
        /// Runs as a finalizer, so the inputs and the current tick are restored even when the
        /// update throws.
        /// </summary>
        private static void IaEnd(AssemblyTick __state) {
            if (__state == null) return;
            if (__state.Inputs != null)
                foreach (var change in __state.Inputs) {
                    change.Items[change.Slot] = change.OriginalItems;
                    change.Counts[change.Slot] = change.OriginalCounts;
                }
            currentAssembly = __state.Previous;
        }

        /// <summary>
        /// Returns the star's inner dictionary directly, so changes to it affect the other mod's
        /// live buffer; null when the field, table or star is missing.
        /// </summary>
        private static Dictionary<int, int> ProductBuffer(FieldInfo field, int star) {
            var buffers = field == null ? null :
                field.GetValue(null) as Dictionary<int, Dictionary<int, int>>;
            Dictionary<int, int> value;
            return buffers != null && buffers.TryGetValue(star, out value) ? value : null;
        }

        // Settle critical products right before MMS handles remote gear
        // delivery, add free recipe cycles, and carry pending proliferator
        // points onto products handed to the player.
        private static IEnumerable<CodeInstruction> InterstellarProduction(
            IEnumerable<CodeInstruction> instructions, MethodBase original,
            ILGenerator generator) {
            // Fails the patch unless the remote gear flag is found and local 3 is an int array,
            // since both anchor the settlement call.
            var code = instructions.ToList();
            var remoteGear = AccessTools.Field(tMod, "isRemoteReceiveingGear");
            var claim = code.FindIndex(op => op.opcode == OpCodes.Ldsfld &&
                Equals(op.operand, remoteGear));
            if (claim < 0)
                throw new InvalidOperationException("MMS production/dispatch boundary changed");
            var locals = original.GetMethodBody().LocalVariables;
            if (locals.Count <= 3 || locals[3].LocalType != typeof(int[]))
                throw new InvalidOperationException("MMS product statistics buffer changed");
            // The branch labels on the flag load are moved to the new first instruction, so jumps
            // to that point run the settlement before the flag check.
            var settlement = new CodeInstruction(OpCodes.Ldloc_3);
            settlement.labels.AddRange(code[claim].labels);
            code[claim].labels.Clear();
            code.InsertRange(claim, new[] {
                settlement,
                new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(MmsBridge), "FinishAssemblyProducts"))
            });
            // Free cycles are added after the settlement call is inserted and may give up on their
            // own with a warning while the rest still applies.
            AddFreeAssemblyCycles(code, original, generator);
            var playerAdd = AccessTools.Method(typeof(Player), nameof(Player.TryAddItemToPackage));
            var packageAdd = code.FindIndex(op => op.opcode == OpCodes.Callvirt &&
                Equals(op.operand, playerAdd));
            // ReceiveAssemblyProduct has the same arguments as the instance method with the player
            // first, so only the call instruction changes.
            if (packageAdd >= 0)
                ProductionSpray.ReplaceCall(code, packageAdd,
                    AccessTools.Method(typeof(MmsBridge), "ReceiveAssemblyProduct"));
            return code;
        }

        // Before MMS's no-waste step, take the free cycles out of the planned
        // count, and add them back just before the recipe's output is made.
        private static void AddFreeAssemblyCycles(List<CodeInstruction> code,
            MethodBase original, ILGenerator generator) {
            // The no-waste flag load is the insertion point; four instructions earlier a
            // conversion to int is expected.
            var noWaste = AccessTools.Field(tMod, "NoWasteResources");
            var guard = code.FindIndex(
                op => op.opcode == OpCodes.Ldsfld && Equals(op.operand, noWaste));
            if (guard < 4 || code[guard - 4].opcode != OpCodes.Conv_I4) {
                Plugin.Log.LogWarning("MMS no-waste loop changed; free recipe cycles unavailable");
                return;
            }
            var locals = original.GetMethodBody().LocalVariables;
            // Locals 0, 43, 47 and 48 must all be int; 0, 43 and 47 are passed as star, slot and
            // planned count, and 48 is cleared when no cycles remain.
            if (locals.Count <= 48 || new[] { 0, 43, 47, 48 }.Any(i => locals[i].LocalType != typeof(int))) {
                Plugin.Log.LogWarning("MMS production locals changed; free recipe cycles unavailable");
                return;
            }
            // Holds the free cycle count between the planning point and the output point.
            var counter = generator.DeclareLocal(typeof(int));
            // The second TakeItemForFactory call after the guard marks the chosen take; the output
            // loop is searched between it and the next load of r208ByTCFV.
            var firstPlan = code.FindIndex(guard + 1,
                op => op.opcode == OpCodes.Call &&
                    (op.operand as MethodInfo)?.Name == "TakeItemForFactory");
            var chosenTake = firstPlan < 0 ? -1 : code.FindIndex(firstPlan + 1,
                op => op.opcode == OpCodes.Call &&
                    (op.operand as MethodInfo)?.Name == "TakeItemForFactory");
            if (chosenTake < 0) return;
            var tcfvRecipe = AccessTools.Field(tAssembly, "r208ByTCFV");
            var outputGuard = code.FindIndex(chosenTake + 1,
                op => op.opcode == OpCodes.Ldsfld && Equals(op.operand, tcfvRecipe));
            var outputLoop = -1;
            // The output loop test is the nearest greater-than comparison against 0, searching
            // backward from the r208ByTCFV load, and it must lie within 20 instructions of it.
            for (var i = outputGuard - 1; i > chosenTake + 1; i--)
                if (code[i].opcode == OpCodes.Cgt &&
                    code[i - 1].opcode == OpCodes.Ldc_I4_0) {
                    outputLoop = i;
                    break;
                }
            if (outputLoop < 0 || outputLoop + 20 < outputGuard) {
                Plugin.Log.LogWarning("MMS recipe output boundary changed; free recipe cycles unavailable");
                return;
            }
            // Two instructions before the comparison, the planned count is raised again by the
            // free cycles, and labels are moved so any jump to the loop test runs this first.
            var addProduct = new CodeInstruction(OpCodes.Ldloc_S, (byte)47);
            addProduct.labels.AddRange(code[outputLoop - 2].labels);
            code[outputLoop - 2].labels.Clear();
            code.InsertRange(outputLoop - 2, new[] {
                addProduct,
                new CodeInstruction(OpCodes.Ldloc, counter),
                new CodeInstruction(OpCodes.Add),
                new CodeInstruction(OpCodes.Stloc_S, (byte)47)
            });
            var afterPlan = generator.DefineLabel();
            code[guard].labels.Add(afterPlan);
            var skipOutput = generator.DefineLabel();
            addProduct.labels.Add(skipOutput);
            // Example: planned 5 with 2 free leaves 3 for the no-waste step and takes, and output
            // sees 5. With all 5 free the count drops to 0, local 48 is cleared and control jumps
            // straight to the add-back.
            code.InsertRange(guard, new[] {
                new CodeInstruction(OpCodes.Ldloc_0),
                new CodeInstruction(OpCodes.Ldloc_S, (byte)43),
                new CodeInstruction(OpCodes.Ldloc_S, (byte)47),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(
                    typeof(MmsBridge), "FreeAssemblyCrafts")),
                new CodeInstruction(OpCodes.Stloc, counter),
                new CodeInstruction(OpCodes.Ldloc_S, (byte)47),
                new CodeInstruction(OpCodes.Ldloc, counter),
                new CodeInstruction(OpCodes.Sub),
                new CodeInstruction(OpCodes.Dup),
                new CodeInstruction(OpCodes.Stloc_S, (byte)47),
                new CodeInstruction(OpCodes.Brtrue, afterPlan),
                new CodeInstruction(OpCodes.Ldc_I4_0),
                new CodeInstruction(OpCodes.Stloc_S, (byte)48),
                new CodeInstruction(OpCodes.Br, skipOutput)
            });
        }

        /// <summary>
        /// Returns how many of the planned cycles need no inputs, which is 0 when the chance is not
        /// positive, nothing is planned or the effects are off.
        /// </summary>
        private static int FreeAssemblyCrafts(int star, int slot, int planned) {
            var chance = Effects.FreeCycleChance;
            if (chance <= 0 || planned <= 0 || Effects.HardOff || Effects.SafeMode) return 0;
            var inputs = iaInputsFi?.GetValue(null) as Dictionary<int, List<List<int>>>;
            var counts = iaCountsFi?.GetValue(null) as Dictionary<int, List<List<int>>>;
            if (inputs == null || counts == null ||
                !inputs.TryGetValue(star, out var starInputs) ||
                !counts.TryGetValue(star, out var starCounts) ||
                (uint)slot >= (uint)Math.Min(starInputs.Count, starCounts.Count)) return 0;
            var items = starInputs[slot];
            var amounts = starCounts[slot];
            if (items == null || amounts == null || items.Count != amounts.Count) return 0;
            // When IaBegin trimmed this slot, the original lists are counted, so the removed
            // ingredient still counts toward the material total.
            var change = currentAssembly?.Inputs?.Find(input => input.Slot == slot);
            if (change != null) {
                items = change.OriginalItems;
                amounts = change.OriginalCounts;
            }
            var materials = 0;
            // Entries with a positive item and amount are counted, and more than two materials end
            // the check with 0.
            for (var i = 0; i < items.Count; i++)
                if (items[i] > 0 && amounts[i] > 0 && ++materials > 2) return 0;
            // One material, or two with a chance of at least 1, makes every planned cycle free;
            // two with a smaller chance leave the count to ExtraCriticalProducts, capped at
            // planned.
            if (materials == 1 || (materials == 2 && chance >= 1)) return planned;
            return materials == 2 ? Effects.ExtraCriticalProducts(
                planned, chance, 1, planned) : 0;
        }

        // Hand the player the proliferator points pending for this product,
        // at most four per item.
        private static int ReceiveAssemblyProduct(Player player, int item,
            int count, int inc, bool throwTrash, int upCount, bool useBan) {
            // Pending points are read from the live proliferator buffer of the current tick's
            // star; without a tick the hand-off is unchanged.
            var tick = currentAssembly;
            var incoming = tick == null ? null : ProductBuffer(iaIncFi, tick.Star);
            if (incoming != null && incoming.TryGetValue(item, out var pending)) {
                // Gives at least the original points and at most four per item: 10 items with 50
                // pending give 40, and the whole pending entry is then removed.
                inc = (int)Math.Max(inc, Math.Min(4L * count, pending));
                incoming.Remove(item);
            }
            return player.TryAddItemToPackage(item, count, inc, throwTrash,
                upCount, useBan);
        }

        /// <summary>
        /// Runs once per tick, since Before is cleared first; it compares storage with the snapshot
        /// and treats each rise as this update's normal output.
        /// </summary>
        private static void FinishAssemblyProducts(int[] productRegister) {
            var tick = currentAssembly;
            if (tick == null || tick.Before == null) return;
            var star = tick.Star;
            var after = ProductBuffer(iaStorageFi, star);
            if (after == null) return;
            var before = tick.Before;
            tick.Before = null;
            var critical = Effects.CritProdChance();
            var criticalBonus = Effects.ProductionCritBonus;
            var paintProducts = tick.IncBefore != null && ProductionSpray.Active;
            var inc = iaIncFi == null ? null :
                iaIncFi.GetValue(null) as Dictionary<int, Dictionary<int, int>>;
            // Rises are collected first, because the storage dictionary is written in the next
            // loop and would break an enumeration in progress.
            var changed = new List<KeyValuePair<int, int>>();
            foreach (var item in after) {
                before.TryGetValue(item.Key, out var old);
                var normal = item.Value - old;
                if (normal > 0) changed.Add(new KeyValuePair<int, int>(item.Key, normal));
            }
            foreach (var product in changed) {
                var next = after[product.Key];
                // Extra products are limited to int.MaxValue minus the current amount, so the
                // stored count cannot overflow.
                var extra = Effects.ExtraCriticalProducts(product.Value,
                    critical, criticalBonus, int.MaxValue - next);
                after[product.Key] = next + extra;
                Effects.AddProductStat(productRegister, product.Key, extra);
                if (Effects.WizardTaskOn) HexNew.RecordProduction(product.Key,
                    product.Value + extra);
                if (inc != null && paintProducts) {
                    if (!inc.TryGetValue(star, out var incoming))
                        inc[star] = incoming = new Dictionary<int, int>();
                    incoming.TryGetValue(product.Key, out var current);
                    tick.IncBefore.TryGetValue(product.Key, out var oldInc);
                    // Points are painted on normal plus extra output, added to the snapshot value,
                    // never allowed below the current buffer value, and capped at int.MaxValue.
                    var capped = ProductionSpray.PaintAmount(
                        after[product.Key] - next + product.Value, 0);
                    incoming[product.Key] = (int)Math.Min(int.MaxValue,
                        Math.Max(current, (long)oldInc + capped));
                }
            }
        }
    }
}
