// Stand-in for Unity's UI package (UnityEngine.UI) and UnityEngine's CanvasGroup, RectTransformUtility and
// TextAnchor: the widgets hold what is set and call back what is registered.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        // A graphic lives on a RectTransform: one added to a plain object gets one on first use.
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
    }
    public class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }
    public struct ColorBlock
    {
        public Color highlightedColor { get; set; }
        public Color selectedColor { get; set; }
    }
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
    }
    // A Selectable is focused through the EventSystem; moves follow its navigation: the explicit
    // neighbours, or else the nearest enabled Selectable whose centre lies in the move's direction.
    public class Selectable : UIBehaviour, IMoveHandler, ISelectHandler, IDeselectHandler
    {
        static readonly List<Selectable> s_enabled = new List<Selectable>();
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        /// <summary>
        /// Left at its default here, every colour is zero, whereas a Unity Selectable starts with
        /// ColorBlock.defaultColorBlock.
        /// </summary>
        public ColorBlock colors { get; set; }
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        /// <summary>
        /// Only the component's own flag counts here; Unity also returns false when an enclosing
        /// CanvasGroup blocks interaction.
        /// </summary>
        public virtual bool IsInteractable() => interactable;
        public virtual void Select()
        {
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject);
        }
        public virtual void OnMove(AxisEventData eventData)
        {
            var next = Find(eventData.moveDir);
            if (next && next.isActiveAndEnabled) eventData.eventSystem.SetSelectedGameObject(next.gameObject);
        }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
        protected override void OnEnable() { s_enabled.Add(this); }
        protected override void OnDisable() { s_enabled.Remove(this); }
        Selectable Find(MoveDirection direction)
        {
            bool vertical = direction == MoveDirection.Up || direction == MoveDirection.Down;
            var mode = navigation.mode;
            if (mode == Navigation.Mode.Explicit)
                return direction == MoveDirection.Up ? navigation.selectOnUp : direction == MoveDirection.Down ? navigation.selectOnDown : null;
            if (direction == MoveDirection.None || mode == Navigation.Mode.None || mode == Navigation.Mode.Horizontal && vertical || mode == Navigation.Mode.Vertical && !vertical) return null;
            var axis = direction == MoveDirection.Up ? Vector3.up : direction == MoveDirection.Down ? Vector3.down : direction == MoveDirection.Left ? Vector3.left : Vector3.right;
            // The search starts from this selectable's centre, whereas Unity starts from the point
            // on its rect's edge in the move's direction.
            var from = Centre(this);
            Selectable best = null; float bestScore = 0f;
            foreach (var other in s_enabled)
            {
                if (other == this || !other || !other.IsInteractable() || other.navigation.mode == Navigation.Mode.None) continue;
                var offset = Centre(other) - from;
                float along = Vector3.Dot(axis, offset);
                if (along <= 0f) continue;
                float score = along / offset.sqrMagnitude;
                if (score > bestScore) { bestScore = score; best = other; }
            }
            return best;
        }
        static Vector3 Centre(Selectable selectable)
        {
            if (!(selectable.transform is RectTransform rect)) return selectable.transform.position;
            var corners = new Vector3[4]; rect.GetWorldCorners(corners);
            return (corners[0] + corners[2]) * 0.5f;
        }
    }
    public class Button : Selectable, ISubmitHandler
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (isActiveAndEnabled && IsInteractable()) onClick.Invoke();
        }
    }
    public class Toggle : Selectable { }
    public class Slider : Selectable { }
    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }
    // The vertical position is read from where the content sits in the viewport (1 = top shown,
    // 0 = bottom shown) and set by moving the content; while the content fits, the value set is kept.
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        float m_vertical = 1f;
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float verticalNormalizedPosition
        {
            // While the content fits, this returns the last value set; Unity instead returns 1 or
            // 0, depending on whether the viewport's bottom lies above the content's.
            get => Travel(out var view, out var inner, out float travel) ? (view.min.y - inner.min.y) / travel : m_vertical;
            set
            {
                if (movementType == MovementType.Clamped) value = Mathf.Clamp01(value);
                m_vertical = value;
                if (Travel(out var view, out var inner, out float travel))
                    content.anchoredPosition += new Vector2(0f, view.min.y - value * travel - inner.min.y);
            }
        }
        bool Travel(out Bounds view, out Bounds inner, out float travel)
        {
            view = inner = default; travel = 0f;
            var frame = viewport ? viewport : transform as RectTransform;
            if (!content || !frame) return false;
            view = new Bounds(frame.rect.center, frame.rect.size);
            inner = RectTransformUtility.Relative(frame, content);
            travel = inner.size.y - view.size.y;
            return travel > 0f;
        }
    }
    public class Mask : UIBehaviour { }
    public class RectMask2D : UIBehaviour { }
    public class LayoutElement : UIBehaviour
    {
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
    }
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
    }
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode verticalFit { get; set; }
    }
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }
    public class GraphicRaycaster : UIBehaviour { }
    public class Outline : UIBehaviour
    {
        /// <summary>
        /// Unity's Outline starts with black at half alpha, not the opaque black used here.
        /// </summary>
        public Color effectColor { get; set; } = Color.black;
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }
}
namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
    public static class RectTransformUtility
    {
        // The bounds of child and every RectTransform under it, in root's local space.
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var rects = child ? child.GetComponentsInChildren<RectTransform>() : new RectTransform[0];
            return rects.Length == 0 ? new Bounds(Vector3.zero, Vector3.zero) : Relative(root, rects);
        }
        internal static Bounds Relative(Transform root, params RectTransform[] rects)
        {
            var corners = new Vector3[4]; var bounds = default(Bounds); bool first = true;
            foreach (var rect in rects)
            {
                rect.GetWorldCorners(corners);
                foreach (var corner in corners)
                {
                    var point = root.InverseTransformPoint(corner);
                    if (first) { bounds = new Bounds(point, Vector3.zero); first = false; }
                    else bounds.Encapsulate(point);
                }
            }
            return bounds;
        }
    }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}
