/*
 * Builds and drives the whole screen-space HUD for the factory and expedition views from code,
 * with no scene assets. Initialize creates every panel once, and the status bar, tray, queue,
 * inspector, inventory, dialog overlay and held-item cursor stay alive for the session; after that
 * they are only shown, hidden or resized. Refresh is the per-update entry point. It syncs
 * visibility with the session, keeps keyboard focus valid, calls Layout to size panels to the
 * canvas, and rewrites the text at most ten times a second. Open and CloseModal share the single
 * overlay and its dialog, and they save and restore the selected UI object. BlockingRects and
 * IsPointerOverPanel report the screen areas where world input must be ignored.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Runtime.CompilerServices; using TMPro; using UnityEngine; using UnityEngine.EventSystems; using UnityEngine.InputSystem; using UnityEngine.InputSystem.UI; using UnityEngine.UI;
namespace FactoryPrototype;
/// <summary>
/// Initialize must run before any other member is used, because nearly every field is created there
/// and Refresh reads them without null checks.
/// </summary>
public sealed class PrototypeHud : MonoBehaviour
{
    /// <summary>
    /// assignment holds the tray slot index being reassigned from the inventory; -1 means no
    /// assignment is in progress, which is what AssigningShortcut tests.
    /// </summary>
    private readonly List<CanvasGroup> travelDim = new(); private readonly List<InventorySlots> globalSlots = new(); private readonly List<BuildingShortcut> shortcuts = new(); private int assignment = -1;
    private PrototypeController game; private CanvasGroup travelControls; private HudWidgets ui;
    private RectTransform canvas, top, tray, inspector, content, overlay, dialog, entityActions;
    private TextMeshProUGUI status, message, title, detail;
    private Button inventoryButton;
    private SessionMenu sessionMenu;
    public SessionMenu.Page MenuPage => sessionMenu.Current;
    public void TogglePause() { if (!game.InputLocked) sessionMenu.Toggle(); }
    /// <summary>
    /// Unity's overloaded bool treats a missing or destroyed search field as false, so every
    /// building matches until the field exists. The match is a case-insensitive substring test, so
    /// typing "belt" matches both conveyor buttons.
    /// </summary>
    public bool MatchesShortcut(Item item) => Catalog.IsBuilding(item) && (!search || Catalog.Name(item).IndexOf(search.text, StringComparison.OrdinalIgnoreCase) >= 0);
    /// <summary>
    /// inventoryRequested records that the player explicitly opened the inventory, so Refresh keeps
    /// it visible even with no building selected.
    /// </summary>
    private RectTransform storage, storageContent, cursorPanel, recipeGrid, queue; private TMP_InputField search; private CraftingPanel crafting; private TextMeshProUGUI searchFeedback, inventoryHeading; private bool inventoryRequested; private Machine inspectedMachine; private TextMeshProUGUI cursorLabel; private ItemSymbol cursorSymbol; private int category; private bool trayOpen = true; private bool craftingExpanded = true; private Button craftingToggle, discardButton; private ActionSymbol craftingChevron; private RectTransform headerIcon;
    private DiscoveryMarkers discoveryMarkers;
    private MachineInspector machineInspector; private BeltHoverPanel beltHover;
    public bool AssigningShortcut => assignment >= 0; public int AssignmentIndex => assignment;
    /// <summary>
    /// -1 never equals a real fluid revision, so the next RefreshDiscardSelection always recomputes
    /// the snapshot.
    /// </summary>
    private int discardRevision = -1;
    private ExpeditionHud expeditionHud;
    /// <summary>
    /// Records whether an expedition existed when the discard snapshot was taken; a change forces a
    /// new snapshot even at the same fluid revision.
    /// </summary>
    private bool discardDetached;
    /// <summary>
    /// True only while the inventory is open and an arrow key is physically held; Refresh uses it
    /// to give focus to a slot when nothing is selected.
    /// </summary>
    public bool KeyboardNavigating => InventoryOpen && Keyboard.current != null && (Keyboard.current.leftArrowKey.isPressed || Keyboard.current.rightArrowKey.isPressed || Keyboard.current.upArrowKey.isPressed || Keyboard.current.downArrowKey.isPressed);
    /// <summary>
    /// GetComponentsInChildren skips inactive objects by default, so only a focused field in a
    /// visible panel counts as typing. Shortcut keys check this so letters typed into search are
    /// not treated as commands.
    /// </summary>
    public bool TextEntry => canvas && canvas.GetComponentsInChildren<TMP_InputField>().Any(input => input.isFocused);
    private GameplayConfiguration Config => game.Session.Config;
    public FluidSection DiscardSelection { get; private set; }
    public bool InventoryOpen => storage && storage.gameObject.activeSelf;
    /// <summary>
    /// Hints stay available inside the recipe picker because its icons rely on item popups, and
    /// every other dialog suppresses them.
    /// </summary>
    public bool SuppressHints => ModalOpen && modal != "choose recipe";
    public bool ReturnConfirmationOpen => ModalOpen && modal == "return home";
    /// <summary>
    /// modal holds the name passed to Open and is compared by string elsewhere. refreshAt is the
    /// unscaled time before which the throttled text updates are skipped.
    /// </summary>
    private GameObject restoreFocus; private string modal; private float refreshAt;
    public bool ModalOpen => overlay && overlay.gameObject.activeSelf;

    /// <summary>
    /// Construction order matters: grids must exist before BuildStorage fills them, and
    /// RebuildInspector runs last so that detail exists before the first Refresh writes to it.
    /// </summary>
    public void Initialize(PrototypeController controller, TMP_FontAsset font)
    {
        game = controller; ui = new(font);
        var rootObject = new GameObject("Prototype HUD", typeof(RectTransform), typeof(Canvas), typeof(HudScale), typeof(GraphicRaycaster), typeof(CanvasGroup)); travelControls = rootObject.GetComponent<CanvasGroup>();
        var root = rootObject.GetComponent<Canvas>(); root.renderMode = RenderMode.ScreenSpaceOverlay;
        // At a 1600×900 reference, Expand mode scales so that neither canvas dimension falls below
        // the reference. A 1920×1080 screen therefore gives scale 1.2 and a 1600×900 canvas, while
        // a narrower aspect keeps 900 in height and widens the canvas instead.
        var scaler = rootObject.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new(1600, 900); scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
        canvas = (RectTransform)rootObject.transform;
        discoveryMarkers = rootObject.AddComponent<DiscoveryMarkers>(); discoveryMarkers.Initialize(game, this, ui, canvas);
        // Without an EventSystem no button receives clicks or focus. One is created only if the
        // scene has none, and it uses the Input System UI module to match the Input System
        // keyboard and mouse reads used here.
        if (!FindAnyObjectByType<EventSystem>()) new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));

        // Anchoring top-left and then setting anchorMax to one makes the 62-unit bar stretch
        // across the full width at the top.
        top = ui.Box(canvas, "Status bar", Vector2.up, Vector2.up, Vector2.zero, new(0, 62), HudWidgets.Panel); top.anchorMax = Vector2.one;
        ui.Label(top, "FOUNDRY / FIELD", 18, new(18, -8), new(215, 25), new(.91f, .65f, .3f));
        status = ui.Label(top, "", 13, new(18, -35), new(510, 22), HudWidgets.Muted);
        inventoryButton = ui.Button(top, "Inventory [E]", new(-252, -12), new(126, 36), () => OpenInventory(), true); ui.Button(top, "Guide [H]", new(-120, -12), new(104, 36), () => OpenHelp(), true);
        // The tray is anchored at the bottom centre and raised 36 units, which clears the 30-unit
        // message strip along the bottom edge.
        tray = ui.Grid(canvas, "Building shortcuts", 8, new(43, 42)); tray.pivot = tray.anchorMax = tray.anchorMin = new(.5f, 0); tray.anchoredPosition = new(0, 36); tray.sizeDelta = new(379, 89);
        // Sixteen shortcut buttons fill two rows of eight. Each defaults to the building at the
        // same catalog index, or to Item.None when the catalog has fewer buildings.
        for (int i = 0; i < 16; i++) shortcuts.Add(BuildingShortcut.Create(ui, canvas, tray, game, i, i < Catalog.Buildings.Length ? Catalog.Buildings[i] : Item.None));
        // The queue sits bottom-left beside the tray; Layout later recomputes its column count so
        // the two never overlap.
        queue = ui.Grid(canvas, "Factory queue", 9, new(42, 34)); queue.pivot = queue.anchorMax = queue.anchorMin = Vector2.zero; queue.anchoredPosition = new(12, 36); queue.sizeDelta = new(418, 73); CraftQueue.Create(ui, canvas, queue, game);
        inspector = ui.Box(canvas, "Inspector", Vector2.one, Vector2.one, new(-12, -74), new(440, 310), HudWidgets.Panel);
        ui.Surface(inspector);
        // Variable content owns its natural height; the panel grows to the screen limit instead of forcing a scroll gap.
        headerIcon = ui.Box(inspector, "Building icon", Vector2.up, Vector2.up, new(12, -10), new(92, 92), Color.clear);
        title = ui.Label(inspector, "", 20, new(114, -16), new(146, 76), default);
        entityActions = ui.Box(inspector, "Building actions", Vector2.up, Vector2.up, new(268, -12), new(116, 36), Color.clear);
        CloseButton(inspector, "Close inspector", new(388, -12), () => game.Select(null));
        ui.Box(inspector, "Header divider", Vector2.up, Vector2.up, new(16, -110), new(408, 1), new(.23f, .28f, .29f));
        // The column starts at the default 420 height, and Layout replaces it with the inspector
        // height minus 136 on every refresh.
        content = Column(inspector, "Inspector content", new(16, -128), new(408, 420));
        expeditionHud = new(game, ui, canvas);
        // Anchored from (0,0) to (1,0) with height 30, this strip spans the bottom edge;
        // BlockingRects reserves the same 30 units.
        var notice = ui.Box(canvas, "Message", Vector2.zero, Vector2.zero, Vector2.zero, new(0, 30), HudWidgets.Panel); notice.anchorMax = Vector2.right;
        message = ui.Label(notice, "", 13, new(16, -6), new(1248, 22), default); message.rectTransform.anchorMin = Vector2.zero; message.rectTransform.anchorMax = Vector2.one; message.rectTransform.offsetMin = new(16, 4); message.rectTransform.offsetMax = new(-16, -4);
        storage = ui.Box(canvas, "Inventory and crafting", Vector2.up, Vector2.up, new(12, -76), new(688, 448), HudWidgets.Panel); ui.Surface(storage);
        // Every edit re-runs FilterStorage, so inventory slots and recipes filter live. Clearing
        // the text through the × button also goes through that change callback.
        search = ui.Search(storage, new(12, -10), new(224, 34), _ => FilterStorage()); CloseButton(storage, "Clear search", new(240, -10), () => search.text = ""); CloseButton(storage, "Close inventory", new(642, -10), CloseInventory);
        inventoryHeading = ui.Label(storage, "Inventory", 14, new(12, -56), new(220, 24), default);
        craftingToggle = ui.Button(storage, "Crafting", new(282, -10), new(134, 34), ToggleCrafting, false); craftingToggle.name = "Toggle crafting";
        var chevron = new GameObject("Crafting chevron", typeof(RectTransform), typeof(ActionSymbol)); chevron.transform.SetParent(craftingToggle.transform, false);
        var chevronRect = (RectTransform)chevron.transform; chevronRect.pivot = chevronRect.anchorMin = chevronRect.anchorMax = Vector2.up; chevronRect.anchoredPosition = new(108, -9); chevronRect.sizeDelta = new(16, 16);
        craftingChevron = chevron.GetComponent<ActionSymbol>(); craftingChevron.Chevron = true; craftingChevron.raycastTarget = false;
        // The four-column inventory grid and three-column recipe grid get placeholder sizes here;
        // Layout overwrites cell heights, spacing and positions on every refresh.
        storageContent = ui.Grid(storage, "Inventory grid", 4, new(55, 54)); storageContent.anchoredPosition = new(12, -86); storageContent.sizeDelta = new(235, 354);
        recipeGrid = ui.Grid(storage, "Recipe grid", 3, new(134, 54)); recipeGrid.anchoredPosition = new(262, -86); recipeGrid.sizeDelta = new(412, 354);
        BuildStorage();
        searchFeedback = ui.Label(storage, "", 13, new(12, -418), new(656, 26), HudWidgets.Muted);
        // The inventory starts hidden. Refresh shows it again when inventoryRequested is set or a
        // building is selected in the factory view.
        storage.gameObject.SetActive(false);
        // A full-screen 72% black layer behind every dialog. While it is active,
        // IsPointerOverPanel reports the whole screen as blocked.
        overlay = ui.Box(canvas, "Overlay", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, new(0, 0, 0, .72f)); overlay.anchorMax = Vector2.one;
        dialog = ui.Box(overlay, "Dialog", new(.5f, .5f), new(.5f, .5f), Vector2.zero, new(650, 510), HudWidgets.Panel); ui.Surface(dialog);
        overlay.gameObject.SetActive(false);
        // Session-menu pages reuse the shared dialog. Open receives the menu's back action, so
        // those pages show a Back button instead of the close ×.
        sessionMenu = new(game, ui, rootObject.GetComponent<HudScale>(), (name, back) => Open(name, true, back), CloseModal);
        // raycastTarget is off so the held-item panel trailing the pointer never swallows the
        // click it floats over.
        cursorPanel = ui.Box(canvas, "Held items", Vector2.zero, Vector2.up, Vector2.zero, new(180, 48), HudWidgets.Panel); cursorPanel.GetComponent<Image>().raycastTarget = false;
        cursorSymbol = ItemSymbol.Create(cursorPanel, Item.None, new Vector2(4, -4), new Vector2(40, 40));
        cursorLabel = ui.Label(cursorPanel, "", 13, new Vector2(50, -6), new Vector2(124, 40), default); beltHover = new(ui, canvas);
        // Each dimmable panel gets its own CanvasGroup so SetTravelLock can fade them separately
        // from the root group, which only toggles interactivity.
        foreach (var panel in new[] { top, storage, tray, queue }) travelDim.Add(panel.gameObject.AddComponent<CanvasGroup>());
        RebuildInspector();
    }

    /// <summary>
    /// Creates a top-left anchored vertical stack whose children keep their own preferred heights.
    /// Open and the inspector content use this, and LayoutUtility later measures the resulting
    /// column.
    /// </summary>
    private static RectTransform Column(Transform parent, string name, Vector2 position, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(VerticalLayoutGroup)); go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform; rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.up; rect.anchoredPosition = position; rect.sizeDelta = size;
        var layout = go.GetComponent<VerticalLayoutGroup>(); layout.spacing = 4; layout.childControlWidth = layout.childControlHeight = true; layout.childForceExpandHeight = false; return rect;
    }
    /// <summary>
    /// Making the root group non-interactable disables every HUD control during travel. The four
    /// dimmed panels drop to 45% alpha so the lock is visible; destroyed groups are skipped.
    /// </summary>
    public void SetTravelLock(bool locked) { if (travelControls) travelControls.interactable = !locked; foreach (var dim in travelDim) if (dim) dim.alpha = locked ? .45f : 1; }
    /// <summary>
    /// Restores each of the 16 slots to its catalog default, or Item.None, and clears search and
    /// crafting state; used when a session restarts.
    /// </summary>
    public void ResetShortcuts() { craftingExpanded = true; search.text = ""; for (int i = 0; i < shortcuts.Count; i++) shortcuts[i].Assign(i < Catalog.Buildings.Length ? Catalog.Buildings[i] : Item.None); }
    /// <summary>
    /// The tray can only be toggled in the factory view with no dialog open, and Refresh hides the
    /// tray during expeditions regardless.
    /// </summary>
    public void ToggleBuild() { if (game.InputLocked) return; if (game.Session.Expedition == null && !ModalOpen) trayOpen = !trayOpen; }
    /// <summary>
    /// Only indices 0–7, the first tray row, are reachable this way, and nothing fires while a text
    /// field has focus.
    /// </summary>
    public void ChooseShortcut(int index) { if (game.InputLocked) return; if (!TextEntry && index >= 0 && index < 8) shortcuts[index].Activate(); }
    /// <summary>
    /// Turns the inventory into a picker. Held items are cleared first, the inventory is forced
    /// open, and FilterStorage then hides every non-building slot until AssignShortcut or
    /// CancelShortcutAssignment runs.
    /// </summary>
    public void BeginShortcutAssignment(int index)
    {
        if (game.InputLocked) return;
        // Assignment is refused while paused, with a dialog open or during an expedition, because
        // the inventory it relies on is hidden in those states.
        if (game.Session.Paused || ModalOpen || game.Session.Expedition != null) return;
        game.ClearCursor();
        assignment = index; inventoryRequested = true;
        storage.gameObject.SetActive(true);
        FilterStorage(); HudHint.Dismiss();
    }
    /// <summary>
    /// Ignores non-building items and calls outside assignment mode, so clicking an ordinary
    /// inventory slot during assignment does nothing here.
    /// </summary>
    public void AssignShortcut(Item item)
    {
        if (game.InputLocked) return;
        if (!AssigningShortcut || !Catalog.IsBuilding(item)) return;
        shortcuts[assignment].Assign(item);
        // Assignment ends before the message is set, so the filter and feedback return to normal
        // mode immediately.
        CancelShortcutAssignment(); game.Session.Message = "Shortcut assigned: " + Catalog.Name(item);
    }
    public void CancelShortcutAssignment() { assignment = -1; FilterStorage(); }
    /// <summary>
    /// Shows or hides each global slot and counts visible non-empty ones; the recipe count comes
    /// from the crafting panel's own filter.
    /// </summary>
    private void FilterStorage()
    {
        if (!search) return;
        string filter = search.text; int items = 0;
        foreach (var slot in globalSlots)
        {
            // The empty slot, Item.None, appears only when the search is blank. Other slots need a
            // case-insensitive name match, and in assignment mode they must also be buildings. For
            // example, "plate" shows Iron Plate and hides the empty slot.
            bool show = (!AssigningShortcut || Catalog.IsBuilding(slot.Item)) &&
                (slot.Item == Item.None ? filter.Length == 0 : Catalog.Name(slot.Item).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
            slot.gameObject.SetActive(show); if (show && slot.Item != Item.None) items++;
        }
        int recipes = crafting ? crafting.Filter(filter) : 0;
        // The shortcut number is shown 1-based, so assigning index 0 reads "shortcut 1". Outside
        // assignment mode the message appears only when both items and recipes come up empty.
        if (searchFeedback) searchFeedback.text = AssigningShortcut
            ? items == 0 ? "No buildings match · clear search or Escape" : "Choose a building for shortcut " + (assignment + 1) + " · Escape cancels"
            : items == 0 && recipes == 0 ? "No matches · clear search to show all items" : "";
        HudHint.Dismiss();
    }
    /// <summary>
    /// Each press undoes one layer, in priority order: session menu, shortcut assignment, then
    /// inventory if no dialog is open, then the dialog. It returns false only when nothing was
    /// open, so the caller can treat that press as something else. While input is locked every
    /// press is consumed.
    /// </summary>
    public bool Escape()
    {
        if (game.InputLocked) return true;
        if (sessionMenu.Current != SessionMenu.Page.Closed) { sessionMenu.Back(); return true; }
        if (AssigningShortcut) { CancelShortcutAssignment(); return true; }
        if (!ModalOpen) { if (!InventoryOpen) return false; CloseInventory(); return true; }
        CloseModal(); return true;
    }

    public void CloseModal()
    {
        if (game.InputLocked) return;
        game.ResetExpeditionInput();
        // Closing any dialog also cancels a pending return home and sends held items back to
        // storage, so a dismissed confirmation never leaves a return pending.
        sessionMenu?.Closed(); HudHint.Dismiss(); game.CancelReturn(); game.Session.Cursor.Return();
        overlay.gameObject.SetActive(false); modal = null;
        // Focus goes back to what was selected before Open, but only if that object is still
        // active; otherwise the saved reference is kept for Refresh to retry.
        if (restoreFocus && restoreFocus.activeInHierarchy) { EventSystem.current.SetSelectedGameObject(restoreFocus); restoreFocus = null; }
    }
    /// <summary>
    /// Only one dialog exists at a time; opening another clears and reuses the same panel. The name
    /// becomes the upper-cased title and the modal key, column chooses a vertical stack or a free
    /// box for the returned area, and a non-null back swaps the close × for a Back button.
    /// </summary>
    private RectTransform Open(string name, bool column = true, Action back = null)
    {
        game.ResetExpeditionInput();
        dialog.sizeDelta = new(650, 510);
        // Only the return confirmation keeps a pending return alive; any other dialog cancels it
        // before it appears.
        if (name != "return home") game.CancelReturn();
        restoreFocus = EventSystem.current.currentSelectedGameObject; HudHint.Dismiss();
        // Opening a dialog ends shortcut assignment and returns held items, so neither carries on
        // invisibly behind the overlay.
        CancelShortcutAssignment(); game.Session.Cursor.Return();
        modal = name; overlay.gameObject.SetActive(true); HudWidgets.Clear(dialog);
        ui.Label(dialog, name.ToUpperInvariant(), 20, new(20, -16), new(540, 34), WorldView.Cyan);
        if (back == null) CloseButton(dialog, "Close [Esc]", new(598, -12), CloseModal);
        else ui.Button(dialog, "Back [Esc]", new(506, -12), new(126, 36), back, false);
        if (!column) return ui.Box(dialog, "Choices", Vector2.up, Vector2.up, new(16, -64), new(618, 430), Color.clear);
        return Column(dialog, "Choices", new(16, -64), new(618, 430));
    }
    /// <summary>
    /// Clears only the request flag. Refresh then hides the panel unless a factory building is
    /// still selected, which keeps the inventory shown beside that building's inspector.
    /// </summary>
    public void HideInventory() { inventoryRequested = false; CancelShortcutAssignment(); HudHint.Dismiss(); }
    /// <summary>
    /// Closing deselects the building as well, because a selection alone would make Refresh show
    /// the inventory again.
    /// </summary>
    public void CloseInventory() { if (game.InputLocked) return; HideInventory(); game.Session.Cursor.Return(); game.Select(null); storage.gameObject.SetActive(false); }
    /// <summary>
    /// Acts as a toggle: a second press closes. Opening replaces any dialog and returns held items
    /// first, so the inventory never opens over a modal.
    /// </summary>
    public void OpenInventory() { if (game.InputLocked) return; if (InventoryOpen) { CloseInventory(); return; } if (game.InputLocked || game.Session.Paused) return; if (ModalOpen) CloseModal(); game.ResetExpeditionInput(); game.Session.Cursor.Return(); CancelShortcutAssignment(); inventoryRequested = true; storage.gameObject.SetActive(true); }
    
    /// <summary>
    /// Slot order follows the Item enum, with the empty slot (Item.None) first and each other item
    /// once; FilterStorage and keyboard focus both rely on this fixed list.
    /// </summary>
    private void BuildStorage()
    {
        globalSlots.Add(InventorySlots.Create(ui, canvas, storageContent, game, Item.None));
        foreach (Item item in Enum.GetValues(typeof(Item))) if (item != Item.None) globalSlots.Add(InventorySlots.Create(ui, canvas, storageContent, game, item));
        crafting = CraftingPanel.Create(recipeGrid, game, ui, canvas);
    }

    /// <summary>
    /// Open("return home") keeps the pending return, then clears the generic title and × and
    /// rebuilds the dialog at 760×286. The confirm button calls game.ConfirmReturn, and every other
    /// exit goes through CloseModal, which cancels the return.
    /// </summary>
    public void ShowReturnConfirmation()
    {
        Open("return home"); HudWidgets.Clear(dialog); dialog.sizeDelta = new(760, 286);
        // Large, decisive confirmation. The dialog grows around the text instead of crowding the buttons.
        ui.Label(dialog, "Return home?", 38, new(36, -28), new(650, 46), default);
        CloseButton(dialog, "Close return confirmation", new(708, -18), CloseModal);
        ui.Label(dialog, "Leaving ends this expedition. Objects left here will be lost.", 26, new(36, -104), new(688, 56), HudWidgets.Muted);
        var confirm = ui.Button(dialog, "Confirm return home", new(36, -194), new(334, 58), game.ConfirmReturn, false);
        ExpeditionHud.Amber(confirm);
        var cancel = ui.Button(dialog, "Keep exploring", new(390, -194), new(334, 58), CloseModal, false);
        foreach (var button in new[] { confirm, cancel })
        {
            var label = button.GetComponentInChildren<TextMeshProUGUI>(); label.fontSize = 26; label.alignment = TextAlignmentOptions.Center;
            button.GetComponent<HudFocus>().UseOutline();
        }
        // Focus starts on Keep exploring, so an accidental Enter or Space keeps the expedition
        // going.
        HudFocus.UseKeyboard(); EventSystem.current.SetSelectedGameObject(cancel.gameObject);
    }

    public void OpenHelp()
    {
        if (game.InputLocked) return;
        if (game.InputLocked || game.Session.Paused) return;
        // Topic buttons are 162 wide in a left column, and the article label starts at x 178 to
        // leave a 16-unit gap.
        var box = Open("guide", false); var article = ui.Label(box, "", 14, new(178, 0), new(430, 420), default);
        string[] topics = { "Next trip", "Factory controls", "Inventory / crafting", "Expedition", "Ship actions", "Session", "Transport / fluids", "Factory locations" };
        // The values inside braces are interpolated from the live configuration each time the
        // guide opens, so the text follows configuration changes.
        string[] pages =
        {
            "BUILD THE NEXT TRIP\n\n1  Place the oil extractor on the starter well. Connect its output through pipes to a generator input.\n\n2  Place Miner with iron in its blue mining area, then Smelter and Assembler. Use inventory transfers or inserters for solids.\n\n3  Manufacture a Launch depot and Equipment packs. Supply the launch depot with oil or processed fuel.\n\n4  Set the Pack limit (No limit takes all), optionally equip a reusable Drill upgrade, supply the minimum drilling fuel and launch. Unused expedition fuel is discarded on return. Drill, haul salvage and discoveries to the lander, then return.",
            $"FACTORY CONTROLS\n\nWASD / arrows pan · middle mouse drag · wheel zoom\n1–8 activate the first hotbar row; click either row.\nSeparate pencil control edits a shortcut; choose a building or drag one from inventory. Assignments keep no stock.\nBuild entirely on revealed terrain. Every building reveals {Config.FactoryStart.Exploration.BuildingRadius} tiles beyond its footprint. After removal, unsupported ground closes by one tile every {Config.FactoryStart.Exploration.RetreatSecondsPerTile:0.##} seconds. Starter areas and discovered deposits stay visible.\nPointer centers the building before grid snapping. Oil extractors snap to the nearest unclaimed well. Miner range tiles are blue over remaining iron, grey otherwise.\nR / Shift+R rotates · X overrides Underground belt role\nQ clears held items or placement; otherwise selects hovered building type, Oil extractor over oil, or Miner over iron · Alt toggles output overlay\nShift+right / left copies / pastes compatible settings\nCtrl+left / right transfers all / half\nHold right click or Delete dismantles · Home centers hub\nB toggles shortcuts · E inventory · H Guide\nPause pauses · Escape closes/back, then pauses",
            "INVENTORY AND CRAFTING\n\nSearch filters inventory and recipes; × clears it.\nLeft picks up all; right picks up half, rounded up.\nWith items held: left deposits as much as fits; right deposits one. Drag between slots to transfer.\nCtrl/Shift click transfers directly between global and the selected building; right transfers half. Empty targets support all accepted types. Wrong types and full buffers leave the remainder held.\nClose, context change, pause and Q return held solids to global storage. Committed ingredients cannot be withdrawn.\nRecipe: left one · right five · Shift+left maximum. Missing handcraftable ingredients are made first.\nFactory queue: click cancels oldest matching one / five / all, refunding unused stock and intermediates. Crafting continues during expeditions and stops on pause.",
            $"EXPEDITION\n\nWASD / arrows fly and drill · wheel zoom\nHold Space to collect nearby loose salvage and discoveries. Q takes priority; release Q to resume pickup.\nQ tap / Drop object: release one. Hold Q: release the initial load progressively faster in {Config.Player.Drop.DurationSeconds:0.##} seconds. Salvage drops before discoveries. New pickups wait for another press; release Q to stop.\nJudge hauling load by the carried objects and movement.\nBring finds to the lander to deposit. Its cargo/actions appear only nearby while interaction is available. Discoveries remain unidentified until delivered home.\nB buys assist at the lander · E opens return confirmation\nI inventory · H Guide · P pause\nPause, inventory, Guide or losing focus cancels both holds; release and press again. Click revealed rock to inspect integrity. Bedrock above the clearing cannot be mined; dig in every direction below it.",
            $"SHIP ACTIONS\n\nAssist [B]: spend {Config.Progression.HaulingAssist.Cost} deposited salvage at the lander, once per trip, to multiply the hauling-slowdown coefficient by {Config.Progression.HaulingAssist.SlowdownMultiplier:0.###}. This frees {Config.Progression.HaulingAssist.Cost} salvage slots; capacity stays at {Config.Progression.Ship.CargoCapacity}. The benefit expires on return.\n\nUnload 1: move one salvage from ship cargo onto the ground beside the lander. Frees one salvage slot; pick it up and return it to redeposit.\n\nDrop object [Q]: release carried objects at your position. Reduces hauling weight, without unloading ship cargo.\n\nReturn home [E]: confirm or cancel at the lander. Return uses no fuel. Objects left at this site and the old mine are lost. Discoveries reveal deposits around world (0, 0): iron patches or complete Oil clusters. Blue resource markers persist until seen unobscured for three active seconds. Use Factory locations for the newest remaining resource. Salvage goes to the launch depot output.",
            "SESSION\n\nThere is no disk save. Restarting or closing discards this session, including shortcut assignments.\n\nPause freezes factory, crafting and expedition. Escape closes/back before opening the pause menu.\n\nOptions: UI scale 100–125%, previewed immediately and saved automatically. Reset restores automatic scaling. Small windows limit the effective scale while retaining your preference.\n\nExit asks before discarding progress. On Web, close the tab or reload after exiting.\n\nProducer and consumer values are provisional; tuning and feel playtesting are deferred.",
            "TRANSPORT AND FLUIDS\n\nUnderground belts and pipes: the first endpoint is an entrance. An aligned second endpoint automatically becomes its exit, across up to four intervening tiles. R rotates the preview. X optionally overrides the belt role; choosing a new building type resets it.\n\nHover either paired endpoint for its dashed connection: yellow belts, blue pipes. Pipe ends expose one surface side, facing away from the tunnel; fluid flows both ways. Crossings stay separate.\n\nSelect a Pipe or Underground pipe to highlight its section. Discard network clears the highlighted conduits and attached machine port buffers, stopping at each machine. Refineries keep their other side. Sources may refill on the next tick. Storage tanks have no discard button: connect a pipe. A connected Launch depot tank is included. Expedition fuel stays detached."
        };
        // `index` copies the loop variable so each button's lambda keeps its own value. There are
        // eight topics but seven pages, so the last topic (index 7) opens a separate dialog of
        // camera targets. Starter iron aims at the centre of its area (origin plus half size),
        // starter oil at the centre of the extractor footprint on the first well, Depot at the hub
        // or (0,0), and the newest revealed resource at its tile centre (+0.5).
        for (int i = 0; i < topics.Length; i++) { int index = i; ui.Button(box, topics[i], new(0, -i * 46), new(162, 38), () => { if (index < pages.Length) article.text = pages[index]; else { var places = Open("factory locations"); void Row(string label, Vector2 point) => ui.Row(places, label, () => { CloseModal(); game.Focus(point); }, 36); Row("Starter iron", new Vector2(Config.FactoryStart.Iron.Origin.X + Config.FactoryStart.Iron.Size.Width / 2f, Config.FactoryStart.Iron.Origin.Y + Config.FactoryStart.Iron.Size.Height / 2f)); Row("Starter oil", new Vector2(Config.FactoryStart.Oil.Origins[0].X + Config.Size(Item.Extractor, 0).x / 2f, Config.FactoryStart.Oil.Origins[0].Y + Config.Size(Item.Extractor, 0).y / 2f)); Row("Depot [Home]", game.Session.Factory.HubPosition ?? Vector2Int.zero); var newest = game.Session.Reveals.LastOrDefault(r => r.ResourceLocation(game.Session.Factory).HasValue); if (newest != null) Row("Newest discovery", (Vector2)newest.ResourceLocation(game.Session.Factory)!.Value + Vector2.one * .5f); } }, false); }
        article.text = pages[0];
    }
    /// <summary>
    /// Seven 78-unit columns with 8-unit spacing need 7×78+6×8 = 594 units, which fits the 618-unit
    /// choices area.
    /// </summary>
    private void PickRecipe(Machine machine)
    {
        var box = Open("choose recipe", false);
        var grid = box.gameObject.AddComponent<GridLayoutGroup>(); grid.cellSize = new(78, 78); grid.spacing = new(8, 8); grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount; grid.constraintCount = 7;
        // Recipes that output Iron Plate are never offered to the Assembler.
        foreach (var recipe in game.Session.Config.Recipes.Values.Where(r => r.Output != Item.Plate))
        {
            var choice = ui.IconButton(box, "Choose recipe: " + Catalog.Name(recipe.Output), "", Vector2.zero, () =>
            {
                if (game.Session.Paused) return;
                // Held items are returned before the recipe change, and the inspector is rebuilt
                // because its controls depend on the current recipe.
                game.Session.Cursor.Return(); machine.ChangeRecipe(recipe.Output, game.Session.Factory.Global); CloseModal(); RebuildInspector();
                // Keep controller focus on an equivalent action after the inspector button is recreated.
                EventSystem.current.SetSelectedGameObject(entityActions.GetComponentsInChildren<Button>().First(b => b.name == "Choose recipe").gameObject);
            }, 78);
            ui.ItemIcon(choice.transform, recipe.Output, new(12, -10), new(54, 54));
            choice.gameObject.AddComponent<HudHint>().ItemPopup(ui, canvas, game, recipe.Output);
        }
    }
    private Button CloseButton(Transform parent, string name, Vector2 position, Action close)
    {
        // The click is dropped while input is locked, so closing during a locked transition has no
        // effect.
        var button = ui.IconButton(parent, name, "×", position, () => { if (!game.InputLocked) close(); }, 36);
        button.gameObject.AddComponent<HudHint>().Initialize(ui, canvas, name, "Escape closes or cancels this panel.");
        return button;
    }
    private void ToggleCrafting()
    {
        if (game.InputLocked) return;
        craftingExpanded = !craftingExpanded; HudHint.Dismiss(); Layout();
    }
    /// <summary>
    /// Action icons sit 40 units apart by index, so indices 0, 1 and 2 give x 0, 40 and 80 inside
    /// the 116-wide actions area. The click is ignored while locked, paused or under a dialog, and
    /// Refresh also greys the buttons out in those states.
    /// </summary>
    private void BuildingAction(string name, string hint, int index, Action action, bool dismantle = false, bool recipe = false)
    {
        var button = ui.IconButton(entityActions, name, "", new(index * 40, 0), () => { if (!game.InputLocked && !game.Session.Paused && !ModalOpen) action(); }, 36);
        var symbol = new GameObject("Symbol", typeof(RectTransform), typeof(ActionSymbol)); symbol.transform.SetParent(button.transform, false); var symbolRect = (RectTransform)symbol.transform;
        symbolRect.anchorMin = Vector2.zero; symbolRect.anchorMax = Vector2.one; symbolRect.offsetMin = new(8, 8); symbolRect.offsetMax = new(-8, -8);
        var image = symbol.GetComponent<ActionSymbol>(); image.Dismantle = dismantle; image.Recipe = recipe; image.color = HudWidgets.Text; image.raycastTarget = false;
        button.gameObject.AddComponent<HudHint>().Initialize(ui, canvas, name, hint);
    }
    /// <summary>
    /// Destroys and recreates every inspector control for the current selection, and resets the
    /// discard snapshot so it is computed fresh. Refresh only updates text and interactability, so
    /// any new control depends on this being called when the selection changes.
    /// </summary>
    public void RebuildInspector()
    {
        if (content == null) return;
        HudWidgets.Clear(entityActions); HudWidgets.Clear(headerIcon); HudWidgets.Clear(content); machineInspector = null; discardButton = null; DiscardSelection = null;
        discardRevision = -1;
        var session = game.Session;
        // Selecting a different building aborts an in-progress shortcut assignment; re-inspecting
        // the same building keeps it.
        var machine = game.Selected; if (machine != null && machine != inspectedMachine) CancelShortcutAssignment(); inspectedMachine = machine;
        // Even with nothing to inspect, a paragraph is assigned to detail so Refresh can always
        // write detail.text.
        if (machine == null || session.VisibleExpedition != null) { detail = ui.Paragraph(content, "", 90); return; }
        ui.ItemIcon(headerIcon, machine.Kind, Vector2.zero, new(92, 92));
        machineInspector = new(ui, game, canvas, content, machine, () => PickRecipe(machine));
        detail = ui.Paragraph(content, "", 28, HudWidgets.Muted);
        if (machine.Kind == Item.Assembler) BuildingAction("Choose recipe", "Choose the Assembler recipe.", 0, () => PickRecipe(machine), false, true);
        // Fluid is factory-targeted, never attached to an expedition buffer.
        if (machine.Kind == Item.Pipe || machine.Kind == Item.UndergroundPipe)
        {
            // Computed before the button is created so the discard snapshot matches the selection
            // being shown.
            RefreshDiscardSelection();
            var section = ui.Box(content, "Discard section", Vector2.up, Vector2.up, Vector2.zero, new(408, 44), Color.clear); section.gameObject.AddComponent<LayoutElement>().preferredHeight = 44;
            // The handler re-checks pause and dialog state because Refresh updates interactability
            // only on its next pass. The message reports the amount returned by Empty().
            var button = ui.IconButton(section, "Discard network", "", Vector2.zero, () => { if (!session.Paused && !ModalOpen && DiscardSelection != null) session.Message = $"Discarded {DiscardSelection.Empty():0.###} fluid. Sources may refill next tick."; }, 36);
            var symbol = new GameObject("Discard symbol", typeof(RectTransform), typeof(ActionSymbol)); symbol.transform.SetParent(button.transform, false); var rect = (RectTransform)symbol.transform; rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = new(8, 8); rect.offsetMax = new(-8, -8);
            var image = symbol.GetComponent<ActionSymbol>(); image.Dismantle = true; image.color = HudWidgets.Text; image.raycastTarget = false;
            ui.Label(section, "Discard network", 16, new(48, -4), new(340, 32), default);
            button.gameObject.AddComponent<HudHint>().Initialize(ui, canvas, "Discard network", "Clears the highlighted conduits and attached port buffers. Stops at machines; live sources may refill next tick. The Launch depot tank is included; expedition fuel is separate.");
            discardButton = button;
        }
        BuildingAction("Select building type", "[Q over a building] Place from global inventory. Does not copy recipe/settings.", 1, () => game.Pipette(machine), false, false);
        BuildingAction("Dismantle", "[Hold right click / Delete] Returns the building and solid contents. Fluids are lost.", 2, game.RemoveSelected, true, false);
    }
    /// <summary>
    /// Only pipes and underground pipes have a discard selection; for any other selection, or none,
    /// it is null.
    /// </summary>
    private void RefreshDiscardSelection()
    {
        var session = game.Session; var machine = game.Selected;
        if (machine == null || (machine.Kind != Item.Pipe && machine.Kind != Item.UndergroundPipe)) { DiscardSelection = null; return; }
        // Membership depends only on equipment placement, never current levels. Keep the identical snapshot immutable.
        if (discardRevision == session.Factory.Fluids.Revision && discardDetached == (session.Expedition != null) && DiscardSelection != null) return;
        discardRevision = session.Factory.Fluids.Revision; discardDetached = session.Expedition != null;
        DiscardSelection = session.DiscardSection(machine);
    }
    /// <summary>
    /// Returns screen-pixel rectangles of visible panels, with includeVisualOnly adding the
    /// held-item panel, belt hover and hint popup. Inactive or destroyed panels are skipped.
    /// </summary>
    public List<Rect> BlockingRects(bool includeVisualOnly = false)
    {
        // GetWorldCorners fills bottom-left at 0 and top-right at 2. With a null camera, as for an
        // overlay canvas, WorldToScreenPoint turns those into pixel coordinates for MinMaxRect.
        var result = new List<Rect>(); void add(RectTransform r) { if (!r || !r.gameObject.activeInHierarchy) return; var c = new Vector3[4]; r.GetWorldCorners(c); var a = RectTransformUtility.WorldToScreenPoint(null, c[0]); var b = RectTransformUtility.WorldToScreenPoint(null, c[2]); result.Add(Rect.MinMaxRect(a.x, a.y, b.x, b.y)); }
        // Overlays that cannot accept the press still block the world; tooltips do not.
        foreach (var panel in new[] { top, tray, inspector, storage }) add(panel);
        // Expedition interface remains canvas-blocking while gameplay input is paused.
        foreach (var panel in expeditionHud.Panels) add(panel);
        if (includeVisualOnly) { add(cursorPanel); add(beltHover?.VisiblePanel); add(HudHint.VisiblePanel); }
        // Queue entries are added one by one rather than the queue's whole rect, so clicks in the
        // gaps between entries still reach the world.
        if (queue.gameObject.activeInHierarchy) foreach (RectTransform child in queue) add(child);
        // Reserves the 30-unit message strip, multiplied by the canvas scale factor to get pixels;
        // at scale 1.2 the strip is 36 pixels tall.
        result.Add(new(0, 0, Screen.width, 30 * canvas.GetComponent<Canvas>().scaleFactor));
        return result;
    }
    /// <summary>
    /// Any open dialog blocks the whole screen, because the overlay covers it.
    /// </summary>
    public bool IsPointerOverPanel(Vector2 point) => ModalOpen || BlockingRects().Any(r => r.Contains(point));
    /// <summary>
    /// Fits the queue, the inventory and the inspector to the current canvas size, and applies the
    /// collapsed or expanded crafting state. Refresh calls it on every update, so these sizes
    /// always override those set in Initialize.
    /// </summary>
    private void Layout()
    {
        var grid = queue.GetComponent<GridLayoutGroup>();
        // Columns fill the space to the left of the centred tray minus a 24-unit margin. One
        // spacing is added back because the last column has no trailing gap. On a 1600-wide canvas
        // that space is (1600−379)/2−24 = 586.5 units, divided by cell width plus spacing, and the
        // result is clamped to 1–9.
        int columns = Mathf.Clamp(Mathf.FloorToInt(((canvas.rect.width - tray.sizeDelta.x) * .5f - 24 + grid.spacing.x) / (grid.cellSize.x + grid.spacing.x)), 1, 9);
        grid.constraintCount = columns;
        int handcraftable = Config.Recipes.Values.Count(recipe => Handcrafting.Allowed(recipe.Output));
        // Height is based on the number of handcraftable recipes rather than current queue
        // entries. For example, 12 recipes in 5 columns need ceil(2.4) = 3 rows.
        queue.sizeDelta = new(columns * (grid.cellSize.x + grid.spacing.x) - grid.spacing.x, Mathf.Ceil((float)handcraftable / columns) * (grid.cellSize.y + grid.spacing.y) - grid.spacing.y);
        // Rows needed by the taller of the two grids: the inventory uses four columns and recipes
        // use three.
        int rows = Mathf.Max(Mathf.CeilToInt(storageContent.childCount / 4f), Mathf.CeilToInt(recipeGrid.childCount / 3f));
        float trayTop = Mathf.Max(tray.anchoredPosition.y + tray.sizeDelta.y, queue.anchoredPosition.y + queue.sizeDelta.y) + 8;
        // Compact mode applies when 120 units plus rows of full 54-unit cells with 5-unit gaps
        // exceed the height between the 76-unit top reserve and the top of the tray or queue. On a
        // 900-high canvas with the tray on top (36+89+8 = 133), available space is 691; ten rows
        // need 120+540+45 = 705, so the layout goes compact.
        float available = canvas.rect.height - 76 - trayTop; bool compact = 120 + rows * 54 + (rows - 1) * 5 > available;
        // headerHeight is the header above both grids, which are positioned at -headerHeight, and
        // bottom is the footer reserved for search feedback. Compact mode shrinks both along with
        // the gap.
        float gap = compact ? 3 : 5, headerHeight = compact ? 68 : 86, bottom = compact ? 24 : 34;
        // Splits what remains into rows and clamps to 40–54. Continuing the example,
        // (691−68−24−27)/10 = 57.2 is clamped to 54.
        float cell = Mathf.Clamp((available - headerHeight - bottom - (rows - 1) * gap) / rows, 40, 54);
        var inventoryGrid = storageContent.GetComponent<GridLayoutGroup>(); var recipeLayout = recipeGrid.GetComponent<GridLayoutGroup>();
        inventoryGrid.cellSize = new(55, cell); recipeLayout.cellSize = new(134, cell);
        recipeLayout.spacing = inventoryGrid.spacing = new(5, gap);
        storageContent.anchoredPosition = new(12, -headerHeight);
        recipeGrid.anchoredPosition = new(262, -headerHeight);
        inventoryHeading.rectTransform.anchoredPosition = new(12, compact ? -46 : -56); inventoryHeading.rectTransform.sizeDelta = new(220, compact ? 20 : 24);
        // Total panel height is header plus rows plus gaps plus footer; the example gives
        // 68+540+27+24 = 659.
        float panelHeight = headerHeight + rows * cell + (rows - 1) * gap + bottom;
        storageContent.sizeDelta = new(235, panelHeight - headerHeight - bottom); recipeGrid.sizeDelta = new(412, panelHeight - headerHeight - bottom); storage.sizeDelta = new(688, panelHeight);
        // Search feedback sits inside the footer, at most 30 units above the panel bottom.
        searchFeedback.rectTransform.anchoredPosition = new(12, -panelHeight + Mathf.Min(30, bottom));
        recipeGrid.gameObject.SetActive(craftingExpanded); craftingChevron.Expanded = craftingExpanded; craftingChevron.SetVerticesDirty();
        // Collapsing crafting hides the recipe grid and narrows the panel from 688 to 360. This
        // overrides the width set just above, and the header controls below shift left to fit.
        storage.sizeDelta = new(craftingExpanded ? 688 : 360, panelHeight);
        var searchRect = (RectTransform)search.transform; searchRect.sizeDelta = new(craftingExpanded ? 224 : 164, 34); search.textComponent.rectTransform.sizeDelta = new(searchRect.sizeDelta.x - 16, 26); ((RectTransform)search.placeholder.transform).sizeDelta = search.textComponent.rectTransform.sizeDelta;
        ((RectTransform)storage.Find("Clear search")).anchoredPosition = new(craftingExpanded ? 240 : 180, -10);
        var toggle = (RectTransform)craftingToggle.transform; toggle.anchoredPosition = new(craftingExpanded ? 282 : 222, -10); toggle.sizeDelta = new(craftingExpanded ? 134 : 90, 34);
        craftingToggle.GetComponentInChildren<TextMeshProUGUI>().rectTransform.sizeDelta = new(toggle.sizeDelta.x - 20, 26);
        craftingChevron.rectTransform.anchoredPosition = new(craftingExpanded ? 108 : 72, -9);
        searchFeedback.rectTransform.sizeDelta = new(storage.sizeDelta.x - 24, compact ? 24 : 26);
        ((RectTransform)storage.Find("Close inventory")).anchoredPosition = new(storage.sizeDelta.x - 46, -10);
        // The inspector's sections refresh before measurement so the preferred height reflects
        // their current content.
        machineInspector?.Refresh();
        // The header's fixed icon, controls and divider are not part of the scrolling result.
        float required = LayoutUtility.GetPreferredHeight(content) + 144;
        // The inspector is at least 180 units tall and grows to fit its content. Its cap is the
        // canvas height minus 202 units, or minus 82 for a refinery, so it never runs past the
        // available space.
        inspector.sizeDelta = new(440, Mathf.Min(Mathf.Max(180, required), canvas.rect.height - (game.Selected?.Kind == Item.Refinery ? 82 : 202)));
        // The content column takes the inspector height minus the 136-unit header.
        content.sizeDelta = new(408, inspector.sizeDelta.y - 136);
    }
    /// <summary>
    /// Focus handling, visibility, layout and the held-item cursor run on every call; status and
    /// inspector text update at most ten times a second.
    /// </summary>
    public void Refresh()
    {
        var session = game.Session; var factory = session.Factory; var exp = session.VisibleExpedition; var machine = game.Selected;
        // With an arrow key held in an open inventory and nothing selected, focus goes to the
        // first visible, interactable slot, so arrow navigation has a starting point.
        if (KeyboardNavigating && !ModalOpen && !TextEntry && EventSystem.current && !EventSystem.current.currentSelectedGameObject)
        {
            var first = globalSlots.FirstOrDefault(slot => slot.gameObject.activeInHierarchy && slot.GetComponent<Button>().interactable);
            if (first) EventSystem.current.SetSelectedGameObject(first.gameObject);
        }
        if (ModalOpen)
        {
            // Modal focus otherwise disappears when it enters a hidden canvas. Tab remains inside the dialogue.
            var buttons = overlay.GetComponentsInChildren<Selectable>().Where(b => b.IsInteractable()).ToArray(); var current = EventSystem.current.currentSelectedGameObject;
            // Tab cycles forward and Shift+Tab backward with wrap-around. If focus is outside the
            // list, FindIndex returns -1: Tab picks (−1+1)%n = 0, and Shift+Tab with 3 buttons
            // picks (−1−1+3)%3 = 1.
            if (buttons.Length > 0 && Keyboard.current?.tabKey.wasPressedThisFrame == true) { var index = Array.FindIndex(buttons, b => b.gameObject == current); index = (index + (PrototypeController.ShiftHeld ? -1 : 1) + buttons.Length) % buttons.Length; EventSystem.current.SetSelectedGameObject(buttons[index].gameObject); }
            else if (buttons.Length > 0 && (!current || !current.transform.IsChildOf(overlay))) EventSystem.current.SetSelectedGameObject(buttons.Last().gameObject);
        }
        sessionMenu.Refresh(); RefreshDiscardSelection();
        // The factory panels stay hidden during travel except in the Pressed phase. The inventory
        // shows when requested, or when a factory building is selected outside an expedition.
        bool factoryVisible = !session.Travelling || session.Travel == TravelPhase.Pressed; storage.gameObject.SetActive(factoryVisible && (inventoryRequested || (exp == null && machine != null)));
        tray.gameObject.SetActive(exp == null && trayOpen); queue.gameObject.SetActive(exp == null);
        inspector.gameObject.SetActive(factoryVisible && exp == null && (machine != null || game.SelectedResource != null || game.PlacementItem != Item.None));
        expeditionHud.Refresh();
        // Restores focus that CloseModal could not restore while its target was inactive, once
        // that target becomes active again.
        if (!ModalOpen && restoreFocus && restoreFocus.activeInHierarchy) { EventSystem.current.SetSelectedGameObject(restoreFocus); restoreFocus = null; }
        Layout();
        // Belt hover details are suppressed while the inspector, a dialog or an expedition is on
        // screen.
        beltHover.Refresh(game.Hovered, inspector.gameObject.activeSelf || ModalOpen || exp != null);
        cursorPanel.gameObject.SetActive(session.Cursor.Count > 0);
        if (session.Cursor.Count > 0)
        {
            // The carried item follows the current cursor while the hidden global
            // slots keep the original item, colour, atomic storage and filtering.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, Mouse.current.position.ReadValue(), null, out var local);
            // The local point is relative to the canvas pivot; subtracting rect.min measures it
            // from the lower-left corner to match the panel's anchored position.
            local -= canvas.rect.min;
            // Offset 18 right and 18 down from the pointer, then clamped so the 180×48 panel stays
            // on the canvas.
            cursorPanel.anchoredPosition = new(Mathf.Clamp(local.x + 18, 0, canvas.rect.width - 180), Mathf.Clamp(local.y - 18, 48, canvas.rect.height));
            // SetAsLastSibling draws the held-item panel above panels created later, such as the
            // dialog overlay.
            cursorPanel.SetAsLastSibling(); cursorSymbol.Item = session.Cursor.Type; cursorSymbol.SetVerticesDirty();
            cursorLabel.text = Catalog.Name(session.Cursor.Type) + " ×" + session.Cursor.Count;
        }
        // Unscaled time keeps the ten-per-second text refresh independent of Time.timeScale.
        if (Time.unscaledTime < refreshAt) return; refreshAt = Time.unscaledTime + .1f;
        // Status shows mode, power supply/demand and, when relevant, fuel from the expedition tank
        // or the selected refinery's fluid.
        status.text = $"{(session.Paused ? "PAUSED" : session.Travelling ? "TRAVELLING" : exp == null ? "FACTORY" : "EXPEDITION " + session.Trip)}   /   Power {factory.Supply:0.###}/{factory.Demand:0.###} kW" + (exp != null ? $"   /   Fuel {exp.Tank.Amount:0.###} {exp.Tank.Kind}" : machine != null && machine.Kind == Item.Refinery ? $"   /   Fuel {machine.Fluid.Amount:0.###} {machine.Fluid.Kind}" : "");
        inventoryButton.GetComponentInChildren<TextMeshProUGUI>().text = exp == null ? "Inventory [E]" : "Inventory [I]";
        // Messages starting with either listed prefix are blanked rather than shown.
        message.text = exp == null ? session.Message : exp.Message; if (message.text.StartsWith("Bootstrap:", StringComparison.Ordinal) || message.text.StartsWith("Fly into rock to drill.", StringComparison.Ordinal)) message.text = "";
        // Includes inactive slots (true), so hidden slots stay current and show correct values as
        // soon as a filter or panel change reveals them.
        foreach (var slot in canvas.GetComponentsInChildren<InventorySlots>(true)) slot.Refresh();
        foreach (var button in entityActions.GetComponentsInChildren<Button>()) button.interactable = !game.InputLocked && !session.Paused && !ModalOpen;
        // Discard is enabled only when the snapshot exists and has contents, besides the usual
        // lock, pause and dialog checks.
        if (discardButton) discardButton.interactable = !game.InputLocked && !session.Paused && !ModalOpen && DiscardSelection != null && DiscardSelection.HasContents;
        // During an expedition the inspector is hidden, so the building text is skipped.
        if (exp != null) return;
        // A selected resource tile with no oil well is treated as an iron deposit. Oil shows its
        // current rate and that rate as a percentage of the initial rate.
        if (machine == null && game.SelectedResource is Vector2Int position) { var well = factory.OilAt(position); title.text = well == null ? "IRON ORE" : "OIL WELL"; detail.text = well == null ? $"Deposit remaining: {factory.OreDepositRemaining(position):N0} ore"
            : $"Current yield: {well.Rate:0.00#} oil/s\nYield: {well.Rate / well.InitialRate:0.0%} of initial rate\n\nInexhaustible. Yield declines during extraction toward {well.MinimumRate:0.###} oil/s; blocked time does not age the well."; return; }
        // The placement preview shows the held count if items are held, else global stock.
        // Underground endpoints add their role, and only the belt offers the [X] override note.
        // The last line shows PlacementError, or Ready to place when there is none.
        if (machine == null && game.PlacementItem != Item.None) { title.text = Catalog.Name(game.PlacementItem); var well = factory.WellFor(new(game.Session.Config, -1, game.PlacementItem, game.PlacementOrigin, game.Rotation)); detail.text = $"Available ×{(session.Cursor.Count > 0 ? session.Cursor.Count : factory.Global[game.PlacementItem])}\nBuild size {game.Session.Config.Size(game.PlacementItem, game.Rotation)}\nFacing {Catalog.Direction(game.Rotation)} [R / Shift+R]\n{(UndergroundConnections.IsEndpoint(game.PlacementItem) ? (game.PlacementPreview.UndergroundExit ? "EXIT" : "ENTRANCE") + (game.PlacementItem == Item.Underground ? (game.UndergroundRoleOverride.HasValue ? " · override [X]" : " · automatic [X]") : " · automatic") + "\n" : "")}{(well == null ? "" : $"Well {well.Position} · {well.Rate:0.00#} oil/s\n")}\n{game.PlacementError ?? "Ready to place"}";
            // The paragraph is measured at 278 units wide plus 8 padding, so Layout can size the
            // inspector to the wrapped text.
            detail.GetComponent<LayoutElement>().preferredHeight = detail.GetPreferredValues(detail.text, 278, 0).y + 8; return; }
        if (machine == null) return;
        title.text = Catalog.Name(machine.Kind);
        // Refineries show no detail line; conduits show their fluid network size.
        if (machine.Kind == Item.Refinery) detail.text = "";
        else if (Catalog.IsConduit(machine.Kind)) detail.text = $"Connected segments {factory.Fluids.Network(machine).Count}";
        else detail.text = machine.Kind == Item.Extractor ? $"Pump speed   {(factory.WellFor(machine)?.Rate * Config.Buildings.Extractor.Extraction.Speed):0.###} oil/s\n{machine.State}"
            : machine.Kind == Item.Generator ? $"{machine.State} · {Config.Power.GeneratorKw:0.##} kW maximum"
            : machine.Kind == Item.LaunchDepot ? machine.State
            : machine.Kind == Item.Hub ? "Global inventory"
            : machine.Kind == Item.Chest ? ""
            : machine.Kind == Item.Assembler && machine.Recipe == null || machine.State == "Working" ? ""
            : machine.State;
        // Re-measured after every text change so the paragraph height and Layout's inspector
        // height follow the current text.
        detail.GetComponent<LayoutElement>().preferredHeight = detail.GetPreferredValues(detail.text, 278, 0).y + 8;
    }
}
