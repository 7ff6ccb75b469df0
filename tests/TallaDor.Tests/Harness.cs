// Test harness: boots the host example once per process (the mod's state is static and Harmony
// patches are process-wide) and offers what a player does: frames, keys, clicks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Host;
using TallaDor;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TallaDor.Tests
{
    public static class Harness
    {
        public static readonly List<string> Log = new List<string>();
        public static GameHost Host { get; private set; }
        public static string Root { get; private set; }
        static readonly object gate = new object();

        /// <summary>Boots once; companion plug-in assemblies given to the first call load before the mod, as examples/Host loads them.</summary>
        public static void Boot(params System.Reflection.Assembly[] companions)
        {
            lock (gate)
            {
                if (Host != null) return;
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
                System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
                ManualLogSource.LogEvent += (level, source, text) => { lock (Log) Log.Add(text); };
                Root = Path.Combine(Path.GetTempPath(), "TallaDorTests-" + Guid.NewGuid().ToString("N"));
                Host = new GameHost(Root);
                Host.LoadPlugins(companions.Prepend(typeof(crecheng.DSPModSave.IModCanSave).Assembly).Append(typeof(Plugin).Assembly).ToArray());
            }
        }

        /// <summary>A fresh new game, attached by one live frame.</summary>
        public static void NewGame(string name = "New Game")
        {
            Boot();
            if (HexState.Drawing) DrawUI.Close();
            Effects.HardOff = false; Effects.SafeMode = false; Effects.PaintEnabled = true;
            Host.NewGame(name);
            Frame();
        }

        public static void Frame(float dt = 1f / 60f) => Host.Frame(dt);
        public static void Frames(int n, float dt = 1f / 60f) { for (int i = 0; i < n; i++) Host.Frame(dt); }

        public static void Press(KeyCode key) { Input.PressKey(key); Frame(); }

        /// <summary>Clicks a point of the draw screen's 1280x720 canvas, as the mouse would on a 1920x1080 screen.</summary>
        public static void ClickCanvas(float x, float y)
        {
            Vector2 p = OnScreen(x, y);
            Host.Gui(EventType.MouseDown, p);
            Host.Gui(EventType.MouseUp, p);
        }

        static Vector2 OnScreen(float x, float y)
        {
            float s = Math.Min(1.5f, Math.Min(Screen.width / 1304f, Screen.height / 744f));
            return new Vector2((Screen.width - 1280f * s) / 2f + s * x, (Screen.height - 720f * s) / 2f + s * y);
        }

        /// <summary>Card i's centre on the canvas.</summary>
        public static void ClickCard(int i) => ClickCanvas(296f + 344f * i, 364.2f);

        /// <summary>Takes a card as a player does: the offer shows it first, F8 opens the screen, the fade-in passes, a click picks it.</summary>
        public static void TakeCard(string id)
        {
            if (HexState.Pending <= 0) HexState.Pending = 1;
            string[] others = Catalog.All.Select(c => c.Id).Where(c => c != id && !HexState.Owned.Contains(c) && c != "goliath").Take(2).ToArray();
            HexState.Options = new[] { id, others[0], others[1] };
            HexState.NeedRoll = false;
            if (!HexState.Drawing) Press(KeyCode.F8);
            Frames(20);
            ClickCard(0);
            Assert.Contains(id, HexState.Owned.Concat(HexState.OnceDone));
        }

        /// <summary>Removes an owned card as a player does: F8 opens the draw screen, "remove" opens the list, the wheel brings
        /// a row below the ninth into view, a click on its row.</summary>
        public static void RemoveCard(string id)
        {
            int row = HexState.Owned.IndexOf(id);
            Assert.True(row >= 0, id + " is not owned");
            if (HexState.Pending <= 0) HexState.Pending = 1;
            if (!HexState.Drawing) Press(KeyCode.F8);
            Frames(20);
            ClickCanvas(214f, 669f);
            Frame();
            int shown = Math.Min(row, 8);
            if (row > shown) Host.Gui(EventType.ScrollWheel, OnScreen(629f, 196f + 42f * shown), new Vector2(0f, (row - shown) * 42f / 20f));
            ClickCanvas(629f, 196f + 42f * shown);
            Assert.DoesNotContain(id, HexState.Owned);
            if (HexState.Drawing) DrawUI.Close();
            Frame();
        }

        public static bool Logged(string text) { lock (Log) return Log.Any(l => l != null && l.Contains(text)); }
        public static int LogMark() { lock (Log) return Log.Count; }
        public static bool LoggedSince(int mark, string text) { lock (Log) return Log.Skip(mark).Any(l => l != null && l.Contains(text)); }
    }
}
