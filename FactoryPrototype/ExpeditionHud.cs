/*
 * Builds and keeps current the on-screen panels used during a field trip: a summary of drill
 * power, fuel and discovery counts, a line giving direction and distance to the lander, pick-up
 * and drop buttons, a lander panel with salvage and its buttons, and a rock inspection panel. The
 * constructor creates every widget once under the canvas and wires the buttons to controller and
 * expedition calls. Refresh is then called repeatedly to toggle visibility, size the summary to
 * the discovery rows present, stack the lander line beneath it and rewrite all texts from the
 * current state. Panels returns the created panels together with the lander direction label.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FactoryPrototype
{
    public sealed class ExpeditionHud
    {
        private readonly PrototypeController game;
        private readonly RectTransform summary, actions, lander, inspection, discoveries, ironRow, oilRow;
        private readonly TextMeshProUGUI power, fuel, ironCount, oilCount, cargo, name, integrity, location;
        private readonly Button assist, unload;
        private static readonly Color Divider = new(.23f, .28f, .29f);
        public System.Collections.Generic.IEnumerable<RectTransform> Panels =>
            new[] { summary, actions, lander, inspection, location.rectTransform };

        public ExpeditionHud(PrototypeController game, HudWidgets ui, RectTransform canvas)
        {
            this.game = game;
            RectTransform Panel(string title, Vector2 anchor, Vector2 position, Vector2 size)
            {
                var value = ui.Box(canvas, title, anchor, anchor, position, size, HudWidgets.Panel);
                ui.Surface(value);
                return value;
            }

            void Divide(RectTransform panel, float y, float width)
                => ui.Box(panel, "Divider", Vector2.up, Vector2.up, new(14, y), new(width, 1), Divider);

            TextMeshProUGUI Value(RectTransform panel, Vector2 pos, Vector2 size)
            {
                var value = ui.Label(panel, "", 16, pos, size);
                value.alignment = TextAlignmentOptions.Right;
                return value;
            }

            void Symbol(RectTransform panel, ExpeditionSymbol.Kind kind, float y)
                => ExpeditionSymbol.Create(panel, kind, new(14, y), new(24, 24));

            summary = Panel("Expedition HUD", Vector2.up, new(16, -76), new(280, 92));
            Symbol(summary, ExpeditionSymbol.Kind.Power, -14);
            ui.Label(summary, "Drill Power", 16, new(48, -14), new(148, 26));
            power = Value(summary, new(196, -14), new(70, 26));
            Symbol(summary, ExpeditionSymbol.Kind.Fuel, -50);
            ui.Label(summary, "Fuel", 16, new(48, -50), new(100, 26));
            fuel = Value(summary, new(148, -50), new(118, 26));
            // Transparent holder for the discovery rows; Refresh shows it and grows the summary
            // only when there are discoveries.
            discoveries = ui.Box(summary, "Deposited discoveries", Vector2.up, Vector2.up,
                new(0, -88), new(280, 84), Color.clear);
            Divide(discoveries, 0, 252);
            ironRow = ui.Box(discoveries, "Iron discovery row", Vector2.up, Vector2.up,
                new(0, -12), new(280, 28), Color.clear);
            Symbol(ironRow, ExpeditionSymbol.Kind.Iron, 0);
            ironCount = ui.Label(ironRow, "", 16, new(48, 0), new(218, 28));
            oilRow = ui.Box(discoveries, "Oil discovery row", Vector2.up, Vector2.up,
                new(0, -46), new(280, 28), Color.clear);
            Symbol(oilRow, ExpeditionSymbol.Kind.Oil, 0);
            oilCount = ui.Label(oilRow, "", 16, new(48, 0), new(218, 28));
            location = ui.Label(canvas, "", 14, new(16, -180), new(280, 28), WorldView.Cyan);
            actions = ui.Box(canvas, "Field actions", Vector2.right, Vector2.right,
                new(-12, 36), new(182, 94), Color.clear);
            ui.Button(actions, "Pick up [Space]", Vector2.zero, new(182, 42), () =>
            {
                // Rechecks Available at click time, because the button can still be pressed in the
                // frame its state changes.
                if (Available) game.Session.Expedition?.Pickup(true);
            });
            ui.Button(actions, "Drop object [Q]", new(0, -52), new(182, 42), game.DropOne);

            lander = Panel("Lander", Vector2.one, new(-12, -76), new(400, 170));
            ui.Label(lander, "Lander", 20, new(14, -12), new(320, 28));
            Divide(lander, -50, 372);
            ItemSymbol.Create(lander, Item.Salvage, new(14, -62), new(28, 28));
            ui.Label(lander, "Salvage", 16, new(52, -64), new(176, 28));
            cargo = Value(lander, new(256, -64), new(130, 28));
            assist = ui.Button(lander, "Assist [B]", new(14, -112), new(108, 42), () =>
            {
                // The lander buttons recheck ShipInteractionAvailable when clicked, besides being
                // disabled by Refresh.
                if (game.ShipInteractionAvailable) game.Session.Expedition.BuyTemporary();
            });
            assist.name = "Hauling assist";
            assist.gameObject.AddComponent<HudHint>().Initialize(ui, canvas, "Assist",
                $"Costs {game.Session.Config.Progression.HaulingAssist.Cost} deposited salvage. " +
                "Reduces hauling slowdown for this trip; once per trip.");
            unload = ui.Button(lander, "Unload 1", new(132, -112), new(100, 42), () =>
            {
                if (game.ShipInteractionAvailable) game.Session.Expedition.Unload(1);
            });
            unload.name = "Unload salvage";
            unload.gameObject.AddComponent<HudHint>().Initialize(ui, canvas, "Unload 1",
                "Places one ship salvage beside the lander, freeing one cargo slot. " +
                "Pick it up and haul it back to redeposit.");
            Amber(ui.Button(lander, "Return home [E]", new(242, -112), new(144, 42),
                game.RequestReturn));

            inspection = Panel("Rock inspection", Vector2.one, new(-12, -260), new(340, 100));
            name = ui.Label(inspection, "Rock", 18, new(14, -12), new(264, 28));
            ui.IconButton(inspection, "Close rock inspection", "×", new(292, -8), () =>
                game.SelectRock(null), 36);
            Divide(inspection, -48, 312);
            integrity = ui.Label(inspection, "", 16, new(14, -62), new(312, 28));
        }

        /// <summary>
        /// True only during an expedition with input unlocked, not paused, and no modal or
        /// inventory open; the field panels follow it.
        /// </summary>
        private bool Available => !game.InputLocked && game.Session.Expedition != null &&
                                  !game.Session.Paused && !game.Hud.ModalOpen && !game.Hud.InventoryOpen;

        public static void Amber(Button button)
        {
            button.GetComponent<Image>().color = new(0.910f, 0.590f, 0.160f);
            button.GetComponentInChildren<TextMeshProUGUI>().color = new(0.035f, 0.045f, 0.050f);
        }

        /// <summary>
        /// Values between 0 and 0.001 show "&lt;0.001" rather than rounding to 0; for example,
        /// 0.0004 of 10 gives "Integrity: &lt;0.001/10", and 2.5 gives "Integrity: 2.5/10".
        /// </summary>
        public static string Integrity(float current, float maximum)
            => $"Integrity: {(current > 0 && current < .001f ? "<0.001" : current.ToString("0.###"))}/{maximum:0.###}";

        public void Refresh()
        {
            // Visibility toggles run before the null check. field is false whenever expedition is
            // null, so the AtShip read short-circuits.
            var expedition = game.Session.Expedition;
            bool field = Available;
            summary.gameObject.SetActive(field);
            actions.gameObject.SetActive(field);
            lander.gameObject.SetActive(game.ShipInteractionAvailable);
            location.gameObject.SetActive(field && !expedition.AtShip);
            inspection.gameObject.SetActive(field && game.SelectedRock != null);
            if (expedition == null) return;
            power.text = expedition.Damage.ToString("0.###");
            fuel.text = expedition.Tank.Amount.ToString("0.###");
            cargo.text = $"{expedition.Cargo}/{game.Session.Config.Progression.Ship.CargoCapacity}";
            // Each discovery is a bool: true counts as oil, false as iron.
            int iron = expedition.Discoveries.Count(d => !d), oil = expedition.Discoveries.Count(d => d);
            // With both kinds, the summary is 104 + 34·2 = 172 high. With only oil, the oil row
            // moves up to -12 and the summary is 138 high.
            int rows = (iron > 0 ? 1 : 0) + (oil > 0 ? 1 : 0);
            discoveries.gameObject.SetActive(rows > 0);
            ironRow.gameObject.SetActive(iron > 0);
            oilRow.gameObject.SetActive(oil > 0);
            oilRow.anchoredPosition = new(0, iron > 0 ? -46 : -12);
            summary.sizeDelta = new(280, rows == 0 ? 92 : 104 + 34 * rows);
            ironCount.text = $"{iron}× Iron discovery found";
            oilCount.text = $"{oil}× Oil discovery found";
            location.rectTransform.anchoredPosition = new(16, -88 - summary.sizeDelta.y);

            // The dominant axis picks the word, and ties go to north or south. For delta (3, -5)
            // the text is "↓ SOUTH" at 6 m, since 5.83 rounds to 6.
            var delta = expedition.Ship - expedition.Position;
            string cardinal = Mathf.Abs(delta.x) > Mathf.Abs(delta.y)
                ? (delta.x > 0 ? "EAST →" : "← WEST")
                : (delta.y > 0 ? "NORTH ↑" : "↓ SOUTH");
            location.text = expedition.AtShip ? "" : $"LANDER {cardinal} · {delta.magnitude:0} m";
            // Assist can be used only at the ship, once per trip, with cargo at least the
            // configured cost.
            assist.interactable = game.ShipInteractionAvailable && !expedition.TemporaryUpgrade &&
                                              expedition.Cargo >= game.Session.Config.Progression.HaulingAssist.Cost;
            unload.interactable = game.ShipInteractionAvailable && expedition.Cargo > 0;
            assist.GetComponentInChildren<TextMeshProUGUI>().text = expedition.TemporaryUpgrade ? "Active" : "Assist [B]";
            // With the lander panel hidden, the inspection panel moves up into its slot at -76.
            inspection.anchoredPosition = new(-12, game.ShipInteractionAvailable ? -260 : -76);
            if (game.SelectedRock == null) return;
            var cell = game.SelectedRock.Value;
            var tile = expedition.Tiles[cell.x, cell.y];
            name.text = Expedition.TerrainName(tile);
            // Bedrock tiles show that they cannot be mined. Other tiles compare their current
            // durability with the initial durability sampled at the cell centre.
            integrity.text = tile == Terrain.Boundary ? "Cannot be mined" :
                Integrity(expedition.Durability[cell.x, cell.y], expedition.InitialDurability((Vector2)cell + Vector2.one * .5f));
        }
    }
}
