/*
 * Each frame, keeps one floating marker per reveal in the current session, places it on the canvas
 * so its arrow points at the revealed deposit, and dismisses it for good once the deposit has been
 * on screen, unobstructed, for three seconds in a row. Initialize must run first to supply the
 * controller, HUD, widget factory and canvas. LateUpdate then rebuilds the markers when the
 * session object changes, creates missing ones, and places each in Id order. It picks a spot above
 * the rock or on the edge of the free area, avoiding HUD blocking rects and markers already placed
 * this frame. DiscoveryArrow draws the triangle whose Direction the placement pass sets.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FactoryPrototype
{
    public sealed class DiscoveryMarkers : MonoBehaviour
    {
        private PrototypeController game;
        private PrototypeHud hud;
        private HudWidgets ui;
        private RectTransform canvas;
        private GameSession session;
        /// <summary>
        /// Entries are removed only on a session change, so dismissed markers stay with Dismissed
        /// set, and that keeps a reveal from getting a new marker.
        /// </summary>
        private readonly Dictionary<RevealResult, Marker> markers = new();

        public void Initialize(PrototypeController controller, PrototypeHud owner, HudWidgets widgets,
            RectTransform root)
        {
            game = controller;
            hud = owner;
            ui = widgets;
            canvas = root;
        }

        /// <summary>
        /// Counts every undismissed marker, including ones hidden this frame because the HUD is
        /// inactive or no free spot was found.
        /// </summary>
        public int ActiveCount => markers.Values.Count(m => !m.Dismissed);

        /// <summary>
        /// Builds a 176x38 panel with an icon, a title and a pointer child, with raycasts off on
        /// the group and image so the marker never takes clicks meant for what lies beneath.
        /// </summary>
        private Marker Create(RevealResult result)
        {
            var root = ui.Box(canvas, result.Oil ? "Oil discovery" : "Iron discovery", Vector2.zero, new(0.5f, 0.5f),
                Vector2.zero, new(176, 38), HudWidgets.Panel);
            ui.Surface(root);
            root.GetComponent<Outline>().effectColor = new(.16f, .65f, .8f);
            var group = root.gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;
            root.GetComponent<Image>().raycastTarget = false;
            ItemSymbol.Create(root, result.Oil ? Item.Extractor : Item.Ore, new Vector2(10, -8), new Vector2(22, 22),
                result.Oil ? Liquid.Oil : Liquid.None);
            ui.Label(root, result.Oil ? "Oil discovery" : "Iron discovery", 14, new Vector2(40, -5),
                    new Vector2(122, 28))
                .alignment = TextAlignmentOptions.Left;
            var arrowObject = new GameObject("Discovery pointer", typeof(RectTransform), typeof(DiscoveryArrow));
            arrowObject.transform.SetParent(root, false);
            var arrow = (RectTransform)arrowObject.transform;
            // This left-middle anchoring is temporary: LateUpdate re-anchors the arrow to the
            // panel centre before positioning it.
            arrow.anchorMax = arrow.anchorMin = new(0, .5f);
            arrow.pivot = Vector2.one * .5f;
            arrow.anchoredPosition = new(16, 0);
            arrow.sizeDelta = Vector2.one * 32;
            var pointer = arrowObject.GetComponent<DiscoveryArrow>();
            pointer.color = new(.18f, .73f, 1);
            pointer.raycastTarget = false;
            return new() { Root = root, Arrow = pointer };
        }

        private void LateUpdate()
        {
            // Nothing runs until both the controller and its session exist.
            if (game?.Session == null) return;
            // A different session object makes every marker stale, so their objects are destroyed
            // and the dictionary cleared before the new session's reveals are read.
            if (session != game.Session)
            {
                foreach (var marker in markers.Values)
                    if (marker.Root) Destroy(marker.Root.gameObject);
                markers.Clear();
                session = game.Session;
            }

            // Only ever adds; the ContainsKey guard keeps a reveal to a single marker.
            foreach (var result in session.Reveals)
                if (!markers.ContainsKey(result)) markers.Add(result, Create(result));

            // The timer advances only when visible (no expedition, not paused), and markers are
            // shown only when active, which also needs no modal open.
            var visible = session.Expedition == null && !session.Paused;
            var active = visible && !hud.ModalOpen;
            var blocking = hud.BlockingRects(true);
            // Collects the screen rects of markers placed earlier this frame, so later markers
            // avoid them; ordering by Id keeps that priority stable between frames.
            var used = new List<Rect>();
            float scale = canvas.GetComponent<Canvas>().scaleFactor;
            foreach (var pair in markers.OrderBy(p => p.Key.Id))
            {
                var result = pair.Key;
                var marker = pair.Value;
                var location = result.ResourceLocation(session.Factory);
                // A changed resource location restarts the three-second count.
                if (marker.LastLocation != location)
                {
                    marker.VisibleSeconds = 0;
                    marker.LastLocation = location;
                }

                // Counts as seen only if the cell is explored, still has an exposed resource, no
                // modal is open, and the resource square is fully on camera and clear of blocking
                // rects.
                bool onScreen = location.HasValue && session.Factory.Exploration.Contains(location.Value) &&
                                session.Factory.HasExposedResource(location.Value) && !hud.ModalOpen &&
                                ResourceVisible(game.ViewCamera, location.Value, blocking);
                marker.VisibleSeconds = VisibilityTime(marker.VisibleSeconds, Time.unscaledDeltaTime,
                    visible, onScreen);
                // Dismissal is permanent: three accumulated seconds seen, or a reveal whose
                // location is gone.
                if (marker.VisibleSeconds >= 3 || !location.HasValue) marker.Dismissed = true;
                marker.Root.gameObject.SetActive(active && !marker.Dismissed);
                if (!active || marker.Dismissed) continue;

                // Adds 0.5 to aim at the centre of the cell rather than its corner.
                var worldCenter = (Vector2)location.Value + Vector2.one * .5f;
                var rockScreen = (Vector2)game.ViewCamera.WorldToScreenPoint(worldCenter);
                var cameraRect = game.ViewCamera.pixelRect;
                var pointerRect = cameraRect;
                // Only rects spanning the full camera width (top or bottom bars) shrink the
                // pointer area; for example, a top bar starting at y 1000 on a 1080-high camera
                // lowers pointerRect.yMax to 1000. Narrower rects are handled later by Fits.
                foreach (var rect in blocking)
                    if (rect.xMin <= cameraRect.xMin && rect.xMax >= cameraRect.xMax)
                    {
                        if (rect.yMax >= cameraRect.yMax)
                            pointerRect.yMax = Mathf.Min(pointerRect.yMax, rect.yMin);
                        if (rect.yMin <= cameraRect.yMin)
                            pointerRect.yMin = Mathf.Max(pointerRect.yMin, rect.yMax);
                    }

                var direction = (rockScreen - cameraRect.center).normalized;
                // A rock at the exact centre normalizes to zero, so the direction falls back to
                // down.
                if (direction.sqrMagnitude < .01f) direction = Vector2.down;
                // extent is half the marker size in screen pixels plus 32 scaled pixels of room
                // for the arrow; inset adds 10 more, so area is where the marker centre may go.
                var baseExtent = marker.Root.sizeDelta * scale * .5f;
                var extent = baseExtent + Vector2.one * 32 * scale;
                var inset = extent + Vector2.one * 10;
                var area = Rect.MinMaxRect(pointerRect.xMin + inset.x, pointerRect.yMin + inset.y,
                    pointerRect.xMax - inset.x, pointerRect.yMax - inset.y);
                bool rockVisible = cameraRect.Contains(rockScreen);
                // For a visible rock the marker sits above it, by half its height plus 26 scaled
                // pixels.
                var desired = rockScreen + new Vector2(0, baseExtent.y + 26 * scale);
                if (!rockVisible)
                {
                    // Walks from the area centre along the direction until the first edge. For an
                    // 800x400 area and direction (0.8, 0.6), the x limit is 400/0.8 = 500 and the
                    // y limit is 200/0.6 ≈ 333, so the marker lands on the top edge. Max avoids
                    // dividing by zero.
                    float distance = Mathf.Min(area.width * .5f / Mathf.Max(.0001f, Mathf.Abs(direction.x)),
                        area.height * .5f / Mathf.Max(.0001f, Mathf.Abs(direction.y)));
                    desired = area.center + direction * distance;
                }

                desired = new(Mathf.Clamp(desired.x, area.xMin, area.xMax),
                    Mathf.Clamp(desired.y, area.yMin, area.yMax));
                var position = desired;
                bool found = Fits(position);
                // A spot fits when the marker rect, arrow room included, overlaps no blocking rect
                // and no marker placed this frame.
                bool Fits(Vector2 p)
                {
                    var rect = new Rect(p - extent, extent * 2);
                    return !blocking.Any(r => r.Overlaps(rect)) && !used.Any(r => r.Overlaps(rect));
                }

                // Fallback search keeps the fitting point nearest to desired by squared distance.
                // For off-screen rocks it first tries the area border in 16 scaled pixel steps,
                // then a grid stepped by the marker size plus 8 scaled pixels.
                if (!found)
                {
                    float best = float.PositiveInfinity;
                    void Consider(Vector2 p)
                    {
                        float score = (p - desired).sqrMagnitude;
                        if (score < best && Fits(p))
                        {
                            best = score;
                            position = p;
                            found = true;
                        }
                    }

                    if (!rockVisible)
                    {
                        for (float x = area.xMin; x <= area.xMax; x += 16 * scale)
                        {
                            Consider(new(x, area.yMin));
                            Consider(new(x, area.yMax));
                        }

                        for (float y = area.yMin; y <= area.yMax; y += 16 * scale)
                        {
                            Consider(new(area.xMin, y));
                            Consider(new(area.xMax, y));
                        }
                    }

                    if (!found)
                        for (float y = area.yMin; y <= area.yMax; y += baseExtent.y * 2 + 8 * scale)
                            for (float x = area.xMin; x <= area.xMax; x += baseExtent.x * 2 + 8 * scale)
                                Consider(new(x, y));
                }

                // With no fitting spot the marker is hidden this frame only and tried again next
                // frame.
                marker.Root.gameObject.SetActive(found);
                if (!found) continue;
                // Dividing by the canvas scale factor converts screen pixels back to canvas units.
                marker.Root.anchoredPosition = position / scale;
                var pointDirection = (rockScreen - position).normalized;
                marker.Arrow.rectTransform.anchorMax = marker.Arrow.rectTransform.anchorMin = Vector2.one * .5f;
                // Puts the arrow just outside the panel along the pointing direction; with
                // direction (1, 0) on a 176-wide panel it sits 102 units right of centre.
                marker.Arrow.rectTransform.anchoredPosition = Vector2.Scale(
                    pointDirection, marker.Root.sizeDelta * .5f + Vector2.one * 14);
                marker.Arrow.Direction = pointDirection;
                marker.Arrow.SetVerticesDirty();
                used.Add(new(position - extent, extent * 2));
            }
        }

        private sealed class Marker
        {
            public RectTransform Root;
            public DiscoveryArrow Arrow;
            public float VisibleSeconds;
            public bool Dismissed;
            public Vector2Int? LastLocation;
        }

        /// <summary>
        /// While active, seen time accumulates, and any unseen frame resets it to 0, so the three
        /// seconds must be continuous; while inactive it is frozen.
        /// </summary>
        public static float VisibilityTime(float previous, float dt, bool active, bool visible)
            => active ? visible ? previous + dt : 0 : previous;

        /// <summary>
        /// Checks the inner 18%–82% square of the cell. Positive z keeps cells behind the camera
        /// out; both corners must lie in the camera's pixel rect, and no blocking rect may overlap
        /// the square.
        /// </summary>
        public static bool ResourceVisible(Camera camera, Vector2Int cell, IReadOnlyList<Rect> blocking)
        {
            var low = camera.WorldToScreenPoint((Vector2)cell + Vector2.one * .18f);
            var high = camera.WorldToScreenPoint((Vector2)cell + Vector2.one * .82f);
            var resource = Rect.MinMaxRect(low.x, low.y, high.x, high.y);
            bool inside = low.z > 0 && camera.pixelRect.Contains(resource.min) &&
                          camera.pixelRect.Contains(resource.max);
            return inside && !blocking.Any(r => r.Overlaps(resource));
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class DiscoveryArrow : MaskableGraphic
    {
        public Vector2 Direction = Vector2.up;

        /// <summary>
        /// Draws one triangle: the tip lies 0.47 of the smaller side ahead along Direction, and the
        /// base corners lie 0.7 of that back and 0.65 to each side. A near-zero Direction points
        /// up.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            var rect = GetPixelAdjustedRect();
            var center = rect.center;
            float radius = Mathf.Min(rect.width, rect.height) * .47f;
            var forward = Direction.sqrMagnitude > .01f ? Direction.normalized : Vector2.up;
            var side = new Vector2(-forward.y, forward.x);
            var points = new[] { center + forward * radius, center - forward * radius * .7f + side * radius * .65f,
                center - forward * radius * .7f - side * radius * .65f };
            foreach (var point in points) mesh.AddVert(point, color, Vector2.zero);
            mesh.AddTriangle(0, 1, 2);
        }
    }
}
