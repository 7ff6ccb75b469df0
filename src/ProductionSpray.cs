/*
 * Rewrites the game's production exits with Harmony so that items leaving miners, ray receivers,
 * fractionators, assemblers, labs, accumulators and station collectors carry extra inc. Install
 * applies transpilers that swap stores into count fields, and output calls, for the static helpers
 * here. Store helpers record each count change in OutputBuffers, and output helpers peek at or
 * take from those buffers, then raise the inc handed to the insert, belt, player or hand.
 * PaintAmount is the shared rule: while Active, a stack of n items gets at least 4n inc. Postfixes
 * on PickFrom do the same for items picked from machines, and ForgetEntity drops an entity's
 * scalar buffer when the entity is removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;

namespace TallaDor {
	internal static class ProductionSpray {
		/// <summary>
		/// Accessor for UILabWindow's factorySystem member, used by CollectManualOutput to reach
		/// the lab pool.
		/// </summary>
		private static readonly AccessTools.FieldRef<UILabWindow, FactorySystem> LabFactorySystem = AccessTools.FieldRefAccess<UILabWindow, FactorySystem>("factorySystem");

		/// <summary>
		/// Signature of the other mod's miner batch insert; RewriteFactoryOutputs binds minerBatch
		/// to it so InsertMinerBatch can fall back to it while spraying is off.
		/// </summary>
		private delegate int MinerBatch(
			PlanetFactory factory, int entity, int offset, int item, byte count, byte inc, out byte remain, ref MinerComponent source);
		/// <summary>
		/// Signature of the other mod's fractionator batch output; InsertBeltOutput binds
		/// fractionBatch to it as the inactive fallback of InsertFractionBatch.
		/// </summary>
		private delegate bool FractionBatch(
			CargoTraffic traffic, int belt, int item, byte count, byte inc, ref FractionatorComponent source);
		private static MinerBatch minerBatch;
		private static FractionBatch fractionBatch;
		/// <summary>
		/// The InsertInto overload with an out byte remainder; RewriteFactoryOutputs matches calls
		/// to exactly this method.
		/// </summary>
		private static readonly MethodInfo insert = AccessTools.Method(typeof(PlanetFactory), "InsertInto",
			new[] { typeof(int), typeof(int), typeof(int), typeof(byte), typeof(byte), typeof(byte).MakeByRefType() });
		/// <summary>
		/// Belt insert that InsertBeltOutput looks for; only the call whose operand three
		/// instructions earlier is productId gets replaced.
		/// </summary>
		private static readonly MethodInfo beltInsert = AccessTools.Method(typeof(CargoTraffic), "TryInsertItemAtHead",
			new[] { typeof(int), typeof(int), typeof(byte), typeof(byte) });
		/// <summary>
		/// Getters for the other mod's belt stack settings, set by BindStackSize; they stay null
		/// until one of that mod's batch calls is found, and SprayedStack invokes them unchecked,
		/// so only the batch paths call it.
		/// </summary>
		private static Func<int> maxStack;
		private static Func<bool> stackEnabled;

		/// <summary>
		/// Each patch goes through Patch, which logs and swallows failures, so a changed game
		/// method leaves the other patches in place. ForgetEntity is added as a prefix, not a
		/// transpiler.
		/// </summary>
		internal static void Install(Harmony harmony) {
			Patch(harmony, AccessTools.Method(typeof(MinerComponent), "InternalUpdate"), "InsertFactoryOutput");
			Patch(harmony, AccessTools.Method(typeof(PowerGeneratorComponent), "GameTick_Gamma"), "InsertFactoryOutput");
			Patch(harmony, AccessTools.Method(typeof(FractionatorComponent), "InternalUpdate"), "InsertBeltOutput");
			Patch(harmony, AccessTools.Method(typeof(PowerExchangerComponent), "InputUpdate"), "CoatAccumulator");
			Patch(harmony, AccessTools.Method(typeof(PowerExchangerComponent), "OutputUpdate"), "CoatAccumulator");
			Patch(harmony, AccessTools.Method(typeof(StationComponent), "UpdateVeinCollection"), "CollectOutput");
			Patch(harmony, AccessTools.Method(typeof(StationComponent), "UpdateCollection"), "CollectOutput");
			// PickFrom has an int-entity overload and a uint-typed overload; each gets its own
			// postfix.
			PatchPick(harmony, typeof(int), "EntityOutput");
			PatchPick(harmony, typeof(uint), "TypedOutput");
			Patch(harmony, AccessTools.Method(typeof(UIAssemblerWindow), "OnProductIcon0Click"), "PaintManualOutput");
			Patch(harmony, AccessTools.Method(typeof(UIAssemblerWindow), "OnProductIcon1Click"), "PaintManualOutput");
			Patch(harmony, AccessTools.Method(typeof(PlanetFactory), "EntityFastTakeOut"), "PaintFastOutput");
			Patch(harmony, AccessTools.Method(typeof(FactorySystem), "TakeBackItems_Assembler"), "PaintReturnedOutput");
			Patch(harmony, AccessTools.Method(typeof(FactorySystem), "TakeBackItems_Lab"), "PaintReturnedOutput");
			Patch(harmony, AccessTools.Method(typeof(UILabWindow), "OnProductButtonClick"), "PaintManualOutput");
			Patch(harmony, AccessTools.Method(typeof(UIPowerGeneratorWindow), "OnProductButtonClick"), "PaintManualOutput");
			Patch(harmony, AccessTools.Method(typeof(UIFractionatorWindow), "OnProductUIButtonClick"), "ReadFractionatorProduct");
			Patch(harmony, AccessTools.Method(typeof(LabComponent), "UpdateOutputToNext"), "TransferLabProduct");
			harmony.Patch(AccessTools.Method(typeof(PlanetFactory), "RemoveEntityWithComponents"),
				new HarmonyMethod(AccessTools.Method(typeof(ProductionSpray), "ForgetEntity")));
		}

		/// <summary>
		/// Adds the postfix to the PickFrom overload whose first parameter is idType and whose last
		/// two are byte refs, which the postfixes receive as stack and inc.
		/// </summary>
		private static void PatchPick(Harmony harmony, Type idType, string postfix) {
			var original = AccessTools.Method(typeof(PlanetFactory), "PickFrom",
				new[] { idType, typeof(int), typeof(int), typeof(int[]), typeof(byte).MakeByRefType(), typeof(byte).MakeByRefType() });
			try {
				harmony.Patch(original, null, new HarmonyMethod(AccessTools.Method(typeof(ProductionSpray), postfix)));
				Plugin.Log.LogInfo("production spray: PlanetFactory.PickFrom (" + idType.Name + ")");
			} catch (Exception error) { Plugin.Log.LogWarning("spray output: " + error.Message); }
		}

		/// <summary>
		/// Transpiler for assembler, lab and ray receiver windows: the first callvirt to
		/// Player.TryAddItemToPackage becomes a static call to CollectManualOutput with the window
		/// (ldarg.0) appended as last argument. Throwing when the call is absent leaves the method
		/// unpatched.
		/// </summary>
		private static IEnumerable<CodeInstruction> PaintManualOutput(IEnumerable<CodeInstruction> instructions, MethodBase original) {
			var code = instructions.ToList();
			var native = AccessTools.Method(typeof(Player), "TryAddItemToPackage");
			int add = code.FindIndex(i => i.opcode == System.Reflection.Emit.OpCodes.Callvirt && Equals(i.operand, native));
			if (add < 0) throw new InvalidOperationException("Manual output changed");
			ReplaceCall(code, add, AccessTools.Method(typeof(ProductionSpray), "CollectManualOutput"), new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0));
			// The power generator also hands its product straight to the player's hand.
			if (original.DeclaringType == typeof(UIPowerGeneratorWindow)) {
				var setHand = AccessTools.Method(typeof(Player), "SetHandItemInc_Unsafe");
				// The search starts past the rewritten call, which moved one slot later when the
				// window load was inserted before it.
				int set = code.FindIndex(add + 2, i => i.opcode == System.Reflection.Emit.OpCodes.Callvirt && Equals(i.operand, setHand));
				if (set < 0) throw new InvalidOperationException("Receiver hand output changed");
				// SetHandItemInc_Unsafe(inc) becomes CollectReceiverIntoHand(player, inc, window).
				ReplaceCall(code, set, AccessTools.Method(typeof(ProductionSpray), "CollectReceiverIntoHand"), new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0));
			}
			return code;
		}
		/// <summary>
		/// Replacement for TryAddItemToPackage with the window appended. It takes the matching
		/// buffered bonus from the machine the window shows, keeps the larger of that and the
		/// game's inc, and for assemblers and labs also applies PaintAmount. Example: count 3, inc
		/// 0, retained 2 gives 2, then PaintAmount raises it to 12 while Active.
		/// </summary>
		internal static int CollectManualOutput(Player player, int item, int count, int inc, bool throwTrash, int upCount, bool useBan, object window) {
			int retained = 0;
			var assembler = window as UIAssemblerWindow;
			if (assembler != null) {
				ref var machine = ref assembler.factorySystem.assemblerPool[assembler.assemblerId];
				retained = OutputBuffers.TakeArray(machine.produced, machine.recipeExecuteData?.products, item, count, false);
			} else {
				var lab = window as UILabWindow;
				if (lab != null) {
					ref var machine = ref LabFactorySystem(lab).labPool[lab.labId];
					retained = OutputBuffers.TakeArray(machine.produced, machine.recipeExecuteData?.products, item, count, false);
				} else if (window is UIPowerGeneratorWindow receiver) retained = TakeReceiverProduct(receiver, item, count);
			}
			int requestedInc = Math.Max(inc, retained);
			if (window is UIAssemblerWindow || window is UILabWindow) requestedInc = PaintAmount(count, requestedInc);
			return player.TryAddItemToPackage(item, count, requestedInc, throwTrash, upCount, useBan);
		}

		/// <summary>
		/// For AssemblerComponent and then LabComponent, finds the first load of its produced field
		/// and the next SendItemToPlayer call, which must lie within 40 instructions, and swaps
		/// that call for SendProduct with the method's first two arguments appended as factory and
		/// entity id.
		/// </summary>
		private static IEnumerable<CodeInstruction> PaintFastOutput(IEnumerable<CodeInstruction> instructions) {
			var code = instructions.ToList();
			// Assembler and Lab both keep a produced array. Route every product stack
			// sent to the player through the buffer.
			foreach (var machine in new[] { typeof(AssemblerComponent), typeof(LabComponent) }) {
				int loop = code.FindIndex(op => op.LoadsField(AccessTools.Field(machine, "produced")));
				int add = code.FindIndex(loop + 1, op => op.Calls(AccessTools.Method(typeof(Player), "SendItemToPlayer")));
				if (loop < 0 || add < 0 || add - loop > 40) throw new InvalidOperationException("Fast take-out product loop changed: " + machine.Name);
				ReplaceCall(code, add, AccessTools.Method(typeof(ProductionSpray), "SendProduct"),
					new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0), new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1));
			}
			return code;
		}

		/// <summary>
		/// Stands in for Player.SendItemToPlayer in fast take-out. Uses the entity's assembler
		/// produced array when it has an assembler id, else its lab's, adds the buffered bonus,
		/// paints the stack and then sends it.
		/// </summary>
		private static void SendProduct(Player player, ref int item, ref int count, ref int inc, bool toPackage, ItemBundle sent,
			PlanetFactory factory, int entityId) {
			ref var entity = ref factory.entityPool[entityId];
			var systems = factory.factorySystem;
			int[] produced, products;
			if (entity.assemblerId > 0) {
				ref var machine = ref systems.assemblerPool[entity.assemblerId];
				produced = machine.produced;
				products = machine.recipeExecuteData?.products;
			} else {
				ref var machine = ref systems.labPool[entity.labId];
				produced = machine.produced;
				products = machine.recipeExecuteData?.products;
			}
			// The item id is kept because SendItemToPlayer takes it by ref.
			int originalItem = item;
			int retained = OutputBuffers.TakeArray(produced, products, item, count, false);
			inc = PaintAmount(count, Math.Max(inc, retained));
			player.SendItemToPlayer(ref item, ref count, ref inc, toPackage, sent);
			// Items left after the send (count still positive) put inc back into the product's
			// buffer slot: min(count, inc / 4). Example: 2 items left with inc 12 deposit min(2,
			// 3) = 2.
			if (count > 0 && inc > 0 && products != null) {
				int index = Array.IndexOf(products, originalItem);
				if (index >= 0) OutputBuffers.DepositArray(produced, index, originalItem, Math.Min(count, inc / 4), produced[index]);
			}
		}

		/// <summary>
		/// Replaces the first TryAddItemToPackage call with ReturnProduct, but only when a produced
		/// field is referenced before it, so the assembler and lab product stacks handed back are
		/// painted.
		/// </summary>
		private static IEnumerable<CodeInstruction> PaintReturnedOutput(IEnumerable<CodeInstruction> instructions) {
			var code = instructions.ToList();
			int add = code.FindIndex(op => op.Calls(AccessTools.Method(typeof(Player), "TryAddItemToPackage")));
			if (add < 0 || !code.Take(add).Any(op => op.operand is FieldInfo field && field.Name == "produced"))
				throw new InvalidOperationException("Product return loop changed");
			ReplaceCall(code, add, AccessTools.Method(typeof(ProductionSpray), "ReturnProduct"));
			return code;
		}
		/// <summary>
		/// Same arguments as TryAddItemToPackage; only inc is raised by PaintAmount.
		/// </summary>
		private static int ReturnProduct(Player player, int item, int count, int inc, bool trash, int entity, bool ban) =>
			player.TryAddItemToPackage(item, count, PaintAmount(count, inc), trash, entity, ban);

		/// <summary>
		/// Replaces SetHandItemInc_Unsafe: the item already in hand takes its buffered bonus, and
		/// the hand gets the larger of that and the game's inc.
		/// </summary>
		private static void CollectReceiverIntoHand(Player player, int inc, UIPowerGeneratorWindow window) {
			int retained = TakeReceiverProduct(window, player.inhandItemId, player.inhandItemCount);
			player.SetHandItemInc_Unsafe(Math.Max(inc, retained));
		}
		/// <summary>
		/// Takes up to count units of the receiver's scalar buffer; present is the larger of count
		/// and the generator's productCount, so the take is checked against at least count items.
		/// </summary>
		private static int TakeReceiverProduct(UIPowerGeneratorWindow window, int item, int count) {
			ref var generator = ref window.powerSystem.genPool[window.generatorId];
			return TakeScalar(window.factory, generator.entityId, item, Math.Max(count, (int)generator.productCount), count);
		}

		/// <summary>
		/// Finds the last load of fluidOutputInc and expects ldc.i4.0 two instructions later; that
		/// constant becomes a call to TakeFractionatorProduct(window), so the value there comes
		/// from the buffer instead of zero.
		/// </summary>
		private static IEnumerable<CodeInstruction> ReadFractionatorProduct(IEnumerable<CodeInstruction> instructions) {
			var outputInc = AccessTools.Field(typeof(FractionatorComponent), "fluidOutputInc");
			var code = instructions.ToList();
			int start = code.FindLastIndex(op => op.opcode == System.Reflection.Emit.OpCodes.Ldfld && Equals(op.operand, outputInc));
			if (start < 0 || code[start + 2].opcode != System.Reflection.Emit.OpCodes.Ldc_I4_0)
				throw new InvalidOperationException("Fractionator manual extraction changed");
			ReplaceCall(code, start + 2, AccessTools.Method(typeof(ProductionSpray), "TakeFractionatorProduct"), new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0));
			return code;
		}
		/// <summary>
		/// Takes the whole buffered bonus for the current product output count.
		/// </summary>
		private static int TakeFractionatorProduct(UIFractionatorWindow window) {
			ref var fractionator = ref window.factorySystem.fractionatorPool[window.fractionatorId];
			return TakeScalar(window.factory, fractionator.entityId, fractionator.productId,
				fractionator.productOutputCount, fractionator.productOutputCount);
		}

		/// <summary>
		/// In lab-to-next-lab transfer, picks the second-to-last stind.i4, which must store an add
		/// whose operand just before it is a local load, and turns it into
		/// StoreLabTransfer(address, sum, this, labs, local). A load of produced before the last
		/// store must also exist.
		/// </summary>
		private static IEnumerable<CodeInstruction> TransferLabProduct(IEnumerable<CodeInstruction> instructions) {
			var output = AccessTools.Field(typeof(LabComponent), "produced");
			var code = instructions.ToList();
			int producedLoad = code.FindLastIndex(code.FindLastIndex(op => op.opcode == System.Reflection.Emit.OpCodes.Stind_I4) - 1, i => i.opcode == System.Reflection.Emit.OpCodes.Ldfld && Equals(i.operand, output));
			int last = code.FindLastIndex(i => i.opcode == System.Reflection.Emit.OpCodes.Stind_I4);
			int transferStore = code.FindLastIndex(last - 1, i => i.opcode == System.Reflection.Emit.OpCodes.Stind_I4);
			if (producedLoad < 0 || transferStore < 3 || code[transferStore - 1].opcode != System.Reflection.Emit.OpCodes.Add || !code[transferStore - 2].IsLdloc(null))
				throw new InvalidOperationException("Lab product transfer changed");
			ReplaceCall(code, transferStore, AccessTools.Method(typeof(ProductionSpray), "StoreLabTransfer"),
				new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0), new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1), new CodeInstruction(code[transferStore - 2].opcode, code[transferStore - 2].operand));
			return code;
		}
		/// <summary>
		/// Performs the original store, then moves bonus from the next lab's buffer for its first
		/// product into this lab's slot 0: a quarter of what TakeArray returns for the moved items.
		/// Example: moved 5 with 20 retained deposits 5.
		/// </summary>
		private static void StoreLabTransfer(ref int destination, int total, ref LabComponent lower, LabComponent[] labs, int moved) {
			destination = total;
			ref var next = ref labs[lower.nextLabId];
			var products = next.recipeExecuteData?.products;
			if (products == null || products.Length == 0) return;
			int retained = OutputBuffers.TakeArray(next.produced, products, products[0], moved, false) / 4;
			if (retained > 0) OutputBuffers.DepositArray(lower.produced, 0, products[0], retained, moved);
		}

		/// <summary>
		/// Peek then use, so the amount removed from the buffer equals the amount returned.
		/// </summary>
		private static int TakeScalar(PlanetFactory factory, int entity, int item, int present, int count) {
			int take = OutputBuffers.PeekScalar(factory, entity, item, present, count);
			OutputBuffers.UseScalar(factory, entity, item, take);
			return take;
		}

		/// <summary>
		/// Prefix on RemoveEntityWithComponents; __0 is the removed entity id.
		/// </summary>
		private static void ForgetEntity(PlanetFactory __instance, int __0) {
			// Ephemeral entries must not survive entity id reuse.
			OutputBuffers.RemoveScalar(__instance, __0);
		}
		/// <summary>
		/// Raises inc to 4 per item while Active and never lowers it; when inactive or count is not
		/// positive inc comes back unchanged. Counters record calls and raises. Example: count 10,
		/// inc 15 gives 40; inc 50 stays 50. The long product caps huge counts at int.MaxValue.
		/// </summary>
		internal static int PaintAmount(int count, int inc) {
			if (!Active || count <= 0) return inc;
			Interlocked.Increment(ref Effects.PaintCalls);
			int bonus = (int)Math.Min(int.MaxValue, 4L * count);
			if (bonus <= inc) return inc;
			Interlocked.Increment(ref Effects.PaintHits);
			return bonus;
		}

		/// <summary>
		/// Transpiler errors, including the shape checks that throw, are logged as warnings so
		/// installation continues.
		/// </summary>
		private static void Patch(Harmony harmony, MethodBase method, string transpiler) {
			try {
				harmony.Patch(method, transpiler: new HarmonyMethod(AccessTools.Method(typeof(ProductionSpray), transpiler)));
				Plugin.Log.LogInfo("production spray: " + method.DeclaringType.Name + "." + method.Name);
			} catch (Exception error) { Plugin.Log.LogWarning("production spray (" + transpiler + "): " + error); }
		}

		/// <summary>
		/// Shared by miners and ray receivers. Miners pass the factory as argument 1, receivers as
		/// argument 4 (ldarg.s 4); productCount stores go through StoreMiner or StoreReceiver, and
		/// InsertInto calls through InsertMiner or InsertReceiver. For receivers the division right
		/// after loading productHeat is wrapped in ProductionRate.
		/// </summary>
		private static IEnumerable<CodeInstruction> InsertFactoryOutput(IEnumerable<CodeInstruction> instructions, MethodBase original) {
			var code = instructions.ToList();
			bool miner = original.DeclaringType == typeof(MinerComponent);
			var factory = miner ? System.Reflection.Emit.OpCodes.Ldarg_1 : System.Reflection.Emit.OpCodes.Ldarg_S;
			object argument = miner ? null : (object)(byte)4;
			TrackStores(code, original.DeclaringType, "productCount", miner ? "StoreMiner" : "StoreReceiver", factory, argument);
			RewriteFactoryOutputs(code, miner ? "InsertMiner" : "InsertReceiver");
			if (!miner) {
				var heat = AccessTools.Field(typeof(PowerGeneratorComponent), "productHeat");
				int heatLoad = code.FindIndex(op => op.opcode == System.Reflection.Emit.OpCodes.Ldfld && Equals(op.operand, heat));
				if (heatLoad < 0 || code[heatLoad + 2].opcode != System.Reflection.Emit.OpCodes.Div) throw new InvalidOperationException("Receiver production calculation changed");
				code.Insert(heatLoad + 3, new CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(ProductionSpray), "ProductionRate")));
			}
			return code;
		}

		// Route each store to the field through a helper that also records the change
		// in the production buffer.
		internal static void TrackStores(List<CodeInstruction> code, Type type, string fieldName,
			string replacement, OpCode factoryArgument, object argument) {
			var field = AccessTools.Field(type, fieldName);
			var helper = AccessTools.Method(typeof(ProductionSpray), replacement);
			int rewritten = 0;
			// Walks backwards so inserting argument loads does not shift indexes still to visit.
			// The stfld stack (component address, value) plus the appended factory load matches
			// the helper's parameters.
			for (int at = code.Count - 1; at >= 0; at--) {
				if (code[at].opcode != System.Reflection.Emit.OpCodes.Stfld || !Equals(code[at].operand, field)) continue;
				ReplaceCall(code, at, helper, new CodeInstruction(factoryArgument, argument));
				rewritten++;
			}
			if (rewritten == 0) throw new InvalidOperationException("Production buffer field changed: " + fieldName);
		}

		// Output leaves either through PlanetFactory.InsertInto or, for miners, through
		// another mod's batched insert; both are rerouted.
		internal static void RewriteFactoryOutputs(List<CodeInstruction> code, string replacement) {
			var helper = AccessTools.Method(typeof(ProductionSpray), replacement);
			int rewritten = 0;
			for (int at = code.Count - 1; at >= 0; at--) {
				MethodInfo method;
				if (replacement == "InsertMiner" && (method = code[at].operand as MethodInfo) != null &&
				    method.DeclaringType?.FullName == "CondensedProduction.MinerPatch" && method.Name == "MinerInsert") {
					// Bound as the fallback for InsertMinerBatch; the call is replaced without
					// extra arguments since both signatures match.
					minerBatch = (MinerBatch)Delegate.CreateDelegate(typeof(MinerBatch), method);
					BindStackSize(method);
					ReplaceCall(code, at, AccessTools.Method(typeof(ProductionSpray), "InsertMinerBatch"));
					rewritten++;
					continue;
				}
				if (code[at].opcode != System.Reflection.Emit.OpCodes.Callvirt || !Equals(code[at].operand, insert)) continue;
				// The call's stack is factory, entity, offset, item, count, inc, out remain;
				// ldarg.0 appends the component address, which InsertMiner and InsertReceiver take
				// by ref.
				ReplaceCall(code, at, helper, new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0));
				rewritten++;
			}
			if (rewritten == 0) throw new InvalidOperationException("No production exit found");
		}

		/// <summary>
		/// Turns the instruction at at into a static call and inserts the argument loads before it,
		/// so their values follow the original stack operands as trailing parameters. With no
		/// arguments only opcode and operand change. The call's labels move to the first inserted
		/// load so jumps still reach the start of the sequence.
		/// </summary>
		internal static void ReplaceCall(List<CodeInstruction> code, int at, MethodInfo replacement, params CodeInstruction[] arguments) {
			var call = code[at];
			call.opcode = System.Reflection.Emit.OpCodes.Call;
			call.operand = replacement;
			if (arguments.Length == 0) return;
			// Do not leave labels/exception blocks on what is now an argument load.
			arguments[0].labels.AddRange(call.labels);
			call.labels.Clear();
			code.InsertRange(at, arguments);
		}

		/// <summary>
		/// Fractionator: productOutputCount stores go through StoreFractionator; the product belt
		/// insert goes through InsertFractionator or, when the other mod's batch call is there
		/// instead, through InsertFractionBatch; the rate constant's product goes through
		/// ProductionRate.
		/// </summary>
		private static IEnumerable<CodeInstruction> InsertBeltOutput(IEnumerable<CodeInstruction> instructions) {
			var code = instructions.ToList();
			TrackStores(code, typeof(FractionatorComponent), "productOutputCount", "StoreFractionator", System.Reflection.Emit.OpCodes.Ldarg_1, null);
			var product = AccessTools.Field(typeof(FractionatorComponent), "productId");
			int beltCall = code.FindIndex(op => op.opcode == System.Reflection.Emit.OpCodes.Callvirt && Equals(op.operand, beltInsert) &&
			                                      code.IndexOf(op) >= 3 && Equals(code[code.IndexOf(op) - 3].operand, product));
			if (beltCall >= 0) {
				ReplaceCall(code, beltCall, AccessTools.Method(typeof(ProductionSpray), "InsertFractionator"), new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0), new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1));
			}
			else {
				// Another machine mod exposes the same route as a FractionatorPatch static method.
				int start = code.FindIndex(op => op.operand is MethodInfo method &&
				                                 method.DeclaringType?.FullName == "CondensedProduction.FractionatorPatch" && method.Name == "ProductOutputBatch");
				if (start < 0) throw new InvalidOperationException("Fractionator product exit changed");
				var batchMethod = (MethodInfo)code[start].operand;
				fractionBatch = (FractionBatch)Delegate.CreateDelegate(typeof(FractionBatch), batchMethod);
				BindStackSize(batchMethod);
				ReplaceCall(code, start, AccessTools.Method(typeof(ProductionSpray), "InsertFractionBatch"), new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1));
			}
			// Matches the double constant 166.666... followed by mul and wraps the product in
			// ProductionRate.
			int rate = code.FindIndex(op => op.opcode == System.Reflection.Emit.OpCodes.Ldc_R8 && op.operand is double && Math.Abs((double)op.operand - 166.66666666666666) < 1e-9);
			if (rate < 0 || code[rate + 1].opcode != System.Reflection.Emit.OpCodes.Mul) throw new InvalidOperationException("Fractionation rate calculation changed");
			code.Insert(rate + 2, new CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(ProductionSpray), "ProductionRate")));
			return code;
		}

		// Bind the other mod's belt stack settings by reflection, so its assembly
		// is not a hard dependency.
		private static void BindStackSize(MethodInfo batch) {
			// GetType with throwOnError true makes a missing settings type fail the transpiler,
			// which Patch then logs.
			var type = batch.DeclaringType.Assembly.GetType("CondensedProduction.BeltStack", true);
			maxStack = (Func<int>)Delegate.CreateDelegate(typeof(Func<int>), AccessTools.PropertyGetter(type, "MaxStack"));
			stackEnabled = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), AccessTools.PropertyGetter(type, "Enabled"));
		}
		// Never more than present: the other mod's stack size capped at 63 when it
		// stacks beyond four, the native count otherwise.
		private static int SprayedStack(int present, int native) => Math.Min(present,
			stackEnabled.Invoke() && maxStack.Invoke() > 4
				? Math.Min(63, maxStack.Invoke()) : native);
		/// <summary>
		/// Inactive: falls back to the other mod's batch insert. Active: sends one stack, sized by
		/// SprayedStack from the miner's productCount, through InsertMiner with paint for that
		/// size. Example: productCount 10, batching on with MaxStack 8 sends 8 items with inc
		/// raised to at least 32.
		/// </summary>
		private static int InsertMinerBatch(PlanetFactory factory, int entity, int offset, int item, byte count, byte inc,
			out byte remain, ref MinerComponent source) {
			if (!Active) return minerBatch(factory, entity, offset, item, count, inc, out remain, ref source);
			byte sent = (byte)SprayedStack(source.productCount, count);
			return InsertMiner(factory, entity, offset, item, sent, Paint(sent, inc), out remain, ref source);
		}

		/// <summary>
		/// Inactive: delegates to the bound batch. Active: inserts stacks until the output count is
		/// used up, the belt refuses, or batching is off, in which case only one stack goes.
		/// Example: 20 items with MaxStack 8 send 8, 8, then 4.
		/// </summary>
		private static bool InsertFractionBatch(CargoTraffic traffic, int belt, int item, byte count, byte inc,
			ref FractionatorComponent source, PlanetFactory factory) {
			if (!Active) return fractionBatch(traffic, belt, item, count, inc, ref source);
			int exited = 0;
			while (exited < source.productOutputCount) {
				byte conveyed = (byte)SprayedStack(source.productOutputCount - exited, count);
				if (conveyed == 0 || !InsertFractionator(traffic, belt, item, conveyed, Paint(conveyed, inc), ref source, factory)) break;
				exited += conveyed;
				if (!(stackEnabled.Invoke() && maxStack.Invoke() > 4)) break;
			}
			if (exited > 0) source.productOutputCount -= exited - 1;
			return exited > 0;
		}

		/// <summary>
		/// Records the change from the old count to the new one in the buffer before writing the
		/// field, so the buffer sees both values.
		/// </summary>
		private static void StoreMiner(ref MinerComponent component, int total, PlanetFactory factory) {
			OutputBuffers.SetScalar(factory, component.entityId, component.productId, component.productCount, total);
			component.productCount = total;
		}
		private static void StoreFractionator(ref FractionatorComponent component, int total, PlanetFactory factory) {
			OutputBuffers.SetScalar(factory, component.entityId, component.productId, component.productOutputCount, total);
			component.productOutputCount = total;
		}
		private static void StoreReceiver(ref PowerGeneratorComponent component, float total, PlanetFactory factory) {
			StoreReceiverValue(ref component.productCount, total, ref component, factory);
		}
		/// <summary>
		/// Receiver counts are floats; the buffer gets both values truncated to int.
		/// </summary>
		internal static void StoreReceiverValue(ref float field, float total, ref PowerGeneratorComponent component, PlanetFactory factory) {
			OutputBuffers.SetScalar(factory, component.entityId, component.productId, (int)field, (int)total);
			field = total;
		}

		private static int InsertMiner(PlanetFactory factory, int entity, int offset, int item, byte count, byte inc,
			out byte remain, ref MinerComponent source) {
			return InsertScalar(factory, entity, offset, item, count, inc, out remain, source.entityId, source.productId, source.productCount);
		}
		private static int InsertReceiver(PlanetFactory factory, int entity, int offset, int item, byte count, byte inc,
			out byte remain, ref PowerGeneratorComponent source) {
			return InsertScalar(factory, entity, offset, item, count, inc, out remain, source.entityId, source.productId, (int)source.productCount);
		}
		/// <summary>
		/// Peeks the source's bonus for count items, asks InsertInto for the larger of that and inc
		/// (capped at 255), and when something was accepted uses only the part that left: requested
		/// minus remain, at most retained. Example: inc 0, retained 8, remain 2 uses 6.
		/// </summary>
		internal static int InsertScalar(PlanetFactory factory, int entity, int offset, int item, byte count, byte inc,
			out byte remain, int source, int sourceItem, int present) {
			int retained = OutputBuffers.PeekScalar(factory, source, sourceItem, present, count);
			byte requested = (byte)Math.Min(byte.MaxValue, Math.Max(inc, retained));
			int accepted = factory.InsertInto(entity, offset, item, count, requested, out remain);
			if (accepted > 0) OutputBuffers.UseScalar(factory, source, sourceItem, Math.Min(retained, Math.Max(0, requested - remain)));
			return accepted;
		}
		/// <summary>
		/// Belt version: on success the whole peeked amount is used, since the belt insert returns
		/// only a bool and no remainder.
		/// </summary>
		private static bool InsertFractionator(CargoTraffic traffic, int belt, int item, byte count, byte inc,
			ref FractionatorComponent source, PlanetFactory factory) {
			int retained = OutputBuffers.PeekScalar(factory, source.entityId, item, source.productOutputCount, count);
			bool accepted = traffic.TryInsertItemAtHead(belt, item, count, (byte)Math.Min(byte.MaxValue, Math.Max(inc, retained)));
			if (accepted) OutputBuffers.UseScalar(factory, source.entityId, item, retained);
			return accepted;
		}

		/// <summary>
		/// Replaces the first stfld to fullInc (InputUpdate) or emptyInc (OutputUpdate) with
		/// StoreFullAccumulator or StoreEmptyAccumulator, which receive the same component address
		/// and new value.
		/// </summary>
		private static IEnumerable<CodeInstruction> CoatAccumulator(IEnumerable<CodeInstruction> instructions, MethodBase original) {
			var code = instructions.ToList();
			var inc = AccessTools.Field(typeof(PowerExchangerComponent),
				original.Name == "InputUpdate" ? "fullInc" : "emptyInc");
			int store = code.FindIndex(i => i.opcode == System.Reflection.Emit.OpCodes.Stfld && Equals(i.operand, inc));
			if (store < 0) throw new InvalidOperationException("Accumulator production buffer changed");
			ReplaceCall(code, store,
				AccessTools.Method(typeof(ProductionSpray), original.Name == "InputUpdate" ? "StoreFullAccumulator" : "StoreEmptyAccumulator"));
			return code;
		}
		/// <summary>
		/// Example: previous 10, total 11 paints an increase of 1 as one item, giving 10 + 4 = 14
		/// while Active; the sum is capped at short.MaxValue.
		/// </summary>
		private static short CoatAccumulatorCount(short total, short previous) {
			// Paint the added amount as one item on top of the existing value.
			return (short)Math.Min(short.MaxValue, previous + PaintAmount(1, total - previous));
		}
		private static void StoreFullAccumulator(ref PowerExchangerComponent component, short total) {
			component.fullInc = CoatAccumulatorCount(total, component.fullInc);
		}
		private static void StoreEmptyAccumulator(ref PowerExchangerComponent component, short total) {
			component.emptyInc = CoatAccumulatorCount(total, component.emptyInc);
		}

		/// <summary>
		/// Spraying applies only when the heavy-spray and paint switches are on and neither safe
		/// mode nor hard-off is set.
		/// </summary>
		internal static bool Active => Effects.SprayHeavyOn && Effects.PaintEnabled && !Effects.SafeMode && !Effects.HardOff;
		/// <summary>
		/// Byte form of PaintAmount, capped at 255.
		/// </summary>
		internal static byte Paint(int count, byte inc) => (byte)Math.Min(byte.MaxValue, PaintAmount(count, inc));

		/// <summary>
		/// Postfix on the uint PickFrom: when the top byte matches 0x02000000 the low 24 bits go to
		/// TakeOutput as an assembler index, when it matches 0x07000000 as a lab index; any other
		/// type passes 0 for both, so inc is left unchanged.
		/// </summary>
		private static void TypedOutput(PlanetFactory __instance, uint __0, int __result, ref byte stack, ref byte inc) {
			if (__result <= 0 || stack == 0) return;
			uint type = __0 & 0xFF000000u;
			int index = (int)__0 & 0x00FFFFFF;
			TakeOutput(__instance.factorySystem, type == 0x02000000u ? index : 0, type == 0x07000000u ? index : 0, __result, stack, ref inc);
		}

		/// <summary>
		/// Entity-id postfix: ignores ids outside the pool and slots whose stored id differs, then
		/// passes the entity's assembler and lab ids.
		/// </summary>
		private static void EntityOutput(PlanetFactory __instance, int __0, int __result, ref byte stack, ref byte inc) {
			if (!(__result > 0) || stack == 0 || __0 <= 0 || __0 >= __instance.entityPool.Length) return;
			ref var entity = ref __instance.entityPool[__0];
			if (entity.id != __0) return;
			TakeOutput(__instance.factorySystem, entity.assemblerId, entity.labId, __result, stack, ref inc);
		}

		/// <summary>
		/// The assembler is used when both ids are valid; TakeArray gets true here, and inc is only
		/// ever raised, capped at 255.
		/// </summary>
		private static void TakeOutput(FactorySystem systems, int assembler, int lab, int item, byte count, ref byte inc) {
			if (systems == null) return;
			int retained = 0;
			if (assembler > 0 && assembler < systems.assemblerPool.Length) {
				ref var machine = ref systems.assemblerPool[assembler]; retained = OutputBuffers.TakeArray(machine.produced, machine.recipeExecuteData?.products, item, count, true);
			} else if (lab > 0 && lab < systems.labPool.Length) {
				ref var machine = ref systems.labPool[lab]; retained = OutputBuffers.TakeArray(machine.produced, machine.recipeExecuteData?.products, item, count, true);
			}
			// Never lower the inc the game already handed out.
			inc = (byte)Math.Min(byte.MaxValue, Math.Max(inc, retained));
		}

		/// <summary>
		/// Finds the collector's in-place add to a StationStore count (ldflda count, dup, ldind.i4,
		/// value, add, stind.i4), turns all but the value load into nops and the store into
		/// Collect, so the store address that ldflda consumed and the value become Collect(ref
		/// slot, value). Exactly one match is required.
		/// </summary>
		private static IEnumerable<CodeInstruction> CollectOutput(IEnumerable<CodeInstruction> instructions, MethodBase original) {
			var code = instructions.ToList();
			var store = AccessTools.Field(typeof(StationStore), "count");
			int replaced = 0;
			for (int at = 0; at + 5 < code.Count; at++) {
				if (code[at].opcode != System.Reflection.Emit.OpCodes.Ldflda || !Equals(code[at].operand, store)
				    || code[at + 1].opcode != System.Reflection.Emit.OpCodes.Dup || code[at + 2].opcode != System.Reflection.Emit.OpCodes.Ldind_I4
				    || code[at + 4].opcode != System.Reflection.Emit.OpCodes.Add || code[at + 5].opcode != System.Reflection.Emit.OpCodes.Stind_I4) continue;
				foreach (int offset in new[] { 0, 1, 2, 4 }) { code[at + offset].opcode = System.Reflection.Emit.OpCodes.Nop; code[at + offset].operand = null; }
				code[at + 5].opcode = System.Reflection.Emit.OpCodes.Call;
				code[at + 5].operand = AccessTools.Method(typeof(ProductionSpray), "Collect");
				replaced++;
			}
			if (replaced != 1) throw new InvalidOperationException("Collector production changed");
			return code;
		}

		/// <summary>
		/// Scales a rate by OutputSpeedMultiplier unless hard-off is set; Active is not checked
		/// here.
		/// </summary>
		internal static double ProductionRate(double value) {
			return !Effects.HardOff ? value * Effects.OutputSpeedMultiplier : value;
		}

		/// <summary>
		/// Performs the original add, then adds PaintAmount(count, 0) to the slot's inc with a long
		/// sum capped at int.MaxValue. Example: 5 collected adds 20 inc while Active and nothing
		/// otherwise.
		/// </summary>
		internal static void Collect(ref StationStore slot, int count) {
			slot.count += count;
			int bonus = PaintAmount(count, 0);
			slot.inc = (int)Math.Min(int.MaxValue, (long)slot.inc + bonus);
		}
	}
}
