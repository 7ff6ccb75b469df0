/*
 * Keeps the mod's per-save progress in static fields, fills them when a game is attached and
 * writes them into the save. Callers stage either raw snapshot bytes (StageSnapshot) or a native
 * load slot (RecordNativeLoad) before Attach. Attach uses whichever staging matches the attached
 * game: it reads the snapshot, or else migrates a legacy JSON file, and then starts the session.
 * Until Attach runs, IsLoadedGame and CanSave are false, so nothing writes the previous game's
 * progress. WriteGameSnapshot stores the fields in a fixed binary order that ReadSnapshot mirrors
 * field for field.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TallaDor
{
    // The mod's progress lives on one loaded GameData and is reset whenever a
    // game is attached, so one save's state never carries into another.
    internal static class HexState
    {
        /// <summary>
        /// Written first in every snapshot. ReadSnapshot throws for any other value, which sends
        /// Attach into its blocked-save path.
        /// </summary>
        private const int SnapshotVersion = 1;

        /// <summary>
        /// Key in Bases that marks the one-time station_mine gift as handled for this save.
        /// </summary>
        internal const string TankGift = "gift.tank.1.0.10";

        /// <summary>
        /// Game the fields below belong to; the staging calls clear it so CanSave stays false until
        /// Attach runs.
        /// </summary>
        private static GameData loadedGame;
        private static GameData incomingGame;
        private static GameData nativeLoadGame;
        private static string nativeLoadSlot;
        /// <summary>
        /// unreadable keeps the raw bytes of a snapshot that failed to load, so saving writes them
        /// back unchanged.
        /// </summary>
        private static byte[] incoming, unreadable;
        private static bool saveBlocked;

        /// <summary>
        /// Compared by reference against the running game, so progress is never attributed to a
        /// game object it was not loaded for.
        /// </summary>
        internal static bool IsLoadedGame => loadedGame != null && loadedGame == GameMain.data;

        internal static bool CanSave => IsLoadedGame && !saveBlocked;

        /// <summary>
        /// Only a later Attach with this same GameData object uses the bytes; an Attach for any
        /// other game ignores them.
        /// </summary>
        internal static void StageSnapshot(GameData game, byte[] data)
        {
            incomingGame = game;
            incoming = data;
            loadedGame = null;
        }

        /// <summary>
        /// The slot marks the attach as an existing save and is needed to locate a legacy file to
        /// migrate.
        /// </summary>
        internal static void RecordNativeLoad(GameData game, string slot)
        {
            nativeLoadGame = game;
            nativeLoadSlot = slot;
            loadedGame = null;
        }

        // Avoids one slot's leftover progress leaking into the next.
        private static void ResetProgress()
        {
            Owned.Clear();
            OnceDone.Clear();
            Bases.Clear();
            Applied.Clear();
            // Pending and AwardedSteps both start at 1, matching DrawsEarned(0), so a new game has
            // exactly one draw and Watch credits nothing until the core level rises.
            Options = new string[3];
            Pending = 1;
            AwardedSteps = 1;
            RefreshCount = 0;
            Drawing = false; DeleteUsed = false; NeedRoll = true; Inited = false;
            KillProgress = 0; QuestDone = false;
        }

        internal static void Attach(GameData game)
        {
            // Staging is matched by object identity and cleared just below, so each staged
            // snapshot or slot is used by at most one Attach.
            byte[] snapshot = game == incomingGame ? incoming : null;
            var nativeLoad = game == nativeLoadGame ? nativeLoadSlot : null;
            nativeLoadGame = null; nativeLoadSlot = null;
            incomingGame = null; incoming = null;
            loadedGame = game; unreadable = null; saveBlocked = false;
            // The reset comes before reading because the readers add into the existing collections
            // rather than replacing them.
            ResetProgress();
            try
            {
                if (snapshot != null)
                    ReadSnapshot(snapshot);
                else TryMigrateLegacy(game, nativeLoad);
                RetireTestDraws();
                // Either source means the game was saved before; a game with neither is treated as
                // new.
                bool existing = snapshot != null || !string.IsNullOrEmpty(nativeLoad);
                BeginSession(existing, GameMain.mainPlayer?.mecha?.coreLevel ?? 0);
            }
            catch (Exception e)
            {
                // On any failure, progress is cleared, draws are withheld and saving is blocked,
                // with the snapshot bytes kept so WriteGameSnapshot writes them back as they were.
                // When the failure came from legacy migration there are no bytes to keep, so
                // saving throws instead.
                ResetProgress(); unreadable = snapshot; Pending = 0; saveBlocked = true;
                Plugin.Log?.LogWarning("Hex snapshot load: " + e.Message);
            }
            finally { Effects.OnStateLoaded(); }
        }

        private static void BeginSession(bool existing, int level)
        {
            // For a resumed save, levels already reached count as awarded, so Watch does not grant
            // them again: at core level 8, DrawsEarned is 7, so a stored AwardedSteps of 5 becomes
            // 7.
            if (existing) AwardedSteps = Math.Max(AwardedSteps, Watch.DrawsEarned(level));
            Inited = true;

            // The gift is handled once per save because the Bases key marks it done; a new game
            // only gets the marker.
            if (Bases.ContainsKey(TankGift)) return;
            Bases[TankGift] = 1;
            if (!existing) return;
            // When the roster is full or the card is already owned, an extra draw is granted
            // instead, capped at int.MaxValue.
            if (Owned.Count >= Effects.Slots() || Owned.Contains("station_mine"))
            {
                // A draw that arrives when none were pending needs fresh options.
                if (Pending == 0) NeedRoll = true;
                if (Pending < int.MaxValue) Pending++;
            }
            else
            {
                Owned.Add("station_mine");
                // Current options that offer the now-owned card are discarded by a reroll.
                if (Array.IndexOf(Options, "station_mine") >= 0) NeedRoll = true;
            }
        }

        // Never load a different slot's progress: the slot's own file name comes
        // first, the embedded game name is a fallback.
        private static string FindLegacySnapshot(string directory, string slot,
            string embeddedName, int seed)
        {
            // For example, slot Alpha with seed 42 is looked up as Alpha_42.json, then as the
            // cleaned game name plus _42.json, then as _42.json.
            string suffix = "_" + seed + ".json";
            string cleanEmbedded = string.IsNullOrEmpty(embeddedName)
                ? "" : CommonUtils.ValidFileName(embeddedName);
            foreach (string prefix in new[]
            {
                Path.GetFileName(slot), cleanEmbedded, ""
            })
            {
                string path = Path.Combine(directory, prefix + suffix);
                if (File.Exists(path)) return path;
            }
            return null;
        }
        /// <summary>
        /// Accepts an exact match, or a claim whose text after its first '|' equals the identity:
        /// claim 9|1|2|3 matches identity 1|2|3.
        /// </summary>
        private static bool SameLegacyCheckpoint(string claim, string identity)
        {
            if (claim == identity) return true;
            int separator = claim.IndexOf('|');
            return separator >= 0 && claim.Substring(separator + 1) == identity;
        }

        // Migration may run only once per save; the receipt ties it to the game's identity.
        private static void TryMigrateLegacy(GameData game, string slot)
        {
            // Only existing saves loaded through a slot can be migrated.
            if (string.IsNullOrEmpty(slot) || game.gameDesc == null) return;
            string directory = Path.Combine(Paths.ConfigPath, "TallaDor");
            string path = FindLegacySnapshot(directory, slot, game.gameName,
                game.gameDesc.galaxySeed);
            if (path == null) return;
            var save = new FileInfo(Path.Combine(GameConfig.gameSaveFolder, slot + ".dsv"));
            if (!save.Exists) return;
            // The identity combines the game's creation time with the save file's write time and
            // size, so a changed save file gives a different identity.
            string identity = game.gameDesc.creationTime.Ticks + "|"
                + save.LastWriteTimeUtc.Ticks + "|" + save.Length;
            string receipt = path + ".migrated";
            // A receipt for another identity means this legacy file was already claimed by a
            // different checkpoint, so it is skipped. A matching receipt lets the same checkpoint
            // migrate again on reload.
            if (File.Exists(receipt)
                && !SameLegacyCheckpoint(File.ReadAllText(receipt), identity)) return;

            // A null parse throws, which sends Attach to its failure path.
            var blob = JsonUtility.FromJson<Blob>(File.ReadAllText(path))
                ?? throw new InvalidDataException("Empty legacy hex progress.");
            // The receipt is written before the restore, so a restore that fails still leaves the
            // file claimed for this identity.
            if (!File.Exists(receipt))
            {
                using (var writer = new StreamWriter(new FileStream(
                    receipt, FileMode.CreateNew, FileAccess.Write, FileShare.Read)))
                    writer.Write(identity);
            }
            RestoreLegacySnapshot(blob);
            Plugin.Log?.LogInfo("migrated legacy hex progress for " + slot
                + " from " + Path.GetFileName(path));
        }

        private static void RestoreLegacySnapshot(Blob blob)
        {
            // Negative counts from the file are clamped to zero.
            AwardedSteps = Math.Max(0, blob.awardedSteps);
            Pending = Math.Max(0, blob.pending);
            RestoreCards(Owned, blob.owned);
            RestoreCards(OnceDone, blob.onceDone);
            RestoreOptions(blob.options, blob.needRoll);
            RefreshCount = Math.Max(0, blob.refreshCount);
            DeleteUsed = blob.deleteUsed;
            Inited = blob.inited;
            KillProgress = Math.Max(0, blob.killProgress);
            QuestDone = blob.questDone;
            RestoreLegacyMap(Bases, blob.baseKeys, blob.baseVals);
            RestoreLegacyMap(Applied, blob.appliedKeys, blob.appliedVals);
        }

        /// <summary>
        /// Pairs keys and values by index up to the shorter list, skipping null keys and non-finite
        /// values.
        /// </summary>
        private static void RestoreLegacyMap(Dictionary<string, double> result, List<string> keys, List<double> values)
        {
            if (keys == null || values == null) return;
            for (int i = 0; i < Math.Min(keys.Count, values.Count); i++)
                if (keys[i] != null && !double.IsNaN(values[i]) && !double.IsInfinity(values[i]))
                    result[keys[i]] = values[i];
        }

        /// <summary>
        /// Keeps only ids the catalog resolves and drops duplicates, so stale or repeated cards in
        /// stored data are discarded.
        /// </summary>
        private static void RestoreCards(List<string> result, IEnumerable<string> source)
        {
            if (source == null) return;
            foreach (string id in source)
                if (Catalog.Get(id) != null && !result.Contains(id)) result.Add(id);
        }

        /// <summary>
        /// A missing or wrongly sized array becomes three empty slots, and an empty first slot
        /// forces a reroll.
        /// </summary>
        private static void RestoreOptions(string[] options, bool needRoll)
        {
            Options = options != null && options.Length == 3 ? options : new string[3];
            NeedRoll = needRoll || string.IsNullOrEmpty(Options[0]);
        }

        internal static void WriteGameSnapshot(BinaryWriter writer)
        {
            // After a failed load, the original bytes are written back untouched so the save keeps
            // its data.
            if (IsLoadedGame && unreadable != null) writer.Write(unreadable);
            else
            {
                if (!CanSave) throw new InvalidOperationException("Hex progress is unavailable for this save.");
                ExtendedDurability.Store(GameMain.mainPlayer?.mecha);
                OutputBuffers.Store();
                AmmoSlotFirePatch.SaveChambers();
                MmsSlots.Store();
                WriteSnapshot(writer);
            }
        }

        /// <summary>
        /// The field order and types here are the file format, and ReadSnapshot reads them back in
        /// exactly this sequence.
        /// </summary>
        internal static void WriteSnapshot(BinaryWriter writer)
        {
            writer.Write(SnapshotVersion);
            writer.Write(AwardedSteps);
            writer.Write(Pending);
            WriteStrings(writer, Owned);
            WriteStrings(writer, Options);
            writer.Write(RefreshCount);
            writer.Write(DeleteUsed);
            writer.Write(NeedRoll);
            writer.Write(Inited);
            writer.Write(KillProgress);
            WriteStrings(writer, OnceDone);
            writer.Write(QuestDone);
            WriteMap(writer, Bases);
            WriteMap(writer, Applied);
        }

        private static void ReadSnapshot(byte[] data)
        {
            using (var reader = new BinaryReader(new MemoryStream(data, false)))
            {
                if (reader.ReadInt32() != SnapshotVersion)
                    throw new InvalidDataException("Unsupported hex snapshot version.");
                AwardedSteps = Math.Max(0, reader.ReadInt32());
                Pending = Math.Max(0, reader.ReadInt32());
                RestoreCards(Owned, ReadStrings(reader));
                // Options are read here but restored after DeleteUsed, because NeedRoll comes
                // later in the stream.
                string[] options = ReadStrings(reader);
                RefreshCount = Math.Max(0, reader.ReadInt32());
                DeleteUsed = reader.ReadBoolean();
                RestoreOptions(options, reader.ReadBoolean());
                Inited = reader.ReadBoolean();
                KillProgress = Math.Max(0, reader.ReadInt64());
                RestoreCards(OnceDone, ReadStrings(reader));
                QuestDone = reader.ReadBoolean();
                ReadMap(reader, Bases);
                ReadMap(reader, Applied);
            }
        }

        private static void WriteStrings(BinaryWriter writer, IList<string> values)
        {
            writer.Write(values.Count);
            // Nulls are written as empty strings because BinaryWriter rejects a null string.
            foreach (string value in values) writer.Write(value ?? "");
        }

        private static string[] ReadStrings(BinaryReader reader)
        {
            // One byte is the smallest a stored string can take: its length prefix.
            var values = new string[ReadLength(reader, 1)];
            for (int i = 0; i < values.Length; i++) values[i] = reader.ReadString();
            return values;
        }

        private static void WriteMap(BinaryWriter writer, Dictionary<string, double> values)
        {
            writer.Write(values.Count);
            foreach (var pair in values)
            {
                writer.Write(pair.Key);
                writer.Write(pair.Value);
            }
        }

        private static void ReadMap(BinaryReader reader, Dictionary<string, double> values)
        {
            // Nine bytes is the smallest map entry: a one-byte length prefix for an empty key plus
            // an eight-byte double.
            int count = ReadLength(reader, 9);
            for (int i = 0; i < count; i++)
            {
                var key = reader.ReadString();
                double value = reader.ReadDouble();
                // Non-finite values are dropped only after both parts are read, so the stream
                // stays aligned for the next entry.
                if (!double.IsInfinity(value) && !double.IsNaN(value)) values[key] = value;
            }
        }

        private static int ReadLength(BinaryReader reader, int minimumBytes)
        {
            int count = reader.ReadInt32();
            // Rejects negative counts, and counts the remaining bytes cannot hold, before anything
            // is allocated: with 20 bytes left and minimumBytes 9, at most 2 entries pass.
            if (count < 0 || count > (reader.BaseStream.Length - reader.BaseStream.Position) / minimumBytes)
                throw new InvalidDataException("Invalid hex snapshot count.");
            return count;
        }

        internal static readonly List<string> Owned = new List<string>();
        internal static string[] Options = new string[3];
        internal static bool NeedRoll = true;
        internal static readonly List<string> OnceDone = new List<string>();
        internal static int RefreshCount, AwardedSteps;
        internal static bool DeleteUsed;
        internal static int Pending; // granted but not spent; survives save/load
        internal static bool Drawing; // mid-roll
        /// <summary>
        /// Bases also holds named flags and counters such as TankGift, delFree and the reforge
        /// keys, all saved with the snapshot.
        /// </summary>
        internal static readonly Dictionary<string, double> Bases = new Dictionary<string, double>();
        internal static readonly Dictionary<string, double> Applied = new Dictionary<string, double>();

        internal static long KillProgress;
        internal static bool Inited, QuestDone;

        /// <summary>
        /// Shape of the legacy JSON file; JsonUtility matches these public field names to the JSON
        /// keys.
        /// </summary>
        [Serializable]
        private class Blob
        {
            public int awardedSteps;
            public int pending;
            public string[] options;
            public int refreshCount;
            public bool deleteUsed, inited;
            public long killProgress;
            public bool questDone;
            public List<string> owned = new List<string>();
            public bool needRoll = true;
            public List<string> onceDone = new List<string>();
            public List<string> baseKeys = new List<string>();
            public List<double> baseVals = new List<double>();
            public List<string> appliedKeys = new List<string>();
            public List<double> appliedVals = new List<double>();
        }

        /// <summary>
        /// Spends one pending draw on the chosen card and clears all per-draw state, including the
        /// delFree flag, so the next draw starts fresh.
        /// </summary>
        internal static void CommitPick(string id)
        {
            Owned.Add(id); Pending--; Drawing = false;
            Options = new string[3]; NeedRoll = true;
            RefreshCount = 0; DeleteUsed = false;
            Bases.Remove("delFree");
        }

        // Idempotent ledger for Watch: add approved draws once after a level-up.
        internal static int CreditDraws(int earned)
        {
            // Example: AwardedSteps 3 and earned 5 grant 2 and raise AwardedSteps to 5; a repeat
            // call with 5 returns 0. Pending is capped at int.MaxValue, but the full grant is
            // still returned.
            if (earned <= AwardedSteps) return 0;
            int grant = earned - AwardedSteps;
            AwardedSteps = earned; if (Pending == 0) NeedRoll = true;
            Pending += Math.Min(grant, int.MaxValue - Pending); return grant;
        }

        // Removes the retired 100-draw test grant from a loaded save.
        internal static void RetireTestDraws()
        {
            // The marker is removed here, so the subtraction happens at most once per save, and
            // Pending never goes below zero.
            if (!Bases.Remove("test100Draws")) return;
            Pending = Math.Max(0, Pending - 100);
            if (Pending == 0) NeedRoll = true;
        }
    }
}
