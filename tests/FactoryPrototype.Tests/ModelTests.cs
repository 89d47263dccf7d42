/*
 * Checks the gameplay model without the engine loop: configuration parsing errors, then placement,
 * dismantling, cursor transfers and rotation on a factory grid. The shipped section files are
 * parsed once into Shipped, and each fact builds a fresh GameSession from it, so tests share no
 * game state. Put, Run and Power are helpers: Put supplies stock before placing, Run advances time
 * in fixed steps, and Power sets up a powered factory. Expected counts come from the shipped
 * starting inventory and layout, so changing those files can change these numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace FactoryPrototype.Tests
{
    public sealed class ModelTests
    {
        /// <summary>
        /// The section files as the game reads them from the output's StreamingAssets/Gameplay.
        /// </summary>
        static Dictionary<string, string> Files() => ConfigurationContract.Sections.Keys.ToDictionary(name => name,
            name => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "StreamingAssets", "Gameplay", name + ".json")));
        /// <summary>
        /// Parsed once for the class; every GameSession built here reads this same configuration.
        /// </summary>
        static readonly GameplayConfiguration Shipped = GameplayConfiguration.Parse(Files());

        /// <summary>
        /// Adds one of the item to the global inventory first, so placement cannot fail for lack of
        /// stock, and fails the test on any placement error.
        /// </summary>
        static Machine Put(GameSession session, Item item, int x, int y, int rotation = 0)
        {
            session.Factory.Global.Add(item, 1);
            var machine = session.Factory.Place(item, new Vector2Int(x, y), rotation, out var error);
            Assert.Null(error);
            return machine;
        }

        static void Run(GameSession session, float seconds)
        {
            // Steps the session in fixed ticks with no movement input; the number of ticks is
            // seconds divided by StepSeconds, rounded to the nearest whole tick.
            for (var i = 0; i < Mathf.RoundToInt(seconds / GameSession.StepSeconds); i++) session.Tick(GameSession.StepSeconds, Vector2.zero);
        }

        /// <summary>
        /// An extractor on the lower starter well feeding a generator placed straight on its
        /// output port, so the factory has power without pipes.
        /// </summary>
        static void Power(GameSession session)
        {
            Put(session, Item.Extractor, -10, -1);
            Put(session, Item.Generator, -10, 1);
        }

        [Theory]
        [InlineData("\"generatorKw\": 100", "\"generatorKw\": 0", "power.json:generatorKw — expected finite kW in [0.01, 100000]")]
        [InlineData("\"generatorKw\": 100", "\"generatorKw\": 0100", "power.json:generatorKw — expected finite JSON number without leading zeros")]
        [InlineData("\"generatorKw\": 100", "\"generatorKw\": 100,", "power.json:$ — expected JSON without trailing commas")]
        [InlineData("\"generatorKw\": 100", "\"generatorKw\": 100, \"turbo\": 2", "power.json:turbo — expected known field")]
        public void BrokenFileIsReportedWithFileAndPath(string from, string to, string expected)
        {
            var files = Files();
            // Checks that the fragment is really in the shipped file, so a changed power.json
            // fails here and does not quietly test unchanged text.
            Assert.Contains(from, files["power"]);
            files["power"] = files["power"].Replace(from, to);
            var exception = Assert.Throws<ConfigurationException>(() => GameplayConfiguration.Parse(files));
            // StartsWith allows the message to go on after the file:path and the expectation; "$"
            // marks an error at the document root.
            Assert.StartsWith(expected, exception.Message);
        }

        [Fact]
        public void PlacementTakesStockAndRefusesHiddenGroundOverlapFarWellsAndMixing()
        {
            var session = new GameSession(Shipped); var factory = session.Factory;
            factory.Place(Item.Chest, new Vector2Int(0, 0), 0, out var error);
            Assert.Null(error);
            // Placing took one chest from stock, and the dismantle test below sees 2 after one is
            // returned, so a fresh session starts with 2 chests.
            Assert.Equal(1, factory.Global[Item.Chest]);
            Assert.Equal("No Storage tank in inventory", factory.PlacementError(Item.Tank, new Vector2Int(3, 3), 0));
            Assert.Equal("Build entirely inside revealed terrain.", factory.PlacementError(Item.Chest, new Vector2Int(30, 0), 0));
            Assert.Equal("Building overlap", factory.PlacementError(Item.Chest, new Vector2Int(0, 0), 0));
            // (0, 3) is inside revealed ground and clear of the chest, so the refusal comes from
            // the missing well in snap range.
            Assert.Equal("No unclaimed oil well in snap range, or rotated footprint does not fit",
                factory.PlacementError(Item.Extractor, new Vector2Int(0, 3), 0));
            // An oil pipe at (2, 0) and a fuel pipe at (4, 0): a pipe at (3, 0) would join the
            // two, so it is refused.
            Put(session, Item.Pipe, 2, 0).Fluid.Add(Liquid.Oil, 5);
            Put(session, Item.Pipe, 4, 0).Fluid.Add(Liquid.Fuel, 5);
            Assert.Equal("Cannot mix oil and processed fuel. Empty buffers/networks first.",
                factory.PlacementError(Item.Pipe, new Vector2Int(3, 0), 0));
        }

        [Fact]
        public void DismantlingReturnsTheBuildingAndItsContents()
        {
            var session = new GameSession(Shipped); var factory = session.Factory;
            var chest = factory.Place(Item.Chest, new Vector2Int(0, 0), 0, out _);
            // Feed reports 5 plates accepted; the 20 plates after dismantling are the rest of the
            // stock plus these 5 returned.
            Assert.Equal(5, factory.Feed(chest, Item.Plate, 5));
            Assert.True(factory.Dismantle(chest));
            Assert.Null(factory.At(new Vector2Int(0, 0)));
            Assert.Equal(2, factory.Global[Item.Chest]);
            Assert.Equal(20, factory.Global[Item.Plate]);
        }

        [Fact]
        public void CursorPicksUpAndDepositsOneHalfOrAll()
        {
            var session = new GameSession(Shipped); var cursor = session.Cursor;
            var chest = Put(session, Item.Chest, 0, 0);
            // Picks up the whole global plate stack, 20 in a fresh session.
            cursor.Global(Item.Plate, null, false, false);
            Assert.Equal(20, cursor.Count);
            // Right deposit moves one plate: chest 1, cursor 19.
            cursor.Deposit(chest, right: true);
            Assert.Equal(1, chest.Output[Item.Plate]);
            // Half of the 19 held puts 10 in: chest 11, cursor 9.
            cursor.Deposit(chest, right: false, half: true);
            Assert.Equal(11, chest.Output[Item.Plate]);
            // Returns the 9 held plates to the global inventory, which the next assert sees as 9.
            cursor.Return();
            // Takes 6 of the chest's 11 plates, leaving 5.
            cursor.Machine(chest, true, Item.Plate, true, false);
            Assert.Equal((6, 5, 9), (cursor.Count, chest.Output[Item.Plate], session.Factory.Global[Item.Plate]));
            // A left deposit without half empties the cursor: chest 5 + 6 = 11.
            cursor.Deposit(chest, right: false);
            Assert.Equal((0, 11), (cursor.Count, chest.Output[Item.Plate]));
            Assert.Equal("Transferred 6 items.", cursor.Message);
        }

        [Fact]
        public void RotatedInserterTakesFromItsNewBackSide()
        {
            var session = new GameSession(Shipped); var factory = session.Factory;
            Power(session);
            var source = Put(session, Item.Chest, 0, 0);
            source.Accept(Item.Ore, 3, factory.Global);
            var inserter = Put(session, Item.Inserter, 0, 1, 1);
            var target = Put(session, Item.Chest, 0, 2);
            // At rotation 1 the inserter does not move ore from the chest at (0, 0) to the one at
            // (0, 2) in three seconds.
            Run(session, 3);
            Assert.Equal(0, target.Output.Total);
            // Turning by -1 gives rotation 0, where the back side faces the source and the three
            // ore arrive.
            Assert.True(factory.Rotate(inserter, -1, out _));
            Run(session, 3);
            Assert.Equal(3, target.Output[Item.Ore]);
        }

        [Fact]
        public void RotationRefusesOverlapAndMovesTheSplittersCells()
        {
            var session = new GameSession(Shipped); var factory = session.Factory;
            var splitter = Put(session, Item.Splitter, 3, 0);
            var chest = Put(session, Item.Chest, 3, 1);
            // The turned splitter footprint would cover (3, 1), which the chest holds.
            Assert.False(factory.Rotate(splitter, 1, out var error));
            Assert.Equal("Building overlap", error);
            // A pipe at (6, 0), clear of other buildings, also refuses rotation.
            Assert.False(factory.Rotate(Put(session, Item.Pipe, 6, 0), 1, out _));
            factory.Dismantle(chest);
            Assert.True(factory.Rotate(splitter, 1, out _));
            Assert.Equal((1, splitter), (splitter.Rotation, factory.At(new Vector2Int(3, 1))));
            // After rotation the splitter holds (3, 1) and no longer holds (4, 0).
            Assert.Null(factory.At(new Vector2Int(4, 0)));
        }

        [Fact]
        public void RotationRefusesToTurnOilIntoAFuelPipe()
        {
            var session = new GameSession(Shipped); var factory = session.Factory;
            // Placed without Put, so it uses the starting stock.
            var extractor = factory.Place(Item.Extractor, new Vector2Int(-10, 4), 0, out _);
            Run(session, 1);
            Put(session, Item.Pipe, -8, 4).Fluid.Add(Liquid.Fuel, 5);
            // The rotation is refused because it would link the extractor's oil to the fuel pipe
            // at (-8, 4), and the rotation stays at 0.
            Assert.False(factory.Rotate(extractor, 1, out var error));
            Assert.Equal("Cannot mix oil and processed fuel. Discard the connected sections first.", error);
            Assert.Equal(0, extractor.Rotation);
        }
    }
}
