/*
 * Grows the combat add-on's static droplet array to three droplets per fleet, and keeps saves
 * readable across layouts. Install waits for the add-on's assembly, checks the fields it expects
 * and applies Harmony patches; any failure removes all of them. On save, the pool's own Export
 * writes only the native records, and a postfix appends the extra records followed by a 12-byte
 * trailer holding a magic value and the count. On load, the pool's Import reads either the native
 * count or, for older saves that stored 144 or 96 records inline, the probed legacy count. The
 * plugin postfix then reads any trailer records. EnsureCapacity is the only place that grows the
 * array, its length field and the charge list, and it grows them together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;

namespace DspDropletCompatibility {
internal static class DropletPool {
    private const string PatchId = "norririo.TcfvDropletCompatibility";
    private const int DropletsPerFleet = 3;
    private const int LegacyRecordBytes = 120;
    private const ulong FooterMagic = 3554542199969370692UL;
    private const int FooterBytes = 12;

    /// <summary>
    /// Record counts that older saves wrote inline in place of the native count. StoredBodyCount
    /// tries them in this order and takes the first that validates.
    /// </summary>
    private static readonly int[] LegacyExpandedCounts = { 144, 96 };
    private static FieldInfo poolField, countField, chargeField, versionField;
    private static ConstructorInfo dropletConstructor;
    private static MethodInfo importDroplet, exportDroplet;
    /// <summary>
    /// nativeCount is the add-on's own array length, which Attach requires to be 25. Every save
    /// path treats indices below it as native and the rest as extras.
    /// </summary>
    private static int nativeCount, bulletsPerDroplet;
    private static bool attached;
    private static ManualLogSource log;

    /// <summary>
    /// Attaches right away if the add-on is already loaded. Otherwise it subscribes to assembly
    /// loads, and OnAssemblyLoad unsubscribes once an attach succeeds.
    /// </summary>
    internal static void Install(ManualLogSource logger) {
        log = logger;
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
            Attach(assembly);
            if (attached) return;
        }
        AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
    }

    private static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args) {
        Attach(args.LoadedAssembly);
        if (attached) AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
    }

    /// <summary>
    /// Ignores every assembly except DSP_Battle. GetType with true throws on a missing type, so a
    /// different layout ends up in the catch.
    /// </summary>
    private static void Attach(Assembly assembly) {
        if (attached || assembly.GetName().Name != "DSP_Battle") return;
        var harmony = new Harmony(PatchId);
        try {
            Type pool = assembly.GetType("DSP_Battle.Droplets", true);
            Type droplet = assembly.GetType("DSP_Battle.Droplet", true);
            Type plugin = assembly.GetType("DSP_Battle.DspBattlePlugin", true);
            Type config = assembly.GetType("DSP_Battle.Configs", true);
            Type patchers = assembly.GetType("DSP_Battle.DropletFleetPatchers", true);
            MethodInfo tick = AccessTools.Method(pool, "GameData_GameTick");
            if (tick == null) throw new MissingMethodException(pool.FullName, "GameData_GameTick");
            // If this patch id already owns the tick method, the patches are already in place, so
            // only the flag is set.
            if (Harmony.GetPatchInfo(tick)?.Owners.Contains(PatchId) == true) { attached = true; return; }

            poolField = AccessTools.Field(pool, "dropletPool");
            countField = AccessTools.Field(pool, "dropletArrayLength");
            chargeField = AccessTools.Field(pool, "warpRushCharge");
            versionField = AccessTools.Field(config, "versionWhenImporting");
            dropletConstructor = droplet.GetConstructor(new[] { typeof(int) });
            importDroplet = AccessTools.Method(droplet, "Import", new[] { typeof(BinaryReader) });
            exportDroplet = AccessTools.Method(droplet, "Export", new[] { typeof(BinaryWriter) });
            nativeCount = (int)countField.GetValue(null);
            bulletsPerDroplet = (int)AccessTools.Field(droplet, "bulletCnt").GetValue(null);
            // Any mismatch throws into the catch below, so no partial set of patches stays
            // applied.
            if (nativeCount != 25 || chargeField == null || poolField == null || versionField == null ||
                dropletConstructor == null || importDroplet == null || exportDroplet == null)
                throw new InvalidOperationException("Unrecognized TheyComeFromVoid droplet layout.");

            harmony.Patch(AccessTools.Method(pool, "Import", new[] { typeof(BinaryReader) }), transpiler: Hook("ReadRecordCount"));
            harmony.Patch(AccessTools.Method(pool, "Export", new[] { typeof(BinaryWriter) }), transpiler: Hook("WriteRecordCount"));
            harmony.Patch(AccessTools.Method(plugin, "Import", new[] { typeof(BinaryReader) }), postfix: Hook("ImportExtraDroplets"));
            harmony.Patch(AccessTools.Method(plugin, "Export", new[] { typeof(BinaryWriter) }), postfix: Hook("ExportExtraDroplets"));
            harmony.Patch(AccessTools.Method(droplet, "TryRemoveOtherBullets", new[] { typeof(int) }), transpiler: Hook("GuardBulletCleanup"));
            // Growing the pool before the tick and before each fleet UI handler means those
            // handlers never index past the array for fleets beyond the native capacity.
            harmony.Patch(tick, prefix: Hook("EnsureForSpaceFleet"));
            foreach (string methodName in new[] {
                "OnCommandButtonClickPostPatch", "OnCommandButtonRightClickPostPatch",
                "UIZSFleetEntryOnUpdatePostPatch", "OnAllCommandButtonClickPostPatch",
                "OnAllCommandButtonRightClickPostPatch"
            })
                harmony.Patch(AccessTools.Method(patchers, methodName), prefix: Hook("EnsureForSpaceFleet"));
            attached = true;
            log.LogInfo("TheyComeFromVoid droplet pool and save compatibility installed.");
        } catch (Exception error) {
            // Removes every patch made under this id, including ones applied before the failing
            // step.
            harmony.UnpatchAll(PatchId);
            log.LogError("TheyComeFromVoid droplet compatibility: " + error);
        }
    }

    private static HarmonyMethod Hook(string name) {
        return new HarmonyMethod(AccessTools.Method(typeof(DropletPool), name));
    }

    private static void EnsureForSpaceFleet() {
        ModuleFleet[] fleets = GameMain.mainPlayer?.mecha?.spaceCombatModule?.moduleFleets;
        // Three droplets per fleet. For example, 12 fleets want 36 slots, which is above 25, so
        // the pool grows to 36. It never shrinks, and with no player or module the result is 0, so
        // nothing happens.
        int desired = (fleets?.Length ?? 0) * DropletsPerFleet;
        if (desired > nativeCount && desired > (int)countField.GetValue(null)) EnsureCapacity(desired);
    }

    /// <summary>
    /// Keeps existing droplets and builds new ones with their index as the constructor argument.
    /// The length field is set to the new array length so the add-on's loops cover the new slots.
    /// </summary>
    private static Array EnsureCapacity(int desired) {
        Array current = (Array)poolField.GetValue(null);
        if (current.Length < desired) {
            Array expanded = Array.CreateInstance(current.GetType().GetElementType(), desired);
            Array.Copy(current, expanded, current.Length);
            for (int i = current.Length; i < desired; i++) expanded.SetValue(dropletConstructor.Invoke(new object[] { i }), i);
            poolField.SetValue(null, expanded);
            countField.SetValue(null, expanded.Length);
            current = expanded;
        }
        // Pads the charge list with zeros until it has one entry per droplet, even when the array
        // itself did not grow.
        var charge = (List<int>)chargeField.GetValue(null);
        while (charge.Count < current.Length) charge.Add(0);
        return current;
    }

    /// <summary>
    /// Single throws unless exactly one load of the length field exists, so the patch fails rather
    /// than rewriting the wrong spot.
    /// </summary>
    private static CodeInstruction CountLoad(List<CodeInstruction> code) {
        return code.Single(instruction => instruction.opcode == OpCodes.Ldsfld && Equals(instruction.operand, countField));
    }

    /// <summary>
    /// Replaces the pool Import's read of the array length with a local that is computed once at
    /// method entry. StoredBodyCount therefore probes from the reader's position when Import
    /// begins.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReadRecordCount(IEnumerable<CodeInstruction> instructions, ILGenerator generator) {
        var code = instructions.ToList();
        var count = generator.DeclareLocal(typeof(int));
        var load = CountLoad(code);
        load.opcode = OpCodes.Ldloc;
        load.operand = count;
        code.InsertRange(0, new[] {
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(DropletPool), "StoredBodyCount")),
            new CodeInstruction(OpCodes.Stloc, count)
        });
        return code;
    }

    /// <summary>
    /// Makes the pool Export always write the native count of records. Records beyond it are
    /// written only by ExportExtraDroplets.
    /// </summary>
    private static IEnumerable<CodeInstruction> WriteRecordCount(IEnumerable<CodeInstruction> instructions) {
        var code = instructions.ToList();
        var load = CountLoad(code);
        load.opcode = OpCodes.Ldc_I4;
        load.operand = nativeCount;
        return code;
    }

    /// <summary>
    /// Uses the native count for unseekable streams, for saves below that version threshold, for an
    /// unexpected bullet count, or when a trailer is present, because a trailer means the save uses
    /// the new layout.
    /// </summary>
    private static int StoredBodyCount(BinaryReader reader) {
        Stream stream = reader.BaseStream;
        if (!stream.CanSeek || (int)versionField.GetValue(null) < 30240708 ||
            bulletsPerDroplet != 25 || GetExtraCount(reader) != 0)
            return nativeCount;
        long start = stream.Position;
        try {
            foreach (int legacyCount in LegacyExpandedCounts) {
                long next = start + legacyCount * (long)LegacyRecordBytes;
                // For 96 records the probe point is start + 11520. It needs a 64-bit value and
                // three ints, 20 bytes, beyond that point before the stream ends.
                if (next + sizeof(ulong) + 3 * sizeof(int) > stream.Length) continue;

                stream.Position = next + sizeof(ulong);
                int merger = reader.ReadInt32();
                int cells = reader.ReadInt32();
                int stage = reader.ReadInt32();
                // The three ints after the skipped 64-bit value must fall in these ranges. If they
                // don't, this candidate count is rejected.
                if (merger < 0 || merger > 10 || cells < 0 ||
                    stage < 0 || stage > 10) continue;

                // Moves to the first record past the native ones so HasLegacyDroplets can check
                // the legacy extras one by one.
                stream.Position = start + nativeCount * (long)LegacyRecordBytes;
                if (!HasLegacyDroplets(reader, legacyCount)) continue;
                EnsureCapacity(legacyCount);
                log.LogInfo("Reading " + legacyCount + " water-droplet records from a legacy VoidFleetCap save.");
                return legacyCount;
            }
            return nativeCount;
        } finally {
            // Always restores the position, so the real Import reads from the start whatever count
            // was chosen.
            stream.Position = start;
        }
    }

    /// <summary>
    /// Walks one 120-byte record per extra slot: three ints, the bullet ids, and two more ints.
    /// Only the first five ints are range-checked, and any value out of range rejects the
    /// candidate.
    /// </summary>
    private static bool HasLegacyDroplets(BinaryReader reader, int count) {
        for (int i = nativeCount; i < count; i++) {
            int fleet = reader.ReadInt32(), phase = reader.ReadInt32(), target = reader.ReadInt32();
            if (fleet < -1 || fleet > 6 || phase < -1 || phase > 2 || target < -1) return false;
            reader.BaseStream.Position += bulletsPerDroplet * sizeof(int);
            if (reader.ReadInt32() < -1) return false;
            reader.ReadInt32();
        }
        return true;
    }

    /// <summary>
    /// Thirty ints per record when there are 25 bullets, which is 120 bytes, the same as the legacy
    /// size.
    /// </summary>
    private static int RecordBytes => (5 + bulletsPerDroplet) * sizeof(int);

    /// <summary>
    /// Reads the 12-byte trailer at the very end of the stream. A missing magic value means no
    /// extras. A count outside 1 to 4096, or one whose records would not fit before the trailer,
    /// throws. The position is restored either way.
    /// </summary>
    private static int GetExtraCount(BinaryReader reader) {
        Stream stream = reader.BaseStream;
        if (!stream.CanSeek) return 0;
        long start = stream.Position;
        if (stream.Length - start < FooterBytes) return 0;
        try {
            stream.Position = stream.Length - FooterBytes;
            if (reader.ReadUInt64() != FooterMagic) return 0;

            int count = reader.ReadInt32();
            if (count <= 0 || count > 4096 ||
                (long)count * RecordBytes > stream.Length - start - FooterBytes)
                throw new InvalidDataException("Invalid VoidFleetCap droplet trailer size.");
            return count;
        } finally {
            stream.Position = start;
        }
    }

    private static void ImportExtraDroplets(BinaryReader __0) {
        int extraCount = GetExtraCount(__0);
        if (extraCount == 0) return;
        // The plugin Import must stop exactly where the extras begin. For example, 47 extras need
        // 5640 record bytes plus the 12-byte trailer, so 5652 bytes must remain.
        if (__0.BaseStream.Length - __0.BaseStream.Position != (long)extraCount * RecordBytes + FooterBytes)
            throw new InvalidDataException("Invalid VoidFleetCap droplet trailer position.");
        Array pool = EnsureCapacity(nativeCount + extraCount);
        for (int i = nativeCount; i < nativeCount + extraCount; i++) importDroplet.Invoke(pool.GetValue(i), new object[] { __0 });
        // Skips the trailer so the reader ends at the stream's end.
        __0.BaseStream.Position += FooterBytes;
    }

    /// <summary>
    /// Writes nothing when the pool has no extras, so saves without extra fleets keep the plain
    /// layout with no trailer.
    /// </summary>
    private static void ExportExtraDroplets(BinaryWriter __0) {
        Array pool = (Array)poolField.GetValue(null);
        if (pool.Length <= nativeCount) return;
        for (int i = nativeCount; i < pool.Length; i++) exportDroplet.Invoke(pool.GetValue(i), new object[] { __0 });
        __0.Write(FooterMagic);
        __0.Write(pool.Length - nativeCount);
    }

    /// <summary>
    /// Finds the bulletPool load, its length conversion, the id loaded from an int array, and the
    /// greater-than comparison. It removes the length conversion so the array itself stays on the
    /// stack, then swaps the comparison for a call taking the array and the id.
    /// </summary>
    private static IEnumerable<CodeInstruction> GuardBulletCleanup(IEnumerable<CodeInstruction> instructions) {
        var code = instructions.ToList();
        FieldInfo pool = AccessTools.Field(typeof(DysonSwarm), "bulletPool");
        int index = Enumerable.Range(7, code.Count - 7).Single(i =>
            Equals(code[i-7].operand, pool) && code[i-6].opcode == OpCodes.Ldlen &&
            code[i-5].opcode == OpCodes.Conv_I4 && code[i-1].opcode == OpCodes.Ldelem_I4 &&
            code[i].opcode == OpCodes.Cgt);
        code[index-6].opcode = OpCodes.Nop;
        code[index-5].opcode = OpCodes.Nop;
        code[index].opcode = OpCodes.Call;
        code[index].operand = AccessTools.Method(typeof(DropletPool), "ValidBulletId");
        return code;
    }

    /// <summary>
    /// Rejects id 0, ids at or past the end of the array, and slots whose stored id no longer
    /// matches. For example, an id equal to pool.Length returns false.
    /// </summary>
    private static bool ValidBulletId(SailBullet[] pool, int bulletId) {
        return pool != null && bulletId > 0 && bulletId < pool.Length && pool[bulletId].id == bulletId;
    }
}}
