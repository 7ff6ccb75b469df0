/*
 * Draws a strip of hex slots and a draw button, attached to the game's mecha window, on each IMGUI
 * frame. It draws only while a planet is loaded and that window is active. OnGUI checks InGame,
 * finds the window through FindWindow, turns its RectTransform into an IMGUI rect with ScreenRect,
 * and refreshes scale, theme and styles before laying out the header and cells. The window,
 * canvas, scale, font and styles are static state kept across frames. ReadTheme must run before
 * the first BuildStyles, because styles are built once and keep the font and size seen at that
 * moment.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace TallaDor
{
    // Hex slot panel drawn in IMGUI, anchored to the mecha window's screen rect.
    internal static class MechaPanelBar
    {
        /// <summary>
        /// Cached on the first successful lookup and never cleared, so later calls keep using it.
        /// </summary>
        static Canvas canvas; // parent Canvas: IMGUI height*scaleFactor = real screen px
        /// <summary>
        /// Cached mecha window; FindWindow reuses it until nextFind passes, then looks it up again.
        /// </summary>
        static UIMechaWindow win;
        /// <summary>
        /// Realtime second at which the cached window expires; each lookup sets it two seconds
        /// ahead.
        /// </summary>
        static float nextFind;
        /// <summary>
        /// These two flags make the found-window message and the first OnGUI exception each log
        /// only once.
        /// </summary>
        static bool reported;
        static bool errReported;
        const float BandUnits = 92f; // panel height in UI units
        /// <summary>
        /// Canvas scale factor that multiplies every pixel size; it stays 1 until a canvas with a
        /// factor above 0.01 is found.
        /// </summary>
        static float scale = 1f;
        /// <summary>
        /// Set once ReadTheme has run; the theme is still re-read on later calls while no dynamic
        /// font has been found.
        /// </summary>
        static bool themeTried;
        static Font uiFont;
        /// <summary>
        /// Font size of the window's first dynamic Text, used as the base size in BuildStyles.
        /// </summary>
        static int uiFontSize = 14;
        /// <summary>
        /// Built once by BuildStyles and reused after that; a non-null stBtn marks them as built.
        /// </summary>
        static GUIStyle stLabel, stBtn, stTipName, stTipDesc;
        /// <summary>
        /// Defaults for text, dim and accent colors; ReadTheme may replace these three with window
        /// colors, while the panel, slot and edge colors stay fixed.
        /// </summary>
        static Color colText = new Color(0.87f, 0.90f, 0.94f);
        static Color colDim = new Color(0.58f, 0.63f, 0.70f);
        static Color colAccent = new Color(0.46f, 0.72f, 0.96f);
        static Color colPanel = new Color(0.07f, 0.082f, 0.105f, 0.985f);
        static Color colSlot = new Color(0.048f, 0.057f, 0.074f, 0.92f);
        static Color colEdge = new Color(0.28f, 0.35f, 0.44f, 0.85f);

        /// <summary>
        /// True only when a game is running and not loading, and a local planet factory, the player
        /// mecha and the UI root all exist; any exception while checking counts as not in game.
        /// </summary>
        static bool InGame()
        {
            try
            {
                if (!GameMain.isRunning) return false;
                if (GameMain.isLoading) return false;
                if (GameMain.data == null || GameMain.mainPlayer == null) return false;
                if (GameMain.data.localPlanet == null) return false;
                if (GameMain.data.localPlanet.factory == null) return false;
                if (GameMain.mainPlayer.mecha == null) return false;
                if (UIRoot.instance == null) return false;
                return true;
            }
            catch { return false; }
        }

        // The panel is anchored right beneath the mecha window's rect (or above it
        // when there is no room below) and holds the hex slots and the draw button.
        internal static void OnGUI()
        {
            try
            {
                if (!InGame()) return;
                if (HexState.Drawing) return; // our overlay window owns the GUI this frame
                if (!FindWindow())
                {
                    DrawUI.EnsureTex(); // keep the overlay frame usable anyway
                    return;
                }
                var go = win.gameObject;
                // If the window is hidden or destroyed, nothing is drawn, since the panel follows
                // the window.
                if (go == null || !go.activeInHierarchy) return;

                Rect rect;
                if (!ScreenRect(win, out rect)) return;

                // Order matters: scale feeds the font size in BuildStyles, and ReadTheme's font
                // and colors must be set before styles are first built.
                UpdateScale();
                ReadTheme();
                BuildStyles();
                float k = scale;
                float bandH = BandUnits * k;

                // panel placed beneath the mecha window
                float top = rect.yMax + 4f * k;
                // Example with k = 1.5: bandH is 138 and the panel sits 6 px under the window; if
                // its bottom would pass Screen.height - 2 it flips above, and if top is then under
                // 2 it is pinned to the screen bottom.
                if (top + bandH > Screen.height - 2f) top = rect.y - 4f * k - bandH; // flip above if no room
                if (top < 2f) top = Mathf.Max(2f, Screen.height - 2f - bandH);
                Rect panel = new Rect(rect.x + 2f * k, top, rect.width - 4f * k, bandH);

                DrawUI.Fill(panel, colPanel);
                DrawUI.Outline(panel, new Color(colEdge.r, colEdge.g, colEdge.b, 0.55f), 1);

                float pad = 8f * k;
                float headH = 24f * k;
                Rect head = new Rect(panel.x + pad, panel.y + 6f * k, panel.width - pad * 2f, headH);
                GUI.Label(new Rect(head.x, head.y, 200f * k, headH), "海克斯 " + HexState.Owned.Count + "/" + Effects.Slots(), stLabel);
                bool hasPending = HexState.Pending > 0;
                // The draw button is 200k wide and right-aligned in the header row.
                Rect btn = new Rect(head.xMax - 200f * k, head.y, 200f * k, headH);
                bool overBtn = btn.Contains(Event.current.mousePosition);
                if (hasPending)
                {
                    DrawUI.Fill(btn, overBtn ? new Color(0.20f, 0.27f, 0.35f, 1f) : new Color(0.145f, 0.19f, 0.25f, 1f));
                    DrawUI.Outline(btn, new Color(colAccent.r, colAccent.g, colAccent.b, overBtn ? 0.95f : 0.6f), 1);
                }
                else
                {
                    DrawUI.Fill(btn, new Color(0.10f, 0.11f, 0.13f, 0.9f));
                    DrawUI.Outline(btn, new Color(colEdge.r, colEdge.g, colEdge.b, 0.45f), 1);
                }
                string pendStr = hasPending ? "海克斯抽奖 · 剩 " + HexState.Pending + " 次" : "海克斯抽奖 · 剩 0 次";
                GUI.Label(btn, pendStr, stBtn);
                // An invisible button over the painted box takes the click; it exists whether or
                // not draws are pending, so a click opens the draw window even at zero.
                if (GUI.Button(btn, "", GUIStyle.none)) DrawUI.Open();

                // slot boxes; wraps onto further rows when a row can't hold them.
                int n = Effects.Slots();
                float size = Mathf.Round(44f * k);
                float gap = Mathf.Round(6f * k);
                float avail = Mathf.Max(size, panel.width - pad);
                // A row of n cells needs n*size + (n-1)*gap, hence (avail+gap)/(size+gap). Example
                // at k = 1.5 with a 500-wide panel: size 66, gap 9, avail 488, perRow = 497/75 =
                // 6, so 8 slots need 2 rows.
                int perRow = Mathf.Max(1, (int)((avail + gap) / (size + gap)));
                // The first row sits along the panel bottom; the panel height is fixed, so any
                // further rows lie outside it.
                float rowY = panel.yMax - 6f * k - size;
                float mark = Mathf.Max(2f, Mathf.Round(2f * k));
                float rowPitch = size + gap;
                int rows = (n + perRow - 1) / perRow;
                // Further rows stack at increasing y when all of them fit above the screen bottom
                // with 4 px to spare; otherwise they stack at decreasing y, above the first row.
                bool upward = rows > 1 && rowY + (rows - 1) * rowPitch + size <= Screen.height - 4f;
                string tipId = null;
                Rect tipAt = default(Rect);
                for (int i = 0; i < n; i++)
                {
                    int row = i / perRow;
                    int col = i % perRow;
                    int rowCount = Mathf.Min(perRow, n - row * perRow);
                    float rowW = rowCount * size + (rowCount - 1) * gap;
                    // Each row, including a shorter last row, is centered within the panel.
                    float startX = panel.x + (panel.width - rowW) * 0.5f;
                    Rect cell = new Rect(startX + col * (size + gap), rowY + (upward ? 1f : -1f) * row * rowPitch, size, size);
                    // Slots past the owned count get a null id; a null def draws as an empty
                    // outlined slot.
                    string id = i < HexState.Owned.Count ? HexState.Owned[i] : null;
                    HexDef def = Catalog.Get(id);
                    DrawUI.Fill(cell, colSlot);
                    if (def == null)
                    {
                        DrawUI.Outline(cell, new Color(colEdge.r, colEdge.g, colEdge.b, 0.35f), 1);
                    }
                    else
                    {
                        Color rar = DrawUI.RarityColor[(int)def.R];
                        DrawUI.Outline(cell, new Color(rar.r * 0.72f, rar.g * 0.72f, rar.b * 0.72f, 0.85f), 1);
                        // Rarity bar along the cell bottom, mark pixels tall.
                        DrawUI.Fill(new Rect(cell.x + 1, cell.yMax - 1 - mark, cell.width - 2, mark), new Color(rar.r, rar.g, rar.b, 0.85f));
                        Texture2D icon = IconStore.Get(def.Id);
                        if (icon != null)
                        {
                            float pad5 = Mathf.Round(5f * k);
                            GUI.DrawTexture(new Rect(cell.x + pad5, cell.y + pad5, size - pad5 * 2, size - pad5 * 2), icon, ScaleMode.ScaleToFit);
                        }
                        // Only the hovered cell is remembered; the tooltip is drawn after the loop
                        // so later cells can't paint over it.
                        if (cell.Contains(Event.current.mousePosition)) { tipId = def.Id; tipAt = cell; }
                        if (def.Id == "kill_buff")
                        {
                            double remain = Effects.KillBuffRemain();
                            if (remain > 0)
                            {
                                // Share of the cooldown left, capped at 1. Example: 3.2 s left of
                                // 10 gives frac 0.32, a dark band rising 0.32 of the cell from the
                                // bottom, and the label reads 4 because the seconds round up.
                                float frac = (float)Math.Min(1.0, remain / Effects.KillBuffCooldownTotal());
                                DrawUI.Fill(cell, new Color(0.02f, 0.02f, 0.03f, 0.55f));
                                float clock = (size - 2f) * frac;
                                DrawUI.Fill(new Rect(cell.x + 1, cell.yMax - 1 - clock, cell.width - 2, clock), new Color(0.05f, 0.05f, 0.07f, 0.72f));
                                int sec = (int)Math.Ceiling(remain);
                                GUI.Label(new Rect(cell.x, cell.y + size * 0.5f - 9f * k, cell.width, 18 * k), sec.ToString(), stBtn);
                            }
                            else if (Effects.KillBuffActive())
                            {
                                // With no cooldown left and the buff active, a 2 px gold outline
                                // marks the cell.
                                DrawUI.Outline(cell, new Color(1f, 0.85f, 0.35f, 1f), 2);
                            }
                        }
                    }
                }
                if (tipId != null) DrawTip(tipAt, tipId, k);
            }
            catch (Exception e)
            {
                // Only the first exception is logged; later ones are swallowed so a failing frame
                // doesn't flood the log.
                if (!errReported) { errReported = true; Plugin.Log.LogWarning("mecha bar: " + e.Message); }
            }
        }

        // floating tooltip above the hovered cell, rarity-colored
        static void DrawTip(Rect anchor, string id, float k)
        {
            // Tooltip height is the name row, plus the description (at least 56k or its wrapped
            // height at width w - 18k), plus an optional progress block, plus 12k padding.
            HexDef d = Catalog.Get(id);
            if (d == null) return;
            Color rc = DrawUI.RarityColor[(int)d.R];
            float w = 258f * k;
            float nameH = 22f * k;
            float bodyH = Mathf.Max(56f * k, stTipDesc.CalcHeight(new GUIContent(d.Desc), w - 18f * k));
            string progress = Effects.ProgressText(id);
            // The progress section takes space only when ProgressText returns non-empty text, and
            // then at least 34k.
            float progH = string.IsNullOrEmpty(progress) ? 0f : Mathf.Max(34f * k, stTipDesc.CalcHeight(new GUIContent(progress), w - 18f * k));
            float h = nameH + bodyH + progH + 12f * k;
            // Centered on the cell and clamped to a 4 px screen margin. Example at k = 1: w is
            // 258, so a cell centered at x 100 gives -29, which is clamped to 4.
            float x = Mathf.Clamp(anchor.center.x - w * 0.5f, 4f, Mathf.Max(4f, Screen.width - w - 4f));
            float y = anchor.y - h - 4f * k;
            // Placed 4k above the cell, moved below it if it would leave the top edge, then pulled
            // up if it would cross the bottom.
            if (y < 4f) y = anchor.yMax + 4f * k;
            if (y + h > Screen.height - 4f) y = Screen.height - 4f - h;
            Rect box = new Rect(x, y, w, h);
            DrawUI.Fill(box, colPanel);
            DrawUI.Outline(box, new Color(rc.r, rc.g, rc.b, 0.55f), 1);
            // Rarity-colored stripe down the left edge.
            DrawUI.Fill(new Rect(box.x + 1, box.y + 1, Mathf.Max(2f, Mathf.Round(2f * k)), box.height - 2), new Color(rc.r, rc.g, rc.b, 0.80f));
            // contentColor tints each label in turn; the saved value is restored at the end so
            // other IMGUI drawing is unaffected.
            Color old = GUI.contentColor;
            GUI.contentColor = rc;
            GUI.Label(new Rect(box.x + 10f * k, box.y + 4f * k, w - 14f * k, nameH), d.Name, stTipName);
            GUI.contentColor = new Color(0.93f, 0.96f, 1f, 1f);
            GUI.Label(new Rect(box.x + 10f * k, box.y + nameH + 4f * k, w - 18f * k, bodyH), d.Desc, stTipDesc);
            if (progH > 0f)
            {
                GUI.contentColor = new Color(1f, 0.84f, 0.38f, 1f);
                GUI.Label(new Rect(box.x + 10f * k, box.y + nameH + bodyH + 4f * k, w - 18f * k, progH), progress, stTipDesc);
            }
            GUI.contentColor = old;
        }

        // small floating draw button, bottom-right
        static void DrawFab()
        {
            // Fixed-pixel button 24 px from the bottom-right corner, not scaled by k, drawn only
            // while draws are pending; errors are ignored.
            try
            {
                if (!(HexState.Pending > 0)) return;
                BuildStyles();
                float w = 210f, h = 32f;
                float x = Screen.width - w - 24f, y = Screen.height - h - 24f;
                Rect r = new Rect(x, y, w, h);
                bool over = r.Contains(Event.current.mousePosition);
                DrawUI.Fill(r, new Color(0.09f, 0.11f, 0.15f, 0.95f));
                DrawUI.Outline(r, new Color(colAccent.r, colAccent.g, colAccent.b, over ? 0.95f : 0.65f), 1);
                GUI.Label(r, "海克斯抽奖 · 剩 " + HexState.Pending + " 次", stBtn);
                if (GUI.Button(r, "", GUIStyle.none)) DrawUI.Open();
            }
            catch { }
        }

        /// <summary>
        /// Returns the cached window until two realtime seconds pass. Then it clears the cache,
        /// tries the mecha window from the game UI root, and falls back to a scene-wide search.
        /// Every lookup, even a failed one, pushes the next attempt two seconds out.
        /// </summary>
        static bool FindWindow()
        {
            if (win != null && Time.realtimeSinceStartup < nextFind) return true;
            nextFind = Time.realtimeSinceStartup + 2f;
            win = null;
            try
            {
                if (UIRoot.instance != null && UIRoot.instance.uiGame != null)
                    win = UIRoot.instance.uiGame.mechaWindow;
            }
            catch { }
            if (win == null) win = UnityEngine.Object.FindObjectOfType<UIMechaWindow>();
            if (win != null && !reported)
            {
                reported = true;
                Plugin.Log.LogInfo("mecha window found: " + win.name);
            }
            return win != null;
        }

        /// <summary>
        /// Finds the window's parent Canvas once and copies its scaleFactor into scale; a factor of
        /// 0.01 or less, or an exception, leaves the previous scale.
        /// </summary>
        static void UpdateScale()
        {
            try
            {
                if (canvas == null)
                {
                    RectTransform rt = GetRect(win);
                    if (rt != null) canvas = rt.GetComponentInParent<Canvas>();
                }
                if (canvas != null && canvas.scaleFactor > 0.01f) scale = canvas.scaleFactor;
            }
            catch { }
        }

        /// <summary>
        /// Takes the font and size from the first Text under the window, inactive ones included,
        /// whose font is dynamic; sizes of 6 or less keep the default 14. It then reads three named
        /// colors by reflection. It returns early only after a font was found, so without one it
        /// runs and logs on every call.
        /// </summary>
        static void ReadTheme()
        {
            if (themeTried && uiFont != null) return;
            themeTried = true;
            try
            {
                Text[] ts = win.GetComponentsInChildren<Text>(true);
                for (int i = 0; i != ts.Length; i++)
                {
                    var t = ts[i];
                    if (t == null || t.font == null || !t.font.dynamic) continue;
                    uiFont = t.font;
                    if (t.fontSize > 6) uiFontSize = t.fontSize;
                    break;
                }
            }
            catch { }
            colText = RefColor(win, "normalTextColor0", colText);
            colDim = RefColor(win, "grayTextColor", colDim);
            colAccent = RefColor(win, "blue1TextColor", colAccent);
            Plugin.Log.LogInfo("hex bar theme: font=" + (uiFont != null ? uiFont.name : "none")
                + " size=" + uiFontSize + " scale=" + scale.ToString("0.##"));
        }

        /// <summary>
        /// Builds the four label styles once; without a theme font it asks the OS for a fallback.
        /// Example: base 14 at scale 1.5 gives 21 px and 20 px small; base 12 at scale 0.8 gives
        /// 9.6, rounded to 10, clamped to 11, with small text at 10.
        /// </summary>
        static void BuildStyles()
        {
            if (stBtn != null) return;
            Font f = uiFont;
            if (f == null)
            {
                try { f = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei", "SimHei", "Arial" }, 14); }
                catch { }
            }
            int px = Mathf.Clamp(Mathf.RoundToInt(uiFontSize * Mathf.Max(0.75f, scale)), 11, 34);
            int small = Mathf.Max(10, px - 1);
            stLabel = new GUIStyle(GUI.skin.label) { font = f, fontSize = px, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            stLabel.normal.textColor = colText;
            stBtn = new GUIStyle(GUI.skin.label) { font = f, fontSize = small, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            stBtn.normal.textColor = colText;
            stTipName = new GUIStyle(GUI.skin.label) { font = f, fontSize = px, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            stTipName.normal.textColor = Color.white;
            stTipDesc = new GUIStyle(GUI.skin.label) { font = f, fontSize = small, alignment = TextAnchor.UpperLeft, wordWrap = true };
            stTipDesc.normal.textColor = Color.white;
        }

        /// <summary>
        /// Reads a Color field of UIMechaWindow from o by reflection, public or not. A near-black
        /// value (channel sum of 0.05 or less), a missing field, a wrong type or an error returns
        /// fallback; an accepted color gets alpha 1.
        /// </summary>
        static Color RefColor(object o, string field, Color fallback)
        {
            try
            {
                FieldInfo fi = typeof(UIMechaWindow).GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fi != null && fi.FieldType == typeof(Color))
                {
                    Color c = (Color)fi.GetValue(o);
                    if (c.r + c.g + c.b > 0.05f) { c.a = 1f; return c; }
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Prefers the window's rectTrans field; if that field exists its value is returned even
        /// when null, and GetComponent is used only when the field is missing or reading it throws.
        /// </summary>
        static RectTransform GetRect(UIMechaWindow w)
        {
            try
            {
                FieldInfo fi = typeof(UIMechaWindow).GetField("rectTrans", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fi != null) return fi.GetValue(w) as RectTransform;
            }
            catch { }
            return w.GetComponent<RectTransform>();
        }

        /// <summary>
        /// World corners 0 and 2 are bottom-left and top-right; on overlay canvases they are
        /// already screen pixels, otherwise the canvas camera projects them. Screen y grows upward
        /// and IMGUI y grows downward, so the top is Screen.height - b.y: on a 1080 screen, corners
        /// at y 200 and 700 give y 380 and height 500. NaN or a non-positive width returns false.
        /// </summary>
        static bool ScreenRect(UIMechaWindow w, out Rect r)
        {
            r = default(Rect);
            RectTransform rt = GetRect(w);
            if (rt == null) return false;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            Vector3 a = corners[0];
            Vector3 b = corners[2];
            Canvas c = rt.GetComponentInParent<Canvas>();
            if (c != null && c.renderMode != RenderMode.ScreenSpaceOverlay && c.worldCamera != null)
            {
                a = c.worldCamera.WorldToScreenPoint(a);
                b = c.worldCamera.WorldToScreenPoint(b);
            }
            if (float.IsNaN(a.x) || float.IsNaN(b.x) || b.x <= a.x) return false;
            r = new Rect(a.x, Screen.height - b.y, b.x - a.x, b.y - a.y);
            return true;
        }
    }
}
