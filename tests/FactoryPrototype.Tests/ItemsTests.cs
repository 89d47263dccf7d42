/*
 * Exercises the inventory panel: moving stacks between global storage and a selected chest with
 * clicks, right clicks, Ctrl, Shift and drags; searching; queuing and cancelling hand crafts; and
 * assigning building shortcuts. Many asserts check both the screen and Session state, so each
 * count must agree in the UI and in storage.
 */
using FactoryPrototype.Player;
using UnityEngine;
using Xunit;

namespace FactoryPrototype.Tests
{
    public sealed class ItemsTests : Play
    {
        [Fact]
        public void InventoryClicksDragsAndSearchMoveItemsBetweenStorageAndTheSelectedBuilding()
        {
            // Place a chest from the inventory, clear the cursor and select the chest.
            Run("key e", "ui Global slot: Chest", "world 0 3", "click left", "key q", "world 0 3", "click left");
            // Selected is the chest just clicked.
            var chest = Game.Selected;
            Assert.Equal(Item.Chest, chest.Kind);
            // Global storage starts this test with 20 plates.
            Assert.Contains("Inventory grid/Global slot: Plate/Label: 20\n", Look());

            // A right click on a global stack picks up half of it (20 to 10). The held stack
            // follows the mouse and is drawn at (+18, -18) from the pointer at (300, 200).
            Run("ui Global slot: Plate right", "mouse 300 200");
            Assert.Contains("Held items/Label: Iron plate ×10\n", Look());
            Assert.Equal(new Vector2(318, 182), ((RectTransform)UnityPlayer.Find("Held items").transform).anchoredPosition);
            // A right click on the chest slot drops one (10 to 9), and a left click drops the
            // rest, leaving 10 in storage and 10 in the chest.
            Run("ui Output slot: Plate right");
            Assert.Contains("Held items/Label: Iron plate ×9\n", Look());
            Run("ui Output slot: Plate");
            Assert.DoesNotContain("Held items", Look());
            Assert.Equal((10, 10), (Session.Factory.Global[Item.Plate], chest.Output[Item.Plate]));

            // Ctrl-click moves the whole global stack into the chest, so the chest holds 20.
            Run("hold leftCtrl", "ui Global slot: Plate", "release leftCtrl");
            Assert.Contains("Stored items/Output slot: Plate/Label: 20\n", Look());
            // Shift with a right click on the chest stack moves half of it back (20 to 10).
            Run("hold leftShift", "ui Output slot: Plate right", "release leftShift");
            Assert.Contains("Stored items/Output slot: Plate/Label: 10\n", Look());
            // Dragging the chest stack onto the global slot moves all of it back and leaves the
            // cursor empty.
            Run("drag Output slot: Plate Global slot: Plate");
            var screen = Look();
            Assert.Contains("Global slot: Plate/Label: 20\n", screen);
            Assert.Contains("Output slot: Plate/Label: 0\n", screen);
            Assert.Equal(0, Session.Cursor.Count);

            // The search filters both slots and recipes by text. "belt" keeps Underground and Belt
            // and hides Plate and Gear.
            Run("ui Search inventory and crafting", "type belt");
            screen = Look();
            Assert.Contains("Global slot: Underground [button]", screen);
            Assert.Contains("Recipe grid/Craft: Belt [button]", screen);
            Assert.DoesNotContain("Global slot: Plate", screen);
            Assert.DoesNotContain("Craft: Gear", screen);
        }

        [Fact]
        public void RecipeRowsQueueOneFiveOrMostAndQueueClicksCancelAndRefund()
        {
            // A gear costs 2 plates, taken when the craft starts (20 to 18). A bar width of 10 to
            // 30 after 0.25 s shows partial progress.
            Run("key e", "ui Craft: Gear", "wait 0.25");
            var bar = ((RectTransform)UnityPlayer.Find("Cancel craft: Gear/Progress").transform).sizeDelta.x;
            Assert.InRange(bar, 10, 30);
            Assert.Contains("Global slot: Plate/Label: 18\n", Look());
            Run("wait 0.5");
            var screen = Look();
            Assert.Contains("Global slot: Gear/Label: 1\n", screen);
            Assert.DoesNotContain("Cancel craft", screen);

            // A right click queues 5 gears for 10 of the 18 plates. Shift then queues the 4 that
            // the remaining 8 plates allow, 9 in all, leaving 0 plates.
            Run("ui Craft: Gear right");
            Assert.Contains("Factory queue/Cancel craft: Gear/Label: 5\n", Screen);
            Run("hold leftShift", "ui Craft: Gear", "release leftShift");
            Assert.Contains("Cancel craft: Gear/Label: 9\n", Screen);
            Assert.Equal(0, Session.Factory.Global[Item.Plate]);
            // The row is disabled now; pointing at it shows why in its tooltip.
            Assert.Contains("Need 2 Iron plate in global storage.", Look("ui Craft: Gear"));
            // A click cancels one gear (9 to 8) and a right click cancels five (8 to 3). Each
            // cancelled gear refunds 2 plates, so 6 cancelled return 12.
            Run("ui Cancel craft: Gear");
            Assert.Contains("Cancel craft: Gear/Label: 8\n", Screen);
            Run("ui Cancel craft: Gear right");
            Assert.Contains("Cancel craft: Gear/Label: 3\n", Screen);
            Assert.Equal(12, Session.Factory.Global[Item.Plate]);
            // Shift cancels the last 3, which returns 6 more plates for 18 in all. The gear
            // crafted earlier stays.
            Run("hold leftShift", "ui Cancel craft: Gear", "release leftShift");
            screen = Look();
            Assert.Contains("Global slot: Plate/Label: 18\n", screen);
            Assert.Contains("Global slot: Gear/Label: 1\n", screen);
            Assert.DoesNotContain("Cancel craft", screen);
        }

        [Fact]
        public void ThePencilAndDraggingAssignShortcutsAndBTogglesTheTray()
        {
            // The pencil puts the panel into choose mode for shortcut 1, which hides the plate
            // slot.
            Run("ui Edit shortcut 1");
            var screen = Look();
            Assert.Contains("Choose a building for shortcut 1 · Escape cancels", screen);
            Assert.DoesNotContain("Global slot: Plate", screen);
            // Choosing the chest assigns it, and digit 1 then makes the chest the placement item.
            Run("ui Global slot: Chest", "key digit1");
            Assert.Contains("Message/Label: Shortcut assigned: Chest\n", Look());
            Assert.Equal(Item.Chest, Game.PlacementItem);

            // Dragging a global slot onto shortcut 2 assigns it and leaves nothing on the cursor.
            Run("key q", "key e", "drag Global slot: Pipe Activate shortcut 2", "key digit2");
            Assert.Contains("Message/Label: Shortcut 2: Pipe\n", Look());
            Assert.Equal(Item.Pipe, Game.PlacementItem);
            Assert.Equal(0, Session.Cursor.Count);

            // B hides the shortcut tray, and a second B shows it again.
            Run("key q", "key b");
            Assert.DoesNotContain("Building shortcuts", Screen);
            Run("key b");
            Assert.Contains("Building shortcuts/Shortcut 2/Activate shortcut 2/Label: 12\n", Screen);
        }
    }
}
