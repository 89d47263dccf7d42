/*
 * Drives building placement through scripted key, mouse and UI commands, then checks both the
 * screen text and the factory's machine list. The first test covers shortcut slots, rotation,
 * drag-placing belts, the revealed-terrain rule, the Q pipette, placing from held inventory items
 * and underground roles. The second follows assemblers through inspection, recipe choice,
 * rotation, settings copy and paste, and three ways of dismantling. Each step acts on the cursor,
 * hover point and selection left by the step before it, so steps cannot be reordered freely.
 */
using System.Linq;
using Xunit;

namespace FactoryPrototype.Tests
{
    public sealed class BuildTests : Play
    {
        /// <summary>
        /// Returns machines of one kind in the order of the factory's machine list. Tests index
        /// into this result, so with two assemblers [0] and [1] follow that list's order.
        /// </summary>
        Machine[] Placed(Item kind) => Session.Factory.Machines.Where(m => m.Kind == kind).ToArray();

        [Fact]
        public void ShortcutsSlotsAndPipettePreviewRotateAndPlaceFromStorage()
        {
            // Digit 3 picks the assembler, which is confirmed by the placement message below, and
            // it starts facing (0, 1).
            Assert.Contains("Facing (0, 1) [R / Shift+R]", Look("key digit3", "world 0 3"));
            Assert.Contains("Facing (1, 0) [R / Shift+R]", Look("key r"));
            // Two Shift+R presses turn the facing from (1, 0) to (-1, 0), which the placed
            // assembler then stores as Rotation 3.
            Assert.Contains("Facing (-1, 0) [R / Shift+R] |  | Ready to place", Look("hold leftShift", "key r", "key r", "release leftShift"));
            Assert.Contains("Message/Label: Assembler placed.", Look("click left"));
            Assert.Equal(3, Assert.Single(Placed(Item.Assembler)).Rotation);
            // After the one placement no assembler is left in the inventory, so a second click
            // reports that and places nothing.
            Assert.Contains("Message/Label: No Assembler in inventory", Look("world 0 8", "click left"));

            // Holding the left button while crossing x = 6, 7 and 8 places one belt on each cell
            // crossed.
            Look("key digit7", "world 6 3", "down left", "world 7 3", "world 8 3", "up left");
            Assert.Equal(new[] { 6, 7, 8 }, Placed(Item.Belt).Select(b => b.Position.x));
            // (30, 30) lies outside revealed ground, so the placement is refused.
            Assert.Contains("Message/Label: Build entirely inside revealed terrain.", Look("world 30 30", "click left"));

            // The first Q clears the belt cursor. The second Q, with the pointer over a building,
            // picks that building's type for placement.
            Assert.Contains("Message/Label: Selected Assembler type.", Look("key q", "world 0 3", "key q"));
            Assert.Contains("Message/Label: Selected Oil extractor type.", Look("key q", "world -8.5 5", "key q"));
            Assert.Contains("Message/Label: Oil extractor placed.", Look("click left"));
            // Position is a grid cell, here (-10, 4) after the type was picked at (-8.5, 5), so it
            // need not equal the pointer point.
            Assert.Equal(new UnityEngine.Vector2Int(-10, 4), Assert.Single(Placed(Item.Extractor)).Position);

            // Clicking a global slot puts the item on the cursor as held items, and the next world
            // click places it.
            Look("key e", "ui Global slot: Miner", "world 5 -5");
            Assert.Contains("Held items/Label: Miner ×1", Screen);
            Assert.Contains("Message/Label: Miner placed.", Look("click left"));
            // Placing from held items removes the miner from global storage, which leaves 0.
            Assert.Equal(0, Session.Factory.Global[Item.Miner]);

            // The pencil edits shortcut 1 to the underground type. Its placement label shows the
            // entrance or exit role, and X switches that role to an exit override.
            Assert.Contains("ENTRANCE · automatic [X]", Look("ui Edit shortcut 1", "ui Global slot: Underground", "key digit1", "world 2 8"));
            Assert.Contains("EXIT · override [X]", Look("key x"));
        }

        [Fact]
        public void APlacedAssemblerIsInspectedTurnedGivenARecipeCopiedAndDismantled()
        {
            // Hand-crafts an assembler (7 s), places one at (0, 3) and one at (5, 3), then clears
            // the cursor.
            Run("key e", "ui Craft: Assembler", "wait 7", "key e", "key digit3", "world 0 3", "click left", "world 5 3", "click left", "key q");
            // These references are taken before anything is dismantled, so later asserts still
            // reach both objects.
            var (first, second) = (Placed(Item.Assembler)[0], Placed(Item.Assembler)[1]);
            Assert.Contains("Inspector/Inspector content/Empty recipe/Choose first recipe [button]", Look("world 0 3", "click left"));
            Assert.Same(first, Game.Selected);

            Assert.Contains("Inspector content/Label: Needs ingredients", Look("ui Choose recipe", "ui Choose recipe: Gear"));
            Assert.Equal(Item.Gear, first.Recipe.Output);
            // Pressing R over a placed building rotates it in place and brings Rotation to 1.
            Assert.Contains("Message/Label: Rotated Assembler.", Look("world 0 3", "key r"));
            Assert.Equal(1, first.Rotation);

            // Shift with a right click copies the hovered building's settings. Shift with a left
            // click pastes them onto another building.
            Assert.Contains("Message/Label: Settings copied.", Look("hold leftShift", "click right"));
            Assert.Contains("Message/Label: Settings pasted.", Look("world 5 3", "click left", "release leftShift"));
            Assert.Equal(Item.Gear, second.Recipe.Output);

            // Pressing and releasing the right button over the second assembler dismantles it.
            Assert.Contains("Message/Label: Dismantled Assembler.", Look("down right", "up right"));
            Look("world 0 3", "click left", "key delete");
            Assert.Empty(Placed(Item.Assembler));
            // Places one assembler again, clears the cursor, selects the assembler and dismantles
            // it with the inspector button.
            Look("key digit3", "click left", "key q", "click left", "ui Dismantle");
            Assert.Empty(Placed(Item.Assembler));
            // Each dismantle returns the assembler to global storage, so both crafted assemblers
            // end up back there.
            Assert.Equal(2, Session.Factory.Global[Item.Assembler]);
        }
    }
}
