// The start: does the host's part and no more. Like BepInEx it creates each plug-in's component on
// a GameObject (Awake runs); like the game it begins a new game and runs frames (Update, LateUpdate,
// OnGUI) on an advancing clock, with the plug-ins' log on the console.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace Host
{
    public class GameHost
    {
        public GameHost(string root)
        {
            Paths.ConfigPath = Path.Combine(root, "config");
            GameConfig.gameSaveFolder = Path.Combine(root, "save") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(GameConfig.gameSaveFolder);
        }

        /// <summary>Loads every plug-in class of these assemblies in order of how many of its dependencies (hard or soft) are among them, fewest first.</summary>
        public void LoadPlugins(params Assembly[] assemblies)
        {
            var plugins = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            var guids = plugins.Select(t => t.GetCustomAttribute<BepInPlugin>().GUID).ToHashSet();
            var types = plugins.OrderBy(t => t.GetCustomAttributes<BepInDependency>().Count(d => guids.Contains(d.DependencyGUID)));
            foreach (Type t in types) Chainloader.Load(t);
            if (UIRoot.instance == null) UIRoot.Create();
        }

        public void NewGame(string name = "New Game", int seed = 1234) =>
            GameMain.StartNewGame(new GameDesc { galaxySeed = seed, creationTime = DateTime.Now }).gameName = name;

        /// <summary>One frame: the clock moves by dt, the game ticks, then the Unity messages and an OnGUI pass (layout, then repaint).</summary>
        public void Frame(float dt = 1f / 60f)
        {
            Time.Advance(dt);
            if (GameMain.isRunning && !GameMain.isPaused && GameMain.data != null)
            {
                GameMain.gameTick++;
                GameMain.gameTime = GameMain.gameTick / 60.0;
                GameMain.data.GameTick(GameMain.gameTick);
            }
            GameObject.SendToAll("Update");
            GameObject.SendToAll("LateUpdate");
            Gui(EventType.Layout, Vector2.zero);
            Gui(EventType.Repaint, Vector2.zero);
        }

        public void Gui(EventType type, Vector2 screenMouse, Vector2 delta = default)
        {
            Event.Begin(type, screenMouse, delta);
            GameObject.SendToAll("OnGUI");
        }

        public static void Main(string[] args)
        {
            ManualLogSource.LogEvent += (level, source, text) => Console.WriteLine($"[{level,-7}:{source}] {text}");
            var host = new GameHost(Path.Combine(Path.GetTempPath(), "TallaDorHost"));
            // Companion plug-ins are given as paths to their assemblies, as BepInEx finds them in its plugins folder.
            var companions = args.Where(a => a.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)).Select(a => Assembly.LoadFrom(Path.GetFullPath(a)));
            host.LoadPlugins(new[] { typeof(crecheng.DSPModSave.IModCanSave).Assembly }.Concat(companions).Append(typeof(TallaDor.Plugin).Assembly).ToArray());
            host.NewGame();
            int frames = args.Length > 0 && int.TryParse(args[0], out int n) ? n : 300;
            for (int i = 0; i < frames; i++) host.Frame();
            Application.RaiseQuitting();
        }
    }
}
