/*
 * Widens MoreMegaStructure's static StarAssembly class from 16 to 24 recipe slots and adds bonus fleet slots to
 * both of the player's mech combat modules, using reflection and Harmony patches. MmsSlots.Install
 * must run before the StarAssembly panel exists. It pins the native import, export and max-index code at
 * 16, so Store and Restore carry slots 16 to 23 through HexState.Bases around each save and load.
 * FleetBonus.Install either hooks the companion fleet-cap plugin or widens the native setup and UI
 * itself. Apply, or the companion hook, then recomputes each module's fleet count from a
 * remembered baseline plus the FleetAdd effect total, growing the fleet arrays when needed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TallaDor
{
    // Appended-only widening of MoreMegaStructure StarAssembly's fixed 16-slot
    // controls.
    internal static class MmsSlots
    {
        /// <summary>
        /// The added slots are 16 through 23, and every loop over them runs from NativeSlots to
        /// NativeSlots + ExtraSlots.
        /// </summary>
        internal const int NativeSlots = 16, ExtraSlots = 8;

        /// <summary>
        /// These are the per-star parallel arrays that Synchronize copies. The position in this
        /// array is the column number used in saved keys, so column 0 is always the recipe id that
        /// decides whether a slot is saved or restored.
        /// </summary>
        private static readonly string[] stateNames = {
            "recipeIds", "weights", "progress", "incProgress",
            "productSpeedRequest", "recipeAssemblerFactor"
        };

        private static Type starAssemblyType;
        private static FieldInfo slotCount;
        private static FieldInfo[] stateFields;
        private static Action<int> cacheRecipeData;
        /// <summary>
        /// expanded is set only after every check in Install passes, and it gates BindButtons and
        /// Synchronize; buttonsBound keeps the listeners from being added twice.
        /// </summary>
        private static bool expanded, buttonsBound;

        /// <summary>
        /// Returns false and patches nothing when a check fails: the slot count must still be 16,
        /// the panel must not be built yet, all six state fields must resolve and the unlock-speed
        /// list must hold exactly 16 entries. slotCount has to be resolved before patching because
        /// NativeWidth compares instruction operands against it.
        /// </summary>
        internal static bool Install(Harmony harmony, Type starAssembly)
        {
            starAssemblyType = starAssembly;
            slotCount = AccessTools.Field(starAssemblyType, "slotCount");
            if (slotCount == null || (int)slotCount.GetValue(null) != NativeSlots) return false;
            // The panel may be built lazily, when 16 controls are already baked.
            if (AccessTools.Field(starAssemblyType, "GigaFactoryUIObj").GetValue(null) != null) return false;
            stateFields = Array.ConvertAll(stateNames, name => AccessTools.Field(starAssemblyType, name));
            // Compilation can rename members across releases. Leave native
            // behavior untouched rather than partially appending to a parallel
            // variable array while upstream uses a different layout.
            if (Array.Exists(stateFields, field => field == null)) return false;
            cacheRecipeData = Delegate.CreateDelegate(typeof(Action<int>), AccessTools.Method(
                starAssemblyType, "CalcInGameDataByStarIndex")) as Action<int>;
            var speed = AccessTools.Field(starAssemblyType, "speedNeededToUnlockSlot").GetValue(null)
                as List<long>;
            if (speed == null || speed.Count != NativeSlots) return false;

            // Native maxindex<16 guards and native array copies stop at the
            // fixed boundary.
            var width = new HarmonyMethod(AccessTools.Method(typeof(MmsSlots), nameof(NativeWidth)));
            // These three methods keep working on 16 slots, so saved data keeps its native width
            // and the extra slots travel only through Store and Restore.
            foreach (var name in new[] { "CalcMaxSlotIndex", "Import", "Export" })
                harmony.Patch(AccessTools.Method(starAssemblyType, name), transpiler: width);
            harmony.Patch(AccessTools.Method(starAssemblyType, "InitUI"), postfix: new HarmonyMethod(
                AccessTools.Method(typeof(MmsSlots), nameof(BindButtons))));

            // Each added slot reuses the last native unlock threshold, so slots 16 to 23 unlock
            // together with slot 15. The count is raised last, after the patches that pin the
            // native width are in place.
            for (int i = 0; i < ExtraSlots; i++) speed.Add(speed[NativeSlots - 1]);
            slotCount.SetValue(null, NativeSlots + ExtraSlots);
            expanded = true;
            return true;
        }

        // Keeps the patched methods at the native slot count.
        private static IEnumerable<CodeInstruction> NativeWidth(
            IEnumerable<CodeInstruction> instructions)
        {
            // Each static load of slotCount becomes the constant 16, so loops and copies in the
            // patched methods stop at slot 15 even after slotCount reads 24; all other
            // instructions pass through unchanged.
            foreach (var instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ldsfld
                    && Equals(instruction.operand, slotCount))
                {
                    instruction.opcode = OpCodes.Ldc_I4;
                    instruction.operand = NativeSlots;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Runs as a postfix on InitUI and wires only slots 16 to 23. It returns early unless both
        /// UI lists already hold at least 24 entries, so a later InitUI call can still bind them,
        /// but only once.
        /// </summary>
        private static void BindButtons()
        {
            if (!expanded || buttonsBound) return;
            var icons = AccessTools.Field(starAssemblyType, "recipeIcons").GetValue(null) as System.Collections.IList;
            var removeButtons = AccessTools.Field(starAssemblyType, "removeRecipeBtnObjs").GetValue(null)
                as System.Collections.IList;
            if (icons == null || removeButtons == null || icons.Count < NativeSlots + ExtraSlots
                || removeButtons.Count < NativeSlots + ExtraSlots) return;
            // Delegates are created once and capture only the index.
            var choose = Delegate.CreateDelegate(typeof(Action<int>), AccessTools.Method(
                starAssemblyType, "OnRecipeSelectClick")) as Action<int>;
            var clear = Delegate.CreateDelegate(typeof(Action<int>), AccessTools.Method(
                starAssemblyType, "OnRecipeRemoveClick")) as Action<int>;
            for (int i = NativeSlots; i < NativeSlots + ExtraSlots; i++)
            {
                // The copy gives each listener its own index; capturing the shared loop variable i
                // would leave every listener with its final value, 24.
                int index = i;
                var icon = (Image)icons[i];
                var removeButton = (GameObject)removeButtons[i];
                icon.GetComponent<Button>().onClick.AddListener(() => choose(index));
                removeButton.GetComponent<Button>().onClick.AddListener(() => clear(index));
            }
            buttonsBound = true;
        }

        internal static void Store() { Synchronize(true); }
        internal static void Restore() { Synchronize(false); }

        /// <summary>
        /// Saving copies slots 16 to 23 of every state column into HexState.Bases under
        /// "iaSlot.&lt;star&gt;.&lt;slot&gt;.&lt;column&gt;", so star 3, slot 17, weights becomes
        /// "iaSlot.3.17.1"; loading writes the values back. Only stars that have both a galaxy
        /// entry and an entry in the recipe-id list are visited.
        /// </summary>
        private static void Synchronize(bool saving)
        {
            if (!expanded || GameMain.galaxy == null) return;
            var columns = Array.ConvertAll(stateFields, field => field.GetValue(null) as System.Collections.IList);
            if (Array.Exists(columns, column => column == null)) return;
            int stars = Math.Min(GameMain.galaxy.starCount, columns[0].Count);
            for (int starIndex = 0; starIndex < stars; starIndex++)
            {
                bool restored = false;
                for (int slot = NativeSlots; slot < NativeSlots + ExtraSlots; slot++)
                {
                    var rowObject = columns[0][starIndex];
                    // MMS rows are null until the star page is built. Never
                    // create one and accidentally initialize its 24-wide rows.
                    if (!(rowObject is System.Collections.IList recipeIds)
                        || slot >= recipeIds.Count)
                    {
                        // A missing or short recipe row ends this star's slots, since every later
                        // slot reads the same row.
                        break;
                    }
                    string prefix = "iaSlot." + starIndex + "." + slot;
                    int recipeId = (int)recipeIds[slot];
                    // A slot counts as occupied when its recipe id is positive or a column-0 key
                    // is stored. Saving a slot whose id is not positive but still has a stored key
                    // falls through and removes that slot's keys instead of writing them.
                    bool hasBase = HexState.Bases.TryGetValue(prefix + ".0", out _);
                    // Never create a physically empty fixed column.
                    if (saving && recipeId <= 0 && !hasBase) continue;
                    // On load, a slot with no stored key and recipe id 0 is left alone. A nonzero
                    // id with no stored key still falls through, and column 0 then receives the
                    // default 0 from the failed lookup, which clears that slot's recipe.
                    if (!saving && !hasBase && recipeId == 0) continue;
                    for (int column = 0; column < columns.Length; column++)
                    {
                        if (starIndex >= columns[column].Count) continue;
                        // Rows that are null or too short are skipped column by column, so one
                        // missing column does not stop the others.
                        if (!(columns[column][starIndex] is System.Collections.IList row)
                            || slot >= row.Count) continue;
                        string key = prefix + "." + column;
                        if (saving)
                        {
                            if (recipeId > 0)
                                HexState.Bases[key] = Convert.ToDouble(row[slot]);
                            else HexState.Bases.Remove(key);
                        }
                        else
                        {
                            // Columns other than 0 keep their current value when no key is stored;
                            // column 0 is always written.
                            if (!HexState.Bases.TryGetValue(key, out var stored)
                                && column != 0) continue;
                            // Integer cells receive the stored double truncated to int, and all
                            // other cells receive the double itself.
                            row[slot] = row[slot] is int
                                ? (object)(int)stored : (object)stored;
                        }
                    }
                    // Marks that at least one extra slot was handled, so on load the star's cached
                    // recipe data is recalculated once, after all its slots are written.
                    restored = true;
                }
                if (!saving && restored) cacheRecipeData(starIndex);
            }
        }
    }

    /// <summary>
    /// capacityReady is set only when Install finishes without an exception, and it is the sole
    /// gate on growing fleet arrays; without it, fleet counts are clamped to the existing array
    /// length.
    /// </summary>
    static class FleetBonus
    {
        internal const string FleetCapGuid = "aimod.VoidFleetCap";
        const int NativeSlots = 8, MaximumBonus = 8;
        static bool capacityReady;

        internal static void Install(Harmony harmony)
        {
            // When the companion plugin is loaded, only its Sync gets a postfix. Any exception,
            // including the one FleetPages throws when it finds no match, is logged as a warning
            // and leaves capacityReady false.
            try
            {
                PluginInfo owner;
                if (Chainloader.PluginInfos.TryGetValue(FleetCapGuid, out owner)
                    && owner.Instance != null)
                {
                    var sync = owner.Instance.GetType().Assembly
                        .GetType("VoidFleetCap.FleetSync");
                    harmony.Patch(AccessTools.Method(sync, "Sync"),
                        postfix: new HarmonyMethod(AccessTools.Method(
                            typeof(FleetBonus), nameof(ReconcileFleetCap))));
                }
                else
                {
                    // Without the companion plugin, widen the native setup,
                    // mecha window pages and fleet panel here.
                    harmony.Patch(AccessTools.Method(typeof(CombatModuleComponent),
                        nameof(CombatModuleComponent.Setup), new[] {
                        typeof(int), typeof(GameData) }),
                        transpiler: new HarmonyMethod(AccessTools.Method(
                            typeof(FleetBonus), nameof(RepeatLaunchPoses))));
                    harmony.Patch(AccessTools.Method(typeof(UIMechaWindow), "_OnCreate"),
                        transpiler: new HarmonyMethod(AccessTools.Method(
                            typeof(FleetBonus), nameof(FleetPages))));
                    harmony.Patch(AccessTools.Method(typeof(UIZS_FleetPanel),
                        nameof(UIZS_FleetPanel.RefreshCompletely)),
                        prefix: new HarmonyMethod(AccessTools.Method(
                            typeof(FleetBonus), nameof(ExpandFleetPanel))));
                }
                capacityReady = true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("fleet capacity: " + e); }
        }

        // Companion cap levels above 7 add two fleets per level to the native eight.
        static void ReconcileFleetCap(CombatModuleComponent c, int level)
        {
            // Harmony binds c and level to Sync's arguments by parameter name. The baseline grows
            // by two per level, so level 8 gives 10 and level 10 gives 14; at level 7 or below the
            // module is left as Sync set it.
            if (level <= 7 || c == null) return;
            var p = GameMain.mainPlayer;
            var mecha = p == null ? null : p.mecha;
            if (mecha == null) return;
            int baseline = NativeSlots + 2 * (level - 7);
            // The ground module is emptied while LaserBoostOn is set; the space module never is.
            if (c == mecha.groundCombatModule) ApplyModule(c, "ground",
                Effects.LaserBoostOn, baseline);
            else if (c == mecha.spaceCombatModule) ApplyModule(c, "space",
                false, baseline);
        }

        /// <summary>
        /// fleetDone is read only by ApplyModule's fallback, so removing it after both calls lets
        /// each module see it once.
        /// </summary>
        internal static void Apply(Mecha mecha)
        {
            if (mecha == null) return;
            ApplyModule(mecha.groundCombatModule, "ground", Effects.LaserBoostOn, null);
            ApplyModule(mecha.spaceCombatModule, "space", false, null);
            HexState.Bases.Remove("fleetDone");   // migrate away from the abandoned latch
        }

        // The stock count is re-derived each time, so repeated calls do not stack.
        static void ApplyModule(CombatModuleComponent module, string kind, bool blocked,
            int? knownBase)
        {
            if (module == null || module.moduleFleets == null
                || module.moduleFleetPoses == null) return;
            int extra = (int)Math.Round(Effects.Sum(HexKind.FleetAdd));
            string keyPrefix = "fleet." + kind;
            // observed is the count before this call, and it bounds which slots are recycled
            // below.
            int observed = module.fleetCount;
            double baseline;
            // A companion baseline takes precedence. Otherwise the stored base is shifted by
            // whatever changed fleetCount since the last write: base 8, written 10 and observed 12
            // give 10.
            if (knownBase.HasValue) baseline = knownBase.Value;
            else if (HexState.Bases.TryGetValue(keyPrefix + ".base", out baseline)
                && HexState.Bases.TryGetValue(keyPrefix + ".written", out double written))
            {
                baseline += observed - written;
            }
            else
            {
                // With nothing stored, observed becomes the baseline. The exception is a count
                // below 8 with a positive fleetDone, which has that amount subtracted but never
                // drops below 1: observed 5 and fleetDone 3 give 2.
                HexState.Bases.TryGetValue("fleetDone", out double done);
                baseline = observed < 8 && done > 0 ? Math.Max(1, observed - done) : observed;
            }
            baseline = Math.Max(0, baseline);

            // Example: baseline 8 with FleetAdd summing to 2.6 rounds extra to 3. Target 11 then
            // exceeds the native 8, so the arrays grow to 16, the larger of 11 and 16.
            int target = blocked ? 0 : (int)baseline + extra;
            if (capacityReady && target > module.moduleFleets.Length)
                Expand(module, Math.Max(target, NativeSlots + MaximumBonus));
            // If capacityReady is false or Expand declined, the target is cut to the shorter of
            // the two arrays.
            target = Math.Min(target, Math.Min(module.moduleFleets.Length,
                module.moduleFleetPoses.Length));
            // Recycle the fleets of slots that are being removed.
            for (int i = target; i < Math.Min(observed, module.moduleFleets.Length); i++)
                if (module.moduleFleets[i].fleetId > 0) module.RecycleFleet(i);
            module.fleetCount = target;
            // Storing both the baseline and the count written lets the next call tell this
            // method's own change apart from changes made elsewhere.
            HexState.Bases[keyPrefix + ".base"] = baseline;
            HexState.Bases[keyPrefix + ".written"] = target;
        }

        // Grows the fleet arrays, cycling through the existing poses.
        static void Expand(CombatModuleComponent module, int capacity)
        {
            var fleets = module.moduleFleets;
            var poses = module.moduleFleetPoses;
            int nativeLength = Math.Min(fleets.Length, poses.Length);
            // Every new fleet copies slot 0's prototype, so nothing grows when the arrays are
            // empty or slot 0 has none. Poses wrap, so with 8 native poses slot 13 reuses pose 5.
            if (nativeLength == 0 || fleets[0].protoId <= 0) return;
            Array.Resize(ref fleets, capacity);
            Array.Resize(ref poses, capacity);
            for (int i = nativeLength; i < capacity; i++)
            {
                var fleet = ModuleFleet.Create(fleets[0].protoId);
                if (module.isSpace)
                {
                    fleet.SetItemId(-1, ItemProto.kFighterSpaceSmallIds[0], ECraftSize.ECS_Small);
                    fleet.SetItemId(-1, ItemProto.kFighterSpaceLargeIds[0], ECraftSize.ECS_Large);
                }
                else fleet.SetItemId(-1, ItemProto.kFighterGroundIds[0]);
                fleets[i] = fleet;
                poses[i] = poses[i % nativeLength];
            }
            // Array.Resize allocates new arrays, so the module only sees the growth once these
            // fields are reassigned.
            module.moduleFleets = fleets;
            module.moduleFleetPoses = poses;
        }

        static IEnumerable<CodeInstruction> RepeatLaunchPoses(
            IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var position = AccessTools.PropertyGetter(typeof(Transform), "localPosition");
            var rotation = AccessTools.PropertyGetter(typeof(Transform), "localRotation");
            // An ldelem.ref followed directly by a localPosition or localRotation getter is a
            // template lookup. It becomes a call to LaunchPose, which takes the same array and
            // index from the stack and returns a Transform, so indices past the template array
            // wrap instead of throwing.
            for (int i = 0; i + 1 < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Ldelem_Ref
                    || (!Equals(code[i + 1].operand, position)
                    && !Equals(code[i + 1].operand, rotation))) continue;
                code[i].opcode = OpCodes.Call;
                code[i].operand = AccessTools.Method(typeof(FleetBonus), nameof(LaunchPose));
            }
            return code;
        }

        /// <summary>
        /// With 8 templates, index 10 returns template 2.
        /// </summary>
        static Transform LaunchPose(Transform[] templates, int index) =>
            templates[index % templates.Length];

        // Raises the length of the fleet page button array to four.
        static IEnumerable<CodeInstruction> FleetPages(
            IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var field = AccessTools.Field(typeof(UIMechaWindow), "fleetPageButtons");
            // The second instruction before the first store into fleetPageButtons is treated as
            // the array length and becomes 4. If no such store exists, the exception aborts this
            // patch.
            for (int i = 2; i < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Stfld || !Equals(code[i].operand, field))
                    continue;
                code[i - 2].opcode = OpCodes.Ldc_I4_4;
                code[i - 2].operand = null;
                return code;
            }
            throw new InvalidOperationException("Fleet page initialization changed");
        }

        /// <summary>
        /// These are looked up once when the class initializes, and ExpandFleetPanel reads the
        /// panel's private entry lists through them.
        /// </summary>
        static readonly FieldInfo groundEntries = AccessTools.Field(typeof(
            UIZS_FleetPanel), "gFleetEntries");
        static readonly FieldInfo spaceEntries = AccessTools.Field(typeof(
            UIZS_FleetPanel), "sFleetEntries");

        // Adds panel entries for fleet slots beyond the stock list.
        static void ExpandFleetPanel(UIZS_FleetPanel __instance)
        {
            // Runs before RefreshCompletely, so the refresh already sees the new entries.
            if (__instance.mecha == null) return;
            AddEntries(__instance, groundEntries.GetValue(__instance) as
                List<UIZS_FleetEntry>, __instance.groundFleetEntry, __instance.mecha
                .groundCombatModule);
            AddEntries(__instance, spaceEntries.GetValue(__instance) as
                List<UIZS_FleetEntry>, __instance.SpaceFleetEntry, __instance.mecha
                .spaceCombatModule);
        }

        static void AddEntries(UIZS_FleetPanel panel, List<UIZS_FleetEntry> entries,
            UIZS_FleetEntry template, CombatModuleComponent module)
        {
            // Entries are only ever added. Each clone sits under the template's parent and gets
            // the next index and that slot's prototype before _Init. The loop stops at the smaller
            // of fleetCount and the fleet array length, and surplus entries from a larger earlier
            // count remain.
            if (entries == null || template == null || module == null) return;
            while (entries.Count < module.fleetCount && entries.Count <
                module.moduleFleets.Length)
            {
                int index = entries.Count;
                var entry = UnityEngine.Object.Instantiate(template, template.transform.parent);
                entry._Create();
                entry.fleetIndex = index;
                entry.fleetProtoId = module.moduleFleets[index].protoId;
                entry.fleetPanel = panel;
                entry._Init(GameMain.data);
                entries.Add(entry);
            }
        }
    }
}
