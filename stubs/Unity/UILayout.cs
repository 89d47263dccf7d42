// Stand-in for Unity: the UI auto-layout (layout element, vertical and grid groups, content size fitter, LayoutUtility).
using System.Collections.Generic;
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// In LayoutGroup.LayoutAll, content size fitters first set heights from LayoutUtility's
    /// preferred heights. Then vertical and grid groups place their children, outer groups before
    /// inner ones, through SetChildAlongAxis.
    /// </summary>
    public enum TextAnchor { UpperRight = 2 }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// Holds only preferredHeight here, where Unity's LayoutElement also has minimum, flexible and
    /// width settings and ignoreLayout.
    /// </summary>
    public class LayoutElement : UIBehaviour
    {
        public virtual float preferredHeight { get; set; } = -1;
    }

    public static class LayoutUtility
    {
        public static float GetPreferredHeight(RectTransform rect) => Height(rect, false);

        // As Unity: the minimum comes from a layout group; the preferred height is an enabled
        // LayoutElement's (when set) or else the larger of the group's and the text's, never below the minimum.
        internal static float Height(RectTransform rect, bool min)
        {
            var group = rect.GetComponent<LayoutGroup>();
            bool grouped = group && group.isActiveAndEnabled;
            float least = grouped ? group.Height(true) : 0;
            if (min) return least;
            var element = rect.GetComponent<LayoutElement>();
            var text = rect.GetComponent<TMP_Text>();
            float preferred = element && element.isActiveAndEnabled && element.preferredHeight >= 0 ? element.preferredHeight
                : Mathf.Max(grouped ? group.Height(false) : 0, text && text.isActiveAndEnabled ? text.preferredHeight : 0);
            return Mathf.Max(least, preferred);
        }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        internal static readonly List<LayoutGroup> active = new List<LayoutGroup>();
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
        protected RectTransform rectTransform => (RectTransform)transform;
        protected override void OnEnable() { base.OnEnable(); active.Add(this); }
        protected override void OnDisable() { active.Remove(this); base.OnDisable(); }
        internal abstract float Height(bool min);
        internal abstract void Arrange();

        protected List<RectTransform> rectChildren
        {
            get
            {
                var children = new List<RectTransform>();
                foreach (Transform child in transform) if (child is RectTransform rect && child.gameObject.activeInHierarchy) children.Add(rect);
                return children;
            }
        }

        // Engine.Render, before the graphics: size fitters, then groups from the outside in.
        internal static void LayoutAll()
        {
            // Every fitter and group runs on each render here, where Unity lays out only rects
            // marked dirty.
            foreach (var fitter in ContentSizeFitter.active.ToArray()) if (fitter && fitter.isActiveAndEnabled) fitter.Fit();
            var groups = active.FindAll(group => group && group.isActiveAndEnabled);
            groups.Sort((a, b) => Depth(a.transform).CompareTo(Depth(b.transform)));
            foreach (var group in groups) group.Arrange();
        }

        static int Depth(Transform t) { int depth = 0; for (; t; t = t.parent) depth++; return depth; }

        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            var size = rectTransform.rect.size;
            float required = requiredSpaceWithoutPadding + (axis == 0 ? padding.horizontal : padding.vertical);
            float alignment = (axis == 0 ? (int)childAlignment % 3 : (int)childAlignment / 3) * .5f;
            return (axis == 0 ? padding.left : padding.top) + ((axis == 0 ? size.x : size.y) - required) * alignment;
        }

        // Anchors the child to the top-left and puts it pos from the top-left edge along the axis, size long.
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
        {
            rect.anchorMin = rect.anchorMax = Vector2.up;
            var sizeDelta = rect.sizeDelta;
            var anchored = rect.anchoredPosition;
            if (axis == 0) { sizeDelta.x = size; anchored.x = pos + size * rect.pivot.x; }
            else { sizeDelta.y = size; anchored.y = -pos - size * (1 - rect.pivot.y); }
            rect.sizeDelta = sizeDelta;
            rect.anchoredPosition = anchored;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    // Children stack down from the top; a controlled width fills the padded width (width is always force-expanded here).
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        float ChildHeight(RectTransform child, bool min) => childControlHeight ? LayoutUtility.Height(child, min) : child.sizeDelta.y;

        internal override float Height(bool min)
        {
            var children = rectChildren;
            float height = padding.vertical - (children.Count > 0 ? spacing : 0);
            foreach (var child in children) height += ChildHeight(child, min) + spacing;
            return height;
        }

        internal override void Arrange()
        {
            var children = rectChildren;
            var size = rectTransform.rect.size;
            float width = size.x - padding.horizontal, least = Height(true), preferred = Height(false), pos = padding.top;
            float flexible = childForceExpandHeight ? children.Count : 0;
            if (flexible == 0 && preferred < size.y) pos = GetStartOffset(1, preferred - padding.vertical);
            float lerp = least == preferred ? 0 : Mathf.Clamp01((size.y - least) / (preferred - least));
            float extra = flexible > 0 && size.y > preferred ? (size.y - preferred) / flexible : 0;
            foreach (var child in children)
            {
                if (childControlWidth) SetChildAlongAxis(child, 0, GetStartOffset(0, width), width);
                else SetChildAlongAxis(child, 0, GetStartOffset(0, child.sizeDelta.x), child.sizeDelta.x);
                float height = Mathf.Lerp(ChildHeight(child, true), ChildHeight(child, false), lerp) + extra;
                if (childControlHeight) SetChildAlongAxis(child, 1, pos, height);
                else SetChildAlongAxis(child, 1, pos + (height - child.sizeDelta.y) * ((int)childAlignment / 3 * .5f), child.sizeDelta.y);
                pos += height + spacing;
            }
        }
    }

    // Cells fill rows from the start corner (horizontal start axis).
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperRight = 1 }
        public enum Constraint { Flexible = 0, FixedColumnCount = 1 }
        public Corner startCorner { get; set; }
        public Vector2 cellSize { get; set; } = new Vector2(100, 100);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;

        int Columns(int count) =>
            constraint == Constraint.FixedColumnCount ? constraintCount
            : Mathf.Max(1, Mathf.FloorToInt((rectTransform.rect.width - padding.horizontal + spacing.x + .001f) / (cellSize.x + spacing.x)));

        internal override float Height(bool min)
        {
            int count = rectChildren.Count;
            int rows = Mathf.CeilToInt(count / (float)Columns(count) - .001f);
            return padding.vertical + (cellSize.y + spacing.y) * rows - spacing.y;
        }

        internal override void Arrange()
        {
            var children = rectChildren;
            int count = children.Count;
            if (count == 0) return;
            int columns = Mathf.Clamp(Columns(count), 1, count), rows = Mathf.CeilToInt(count / (float)columns);
            float startX = GetStartOffset(0, columns * cellSize.x + (columns - 1) * spacing.x);
            float startY = GetStartOffset(1, rows * cellSize.y + (rows - 1) * spacing.y);
            for (int i = 0; i < count; i++)
            {
                int x = i % columns, y = i / columns;
                if ((int)startCorner % 2 == 1) x = columns - 1 - x;
                if ((int)startCorner / 2 == 1) y = rows - 1 - y;
                SetChildAlongAxis(children[i], 0, startX + (cellSize.x + spacing.x) * x, cellSize.x);
                SetChildAlongAxis(children[i], 1, startY + (cellSize.y + spacing.y) * y, cellSize.y);
            }
        }
    }

    /// <summary>
    /// Fits only the height here, where Unity's fitter also has a horizontal fit and a minimum-size
    /// mode.
    /// </summary>
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, PreferredSize }
        internal static readonly List<ContentSizeFitter> active = new List<ContentSizeFitter>();
        public FitMode verticalFit { get; set; }
        protected override void OnEnable() { base.OnEnable(); active.Add(this); }
        protected override void OnDisable() { active.Remove(this); base.OnDisable(); }

        // Sets the height, with the current anchors, to the preferred layout height.
        internal void Fit()
        {
            if (verticalFit == FitMode.Unconstrained) return;
            var rect = (RectTransform)transform;
            float parent = rect.parent is RectTransform parentRect ? parentRect.rect.height : 0;
            var size = rect.sizeDelta;
            size.y = LayoutUtility.GetPreferredHeight(rect) - parent * (rect.anchorMax.y - rect.anchorMin.y);
            rect.sizeDelta = size;
        }
    }
}
