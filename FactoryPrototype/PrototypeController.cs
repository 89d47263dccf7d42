/*
 * Runs the game each frame once settings have loaded. The configuration is loaded in a coroutine.
 * On success it builds the session, the camera, the view components and the HUD; on failure it
 * shows a full-screen error canvas and no session ever exists. Update takes one of three paths.
 * During ship travel it advances the travel view and ignores input. After travel it keeps input
 * locked until every key and button is released. Otherwise it routes keyboard and mouse to factory
 * editing or to the expedition, ticks the session and calls DrawWorld. Factory camera position and
 * zoom are saved on leaving and restored on return, and expedition zoom is tracked separately.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace FactoryPrototype
{
    /// <summary>Composition root: input, orchestration, and wiring.</summary>
    public sealed class PrototypeController : MonoBehaviour
    {
        /// <summary>
        /// Travel camera timing: the blend in DrawWorld starts TravelCameraStart seconds into the
        /// sequence and lasts TravelCameraDuration. It starts ShipHover units above the travel
        /// origin at zoom FirstAscentCameraZoom.
        /// </summary>
        private const float TravelCameraStart = ShipTravel.TouchdownSeconds, TravelCameraDuration = ShipTravel.SequenceSeconds - TravelCameraStart, ShipHover = 1.1f, FirstAscentCameraZoom = 4.45f;

        public TMPro.TMP_FontAsset Font;
        /// <summary>
        /// Never holds a belt, because Select and SelectCell both clear it for belt kinds.
        /// </summary>
        [NonSerialized] public Machine Selected;
        public bool ShowOutputs { get; private set; } = true;
        /// <summary>
        /// The catalog item chosen for placement, or Item.None. A held cursor stack overrides it
        /// through PlacementItem.
        /// </summary>
        public Item Placing;
        /// <summary>
        /// Quarter turns in the range 0 to 3, kept there by the modulo in RotateTarget. Choose
        /// forces it to 0 for Item.Pipe.
        /// </summary>
        public int Rotation;
        /// <summary>
        /// Null lets the preview pick the underground conduit role. The X key sets it to the
        /// opposite of the preview's UndergroundExit. It is cleared whenever PlacementItem changes,
        /// which Update detects through previousPlacement.
        /// </summary>
        [NonSerialized] public bool? UndergroundRoleOverride;
        private Item previousPlacement;
        private WorldView world;
        private FactoryTerrainView terrain;
        private ShipTravel travel;
        /// <summary>
        /// Set when travel starts and left on after arrival. Update then swallows input until
        /// InputsReleased sees nothing held, so a key or button held through the trip does not act
        /// on arrival.
        /// </summary>
        private bool releaseInputs;
        private bool applicationPaused;
        private SpriteView sprites;
        private PipeConnectionView pipeConnections;
        private WorldIndicators indicators;
        private Expedition viewedExpedition;
        /// <summary>
        /// Drop-hold state: the load captured when Q was pressed, how many of its items have been
        /// dropped, and when the hold began.
        /// </summary>
        private LooseItem[] dropLoad;
        private int dropIndex;
        private double dropStarted;
        /// <summary>
        /// Q only starts a new drop plan after it has been seen released. This way a Q held through
        /// a reset such as focus loss does not start one.
        /// </summary>
        private bool dropArmed;
        /// <summary>
        /// Space must be seen released before a hold picks up again, for the same reason dropArmed
        /// exists.
        /// </summary>
        private bool pickupArmed;
        /// <summary>
        /// The mining state drawn last frame. DrawWorld compares it with the current state to
        /// switch camera framing only on the frame the mode changes.
        /// </summary>
        private bool wasMining;
        /// <summary>
        /// True while DrawWorld drives the camera through the travel blend. The first frame after
        /// the blend snaps the camera to its final framing and clears it.
        /// </summary>
        private bool travelFramed;
        /// <summary>
        /// The expedition the return confirmation was opened for. ConfirmReturn checks it is still
        /// the current one before returning.
        /// </summary>
        private Expedition returning;
        private MachineSettings copiedSettings;
        public GameSession Session { get; private set; }
        public Vector2Int? SelectedResource { get; private set; }
        public Vector2Int? SelectedRock { get; private set; }
        /// <summary>
        /// Keeps the cell only when an expedition exists and reports it selectable. Any other
        /// input, including null, clears the rock selection.
        /// </summary>
        public void SelectRock(Vector2Int? cell) => SelectedRock = cell != null && Session.Expedition != null && Session.Expedition.Selectable(cell.Value) ? cell : null;
        /// <summary>
        /// A held cursor stack takes priority. A stack of a building type is placed from the stack,
        /// while a non-building stack yields Item.None, so clicks deposit it instead of placing.
        /// With an empty cursor the chosen Placing item is used.
        /// </summary>
        public Item PlacementItem => Session.Cursor.Count > 0
            ? (Catalog.IsBuilding(Session.Cursor.Type) ? Session.Cursor.Type : Item.None)
            : Placing;
        /// <summary>
        /// The role override is passed only for underground conduits, so a stale value cannot
        /// affect other kinds.
        /// </summary>
        public Machine PlacementPreview => PlacementItem != Item.None
            ? Session.Factory.Underground.Preview(PlacementItem, PlacementOrigin, Rotation, PlacementItem == Item.Underground ? UndergroundRoleOverride : null)
            : null;
        /// <summary>
        /// Checked against the cursor stack when one is held, else against the factory. DrawWorld
        /// treats a null result as valid and only then draws pipe joins for the preview.
        /// </summary>
        public string PlacementError => Session.Cursor.Count > 0
            ? Session.Cursor.PlacementError(PlacementOrigin, Rotation, PlacementItem == Item.Underground ? UndergroundRoleOverride : null)
            : Session.Factory.PlacementError(PlacementItem, PlacementOrigin, Rotation, null, PlacementItem == Item.Underground ? UndergroundRoleOverride : null);
        public Camera ViewCamera { get; private set; }
        public Vector2Int Cursor { get; private set; }
        public Machine Hovered { get; private set; }
        public Vector2 MouseWorld { get; private set; }
        /// <summary>
        /// The mouse world point is first snapped to a footprint origin using the item's size at
        /// the current rotation. The factory then gets the final say on the origin.
        /// </summary>
        public Vector2Int PlacementOrigin => Session.Factory.PlacementOrigin(PlacementItem, PlacementGeometry.Origin(MouseWorld, Session.Config.Size(PlacementItem, Rotation)), Rotation);
        public PrototypeHud Hud { get; private set; }
        /// <summary>
        /// Also true while waiting for inputs to be released after travel, not just during the trip
        /// itself.
        /// </summary>
        public bool InputLocked => Session != null && (Session.Travelling || releaseInputs);
        public bool ShipInteractionAvailable => !InputLocked && Session.Expedition != null && Session.Expedition.AtShip && !Session.Paused && !Hud.InventoryOpen && !Hud.ModalOpen;
        public bool ReturnPending => returning != null;
        /// <summary>
        /// Records the expedition and opens the confirmation. Nothing is returned until
        /// ConfirmReturn succeeds.
        /// </summary>
        public void RequestReturn()
        {
            if (!ShipInteractionAvailable)
                return;
            returning = Session.Expedition;
            Hud.ShowReturnConfirmation();
        }
        public void CancelReturn() => returning = null;
        public void ConfirmReturn()
        {
            // Everything is re-checked because the expedition, the pause state or the dialogs may
            // have changed while the confirmation was open. Any mismatch just closes the dialog.
            if (returning == null || Session.Expedition != returning || !returning.AtShip || Session.Paused
                || Hud.InventoryOpen || !Hud.ReturnConfirmationOpen)
            {
                Hud.CloseModal();
                return;
            }
            returning = null;
            Hud.CloseModal();
            // Travel starts only if the session accepts the return.
            if (Session.Return())
                StartTravel();
        }
        public int FrameCount { get; private set; }
        public string ConfigurationError { get; private set; }

        /// <summary>
        /// Kept so every later CreateSession, including NewSession, reuses the configuration loaded
        /// at launch.
        /// </summary>
        private GameplayConfiguration launchConfiguration;

        /// <summary>
        /// Session stays null until loading succeeds, so Update returns early until then.
        /// </summary>
        private void Awake() => StartCoroutine(LoadConfiguration());

        private System.Collections.IEnumerator LoadConfiguration()
        {
            // The first callback runs on success and builds everything. The second receives the
            // error text.
            yield return GameplayConfigurationLoader.Load(config =>
            {
                launchConfiguration = config;
                Initialize();
            }, ShowConfigurationError);
        }

        /// <summary>
        /// Builds its own overlay canvas in code, because no HUD exists when loading fails. It
        /// scales with screen size against a 1000 by 600 reference.
        /// </summary>
        private void ShowConfigurationError(string error)
        {
            ConfigurationError = error;
            Debug.LogError("Gameplay configuration: " + error);
            var root = new GameObject("Configuration error", typeof(Canvas), typeof(CanvasScaler));
            root.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1000, 600);

            var panel = new GameObject("Error panel", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(root.transform, false);
            var rt = (RectTransform)panel.transform;
            // Stretch anchors with zero offsets make the panel cover the whole canvas.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            panel.GetComponent<Image>().color = new Color(0.06f, .07f, .08f, 1);

            var textObject = new GameObject("Configuration diagnostic", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
            textObject.transform.SetParent(panel.transform, false);
            var rect = (RectTransform)textObject.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // A 40-unit margin on every side keeps the text inside the panel.
            rect.offsetMin = new Vector2(40, 40);
            rect.offsetMax = new Vector2(-40, -40);
            TMPro.TextMeshProUGUI text = textObject.GetComponent<TMPro.TextMeshProUGUI>();
            text.font = Font;
            text.fontSize = 22;
            text.color = Color.white;
            text.text = "Cannot start gameplay\n\n" + error + "\n\nCorrect the file and relaunch. You can close this application.";
            text.textWrappingMode = TMPro.TextWrappingModes.Normal;
        }

        private void Initialize()
        {
            // Keeps updating while unfocused. Input is gated separately through hasFocus, and
            // travel pauses its advance when focus is lost.
            Application.runInBackground = true;
            Application.targetFrameRate = 60;
            Session = CreateSession();
            ViewCamera = Camera.main;
            // Creates a camera only when the scene has no main camera.
            if (!ViewCamera)
            {
                var cameraObject = new GameObject("Main Camera", typeof(Camera));
                ViewCamera = cameraObject.GetComponent<Camera>();
            }
            ViewCamera.orthographic = true;
            // Starts from the field defaults, zoom 12 at (-1, 2, -10), which NewSession also
            // restores.
            ViewCamera.orthographicSize = factoryZoom;
            ViewCamera.transform.position = factoryCamera;
            ViewCamera.clearFlags = CameraClearFlags.SolidColor;
            ViewCamera.backgroundColor = WorldView.Ground;
            world = new GameObject("World").AddComponent<WorldView>();
            terrain = new GameObject("Factory terrain").AddComponent<FactoryTerrainView>();
            sprites = new GameObject("Painted world").AddComponent<SpriteView>();
            pipeConnections = new GameObject("Painted pipe joins").AddComponent<PipeConnectionView>();
            travel = new GameObject("Ship travel").AddComponent<ShipTravel>();
            indicators = new GameObject("World feedback").AddComponent<WorldIndicators>();
            // The HUD is added last and receives this controller, so it can read the state set
            // above.
            Hud = gameObject.AddComponent<PrototypeHud>();
            Hud.Initialize(this, Font);
        }
        /// <summary>
        /// Returns everything to its launch defaults for a fresh session. Travel is cancelled and
        /// the travel lock released first, then input, selection, placement and camera state are
        /// reset to match the field initializers.
        /// </summary>
        public void NewSession()
        {
            if (travel)
                travel.Cancel(false);
            travelFramed = false;
            releaseInputs = false;
            Hud.SetTravelLock(false);
            CancelReturn();
            Hud.ResetShortcuts();
            ResetExpeditionInput();
            SelectedRock = null;
            viewedExpedition = null;
            expeditionZoom = 9;
            Hud.HideInventory();
            Session = CreateSession();
            Selected = null;
            SelectedResource = null;
            Placing = Item.None;
            ShowOutputs = true;
            copiedSettings = null;
            Rotation = 0;
            UndergroundRoleOverride = null;
            previousPlacement = Item.None;
            factoryCamera = new Vector3(-1, 2, -10);
            factoryZoom = 12;
            wasMining = false;
            ViewCamera.transform.position = factoryCamera;
            ViewCamera.orthographicSize = factoryZoom;
            Hud.RebuildInspector();
        }
        private GameSession CreateSession() => new GameSession(launchConfiguration);
        /// <summary>
        /// False when no keyboard is connected, so modifier checks never touch a null device.
        /// </summary>
        public static bool ControlHeld => Keyboard.current != null && (Keyboard.current.leftCtrlKey.isPressed || Keyboard.current.rightCtrlKey.isPressed);
        public static bool ShiftHeld => Keyboard.current != null && (Keyboard.current.leftShiftKey.isPressed || Keyboard.current.rightShiftKey.isPressed);
        /// <summary>
        /// Calls Session.Cursor.Return first, because PlacementItem would otherwise keep using the
        /// held stack instead of the new choice.
        /// </summary>
        public void Choose(Item item)
        {
            if (InputLocked)
                return;
            Session.Cursor.Return();
            Hud.HideInventory();
            Placing = item;
            // A pipe is always placed unrotated; RotateTarget also refuses to rotate it.
            if (item == Item.Pipe)
                Rotation = 0;
            UndergroundRoleOverride = null;
            previousPlacement = item;
            Selected = null;
            SelectedResource = null;
            Hud.RebuildInspector();
        }

        /// <summary>
        /// Copies a machine's kind and rotation into placement. It only works in the factory view
        /// while unpaused.
        /// </summary>
        public void Pipette(Machine machine)
        {
            if (InputLocked || machine == null || Session.Paused || Session.Expedition != null)
                return;
            Choose(machine.Kind);
            Rotation = machine.Rotation;
            Session.Message = "Selected " + Catalog.Name(machine.Kind) + " type. Place from global inventory.";
        }
        private void Pipette(Vector2Int cell)
        {
            if (InputLocked || Session.Paused || Session.Expedition != null)
                return;
            Factory factory = Session.Factory;
            Machine machine = factory.At(cell);
            if (machine != null)
            {
                Pipette(machine);
                return;
            }
            // Oil takes precedence over iron. Iron counts only while its remaining amount is above
            // zero.
            Item building = factory.OilAt(cell) != null ? Item.Extractor
                          : (factory.Iron.TryGetValue(cell, out int amount) && amount > 0 ? Item.Miner : Item.None);
            if (building == Item.None)
                return;
            Choose(building);
            Session.Message = "Selected " + Catalog.Name(building) + " type. Place from global inventory.";
        }
        public void ClearCursor()
        {
            Session.Cursor.Return();
            Placing = Item.None;
            Hud.RebuildInspector();
        }
        public void Select(Machine m)
        {
            if (InputLocked)
                return;
            Session.Cursor.Return();
            // Belts cannot be selected.
            Selected = m != null && Catalog.IsBelt(m.Kind) ? null : m;
            SelectedResource = null;
            Placing = Item.None;
            Hud.RebuildInspector();
        }
        public void SelectCell(Vector2Int cell)
        {
            if (InputLocked)
                return;
            Session.Cursor.Return();
            Selected = Session.Factory.At(cell);
            if (Selected != null && Catalog.IsBelt(Selected.Kind))
                Selected = null;
            Placing = Item.None;
            // A resource is selected only when no machine occupies the cell and the factory
            // reports it exposed.
            SelectedResource = Selected == null && Session.Factory.HasExposedResource(cell) ? cell : null;
            Hud.RebuildInspector();
        }

        public void RemoveSelected()
        {
            if (InputLocked || Session.Paused || Session.Expedition != null || Selected == null)
                return;
            Session.Cursor.Return();
            // On failure the selection stays and the reason is shown.
            if (!Session.Factory.Dismantle(Selected))
            {
                Session.Message = "Cannot reconnect oil and processed fuel. Discard the connected sections first.";
                return;
            }
            Selected = null;
            Hud.RebuildInspector();
        }
        private void ResetDropHold()
        {
            // Clearing dropArmed means Q must be released before the next drop plan can start.
            dropLoad = null;
            dropIndex = 0;
            dropArmed = false;
        }
        public void ResetExpeditionInput()
        {
            ResetDropHold();
            pickupArmed = false;
        }
        /// <summary>
        /// Losing focus drops any hold in progress, so keys released while unfocused do not leave
        /// stale plans.
        /// </summary>
        private void OnApplicationFocus(bool focused)
        {
            hasFocus = focused;
            if (!focused)
                ResetExpeditionInput();
        }
        private void OnApplicationPause(bool paused)
        {
            applicationPaused = paused;
            if (paused)
                ResetExpeditionInput();
        }
        private void OnDisable()
        {
            ResetExpeditionInput();
            // True is passed here, whereas the recovery paths pass false.
            if (travel)
                travel.Cancel(true);
            releaseInputs = false;
            if (Hud)
                Hud.SetTravelLock(false);
        }
        /// <summary>
        /// Drops a single item, outside the hold timing, under the same conditions as keyboard
        /// drops.
        /// </summary>
        public void DropOne() { if (!InputLocked && hasFocus && !Session.Paused && !Hud.ModalOpen && !Hud.InventoryOpen) Session.Expedition?.Drop(); }
        /// <summary>
        /// Drops a captured load at an accelerating pace while Q is held. One item always drops at
        /// once. The total then grows as a power curve of the normalized time past the grace
        /// period. Example with grace 0.2 s, duration 1.2 s, exponent 2 and 11 items: at 0.7 s, t
        /// is 0.5 and t squared is 0.25, so the total is 1 + floor(10 × 0.25) = 3. Items 1 and 2
        /// are dropped that frame if only item 0 was out.
        /// </summary>
        private void UpdateDropHold(Keyboard keyboard, Expedition expedition)
        {
            // Releasing Q cancels the plan and re-arms, so the next press captures a fresh load.
            if (!keyboard.qKey.isPressed)
            {
                ResetDropHold();
                dropArmed = true;
                return;
            }
            if (keyboard.qKey.wasPressedThisFrame && dropArmed)
            {
                dropLoad = expedition.CaptureDropLoad();
                dropIndex = 0;
                dropStarted = Time.unscaledTimeAsDouble;
                dropArmed = false;
            }
            if (dropLoad == null || dropLoad.Length == 0)
                return;
            ExpeditionPlayerSettings player = Session.Config.Player;
            double elapsed = Time.unscaledTimeAsDouble - dropStarted;
            double t = Math.Clamp((elapsed - player.Drop.GraceSeconds) / (player.Drop.DurationSeconds - player.Drop.GraceSeconds), 0, 1);
            int total = 1 + (int)Math.Floor((dropLoad.Length - 1) * Math.Pow(t, player.Drop.Exponent));
            // dropIndex persists across frames, so each frame drops only the items newly due. When
            // t reaches 1 the whole load is out.
            while (dropIndex < total)
                expedition.Drop(dropLoad[dropIndex++]);
        }
        /// <summary>
        /// Always stores the point as the saved factory view. The camera moves at once only outside
        /// an expedition; otherwise the point is applied on return.
        /// </summary>
        public void Focus(Vector2 point) { if (!InputLocked) { factoryCamera = new Vector3(point.x, point.y, -10); if (Session.Expedition == null) ViewCamera.transform.position = factoryCamera; } }
        public bool Launch(Machine depot)
        {
            if (InputLocked || !hasFocus || Hud.ModalOpen || Session.Paused)
                return false;
            if (!Session.Launch(depot))
                return false;
            StartTravel();
            return true;
        }
        /// <summary>
        /// The factory camera is saved only when leaving, because on the way back the live camera
        /// shows the expedition. Input is locked and the gesture flags are set, so buttons held
        /// during travel stay inert after arrival. Without an active travel view, or if starting it
        /// throws, arrival is finished at once so the session never stays stuck travelling.
        /// </summary>
        private void StartTravel()
        {
            if (!Session.Returning)
            {
                factoryCamera = ViewCamera.transform.position;
                factoryZoom = ViewCamera.orthographicSize;
            }
            releaseInputs = true;
            ResetExpeditionInput();
            SelectedRock = null;
            Placing = Item.None;
            leftGestureBlocked = rightGestureBlocked = true;
            Hud.HideInventory();
            HudHint.Dismiss();
            Hud.SetTravelLock(true);
            EventSystem.current?.SetSelectedGameObject(null);
            try
            {
                if (travel && travel.isActiveAndEnabled)
                    travel.StartTrip(Session);
                else
                {
                    Session.FinishArrival();
                    releaseInputs = true;
                }
            }
            catch (Exception exception)
            {
                Session.FinishArrival();
                releaseInputs = true;
                if (travel)
                    travel.Cancel(false);
                Session.Message = "Travel presentation recovered: " + exception.Message;
            }
        }
        private bool InputsReleased(Keyboard keyboard, Mouse mouse)
        {
            foreach (KeyControl key in keyboard.allKeys)
                if (key.isPressed)
                    return false;
            // Only mouse buttons and keyboard keys are checked; scroll is ignored.
            return !mouse.leftButton.isPressed && !mouse.rightButton.isPressed && !mouse.middleButton.isPressed;
        }
        /// <summary>
        /// Sets the camera framing for the current mode, then draws every layer in order: world,
        /// terrain, sprites, pipe joins, indicators, travel and HUD. It reads the placement
        /// properties each call.
        /// </summary>
        private void DrawWorld()
        {
            bool mining = Session.VisibleExpedition != null;
            if (mining != wasMining)
            {
                if (mining)
                {
                    // While travelling or framing travel, the camera is not the player's factory
                    // view, so it is not saved over it.
                    if (!Session.Travelling && !travelFramed)
                    {
                        factoryCamera = ViewCamera.transform.position;
                        factoryZoom = ViewCamera.orthographicSize;
                    }
                    Selected = null;
                    SelectedResource = null;
                    Placing = Item.None;
                    expeditionZoom = 9;
                    // Expeditions always open centred on the ship at the default expedition zoom.
                    ViewCamera.transform.position = new Vector3(Session.Expedition.Ship.x, Session.Expedition.Ship.y, -10);
                    ViewCamera.orthographicSize = expeditionZoom;
                }
                else
                {
                    ViewCamera.transform.position = factoryCamera;
                    ViewCamera.orthographicSize = factoryZoom;
                }
                wasMining = mining;
                Hud.RebuildInspector();
            }
            // The ascent phase is excluded, so the blend covers the rest of the trip. For example,
            // at sequence time 8.35 s the fraction is (8.35 − 7.7) / 1.3 = 0.5 before easing by
            // ShipTravel.Smooth. Position then moves from above the origin to the ship or the
            // saved factory camera, and zoom moves from 4.45 to the target zoom.
            if (Session.Travelling && Session.Travel != TravelPhase.Pressed && travel && travel.isActiveAndEnabled)
            {
                float t = ShipTravel.Smooth((travel.SequenceTime - TravelCameraStart) / TravelCameraDuration);
                Vector3 start = new Vector3(travel.Origin.x, travel.Origin.y + ShipHover, -10);
                Vector3 expeditionTarget = new Vector3(Session.Expedition.Ship.x, Session.Expedition.Ship.y, -10);
                Vector3 target = mining ? expeditionTarget : factoryCamera;
                ViewCamera.transform.position = Vector3.Lerp(start, target, t);
                ViewCamera.orthographicSize = Mathf.Lerp(FirstAscentCameraZoom, mining ? expeditionZoom : factoryZoom, t);
                travelFramed = true;
            }
            else if (travelFramed)
            {
                // Snaps to the exact final framing once the blend stops, in case the last blended
                // frame fell short.
                ViewCamera.transform.position = mining ? new Vector3(Session.Expedition.Ship.x, Session.Expedition.Ship.y, -10) : factoryCamera;
                ViewCamera.orthographicSize = mining ? expeditionZoom : factoryZoom;
                travelFramed = false;
            }
            world.Draw(Session, ViewCamera);
            terrain.Draw(Session, ViewCamera);
            sprites.Draw(Session, ViewCamera, PlacementItem, PlacementOrigin, Rotation, PlacementPreview);
            Machine preview = PlacementPreview;
            // Without a placement item, no error is computed and no projection is drawn.
            string previewError = PlacementItem == Item.None ? null : PlacementError;
            pipeConnections.Draw(Session, previewError == null ? preview : null);
            // During travel the selection and the output display are hidden. Hover is shown only
            // while nothing is being placed.
            indicators.Draw(Session, ViewCamera, PlacementItem, PlacementOrigin, Rotation, Session.Travelling ? null : Selected, SelectedResource, ShowOutputs && !Session.Travelling, PlacementItem == Item.None ? Hovered : null, preview, previewError, Hud.DiscardSelection, SelectedRock);
            try
            {
                if (travel && travel.isActiveAndEnabled)
                    travel.Draw(ViewCamera); // Top-most painted layer.
            }
            catch (Exception exception)
            {
                // Same recovery as StartTravel: finish the arrival, lock input until release and
                // report the exception.
                Session.FinishArrival();
                releaseInputs = true;
                if (travel)
                    travel.Cancel(false);
                Session.Message = "Travel presentation recovered: " + exception.Message;
            }
            Hud.Refresh();
        }
        private void Update()
        {
            if (Session == null)
                return;
            FrameCount++;
            // Catches placement changes that do not pass through Choose, such as the cursor stack
            // changing or emptying.
            if (PlacementItem != previousPlacement)
            {
                UndergroundRoleOverride = null;
                previousPlacement = PlacementItem;
            }
            Keyboard keyboard = Keyboard.current;
            Mouse mouse = Mouse.current;
            // With no keyboard or mouse nothing is ticked or drawn this frame.
            if (keyboard == null || mouse == null)
            {
                ResetExpeditionInput();
                return;
            }
            if (Session.Travelling)
            {
                try
                {
                    if (travel && travel.isActiveAndEnabled)
                        travel.Advance(Time.unscaledDeltaTime, hasFocus && !applicationPaused);
                    else
                        Session.FinishArrival();
                }
                catch (Exception exception)
                {
                    Session.FinishArrival();
                    if (travel)
                        travel.Cancel(false);
                    Session.Message = "Travel presentation recovered: " + exception.Message;
                }
                // The session keeps ticking during travel with no movement input.
                Session.Tick(Time.unscaledDeltaTime, Vector2.zero);
                ResetExpeditionInput();
                Hovered = null;
                // Once travel finishes, input stays locked until everything is released.
                if (!Session.Travelling)
                    releaseInputs = true;
                DrawWorld();
                return;
            }
            if (releaseInputs)
            {
                ResetExpeditionInput();
                if (InputsReleased(keyboard, mouse))
                {
                    releaseInputs = false;
                    Hud.SetTravelLock(false);
                    EventSystem.current?.SetSelectedGameObject(null);
                }
                Session.Tick(Time.unscaledDeltaTime, Vector2.zero);
                DrawWorld();
                return;
            }
            // Closes the return dialog as soon as its expedition changes, leaves the ship or the
            // game pauses.
            if (returning != null && (Session.Expedition != returning || !returning.AtShip || Session.Paused))
                Hud.CloseModal();
            // Escape goes to the HUD first. Unhandled presses then clear, in order, the cursor,
            // the rock selection and the selection, and only then toggle pause.
            if (keyboard.escapeKey.wasPressedThisFrame && !Hud.Escape())
            {
                if (Placing != Item.None || Session.Cursor.Count > 0) ClearCursor();
                else if (SelectedRock != null)
                    SelectRock(null);
                else if (Selected != null || SelectedResource != null)
                    Select(null);
                else
                    Hud.TogglePause();
            }
            if (!Hud.TextEntry)
            {
                if (keyboard.pauseKey.wasPressedThisFrame || (Session.Expedition != null && keyboard.pKey.wasPressedThisFrame)) Hud.TogglePause();
                if ((Session.Expedition == null && keyboard.eKey.wasPressedThisFrame && !Session.Paused) || (Session.Expedition != null && keyboard.iKey.wasPressedThisFrame)) Hud.OpenInventory();
                if (keyboard.hKey.wasPressedThisFrame) Hud.OpenHelp();
                if (Session.Expedition == null && !Hud.ModalOpen && (keyboard.leftAltKey.wasPressedThisFrame || keyboard.rightAltKey.wasPressedThisFrame)) ShowOutputs = !ShowOutputs;
                if (Session.Expedition == null && keyboard.bKey.wasPressedThisFrame) Hud.ToggleBuild();
                // Digit keys 1 to 8 map to shortcut slots 0 to 7.
                KeyControl[] hotbar = { keyboard.digit1Key, keyboard.digit2Key, keyboard.digit3Key, keyboard.digit4Key, keyboard.digit5Key, keyboard.digit6Key, keyboard.digit7Key, keyboard.digit8Key };
                for (int i = 0; i < hotbar.Length; i++) if (hotbar[i].wasPressedThisFrame) Hud.ChooseShortcut(i);
            }
            // Each axis is +1, −1 or 0. Opposite keys held together cancel, for example D with A
            // gives x = 0.
            Vector2 move = new Vector2((keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed ? 1 : 0) - (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed ? 1 : 0), (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed ? 1 : 0) - (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed ? 1 : 0));
            if (Hud.KeyboardNavigating || Hud.TextEntry || Hud.ModalOpen || (Session.Expedition != null && Hud.InventoryOpen))
                move = Vector2.zero;
            Expedition playableExpedition = Session.Expedition;
            // The expedition changed since last frame, so a drop plan from the previous one is
            // discarded before any input runs.
            if (playableExpedition != viewedExpedition)
            {
                ResetExpeditionInput(); // An open drop plan belongs to the current expedition.
                SelectedRock = null;
            }
            if (playableExpedition != null && hasFocus && !Session.Paused && !Hud.ModalOpen && !Hud.InventoryOpen)
            {
                UpdateDropHold(keyboard, playableExpedition);
                if (!keyboard.spaceKey.isPressed) pickupArmed = true;
                else if (pickupArmed && !keyboard.qKey.isPressed) playableExpedition.Pickup();
                if (keyboard.bKey.wasPressedThisFrame && ShipInteractionAvailable)
                    playableExpedition.BuyTemporary();
                if (keyboard.eKey.wasPressedThisFrame)
                    RequestReturn();
            }
            else
                ResetExpeditionInput();
            Session.Tick(Time.unscaledDeltaTime, move);
            bool mining = Session.Expedition != null;
            // Tick can start or end an expedition, so its input state and zoom are reset after
            // ticking as well.
            if (Session.Expedition != viewedExpedition)
            {
                ResetExpeditionInput();
                SelectedRock = null;
                expeditionZoom = 9;
                viewedExpedition = Session.Expedition;
            }
            // Switches the camera framing at once, so the follow and zoom code below starts from
            // the new mode's framing and not the previous view.
            if (mining != wasMining)
                DrawWorld();
            if (mining)
            {
                if (SelectedRock is Vector2Int rock && !Session.Expedition.Selectable(rock))
                    SelectRock(null);
                if (hasFocus && !Session.Paused && !Hud.ModalOpen && !Hud.InventoryOpen && mouse.leftButton.wasPressedThisFrame && !Hud.IsPointerOverPanel(mouse.position.ReadValue()))
                    SelectRock(Vector2Int.FloorToInt(ViewCamera.ScreenToWorldPoint(mouse.position.ReadValue())));
                // Expedition zoom is clamped to 2 to 9. Each unit of scroll y changes it by 1.8.
                if (!InputLocked && hasFocus && !Session.Paused && !Hud.ModalOpen && !Hud.InventoryOpen && !Hud.IsPointerOverPanel(mouse.position.ReadValue())) expeditionZoom = Mathf.Clamp(expeditionZoom - mouse.scroll.ReadValue().y * 1.8f, 2, 9);
                ViewCamera.orthographicSize = expeditionZoom;
                Vector2 expeditionPosition = Session.Expedition.Position;
                // Frame-rate-independent smoothing toward the player. At 60 fps the factor is 1 −
                // e^(−8/60), about 0.125 of the remaining gap per frame.
                ViewCamera.transform.position = Vector3.Lerp(ViewCamera.transform.position, new Vector3(expeditionPosition.x, expeditionPosition.y, -10), 1 - Mathf.Exp(-Time.unscaledDeltaTime * 8));
            }
            else
            {
                if (!Hud.TextEntry && !Session.Paused && keyboard.qKey.wasPressedThisFrame)
                {
                    // Q first clears anything held, and only with an empty cursor does it pick the
                    // type under the mouse.
                    if (Placing != Item.None || Session.Cursor.Count > 0) ClearCursor();
                    else if (!Hud.IsPointerOverPanel(mouse.position.ReadValue()))
                        Pipette(Vector2Int.FloorToInt(ViewCamera.ScreenToWorldPoint(mouse.position.ReadValue())));
                }
                if (!Hud.TextEntry && !Session.Paused && !Hud.ModalOpen)
                {
                    // Pans 12 units per second, 24 with left Shift. ClampMagnitude keeps diagonals
                    // from moving faster.
                    ViewCamera.transform.position += (Vector3)Vector2.ClampMagnitude(move, 1) * (keyboard.leftShiftKey.isPressed ? 24 : 12) * Time.unscaledDeltaTime;
                    if (!Hud.IsPointerOverPanel(mouse.position.ReadValue()))
                    {
                        // Zooms around the mouse. It records the world point under the pointer,
                        // changes the size within 2 to 32, then shifts the camera so that point
                        // stays under the pointer.
                        Vector3 anchor = ViewCamera.ScreenToWorldPoint(mouse.position.ReadValue());
                        ViewCamera.orthographicSize = Mathf.Clamp(ViewCamera.orthographicSize - mouse.scroll.ReadValue().y * 1.8f, 2, 32);
                        ViewCamera.transform.position += anchor - ViewCamera.ScreenToWorldPoint(mouse.position.ReadValue());
                        // The press frame is skipped because dragPosition still holds the position
                        // from before the press.
                        if (mouse.middleButton.isPressed && !mouse.middleButton.wasPressedThisFrame)
                            ViewCamera.transform.position += ViewCamera.ScreenToWorldPoint(dragPosition) - ViewCamera.ScreenToWorldPoint(mouse.position.ReadValue());
                    }
                    // Updated every frame, even over the UI, so a drag never jumps from an old
                    // position.
                    dragPosition = mouse.position.ReadValue();
                    Cursor = Vector2Int.FloorToInt(ViewCamera.ScreenToWorldPoint(mouse.position.ReadValue()));
                    if (keyboard.homeKey.wasPressedThisFrame) Focus(Session.Factory.HubPosition ?? Vector2Int.zero);
                    if (keyboard.rKey.wasPressedThisFrame) RotateTarget(mouse);
                    if (keyboard.xKey.wasPressedThisFrame && PlacementItem == Item.Underground)
                        UndergroundRoleOverride = !PlacementPreview.UndergroundExit;
                    if (keyboard.deleteKey.wasPressedThisFrame) RemoveSelected();
                }
                // Recomputed after the camera moved this frame, so placement and hover use the
                // final view.
                MouseWorld = ViewCamera.ScreenToWorldPoint(mouse.position.ReadValue());
                Cursor = Vector2Int.FloorToInt(MouseWorld);
                FactoryPointer(mouse);
            }
            // Hover is shown only in the factory, unpaused, with the pointer off the HUD panels.
            Hovered = Session.Expedition == null && !Session.Paused && !Hud.IsPointerOverPanel(mouse.position.ReadValue())
                ? Session.Factory.At(Cursor) : null;
            DrawWorld();
        }
        /// <summary>
        /// With a placement item, R rotates the preview, except for a pipe. Example: Rotation 0
        /// with Shift gives (0 − 1 + 4) % 4 = 3. A held non-building stack blocks rotation.
        /// Otherwise the machine under the mouse, or the selection when the cell is empty, is
        /// rotated by the factory.
        /// </summary>
        private void RotateTarget(Mouse mouse)
        {
            if (Hud.IsPointerOverPanel(mouse.position.ReadValue()))
                return;
            int direction = ShiftHeld ? -1 : 1;
            if (PlacementItem != Item.None)
            {
                if (PlacementItem != Item.Pipe) Rotation = (Rotation + direction + 4) % 4;
                return;
            }
            if (Session.Cursor.Count > 0)
                return;
            Vector2Int target = Vector2Int.FloorToInt(ViewCamera.ScreenToWorldPoint(mouse.position.ReadValue()));
            Machine machine = Session.Factory.At(target) ?? Selected;
            if (machine == null)
                return;
            bool success = Session.Factory.Rotate(machine, direction, out string error);
            Session.Message = success ? "Rotated " + Catalog.Name(machine.Kind) + "." : error;
            if (success && machine == Selected)
                Hud.RebuildInspector();
        }
        /// <summary>
        /// Set on the press frame when the press starts over the UI, while paused or with Ctrl or
        /// Shift. That press then cannot deposit, dismantle or place until the button is released.
        /// </summary>
        private bool leftGestureBlocked, rightGestureBlocked;
        private Vector2 dragPosition;
        private Vector3 factoryCamera = new Vector3(-1, 2, -10);
        private float factoryZoom = 12, expeditionZoom = 9;
        private bool hasFocus = true;
        /// <summary>
        /// int.MinValue marks no placement yet in this drag, so the first painted origin always
        /// differs. It is reset on release.
        /// </summary>
        private Vector2Int lastPaint = new Vector2Int(int.MinValue, 0);

        /// <summary>
        /// Handles factory mouse gestures in priority order. Ctrl-click transfers, Shift-click
        /// copies or pastes settings, and a plain click deposits a held stack. Holding right
        /// dismantles, and holding left places, paints or selects.
        /// </summary>
        private void FactoryPointer(Mouse mouse)
        {
            bool overUi = Session.Paused || Hud.IsPointerOverPanel(mouse.position.ReadValue());
            Machine target = Session.Factory.At(Cursor);
            if (mouse.leftButton.wasPressedThisFrame) leftGestureBlocked = overUi || ControlHeld || ShiftHeld;
            if (mouse.rightButton.wasPressedThisFrame) rightGestureBlocked = overUi || ControlHeld || ShiftHeld;
            if (!overUi)
            {
                if ((mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame) && ControlHeld)
                {
                    if (Session.Cursor.Count > 0)
                    {
                        // With Ctrl, a held stack is deposited into the target, and right click
                        // deposits half of it.
                        Session.Cursor.Deposit(target, right: false, half: mouse.rightButton.wasPressedThisFrame);
                        Session.Message = Session.Cursor.Message;
                        return;
                    }
                    else
                    {
                        // With an empty cursor, Ctrl-click asks the factory to move items, passing
                        // the chosen item and whether right was used.
                        int moved = Session.Factory.FastTransfer(target, Placing, mouse.rightButton.wasPressedThisFrame);
                        Session.Message = moved > 0 ? $"Transferred {moved} items." : "No transferable items, or the destination cannot accept them.";
                    }
                }
                else if ((mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame) && ShiftHeld)
                {
                    if (mouse.rightButton.wasPressedThisFrame)
                    {
                        MachineSettings settings = MachineSettings.Capture(target);
                        // A failed capture keeps the previously copied settings.
                        if (settings != null)
                            copiedSettings = settings;
                        Session.Message = settings == null ? "This building has no copyable settings." : "Settings copied. Shift+left click a compatible building to paste.";
                    }
                    else
                    {
                        Session.Cursor.Return();
                        bool applied = copiedSettings != null && copiedSettings.Apply(target, Session.Factory);
                        Session.Message = applied ? "Settings pasted." : "No compatible settings to paste.";
                        if (applied && target == Selected)
                            Hud.RebuildInspector();
                    }
                }
                // A plain press with a stack deposits it. A building stack needs a target machine,
                // because on empty ground it falls through to placement below. A non-building
                // stack may be deposited with no target.
                if (!ControlHeld && !ShiftHeld && Session.Cursor.Count > 0 && (mouse.leftButton.wasPressedThisFrame && !leftGestureBlocked || mouse.rightButton.wasPressedThisFrame && !rightGestureBlocked) && (target != null || !Catalog.IsBuilding(Session.Cursor.Type)))
                {
                    // Blocks the same button, so holding it after the deposit neither deposits
                    // again nor paints.
                    if (mouse.rightButton.wasPressedThisFrame) rightGestureBlocked = true;
                    else leftGestureBlocked = true;
                    Session.Cursor.Deposit(target, right: mouse.rightButton.wasPressedThisFrame, half: false);
                    Session.Message = Session.Cursor.Message;
                    return;
                }
                // Runs every frame the right button is held, so dragging dismantles each machine
                // under the pointer.
                if (!ControlHeld && !ShiftHeld && mouse.rightButton.isPressed && !rightGestureBlocked && target != null)
                {
                    Session.Cursor.Return();
                    if (Session.Factory.Dismantle(target))
                    {
                        if (target == Selected)
                            Select(null);
                        Session.Message = "Dismantled " + Catalog.Name(target.Kind) + ".";
                    }
                    else
                    {
                        Session.Message = "Cannot reconnect oil and processed fuel. Discard the connected sections first.";
                    }
                }
                // Places on the press frame, and while held places again each time the origin
                // moves. Example: dragging a belt from (3,4) to (4,4) places at (4,4) once, then
                // waits for the next cell. Without a placement item, the press selects the cell
                // instead.
                if (!ControlHeld && !ShiftHeld && mouse.leftButton.isPressed && !leftGestureBlocked && (mouse.leftButton.wasPressedThisFrame || (PlacementItem != Item.None && lastPaint != PlacementOrigin)))
                {
                    lastPaint = PlacementOrigin;
                    if (PlacementItem != Item.None)
                    {
                        Machine placed = Session.Cursor.Count > 0
                            ? Session.Cursor.Place(PlacementOrigin, Rotation, out string placementError, PlacementItem == Item.Underground ? UndergroundRoleOverride : null)
                            : Session.Factory.Place(Placing, PlacementOrigin, Rotation, out placementError, null, PlacementItem == Item.Underground ? UndergroundRoleOverride : null);
                        if (placed != null) Session.Message = Catalog.Name(placed.Kind) + " placed. Q clears the cursor.";
                        else Session.Message = placementError;
                    }
                    else
                        SelectCell(Cursor);
                }
            }
            // Releasing a button clears its block; releasing left also ends the paint drag.
            if (!mouse.leftButton.isPressed) { leftGestureBlocked = false; lastPaint = new Vector2Int(int.MinValue, 0); }
            if (!mouse.rightButton.isPressed) rightGestureBlocked = false;
        }
    }
}
