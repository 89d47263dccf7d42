/*
 * Creates uGUI widgets in code and wires inventory slots to the game session. HudWidgets builds
 * each control from a plain Box: a RectTransform with an Image. Buttons, slots, scroll lists and
 * search fields are layered onto those boxes, and all labels use the one font passed to the
 * constructor. InventorySlots sits on a slot button and shows the stock count for one item in
 * global storage or a machine's input or output. It turns clicks, right-clicks and drags into
 * session cursor calls, and a static source reference outlines the slot that started the current
 * selection. ItemArt loads item and liquid icon textures once and caches them.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FactoryPrototype
{
    public sealed class HudWidgets
    {
        /// <summary>
        /// Default colour for labels created without an explicit colour.
        /// </summary>
        public static readonly Color Text = new Color(.88f, .92f, .93f);
        /// <summary>
        /// Secondary text colour, used for the search placeholder.
        /// </summary>
        public static readonly Color Muted = new Color(.60f, .69f, .73f);
        public static readonly Color Panel = new Color(.055f, .075f, .09f, .97f);
        /// <summary>
        /// Applied to every label this instance creates.
        /// </summary>
        private readonly TMP_FontAsset font;

        public HudWidgets(TMP_FontAsset font) { this.font = font; }

        /// <summary>
        /// Anchor and pivot are set separately, so pos is measured from the anchor point in the
        /// parent to this box's pivot.
        /// </summary>
        public RectTransform Box(Transform parent, string name, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = pivot;
            rect.anchoredPosition = pos;
            rect.sizeDelta = size;
            var image = go.GetComponent<Image>();
            image.color = color;
            // Fully transparent boxes are used as layout containers, so they stop taking raycasts
            // and do not block clicks on what lies behind them.
            image.raycastTarget = color.a > 0;
            return rect;
        }

        public TextMeshProUGUI Label(Transform parent, string value, int size, Vector2 pos,
            Vector2 dimensions, Color? color = null)
        {
            var go = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var label = go.GetComponent<TextMeshProUGUI>();
            label.font = font;
            label.text = value;
            label.fontSize = size;
            label.color = color ?? Text;
            label.raycastTarget = false;
            label.textWrappingMode = TMPro.TextWrappingModes.Normal;
            var r = label.rectTransform;
            // Anchor and pivot at the parent's top-left corner, so pos is an offset from that
            // corner and a negative y moves the label down.
            r.anchorMin = r.anchorMax = r.pivot = Vector2.up;
            r.anchoredPosition = pos;
            r.sizeDelta = dimensions;
            return label;
        }

        public Button Button(Transform parent, string label, Vector2 pos, Vector2 size, Action action, bool right = false)
        {
            // With right set, the anchor moves to the parent's top-right while the pivot stays
            // top-left, so pos needs a negative x to keep the button inside the parent.
            var panel = Box(parent, label, right ? Vector2.one : Vector2.up, Vector2.up, pos, size, new Color(.13f, .18f, .21f));
            var button = panel.gameObject.AddComponent<Button>();
            button.targetGraphic = panel.GetComponent<Image>();
            // The colour-tint transition multiplies the Image colour by these tints, so components
            // above 1 brighten the dark base rather than replacing it.
            var colors = button.colors;
            colors.highlightedColor = new Color(1.3f, 1.7f, 1.7f);
            colors.pressedColor = WorldView.Ochre;
            colors.selectedColor = new Color(1.5f, 2.5f, 2.5f);
            colors.disabledColor = new Color(.45f, .49f, .51f);
            button.colors = colors;
            button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            // The delegate runs on every click; a no-op action is allowed, and Slot relies on
            // that.
            button.onClick.AddListener(() => action());
            panel.gameObject.AddComponent<HudFocus>();
            // The label is inset 10 px from the left and 4 px from the top and shrunk by 20 by 8
            // so the text keeps off the edges.
            Label(panel, label, 14, new Vector2(10, -4), size - new Vector2(20, 8)).alignment = TextAlignmentOptions.MidlineLeft;
            return button;
        }

        public Button IconButton(Transform parent, string name, string glyph, Vector2 pos,
            Action action, float size = 36)
        {
            // The prefab is loaded by resource path on every call and must contain a Button
            // component, which is fetched below.
            var prefab = Resources.Load<GameObject>("UI/SquareIconButton");
            if (!prefab)
                throw new InvalidOperationException("Missing shared SquareIconButton prefab");
            var buttonObject = UnityEngine.Object.Instantiate(prefab, parent, false);
            buttonObject.name = name;
            var rect = (RectTransform)buttonObject.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.up;
            rect.anchoredPosition = pos;
            rect.sizeDelta = new Vector2(size, size);
            var button = buttonObject.GetComponent<Button>();
            button.onClick.AddListener(() => action());
            button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            buttonObject.AddComponent<HudFocus>();
            // The glyph label is inset 2 px on each side of the square, for example 32 by 32
            // inside the default 36.
            var text = Label(
                buttonObject.transform, glyph, 22, new Vector2(2, -2), new Vector2(size - 4, size - 4));
            text.name = "Action glyph";
            text.alignment = TextAlignmentOptions.Center;
            return button;
        }

        public Button Slot(Transform parent, Action action, float size = 54)
        {
            // The empty caption still creates a TextMeshProUGUI child, and InventorySlots later
            // reuses it as the count label.
            var button = Button(parent, "", Vector2.zero, new Vector2(size, size), action);
            // The outer Image turns into a 1 px border colour around the darker face.
            button.GetComponent<Image>().color = new Color(.24f, .30f, .32f);
            var face = Box(button.transform, "Slot face", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero,
                new Color(.045f, .065f, .075f));
            face.anchorMax = Vector2.one;
            // Face offsets of 1 and -1 inset it by one pixel on every side, so the outer Image
            // shows only as a border.
            face.offsetMin = Vector2.one;
            face.offsetMax = -Vector2.one;
            // Moved to first sibling so it draws beneath the label and any icon added later.
            face.SetAsFirstSibling();
            // Raycasts go to the outer Image, which keeps the Button receiving clicks across the
            // border too.
            face.GetComponent<Image>().raycastTarget = false;
            // Hover and press tints now apply to the inner face instead of the border.
            button.targetGraphic = face.GetComponent<Image>();
            return button;
        }

        public void Surface(RectTransform panel)
        {
            var outline = panel.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(.25f, .30f, .31f);
            outline.effectDistance = new Vector2(1, -1);
            outline.useGraphicAlpha = false;
        }

        public void ItemIcon(Transform parent, Item item, Vector2 pos, Vector2 size) => ItemSymbol.Create(parent, item, pos, size, Liquid.None);

        /// <summary>
        /// Values up to 9999, negatives included, come back unchanged; for example 12345 becomes
        /// "12.3k" and 1500000 becomes "1.5m", with at most one decimal digit.
        /// </summary>
        public static string CompactCount(int value)
        {
            return value <= 9999 ? value.ToString() : value >= 1000000 ? (value / 1000000f).ToString("0.#") + "m" : (value / 1000f).ToString("0.#") + "k";
        }

        /// <summary>
        /// Same result as ItemIcon.
        /// </summary>
        public void Icon(Transform parent, Item item, Vector2 pos, Vector2 size) => ItemIcon(parent, item, pos, size);

        public RectTransform Grid(Transform parent, string name, int columns, Vector2 cell)
        {
            // A transparent box of zero size, so it catches no raycasts and its footprint comes
            // from its parent layout or the caller.
            var panel = Box(parent, name, Vector2.up, Vector2.up, Vector2.zero, Vector2.zero, Color.clear);
            var grid = panel.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = cell;
            grid.spacing = new Vector2(5, 5);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = columns;
            return panel;
        }

        public TMP_InputField Search(Transform parent, Vector2 position, Vector2 size, Action<string> changed)
        {
            var panel = Box(parent, "Search inventory and crafting", Vector2.up, Vector2.up, position, size,
                new Color(.08f, .12f, .13f));
            var field = panel.gameObject.AddComponent<TMP_InputField>();
            var text = Label(panel, "", 14, new Vector2(8, -4), size - new Vector2(16, 8));
            // Raycasts are enabled on the text so clicks over it still reach the input field.
            text.raycastTarget = true;
            var placeholder = Label(panel, "Search…", 14, new Vector2(8, -4), size - new Vector2(16, 8), Muted);
            // The panel doubles as the viewport, so typed text is clipped to the search box.
            field.textViewport = panel;
            field.textComponent = text;
            field.placeholder = placeholder;
            // Fires on every edit with the full current text, not only when editing ends.
            field.onValueChanged.AddListener(value => changed(value));
            return field;
        }

        public RectTransform Scroll(Transform parent, string name, Vector2 pos, Vector2 size)
        {
            var scroll = Box(parent, name, Vector2.up, Vector2.up, pos, size, new Color(.025f, .04f, .05f, .35f));
            var scrollRect = scroll.gameObject.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 28;
            // A white Image is used because Mask needs a graphic; showMaskGraphic false clips the
            // children without drawing it.
            var viewport = Box(scroll, "Viewport", Vector2.up, Vector2.up, Vector2.zero, size, Color.white);
            viewport.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            // Stretched with zero offsets so the viewport always matches the scroll box, whatever
            // size was passed above.
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = Vector2.zero;
            viewport.offsetMax = Vector2.zero;
            var content = Box(viewport, "Content", Vector2.up, Vector2.up, Vector2.zero,
                new Vector2(size.x, 0), Color.clear);
            // Content spans the viewport's width and stays pinned to its top, while the size
            // fitter grows its height down to fit the rows.
            content.anchorMax = Vector2.one;
            content.sizeDelta = Vector2.zero;
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 6;
            layout.padding = new RectOffset(4, 4, 4, 4);
            // The layout sets each child's width and height from its LayoutElement, so rows follow
            // the content width rather than their own sizeDelta.
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            content.gameObject.AddComponent<ContentSizeFitter>()
                .verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // The track sits 2 px in from the top-right corner, 6 px wide and 4 px shorter than
            // the scroll box.
            var track = Box(scroll, "Scroll track", Vector2.one, Vector2.one, new Vector2(-2, -2),
                new Vector2(6, size.y - 4), new Color(.14f, .19f, .21f));
            var handle = Box(track, "Handle", Vector2.zero, Vector2.zero,
                Vector2.zero, Vector2.zero, WorldView.Steel);
            // Stretched over the track so the Scrollbar can size and move it through its anchors.
            handle.anchorMax = Vector2.one;
            var scrollbar = track.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = handle.GetComponent<Image>();
            // BottomToTop matches the vertical ScrollRect, where a value of 1 means scrolled to
            // the top.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollRect.verticalScrollbar = scrollbar;
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            // Right padding leaves room for the track so rows do not sit under it.
            layout.padding.right = 16;
            scrollRect.viewport = viewport;
            scrollRect.content = content;
            // Only the content is returned, so callers add rows directly into the scrolling
            // layout.
            return content;
        }

        public Button Row(Transform parent, string label, Action action, float height = 36)
        {
            // The 280 width is overridden when the parent layout controls child width, as the
            // Scroll content does.
            var button = Button(parent, label, Vector2.zero, new Vector2(280, height), action);
            // Inside a layout that controls child height, this preferred height decides the row
            // height.
            button.gameObject.AddComponent<LayoutElement>().preferredHeight = height;
            return button;
        }

        public TextMeshProUGUI Paragraph(Transform parent, string text, float height, Color? color = null)
        {
            var label = Label(parent, text, 14, Vector2.zero, new Vector2(280, height), color);
            label.gameObject.AddComponent<LayoutElement>().preferredHeight = height;
            return label;
        }

        /// <summary>
        /// Destroy takes effect only at the end of the frame, so each child is deactivated first to
        /// hide it and drop it from layout at once; the deferral also keeps the enumeration valid.
        /// </summary>
        public static void Clear(Transform parent)
        {
            foreach (Transform child in parent)
            {
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }
    }

    /// <summary>
    /// Behaviour attached to one slot button: it reads the count from global storage when machine
    /// is null, otherwise from the machine's Input or Output.
    /// </summary>
    public sealed class InventorySlots : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
    {
        private PrototypeController game;
        private TextMeshProUGUI label;
        private RectTransform art;
        private Button button;
        private Outline sourceMark;
        private Item item;
        private Machine machine;
        /// <summary>
        /// global means no machine; output picks Output over Input; shortcutDrag marks a drag that
        /// started on a building item.
        /// </summary>
        private bool global, output, dragging, shortcutDrag;
        /// <summary>
        /// Optional visibility test, applied only to machine slots in Refresh.
        /// </summary>
        private Func<bool> visible;
        /// <summary>
        /// Shared by all slots: the slot whose click started the current cursor selection, together
        /// with the cursor object it filled, so the outline can be cleared once that cursor changes
        /// or empties.
        /// </summary>
        private static InventorySlots source;
        private static ItemCursor sourceCursor;

        public Item Item => item;
        public bool Global => global;
        public bool Dragging => dragging;

        public static InventorySlots Create(HudWidgets ui, RectTransform canvas, Transform parent,
            PrototypeController game, Item item, Machine machine = null, bool output = false, Func<bool> visible = null)
        {
            bool global = machine == null;
            // A no-op action, because real click handling is attached below once the slot
            // component exists.
            var button = ui.Slot(parent, () => { });
            button.name = (global ? "Global" : output ? "Output" : "Input") + " slot: " + item;
            var slot = button.gameObject.AddComponent<InventorySlots>();
            slot.game = game; slot.item = item; slot.machine = machine;
            slot.global = global; slot.output = output; slot.visible = visible; slot.button = button;
            // Takes the caption label that Slot left on the button; the face box carries only an
            // Image.
            slot.label = button.GetComponentInChildren<TextMeshProUGUI>();
            slot.label.fontSize = 13;
            slot.label.alignment = TextAlignmentOptions.BottomRight;
            var labelRect = slot.label.rectTransform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(2, 2);
            labelRect.offsetMax = new Vector2(-4, -2);
            if (item != Item.None)
            {
                // The icon is appended as the newest child, so it is picked up as the last child
                // on the next line.
                ui.ItemIcon(button.transform, item, new Vector2(6, -4), new Vector2(40, 40));
                slot.art = button.transform.GetChild(button.transform.childCount - 1) as RectTransform;
            }
            else
            {
                slot.label.text = "+";
                slot.label.alignment = TextAlignmentOptions.Center;
                slot.label.fontSize = 24;
            }
            // Moved last so the count draws above the icon.
            slot.label.transform.SetAsLastSibling();
            var hint = button.gameObject.AddComponent<HudHint>();
            if (item == Item.None)
                hint.Initialize(ui, canvas, global ? "Deposit held items" : "Deposit accepted items",
                    global ? "Empty storage space" : "Empty input space");
            else hint.ItemPopup(ui, canvas, game, item, false, () =>
            {
                if (global) return null;
                // For example, a non-belt output machine with OutputCapacity 20 and no unlimited
                // output gives "Output · take only · capacity 20".
                return output
                    ? (machine.Kind == Item.Chest || Catalog.IsBelt(machine.Kind) ? "Storage · deposit/take" : "Output · take only") +
                            (machine.UnlimitedOutput ? " · no storage cap" : " · capacity " + machine.OutputCapacity)
                    : "Input · capacity " + machine.InputCapacity(item) +
                        (machine.TripInUse && item == Item.DrillUpgrade ? " · in use"
                         : item == Item.Pack
                            ? " · using " + machine.SelectedPacks + " · strength " + game.Session.Config.PackStrength(machine.SelectedPacks).ToString("0.00")
                        : " · deposit/take uncommitted items") +
                        (machine.InputBlockReason(item) != null ? " · " + machine.InputBlockReason(item) : "");
            }, () => global ? game.Session.Factory.Global[item] : (output ? machine.Output : machine.Input)[item]);
            slot.sourceMark = button.gameObject.AddComponent<Outline>();
            slot.sourceMark.effectColor = WorldView.Cyan;
            slot.sourceMark.effectDistance = new Vector2(2, -2);
            slot.sourceMark.enabled = false;
            button.onClick.AddListener(() =>
            {
                // Left clicks are ignored while a drag is in progress, so the release that ends a
                // drag is not handled a second time as a click.
                if (!slot.dragging) slot.Act(PointerEventData.InputButton.Left);
            });
            button.gameObject.AddComponent<PointerAction>().Click = data =>
            {
                // Only the right button is handled here; left clicks come through onClick above.
                if (data.button == PointerEventData.InputButton.Right) slot.Act(data.button);
            };
            slot.Refresh();
            return slot;
        }

        /// <summary>
        /// Same as Create, without returning the slot.
        /// </summary>
        public static void Add(HudWidgets ui, RectTransform canvas, Transform parent,
            PrototypeController game, Item item, Machine machine = null, bool output = false, Func<bool> visible = null) =>
            Create(ui, canvas, parent, game, item, machine, output, visible);

        private void Act(PointerEventData.InputButton button)
        {
            var session = game.Session;
            // While the game is locked, paused, behind a modal or on an expedition, slot input
            // changes nothing.
            if (game.InputLocked || session.Paused || game.Hud.ModalOpen || session.Expedition != null) return;
            if (game.Hud.AssigningShortcut)
            {
                // In shortcut-assignment mode a click only assigns a matching item and returns
                // without touching the cursor.
                if (game.Hud.MatchesShortcut(item)) game.Hud.AssignShortcut(item);
                return;
            }
            game.Placing = Item.None;
            bool multiple = PrototypeController.ControlHeld || PrototypeController.ShiftHeld;
            // Read before the cursor call: only a plain click made while the cursor is empty can
            // start a new selection.
            bool selecting = session.Cursor.Count == 0 && !multiple;
            if (global)
                session.Cursor.Global(item, game.Selected, button == PointerEventData.InputButton.Right, multiple);
            else session.Cursor.Machine(machine, output, item, button == PointerEventData.InputButton.Right, multiple);
            // If that click left items on the cursor, this slot and that cursor become the shared
            // source that Refresh outlines.
            if (selecting && session.Cursor.Count > 0)
            {
                source = this;
                sourceCursor = session.Cursor;
            }
            session.Message = session.Cursor.Message;
            // Only this slot is refreshed; other slots update their counts on their own Refresh
            // calls.
            Refresh();
        }

        public void Refresh()
        {
            // Skipped while the parent is inactive; hidden slots refresh again once shown.
            if (!transform.parent.gameObject.activeSelf) return;
            if (!global)
                gameObject.SetActive((visible == null || visible()) &&
                    (!game.Hud.AssigningShortcut || game.Hud.MatchesShortcut(item)));
            int held = global ? game.Session.Factory.Global[item] : (output ? machine.Output : machine.Input)[item];
            if (art)
            {
                // The icon fills the slot minus 12, up to 70 px, and is centred; a 54 px slot
                // gives a 42 px icon at x 6, and a 100 px slot gives a 70 px icon at x 15 with 18
                // pt text.
                float slot = ((RectTransform)transform).rect.width;
                float icon = Mathf.Min(70, slot - 12);
                art.sizeDelta = Vector2.one * icon;
                art.anchoredPosition = new Vector2((slot - icon) / 2, -4);
                label.fontSize = slot >= 80 ? 18 : 13;
            }
            if (item != Item.None)
                label.text = held < (global ? 1000000 : 10000) ? held.ToString()
                    : HudWidgets.CompactCount(held);
            button.interactable = !game.InputLocked && !game.Session.Paused && !game.Hud.ModalOpen && game.Session.Expedition == null;
            // Clears the shared source once the session has a different cursor object or the
            // selected cursor has emptied.
            if (source && (!ReferenceEquals(sourceCursor, game.Session.Cursor) || sourceCursor.Count == 0))
            {
                source = null; sourceCursor = null;
            }
            sourceMark.enabled = dragging || ReferenceEquals(source, this);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // A drag starts only with the left button, on an enabled slot holding a real item,
            // with an empty cursor and no modifier key.
            if (game.InputLocked || eventData.button != PointerEventData.InputButton.Left ||
                !button.interactable || item == Item.None || game.Session.Cursor.Count > 0 ||
                PrototypeController.ControlHeld || PrototypeController.ShiftHeld) return;
            dragging = true;
            shortcutDrag = Catalog.IsBuilding(item);
            // Non-building items are picked up at drag start so the drag carries them; building
            // items wait for the drop or the end of the drag.
            if (!shortcutDrag) Act(PointerEventData.InputButton.Left);
            Refresh();
        }
        /// <summary>
        /// Left empty on purpose: the event system sends begin- and end-drag only to objects that
        /// also handle drag.
        /// </summary>
        public void OnDrag(PointerEventData eventData) { }
        public void OnDrop(PointerEventData eventData) {
            if (game.InputLocked || game.Hud.AssigningShortcut) return;
            // pointerDrag is the object the drag began on; drops from anything other than a
            // dragging slot, or from this slot itself, are ignored.
            var dragSource = eventData.pointerDrag ? eventData.pointerDrag.GetComponent<InventorySlots>() : null;
            if (dragSource == null || !dragSource.dragging || ReferenceEquals(dragSource, this)) return;
            // A building drag has picked nothing up yet, so the source is clicked first and this
            // slot second to move the item.
            if (dragSource.shortcutDrag) dragSource.Act(PointerEventData.InputButton.Left);
            Act(PointerEventData.InputButton.Left);
        }

        /// <summary>
        /// Drop runs before end-drag, so OnDrop above has already handled any release over a slot.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData)
        {
            if (!dragging) return;
            // A building drag released over neither a shortcut nor a slot, with the cursor still
            // empty, counts as a plain left click on the source slot.
            if (shortcutDrag && !(eventData.pointerEnter && eventData.pointerEnter.GetComponentInParent<BuildingShortcut>()) &&
                game.Session.Cursor.Count == 0 && !game.Hud.AssigningShortcut &&
                !(eventData.pointerEnter && eventData.pointerEnter.GetComponentInParent<InventorySlots>())) Act(PointerEventData.InputButton.Left);
            // Clearing dragging and then refreshing removes the drag outline.
            dragging = false;
            Refresh();
        }
    }

    public sealed partial class ItemArt
    {
        /// <summary>
        /// Per-item and per-liquid caches; entries are added only after their texture loads, so a
        /// failed lookup throws again on every later call.
        /// </summary>
        private static readonly Dictionary<Item, ItemArt> items = new Dictionary<Item, ItemArt>();
        private static readonly Dictionary<Liquid, ItemArt> liquids = new Dictionary<Liquid, ItemArt>();
        public readonly Texture2D Texture;
        public readonly Rect Uv;
        public float Aspect => Uv.width * Texture.width / (Uv.height * Texture.height);

        /// <summary>
        /// Throws at once when the texture resource is missing, so no entry without art is ever
        /// cached.
        /// </summary>
        private ItemArt(string resource, Rect uv)
        {
            Texture = Resources.Load<Texture2D>(resource);
            if (!Texture) throw new InvalidOperationException("Missing icon artwork: " + resource);
            Uv = uv;
        }

        public static ItemArt Get(Item item, Liquid liquid = Liquid.None)
        {
            // A liquid takes precedence over the item argument, and only Oil and Fuel are
            // accepted; any other liquid throws.
            if (liquid != Liquid.None)
            {
                if (!liquids.TryGetValue(liquid, out var fluid))
                {
                    string asset = liquid == Liquid.Oil ? "ItemOil" : liquid == Liquid.Fuel ? "ItemFuel"
                        : throw new ArgumentOutOfRangeException(nameof(liquid));
                    fluid = new ItemArt(asset, new Rect(0, 0, 1, 1));
                    liquids.Add(liquid, fluid);
                }
                return fluid;
            }
            // Item.None has no art and returns null rather than throwing.
            if (item == Item.None) return null;
            if (items.TryGetValue(item, out var value)) return value;
            // The full 0..1 rect samples the whole texture; only Ore uses a sub-rect.
            Rect uv = new Rect(0, 0, 1, 1);
            string resource;
            if (PaintedArt.TryGetConnectionSprite(item, 0, out var connectionSprite)) resource = connectionSprite;
            else if (item == Item.Ore) { resource = "FactorySupport"; uv = PaintedArt.Uv(4, 3, 2); }
            else resource = item == Item.Plate ? "ItemPlate" : item == Item.Gear ? "ItemGear"
                : item == Item.Salvage ? "ItemSalvage" : item == Item.Pack ? "ItemPack"
                : item == Item.DrillUpgrade ? "ItemDrillUpgrade"
                : throw new ArgumentOutOfRangeException(nameof(item));
            value = new ItemArt(resource, uv);
            items.Add(item, value);
            return value;
        }

        /// <summary>
        /// Largest rect of ratio Aspect that fits inside bounds, centred; for bounds 100 by 60 at
        /// the origin with Aspect 2, width is min(100, 120) = 100, height 50 and the result is (0,
        /// 5, 100, 50).
        /// </summary>
        public Rect Fit(Rect bounds)
        {
            float width = Mathf.Min(bounds.width, bounds.height * Aspect), height = width / Aspect;
            return new Rect(bounds.center.x - width / 2, bounds.center.y - height / 2, width, height);
        }
    }
}
