/*
 * Stand-in for Unity's UI package (UnityEngine.UI): plain components that keep the values the mod
 * sets. Buttons run their listeners when clicked through onClick.Invoke; nothing is laid out or drawn.
 */
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class RawImage : Graphic { }

    public class Text : Graphic
    {
        public Font font;
        public int fontSize;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public string text;
    }

    public struct ColorBlock
    {
        public Color highlightedColor;
        public float fadeDuration;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint }
        /// <summary>
        /// Selectable starts with transition None here, while Unity's Selectable starts with
        /// ColorTint.
        /// </summary>
        public Transition transition;
        public Graphic targetGraphic;
        public ColorBlock colors;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick { get; } = new UnityEvent();
    }

    public class LayoutElement : MonoBehaviour
    {
        public float preferredWidth, preferredHeight, minWidth, minHeight, flexibleWidth;
    }

    public class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment;
    }

    public class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childControlWidth, childControlHeight, childForceExpandWidth, childForceExpandHeight;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount }
        public Vector2 cellSize, spacing;
        public Constraint constraint;
        public int constraintCount;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, PreferredSize }
        public FitMode horizontalFit, verticalFit;
    }
}
