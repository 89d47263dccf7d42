/*
 * Builds working production chains in the starter factory through the commands a player would use,
 * then checks machine state and HUD text. Place and Pipes wrap each placement and require the
 * success message, so a refused placement fails at the step that caused it. The tests cover an
 * oil-to-power chain beside an iron-to-gear line, emptying a pipe section, and revealed ground
 * that opens around a building and closes again some time after it is dismantled.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace FactoryPrototype.Tests
{
    public sealed class FactoryTests : Play
    {
        /// <summary>Chooses a building (a shortcut key or button) and clicks the world where its footprint centres.</summary>
        private void Place(string choose, float x, float y)
        {
            // The invariant culture writes coordinates with a period, so "world 4.5 0.5" comes out
            // the same under any locale.
            Run(choose, string.Format(CultureInfo.InvariantCulture, "world {0} {1}", x, y), "click left");
            Assert.EndsWith("placed. Q clears the cursor.", Session.Message);
        }

        private void Pipes(params float[] cells)
        {
            // cells is a flat list of x, y pairs, so it must hold an even count. For example,
            // (-9.5, 6.5, -9.5, 7.5) places two pipes.
            for (int i = 0; i < cells.Length; i += 2) Place("key digit6", cells[i], cells[i + 1]);
        }

        /// <summary>The starter oil chain: extractor on the first well, pipes, and a generator above them.</summary>
        private void BuildOilChain()
        {
            // Digit 4 places the extractor on the well, the pipes run up from it, and digit 5
            // places the generator above them.
            Place("key digit4", -9, 5);
            Pipes(-9.5f, 6.5f, -9.5f, 7.5f);
            Place("key digit5", -9, 9);
        }

        [Fact]
        public void TheStarterFactoryTurnsOilIntoPowerGearsAndFuel()
        {
            // The factory starts with no power supply and no demand.
            Assert.Contains("FACTORY   /   Power 0/0 kW", Screen);
            // Queues hand crafting of an underground pair and a splitter, which the wait of 3 s
            // below lets finish.
            Run("key e", "ui Craft: Underground", "ui Craft: Splitter", "key e");
            // A refinery takes some 38 plates: earning them would take minutes of play.
            Session.Factory.Global.Add(Item.Refinery, 1);
            BuildOilChain();
            // These pipes lead west to the refinery, which shortcut 14 places.
            Pipes(-10.5f, 7.5f, -11.5f, 7.5f, -12.5f, 7.5f);
            Place("ui Activate shortcut 14", -12.5f, 9.5f);
            // Miner on the starter iron, a belt, an underground pair, a splitter onto two belts,
            // inserters into the smelter, then on to the assembler and a chest.
            Place("key digit1", 5, -2);
            Place("key digit7", 4.5f, -0.5f);
            Run("wait 3"); // the hand-crafted underground pair and splitter finish
            // The two underground placements are the pair whose exit the asserts find at cell (4,
            // 3).
            Place("ui Activate shortcut 13", 4.5f, 0.5f);
            Place("ui Activate shortcut 13", 4.5f, 3.5f);
            Place("key digit7", 4.5f, 4.5f);
            Place("key digit7", 4.5f, 6.5f);
            Place("key digit7", 5.5f, 6.5f);
            // The splitter at (5, 5.5) feeds the belts at cells (4, 6) and (5, 6).
            Place("ui Activate shortcut 12", 5, 5.5f);
            Run("wait 4"); // the splitter hands the ore to its two lanes in turn
            // Two ore on each lane after 4 s shows that the splitter alternates between its
            // outputs.
            Assert.Equal((2, 2), (Session.Factory.At(new Vector2Int(4, 6)).Output[Item.Ore], Session.Factory.At(new Vector2Int(5, 6)).Output[Item.Ore]));
            // Digit 8 places inserters on three rows at x 4.5 and on one row at x 5.5.
            foreach (var y in new[] { 7.5f, 10.5f, 14.5f }) Place("key digit8", 4.5f, y);
            Place("key digit8", 5.5f, 7.5f);
            Place("key digit2", 5, 9);
            // Holding W for 0.5 s pans the camera up before the higher placements.
            Run("hold w", "wait 0.5", "release w");
            Place("key digit3", 5.5f, 12.5f);
            Place("ui Activate shortcut 9", 4.5f, 15.5f);
            // Q clears the cursor. The click then selects the assembler, which gets the gear
            // recipe, and 10 s lets gears reach the chest at (4, 15).
            Run("key q", "world 5.5 12.5", "click left", "ui Choose recipe", "ui Choose recipe: Gear", "wait 10");

            var factory = Session.Factory;
            Assert.True(factory.At(new Vector2Int(4, 3)).UndergroundExit);
            Assert.True(factory.At(new Vector2Int(4, 15)).Output[Item.Gear] > 0);
            // Refinery product at (-14, 8) and a generating state at (-10, 8) show that oil
            // reaches both branches.
            Assert.True(factory.At(new Vector2Int(-14, 8)).Product.Amount > 0);
            Assert.Matches(@"Generating [\d.]+ kW", factory.At(new Vector2Int(-10, 8)).State);
            var screen = Screen;
            Assert.Contains("Inspector/Label: Assembler", screen);
            Assert.Contains("Output slot: Gear [button]", screen);
            var power = Regex.Match(screen, @"FACTORY   /   Power ([\d.]+)/([\d.]+) kW");
            Assert.True(power.Success, screen);
            float supply = float.Parse(power.Groups[1].Value, CultureInfo.InvariantCulture), demand = float.Parse(power.Groups[2].Value, CultureInfo.InvariantCulture);
            // Supply must be positive but no more than demand, and demand at least 25 kW in steps
            // of 5 kW. Both numbers are parsed from the HUD with the invariant culture.
            Assert.True(supply > 0 && supply <= demand && demand >= 25 && demand % 5 == 0, power.Value);
        }

        [Fact]
        public void DiscardNetworkEmptiesTheSelectedPipesSection()
        {
            BuildOilChain();
            var generator = Session.Factory.At(new Vector2Int(-10, 8));
            // Waiting 2 s lets oil flow, and the click selects the pipe at (-9.5, 6.5).
            Run("key q", "wait 2", "world -9.5 6.5", "click left", "frames 6");
            Assert.True(generator.Fluid.Amount > 2);
            Assert.Contains("Discard section/Discard network [button]", Screen);
            Run("ui Discard network", "frames 6");
            var discarded = Regex.Match(Screen, @"Message/Label: Discarded ([\d.]+) fluid\. Sources may refill next tick\.");
            Assert.True(discarded.Success);
            // More than 2 discarded, with the generator left under 1, shows that the discard also
            // emptied the generator in the same section.
            Assert.True(float.Parse(discarded.Groups[1].Value, CultureInfo.InvariantCulture) > 2);
            Assert.True(generator.Fluid.Amount < 1);
        }

        [Fact]
        public void BuildingNearTheEdgeRevealsGroundThatClosesAfterDismantling()
        {
            var exploration = Session.Factory.Exploration;
            var far = new Vector2Int(20, -5);
            // Pans the camera right with D and tries a pipe at (20.5, -4.5), which lies outside
            // revealed ground and is refused.
            Run("hold d", "wait 0.5", "release d", "key digit6", "world 20.5 -4.5", "click left", "frames 6");
            Assert.Contains("Message/Label: Build entirely inside revealed terrain.", Screen);
            // A pipe at x 13.5 near the edge reveals ground as far out as (20, -5).
            Place("key digit6", 13.5f, -4.5f);
            Assert.True(exploration.Contains(far));
            Run("world 20.5 -4.5", "frames 6");
            Assert.Contains("Ready to place", Screen);
            // A right-button hold over the pipe dismantles it.
            Run("key q", "world 13.5 -4.5", "down right", "frames 2", "up right", "frames 6");
            Assert.Contains("Message/Label: Dismantled Pipe.", Screen);
            // The ground stays revealed right after dismantling.
            Assert.True(exploration.Contains(far));
            // After 16 s the reveal has closed: (20, -5) is hidden and refused again, while (13,
            // -5) remains revealed.
            Run("wait 16", "key digit6", "world 20.5 -4.5", "click left", "frames 6");
            Assert.False(exploration.Contains(far));
            Assert.Contains("Message/Label: Build entirely inside revealed terrain.", Screen);
            Assert.True(exploration.Contains(new Vector2Int(13, -5)));
        }
    }
}
