/*
 * Draws a centered panel that offers three hex options and handles picking one, paying for rerolls
 * and deleting an owned hex, all through shared HexState fields. Open toggles the panel, and Begin
 * rolls new options only when NeedRoll is set, so closing and reopening shows the same three.
 * While HexState.Drawing is true, OnGUI draws the header, three Card calls, the button row and, if
 * CancelMode is on, DeleteList. Clicks route to Pick, Refresh and ToggleDelete, which change
 * HexState and save it. Every colored shape is one white texture tinted by GUI.color, layered
 * through Fill, FillGrad and Outline.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TallaDor {
  internal static class DrawUI {
    /// <summary>
    /// Built once by Init; box doubles as the already-built flag.
    /// </summary>
    static GUIStyle box, title, subtitle, name, desc, btn, smallBox, rarityLbl, statusBig;
    static Font font;
    static Texture2D panelTex, cardTex;
    /// <summary>
    /// Shared by PickRandom for both the rarity roll and the card roll.
    /// </summary>
    static readonly System.Random rng = new System.Random();

    // 稀有度配色:白银/黄金/棱彩
    internal static readonly Color[] RarityColor = {
      new Color(0.78f,0.82f,0.88f), new Color(1f,0.78f,0.25f), new Color(0.8f,0.55f,1f)
    };

    /// <summary>
    /// Builds the styles lazily on first call. It reads GUI.skin, which Unity only allows during
    /// OnGUI, so it must be reached from GUI code. The box check means the rest runs only on that
    /// first call.
    /// </summary>
    static void Init() {
      if (box != null) return;
      // The name array gives OS font fallbacks so the Chinese labels can render.
      font = Font.CreateDynamicFontFromOSFont(
          new[] {"Microsoft YaHei", "SimHei", "Arial"}, 16);
      box = new GUIStyle(GUI.skin.box) { font = font, fontSize = 16, wordWrap = true };
      title = new GUIStyle(GUI.skin.label) { font = font, fontSize = 30,
          fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
      subtitle = new GUIStyle(GUI.skin.label) { font = font, fontSize = 16, alignment = TextAnchor.MiddleCenter };
      name = new GUIStyle(GUI.skin.label) { font = font, fontSize = 23,
          fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
      desc = new GUIStyle(GUI.skin.label) { font = font, fontSize = 16, wordWrap = true,
          alignment = TextAnchor.UpperCenter };
      btn = new GUIStyle(GUI.skin.button) { font = font, fontSize = 17, fontStyle = FontStyle.Bold };
      smallBox = new GUIStyle(GUI.skin.box) { font = font, fontSize = 14, alignment = TextAnchor.MiddleCenter };
      rarityLbl = new GUIStyle(GUI.skin.label) { font = font, fontSize = 16,
          fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
      statusBig = new GUIStyle(GUI.skin.label) { font = font, fontSize = 18,
          fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
      // control text is light; desc stays light blue (same tone as info labels)
      var light = new Color(0.94f, 0.96f, 1f, 1f);
      var soft = new Color(0.9f, 0.94f, 1f, 1f);
      box.normal.textColor = soft;
      box.hover.textColor = soft;
      box.active.textColor = soft;
      title.normal.textColor = Color.white;
      subtitle.normal.textColor = new Color(0.72f, 0.82f, 0.96f, 1f);
      name.normal.textColor = light;
      desc.normal.textColor = soft;
      btn.normal.textColor = light;
      btn.hover.textColor = Color.white;
      btn.active.textColor = Color.white;
      smallBox.normal.textColor = light;
      rarityLbl.normal.textColor = light;
      statusBig.normal.textColor = light;
      // Both textures are Unity's built-in white texture, so all color comes from GUI.color at
      // draw time.
      panelTex = Texture2D.whiteTexture;
      cardTex = Texture2D.whiteTexture;
    }

    internal static void InitStyles() { Init(); }
    internal static GUIStyle Small() { Init(); return smallBox; }

    internal static void OnGUI() {
      if (!HexState.Drawing) return;
      // If the game stops running while the panel is open, the open flag is cleared and saved
      // instead of drawing.
      if (!GameMain.isRunning) { HexState.Drawing = false; HexState.Save(); return; }
      Init();

      float W = 1250, H = 700;
      // Centers a fixed 1250×700 panel using integer division; on a 1920×1080 screen the top-left
      // lands at (335, 190).
      Rect panel = new Rect((Screen.width - (int)W) / 2, (Screen.height - (int)H) / 2, W, H);
      Fill(panel, new Color(0.030f, 0.040f, 0.070f, 0.97f));
      Outline(panel, new Color(0.42f, 0.66f, 1f, 0.95f), 2);
      Fill(new Rect(panel.x, panel.y, W, 4f), new Color(0.42f, 0.66f, 1f, 1f)); // 上边青色高光

      // 标题栏渐变
      var hdr = new Rect(panel.x, panel.y + 6, W, 78f);
      FillGrad(hdr, new Color(0.10f, 0.16f, 0.30f, 0.95f), new Color(0.05f, 0.07f, 0.12f, 0.95f));
      GUI.Label(new Rect(panel.x, panel.y + 12, W, 40f), "海克斯 · 3 选 1", title);
      GUI.Label(new Rect(panel.x, panel.y + 54, W, 26f), "每 10 级机甲核心获得一次抽取", subtitle);
      if (GUI.Button(new Rect(panel.x + W - 52, panel.y + 12, 38f, 34f), "X", btn)) Close();

      // Three 372-wide cards with 20-pixel gaps start 40 in, at x0, x0+392 and x0+784, and end at
      // 1196 within the 1250 width.
      float cy = panel.y + 104f, ch = 440f, cw = 372f, gap = 20f;
      float x0 = panel.x + 40f;
      // Options must already hold three entries; Roll always allocates a length-3 array.
      for (int i = 0; i < 3; i++) Card(x0 + i * (cw + gap), cy, cw, ch, HexState.Options[i], i);

      float by = panel.y + 566f;
      // Recomputed every frame, so the label follows RefreshCount and any RefreshFree effect as
      // they change.
      int cost = RefreshCost();
      string rl = cost <= 0 ? "刷新（免费）" : $"刷新（{cost} 宇宙矩阵）";
      GradientButton(new Rect(panel.x + 40f, by, 300f, 46f), rl,
                     new Color(0.16f, 0.42f, 0.70f), Refresh);
      string dl = HexState.DeleteUsed ? "本次抽奖已删除过" : "删除一个已有的海克斯（每次抽奖限一次）";
      Color dc = HexState.DeleteUsed ? new Color(0.25f, 0.25f, 0.28f) : new Color(0.52f, 0.22f, 0.24f);
      GradientButton(new Rect(panel.x + 356f, by, 420f, 46f), dl, dc, ToggleDelete);
      var pend = new Rect(panel.x + 820f, by, 190f, 46f);
      Fill(pend, new Color(0.10f, 0.14f, 0.22f, 0.95f));
      Outline(pend, new Color(0.42f, 0.66f, 1f, 0.6f));
      GUI.Label(pend, $"待抽 {HexState.Pending} 次", statusBig);
      var ownedRect = new Rect(panel.x + 1024f, by, 186f, 46f);
      Fill(ownedRect, new Color(0.10f, 0.14f, 0.22f, 0.95f));
      Outline(ownedRect, new Color(0.80f, 0.65f, 0.30f, 0.7f));
      GUI.Label(ownedRect, $"已拥有 {HexState.Owned.Count}/{Effects.Slots()}", statusBig);
      GUI.Label(new Rect(panel.x + 40f, by + 56f, W - 82f, 40f), "当前：" + OwnedText(), desc);

      // Drawn last so the delete list sits over the right-hand card area.
      if (CancelMode) DeleteList(panel);
    }

    static void Card(float x, float y, float w, float h, string id, int idx) {
      HexDef def = Catalog.Get(id);
      // The rarity enum is used directly as an index, so its values 0–2 must line up with the
      // three RarityColor entries.
      Color rc = def != null ? RarityColor[(int)def.R] : new Color(0.35f, 0.35f, 0.35f);
      var r = new Rect(x, y, w, h);
      bool hover = r.Contains(Event.current.mousePosition);
      Fill(r, hover ? new Color(0.11f, 0.13f, 0.19f, 1f) : new Color(0.08f, 0.09f, 0.14f, 1f)); // 卡片底
      Outline(r, rc, hover ? 3 : 2);
      FillGrad(new Rect(r.x + 2, r.y + 2, r.width - 4, 6f),
               new Color(rc.r, rc.g, rc.b, 0.95f), new Color(rc.r, rc.g, rc.b, 0.15f)); // 顶部稀有度色条

      // A missing catalog entry gets a grey border and the placeholder text, with no select
      // button.
      if (def == null) { GUI.Label(r, "空", name); return; }
      var icon = IconStore.Get(def.Id);
      if (icon != null) GUI.DrawTexture(new Rect(x + (w - 160f) / 2f, y + 26f, 160f, 160f),
                                        icon, ScaleMode.ScaleToFit);
      var rb = new Rect(x + 26f, y + 200f, w - 52f, 32f);
      Fill(rb, new Color(rc.r, rc.g, rc.b, 0.22f));
      GUI.Label(rb, RarityName(def.R), rarityLbl);
      GUI.Label(new Rect(x + 10f, y + 240f, w - 20f, 34f), def.Name, name);
      // 描述自动缩小字号以完整显示（恢复原说明区高度，不挤占按钮）
      int fs = 16;
      // Lowers the font one step at a time from 16, but never below 10, until the text fits in 86
      // pixels at width w−52. A 372-wide card measures it at 320.
      while (fs > 10 && desc.CalcHeight(new GUIContent(def.Desc), w - 52f) > 86f) {
        fs--;
        desc.fontSize = fs;
      }
      GUI.Label(new Rect(x + 26f, y + 284f, w - 52f, 90f), def.Desc, desc);
      // desc is shared by every card and the owned-list label, so the size must be restored or
      // later draws would use the shrunken size.
      desc.fontSize = 16;
      // Passes the slot index; Pick reads the id back from HexState.Options.
      if (GUI.Button(new Rect(x + 60f, y + h - 62f, w - 120f, 44f), "选择", btn)) Pick(idx);
    }

    /// <summary>
    /// Shows one button per owned hex, 38 pixels apart. A click removes that hex, clears its flags,
    /// closes the list, saves and re-runs effects.
    /// </summary>
    static void DeleteList(Rect r) {
      var d = new Rect(r.x + 820f, r.y + 104f, 390f, 440f);
      Fill(d, new Color(0.06f, 0.07f, 0.11f, 0.98f));
      Outline(d, new Color(0.85f, 0.35f, 0.35f, 0.95f), 2);
      GUI.Label(new Rect(d.x, d.y + 8f, d.width, 26f), "选择要删除的海克斯", rarityLbl);
      for (int i = 0; i < HexState.Owned.Count; i++) {
        var def = Catalog.Get(HexState.Owned[i]);
        var row = new Rect(d.x + 12f, d.y + 44f + i * 38, d.width - 24, 34);
        string nm = def != null ? def.Name : HexState.Owned[i];
        if (GUI.Button(row, $"{i + 1}. {nm}", btn)) {
          string removed = HexState.Owned[i];
          HexState.Owned.RemoveAt(i);
          Effects.PruneOrphanFlags(removed);
          // When the per-draw delete is already spent, this removal is counted in delFree, which
          // ToggleDelete compares with the FreeDelete total.
          if (HexState.DeleteUsed) HexState.Bases["delFree"] = (HexState.Bases.ContainsKey("delFree") ? HexState.Bases["delFree"] : 0) + 1;
          HexState.DeleteUsed = true;
          CancelMode = false;
          HexState.Save();
          Effects.Tick();
          Plugin.Log.LogInfo("deleted a hex, owned=" + HexState.Owned.Count);
          // Returns straight after RemoveAt because Owned has shifted, so the rest of the loop
          // would index the changed list.
          return;
        }
      }
    }

    // 基础填充：GUI.color 着色整张白纹理
    internal static void Fill(Rect r, Color c) {
      // Tints the white texture, then restores GUI.color so later drawing is not tinted.
      EnsureTex();
      var old = GUI.color;
      GUI.color = c;
      GUI.DrawTexture(r, panelTex);
      GUI.color = old;
    }
    // 兜底：纹理丢失时重新取 Unity 自带白纹理
    internal static void EnsureTex() {
      if (panelTex == null) panelTex = Texture2D.whiteTexture;
      if (cardTex == null) cardTex = Texture2D.whiteTexture;
    }

    // 线性渐变填充（逐行插值，简单可靠）
    internal static void FillGrad(Rect r, Color top, Color bottom) {
      // Uses one band for about every 4 pixels, with at least 2. A 78-pixel header gives 19 bands
      // with tt = 0, 1/18, …, 1, so the first band is exactly top and the last exactly bottom.
      int steps = Math.Max(2, (int)(r.height / 4f));
      for (int i = 0; i < steps; i++) {
        float tt = (float)i / (steps - 1);
        var c = new Color(top.r + (bottom.r - top.r) * tt,
                          top.g + (bottom.g - top.g) * tt,
                          top.b + (bottom.b - top.b) * tt,
                          top.a + (bottom.a - top.a) * tt);
        // Each band is 1 pixel taller than its share so neighbors overlap and fractional heights
        // leave no gaps.
        Fill(new Rect(r.x, r.y + r.height * i / steps, r.width, r.height / steps + 1f), c);
      }
    }

    // 描边框
    internal static void Outline(Rect r, Color c) { Outline(r, c, 1); }
    /// <summary>
    /// All four edges are drawn inside r, w pixels thick, so the outline never grows the rect.
    /// </summary>
    internal static void Outline(Rect r, Color c, int w) {
      Fill(new Rect(r.x, r.y, r.width, w), c);                 // top
      Fill(new Rect(r.x, r.yMax - w, r.width, w), c);          // bottom
      Fill(new Rect(r.x, r.y, w, r.height), c);                // left
      Fill(new Rect(r.xMax - w, r.y, w, r.height), c);         // right
    }

    // 渐变按钮 + 全局 btn 样式
    static void GradientButton(Rect r, string label, Color tint, Action onClick) {
      // The top is 1.25× brighter than tint with alpha 0.95, and the gradient fades down to tint
      // itself.
      var top = new Color(tint.r * 1.25f, tint.g * 1.25f, tint.b * 1.25f, 0.95f);
      FillGrad(r, top, tint);
      Outline(r, new Color(1f, 1f, 1f, 0.35f));
      // 文字覆盖层：空底 + 透明态样式，只画文字（避免按钮自带背景叠色发灰）
      if (GUI.Button(r, "", GUIStyle.none)) onClick();
      GUI.Label(r, label, btn);
    }

    internal static string OwnedText() {
      // Shows "-" when nothing is owned, and otherwise uses the raw id for any hex the catalog
      // lacks.
      if (HexState.Owned.Count == 0) return "-";
      var names = new List<string>();
      foreach (var id in HexState.Owned) {
        var d = Catalog.Get(id);
        names.Add(d != null ? d.Name : id);
      }
      return string.Join(" / ", names.ToArray());
    }

    /// <summary>
    /// True while the delete list is shown; Begin, Close, Pick and a completed delete all reset it.
    /// </summary>
    internal static bool CancelMode;

    internal static string RarityName(Rarity r) {
      if (r == Rarity.Silver) return "白银";
      if (r == Rarity.Gold) return "黄金";
      // Any rarity other than Silver or Gold gets the prismatic name.
      return "棱彩";
    }

    // 刷新消耗：不足 3 次免费；之后 50×2^(n-3)，上限 10000（每次进入动态复算，无存档不一致）
    internal static int RefreshCost() {
      // Any active RefreshFree effect makes every refresh free whatever the count. Otherwise n=3
      // gives 50, n=5 doubles twice to 200, and n=11 stops doubling at 12800, which Min caps to
      // 10000.
      if (Effects.Sum(HexKind.RefreshFree) > 0) return 0;
      int n = HexState.RefreshCount;
      if (n < 3) return 0;
      int c = 50;
      for (int i = 3; i < n && c < 10000; i++) c *= 2;
      return Math.Min(c, 10000);
    }

    // 入口：重置删除状态，按需刷新候选
    internal static void Begin() {
      // Rolls only when NeedRoll is set, which Pick sets, so an interrupted draw keeps its
      // options.
      HexState.Drawing = true;
      CancelMode = false;
      if (HexState.NeedRoll) Roll();
      HexState.Save();
    }
    internal static void Open() {
      // Works as a toggle: calling it while open closes the panel. It does nothing when no draws
      // are pending.
      if (HexState.Drawing) { Close(); return; }
      if (HexState.Pending <= 0) {
        Plugin.Log.LogInfo("draw clicked but pending=0");
        return;
      }
      Begin();
    }
    internal static void Close() {
      // 关闭 UI 不作废候选：重开还是同一组。
      HexState.Drawing = false;
      CancelMode = false;
      HexState.Save();
    }
    static void ToggleDelete() {
      // 已删除过时，改用"自由删除"次数，用尽则不再允许
      if (HexState.DeleteUsed) {
        int fd = (int)Effects.Sum(HexKind.FreeDelete);
        int used = HexState.Bases.ContainsKey("delFree") ? (int)HexState.Bases["delFree"] : 0;
        if (fd <= 0 || used >= fd) return;
        if (HexState.Owned.Count <= 0) { Plugin.Log.LogInfo("delete clicked but no hex owned"); return; }
        CancelMode = !CancelMode;
        return;
      }
      if (HexState.Owned.Count <= 0) {
        Plugin.Log.LogInfo("delete clicked but no hex owned");
        return;
      }
      CancelMode = !CancelMode;
    }

    // 抽取：重随三个候选，并重置删除状态
    static void Roll() {
      // Fills the slots in order so PickRandom can exclude ids already placed in earlier slots. It
      // also resets the delete allowance for the new options.
      HexState.Options = new string[3];
      for (int i = 0; i < 3; i++) HexState.Options[i] = PickRandom(i);
      HexState.NeedRoll = false;
      HexState.DeleteUsed = false;
      HexState.Bases["delFree"] = 0;
    }

    static double Weight(Rarity r) {
      // Gives silver 70, gold 25 and anything else 5 as relative weights.
      return r == Rarity.Silver ? 70.0 : (r == Rarity.Gold ? 25.0 : 5.0);
    }

    // 随机抽取：跳过已有/已永久；无候选时改从全部海克斯中抽；不抽重复选项；Goliath 受 MMS 开关
    // Weighted draw: owned filtered, once hexes filtered, then repeats within this roll removed,
    // and one rarity is picked before choosing a card.
    static string PickRandom(int slot) {
      // Skips owned ids, ids in OnceDone and ids already in an earlier slot. If nothing is left,
      // it falls back to the whole catalog, owned entries included.
      var pool = new List<HexDef>();
      foreach (var def in Catalog.All) {
        if (HexState.Owned.Contains(def.Id)) continue;
        if (HexState.OnceDone.Contains(def.Id)) continue;
        bool dup = false;
        for (int j = 0; j < slot; j++) if (HexState.Options[j] == def.Id) dup = true;
        if (dup) continue;
        if (def.Id == "goliath" && !Compat.Mms) continue;
        pool.Add(def);
      }
      if (pool.Count == 0) {
        foreach (var def in Catalog.All) {
          pool.Add(def);
        }
      }
      var w = new double[3];
      for (int i = 0; i < 3; i++)
        foreach (var def in pool) if ((int)def.R == i) { w[i] = Weight((Rarity)i); break; }
      double total = w[0] + w[1] + w[2];
      if (total <= 0) return pool[0].Id;
      double t = rng.NextDouble() * total;
      // Defaults to the last rarity in case rounding leaves t unmatched after the loop.
      int chosen = 2;
      for (int i = 0; i < 3; i++) { if (t < w[i]) { chosen = i; break; } t -= w[i]; }
      // 在选定稀有度里随机，且 80% 概率屏蔽 Goliath
      var bucket = new List<HexDef>();
      foreach (var def in pool) if ((int)def.R == chosen) bucket.Add(def);
      if (bucket.Count == 0) return pool[0].Id;
      int gi = bucket.FindIndex(x => x.Id == "goliath");
      // Drops goliath with 0.8 probability, and only when another card of that rarity remains.
      if (gi >= 0 && bucket.Count > 1 && rng.NextDouble() < 0.8) bucket.RemoveAt(gi);
      return bucket[rng.Next(bucket.Count)].Id;
    }

    // 候选选择
    static void Pick(int i) {
      string id = HexState.Options[i];
      if (string.IsNullOrEmpty(id)) return;
      // With all slots full, nothing is consumed: the delete list opens and DeleteUsed is cleared
      // so one delete is allowed.
      if (HexState.Owned.Count >= Effects.Slots()) {
        Plugin.Log.LogInfo("slots full, delete one first");
        HexState.DeleteUsed = false;
        CancelMode = true;
        return;
      }
      HexState.Owned.Add(id);
      // Sets NeedRoll so the next Begin draws fresh options. Then one pending draw is consumed and
      // the panel closes.
      HexState.NeedRoll = true;
      Effects.OnAcquire(id);
      HexState.Pending--;
      HexState.Drawing = false;
      CancelMode = false;
      // Resets the refresh count, so the next draw's first three refreshes are free again.
      HexState.RefreshCount = 0;
      HexState.DeleteUsed = false; // 正常抽完结算：未用完的删除次数清零(不携带至下一次)
      Effects.Tick();
      HexState.Save();
      Plugin.Log.LogInfo("picked " + id + ", owned=" + HexState.Owned.Count);
    }
    static void Refresh() {
      // Free refreshes reroll straight away. Paid ones first find the item, check the stock and
      // take the cost, and any failure returns before RefreshCount rises, so the price stays the
      // same.
      int cost = RefreshCost();
      if (cost <= 0) { // 免费刷新效果，或前 3 次：免费
        HexState.RefreshCount++;
        Roll();
        HexState.Save();
        return;
      }
      // 刷新只重随3选一的候选内容（不买新选择权、不加 Pending，结算仍是"一次抽取限一选一"）。
      try {
        int itemId = ItemId("宇宙矩阵");
        if (itemId <= 0) { Plugin.Log.LogWarning("universe matrix item not found"); return; }
        var pkg = GameMain.mainPlayer.package;
        int have = pkg.GetItemCount(itemId);
        if (have < cost) {
          Plugin.Log.LogWarning($"not enough universe matrix: {have}/{cost}");
          return; // 材料不足：不刷新（且不消耗刷新计数）
        }
        int inc = 0;
        pkg.TakeItem(itemId, cost, ref inc);
      } catch (Exception e) {
        Plugin.Log.LogWarning("refresh: " + e.Message);
        return; // 取扣失败：不刷新
      }
      HexState.RefreshCount++;
      Roll();
      HexState.Save();
    }

    // 按名称查物品 ID（优先中文名匹配官方物品名）
    static int ItemId(string name) {
      // Scans for an exact name, then for the English name from Effects. It returns 0 when neither
      // matches or the lookup throws.
      try {
        var all = LDB.items.dataArray;
        foreach (var p in all) if (p != null && p.name == name) return p.ID;
        // 英文版游戏用英文名，按常用英文物品名兜底匹配
        string en = Effects.EnglishName(name);
        if (en != null) foreach (var p in all) if (p != null && p.name == en) return p.ID;
      } catch (Exception) { }
      return 0;
    }
  }
}
