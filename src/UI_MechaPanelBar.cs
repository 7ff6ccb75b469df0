/*
 * Builds a footer strip inside the character window, then keeps it current through throttled
 * refreshes. Create sizes and anchors the strip, and Initialize builds its controls. After that
 * the owner calls Refresh on a regular basis. Refresh grows the window to make room for the strip,
 * hides the strip while a draw is in progress, and at most every 0.12 seconds calls UpdateSlots to
 * repaint the captions, page controls and slot contents. Each slot carries a HexSlotPointer, which
 * tracks hover, shows a delayed tooltip and handles right-click activation for the card it was
 * last bound to.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TallaDor
{
    internal sealed class MechaPanelBar : MonoBehaviour
    {
        private const float ExtraHeight = 96f;
        private const float FooterBottom = 18f;
        private const float SlotSize = 42f;
        private const float SlotGap = 6f;

        private UIMechaWindow window;
        private Font font;
        private Sprite panelSprite;
        private Text title, drawText, reforgeText, pageText;
        private Button drawButton, reforgeButton, previous, next;
        private RectTransform slotsRow;
        private int page;
        private float expandedHeight;
        private float nextUpdate;
        private readonly List<Slot> slots = new List<Slot>();

        internal static MechaPanelBar Create(UIMechaWindow window)
        {
            // The footer is anchored to the window's bottom edge across its full width. Its left
            // offset lines up with the left edge of the fuel banner, converted into the window's
            // local space, and falls back to 47 when that banner is missing.
            var parent = window.rectTrans;
            var footer = Place(parent, "hextech-footer", 0, 0, 0, 78);
            footer.anchorMin = Vector2.zero;
            footer.anchorMax = Vector2.right;
            var banner = parent.Find("fuel-group/banner") as RectTransform;
            float left = banner == null ? 47 : parent.InverseTransformPoint(banner.TransformPoint(banner.rect.min)).x - parent.rect.xMin;
            footer.offsetMin = new Vector2(left, FooterBottom);
            footer.offsetMax = new Vector2(-45, 92);
            var background = parent.Find("panel-bg");
            // Sitting right after panel-bg keeps the strip drawn above the window background.
            if (background != null) footer.SetSiblingIndex(background.GetSiblingIndex() + 1);

            var panel = footer.gameObject.AddComponent<MechaPanelBar>();
            // Initialize must run before the first Refresh, because every UI field stays null
            // until it does.
            panel.Initialize(window, footer);
            return panel;
        }

        void Initialize(UIMechaWindow owner, RectTransform rect)
        {
            window = owner;
            font = window.collapseFleetButtonText.font;
            var source = window.fleetGroup.GetComponent<Image>();
            // panelSprite has to be assigned before the first AddImage call, because every image
            // built here takes that sprite.
            panelSprite = source.sprite;
            var background = AddImage(rect, source.color);
            background.type = source.type;
            var accent = Place(rect, "section-accent", 0, 0, 3, 74);
            // Clearing the sprite makes the accent a plain flat rectangle instead of the sliced
            // panel sprite.
            AddImage(accent, new Color32(95, 193, 228, 178)).sprite = null;
            rect.gameObject.AddComponent<UIBlockZone>().isWindow = true;

            title = Label(Place(rect, "hex-count", 12, 5, 195, 22), 15, TextAnchor.MiddleLeft);
            drawButton = MakeButton(Right(rect, "draw-hex", 7, 4, 196, 25), "", out drawText);
            var colors = drawButton.colors;
            colors.normalColor = new Color32(27, 119, 153, 246);
            colors.highlightedColor = new Color32(42, 160, 190, 255);
            colors.pressedColor = new Color32(22, 98, 132, 246);
            colors.selectedColor = colors.normalColor;
            colors.disabledColor = new Color32(21, 47, 57, 175);
            drawButton.colors = colors;
            var outline = drawButton.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color32(99, 197, 226, 161);
            outline.effectDistance = new Vector2(1, -1);
            // The click handler checks the drawing flag and the pending count again, so a click
            // that arrives before the next throttled update cannot open the draw UI.
            drawButton.onClick.AddListener(() => { if (!HexState.Drawing && HexState.Pending > 0) DrawUI.Open(); });

            reforgeButton = MakeButton(Right(rect, "reforge-hex", 216, 4, 145, 25), "", out reforgeText);
            // ColorBlock is a struct, so the reforge button gets its own copy of the draw button's
            // palette.
            reforgeButton.colors = colors;
            reforgeButton.onClick.AddListener(DrawUI.OpenReforge);

            var pageRow = Place(rect, "slot-pages", 130, 5, 108, 22);
            Text pageLabel;
            previous = MakeButton(Place(pageRow, "previous", 0, 0, 25, 22), "‹", out pageLabel);
            // The arrow labels are written into pageLabel and then discarded; only the captions
            // passed in matter.
            next = MakeButton(Right(pageRow, "next", 0, 0, 25, 22), "›", out pageLabel);
            pageText = Label(Place(pageRow, "page-number", 25, 0, 58, 22), 13, TextAnchor.MiddleCenter);
            previous.onClick.AddListener(() => ChangePage(-1));
            next.onClick.AddListener(() => ChangePage(1));

            slotsRow = Place(rect, "hex-slots", 0, 31, 0, SlotSize);
            slotsRow.anchorMin = slotsRow.anchorMax = new Vector2(.5f, 1);
            // The pivot stays top-left and the width stays zero, so slots extend to the right.
            // UpdateSlots later shifts the row left by half its width to centre it.
            slotsRow.anchoredPosition = new Vector2(0, -31);
        }

        internal void Refresh()
        {
            var size = window.rectTrans.sizeDelta;
            // The window grows only when its height differs from the last expanded height. For
            // example, a height of 400 becomes 496, and the next call sees 496 and skips. If
            // something resets the height, the extra space is added again. Setting nextUpdate to 0
            // forces an immediate repaint.
            if (size.y != expandedHeight) { expandedHeight = size.y + ExtraHeight; window.rectTrans.sizeDelta = new Vector2(size.x, expandedHeight); nextUpdate = 0; }
            // SetActive is called only when the current state disagrees with the drawing flag.
            if (gameObject.activeSelf == HexState.Drawing) gameObject.SetActive(!HexState.Drawing);
            if (HexState.Drawing || Time.unscaledTime < nextUpdate) return;
            nextUpdate = Time.unscaledTime + .12f; UpdateSlots();
        }

        /// <summary>
        /// Going out of range is harmless because UpdateSlots clamps the page.
        /// </summary>
        void ChangePage(int delta) { page += delta; UpdateSlots(); }

        void UpdateSlots()
        {
            int capacity = Math.Max(1, Effects.Slots());
            // Counts how many slots fit after 24 units of padding. For a width of 500,
            // (500-24+6)/48 gives 10, and 10 slots need 474 units.
            int visible = Mathf.Max(1, Mathf.FloorToInt((((RectTransform)transform).rect.width - 24 + SlotGap) / (SlotSize + SlotGap)));
            // Ceiling division. A capacity of 13 with 10 visible gives 2 pages.
            int pages = (capacity + visible - 1) / visible;
            page = Mathf.Clamp(page, 0, pages - 1);
            // The last page may be partial. With capacity 13 on page 1, start is 10 and count is
            // 3.
            int start = page * visible, count = Math.Min(capacity - start, visible);
            // The parent here is the page row, so the whole arrow group is hidden when there is
            // only one page.
            previous.transform.parent.gameObject.SetActive(pages > 1); previous.interactable = page > 0; next.interactable = page + 1 < pages;
            if (pages > 1) pageText.text = (page + 1) + " / " + pages;
            title.text = "海克斯 " + HexState.Owned.Count + "/" + capacity;
            reforgeButton.interactable = HexReforge.CanOpen; reforgeText.text = HexReforge.Caption();
            reforgeText.color = reforgeButton.interactable ? new Color32(235,251,255,255) : new Color32(170,202,212,255);
            drawButton.interactable = HexState.Pending > 0; drawText.text = "海克斯抽奖 · 剩 " + HexState.Pending + " 次";
            drawText.color = drawButton.interactable ? new Color32(235,251,255,255) : new Color32(170,202,212,255);

            while (slots.Count < count) slots.Add(CreateSlot(slots.Count));
            // Shifts the row left by half its width. Three slots span 3*42+2*6=138 units, so the
            // row moves to -69.
            slotsRow.anchoredPosition = new Vector2(-(count * SlotSize + (count - 1) * SlotGap) * .5f, -31);
            for (int i = 0; i < slots.Count; i++)
            {
                var slot = slots[i]; bool used = i < count; slot.background.gameObject.SetActive(used); if (!used) continue;
                // Slots past the end of the owned list show as empty, with a null card.
                int index = start + i; var card = index < HexState.Owned.Count ? Catalog.Get(HexState.Owned[index]) : null;
                // Rebinding only on change avoids reloading the glyph and closing the tooltip on
                // every tick.
                if (slot.pointer.Card != card) { slot.pointer.Bind(card); Color iconColor; slot.icon.texture = IconStore.CardGlyph(card, out iconColor); slot.icon.color = iconColor; slot.icon.enabled = slot.icon.texture != null; }
                // Empty slots take no raycasts, so they never receive hover or clicks.
                slot.background.raycastTarget = card != null;
                slot.background.color = Alpha(Color.black, slot.pointer.Hovered ? .52f : .28f);
                // The kill_buff edge turns fully opaque while that buff is active.
                slot.edge.color = card == null ? Alpha(window.blue1TextColor, .18f) : Alpha(DrawUI.RarityColor[(int)card.R], Effects.KillBuffActive() && card.Id == "kill_buff" ? 1 : .75f);
                slot.edge.rectTransform.sizeDelta = new Vector2(SlotSize - 4, card == null ? 1 : 2);
                double remain = card?.Id == "kill_buff" ? Effects.KillBuffRemain() : 0;
                // Rounds up, so 2.3 seconds remaining displays as 3.
                slot.cooldown.enabled = slot.seconds.enabled = remain > 0; if (remain > 0) slot.seconds.text = ((int)Math.Ceiling(remain)).ToString();
            }
        }

        Slot CreateSlot(int column)
        {
            // A slot's horizontal position is fixed by its creation column and reused on every
            // page.
            var rect = Place(slotsRow, "hex-slot-" + column, column * (SlotSize + SlotGap), 0, SlotSize, SlotSize);
            var slot = new Slot();
            slot.background = AddImage(rect, Alpha(Color.black, .28f)); slot.background.type = Image.Type.Sliced;
            slot.edge = AddImage(Place(rect, "rarity-line", 2, 38, SlotSize - 4, 1), Color.clear);
            // The icon ignores raycasts so the pointer events reach the slot background.
            slot.icon = Place(rect, "icon", 4, 3, 34, 34).gameObject.AddComponent<RawImage>(); slot.icon.raycastTarget = false; slot.icon.enabled = false;
            slot.cooldown = AddImage(Place(rect, "cooldown", 0, 0, SlotSize, SlotSize), Alpha(Color.black, .57f)); slot.cooldown.enabled = false;
            slot.seconds = Label(Place(rect, "seconds", 0, 0, SlotSize, SlotSize), 15, TextAnchor.MiddleCenter); slot.seconds.enabled = false;
            slot.pointer = rect.gameObject.AddComponent<HexSlotPointer>();
            return slot;
        }

        Button MakeButton(RectTransform rect, string caption, out Text label)
        {
            var image = AddImage(rect, Color.white); image.type = Image.Type.Sliced; image.raycastTarget = true;
            var button = rect.gameObject.AddComponent<Button>();
            // Disabling navigation keeps keyboard and gamepad focus from moving onto these
            // buttons.
            button.targetGraphic = image; button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.colors = new ColorBlock { normalColor = new Color(.03f,.09f,.11f,.7f), highlightedColor = new Color(.21f,.43f,.48f,.88f), pressedColor = new Color(.12f,.26f,.29f,.9f), selectedColor = new Color(.03f,.09f,.11f,.7f), disabledColor = Alpha(Color.black,.24f), colorMultiplier = 1, fadeDuration = .08f };
            var textRect = Place(rect, "label", 0, 0, 0, 0); textRect.anchorMin = Vector2.zero; textRect.anchorMax = Vector2.one; textRect.offsetMin = textRect.offsetMax = Vector2.zero;
            label = Label(textRect, 14, TextAnchor.MiddleCenter); label.text = caption;
            return button;
        }

        Text Label(RectTransform rect, int size, TextAnchor alignment)
        {
            var text = rect.gameObject.AddComponent<Text>(); text.font = font; text.fontSize = size; text.alignment = alignment;
            // Labels ignore raycasts so clicks pass through to the button underneath.
            text.color = window.normalTextColor0; text.raycastTarget = false; return text;
        }

        Image AddImage(RectTransform rect, Color color)
        {
            var image = rect.gameObject.AddComponent<Image>(); image.sprite = panelSprite; image.color = color; image.raycastTarget = false; return image;
        }

        static RectTransform Right(RectTransform parent, string name, float right, float y, float width, float height)
        {
            // The anchor is top-right but the pivot stays top-left, so subtracting the width as
            // well places the right edge at the given inset.
            var rect = Place(parent, name, 0, y, width, height); rect.anchorMin = rect.anchorMax = Vector2.one; rect.anchoredPosition = new Vector2(-right - width, -y); return rect;
        }

        static RectTransform Place(RectTransform parent, string name, float x, float y, float width, float height)
        {
            var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            // Anchor and pivot sit at the top-left corner, and y is negated so positive values
            // move downward.
            rect.SetParent(parent, false); rect.anchorMin = rect.anchorMax = Vector2.up; rect.pivot = Vector2.up;
            rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(width, height); return rect;
        }

        static Color Alpha(Color color, float alpha) { color.a = alpha; return color; }

        sealed class Slot
        {
            internal Image background, edge, cooldown;
            internal RawImage icon;
            internal Text seconds;
            internal HexSlotPointer pointer;
        }
    }

    /// <summary>
    /// Holds the card bound to one slot. It opens a tooltip after 0.18 seconds of hover and
    /// activates certain cards on right-click.
    /// </summary>
    internal sealed class HexSlotPointer : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        private static readonly Vector2 TipOffset = new Vector2(0, 7);
        private UIButtonTip tip;
        private float showAt;
        private string lastBody;

        internal HexDef Card { get; private set; }
        internal bool Hovered { get; private set; }

        internal void Bind(HexDef card)
        {
            // A new card closes any open tip and restarts the delay. Hover is dropped if the slot
            // is now empty.
            CloseTip(); Card = card; Hovered = Hovered && card != null; showAt = Time.unscaledTime + .18f;
        }

        public void OnPointerEnter(PointerEventData eventData) { Hovered = Card != null; showAt = Time.unscaledTime + .18f; }
        public void OnPointerExit(PointerEventData eventData) { Hovered = false; CloseTip(); }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Only right-clicks act, and never while a draw is in progress.
            if (eventData.button != PointerEventData.InputButton.Right || HexState.Drawing) return;
            if (Card?.Id == "kill_buff") Effects.ActivateKillBuff();
            if (Card?.Id == "earth_awakening") EarthAwakening.Activate();
        }

        void LateUpdate()
        {
            // Any blocking condition closes an open tip; this includes the pointer leaving, an
            // empty slot, a draw, an open split grid, or the delay not yet elapsed.
            if (!Hovered || Card == null || HexState.Drawing || UIGridSplit.opened || Time.unscaledTime < showAt)
            {
                if (tip != null) CloseTip(); return;
            }
            // Waits until the game's tip root and prefab exist. The tip stays closed until then.
            if (UIRoot.instance == null || UIRoot.instance.buttonTipTransform == null || Configs.builtin == null ||
                Configs.builtin.uiButtonTipPrefab == null) return;
            string progress = Effects.ProgressText(Card.Id);
            string body = string.IsNullOrEmpty(progress) ? Card.Desc : Card.Desc + "\n\n" + progress;
            // The tip is created once and afterwards updated only when its body changes, since the
            // progress text can change while hovering.
            if (tip == null) tip = UIButtonTip.Create(false, Card.Name, body, 2, TipOffset, 278, transform, "", "");
            else if (body != lastBody) tip.SetTip(false, Card.Name, body, 2, TipOffset, 278, transform, "", "");
            lastBody = body;
        }

        /// <summary>
        /// Hiding the panel during a draw disables every slot, so this also closes their tips.
        /// </summary>
        void OnDisable() { Hovered = false; CloseTip(); }
        void CloseTip()
        {
            // Unity defers Destroy until the end of the frame, so deactivating first hides the tip
            // right away.
            if (tip != null) { tip.gameObject.SetActive(false); Destroy(tip.gameObject); }
            tip = null; lastBody = null;
        }
    }
}
