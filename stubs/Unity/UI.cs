// Stand-in for Unity: UnityEngine.UI graphics, selectables and the canvas scaler, plus CanvasGroup, CanvasRenderer and RectTransformUtility.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// Keeps UI state and runs a small part of Unity's UI behaviour. Graphics rebuild in
    /// Graphic.RebuildAll, and a left press selects a selectable. A slider takes its value from the
    /// pointer position or the move keys. The canvas scaler sets the canvas scale from the display
    /// size.
    /// </summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component { }

    // For an overlay canvas (camera null) world space is screen pixels.
    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, null, out var local) && rect.rect.Contains(local);

        /// <summary>
        /// Ignores cam and gives true every time, where Unity gives false when the screen point's
        /// ray misses the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            return true;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam ? cam.WorldToScreenPoint(worldPoint) : worldPoint;
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        readonly List<Vector3> positions = new List<Vector3>();
        readonly List<int> indices = new List<int>();
        public int currentVertCount => positions.Count;
        public void Clear() { positions.Clear(); indices.Clear(); }
        /// <summary>
        /// Keeps only the position here, where Unity also stores the color and uv.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => positions.Add(position);
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
    }

    public abstract class Graphic : UIBehaviour
    {
        internal static readonly List<Graphic> active = new List<Graphic>();
        bool dirty = true;
        Rect built;
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public virtual void SetVerticesDirty() => dirty = true;
        public virtual void SetAllDirty() => dirty = true;
        /// <summary>
        /// Returns the rect as it is, where Unity snaps it to pixels on a pixel-perfect canvas.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform.rect;
        /// <summary>
        /// Only clears here, where Unity's base Graphic fills a quad over its rect.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
        protected override void OnEnable() { base.OnEnable(); active.Add(this); SetAllDirty(); }
        protected override void OnDisable() { active.Remove(this); base.OnDisable(); }

        // Engine.Render: active graphics whose vertices are dirty or whose rect changed rebuild their mesh.
        internal static void RebuildAll()
        {
            foreach (var graphic in active.ToArray())
            {
                if (!graphic || !graphic.IsActive()) continue;
                var rect = graphic.GetPixelAdjustedRect();
                if (!graphic.dirty && rect.Equals(graphic.built)) continue;
                graphic.dirty = false; graphic.built = rect;
                graphic.OnPopulateMesh(new VertexHelper());
            }
        }
    }

    public abstract class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic { }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(.96f, .96f, .96f), pressedColor = new Color(.78f, .78f, .78f),
            selectedColor = new Color(.96f, .96f, .96f), disabledColor = new Color(.78f, .78f, .78f, .5f)
        };
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Automatic = 3 }
        public Mode mode { get; set; }
    }

    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        bool m_Interactable = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                if (!value && EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject) EventSystem.current.SetSelectedGameObject(null);
            }
        }

        // False also when a CanvasGroup on this object or a parent is not interactable.
        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (var t = transform; t; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group && group.enabled && !group.interactable) return false;
            }
            return true;
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
        }
        /// <summary>
        /// These handlers change nothing here, where Unity's run the ColorBlock color transitions.
        /// </summary>
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
        public virtual void OnMove(AxisEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public UnityEvent onClick { get; set; } = new UnityEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) onClick.Invoke();
        }
    }

    // Horizontal, left to right: the handle's anchors follow the normalized value.
    public class Slider : Selectable, IDragHandler
    {
        float m_MinValue, m_MaxValue = 1, m_Value;
        bool m_WholeNumbers;
        public RectTransform handleRect { get; set; }
        public UnityEvent<float> onValueChanged { get; set; } = new UnityEvent<float>();
        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value); UpdateVisuals(); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value); UpdateVisuals(); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value); UpdateVisuals(); } }
        public virtual float value { get => wholeNumbers ? (float)Math.Round(m_Value) : m_Value; set => Set(value); }
        public float normalizedValue
        {
            get => minValue == maxValue ? 0 : Mathf.InverseLerp(minValue, maxValue, value);
            set => this.value = Mathf.Lerp(minValue, maxValue, value);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        protected virtual void Set(float input, bool sendCallback = true)
        {
            float newValue = Mathf.Clamp(input, minValue, maxValue);
            if (wholeNumbers) newValue = (float)Math.Round(newValue);
            if (m_Value == newValue) return;
            m_Value = newValue;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(newValue);
        }

        protected override void OnEnable() { base.OnEnable(); Set(m_Value, false); UpdateVisuals(); }

        void UpdateVisuals()
        {
            if (!handleRect) return;
            handleRect.anchorMin = new Vector2(normalizedValue, 0);
            handleRect.anchorMax = new Vector2(normalizedValue, 1);
        }

        bool MayDrag(PointerEventData eventData) => IsActive() && IsInteractable() && eventData.button == PointerEventData.InputButton.Left;

        // A press off the handle, or a drag, puts the value under the pointer along the handle's parent.
        void UpdateDrag(PointerEventData eventData)
        {
            var area = handleRect ? handleRect.parent as RectTransform : null;
            if (!area || area.rect.width <= 0) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, null, out var local);
            normalizedValue = Mathf.Clamp01((local.x - area.rect.x) / area.rect.width);
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!MayDrag(eventData)) return;
            base.OnPointerDown(eventData);
            if (!handleRect || !RectTransformUtility.RectangleContainsScreenPoint(handleRect, eventData.position)) UpdateDrag(eventData);
        }

        /// <summary>
        /// The value jumps to the pointer even after a press on the handle, where Unity keeps the
        /// press offset so the handle does not jump.
        /// </summary>
        public virtual void OnDrag(PointerEventData eventData) { if (MayDrag(eventData)) UpdateDrag(eventData); }

        public override void OnMove(AxisEventData eventData)
        {
            float step = wholeNumbers ? 1 : (maxValue - minValue) * .1f;
            if (!IsActive() || !IsInteractable()) base.OnMove(eventData);
            else if (eventData.moveDir == MoveDirection.Left) Set(value - step);
            else if (eventData.moveDir == MoveDirection.Right) Set(value + step);
            else base.OnMove(eventData);
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight = 0, BottomToTop = 2 }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }

    /// <summary>
    /// Only holds settings here: content is never scrolled or clamped, unlike Unity's ScrollRect.
    /// </summary>
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
    }

    /// <summary>
    /// Clips nothing here, where Unity's Mask hides children outside its graphic.
    /// </summary>
    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class Outline : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0, 0, 0, .5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public class GraphicRaycaster : UIBehaviour { }

    // Sets the canvas scale factor on enable and every frame.
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100;
        Canvas canvas;
        float prevScaleFactor = 1;

        protected override void OnEnable() { base.OnEnable(); canvas = GetComponent<Canvas>(); Handle(); }
        protected override void OnDisable() { SetScaleFactor(1); SetReferencePixelsPerUnit(100); base.OnDisable(); }
        protected virtual void Update() => Handle();

        protected virtual void Handle()
        {
            if (!canvas) return;
            // Any mode but ScaleWithScreenSize gives scale 1 here, where Unity's ConstantPixelSize
            // uses the scaler's scaleFactor setting.
            if (uiScaleMode == ScaleMode.ScaleWithScreenSize) HandleScaleWithScreenSize();
            else { SetScaleFactor(1); SetReferencePixelsPerUnit(referencePixelsPerUnit); }
        }

        protected virtual void HandleScaleWithScreenSize()
        {
            Vector2 screen = canvas.renderingDisplaySize;
            float x = screen.x / referenceResolution.x, y = screen.y / referenceResolution.y;
            // MatchWidthOrHeight at its default weight 0 matches the width.
            float scale = screenMatchMode == ScreenMatchMode.Expand ? Mathf.Min(x, y) : x;
            SetScaleFactor(scale);
            SetReferencePixelsPerUnit(referencePixelsPerUnit);
        }

        protected void SetScaleFactor(float scaleFactor)
        {
            if (scaleFactor == prevScaleFactor || !canvas) return;
            canvas.scaleFactor = scaleFactor;
            prevScaleFactor = scaleFactor;
        }

        protected void SetReferencePixelsPerUnit(float referencePixelsPerUnit) { } // plain: sprites keep no pixels-per-unit here
    }
}
