/*
 * Changes MoreMegaStructure and some game methods at runtime through Harmony while the goliath
 * effect is active. Every MoreMegaStructure type and member is found by name through reflection.
 * Ensure can be called again and again and returns at once after one successful install. Most
 * hooks check Active before changing anything. Shared static caches are filled the first time they
 * are needed and then kept: the product-to-megastructure map, the ore ids, the slot count and the
 * cannon base cooldown. The interstellar assembly send hook is a pair: its prefix copies the
 * star's storage into Harmony's __state, and its postfix compares the storage against that copy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TallaDor
{
    // Goliath x MMS interop. With the goliath flag active, reflection patches change the remote structures:
    // slots +8 (capped by the slot count), warp radius x2, star cannon cooldown halves, IA speed scaled by
    // assembler speed, extra IA products from crit production, warping free on warp-array stars,
    // shell debuff 1, and gamma receivers of decompressor/reconstructor mix in other ores.
    // All types are resolved by name, never referenced: MoreMegaStructure stays fully optional.
    internal static class MmsBridge
    {
        /// <summary>
        /// Holds every patch this class installs, including the patches on game types.
        /// </summary>
        private static Harmony harmony;
        /// <summary>
        /// installed makes Ensure return at once after a successful install. gaveUp is set when the
        /// types stay missing or installing throws.
        /// </summary>
        private static bool installed, gaveUp;
        /// <summary>
        /// Counts Ensure calls that found the core types missing. The warning and gaveUp start at
        /// the 40th such call.
        /// </summary>
        private static int tries;
        private static Type tWarp, tCannon, tAssembly, tMod, tPatchers, tMegaType;
        /// <summary>
        /// Stays null until ReadyMega runs. If that read fails or finds nothing, it is left empty,
        /// and the ore hook then does nothing for the rest of the session.
        /// </summary>
        private static Dictionary<int, int> pid2mega;
        private static int coalId, stoneId;
        /// <summary>
        /// Filled once by ReadyOreIds. It may hold fewer ids than there are names, or none.
        /// </summary>
        private static int[] rareIds;
        private static bool oreIdsTried;
        /// <summary>
        /// The last unhalved cannon cooldown CannonPost saw. Zero means none has been seen yet.
        /// </summary>
        private static int cannonBase;
        /// <summary>
        /// Looked up by IaSendPre and reused by IaSendPost, which returns early while it is still
        /// null.
        /// </summary>
        private static FieldInfo iaStorageFi;
        private static bool activeCache;
        /// <summary>
        /// -1 means the enum value was not resolved, and the matching ore branch then never
        /// matches.
        /// </summary>
        private static int megaDecomp = -1;
        private static int megaCrystal = -1;
        /// <summary>
        /// Maps an entity id to its running insert counter, which OrePre uses to rotate replacement
        /// ores for each receiver.
        /// </summary>
        private static readonly Dictionary<int, int> oreTurn = new Dictionary<int, int>();
        /// <summary>
        /// -1 until ReadSlotCount succeeds. SlotPost reads again while this is 1 or less.
        /// </summary>
        private static int iaSlotCap = -1;
        private static int activeFrame = -1;

        internal static bool Active {
            // Recomputed on every read. Hot paths use ActiveCached instead.
            get { return Compat.Mms && Effects.Sum(HexKind.GoliathFlag) > 0; }
        }

        internal static void Ensure()
        {
            if (installed) return;
            if (!Compat.Mms) return;
            // tries goes up only on calls where the core types are still missing.
            tries++;
            tWarp = FindType("MoreMegaStructure.WarpArray");
            tCannon = FindType("MoreMegaStructure.StarCannon");
            tAssembly = FindType("MoreMegaStructure.StarAssembly");
            tMod = FindType("MoreMegaStructure.MoreMegaStructure");
            // tMod is looked up but not required. Only the warp array, star cannon and star
            // assembly types block the install.
            if (tWarp == null || tCannon == null || tAssembly == null)
            {
                if (tries >= 40) { gaveUp = true; Plugin.Log.LogWarning("mms bridge: MoreMegaStructure types not found, goliath hooks disabled"); }
                return;
            }
            try
            {
                harmony = new Harmony("Norririo.HextechProtocolStellar.mms");
                // Counts patches that were applied. A missing or failing target is logged and adds
                // 0, so the install still completes with fewer hooks.
                int hooks = 0;
                hooks += Patch(tAssembly, "CalcMaxSlotIndex", null, "SlotPost");
                hooks += Patch(tAssembly, "GetConsumeProduceSpeedRatio", null, "IaSpeedPost");
                hooks += Patch(tAssembly, "SendProductToGround", "IaSendPre", "IaSendPost");
                hooks += Patch(tCannon, "RefreshStarCannonProperties", null, "CannonPost");
                hooks += Patch(tWarp, "GetRadiusByEnergyPerFrame", null, "RadiusPost");
                // These two targets are game types, not MoreMegaStructure types. They are patched
                // in the same pass.
                hooks += Patch(typeof(StationComponent), "CalcTripEnergyCost", null, "TripPost");
                hooks += Patch(typeof(DysonSphere), "get_energyDFHivesDebuffCoef", null, "DebuffPost");
                hooks += InstallOreHook();
                // Set even when hooks is 0, so Ensure is never tried again after this point.
                installed = true;
                Plugin.Log.LogInfo("mms bridge installed, hooks=" + hooks);
            }
            catch (Exception e)
            {
                // installed stays false here, so a later Ensure call runs the whole install again.
                gaveUp = true;
                Plugin.Log.LogWarning("mms bridge failed: " + e.Message);
            }
        }

        private static Type FindType(string fullName)
        {
            try
            {
                // Searches every loaded assembly and returns the first type with that full name.
                // If the search throws, it returns null.
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type t = a.GetType(fullName, false);
                    if (t != null) return t;
                }
            }
            catch { }
            return null;
        }

        private static int Patch(Type t, string name, string prefix, string postfix)
        {
            if (t == null) return 0;
            MethodInfo m = null;
            try
            {
                // Takes the first method whose name matches and ignores overloads and parameter
                // lists. A name with several overloads patches whichever one reflection lists
                // first.
                foreach (MethodInfo candidate in t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (candidate.Name == name) { m = candidate; break; }
                }
            }
            catch { }
            if (m == null)
            {
                Plugin.Log.LogWarning("mms bridge: method missing " + t.FullName + "." + name);
                return 0;
            }
            try
            {
                // The prefix and postfix are found by name among MmsBridge's non-public statics.
                // Harmony fills their arguments by the parameter names used there.
                HarmonyMethod pre = prefix == null ? null : new HarmonyMethod(typeof(MmsBridge).GetMethod(prefix, BindingFlags.Static | BindingFlags.NonPublic));
                HarmonyMethod post = postfix == null ? null : new HarmonyMethod(typeof(MmsBridge).GetMethod(postfix, BindingFlags.Static | BindingFlags.NonPublic));
                harmony.Patch(m, pre, post);
                return 1;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("mms bridge: patch " + name + " failed: " + e.Message);
                return 0;
            }
        }

        private static int InstallOreHook()
        {
            try
            {
                tPatchers = FindType("MoreMegaStructure.ReceiverPatchers");
                tMegaType = FindType("MoreMegaStructure.EMegaType");
                if (tPatchers == null || tMegaType == null)
                {
                    Plugin.Log.LogWarning("mms bridge: ReceiverPatchers/EMegaType missing, goliath ore hooks off");
                    return 0;
                }
                // Matches one exact InsertInto overload whose last parameter is a byte passed by
                // reference. OrePre reads its arguments by position.
                MethodInfo m = typeof(PlanetFactory).GetMethod("InsertInto", new Type[] { typeof(int), typeof(int), typeof(int), typeof(byte), typeof(byte), typeof(byte).MakeByRefType() });
                if (m == null)
                {
                    Plugin.Log.LogWarning("mms bridge: PlanetFactory.InsertInto overload not found");
                    return 0;
                }
                harmony.Patch(m, prefix: new HarmonyMethod(typeof(MmsBridge).GetMethod("OrePre", BindingFlags.Static | BindingFlags.NonPublic)));
                return 1;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("mms bridge: ore hook failed: " + e.Message);
                return 0;
            }
        }

        private static bool ReadyMega()
        {
            // A map that has already been read is never read again, even when it came out empty.
            if (pid2mega != null) return pid2mega.Count > 0;
            try
            {
                FieldInfo f = tPatchers.GetField("ProductId2MegaType", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                object raw = f == null ? null : f.GetValue(null);
                pid2mega = new Dictionary<int, int>();
                // A non-generic IDictionary is enumerated directly. Anything else is read through
                // its Keys and Item properties.
                IDictionary dict = raw as IDictionary;
                if (dict != null)
                {
                    foreach (DictionaryEntry entry in dict)
                    {
                        // Entries whose key or value does not convert to int are skipped one by
                        // one.
                        try { pid2mega[Convert.ToInt32(entry.Key)] = Convert.ToInt32(entry.Value); } catch { }
                    }
                }
                else if (raw != null)
                {
                    Type rt = raw.GetType();
                    PropertyInfo keys = rt.GetProperty("Keys");
                    PropertyInfo item = rt.GetProperty("Item");
                    if (keys != null && item != null)
                    {
                        foreach (object key in (IEnumerable)keys.GetValue(raw, null))
                        {
                            try { pid2mega[Convert.ToInt32(key)] = Convert.ToInt32(item.GetValue(raw, new object[] { key })); } catch { }
                        }
                    }
                }
                // Resolved here so that OrePre can compare megastructure types as plain ints.
                megaDecomp = EnumValue("MatterDecompressor");
                megaCrystal = EnumValue("CrystalReconstructor");
                Plugin.Log.LogInfo("mms bridge: ore map " + pid2mega.Count + " ids, decomp=" + megaDecomp + " crystal=" + megaCrystal);
            }
            catch (Exception e)
            {
                pid2mega = new Dictionary<int, int>();
                Plugin.Log.LogWarning("mms bridge: ore map read failed: " + e.Message);
            }
            return pid2mega.Count > 0;
        }

        private static int EnumValue(string name)
        {
            // Enum.Parse throws for an unknown name, and this returns -1 in that case.
            try { return Convert.ToInt32(Enum.Parse(tMegaType, name)); }
            catch { return -1; }
        }

        private static bool ActiveCached()
        {
            // Active is worked out once per Unity frame, because OrePre runs on every insert.
            int frame = Time.frameCount;
            if (frame != activeFrame)
            {
                activeFrame = frame;
                activeCache = Active;
            }
            return activeCache;
        }

        private static void OrePre(PlanetFactory __instance, int __0, ref int __2, ref byte __3)
        {
            // Insert calls that are not from a mapped gamma receiver leave quickly here.
            if (!ActiveCached() || !ReadyMega()) return;
            if (megaDecomp < 0 && megaCrystal < 0) return;
            try
            {
                // Calls with a non-positive item (__2) or fourth argument (__3) pass through
                // unchanged.
                if (__instance == null || __2 <= 0 || __3 <= 0) return;
                if (__0 <= 0 || __0 >= __instance.entityPool.Length) return;
                EntityData entity = __instance.entityPool[__0];
                // The entity must be alive and have a power generator.
                if (entity.id == 0 || entity.powerGenId <= 0) return;
                PowerSystem ps = __instance.powerSystem;
                if (ps == null || ps.genPool == null || entity.powerGenId >= ps.genPool.Length) return;
                PowerGeneratorComponent gen = ps.genPool[entity.powerGenId];
                // The generator must belong to this entity, be a gamma receiver and have a product
                // set.
                if (gen.entityId != __0 || !gen.gamma || gen.productId <= 0) return;
                int mega;
                if (!pid2mega.TryGetValue(gen.productId, out mega)) return;
                int turn;
                // A missing entry reads as 0, so the first insert for a receiver gets turn 1.
                // After 1,000,000 the counter wraps back to 1.
                oreTurn.TryGetValue(__0, out turn);
                turn++;
                if (turn > 1000000) turn = 1;
                oreTurn[__0] = turn;
                // When the fourth argument is 1 and the generator has at least one stored product,
                // it becomes 2 and one product is taken from productCount.
                if (__3 == 1 && gen.productCount >= 1f)
                {
                    __3 = 2;
                    gen.productCount = Math.Max(0f, gen.productCount - 1f);
                    // Writes the local gen back into the pool so that the decrement lasts.
                    __instance.powerSystem.genPool[entity.powerGenId] = gen;
                }
                // Decompressor: turns 1, 4, 7… give coalId and turns 2, 5, 8… give stoneId. Turns
                // divisible by 3 keep the original item, and so does any id that was not found
                // (0).
                if (mega == megaDecomp)
                {
                    if (!ReadyOreIds()) return;
                    if (turn % 3 == 1 && coalId > 0) __2 = coalId;
                    else if (turn % 3 == 2 && stoneId > 0) __2 = stoneId;
                }
                else if (mega == megaCrystal)
                {
                    // A crystal receiver with no rare ids resolved inserts its own product
                    // unchanged.
                    if (!ReadyOreIds() || rareIds.Length == 0) return;
                    // Three of every four inserts are replaced, each by the next rare id in turn,
                    // so all of them come up. With 8 rare ids, turn 5 picks rareIds[3], and turn 8
                    // keeps the original item.
                    if (turn % 4 != 0) __2 = rareIds[(turn - turn / 4 - 1) % rareIds.Length];
                }
            }
            catch { }
        }

        private static bool ReadyOreIds()
        {
            // Runs the lookup only once and always returns true afterwards. Callers must still
            // check each id, because ones that were not found stay 0.
            if (oreIdsTried) return true;
            oreIdsTried = true;
            try
            {
                // Names are matched exactly against ItemProto.name.
                coalId = IdByName("煤矿");
                stoneId = IdByName("石矿");
                string[] names = new string[] { "可燃冰", "刺笋结晶", "金伯利矿石", "分形硅石", "光栅石", "单极磁石", "卡西米尔晶体", "高能石墨" };
                List<int> ids = new List<int>();
                foreach (string n in names)
                {
                    int id = IdByName(n);
                    // Names with no matching item are dropped, so the rotation in OrePre runs only
                    // over the ids that were found.
                    if (id > 0) ids.Add(id);
                }
                rareIds = ids.ToArray();
                Plugin.Log.LogInfo("mms bridge: coal=" + coalId + " stone=" + stoneId + " rare=" + rareIds.Length);
            }
            catch
            {
                rareIds = new int[0];
            }
            return true;
        }

        private static int IdByName(string name)
        {
            try
            {
                // A linear scan over all items that returns the first match. If none matches or
                // the item table is not readable, it returns 0.
                ItemProto[] items = LDB.items.dataArray;
                for (int i = 0; i < items.Length; i++)
                {
                    if (items[i] != null && items[i].name == name) return items[i].ID;
                }
            }
            catch { }
            return 0;
        }

        private static void SlotPost(ref int __result)
        {
            if (!Active) return;
            // The slot count is read lazily and read again while it is unknown.
            if (iaSlotCap <= 1) iaSlotCap = ReadSlotCount();
            // Falls back to 16 slots when the field cannot be read.
            int cap = iaSlotCap > 1 ? iaSlotCap : 16;
            // Adds 8 and caps the result at the last slot index. With cap 16: 3 gives 11, and 10
            // gives 18, which is capped to 15.
            int v = __result + 8;
            if (v > cap - 1) v = cap - 1;
            // Never lowers the original. A result of 20 with cap 16 stays 20.
            if (v < __result) v = __result;
            __result = v;
        }

        private static int ReadSlotCount()
        {
            try
            {
                FieldInfo f = tAssembly.GetField("slotCount", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                // Returns -1 if the static field is absent or its value is not an int, since a
                // failed cast is caught.
                if (f != null) return (int)f.GetValue(null);
            }
            catch { }
            return -1;
        }

        private static void RadiusPost(ref double __result)
        {
            // The warp array radius that comes out of the energy calculation is doubled.
            if (Active) __result *= 2;
        }

        private static void CannonPost()
        {
            // Runs after every property refresh, so it has to tell its own halved value apart from
            // a new base.
            if (!Active || tCannon == null) return;
            try
            {
                FieldInfo f = tCannon.GetField("cooldownTimeNeed", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (f == null) return;
                int current = (int)f.GetValue(null);
                // Any value other than the half written here is a new base (the first one seen, or
                // an upgrade's), and halving always starts from that base. Repeated refreshes
                // therefore stay at, for example, 600 to 300, not 150.
                if (cannonBase <= 0 || current != Math.Max(1, cannonBase / 2)) cannonBase = current;
                int half = Math.Max(1, cannonBase / 2);
                // Writes only when the field differs, so steady refreshes leave it alone.
                if (current != half) f.SetValue(null, half);
            }
            catch { }
        }

        private static void IaSpeedPost(ref double __result)
        {
            // This hook does not check Active. Any positive ratio is scaled by the total assembler
            // speed effect.
            if (__result <= 0) return;
            try
            {
                double f = Effects.Sum(HexKind.AssemblerSpeed);
                if (f <= 0) return;
                // With an AssemblerSpeed sum of 0.25, a ratio of 2.0 becomes 2.5.
                __result *= 1 + f;
            }
            catch { }
        }

        private static void TripPost(StationComponent __instance, ref long __result)
        {
            // Costs that are already zero or negative are left alone.
            if (__result <= 0 || !Active || tWarp == null) return;
            try
            {
                // Indexed by star index, which is star id minus 1. An entry of 0 or more means the
                // star is in a warp array, and the trip costs nothing.
                FieldInfo f = tWarp.GetField("starIsInWhichWarpArray", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                int[] map = f == null ? null : f.GetValue(null) as int[];
                if (map == null || __instance == null) return;
                PlanetData pd = GameMain.galaxy.PlanetById(__instance.planetId);
                if (pd == null || pd.star == null) return;
                int si = pd.star.id - 1;
                if (si >= 0 && si < map.Length && map[si] >= 0) __result = 0;
            }
            catch { }
        }

        private static void DebuffPost(ref double __result)
        {
            // Replaces the computed coefficient with 1.0 while the goliath flag is active.
            if (Active) __result = 1.0;
        }

        private static void IaSendPre(int starIndex, ref Dictionary<int, int> __state)
        {
            // A null __state tells IaSendPost to do nothing. Each early return leaves it null.
            __state = null;
            try
            {
                if (!Active) return;
                if (Effects.Sum(HexKind.CritProd) <= 0) return;
                if (iaStorageFi == null) iaStorageFi = tAssembly.GetField("productStorage", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (iaStorageFi == null) return;
                Dictionary<int, Dictionary<int, int>> storage = iaStorageFi.GetValue(null) as Dictionary<int, Dictionary<int, int>>;
                if (storage == null) return;
                Dictionary<int, int> star;
                if (!storage.TryGetValue(starIndex, out star) || star == null) return;
                // The send changes the same dictionary, so a copy is needed to keep the counts as
                // they were before it.
                Dictionary<int, int> copy = new Dictionary<int, int>(star.Count);
                foreach (KeyValuePair<int, int> kv in star) copy[kv.Key] = kv.Value;
                __state = copy;
            }
            catch
            {
                __state = null;
            }
        }

        private static void IaSendPost(int starIndex, Dictionary<int, int> __state)
        {
            // IaSendPost only works when IaSendPre took a snapshot.
            if (__state == null || iaStorageFi == null) return;
            try
            {
                // The extra rolls use the current crit production chance.
                double chance = Effects.CritProdChance();
                if (chance <= 0) return;
                Dictionary<int, Dictionary<int, int>> storage = iaStorageFi.GetValue(null) as Dictionary<int, Dictionary<int, int>>;
                if (storage == null) return;
                Dictionary<int, int> star;
                // Without an entry for the star, nothing is added. A null entry is replaced with a
                // new, empty dictionary.
                if (!storage.TryGetValue(starIndex, out star)) return;
                if (star == null)
                {
                    star = new Dictionary<int, int>();
                    storage[starIndex] = star;
                }
                foreach (KeyValuePair<int, int> kv in __state)
                {
                    int now;
                    if (!star.TryGetValue(kv.Key, out now)) now = 0;
                    // The number sent is the snapshot count minus the current count. Products
                    // whose count stayed the same or went up are skipped.
                    int sent = kv.Value - now;
                    if (sent <= 0) continue;
                    int extra = 0;
                    // Each sent unit rolls once. Sending 10 with a chance of 0.2 puts back about 2
                    // on average.
                    for (int i = 0; i < sent; i++) if (UnityEngine.Random.value < chance) extra++;
                    // The extras are added back into the star's storage, on top of the count left
                    // after the send.
                    if (extra > 0) star[kv.Key] = now + extra;
                }
            }
            catch { }
        }
    }
}
