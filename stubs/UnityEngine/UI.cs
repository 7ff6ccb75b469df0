// Stand-in for Unity's uGUI: RectTransform layout maths, graphics, buttons and pointer events
// (UnityEngine, UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events). Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>A transform laid out in its parent's rect: anchors are fractions of the parent rect, the pivot a fraction of this one.</summary>
    public partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);

        Vector2 ParentSize => parent is RectTransform p ? p.rect.size : Vector2.zero;

        /// <summary>This rect in local space (relative to the pivot): size = parent size × anchor span + sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                Vector2 ps = ParentSize, a = anchorMin, b = anchorMax, d = sizeDelta, p = pivot;
                float w = ps.x * (b.x - a.x) + d.x, h = ps.y * (b.y - a.y) + d.y;
                return new Rect(-p.x * w, -p.y * h, w, h);
            }
        }

        /// <summary>The lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                Vector2 o = value - offsetMin;
                sizeDelta -= o;
                anchoredPosition += new Vector2(o.x * (1 - pivot.x), o.y * (1 - pivot.y));
            }
        }

        /// <summary>The upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1 - pivot.x), anchoredPosition.y + sizeDelta.y * (1 - pivot.y));
            set
            {
                Vector2 o = value - offsetMax;
                sizeDelta += o;
                anchoredPosition += new Vector2(o.x * pivot.x, o.y * pivot.y);
            }
        }

        internal override Vector3 Origin
        {
            get
            {
                Vector2 refPoint = Vector2.zero;
                if (parent is RectTransform p)
                {
                    Rect r = p.rect;
                    refPoint = new Vector2(r.x + r.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                                           r.y + r.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
                }
                return new Vector3(refPoint.x + anchoredPosition.x, refPoint.y + anchoredPosition.y, localPosition.z);
            }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public partial class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.EventSystems
{
    public partial class EventSystem : MonoBehaviour { }

    public partial class PointerEventData
    {
        public enum InputButton { Left, Right }
        /// <summary>
        /// The event system argument is dropped here, whereas Unity's PointerEventData keeps it for
        /// later use.
        /// </summary>
        public PointerEventData(EventSystem eventSystem) { }
        public InputButton button { get; set; }
    }

    public partial interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public partial interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public partial interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    public abstract partial class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public partial class Image : Graphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public partial class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public partial class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
    }

    public partial class Outline : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0, 0, 0, .5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
    }

    public partial struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
    }

    public partial struct Navigation
    {
        public enum Mode { None, Automatic }
        public Mode mode { get; set; }
    }

    public partial class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        /// <summary>
        /// colors starts as an all-zero ColorBlock in this stub (every state transparent black,
        /// multiplier and fade 0), whereas Unity's Selectable starts with
        /// ColorBlock.defaultColorBlock.
        /// </summary>
        public ColorBlock colors { get; set; }
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public Graphic targetGraphic { get; set; }
    }

    public partial class Button : Selectable, IPointerClickHandler
    {
        public partial class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>A left click presses the button: onClick runs only while it is active, enabled and interactable.</summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !isActiveAndEnabled || !interactable) return;
            onClick.Invoke();
        }
    }
}
