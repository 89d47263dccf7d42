/*
 * Runs the factory's grid simulation and keeps its state: remaining ore per cell, oil wells,
 * placed machines, which cell each machine covers, and the shared Global inventory. Placement
 * checks a proposed machine against stock, revealed terrain, existing machines, oil wells and
 * fluid rules. It then records the machine and rebuilds the fluid and logistics networks, which
 * are also rebuilt after removals and underground changes. Tick advances one frame in this order:
 * extractors, fluids, power sharing, production, then logistics. Reveal places new ore or oil
 * deposits farther out, and the spacing grows with each successful reveal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FactoryPrototype
{
    /// <summary>
    /// FluidSystem, Logistics and UndergroundConnections are built with a reference to this object,
    /// and every change to Machines is followed by RebuildConnections.
    /// </summary>
    public sealed class Factory
    {
        public readonly Inventory Global = new Inventory();
        public readonly FactoryExploration Exploration = new FactoryExploration();
        public readonly List<Machine> Machines = new List<Machine>();
        /// <summary>
        /// Remaining ore per cell. Mining decrements a cell to zero but never removes the key, so a
        /// depleted cell still counts as occupied terrain when Reveal looks for free space.
        /// </summary>
        public readonly Dictionary<Vector2Int, int> Iron = new Dictionary<Vector2Int, int>();
        /// <summary>
        /// Every cell of a deposit maps to the same shared list, so any member cell can sum the
        /// whole patch. Add throws on a repeated cell; Reveal only registers cells that have no
        /// Iron key yet.
        /// </summary>
        readonly Dictionary<Vector2Int, List<Vector2Int>> ironDeposits = new Dictionary<Vector2Int, List<Vector2Int>>();
        public readonly List<OilWell> Wells = new List<OilWell>();
        public readonly GameplayConfiguration Config;
        public int TerrainSeed { get; }
        public readonly FluidSystem Fluids;
        public readonly Logistics Logistics;
        public readonly UndergroundConnections Underground;
        public event Action<RectInt> OccupancyChanged;
        /// <summary>
        /// Maps each footprint cell to its machine. Place adds the cells and Dismantle removes
        /// them, so a cell never has two owners.
        /// </summary>
        readonly Dictionary<Vector2Int, Machine> occupied = new Dictionary<Vector2Int, Machine>();
        /// <summary>
        /// The well each placed extractor has claimed. WellFor and SnapWell skip wells found among
        /// the values, so one well serves at most one extractor.
        /// </summary>
        readonly Dictionary<Machine, OilWell> extractorWells = new Dictionary<Machine, OilWell>();
        int nextId;
        Machine hub;
        /// <summary>
        /// Set only in Place, when no hub exists or the stored hub is no longer in Machines.
        /// </summary>
        public Vector2Int? HubPosition;
        public int RevealCount;
        /// <summary>
        /// Supply divided by Demand, so it lies in 0..1. It is 1 when nothing demands power.
        /// </summary>
        public float PowerRatio = 1f;
        public float Demand;
        public float Supply;
        public double Elapsed;

        /// <summary>
        /// Setup order matters: the start iron rectangle gets OrePerCell in every cell and is
        /// registered as one deposit. Oil wells are created next, then the three reveal areas. The
        /// subsystems are built last, after terrain and wells exist.
        /// </summary>
        public Factory(GameplayConfiguration configuration, int? seed = null)
        {
            Config = configuration;
            var start = Config.FactoryStart;
            TerrainSeed = seed ?? start.Seed;
            foreach (var grant in start.Inventory) Global.Add(grant.Item, grant.Count);
            for (var x = 0; x < start.Iron.Size.Width; x++)
                for (var y = 0; y < start.Iron.Size.Height; y++)
                    Iron[new Vector2Int(start.Iron.Origin.X + x, start.Iron.Origin.Y + y)] = start.Iron.OrePerCell;
            RegisterIronDeposit(Iron.Keys.ToList());
            foreach (var origin in start.Oil.Origins) Wells.Add(new OilWell(Config, new Vector2Int(origin.X, origin.Y)));
            // A one-cell rectangle at the origin, widened by StartRadius.
            Exploration.Reveal(new RectInt(Vector2Int.zero, Vector2Int.one), start.Exploration.StartRadius);
            Exploration.Reveal(new RectInt(start.Iron.Origin.X, start.Iron.Origin.Y,
                start.Iron.Size.Width, start.Iron.Size.Height), start.Exploration.ResourceRadius);
            foreach (var well in Wells)
                Exploration.Reveal(new RectInt(well.Position, Config.Size(Item.Extractor)),
                    start.Exploration.ResourceRadius);
            Underground = new UndergroundConnections(this);
            Fluids = new FluidSystem(this);
            Logistics = new Logistics(this);
        }

        public Machine At(Vector2Int cell) => occupied.TryGetValue(cell, out var machine) ? machine : null;
        void RegisterIronDeposit(List<Vector2Int> cells)
        {
            foreach (var p in cells) ironDeposits.Add(p, cells);
        }
        /// <summary>
        /// Sums the whole deposit that contains the cell. For example, patch cells holding 5, 0 and
        /// 2 give 7. A cell outside any deposit gives 0.
        /// </summary>
        public int OreDepositRemaining(Vector2Int cell)
        {
            if (!ironDeposits.TryGetValue(cell, out var cells))
                return 0;
            return cells.Sum(p => Iron.TryGetValue(p, out var value) ? value : 0);
        }
        public OilWell OilAt(Vector2Int cell) => Wells.FirstOrDefault(w => w.Cells.Contains(cell));
        /// <summary>
        /// True only for an uncovered cell that holds either ore above zero or part of an oil well.
        /// </summary>
        public bool HasExposedResource(Vector2Int cell) =>
            At(cell) == null && ((Iron.TryGetValue(cell, out var ore) && ore > 0) || OilAt(cell) != null);
        /// <summary>
        /// A placed extractor returns the well it claimed. A machine that is not registered, such
        /// as a placement preview, gets the first unclaimed well whose centre lies within
        /// SnapDistance of its centre. The well centre uses the unrotated extractor size. The tiny
        /// epsilon accepts exact-boundary distances, for example squared distance 4 when
        /// SnapDistance is 2.
        /// </summary>
        public OilWell WellFor(Machine m)
        {
            if (m.Kind != Item.Extractor) return null;
            if (extractorWells.TryGetValue(m, out var well)) return well;
            return Wells.FirstOrDefault(w =>
                !extractorWells.ContainsValue(w) && ((Vector2)w.Position + half(Item.Extractor) - ((Vector2)m.Position + (Vector2)m.Size * .5f)).sqrMagnitude <=
                    Config.Buildings.Extractor.SnapDistance * Config.Buildings.Extractor.SnapDistance + 0.00001f);
        }

        /// <summary>
        /// Returns null when placement is allowed, otherwise the first failing reason. Checks run
        /// in this order: stock (Global when stock is null), extractor snapping, underground
        /// preview, revealed terrain, overlap, well claim, then fluid mixing. A non-building item
        /// also reports the inventory message.
        /// </summary>
        public string PlacementError(Item item, Vector2Int p, int rotation, Inventory stock = null,
            bool? undergroundExit = null)
        {
            if (!Catalog.IsBuilding(item) || (stock ?? Global)[item] == 0) return "No " + Catalog.Name(item) + " in inventory";
            // Extractors snap to the nearest free well position before their footprint is tested.
            p = PlacementOrigin(item, p, rotation);
            var proposed = Underground.Preview(item, p, rotation, undergroundExit);
            if (!Exploration.Contains(new RectInt(proposed.Position, proposed.Size)))
                return "Build entirely inside revealed terrain.";
            foreach (var c in proposed.Cells) if (At(c) != null) return "Building overlap";
            if (item == Item.Extractor && WellFor(proposed) == null)
                return "No unclaimed oil well in snap range, or rotated footprint does not fit";
            if (!Fluids.CanConnect(proposed))
                return "Cannot mix oil and processed fuel. Empty buffers/networks first.";
            return null;
        }
        /// <summary>
        /// PlacementError only checked local copies, so the snapped origin and the preview are
        /// recomputed here to build the real machine. Ids start at 1.
        /// </summary>
        public Machine Place(Item item, Vector2Int p, int rotation, out string error,
            Inventory stock = null, bool? undergroundExit = null)
        {
            error = PlacementError(item, p, rotation, stock, undergroundExit);
            if (error != null) return null;
            p = PlacementOrigin(item, p, rotation);
            var proposed = Underground.Preview(item, p, rotation, undergroundExit);
            var m = new Machine(Config, ++nextId, item, p, rotation) { UndergroundExit = proposed.UndergroundExit };
            // WellFor runs before the claim is stored, so it searches unclaimed wells, the same
            // way the validation did.
            if (item == Item.Extractor) extractorWells.Add(m, WellFor(m));
            (stock ?? Global).Take(item, 1); Machines.Add(m);
            foreach (var c in m.Cells) occupied.Add(c, m);
            Exploration.AddBuilding(new RectInt(m.Position, m.Size), Config.FactoryStart.Exploration.BuildingRadius);
            OccupancyChanged?.Invoke(new RectInt(m.Position, m.Size));
            if (item == Item.Hub && (hub == null || !Machines.Contains(hub))) { hub = m; HubPosition = p; }
            // Networks are rebuilt only after the machine is fully registered in Machines and
            // occupied.
            RebuildConnections(); return m;
        }

        void RebuildConnections()
        {
            Fluids.Rebuild(); Logistics.Rebuild();
        }

        /// <summary>
        /// Builds a copy with the same id and the new role so Fluids can judge the change before
        /// the real machine is modified.
        /// </summary>
        public bool SetUndergroundRole(Machine machine, bool exit, out string error)
        {
            error = null;
            if (machine == null || !Machines.Contains(machine) || !UndergroundConnections.IsEndpoint(machine.Kind))
            { error = "No underground endpoint"; return false; }
            var proposed = new Machine(Config, machine.Id, machine.Kind, machine.Position, machine.Rotation)
            { UndergroundExit = exit };
            if (!Fluids.CanChange(machine, proposed))
            { error = "Cannot mix oil and processed fuel. Discard the connected sections first."; return false; }
            machine.UndergroundExit = exit;
            RebuildConnections();
            return true;
        }

        /// <summary>
        /// Turns a placed machine a quarter turn (direction +1 or −1), judging the turned copy as
        /// placement does. Pipes keep rotation 0, and a machine in use by a trip stays put. Only
        /// the 2×1 splitter changes its footprint, which moves its cells and building support.
        /// </summary>
        public bool Rotate(Machine machine, int direction, out string error)
        {
            error = null;
            if (machine == null || !Machines.Contains(machine) || machine.TripInUse || machine.Kind == Item.Pipe)
            { error = machine?.TripInUse == true ? "Building is in use by the expedition." : "This building cannot be rotated."; return false; }
            var turned = new Machine(Config, machine.Id, machine.Kind, machine.Position, (machine.Rotation + direction + 4) % 4)
            { UndergroundExit = machine.UndergroundExit };
            if (!Exploration.Contains(new RectInt(turned.Position, turned.Size))) error = "Build entirely inside revealed terrain.";
            else if (turned.Cells.Any(c => At(c) != null && At(c) != machine)) error = "Building overlap";
            else if (!Fluids.CanRotate(machine, turned)) error = "Cannot mix oil and processed fuel. Discard the connected sections first.";
            if (error != null) return false;
            var footprint = new RectInt(machine.Position, machine.Size);
            foreach (var c in machine.Cells) occupied.Remove(c);
            machine.Rotation = turned.Rotation;
            foreach (var c in machine.Cells) occupied.Add(c, machine);
            if (turned.Size != footprint.size)
            {
                Exploration.AddBuilding(new RectInt(machine.Position, machine.Size), Config.FactoryStart.Exploration.BuildingRadius);
                Exploration.RemoveBuilding(footprint, Config.FactoryStart.Exploration.BuildingRadius);
                OccupancyChanged?.Invoke(footprint); OccupancyChanged?.Invoke(new RectInt(machine.Position, machine.Size));
            }
            RebuildConnections(); return true;
        }

        /// <summary>
        /// Refuses a machine that is in use by a trip or whose removal Fluids rejects; the null
        /// argument stands for removal. On success the building item and the contents of Input,
        /// Output and Committed go back to Global, and an extractor's well is freed.
        /// </summary>
        public bool Dismantle(Machine machine)
        {
            if (machine == null || !Machines.Contains(machine) || machine.TripInUse ||
                !Fluids.CanChange(machine, null)) return false;
            Machines.Remove(machine); extractorWells.Remove(machine);
            foreach (var c in machine.Cells) occupied.Remove(c);
            Exploration.RemoveBuilding(new RectInt(machine.Position, machine.Size),
                Config.FactoryStart.Exploration.BuildingRadius);
            OccupancyChanged?.Invoke(new RectInt(machine.Position, machine.Size));
            Global.Add(machine.Kind, 1);
            machine.Input.MoveAllTo(Global); machine.Output.MoveAllTo(Global); machine.Committed.MoveAllTo(Global);
            RebuildConnections();
            return true;
        }

        /// <summary>
        /// The requested count is first capped by Global stock, and Accept then decides how much
        /// the machine takes. Only that amount leaves Global. For example, a request of 10 with 4
        /// in stock, of which the machine accepts 3, removes 3.
        /// </summary>
        public int Feed(Machine m, Item item, int count)
        {
            var amount = Math.Min(count, Global[item]);
            amount = m.Accept(item, amount, Global);
            Global.Take(item, amount);
            return amount;
        }
        public void Collect(Machine m) => m.Output.MoveAllTo(Global);
        /// <summary>
        /// Walks every Item value and returns only the input items the machine allows to be
        /// withdrawn.
        /// </summary>
        public void RetrieveInputs(Machine m)
        {
            foreach (Item item in Enum.GetValues(typeof(Item)))
                if (m.CanWithdraw(item)) Global.Add(item, m.Input.Take(item, m.Input[item]));
        }
        public int FastTransfer(Machine m, Item fromGlobal, bool half)
        {
            // Half rounds up: 7 gives 4, 1 gives 1, 0 gives 0.
            int Amount(int available) => half ? available / 2 + available % 2 : available;
            if (m == null || !Machines.Contains(m)) return 0;
            // When fromGlobal names an item, the transfer goes into the machine; otherwise it
            // comes out.
            if (fromGlobal != Item.None) return Feed(m, fromGlobal, Amount(Global[fromGlobal]));
            // Takes from the output when it holds anything, otherwise from the input.
            var source = m.Output.Total > 0 ? m.Output : m.Input;
            var moved = 0;
            foreach (Item item in Enum.GetValues(typeof(Item)))
            {
                if (source == m.Input && !m.CanWithdraw(item)) continue;
                var amount = source.Take(item, Amount(source[item]));
                Global.Add(item, amount); moved += amount;
            }
            return moved;
        }
        public bool HasHub => Machines.Any(m => m.Kind == Item.Hub);

        /// <summary>
        /// Zero or negative dt is ignored. Oil is extracted and fluids flow before power is
        /// measured, so generators see this frame's fuel.
        /// </summary>
        public void Tick(float dt)
        {
            if (dt <= 0) return;
            Elapsed += dt;
            foreach (var extractor in Machines.Where(m => m.Kind == Item.Extractor))
            {
                var well = WellFor(extractor); var rate = well.Rate;
                var added = extractor.Fluid.Add(Liquid.Oil,
                    rate * Config.Buildings.Extractor.Extraction.Speed * dt);
                // Converts the oil actually added back into seconds of full-rate pumping. For
                // example, rate 2 with 1 unit added counts 0.5 s, whatever the speed setting.
                well.ActiveSeconds += added / rate;
                extractor.State = added > 0 ? "Extracting" : "Output blocked";
            }
            Fluids.Tick(dt);
            var demanding = new List<Machine>();
            // Ready has side effects: it sets State and, for recipe machines, moves ingredients
            // into Committed. A machine that lands in this list has already paid for its craft.
            foreach (var m in Machines)
                if ((m.Kind == Item.Miner || m.Kind == Item.Smelter || m.Kind == Item.Assembler || m.Kind == Item.Refinery || m.Kind == Item.Inserter) &&
                    Ready(m)) demanding.Add(m);
            Demand = demanding.Sum(m => Config.Demand(m.Kind));
            var generators = Machines.Where(m => m.Kind == Item.Generator).ToList();
            // A generator gives at most GeneratorKw, or what its fuel can sustain over dt. For
            // example, 2 units at energy 30 with dt 0.5 give 120, capped at a GeneratorKw of 100.
            float Capacity(Machine m) => Mathf.Min(Config.Power.GeneratorKw,
                m.Fluid.Amount * Config.Energy(m.Fluid.Kind) / dt);
            var connectedCapacity = generators.Sum(Capacity);
            Supply = Mathf.Min(Demand, connectedCapacity);
            // For example, demand 150 against capacity 100 gives supply 100 and a ratio of about
            // 0.667.
            PowerRatio = Demand <= 0 ? 1 : Supply / Demand;
            foreach (var g in generators)
            {
                var generated = Mathf.Min(Config.Power.GeneratorKw, g.Fluid.Amount * Config.Energy(g.Fluid.Kind) / dt);
                // Supply is split in proportion to capacity. Capacities 100 and 50 with supply 90
                // deliver 60 and 30.
                var delivered = connectedCapacity > 0 ? Supply * generated / connectedCapacity : 0;
                // Burns exactly the fuel needed for the delivered energy, which never exceeds the
                // capacity computed from the same buffer.
                g.Fluid.Take(delivered * dt / Config.Energy(g.Fluid.Kind));
                g.State = delivered > 0 ? $"Generating {delivered:0.###} kW" : g.Fluid.Amount == 0 ? "No fuel" : "No demand";
            }
            foreach (var m in demanding)
            {
                // Machines with zero demand run at full speed even when power is short.
                var deservedPower = Config.Demand(m.Kind) == 0 ? 1f : PowerRatio;
                m.State = deservedPower < 0.001f ? "No power" :
                    deservedPower < 0.999f ? "Low power" : "Working";
                // Production time is scaled by both the power share and the kind's speed, so
                // Advance works in effective seconds.
                Advance(m, dt * deservedPower * Config.Production(m.Kind).Speed);
            }
            Logistics.Tick(dt);
        }
        bool Ready(Machine m)
        {
            if (m.Kind == Item.Inserter) return Logistics.InserterReady(m);
            if (m.Kind == Item.Miner)
            {
                if (m.Output.Total >= m.OutputCapacity) { m.State = "Output blocked"; return false; }
                if (FindOre(m) == null) { m.State = "No ore in reach"; return false; }
                return true;
            }
            if (m.Kind == Item.Refinery)
            {
                // Blocks when one more batch of fuel would overflow Product. The oil check applies
                // only before a batch starts, so a started batch finishes even if the oil runs
                // out.
                if (m.Product.Amount + Config.RecipeSettings.Refining.Fuel > m.Product.Capacity + 0.0001f)
                { m.State = "Fuel output blocked"; return false; }
                if (!m.RefiningBatchStarted && (m.Fluid.Kind != Liquid.Oil || m.Fluid.Amount < Config.RecipeSettings.Refining.Oil))
                { m.State = $"Needs {Config.RecipeSettings.Refining.Oil:0.##} oil"; return false; }
                return true;
            }
            var r = m.Recipe;
            if (r == null) { m.State = "Choose recipe"; return false; }
            if (m.Output.Total + r.Count > m.OutputCapacity) { m.State = "Output blocked"; return false; }
            // Ingredients are committed once per craft. A non-empty Committed means the current
            // craft is already paid.
            if (m.Committed.Total == 0)
            {
                if (!m.Input.Has(r.Ingredients)) { m.State = "Needs ingredients"; return false; }
                foreach (var entry in r.Ingredients) m.Committed.Add(entry.Key, m.Input.Take(entry.Key, entry.Value));
            }
            return true;
        }
        /// <summary>
        /// A large dt can finish several cycles in one call. After each completion Ready is
        /// rechecked, which commits the next ingredients. Leftover progress is kept only while the
        /// machine stays ready.
        /// </summary>
        void Advance(Machine m, float dt)
        {
            if (dt <= 0) return;
            if (m.Kind == Item.Inserter) { Logistics.AdvanceInserter(m, dt); return; }
            // Refining takes its oil when work starts, not when it ends. The flag stops the oil
            // from being taken twice.
            StartRefiningBatch(m);
            m.Progress += dt;
            float step = m.Kind == Item.Miner ? Config.Buildings.Miner.Mining.Seconds :
                m.Kind == Item.Refinery ? Config.RecipeSettings.Refining.Seconds : m.Recipe.Seconds;
            // The epsilon keeps float drift from leaving a cycle just short of completion.
            while (m.Progress + 0.00001f >= step)
            {
                if (m.Kind == Item.Miner)
                {
                    var ore = FindOre(m);
                    // Ore can run out between Ready and completion, for example when another miner
                    // shares the patch. Progress is then dropped.
                    if (ore == null) { m.Progress = 0; return; }
                    Iron[ore.Value]--; m.Output.Add(Item.Ore, 1);
                }
                else if (m.Kind == Item.Refinery)
                { m.Product.Add(Liquid.Fuel, Config.RecipeSettings.Refining.Fuel); m.RefiningBatchStarted = false; }
                else
                {
                    m.Output.Add(m.Recipe.Output, m.Recipe.Count);
                    foreach (var entry in m.Recipe.Ingredients) m.Committed.Take(entry.Key, entry.Value);
                }
                m.Progress = Mathf.Max(0, m.Progress - step);
                // Remainders below epsilon count as zero. For example, a 2 s step with progress
                // 2.000001 stops the loop instead of starting a new cycle.
                if (m.Progress < 0.00001f || !Ready(m)) { m.Progress = 0; return; }
                StartRefiningBatch(m);
            }
        }
        void StartRefiningBatch(Machine m)
        {
            if (m.Kind != Item.Refinery || m.RefiningBatchStarted) return;
            m.Fluid.Take(Config.RecipeSettings.Refining.Oil);
            m.RefiningBatchStarted = true;
        }
        public string RevealError { get; private set; }
        /// <summary>
        /// Nearest unclaimed well within snap range of the given centre. Ties are broken by x, then
        /// y, so the choice is deterministic.
        /// </summary>
        public OilWell SnapWell(Vector2 center) => Wells
            .Where(w => !extractorWells.ContainsValue(w) &&
                ((Vector2)w.Position + half(Item.Extractor) - center).sqrMagnitude <= Config.Buildings.Extractor.SnapDistance *
                    Config.Buildings.Extractor.SnapDistance + 0.00001f)
            .OrderBy(w => ((Vector2)w.Position + half(Item.Extractor) - center).sqrMagnitude)
            .ThenBy(w => w.Position.x).ThenBy(w => w.Position.y).FirstOrDefault();

        /// <summary>
        /// Only extractors move. The rotated footprint's centre picks the well, and without one the
        /// origin is returned unchanged, so PlacementError then rejects it.
        /// </summary>
        public Vector2Int PlacementOrigin(Item item, Vector2Int origin, int rotation)
        {
            if (item != Item.Extractor) return origin;
            var center = (Vector2)origin + (Vector2)Config.Size(item, rotation) * .5f;
            return SnapWell(center)?.Position ?? origin;
        }
        Vector2 half(Item item) { var s = Config.Size(item); return new Vector2(s.x, s.y) * .5f; }
        /// <summary>
        /// The footprint grown by Reach on every side. For example, a 2x2 at (5,5) with reach 1
        /// gives origin (4,4) and size 4x4.
        /// </summary>
        public RectInt MiningArea(Machine machine)
        {
            var reach = Config.Buildings.Miner.Mining.Reach;
            return new RectInt(machine.Position - Vector2Int.one * reach,
                machine.Size + Vector2Int.one * (reach * 2));
        }
        /// <summary>
        /// Returns the first cell with ore left, in the rectangle's enumeration order, so miners
        /// drain cells in a fixed sequence.
        /// </summary>
        Vector2Int? FindOre(Machine machine)
        {
            foreach (var cell in MiningArea(machine).allPositionsWithin)
                if (Iron.TryGetValue(cell, out var ore) && ore > 0) return cell;
            return null;
        }
        /// <summary>
        /// Interpolates the well count by distance, clamped between the near and far distances, and
        /// uses rounding to decide the fraction. For example, exact 2.2 gives 3 when rounding is
        /// below 0.2, otherwise 2.
        /// </summary>
        public int ClusterCount(float distance, double rounding)
        {
            var settings = Config.Deposits.OilCluster;
            var exact = Mathf.Lerp(settings.MinimumWells, settings.MaximumWells,
                Mathf.InverseLerp(settings.NearDistance, settings.FarDistance, distance));
            return Mathf.FloorToInt(exact) + (rounding < exact - Mathf.Floor(exact) ? 1 : 0);
        }
        /// <summary>
        /// Distance is (Minimum + random·Span) · max(1, RevealCount)^Growth. For example, 40 +
        /// 0.5·20 = 50 with count 4 and growth 0.5 gives 100. The random values are drawn in a
        /// fixed order, so a seeded rng repeats results. On failure it returns null, sets
        /// RevealError and leaves RevealCount unchanged.
        /// </summary>
        public RevealResult Reveal(bool oil, System.Random rng)
        {
            RevealError = null;
            var d = Config.Deposits;
            var requestedDistance = (d.DiscoveryPlacement.Minimum +
                rng.NextDouble() * d.DiscoveryPlacement.Span) *
                Math.Pow(Math.Max(1, RevealCount), d.DiscoveryPlacement.Growth);
            var angle = rng.NextDouble() * Math.PI * 2;
            // Checked before converting to int coordinates. Infinity also fails the size test.
            if (double.IsNaN(requestedDistance) ||
                requestedDistance > int.MaxValue / 4d)
            { RevealError = "Discovery distance exceeds supported map coordinates; reward retained."; return null; }
            var candidate = Vector2Int.RoundToInt(new Vector2(
                (float)(Math.Cos(angle) * requestedDistance), (float)(Math.Sin(angle) * requestedDistance)));
            var rounding = rng.NextDouble();
            var ore = new Dictionary<Vector2Int, int>();
            if (!oil)
            {
                // Random.Next excludes its upper bound, so the +1 makes Maximum reachable.
                var width = rng.Next(d.IronPatch.Width.Minimum, d.IronPatch.Width.Maximum + 1);
                var height = rng.Next(d.IronPatch.Height.Minimum, d.IronPatch.Height.Maximum + 1);
                for (var x = 0; x < width; x++) for (var y = 0; y < height; y++)
                    {
                        var jitter = d.IronPatch.Shape.Base +
                            rng.NextDouble() * d.IronPatch.Shape.Jitter;
                        // Cell centres are normalised to -1..1 across the patch. For width 4, x=0
                        // gives (0.5−2)/2 = −0.75. A cell is kept when it lies inside an ellipse
                        // whose squared radius is jittered per cell.
                        float relX = (x + .5f - width / 2f) / (width / 2f), relY = (y + .5f - height / 2f) / (height / 2f);
                        if (relX * relX + relY * relY < jitter)
                            ore.Add(new Vector2Int(x - width / 2, y - height / 2),
                                rng.Next(d.IronPatch.OrePerCell.Minimum, d.IronPatch.OrePerCell.Maximum + 1));
                    }
                // Guarantees a deposit of at least one cell.
                if (ore.Count == 0) ore.Add(Vector2Int.zero,
                    rng.Next(d.IronPatch.OrePerCell.Minimum, d.IronPatch.OrePerCell.Maximum + 1));
            }
            // Spiral outward through the finite, supported int32 coordinate domain.
            for (var ring = 0; ring < 9; ring++)
            {
                // Ring 0 tries the candidate itself. Ring r tries the eight compass directions at
                // r·16 cells, reaching 128 cells out, for up to 65 attempts.
                var positions = ring == 0 ? 1 : 8;
                for (var steps = 0; steps < positions; steps++)
                {
                    var spiralAngle = steps * Mathf.PI / 4f;
                    var spiralCandidate = candidate + Vector2Int.RoundToInt(new Vector2(
                        Mathf.Cos(spiralAngle), Mathf.Sin(spiralAngle)) * ring * 16f);
                    var found = Try(spiralCandidate);
                    if (found != null) return found;
                }
            }
            // Last resort: 256 cells past the largest x of any ore, well or building, and never
            // closer than candidate.x + 256, on the candidate's row.
            long maximumX = 0L;
            foreach (var p in Iron.Keys.Concat(Wells.SelectMany(w => w.Cells)).Concat(occupied.Keys)) maximumX = Math.Max(maximumX, p.x);
            var horizon = Math.Max(maximumX + 256L, candidate.x + 256L);
            // Keeps the cast to int and the cluster offsets within range.
            if (horizon < int.MaxValue - 512)
            {
                var beyond = Try(new Vector2Int((int)horizon, candidate.y)); if (beyond != null) return beyond;
            }
            RevealError = "No supported clear discovery location; reward retained for recovery.";
            return null;

            // Validates every cell first and commits only if all pass, so a failed try leaves no
            // trace.
            RevealResult Try(Vector2Int candidate)
            {
                var wells = new List<OilWell>(); var cells = new List<Vector2Int>();
                // Depleted ore cells are still keys in Iron, so they are not free.
                bool Free(Vector2Int cell) => At(cell) == null && !Iron.ContainsKey(cell) && OilAt(cell) == null;
                if (oil)
                {
                    var size = Config.Size(Item.Extractor);
                    var spacing = d.OilCluster.Spacing;
                    // The well count depends on how far the first well's centre lies from the map
                    // origin.
                    var count = ClusterCount((candidate + (Vector2)size * .5f).magnitude, rounding);
                    for (var index = 0; index < count; index++)
                    {
                        // Wells go in rows of three with a stride of size plus spacing. For size
                        // 3x3 and spacing 2, index 4 sits at offset (5,5).
                        var well = new OilWell(Config, candidate + new Vector2Int(index % 3 * (size.x + spacing),
                            (index / 3) * (size.y + spacing)));
                        // Each well's footprint padded by spacing must be clear of existing state.
                        // Wells of this cluster are not in Wells yet, so they don't block each
                        // other.
                        var area = new RectInt(well.Position - Vector2Int.one * spacing,
                            size + Vector2Int.one * (spacing * 2));
                        foreach (var cell in area.allPositionsWithin) if (!Free(cell)) return null;
                        wells.Add(well); cells.AddRange(well.Cells);
                    }
                }
                else
                {
                    cells.AddRange(ore.Keys.Select(p => p + candidate));
                    if (!cells.All(Free)) return null;
                }
                // Bounding box with an exclusive max, used for the reveal and occupancy events.
                var min = new Vector2Int(cells.Min(p => p.x), cells.Min(p => p.y));
                var max = new Vector2Int(cells.Max(p => p.x) + 1, cells.Max(p => p.y) + 1);
                if (oil) Wells.AddRange(wells);
                else { foreach (var entry in ore) Iron.Add(candidate + entry.Key, entry.Value); RegisterIronDeposit(cells); }
                RevealCount++;
                Exploration.Reveal(new RectInt(min, max - min), Config.FactoryStart.Exploration.ResourceRadius);
                OccupancyChanged?.Invoke(new RectInt(min, max - min));
                // The reported position is the first well, or the ore cell nearest the candidate,
                // with ties broken by x then y.
                var location = oil ? wells[0].Position : cells.OrderBy(p => (p - candidate).sqrMagnitude)
                    .ThenBy(p => p.x).ThenBy(p => p.y).First();
                return new RevealResult(RevealCount, oil, location, new RectInt(min, max - min), wells,
                    oil ? new List<Vector2Int>() : cells);
            }
        }
    }
}
