// Stand-in for the DSPModSave mod: mods that implement IModCanSave get a block of their own in a
// <save>.moddsv file beside each game save. Like the mod, it is a plug-in whose Awake hooks the
// game's GameSave.SaveCurrentGame / LoadCurrentGame.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace crecheng.DSPModSave
{
    public interface IModCanSave
    {
        void Export(BinaryWriter w);
        void Import(BinaryReader r);
        void IntoOtherSave();
    }

    public enum LoadOrder { Normal, LateLoad }

    [AttributeUsage(AttributeTargets.Class)]
    public class ModSaveSettingsAttribute : Attribute
    {
        public LoadOrder LoadOrder { get; set; } = LoadOrder.Normal;
    }

    [BepInPlugin("crecheng.DSPModSave", "DSPModSave", "1.2.2")]
    public class DSPModSavePlugin : BaseUnityPlugin
    {
        void Awake()
        {
            var h = new Harmony("crecheng.DSPModSave");
            h.Patch(AccessTools.Method(typeof(GameSave), nameof(GameSave.SaveCurrentGame)), postfix: new HarmonyMethod(typeof(DSPModSavePlugin), nameof(AfterSave)));
            h.Patch(AccessTools.Method(typeof(GameSave), nameof(GameSave.LoadCurrentGame)), postfix: new HarmonyMethod(typeof(DSPModSavePlugin), nameof(AfterLoad)));
        }

        static string FileOf(string saveName) => GameConfig.gameSaveFolder + CommonUtils.ValidFileName(saveName) + ".moddsv";

        static IEnumerable<KeyValuePair<string, IModCanSave>> Savers()
        {
            var list = new List<KeyValuePair<string, IModCanSave>>();
            foreach (var kv in Chainloader.PluginInfos)
                if (kv.Value.Instance is IModCanSave s) list.Add(new KeyValuePair<string, IModCanSave>(kv.Key, s));
            list.Sort((a, b) => Order(a.Value).CompareTo(Order(b.Value)));
            return list;
        }

        static LoadOrder Order(IModCanSave s) =>
            ((ModSaveSettingsAttribute)Attribute.GetCustomAttribute(s.GetType(), typeof(ModSaveSettingsAttribute)))?.LoadOrder ?? LoadOrder.Normal;

        static void AfterSave(bool __result, string __0)
        {
            if (!__result) return;
            using var file = new BinaryWriter(File.Create(FileOf(__0)));
            var blocks = new List<KeyValuePair<string, byte[]>>();
            foreach (var kv in Savers())
            {
                byte[] data;
                try
                {
                    var ms = new MemoryStream();
                    using (var w = new BinaryWriter(ms)) kv.Value.Export(w);
                    data = ms.ToArray();
                }
                catch (Exception) { data = Array.Empty<byte>(); }
                blocks.Add(new KeyValuePair<string, byte[]>(kv.Key, data));
            }
            file.Write(blocks.Count);
            foreach (var b in blocks) { file.Write(b.Key); file.Write(b.Value.Length); file.Write(b.Value); }
        }

        static void AfterLoad(bool __result, string __0)
        {
            if (!__result) return;
            var blocks = new Dictionary<string, byte[]>();
            string path = FileOf(__0);
            if (File.Exists(path))
            {
                using var r = new BinaryReader(File.OpenRead(path));
                int n = r.ReadInt32();
                for (int i = 0; i < n; i++) { string key = r.ReadString(); blocks[key] = r.ReadBytes(r.ReadInt32()); }
            }
            foreach (var kv in Savers())
            {
                if (blocks.TryGetValue(kv.Key, out byte[] data)) kv.Value.Import(new BinaryReader(new MemoryStream(data)));
                else kv.Value.IntoOtherSave();
            }
        }
    }
}
