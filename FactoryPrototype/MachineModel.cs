/*
 * Models a placed building. It holds its footprint, ports, solid input and output buffers, recipe,
 * fluid tanks and per-kind capacities, all read from the gameplay configuration by kind and
 * rotation. Items enter through Accept, which checks Accepts item by item and routes each one to
 * the hub's global inventory, to the storage Output of chests and belts, or to Input.
 * MachineSettings captures an assembler's recipe or an underground endpoint's role so they can be
 * reapplied to another machine of the same kind through the factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FactoryPrototype
{
    /// Copyable settings of an assembler (its recipe)
    /// or an underground endpoint (its role).
    public sealed class MachineSettings
    {
        /// <summary>
        /// Kind is stored so that settings are only ever reapplied to a machine of the same kind.
        /// </summary>
        readonly Item kind, recipe;
        readonly bool exit;

        MachineSettings(Machine machine)
        {
            kind = machine.Kind;
            recipe = machine.RecipeItem;
            exit = machine.UndergroundExit;
        }

        /// <summary>
        /// Returns null for any kind other than assemblers and underground endpoints, so callers
        /// must handle a missing capture.
        /// </summary>
        public static MachineSettings Capture(Machine machine) =>
            machine != null && (machine.Kind == Item.Assembler ||
                                UndergroundConnections.IsEndpoint(machine.Kind))
                ? new MachineSettings(machine) : null;

        public bool Apply(Machine machine, Factory factory)
        {
            // An assembler result is true even when ChangeRecipe ignores the request, while an
            // endpoint reports whether the factory accepted the role.
            if (machine == null || machine.Kind != kind) return false;
            if (kind == Item.Assembler)
                machine.ChangeRecipe(recipe, factory.Global);
            else
                return factory.SetUndergroundRole(machine, exit, out _);
            return true;
        }
    }

    public sealed class Machine
    {
        public readonly GameplayConfiguration Config;
        public readonly int Id;
        public readonly Item Kind;
        public readonly Vector2Int Position;
        /// <summary>
        /// Committed holds an assembler's finished output, which ChangeRecipe flushes to the global
        /// inventory.
        /// </summary>
        public readonly Inventory Input = new(), Output = new(), Committed = new();
        public readonly FluidBuffer Fluid;
        public readonly FluidBuffer Product;
        public Item RecipeItem;
        public BuildingDefinition Definition => Config.Building(Kind);
        public int Rotation { get; internal set; }
        public int PackLimit { get; private set; }
        public bool TripInUse { get; internal set; }
        /// <summary>
        /// A limit of zero means no limit, so the input capacity applies instead: 7 packs held with
        /// a limit of 5 gives 5, and with a limit of 0 and a capacity of 10 it gives 7.
        /// </summary>
        public int SelectedPacks => Mathf.Min(Input[Item.Pack], PackLimit == 0 ?
            InputCapacity(Item.Pack) : PackLimit);
        /// The pack limit may only change on a launch depot with no trip in use.
        public bool SetPackLimit(int limit) =>
            Kind == Item.LaunchDepot && !TripInUse && limit >= 0 &&
            limit <= InputCapacity(Item.Pack) &&
            (PackLimit = limit) == limit;
        /// The single equipped slot belongs to the vehicle during a trip.
        public bool CanWithdraw(Item item) => !TripInUse || item != Item.DrillUpgrade;
        /// <summary>
        /// Only a launch depot reports unlimited output, even though its OutputCapacity is zero.
        /// </summary>
        public bool UnlimitedOutput => Kind == Item.LaunchDepot;
        public float Progress;
        public bool RefiningBatchStarted;
        public int SplitTurn, MergeTurn;
        public bool UndergroundExit;
        /// <summary>
        /// Starts at the configured items per tile and stays writable after construction.
        /// </summary>
        public int TransportCapacity;
        public Vector2Int Size => Config.Size(Kind, Rotation);
        public Vector2Int Facing => Catalog.Direction(Rotation);
        /// <summary>
        /// The inverse of PlacementGeometry.Origin: position (1,1) and size (3,1) give center
        /// (2.5,1.5), and Origin maps that back to (1,1).
        /// </summary>
        public Vector2 Center => (Vector2)Position + (Vector2)Size / 2;
        /// <summary>
        /// Null whenever RecipeItem has no configured recipe, including None, which makes
        /// InputCapacity return zero for producers.
        /// </summary>
        public Recipe Recipe => Config.Recipes.TryGetValue(RecipeItem, out var recipe) ?
            recipe : null;
        public string State = "Idle";

        /// <summary>
        /// Pipes always get rotation 0 and smelters are fixed to the Plate recipe. The fluid tank
        /// capacity comes from the first matching definition type, and only refineries get a
        /// nonzero Product tank, sized by their fuel capacity.
        /// </summary>
        public Machine(GameplayConfiguration configuration,
                       int id, Item kind, Vector2Int position, int rotation)
        {
            Config = configuration;
            TransportCapacity = Config.Logistics.Transport.ItemsPerTile;
            Id = id;
            Kind = kind;
            Position = position;
            Rotation = kind == Item.Pipe ? 0 : rotation;
            RecipeItem = kind == Item.Smelter ? Item.Plate : Item.None;
            float capacity = Definition switch {
                FluidBuildingDefinition fluid => fluid.FluidCapacity,
                ExtractorDefinition extractor
                    => extractor.Extraction.OilCapacity,
                RefineryDefinition refinery => refinery.OilCapacity,
                LaunchDepotDefinition depot => depot.FuelCapacity,
                _ => 0 };
            // An assembler has no map affordance of its own, so give a
            // placed one an instruction, not a misleading idle state.
            if (kind == Item.Assembler)
                State = "Choose recipe";
            Fluid = new FluidBuffer(capacity);
            Product = new FluidBuffer(
                Definition is RefineryDefinition refinery2 ? refinery2.FuelCapacity : 0);
        }

        /// <summary>
        /// Yields the rotated footprint row by row, bottom row first.
        /// </summary>
        public IEnumerable<Vector2Int> Cells
        {
            get {
                for (var y = 0; y < Size.y; y++)
                    for (var x = 0; x < Size.x; x++)
                        yield return Position + new Vector2Int(x, y);
            }
        }

        /// Cell where a solid transfer enters or leaves this footprint.
        public Vector2Int Port(bool output = false)
        {
            // The input port is the cell just behind the footprint and the output port is the cell
            // just past its front; along the other axis the middle cell is used, rounded down. For
            // example, position (0,0), size (3,2) and facing (1,0) give an output at (3,0) and an
            // input at (-1,0).
            var direction = Facing * (output ? 1 : -1);
            return Position + new Vector2Int(
                direction.x > 0 ? Size.x : direction.x < 0 ? -1 : (Size.x - 1) / 2,
                direction.y > 0 ? Size.y : direction.y < 0 ? -1 : (Size.y - 1) / 2);
        }

        /// <summary>
        /// Cases are tried in order, so a transport uses its own per-tile capacity rather than any
        /// definition fields.
        /// </summary>
        public int OutputCapacity => Definition switch {
            TransportDefinition => TransportCapacity,
            MinerDefinition miner => miner.OutputCapacity,
            SolidProducerDefinition producer => producer.OutputCapacity,
            ChestDefinition chest => chest.StorageCapacity,
            LaunchDepotDefinition _ => 0,
            _ => 0 };

        public bool HasSolidOutput => Kind is Item.Miner or Item.Smelter
            or Item.Assembler or Item.Chest or Item.LaunchDepot || Catalog.IsBelt(Kind);

        /// <summary>
        /// A depot holds up to its pack capacity plus a single drill-upgrade slot. A producer holds
        /// the larger of the minimum and the recipe amount times the batch count, so an amount of 2
        /// with 3 batches and a minimum of 5 gives 6.
        /// </summary>
        public int InputCapacity(Item item)
        {
            if (Definition is LaunchDepotDefinition depot)
                return item == Item.Pack ? depot.PackCapacity
                     : item == Item.DrillUpgrade ? 1 : 0;
            return Definition is SolidProducerDefinition producer &&
                   Recipe != null &&
                   Recipe.Ingredients.TryGetValue(item, out var amount)
                ? Mathf.Max(producer.Input.MinimumPerIngredient,
                            amount * producer.Input.Batches) : 0;
        }

        /// <summary>
        /// Chests and belts compare the total of all items against OutputCapacity, the hub accepts
        /// every item, and other buildings check each item against its own input capacity.
        /// </summary>
        public bool Accepts(Item item) => item != Item.None && (
            (Kind == Item.Chest || Catalog.IsBelt(Kind)) ? Output.Total < OutputCapacity :
            Kind == Item.Hub ||
            (Definition is LaunchDepotDefinition ?
                (item == Item.Pack || item == Item.DrillUpgrade && !TripInUse) &&
                Input[item] < InputCapacity(item) :
            InputCapacity(item) > 0 && Input[item] < InputCapacity(item)));

        /// Player-facing reason for a full local input or storage buffer.
        public string InputBlockReason(Item item)
        {
            // The checks mirror the branches of Accepts, so a reason is produced only when the
            // item would actually be refused.
            if (Accepts(item)) return null;
            if (item == Item.None) return "Choose a solid item.";
            if (Kind == Item.Chest || Catalog.IsBelt(Kind))
                return "Storage is full.";
            if (Kind == Item.LaunchDepot && item == Item.Pack)
                return "Equipment-pack buffer is full.";
            if (Kind == Item.LaunchDepot && item == Item.DrillUpgrade)
                return TripInUse ? "Drill upgrade is in use." : "Drill upgrade slot is full.";
            return Recipe != null && Recipe.Ingredients.ContainsKey(item)
                ? Catalog.Name(item) + " input buffer is full."
                : "This building does not accept " + Catalog.Name(item) + ".";
        }

        /// <summary>
        /// Each unit re-checks Accepts before it is added, so filling stops at capacity and the
        /// return value is the number actually taken, which may be less than count.
        /// </summary>
        public int Accept(Item item, int count, Inventory global)
        {
            int accepted = 0;
            for (; accepted < count && Accepts(item); accepted++)
                (Kind == Item.Hub ? global :
                 Kind == Item.Chest || Catalog.IsBelt(Kind) ? Output : Input).Add(item, 1);
            return accepted;
        }

        public void ChangeRecipe(Item recipe, Inventory global)
        {
            // The change is ignored for non-assemblers, unknown recipes, the smelter-only Plate
            // recipe, or an unchanged recipe; None is allowed and clears the recipe.
            if (Kind != Item.Assembler || (recipe != Item.None &&
                !Config.Recipes.ContainsKey(recipe)) ||
                recipe == Item.Plate || recipe == RecipeItem) return;
            // Existing finished output should go to the global
            // inventory, never into an unrelated shared belt.
            Committed.MoveAllTo(global);
            // Leftover ingredients are also returned, and progress restarts, so nothing from the
            // old recipe carries over.
            Input.MoveAllTo(global);
            Progress = 0;
            RecipeItem = recipe;
            State = recipe == Item.None ? "Choose recipe" : "Needs ingredients";
        }
    }
}
