// Stand-in for Unity's UnityEngine.UI, UnityEngine.AI and UnityEngine.Rendering (the engine's UI, navigation and
// rendering modules, not rebuilt here): components as plain data that keep a setting only where something reads it
// back. No layout, no navmesh.
namespace UnityEngine.UI
{
    public abstract class LayoutGroup : Behaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }
        public bool reverseArrangement { get; set; }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
    }

    public class ContentSizeFitter : Behaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { set { } }
        public FitMode verticalFit { get; set; }
    }

    public class LayoutElement : Behaviour
    {
        public float minHeight { get; } = -1f;
        public float preferredHeight { get; } = -1f;
        public float flexibleHeight { get; } = -1f;
        public bool ignoreLayout { get; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Does nothing in this stub, while Unity's version recomputes the layout of layoutRoot and
        /// its children at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }

    public abstract class Graphic : Behaviour
    {
        /// <summary>
        /// The colour is dropped and cannot be read back in this stub, while Unity's Graphic.color
        /// stores it and has a getter.
        /// </summary>
        public Color color { set { } }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Text : Graphic
    {
        /// <summary>
        /// The text is dropped in this stub, while Unity's Text stores it and returns it from its
        /// getter.
        /// </summary>
        public string text { set { } }
    }

    public class Selectable : Behaviour
    {
        public Graphic targetGraphic { set { } }
    }

    public class Button : Selectable { }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect { set { } }
        public Direction direction { set { } }
    }

    public class ScrollRect : Behaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { set { } }
        public bool vertical { get; set; } = true;
        public MovementType movementType { set { } }
        public bool inertia { set { } }
        public float decelerationRate { set { } }
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { set { } }
        public ScrollbarVisibility verticalScrollbarVisibility { set { } }
        public float verticalNormalizedPosition { set { } }
        public void StopMovement() { }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshObstacleShape { Capsule, Box }

    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { set { } }
        public Vector3 center { set { } }
        public Vector3 size { set { } }
        public bool carving { set { } }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
