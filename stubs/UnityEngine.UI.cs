// Stand-in for UnityEngine.UI (not the real UI module): the components the plug-in adds or finds,
// holding the settings it writes (no layout or rendering is computed). Button.onClick is a UnityEvent
// a host or test fires with onClick.Invoke().
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        /// <summary>
        /// When no material is set this stub returns null; in Unity the getter falls back to the
        /// graphic's default material.
        /// </summary>
        public Material material { get; set; }
        /// <summary>
        /// This is null unless the GameObject was created with a RectTransform, because adding a
        /// Graphic here keeps the plain Transform. Unity requires a RectTransform for a Graphic and
        /// converts the Transform when one is added.
        /// </summary>
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint }
        public Transition transition { get; set; } = Transition.ColorTint;
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { FixedColumnCount = 1 }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Elastic = 1 }
        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
    }

    public class RectMask2D : MonoBehaviour { }
}
