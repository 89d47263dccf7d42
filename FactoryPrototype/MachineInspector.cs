/*
 * Builds and updates the inspector panel for one machine. The constructor builds widgets once,
 * choosing a layout from the machine's kind, recipe, stored output and fluid capacity. Refresh
 * then rereads the machine and session state and only adjusts what was already built. Optional
 * widget fields stay null unless their section was built, and Refresh uses them as flags. Every
 * grid created through Grid is recorded in the grids list, and every fluid gauge in fluidReadouts,
 * so that Refresh can resize them and refill them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace FactoryPrototype
{
    public sealed class MachineInspector
    {
        readonly HudWidgets ui;
        readonly PrototypeController game;
        readonly RectTransform canvas;
        readonly RectTransform root;
        readonly Machine machine;
        /// <summary>
        /// Callback that the "Choose recipe" button invokes when the assembler has no recipe.
        /// </summary>
        readonly Action chooseRecipe;
        readonly List<RectTransform> grids = new();
        /// <summary>
        /// The fields from here on are assigned only by the build branch that needs them; Refresh
        /// tests them with Unity's truthiness checks before using them.
        /// </summary>
        Button chooseFirstRecipe;
        Button launch;
        TMP_InputField packLimit;
        TextMeshProUGUI usingPacks;
        TextMeshProUGUI upgradeState;
        TextMeshProUGUI launchReason;
        TextMeshProUGUI launchFuelName;
        TextMeshProUGUI launchFuelAmount;
        ItemSymbol launchFuelIcon;
        RectTransform progress;
        RectTransform fill;
        RectTransform flow;
        TextMeshProUGUI percent;
        /// <summary>
        /// Width is the largest fill width for the gauge, which is the panel width minus 74. Name
        /// is the readout's name, which Refresh uses to choose the label and the fallback icon.
        /// </summary>
        readonly List<(TextMeshProUGUI amount, TextMeshProUGUI label, FluidBuffer buffer, RectTransform fill, float width, ItemSymbol icon, string name)> fluidReadouts =
            new List<(TextMeshProUGUI amount, TextMeshProUGUI label, FluidBuffer buffer, RectTransform fill, float width, ItemSymbol icon, string name)>();

        public MachineInspector(HudWidgets ui, PrototypeController game, RectTransform canvas, RectTransform root, Machine machine, Action chooseRecipe)
        {
            this.ui = ui; this.game = game; this.canvas = canvas; this.root = root; this.machine = machine; this.chooseRecipe = chooseRecipe;
            // Widgets exist as soon as the constructor returns, but their values are only filled
            // in by the first Refresh.
            Build();
        }

        RectTransform Grid(Transform parent, string name, int columns, float slot)
        {
            var result = ui.Grid(parent, name, columns, new Vector2(slot, slot));
            // Refresh sets preferredHeight on this LayoutElement, and the grids list decides which
            // grids Refresh resizes.
            result.gameObject.AddComponent<LayoutElement>();
            grids.Add(result);
            return result;
        }

        /// <summary>
        /// Global slots pass null instead of the machine. Visible is passed through unchanged, and
        /// null is the default.
        /// </summary>
        void Slot(Transform parent, Item item, bool output = false, Func<bool> visible = null, bool global = false) =>
            InventorySlots.Add(ui, canvas, parent, game, item, global ? null : machine, output, visible);

        void Build()
        {
            // Launch depots show only the loadout layout and skip every other section.
            if (machine.Kind == Item.LaunchDepot)
            {
                BuildLaunch();
                return;
            }

            if (machine.Kind == Item.Chest || machine.Kind == Item.Hub)
            {
                // The grid has six 62 px columns. Item.None's slot comes first, followed by one
                // output-mode slot for every other enum value.
                var grid = Grid(root, machine.Kind == Item.Hub ? "Global inventory" : "Stored items", 6, 62);
                Slot(grid, Item.None, true, null, machine.Kind == Item.Hub);
                foreach (Item item in Enum.GetValues(typeof(Item)))
                    if (item != Item.None) Slot(grid, item, true, null, machine.Kind == Item.Hub);
                return;
            }

            // An assembler with no recipe gets a selector box. It is 132 px tall with a centred
            // icon above the button, or 64 px with only the button when output is still waiting to
            // be taken.
            if (machine.Kind == Item.Assembler && machine.Recipe == null)
            {
                var hasOutput = machine.Output.Total > 0;
                var selectorHeight = hasOutput ? 64f : 132f;
                var selector = ui.Box(root, "Empty recipe", Vector2.up, Vector2.up, Vector2.zero, new Vector2(408, selectorHeight), Color.clear);
                selector.gameObject.AddComponent<LayoutElement>().preferredHeight = selectorHeight;
                if (!hasOutput)
                {
                    var icon = new GameObject("Recipe symbol", typeof(RectTransform), typeof(ActionSymbol));
                    icon.transform.SetParent(selector, false);
                    var iconRect = (RectTransform)icon.transform;
                    iconRect.anchorMin = iconRect.anchorMax = iconRect.pivot = Vector2.up;
                    // The icon sits at x 184 with width 40, and the button at x 88 with width 232.
                    // Both are centred at x 204 in the 408 px box.
                    iconRect.anchoredPosition = new Vector2(184, -8);
                    iconRect.sizeDelta = new Vector2(40, 40);
                    var symbol = icon.GetComponent<ActionSymbol>();
                    symbol.Recipe = true;
                    symbol.color = HudWidgets.Muted;
                    symbol.raycastTarget = false;
                }
                chooseFirstRecipe = ui.Button(selector, "Choose recipe", new Vector2(88, hasOutput ? -8 : -66), new Vector2(232, 44), chooseRecipe);
                chooseFirstRecipe.name = "Choose first recipe";
                chooseFirstRecipe.GetComponentInChildren<TextMeshProUGUI>().alignment = TextAlignmentOptions.Center;
            }

            // An assembler with no recipe that still holds output also gets the production slots,
            // below the selector, so leftover products can be taken out.
            if (machine.Kind == Item.Miner || machine.Recipe != null || (machine.Kind == Item.Assembler && machine.Output.Total > 0))
            {
                var slots = ui.Box(root, "Production slots", Vector2.up, Vector2.up, Vector2.zero, new Vector2(408f, 104), Color.clear);
                slots.gameObject.AddComponent<LayoutElement>().preferredHeight = 104;
                var input = Grid(slots, "Machine input slots", 2, 96);
                input.anchoredPosition = Vector2.zero;
                input.sizeDelta = new Vector2(197f, 104);
                // Only recipe ingredients get input slots, so a miner with no recipe has an empty
                // input grid.
                if (machine.Recipe != null) foreach (var item in machine.Recipe.Ingredients) Slot(input, item.Key);
                // Miners get no flow arrow, so flow stays null for them and Refresh skips
                // positioning it.
                if (machine.Kind != Item.Miner)
                {
                    var symbol = new GameObject("Production flow", typeof(RectTransform), typeof(ActionSymbol));
                    symbol.transform.SetParent(slots, false);
                    var rect = (RectTransform)symbol.transform;
                    rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.up;
                    rect.anchoredPosition = new Vector2(190, -20);
                    rect.sizeDelta = new Vector2(38, 48);
                    flow = rect;
                    var icon = symbol.GetComponent<ActionSymbol>();
                    icon.Flow = true;
                    icon.color = HudWidgets.Muted;
                    icon.raycastTarget = false;
                }
                var output = Grid(slots, "Machine output slots", 2, 96);
                output.anchoredPosition = new Vector2(211f, 0f);
                output.sizeDelta = new Vector2(197f, 104);
                // Output slots fill from the upper-right corner, so they line up against the right
                // edge of the row.
                output.GetComponent<GridLayoutGroup>().startCorner = GridLayoutGroup.Corner.UpperRight;
                output.GetComponent<GridLayoutGroup>().childAlignment = TextAnchor.UpperRight;
                // A slot is shown while the machine holds that item, when the item is the recipe's
                // item, or for iron ore on a miner.
                foreach (Item item in Enum.GetValues(typeof(Item))) if (item != Item.None) { Slot(output, item, true, () => machine.Output[item] > 0 || item == machine.RecipeItem || machine.Kind == Item.Miner && item == Item.Ore); }
            }

            // The fluid row is built only for machines that have fluid capacity.
            if (machine.Fluid.Capacity > 0f)
            {
                var fluidRow = ui.Box(root, "Read-only fluid slots", Vector2.up, Vector2.up, Vector2.zero, new Vector2(408, 92), Color.clear);
                fluidRow.gameObject.AddComponent<LayoutElement>().preferredHeight = 92;
                // For machines other than pipes and underground pipes, the row background is made
                // raycastable so that its hint can receive the pointer.
                if (machine.Kind != Item.Pipe && machine.Kind != Item.UndergroundPipe)
                {
                    fluidRow.GetComponent<Image>().raycastTarget = true;
                    fluidRow.gameObject.AddComponent<HudHint>().Initialize(ui, canvas, "Read-only fluid", "Connect a pipe and use Discard network to clear attached fluid buffers.");
                }
                if (machine.Kind == Item.Refinery)
                {
                    // The oil readout is 196 px wide. A 1 px divider sits at x 204, and the fuel
                    // readout starts at x 216 and is 192 px wide.
                    FluidReadout(fluidRow, "Oil input", Liquid.Oil, machine.Fluid, Vector2.zero, 196);
                    ui.Box(fluidRow, "Fluid divider", Vector2.up, Vector2.up, new Vector2(204, 0), new Vector2(1, 84), HudWidgets.Muted * .6f);
                    FluidReadout(fluidRow, "Fuel output", Liquid.Fuel, machine.Product, new Vector2(216f, 0), 192);
                }
                else FluidReadout(fluidRow, machine.Kind == Item.Extractor ? "Oil" : "Fluid", Liquid.Oil, machine.Fluid, Vector2.zero, 408f);
            }

            // The progress bar is built only when the machine has a cycle length; the fill starts
            // at zero width.
            if (CycleSeconds(machine) > 0f)
            {
                progress = ui.Box(root, "Committed progress", Vector2.up, Vector2.up, Vector2.zero, new Vector2(408f, 36), new Color(.025f, .04f, .045f));
                ui.Surface(progress);
                progress.gameObject.AddComponent<LayoutElement>().preferredHeight = 36;
                fill = ui.Box(progress, "Progress fill", Vector2.up, Vector2.up, new Vector2(5f, -5f), new Vector2(0, 26), new Color(0f, 0.72f, 0.77f));
                ui.Box(progress, "Progress value background", Vector2.up, Vector2.up, new Vector2(330f, -5f), new Vector2(73f, 26), new Color(.025f, .04f, .045f, .9f));
                percent = ui.Label(progress, "", 18, new Vector2(333f, -3), new Vector2(64f, 30));
                percent.alignment = TextAlignmentOptions.Right;
            }
        }

        void BuildLaunch()
        {
            // The panel has a fixed height of 316 px. Equipment packs, the pack limit and the
            // drill upgrade sit on the left, and returned salvage sits on the right of a divider
            // at x 286.
            var panel = ui.Box(root, "Launch loadout", Vector2.up, Vector2.up, Vector2.zero, new Vector2(408f, 316), Color.clear);
            panel.gameObject.AddComponent<LayoutElement>().preferredHeight = 316;

            ui.Label(panel, "Ingredients", 18, Vector2.zero, new Vector2(220f, 28));
            ui.Label(panel, "Output", 18, new Vector2(298f, 0f), new Vector2(110f, 28));
            ui.Label(panel, "Equipment packs", 16, new Vector2(0, -31), new Vector2(280f, 24));
            var equipment = Grid(panel, "Equipment pack slot", 1, 76);
            equipment.anchoredPosition = new Vector2(0, -58f);
            Slot(equipment, Item.Pack, false, null, false);
            ui.Label(panel, "Pack limit", 16, new Vector2(0f, -148f), new Vector2(84f, 24f));
            packLimit = ui.Search(panel, new Vector2(88f, -144f), new Vector2(138f, 34f), value =>
            {
                // Edits are ignored while input is locked or the session is paused. A blank entry
                // or "No limit" sets the limit to 0, which means no limit, and only positive
                // integers are applied. For example, "5" sets 5, while "0" or "-3" changes
                // nothing.
                if (game.InputLocked || game.Session.Paused) return;
                if (string.IsNullOrWhiteSpace(value) || value == "No limit") machine.SetPackLimit(0);
                else if (int.TryParse(value, out var requested) && requested > 0) machine.SetPackLimit(requested);
            });
            packLimit.name = "Pack limit";
            packLimit.contentType = TMP_InputField.ContentType.IntegerNumber;
            packLimit.placeholder.GetComponent<TextMeshProUGUI>().text = "No limit";
            packLimit.SetTextWithoutNotify(machine.PackLimit == 0 ? "" : machine.PackLimit.ToString());
            // When editing ends, the field is rewritten from the stored limit, so a rejected entry
            // reverts. A limit of 0 is shown as empty text so that the "No limit" placeholder
            // appears.
            packLimit.onEndEdit.AddListener(_ => packLimit.SetTextWithoutNotify(machine.PackLimit == 0 ? "" : machine.PackLimit.ToString()));
            ui.IconButton(panel, "No limit", "×", new Vector2(232f, -144f), () => { if (!game.InputLocked && !game.Session.Paused) { machine.SetPackLimit(0); packLimit.SetTextWithoutNotify(""); } }, 34f)
                .gameObject.AddComponent<HudHint>().Initialize(ui, canvas, "No limit", "Take all stored Equipment packs. Enter a positive pack limit to keep some at home.");
            usingPacks = ui.Label(panel, "", 15, new Vector2(88f, -182f), new Vector2(192f, 28f), HudWidgets.Muted);
            ui.Label(panel, "Salvage", 16, new Vector2(302f, -30f), new Vector2(106f, 24f));
            ui.Box(panel, "Loadout divider", Vector2.up, Vector2.up, new Vector2(286, -32), new Vector2(1, 278f), HudWidgets.Muted * .5f);
            var salvage = Grid(panel, "Returned Salvage", 1, 96);
            salvage.anchoredPosition = new Vector2(302, -58);
            Slot(salvage, Item.Salvage, true, null, false);

            upgradeState = ui.Label(panel, "", 16, new Vector2(0, -214f), new Vector2(280, 28f), HudWidgets.Muted);
            var upgrade = Grid(panel, "Drill upgrade slot", 1, 64);
            upgrade.anchoredPosition = new Vector2(0, -246f);
            Slot(upgrade, Item.DrillUpgrade, false, null, false);

            var fuel = ui.Box(root, "Launch fuel", Vector2.up, Vector2.up, Vector2.zero, new Vector2(408f, 48f), new Color(.075f, .100f, .12f));
            fuel.gameObject.AddComponent<LayoutElement>().preferredHeight = 48f;
            ui.Surface(fuel);
            // The fuel icon starts out showing oil; Refresh switches it to match the tank's
            // contents.
            launchFuelIcon = ItemSymbol.Create(fuel, Item.None, new Vector2(8f, -7f), new Vector2(34f, 34f), Liquid.Oil);
            launchFuelName = ui.Label(fuel, "", 16, new Vector2(52f, -12f), new Vector2(160f, 26f));
            launchFuelAmount = ui.Label(fuel, "", 16, new Vector2(212f, -12f), new Vector2(184f, 26f));
            launchFuelAmount.alignment = TextAlignmentOptions.Right;
            fuel.gameObject.AddComponent<HudHint>().Initialize(ui, canvas, "Drilling fuel", "Read-only. Connect a pipe and use Discard network to clear the tank. All fuel transfers on launch; unused expedition fuel is discarded on return.");
            launchReason = ui.Paragraph(root, "", 24f, HudWidgets.Muted);
            // The button's interactable state is managed in Refresh, from the session's launch
            // reason.
            launch = ui.Row(root, "Launch expedition", () => game.Launch(machine), 52);
            launch.name = "Launch expedition";
            launch.GetComponent<Image>().color = new Color(.65f, .10f, .08f);
            launch.GetComponentInChildren<TextMeshProUGUI>().alignment = TextAlignmentOptions.Center;
            launch.GetComponentInChildren<TextMeshProUGUI>().fontSize = 22f;
        }

        /// <summary>
        /// The readout is laid out as a 58×72 icon box, with the label, gauge and amount offset 68
        /// px to its right. The gauge is width − 70 px wide and its fill is inset 2 px on each
        /// side, so the widest fill is width − 74. For the 196 px oil readout, the gauge is 126 px
        /// and the fill reaches at most 122 px.
        /// </summary>
        void FluidReadout(Transform row, string name, Liquid kind, FluidBuffer buffer, Vector2 position, float width)
        {
            var panel = ui.Box(row, name, Vector2.up, Vector2.up, position, new Vector2(width, 88f), Color.clear);
            var icon = ui.Box(panel, "Read-only fluid", Vector2.up, Vector2.up, new Vector2(0f, -4f), new Vector2(58f, 72f), new Color(.075f, .100f, .120f));
            ui.Surface(icon);
            icon.GetComponent<Image>().raycastTarget = false;
            var symbol = ItemSymbol.Create(icon, Item.None, new Vector2(7f, -12f), new Vector2(44f, 44f), kind);
            var label = ui.Label(panel, name, 15, new Vector2(68f, -5f), new Vector2(width - 68f, 24f));
            var gauge = ui.Box(panel, "Fluid gauge", Vector2.up, Vector2.up, new Vector2(68f, -34f), new Vector2(width - 70f, 15f), new Color(.025f, .04f, .045f));
            ui.Surface(gauge);
            gauge.GetComponent<Image>().raycastTarget = false;
            var gaugeFill = ui.Box(gauge, "Fluid fill", Vector2.up, Vector2.up, new Vector2(2f, -2f), new Vector2(0f, 11f), WorldView.Cyan);
            gaugeFill.GetComponent<Image>().raycastTarget = false;
            var amount = ui.Label(panel, "", 15, new Vector2(68f, -54f), new Vector2(width - 70f, 24f));
            amount.alignment = TextAlignmentOptions.Right;
            fluidReadouts.Add((amount, label, buffer, gaugeFill, width - 74f, symbol, name));
        }

        /// <summary>
        /// Miners and refineries take their cycle length from the configuration. Other machines use
        /// their recipe's seconds, or 0 when they have no recipe.
        /// </summary>
        public static float CycleSeconds(Machine m) => m.Kind == Item.Miner ? m.Config.Buildings.Miner.Mining.Seconds : m.Kind == Item.Refinery ? m.Config.RecipeSettings.Refining.Seconds : m.Recipe?.Seconds ?? 0;
        /// <summary>
        /// Returns 0 when there is no cycle, which avoids dividing by zero, and otherwise clamps to
        /// 0..1. For example, 1.5 s of progress on a 3 s cycle gives 0.5.
        /// </summary>
        public static float Fraction(Machine m) => CycleSeconds(m) > 0 ? Mathf.Clamp01(m.Progress / CycleSeconds(m)) : 0;

        /// <summary>
        /// Builds nothing. It only updates the texts, sizes and interactable flags of widgets
        /// created during Build.
        /// </summary>
        public void Refresh()
        {
            if (launch)
            {
                // The depot counts as launching only during the Pressed phase, and only when this
                // machine is the one departing.
                var launching = game.Session.Travel == TravelPhase.Pressed && game.Session.Departure == machine;
                // The button is enabled only when input is not locked and the session reports no
                // reason that blocks the launch.
                launch.interactable = !game.InputLocked && game.Session.LaunchReason(machine) == null;
                var label = launch.GetComponentInChildren<TextMeshProUGUI>();
                label.text = launching ? "Launching…" : "Launch expedition";
                label.rectTransform.anchoredPosition = new Vector2(10, launching ? -8f : -4f);
                launch.GetComponent<Image>().color = launching ? new Color(.38f, .055f, .04f) : new Color(.65f, .10f, .08f);
                launchReason.text = launching ? "Preparing departure…" : game.Session.LaunchReason(machine) ?? "Ready to launch";
                // During departure, the count comes from the expedition itself rather than from
                // the machine's current selection.
                usingPacks.text = "Using " + (launching ? game.Session.Expedition.Packs : machine.SelectedPacks);
                launchFuelName.text = machine.Fluid.Kind == Liquid.None ? "No fuel" : machine.Fluid.Kind == Liquid.Oil ? "Oil" : "Processed fuel";
                launchFuelAmount.text = string.Format("{0:0.###} / {1:0.###}", machine.Fluid.Amount, machine.Fluid.Capacity);
                // An empty tank still shows the oil icon rather than no icon.
                launchFuelIcon.Liquid = machine.Fluid.Kind == Liquid.None ? Liquid.Oil : machine.Fluid.Kind;
                launchFuelIcon.SetVerticesDirty();
                // The upgrade label has three states: empty with no upgrade in the input, in use
                // while TripInUse is set, and equipped otherwise.
                upgradeState.text = machine.Input[Item.DrillUpgrade] > 0
                    ? (machine.TripInUse ? "Drill upgrade · in use" : "Drill upgrade · equipped")
                    : "Drill upgrade · empty";
                packLimit.interactable = !game.InputLocked && !game.Session.Paused;
            }
            // The recipe button is disabled while the session is paused or a modal is open.
            if (chooseFirstRecipe) chooseFirstRecipe.interactable = !game.Session.Paused && !game.Hud.ModalOpen;
            foreach (var readout in fluidReadouts)
            {
                readout.amount.text = string.Format("{0:0.###} / {1:0.###}", readout.buffer.Amount, readout.buffer.Capacity);
                // The fill is the usable width times the filled fraction. With a 122 px width and
                // 50 of 100 units, the fill is 61 px.
                readout.fill.sizeDelta = new Vector2(readout.width * Mathf.Clamp01(readout.buffer.Amount / readout.buffer.Capacity), 11f);
                // An empty buffer falls back to the fuel icon for the "Fuel output" readout and to
                // oil otherwise. The symbol is dirtied only when the liquid actually changes.
                var icon = readout.buffer.Kind != Liquid.None ? readout.buffer.Kind : readout.name == "Fuel output" ? Liquid.Fuel : Liquid.Oil;
                if (readout.icon.Liquid != icon) { readout.icon.Liquid = icon; readout.icon.SetVerticesDirty(); }
                // Only the generic "Fluid" readout is relabeled from its contents; named readouts
                // keep their names.
                readout.label.text = readout.name == "Fluid" ? readout.buffer.Kind == Liquid.None ? "Oil / processed fuel" : readout.buffer.Kind == Liquid.Oil ? "Oil" : "Processed fuel" : readout.name;
            }
            // This holds the visible count of the input grid, because Build adds the input grid to
            // grids before the output grid.
            var visibleInputs = 0;
            foreach (var grid in grids)
            {
                var visible = 0;
                // Only active children are counted, so hidden slots take up no rows.
                foreach (var child in grid) if (((Transform)child).gameObject.activeSelf) visible++;
                var layout = grid.GetComponent<GridLayoutGroup>();
                if (grid.name == "Machine input slots") visibleInputs = visible;
                if (grid.name == "Machine output slots")
                {
                    // With more than four visible outputs, the grid switches to four 46 px
                    // columns, moves to x 207 and widens to 201 px.
                    var dense = visible > 4;
                    layout.constraintCount = dense ? 4 : 2;
                    layout.cellSize = new Vector2(dense ? 46f : 96f, dense ? 46f : 96f);
                    grid.anchoredPosition = new Vector2(dense ? 207f : 211f, 0);
                    grid.sizeDelta = new Vector2(dense ? 201f : 197f, grid.sizeDelta.y);
                }
                if (grid.name == "Machine output slots" && flow)
                {
                    // The flow arrow is shown only when there is a recipe and at most one output
                    // is visible. It shifts from x 190 to x 230 when more than one input slot is
                    // visible.
                    flow.gameObject.SetActive(visible <= 1 && machine.Recipe != null);
                    flow.anchoredPosition = new Vector2(visibleInputs > 1 ? 230f : 190f, -20);
                }
                // Rows are the visible count divided by the columns, rounded up. For 5 visible
                // slots in 4 columns this gives 2 rows, and with a spacing of 4 the height is 2 ×
                // (46 + 4) − 4 = 96. With no visible slots the height clamps to 0.
                var rows = Mathf.Ceil(visible / (float)layout.constraintCount);
                var height = Mathf.Max(0f, rows * (layout.cellSize.y + layout.spacing.y) - layout.spacing.y);
                grid.GetComponent<LayoutElement>().preferredHeight = height;
                // A grid nested inside a box rather than placed directly under root also has its
                // own rect height set to the computed height.
                if (grid.parent != root) grid.sizeDelta = new Vector2(grid.sizeDelta.x, height);
            }
            if (fill)
            {
                var value = Fraction(machine);
                // The 10 px subtracted here matches the fill's 5 px inset on each side of the bar.
                fill.sizeDelta = new Vector2((root.rect.width - 10f) * value, 26f);
                // P0 formats the fraction as a whole-number percentage, so 0.5 becomes roughly
                // "50%", with the exact form depending on the current culture.
                percent.text = value.ToString("P0");
            }
            foreach (var slots in root.GetComponentsInChildren<RectTransform>())
                if (slots.name == "Production slots")
                {
                    // The production row grows to fit its tallest grid but never shrinks below its
                    // built height of 104 px.
                    var height = slots.GetComponentsInChildren<GridLayoutGroup>().Max(g => g.GetComponent<LayoutElement>().preferredHeight);
                    slots.GetComponent<LayoutElement>().preferredHeight = Mathf.Max(104f, height);
                }
        }
    }
}
