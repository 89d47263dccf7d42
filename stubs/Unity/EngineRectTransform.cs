// Stand-in for Unity: RectTransform geometry, Canvas and an orthographic Camera, on a 1600x900 screen.
using System.Linq;

namespace UnityEngine
{
    /// Geometry as Unity computes it: the rect follows the parent's rect, the anchors, the pivot and sizeDelta.
    public sealed class RectTransform : Transform
    {
        float depth;
        RectTransform() { }
        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchoredPosition { get; set; }

        Rect ParentRect => parent is RectTransform p ? p.rect : default;
        public Rect rect
        {
            get
            {
                var size = Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        /// The point in the parent's rect where anchoredPosition 0 puts the pivot.
        Vector2 Reference => ParentRect.min + Vector2.Scale(ParentRect.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
        public override Vector3 localPosition
        {
            get { var p = Reference + anchoredPosition; return new Vector3(p.x, p.y, depth); }
            set { anchoredPosition = (Vector2)value - Reference; depth = value.z; }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }

        /// Bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    public enum RenderMode { ScreenSpaceOverlay }

    /// A root overlay canvas spans the screen over its scale factor, so its world space is screen pixels.
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        RenderMode mode;
        float scale = 1;
        Canvas() { }
        /// <summary>
        /// Fit applies only when the canvas is added or renderMode or scaleFactor is set, and only
        /// while it has no parent. A canvas that becomes a root later is not refitted, while Unity
        /// keeps every root overlay canvas sized to the screen.
        /// </summary>
        public RenderMode renderMode { get => mode; set { mode = value; Fit(); } }
        public float scaleFactor { get => scale; set { scale = value; Fit(); } }
        public float referencePixelsPerUnit { get; set; } = 100;
        public int sortingOrder { get; set; }
        public Vector2 renderingDisplaySize => new Vector2(Screen.width, Screen.height);

        public delegate void WillRenderCanvases();
        /// Raised by ForceUpdateCanvases and every frame before Engine.Render.
        public static event WillRenderCanvases willRenderCanvases;
        public static void ForceUpdateCanvases() => willRenderCanvases?.Invoke();

        internal override void Added() => Fit();

        void Fit()
        {
            if (mode != RenderMode.ScreenSpaceOverlay || transform.parent || transform is not RectTransform rt) return;
            var screen = new Vector2(Screen.width, Screen.height);
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(.5f, .5f);
            rt.sizeDelta = screen / scale;
            rt.anchoredPosition = screen / 2;
            rt.localScale = new Vector3(scale, scale, scale);
        }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    /// Orthographic only: transform.position is the view centre, orthographicSize half the view height.
    public sealed class Camera : Behaviour
    {
        Camera() { }
        public static Camera main => Engine.objects.Where(o => o.tag == "MainCamera" && o.activeInHierarchy)
            .Select(o => o.GetComponent<Camera>()).FirstOrDefault(c => c && c.isActiveAndEnabled);
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);
        float Unit => 2 * orthographicSize / pixelRect.height;

        /// <summary>
        /// The camera is always treated as orthographic, whatever the orthographic property holds.
        /// Unity applies a perspective projection when orthographic is false.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            var c = transform.position;
            var offset = ((Vector2)p - pixelRect.center) * Unit;
            return new Vector3(c.x + offset.x, c.y + offset.y, c.z + p.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var c = transform.position;
            var screen = new Vector2(p.x - c.x, p.y - c.y) / Unit + pixelRect.center;
            return new Vector3(screen.x, screen.y, p.z - c.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 p) =>
            ScreenToWorldPoint(new Vector3(pixelRect.x + p.x * pixelRect.width, pixelRect.y + p.y * pixelRect.height, p.z));
    }
}
