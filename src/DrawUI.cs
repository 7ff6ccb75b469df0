/*
 * Draws a full-screen IMGUI overlay on a fixed 1280x720 virtual canvas, scaled and centred on the
 * real screen, that shows the three ids in HexState.Options and turns clicks into a pick, a
 * refresh or a removal. OnGUI is the single entry and runs on every IMGUI event; it draws either
 * the reforge list alone or the card screen with its footer, with the removal list layered on top
 * while CancelMode is set. Painting helpers act only on Repaint, while Hit places an invisible
 * button on every event, so input and drawing use the same rectangles. The static fields carry
 * mode, hover, fade and notice state across frames; Begin, OpenReforge and Close reset them, and
 * nothing is shown until Open or OpenReforge sets HexState.Drawing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TallaDor {
    static class DrawUI {
        const float Width = 1280f, Height = 720f;
        /// <summary>
        /// TexScale maps the 312-unit native card width to the 300-unit drawn width; the card sits
        /// NativeLeft pixels into a 512-pixel square texture, so CardH = 512 * 300 / 312 ≈ 492.3.
        /// </summary>
        const float CardW = 300f, NativeCardW = 312f, NativeTex = 512f, NativeLeft = 100f, TexScale = CardW / NativeCardW;
        const float CardH = NativeTex * TexScale, CardTop = 118f, CardGap = 44f;
        const string SlotsFullNotice = "槽位已满，先移除一张海克斯。";
        const string MissingMatrices = "宇宙矩阵不足，无法刷新。";
        static readonly Color TextColor = new Color(0.94f, 0.96f, 1f), Muted = new Color(0.62f, 0.70f, 0.78f);
        static readonly Color Danger = new Color(1f, 0.66f, 0.58f), GoldLine = new Color(0.82f, 0.69f, 0.43f);
        /// <summary>
        /// Indexed by (int)def.R in Card and DeleteList, one color per rarity value in enum order.
        /// </summary>
        internal static readonly Color[] RarityColor = {
            new Color32(238, 238, 238, 255), new Color32(247, 239, 208, 255), new Color32(208, 212, 228, 255) };
        /// <summary>
        /// Created lazily by Init on the first OnGUI call, because GUI.skin can only be read inside
        /// OnGUI.
        /// </summary>
        static GUIStyle title, name, desc, small, button, tag;
        static Texture2D panelTex;
        static Vector2 deleteScroll;
        /// <summary>
        /// Card index under the mouse at the last event, or -1, so the hover sound plays once on
        /// entry rather than every frame.
        /// </summary>
        static int lastHover = -1;
        /// <summary>
        /// Unscaled time of the last open or roll; Card measures its fade-in from here.
        /// </summary>
        static float revealedAt;
        /// <summary>
        /// Message shown above the footer buttons; null hides it, and Roll, Begin and Delete clear
        /// it.
        /// </summary>
        static string notice;
        /// <summary>
        /// While true, the removal list is drawn over the card screen and card, refresh and
        /// header-close input is disabled.
        /// </summary>
        internal static bool CancelMode;
        static bool reforgeMode;

        static readonly System.Random rng = new System.Random();

        static void Init() {
            // All styles are built together, so checking one of them is enough.
            if (title != null) return;
            Font hanFont = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei", "SimHei", "Arial" }, 18);
            title = Style(hanFont, 40, TextColor, true);
            name = Style(hanFont, 27, TextColor, true);
            desc = Style(hanFont, 16, new Color(0.84f, 0.88f, 0.95f), false);
            desc.wordWrap = true;
            small = Style(hanFont, 15, Muted, false);
            button = Style(hanFont, 19, TextColor, true);
            tag = Style(hanFont, 14, TextColor, true);
        }
        static GUIStyle Style(Font font, int size, Color color, bool bold) {
            GUIStyle s = new GUIStyle(GUI.skin.label) {
                font = font, fontSize = size, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Clip, richText = false,
                padding = new RectOffset(0, 0, 0, 0)
            };
            s.normal.textColor = color;
            return s;
        }

        internal static float LayoutScale(int width, int height) {
            // 1304x744 is the canvas plus a 24-unit margin. At 1920x1080 this gives min(1.472,
            // 1.452) ≈ 1.452; the 1.5 cap stops larger screens from enlarging the layout further.
            return Math.Min(1.5f, Math.Min(width / 1304f, height / 744f));
        }

        internal static void OnGUI() {
            if (!HexState.Drawing) return;
            // Closes when the game stops, or in reforge mode once saving is disabled or HexReforge
            // reports it is no longer active.
            if (!GameMain.isRunning || (reforgeMode && (!HexState.CanSave || !HexReforge.Active))) { Close(); return; }
            Init();
            // The dimming layer is drawn before the matrix change, so it covers the whole screen
            // rather than only the canvas.
            if (Event.current.type == EventType.Repaint) {
                EnsureTex();
                Color oldGui = GUI.color;
                GUI.color = new Color(0.012f, 0.017f, 0.030f, 0.92f);
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), panelTex);
                GUI.color = oldGui;
            }
            float scale = LayoutScale(Screen.width, Screen.height);
            Matrix4x4 old = GUI.matrix;
            // Top-left of the scaled canvas in screen pixels; at 1920x1080 with scale ≈ 1.452 it
            // is about (31, 17).
            Vector3 position = new Vector3((Screen.width - Width * scale) * .5f,
                (Screen.height - Height * scale) * .5f, 0f);
            // Composed with the existing matrix and restored in finally, so an exception while
            // drawing cannot leave GUI.matrix scaled for later GUI code.
            GUI.matrix = old * Matrix4x4.TRS(position, Quaternion.identity, new Vector3(scale, scale, 1f));
            try {
                if (reforgeMode) { DrawBackdrop(); DeleteList(true); }
                else DrawScreen();
            } finally { GUI.matrix = old; }
        }

        static void DrawBackdrop() {
            Tex("lol_bg_vignette", new Rect(0f, 0f, Width, Height), new Color(0.46f, 0.66f, 1f, 0.90f));
            Tex("lol_bg_diag", new Rect(0f, 0f, Width, Height), new Color(0.30f, 0.50f, 0.95f, 0.34f));
            float t = Time.unscaledTime;
            // Eighteen particles: x is spread by i*97 mod 1280 and sways ±46; y drifts upward at 7
            // to 19 units per second and wraps by 760, with +800 once it passes -80.
            for (int i = 0; i < 18; i++) {
                float x = (i * 97) % 1280 + Mathf.Sin(t * .25f + i) * 46f;
                float y = ((i * 173) % 720) - (t * (7f + (i % 5) * 3f)) % 760f;
                if (y < -80f) y += 800f;
                float size = 26f + (i % 5) * 20f, alpha = .05f + .035f * (i % 4);
                Tex("lol_particle", new Rect(x - size * .5f, y - size * .5f, size, size), new Color(.62f, .8f, 1f, alpha));
            }
            Tex("lol_glow", new Rect(20f, 26f, 1240f, 664f), new Color(.30f, .46f, .92f, .18f));
        }

        static void DrawHeader() {
            // The shadow copy is drawn 1 unit right and 2 down from the real title.
            GUIStyle shadow = new GUIStyle(title); shadow.normal.textColor = new Color(0f, 0f, 0f, .6f);
            GUI.Label(new Rect(1f, 21f, Width, 56f), "选择一项海克斯", shadow);
            GUI.Label(new Rect(0f, 19f, Width, 56f), "选择一项海克斯", title);
            float center = 640f;
            Tex("lol_accent_grad", new Rect(center - CardW, 84f, 600f, 1f), new Color(GoldLine.r, GoldLine.g, GoldLine.b, .55f));
            Tex("lol_accent_grad", new Rect(center - 190f, 90f, 380f, 1f), new Color(GoldLine.r, GoldLine.g, GoldLine.b, .28f));
            Tex("lol_glow", new Rect(center - 240f, 52f, 480f, 76f), new Color(GoldLine.r, GoldLine.g, GoldLine.b, .10f));
            Fill(new Rect(center - 4f, 80f, 8f, 8f), new Color(.86f, .77f, .56f, .95f));
            Chip(new Rect(36f, 30f, 168f, 34f), "待抽 " + HexState.Pending + " 次", GoldLine);
            Chip(new Rect(1040f, 30f, 156f, 34f), "槽位 " + HexState.Owned.Count + " / " + Effects.Slots(), GoldLine);
            // Hidden while the removal list is open, so only the list's own × can leave that mode.
            if (!CancelMode && Control(new Rect(1208f, 30f, 36f, 34f), "×", Muted, false, true)) Close();
        }
        static void Chip(Rect r, string text, Color tint) {
            Fill(r, new Color(.03f,.045f,.07f,.80f)); Outline(r, new Color(tint.r,tint.g,tint.b,.34f));
            Fill(new Rect(r.x,r.y,3f,r.height), new Color(tint.r,tint.g,tint.b,.55f));
            Fill(new Rect(r.xMax-3f,r.y,3f,r.height), new Color(tint.r,tint.g,tint.b,.55f));
            GUIStyle chip=new GUIStyle(small){fontSize=15}; GUI.Label(r,text,chip);
        }

        static void DrawScreen() {
            DrawBackdrop(); DrawHeader();
            // DrawHeader may have closed the screen through its × button, so nothing else is drawn
            // for this event.
            if (!HexState.Drawing) return;
            // span = 3*300 + 2*44 = 988, so left = (1280 - 988) / 2 = 146.
            const float span = CardW * 3f + CardGap * 2f, left = (Width - span) * .5f;
            for (int i = 0; i < 3; i++) {
                string id = HexState.Options != null && i < HexState.Options.Length ? HexState.Options[i] : null;
                // Returns straight after Pick so no later controls handle the same event against
                // the changed state.
                if (Card(new Rect(left + i * (CardW + CardGap), CardTop, CardW, CardH), id, i)) { Pick(i); return; }
            }
            // The removal list comes last so it covers the cards and footer.
            DrawFooter(); if (CancelMode) DeleteList();
        }

        static void DrawFooter() {
            int cost = RefreshCost();
            string text = cost <= 0 ? "刷新候选　·　免费" : "刷新候选　·　" + cost.ToString("N0") + " 宇宙矩阵";
            Rect refreshButton = new Rect(410f, 644f, 460f, 50f);
            // Hover is suppressed in CancelMode to match the disabled Hit below.
            bool hover = refreshButton.Contains(Event.current.mousePosition) && !CancelMode;
            Fill(refreshButton, new Color(.05f,.06f,.09f,hover?.94f:.82f));
            Outline(refreshButton,new Color(GoldLine.r,GoldLine.g,GoldLine.b,hover?.95f:.55f));
            Outline(new Rect(refreshButton.x+3f,refreshButton.y+3f,refreshButton.width-6f,refreshButton.height-6f),new Color(1f,.93f,.76f,hover?.30f:.14f));
            Fill(new Rect(refreshButton.x,refreshButton.y+12f,2f,refreshButton.height-24f),new Color(GoldLine.r,GoldLine.g,GoldLine.b,.85f));
            Fill(new Rect(refreshButton.xMax-2f,refreshButton.y+12f,2f,refreshButton.height-24f),new Color(GoldLine.r,GoldLine.g,GoldLine.b,.85f));
            // Returns after Refresh so the remove button does not also react to this event.
            GUI.Label(refreshButton, text, button); if (Hit(refreshButton, !CancelMode)) { Refresh(); return; }
            // Enabled only with at least one owned card and a removal allowed by CanDelete.
            bool removeReady = !CancelMode && HexState.Owned.Count > 0 && CanDelete();
            string removeText = HexState.DeleteUsed ? "本轮已移除" : "移除已选海克斯";
            Rect removeButton = new Rect(96f, 648f, 236f, 42f);
            if (Control(removeButton, removeText, Danger, false, removeReady)) ToggleDelete();
            if (notice != null) GUI.Label(new Rect(340f, 612f, 600f, 22f), notice, small);
        }

        static Rect CardTexRect(Rect body) {
            // A CardH-sized square shifted left by NativeLeft*TexScale ≈ 96.2, so the card area
            // inside the texture lines up with body.x.
            return new Rect(body.x - NativeLeft * TexScale, body.y, CardH, CardH);
        }
        static string RaritySet(HexDef def) {
            // A null definition falls back to the silver set so empty slots still find their
            // textures.
            if (def == null) return "silver";
            if (def.R == Rarity.Gold) return "gold";
            if (def.R == Rarity.Prism) return "prism";
            return "silver";
        }
        static bool Card(Rect card, string id, int index) {
            HexDef def = Catalog.Get(id);
            // Each card starts 0.05 s after the previous one and fades over 0.22 s. At 0.2 s after
            // a roll, card 2 has raw = 0.1, ratio ≈ 0.45, and smoothstep gives ≈ 0.43.
            float raw = Time.unscaledTime - revealedAt - .05f * index;
            float reveal = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(raw / .22f));
            bool hover = !CancelMode && def != null && card.Contains(Event.current.mousePosition);
            Color tint = def == null ? Muted : RarityColor[(int)def.R];
            string rarity = RaritySet(def);
            if (hover && lastHover != index) { lastHover = index; HexSfx.Play("hover"); }
            else if (!hover && lastHover == index) lastHover = -1;
            Rect body = card;
            if (hover) {
                // On hover the card grows 1.2% about its centre and lifts 3 units.
                const float zoom = .012f;
                body = new Rect(card.x - card.width * zoom * .5f, card.y - card.height * zoom * .5f - 3f,
                    card.width * (1f + zoom), card.height * (1f + zoom));
            }
            // The glow square extends CardH/2 ≈ 246.15 past the texture on every side, so its side
            // is 2*CardH ≈ 984.6.
            Rect tex = CardTexRect(body), glowR = new Rect(tex.x - CardH * .5f, tex.y - CardH * .5f, CardH * 2f, CardH * 2f);
            // The whole card fades in through GUI.color alpha; in CancelMode it is drawn fully
            // opaque.
            Color oldGui = GUI.color; GUI.color = new Color(oldGui.r, oldGui.g, oldGui.b, oldGui.a * (CancelMode ? 1f : reveal));
            try {
                Tex("arena_sheen_" + rarity, glowR, new Color(1f,1f,1f,hover?.95f:.55f));
                if (hover) Tex("arena_hover_glow", glowR, new Color(1f,1f,1f,.40f));
                Tex("lol_card_bg", tex, new Color(.11f,.11f,.16f,1f));
                Tex("lol_halftone", tex, new Color(0f,0f,0f,hover?.08f:.06f));
                Fill(new Rect(body.x+2f,body.y+2f,body.width-4f,body.height-4f), new Color(0f,0f,0f,.42f));
                // An empty slot draws a placeholder and a disabled Hit, so it can never be picked;
                // finally still restores GUI.color.
                if (def == null) { Fill(new Rect(body.x,body.y,body.width,body.height),new Color(.01f,.03f,.04f,.92f)); GUI.Label(body,"暂无可选海克斯",small); return Hit(card,false); }
                float glyph=body.width*.4f;
                Rect art=new Rect(body.x+(body.width-glyph)*.5f,body.y+52f,glyph,glyph);
                Tex("arena_sheen_"+rarity,new Rect(art.x-glyph*.55f,art.y-glyph*.55f,glyph*2.1f,glyph*2.1f),new Color(1f,1f,1f,.20f));
                Color glyphTint;
                Texture2D icon=IconStore.CardGlyph(def,out glyphTint);
                // Applies the glyph tint on top of the saved color but keeps the current fade
                // alpha, then restores the untinted color.
                if (icon!=null) { GUI.color=new Color(oldGui.r*glyphTint.r,oldGui.g*glyphTint.g,oldGui.b*glyphTint.b,GUI.color.a); GUI.DrawTexture(art,icon,ScaleMode.ScaleToFit,true); GUI.color=new Color(oldGui.r,oldGui.g,oldGui.b,GUI.color.a); }
                DrawCardName(new Rect(body.x+18f,body.y+218f,body.width-36f,30f), def.Name);
                Rect badge=new Rect(body.x+(body.width-58f)*.5f,body.y+250f,58f,15f); RoundOutline(badge,new Color(1f,1f,1f,hover?.95f:.8f));
                // The shared tag style is shrunk only for this label and its size put back
                // afterwards.
                int old=tag.fontSize; tag.fontSize=9; tag.alignment=TextAnchor.MiddleCenter;
                GUI.Label(badge,RarityName(def.R),tag); tag.fontSize=old;
                DrawCardText(new Rect(body.x+34f,body.y+282f,body.width-68f,120f), def.Desc);
                Tex("arena_frame_" + rarity, new Rect(tex.x - 7f, tex.y - 7f, tex.width + 14f, tex.height + 14f), new Color(1f, 1f, 1f, .92f));
                Tex("arena_frame_" + rarity, tex, Color.white);
                Tex("arena_edge", tex, new Color(1f,1f,1f,hover?.55f:.34f));
                if (reveal < 1f) Fill(new Rect(body.x, body.y, body.width, body.height), new Color(1f, 1f, 1f, (1f - reveal) * .30f));
                // Clicks count only after the fade passes 0.65, so a click during a fresh roll's
                // fade-in does not pick a card.
                return Hit(card, !CancelMode && reveal >= .65f);
            } finally { GUI.color = oldGui; }
        }
        static void DrawCardName(Rect area, string text) {
            GUIContent content = new GUIContent(text);
            // Steps the font down from 20 until the name fits or 15 is reached; longer names are
            // clipped at 15.
            name.fontSize = 20; while (name.fontSize > 15 && name.CalcSize(content).x > area.width) name.fontSize--;
            Color oldText=name.normal.textColor;
            name.normal.textColor=new Color(0f,0f,0f,.55f);
            GUI.Label(new Rect(area.x+1f,area.y+1f,area.width,area.height),content,name);
            name.normal.textColor=oldText;
            GUI.Label(area, content, name);
        }
        static void DrawCardText(Rect area, string text) {
            GUIContent content = new GUIContent(text);
            // Same approach for the description: from 12 down to 10 until the wrapped height fits
            // the 120-unit box.
            desc.fontSize = 12; while (desc.fontSize > 10 && desc.CalcHeight(content, area.width) > area.height) desc.fontSize--;
            GUI.Label(area, content, desc);
        }
        /// <summary>
        /// Shared by removal mode (reforge false, layered on the card screen) and reforge mode
        /// (reforge true, drawn alone).
        /// </summary>
        static void DeleteList(bool reforge = false) {
            Fill(new Rect(0f,0f,Width,Height),new Color(.008f,.012f,.024f,.80f));
            Rect panel=new Rect(390f,108f,500f,470f);
            Fill(panel,new Color(.015f,.03f,.045f,.94f)); Outline(panel,new Color(GoldLine.r,GoldLine.g,GoldLine.b,.75f));
            GUI.Label(new Rect(panel.x+24f,panel.y+14f,340f,46f),reforge?"重铸海克斯":"移除一项已选海克斯",name);
            if(reforge)GUI.Label(new Rect(panel.x+26f,panel.y+59f,panel.width-52f,24f),"选择要移除的海克斯，换取 1 次抽奖",small);
            // In reforge the × closes the whole screen; in removal mode it only leaves CancelMode.
            if (Control(new Rect(panel.xMax-58f,panel.y+18f,36f,36f),"×",Muted,false,true)) { if(reforge)Close();else CancelMode=false; return; }
            float top=reforge?91:70; Rect scroll=new Rect(panel.x+26f,panel.y+top,panel.width-52f,panel.height-top-26f);
            // Rows are 42 units apart; the content is at least as tall as the view, and 17 units
            // are left for the vertical scrollbar.
            deleteScroll=GUI.BeginScrollView(scroll,deleteScroll,
                new Rect(0f,0f,scroll.width - 17f,Mathf.Max(scroll.height,HexState.Owned.Count*42f))); try {
            for (int i = 0; i < HexState.Owned.Count; i++) {
                HexDef card = Catalog.Get(HexState.Owned[i]);
                Rect row = new Rect(0f, i * 42f, scroll.width - 22f, 37f);
                Color c = card == null ? Muted : RarityColor[(int)card.R];
                // A click removes the row's card, or in reforge closes only if HexReforge.Complete
                // returns true. The loop breaks because Owned may have changed and later indices
                // would be stale.
                if (Control(row, card != null ? card.Name : HexState.Owned[i], c, false, true))
                { if(!reforge)Delete(i);else if(HexReforge.Complete(i)){Close();HexSfx.Play("remove");} break; }
            }} finally { GUI.EndScrollView(); }
        }

        /// <summary>
        /// Effects.SyncKills runs before Owned changes, then PruneOrphanFlags gets the removed id.
        /// </summary>
        static void Delete(int index) {
            Effects.SyncKills();
            string removed = HexState.Owned[index]; HexState.Owned.RemoveAt(index); Effects.PruneOrphanFlags(removed);
            // The first removal in a round only sets DeleteUsed; each later one adds 1 to
            // "delFree". CanDelete compares that counter with the FreeDelete sum, so with a sum of
            // 2 three removals are allowed in total.
            if (HexState.DeleteUsed) {
                double free;
                HexState.Bases.TryGetValue("delFree", out free);
                HexState.Bases["delFree"] = free + 1;
            }
            HexState.DeleteUsed = true;
            CancelMode = false; notice = null;
            Effects.Tick(); HexSfx.Play("remove");
            Plugin.Log.LogInfo("deleted a hex, owned=" + HexState.Owned.Count);
        }

        static bool Control(Rect r, string caption, Color tint, bool primary, bool enabled) {
            // A disabled control never shows hover and is drawn in Muted.
            bool hover = enabled && r.Contains(Event.current.mousePosition);
            DrawControl(r, caption, enabled ? tint : Muted, hover, primary && enabled);
            return Hit(r, enabled);
        }
        /// <summary>
        /// Invisible button over the given area. GUI.enabled is ANDed with the flag so disabled
        /// areas never fire, and it is restored in finally.
        /// </summary>
        static bool Hit(Rect bounds, bool enabled) {
            bool oldGui = GUI.enabled;
            GUI.enabled = oldGui && enabled;
            try { return GUI.Button(bounds, GUIContent.none, GUIStyle.none); }
            finally { GUI.enabled = oldGui; }
        }
        static void DrawControl(Rect r, string caption, Color tint, bool hover, bool primary) {
            // Background alpha is .26 on hover, .16 for primary and .08 otherwise, plus a fixed
            // .35 base.
            float alpha = hover ? .26f : (primary ? .16f : .08f);
            Fill(r, new Color(.02f,.03f,.05f,alpha+.35f)); Outline(r,new Color(tint.r,tint.g,tint.b,hover?.95f:(primary?.7f:.42f)));
            GUI.Label(r, caption, button);
        }
        /// <summary>
        /// Paints only on Repaint. The color is multiplied with the current GUI.color, so the card
        /// fade alpha also applies to fills.
        /// </summary>
        internal static void Fill(Rect r, Color c) {
            if (Event.current.type != EventType.Repaint) return; EnsureTex();
            Color oldGui = GUI.color;
            GUI.color = new Color(oldGui.r * c.r, oldGui.g * c.g, oldGui.b * c.b, oldGui.a * c.a);
            GUI.DrawTexture(r, panelTex); GUI.color = oldGui;
        }
        static Texture2D roundTex;
        internal static void RoundOutline(Rect r,Color c){
            if(Event.current.type!=EventType.Repaint)return;
            // Built once: a 64x18 texture with opaque pixels where the distance to the inner
            // rectangle (7..57, 7..11) is within 1.15 of 7, which gives a rounded-corner outline;
            // the outermost pixel ring stays transparent. It is then stretched over the given
            // rect.
            if(roundTex==null){roundTex=new Texture2D(64,18,TextureFormat.RGBA32,false);var p=new Color32[64*18];for(int y=0;y<18;y++)for(int x=0;x<64;x++){float dx=Mathf.Max(0f,Mathf.Max(7-x-.5f,x+.5f-57f)),dy=Mathf.Max(0f,Mathf.Max(7-y-.5f,y+.5f-11f)),d=Mathf.Sqrt(dx*dx+dy*dy),a=Mathf.Abs(d-7f);bool edge=x>=1&&y>=1&&x<63&&y<17;p[y*64+x]=edge&&a<1.15f?new Color32(255,255,255,255):new Color32(255,255,255,0);}roundTex.SetPixels32(p);roundTex.filterMode=FilterMode.Bilinear;roundTex.Apply(false,false);}
            Color oldGui=GUI.color;GUI.color=new Color(oldGui.r*c.r,oldGui.g*c.g,oldGui.b*c.b,oldGui.a*c.a);GUI.DrawTexture(r,roundTex,ScaleMode.StretchToFill,true);GUI.color=oldGui;
        }
        static void Tex(string id,Rect r,Color tint){
            if(Event.current.type!=EventType.Repaint)return;
            // Ids that IconStore does not return are skipped without drawing anything.
            Texture2D t=IconStore.Get(id);
            if(t==null)return;
            Color oldGui=GUI.color;
            GUI.color=new Color(oldGui.r*tint.r,oldGui.g*tint.g,oldGui.b*tint.b,oldGui.a*tint.a);
            GUI.DrawTexture(r,t,ScaleMode.StretchToFill,true); GUI.color=oldGui;
        }
        /// <summary>
        /// One shared white texture, tinted through GUI.color, serves every fill.
        /// </summary>
        internal static void EnsureTex() { if (panelTex == null) panelTex = Texture2D.whiteTexture; }
        internal static void VGrad(Rect r, Color top, Color bottom, int steps = 16) {
            if (Event.current.type != EventType.Repaint || steps < 1) return;
            // Strips overlap by one unit to hide seams: height 160 with 16 steps gives 10-unit
            // strips drawn 11 units tall; a single step uses the top color.
            float h = r.height / steps;
            for (int i = 0; i < steps; i++) {
                float t = steps == 1 ? 0f : (float)i / (steps - 1);
                Fill(new Rect(r.x, r.y + i * h, r.width, h + 1), Color.Lerp(top, bottom, t));
            }
        }
        /// <summary>
        /// All four edges lie inside r, each w units thick.
        /// </summary>
        internal static void Outline(Rect r, Color c, int w = 1) {
            Fill(new Rect(r.x, r.y, r.width, w), c);
            Fill(new Rect(r.x, r.yMax - w, r.width, w), c);
            Fill(new Rect(r.x, r.y, w, r.height), c);
            Fill(new Rect(r.xMax - w, r.y, w, r.height), c);
        }
        /// <summary>
        /// Any value other than Silver or Gold gets the third label.
        /// </summary>
        internal static string RarityName(Rarity r) {
            if (r == Rarity.Silver) return "白银";
            if (r == Rarity.Gold) return "黄金";
            return "棱彩";
        }
        internal static int RefreshCost() {
            // Owning any RefreshFree effect makes every refresh free.
            if (Effects.Sum(HexKind.RefreshFree) > 0) return 0;
            int count = HexState.RefreshCount;
            if (count < 3) return 0;
            // The first three refreshes are free, then the cost doubles from 50: count 3 → 50, 4 →
            // 100, 10 → 6400; count 11 and above is capped at 10000.
            return count >= 11 ? 10000 : 50 << (count - 3);
        }

        internal static void Begin() {
            HexState.Drawing = true; reforgeMode = false; CancelMode = false; notice = null;
            revealedAt = Time.unscaledTime;
            // Rolls only when flagged or when the saved offer is invalid, so reopening the screen
            // shows the same three cards.
            if (HexState.NeedRoll || !IsValidOffer(HexState.Options)) Roll(); HexSfx.Play("open");
        }

        internal static void Open() {
            if (!HexState.CanSave || DSPGame.IsMenuDemo || !GameMain.isRunning || GameMain.isLoading
                || GameMain.mainPlayer == null) return;
            // Calling Open while the screen is open closes it instead.
            if (HexState.Drawing) { Close(); return; }
            if (HexState.Pending <= 0) { Plugin.Log.LogInfo("draw clicked but pending=0"); return; }
            Begin();
        }

        internal static void OpenReforge() {
            // Needs HexReforge.Start to succeed, but unlike Open it does not require pending
            // draws.
            if (DSPGame.IsMenuDemo || !GameMain.isRunning || GameMain.isLoading || !HexReforge.Start()) return;
            HexState.Drawing = true; reforgeMode = true; CancelMode = false;
            deleteScroll = Vector2.zero; HexSfx.Play("open");
        }

        internal static void Close() {
            // The close sound plays only if the screen was actually open.
            if (HexState.Drawing) HexSfx.Play("close");
            HexState.Drawing = false; reforgeMode = false; CancelMode = false;
        }
        static bool CanDelete() {
            if (!HexState.DeleteUsed) return true;
            double free;
            HexState.Bases.TryGetValue("delFree", out free);
            // After the free first removal, more are allowed while the FreeDelete sum exceeds the
            // removals already counted in "delFree"; a missing key reads as 0.
            return Effects.Sum(HexKind.FreeDelete) > free;
        }
        static void ToggleDelete() {
            if (HexState.Owned.Count == 0 || !CanDelete()) return;
            // Resets the list scroll so each opening starts at the top.
            deleteScroll = Vector2.zero; HexSfx.Play("hover"); CancelMode = true;
        }

        static void Roll() {
            revealedAt = Time.unscaledTime;
            notice = null;
            // A fresh array is filled slot by slot, so PickRandom sees the earlier slots of this
            // roll while later ones are still null.
            HexState.Options = new string[3];
            for (int i = 0; i < 3; i++) HexState.Options[i] = PickRandom(i);
            HexState.NeedRoll = false;
        }
        /// <summary>
        /// Rejects owned, non-offerable or duplicate ids. Null or empty entries pass only when no
        /// other offerable, unowned card is left, so two valid ids plus a null are accepted only
        /// once the catalog is exhausted.
        /// </summary>
        internal static bool IsValidOffer(string[] options) {
            if (options == null || options.Length != 3) return false;
            HashSet<string> offered = new HashSet<string>();
            foreach (string id in options) {
                if (string.IsNullOrEmpty(id)) continue;
                if (HexState.Owned.Contains(id) || !Catalog.CanOffer(Catalog.Get(id)) || !offered.Add(id)) return false;
            }
            return offered.Count == options.Length || !Catalog.All.Exists(card =>
                Catalog.CanOffer(card) && !HexState.Owned.Contains(card.Id) && !offered.Contains(card.Id));
        }

        static string PickRandom(int slot) {
            // The pool excludes owned, non-offerable and already chosen ids. A rarity is chosen
            // first and then a weighted card within it; a null pick yields a null id, which Card
            // draws as an empty slot.
            List<HexDef> pool = new List<HexDef>();
            foreach (HexDef c in Catalog.All) {
                if (HexState.Owned.Contains(c.Id) || !Catalog.CanOffer(c)) continue;
                bool dup = false;
                for (int i = 0; i < slot; i++) if (HexState.Options[i] == c.Id) dup = true;
                if (!dup) pool.Add(c);
            }
            HexDef pick = Catalog.PickWeighted(Catalog.ChooseRarity(pool, rng), rng);
            return pick == null ? null : pick.Id;
        }

        static void Pick(int i) {
            if (!HexState.CanSave || HexState.Pending <= 0 || HexState.Options == null) return;
            // The uint cast rejects negative and too-large indices in one comparison.
            if ((uint)i >= (uint)HexState.Options.Length) return;
            string id = HexState.Options[i];
            if (string.IsNullOrEmpty(id)) return;
            // A stale offer, owned or no longer offerable, is rerolled instead of picked.
            if (HexState.Owned.Contains(id) || !Catalog.CanOffer(Catalog.Get(id))) { Roll(); return; }
            // When slots are full, the notice is shown and the removal list opens if a removal is
            // allowed.
            if (HexState.Owned.Count >= Effects.Slots()) {
                Plugin.Log.LogInfo("slots full, delete one first");
                notice = SlotsFullNotice;
                if (CanDelete()) ToggleDelete();
                return;
            }
            // Effects.SyncKills runs before CommitPick, then OnAcquire and Tick apply the new
            // card.
            Effects.SyncKills();
            HexState.CommitPick(id);
            CancelMode = false;
            Effects.OnAcquire(id); Effects.Tick();
            HexSfx.Play("pick");
            Plugin.Log.LogInfo("picked " + id + ", owned=" + HexState.Owned.Count);
        }

        static void Refresh() {
            if (!HexState.CanSave || HexState.Pending <= 0) return;
            int cost = RefreshCost();
            // Free refreshes still raise RefreshCount, which sets when paid ones start.
            if (cost <= 0) { HexState.RefreshCount++; Roll(); HexSfx.Play("refresh"); return; }
            try {
                // Reads how many items with id 6006 the player's package holds.
                int matrix = HexNew.UniverseMatrixId, have = GameMain.mainPlayer.package.GetItemCount(matrix);
                if (have < cost) { notice = MissingMatrices; return; }
                int inc;
                int removed = GameMain.mainPlayer.package.TakeItem(matrix, cost, out inc);
                // TakeItem may take fewer than asked; any partial amount is returned with its inc
                // value before the refresh is refused.
                if (removed != cost) {
                    if (removed > 0) GameMain.mainPlayer.TryAddItemToPackage(matrix, removed, inc, true, 0, false);
                    notice = MissingMatrices;
                    return;
                }
            } catch (Exception e) { Plugin.Log.LogWarning("refresh: " + e.Message); return; }
            // The count rises only after payment succeeds, so each paid refresh raises the next
            // cost.
            HexState.RefreshCount++; Roll(); HexSfx.Play("refresh");
        }
    }
}
