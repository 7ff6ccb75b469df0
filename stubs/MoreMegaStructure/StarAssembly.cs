// Stand-in for the MoreMegaStructure mod: the Star Assembler. A star built as one crafts the recipes
// set in its slots from the star's shared storage, at a speed set by the structure's energy; more
// energy unlocks more slots. Written only from TallaDor's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace MoreMegaStructure
{
    public static class StarAssembly
    {
        public static int slotCount = 16;
        /// <summary>The panel, built the first time it is opened.</summary>
        public static GameObject GigaFactoryUIObj;
        public static List<Image> recipeIcons = new List<Image>();
        public static List<GameObject> removeRecipeBtnObjs = new List<GameObject>();
        /// <summary>The star the panel shows, and the recipe the player picked in its recipe picker.</summary>
        public static int currentStarIndex;
        public static int pickedRecipeId;

        /// <summary>Structure energy per tick needed to unlock each slot.</summary>
        public static List<long> speedNeededToUnlockSlot = new List<long>();

        // Per star (null until the star is built as a Star Assembler), per slot.
        public static List<List<int>> recipeIds = new List<List<int>>();
        public static List<List<double>> weights = new List<List<double>>();
        public static List<List<double>> progress = new List<List<double>>();
        public static List<List<double>> incProgress = new List<List<double>>();
        public static List<List<double>> productSpeedRequest = new List<List<double>>();
        public static List<List<double>> recipeAssemblerFactor = new List<List<double>>();

        // Recipe data cached per star and slot by CalcInGameDataByStarIndex.
        public static Dictionary<int, List<List<int>>> items = new Dictionary<int, List<List<int>>>();
        public static Dictionary<int, List<List<int>>> itemCounts = new Dictionary<int, List<List<int>>>();
        public static Dictionary<int, List<List<int>>> products = new Dictionary<int, List<List<int>>>();
        public static Dictionary<int, List<List<int>>> productCounts = new Dictionary<int, List<List<int>>>();

        /// <summary>Each star's storage: inputs are taken from it and products put into it.</summary>
        public static Dictionary<int, Dictionary<int, int>> productStorage = new Dictionary<int, Dictionary<int, int>>();
        public static Dictionary<int, Dictionary<int, int>> productStorageInc = new Dictionary<int, Dictionary<int, int>>();
        /// <summary>Set when the battle mod supplies recipe 208: that mod receives its products, not the star's storage.</summary>
        public static bool r208ByTCFV;

        static StarAssembly()
        {
            for (int i = 0; i < 16; i++) speedNeededToUnlockSlot.Add(i * 100000L);
        }

        internal static void Reset(int stars)
        {
            foreach (var column in Columns()) column.Clear();
            recipeIds.Clear();
            for (int i = 0; i < stars; i++)
            {
                recipeIds.Add(null);
                foreach (var column in Columns()) column.Add(null);
            }
            items.Clear(); itemCounts.Clear(); products.Clear(); productCounts.Clear();
            productStorage.Clear(); productStorageInc.Clear();
        }

        static List<List<double>>[] Columns() => new[] { weights, progress, incProgress, productSpeedRequest, recipeAssemblerFactor };

        /// <summary>Sets up a star's slot rows, as wide as the slot count.</summary>
        public static void InitStar(int starIndex)
        {
            if (starIndex < 0 || starIndex >= recipeIds.Count) return;
            if (recipeIds[starIndex] == null)
            {
                var ids = new List<int>();
                for (int i = 0; i < slotCount; i++) ids.Add(0);
                recipeIds[starIndex] = ids;
                foreach (var column in Columns())
                {
                    var row = new List<double>();
                    for (int i = 0; i < slotCount; i++) row.Add(column == weights || column == recipeAssemblerFactor ? 1.0 : 0.0);
                    column[starIndex] = row;
                }
            }
            if (!productStorage.ContainsKey(starIndex)) productStorage[starIndex] = new Dictionary<int, int>();
            if (!productStorageInc.ContainsKey(starIndex)) productStorageInc[starIndex] = new Dictionary<int, int>();
            CalcInGameDataByStarIndex(starIndex);
        }

        /// <summary>Caches each slot's recipe inputs and products.</summary>
        public static void CalcInGameDataByStarIndex(int starIndex)
        {
            if (starIndex < 0 || starIndex >= recipeIds.Count || recipeIds[starIndex] == null) return;
            var ins = new List<List<int>>(); var inCounts = new List<List<int>>();
            var outs = new List<List<int>>(); var outCounts = new List<List<int>>();
            foreach (int recipeId in recipeIds[starIndex])
            {
                RecipeProto recipe = recipeId > 0 ? LDB.recipes?.Select(recipeId) : null;
                ins.Add(recipe != null ? new List<int>(recipe.Items) : new List<int>());
                inCounts.Add(recipe != null ? new List<int>(recipe.ItemCounts) : new List<int>());
                outs.Add(recipe != null ? new List<int>(recipe.Results) : new List<int>());
                outCounts.Add(recipe != null ? new List<int>(recipe.ResultCounts) : new List<int>());
            }
            items[starIndex] = ins; itemCounts[starIndex] = inCounts;
            products[starIndex] = outs; productCounts[starIndex] = outCounts;
        }

        /// <summary>The highest slot the structure's energy unlocks, or -1.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int CalcMaxSlotIndex(DysonSphere sphere)
        {
            long energy = sphere != null ? sphere.energyGenCurrentTick : 0;
            int max = -1;
            for (int i = 0; i < slotCount && i < speedNeededToUnlockSlot.Count; i++)
            {
                if (energy < speedNeededToUnlockSlot[i]) break;
                max = i;
            }
            return max;
        }

        /// <summary>Recipe progress per tick: one unit per 10 kW of structure energy.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static double GetConsumeProduceSpeedRatio(DysonSphere sphere)
        {
            return sphere != null ? sphere.energyGenCurrentTick / 10000.0 : 0.0;
        }

        /// <summary>
        /// One tick of a star's assembler: each unlocked slot with a recipe gains progress by its
        /// weight's share of the speed, and every full recipe time plans one cycle; its inputs are
        /// taken from the star's storage (TakeItemForFactory) and its products put there; products
        /// may then be sent to the player.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void InternalUpdate(DysonSphere sphere)
        {
            int star = sphere.starData.index;
            if (star < 0 || star >= recipeIds.Count || recipeIds[star] == null) return;
            int maxSlot = CalcMaxSlotIndex(sphere);
            double speed = GetConsumeProduceSpeedRatio(sphere);
            int[] productRegister = ProductRegisterOf(star);
            Dictionary<int, int> storage = productStorage[star];
            List<int> slots = recipeIds[star];
            double totalWeight = 0;
            for (int s = 0; s <= maxSlot && s < slots.Count; s++)
                if (slots[s] > 0) totalWeight += weights[star][s];
            // The mod's update holds its whole tick in locals; these unused ones keep the slot loop's
            // slot, planned cycles and shortfall at locals 43, 47 and 48, where its patchers find them.
            int l8, l9, l10, l11, l12, l13, l14, l15, l16, l17, l18, l19, l20, l21, l22, l23, l24, l25,
                l26, l27, l28, l29, l30, l31, l32, l33, l34, l35, l36, l37, l38, l39, l40, l41, l42;
            for (int slot = 0; slot <= maxSlot && slot < slots.Count; slot++)
            {
                RecipeProto recipe = slots[slot] > 0 ? LDB.recipes.Select(slots[slot]) : null;
                if (recipe == null || totalWeight <= 0) continue;
                double time = Math.Max(1, recipe.TimeSpend);
                List<int> ins = items[star][slot];
                progress[star][slot] = Math.Min(progress[star][slot] + speed * weights[star][slot] / totalWeight, time * 100);
                int cycles = (int)(progress[star][slot] / time);
                int shortfall = 0;
                if (MoreMegaStructure.NoWasteResources)
                    for (int k = 0; k < ins.Count; k++)
                    {
                        int count = Math.Max(1, itemCounts[star][slot][k]);
                        int covered = TakeItemForFactory(storage, ins[k], cycles * count, false) / count;
                        if (covered < cycles) { shortfall += cycles - covered; cycles = covered; }
                    }
                List<int> inCounts = itemCounts[star][slot];
                for (int k = 0; k < ins.Count; k++)
                    TakeItemForFactory(storage, ins[k], cycles * inCounts[k], true);
                bool produce = cycles > 0;
                if (produce)
                {
                    List<int> outs = products[star][slot], outCounts = productCounts[star][slot];
                    for (int k = 0; k < outs.Count; k++)
                    {
                        if (r208ByTCFV && recipe.ID == 208) continue;
                        storage.TryGetValue(outs[k], out int had);
                        storage[outs[k]] = had + cycles * outCounts[k];
                        if (productRegister != null) productRegister[outs[k]] += cycles * outCounts[k];
                    }
                    progress[star][slot] = progress[star][slot] - cycles * time;
                }
                // A slot short of inputs banks no more than one cycle of progress.
                if (shortfall > 0) progress[star][slot] = Math.Min(progress[star][slot], time);
            }
            if (MoreMegaStructure.isRemoteReceiveingGear && GameMain.mainPlayer != null)
            {
                for (int slot = 0; slot <= maxSlot && slot < slots.Count; slot++)
                    foreach (int item in products[star][slot])
                    {
                        storage.TryGetValue(item, out int count);
                        if (count <= 0) continue;
                        productStorageInc[star].TryGetValue(item, out int inc);
                        int added = GameMain.mainPlayer.TryAddItemToPackage(item, count, inc, false, 0, false);
                        storage[item] = count - added;
                        productStorageInc[star][item] = 0;
                    }
            }
        }

        /// <summary>
        /// Takes up to count of an item from the storage a star's assembler draws from and returns
        /// how many it took; with take false it only returns how many it could take.
        /// </summary>
        public static int TakeItemForFactory(Dictionary<int, int> storage, int itemId, int count, bool take)
        {
            storage.TryGetValue(itemId, out int have);
            int taken = Math.Max(0, Math.Min(have, count));
            if (take && taken > 0) storage[itemId] = have - taken;
            return taken;
        }

        static int[] ProductRegisterOf(int star)
        {
            GameData data = GameMain.data;
            if (data?.factories == null) return null;
            for (int i = 0; i < data.factoryCount; i++)
            {
                PlanetFactory factory = data.factories[i];
                if (factory != null && factory.planetId / 100 - 1 == star) return data.statistics?.production?.RegisterOf(factory);
            }
            return null;
        }

        /// <summary>Builds the panel: an icon and a remove button per slot; the prefab wires 16.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void InitUI()
        {
            if (GigaFactoryUIObj != null) return;
            GigaFactoryUIObj = new GameObject("GigaFactoryUI");
            for (int i = 0; i < slotCount; i++)
            {
                var icon = new GameObject("recipe" + i).AddComponent<Image>();
                icon.gameObject.AddComponent<Button>();
                icon.transform.SetParent(GigaFactoryUIObj.transform, false);
                var remove = new GameObject("remove" + i);
                remove.AddComponent<Button>();
                remove.transform.SetParent(GigaFactoryUIObj.transform, false);
                recipeIcons.Add(icon);
                removeRecipeBtnObjs.Add(remove);
            }
            for (int i = 0; i < 16; i++)
            {
                int index = i;
                recipeIcons[i].GetComponent<Button>().onClick.AddListener(() => OnRecipeSelectClick(index));
                removeRecipeBtnObjs[i].GetComponent<Button>().onClick.AddListener(() => OnRecipeRemoveClick(index));
            }
        }

        /// <summary>Sets the recipe picked in the picker into an unlocked slot of the shown star.</summary>
        public static void OnRecipeSelectClick(int slot)
        {
            int star = currentStarIndex;
            if (star < 0 || star >= recipeIds.Count || recipeIds[star] == null || slot < 0 || slot >= recipeIds[star].Count) return;
            if (slot > CalcMaxSlotIndex(GameMain.data.dysonSpheres[star])) return;
            if (LDB.recipes.Select(pickedRecipeId) == null) return;
            recipeIds[star][slot] = pickedRecipeId;
            progress[star][slot] = 0;
            CalcInGameDataByStarIndex(star);
        }

        public static void OnRecipeRemoveClick(int slot)
        {
            int star = currentStarIndex;
            if (star < 0 || star >= recipeIds.Count || recipeIds[star] == null || slot < 0 || slot >= recipeIds[star].Count) return;
            recipeIds[star][slot] = 0;
            progress[star][slot] = 0;
            CalcInGameDataByStarIndex(star);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Export(BinaryWriter w)
        {
            w.Write(recipeIds.Count);
            for (int star = 0; star < recipeIds.Count; star++)
            {
                bool built = recipeIds[star] != null;
                w.Write(built);
                if (!built) continue;
                for (int slot = 0; slot < slotCount; slot++)
                {
                    w.Write(recipeIds[star][slot]);
                    foreach (var column in Columns()) w.Write(column[star][slot]);
                }
                Dictionary<int, int> storage = productStorage[star];
                w.Write(storage.Count);
                foreach (var kv in storage) { w.Write(kv.Key); w.Write(kv.Value); }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Import(BinaryReader r)
        {
            int stars = r.ReadInt32();
            for (int star = 0; star < stars; star++)
            {
                if (!r.ReadBoolean()) continue;
                InitStar(star);
                for (int slot = 0; slot < slotCount; slot++)
                {
                    recipeIds[star][slot] = r.ReadInt32();
                    foreach (var column in Columns()) column[star][slot] = r.ReadDouble();
                }
                for (int n = r.ReadInt32(); n > 0; n--) productStorage[star][r.ReadInt32()] = r.ReadInt32();
                CalcInGameDataByStarIndex(star);
            }
        }
    }
}
