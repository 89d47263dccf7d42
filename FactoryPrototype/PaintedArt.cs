/*
 * Maps buildings and their rotations to painted sprite resources, and turns painted socket
 * positions into world points for fluid joins. Socket data comes either from fixed pixel tables or
 * from a JSON geometry asset that is loaded once and cached. Pixel coordinates are normalized to
 * 0..1, centred on the machine, flipped in Y and scaled by the machine's size and BuildingScale.
 * Conduit sprites are chosen by a four-bit mask of connected sides, computed through Neighbor so
 * that a placement preview counts as if it were already built.
 */
using System;
using UnityEngine;

namespace FactoryPrototype
{
    public static class PaintedArt
    {
        /// <summary>
        /// Painted buildings are drawn at 98% of their footprint, and socket positions use the same
        /// factor so joins land on the art.
        /// </summary>
        public const float BuildingScale = .98f;
        public const float PipeDiameter = .3f;
        /// <summary>
        /// One manifest entry, matched against an Item name by kind; each array holds normalized
        /// socket positions indexed by side.
        /// </summary>
        [Serializable] private sealed class SocketGeometry
        {
            public string kind;
            public Vector2[] input;
            public Vector2[] output;
            public Vector2[] conduit;
        }

        [Serializable] private sealed class GeometryManifest
        {
            public SocketGeometry[] buildings;
        }

        // Exact isometric trace of the generated generator/extractor art; the
        // two views are rotations, so the square building maps all four sides.
        private static readonly Vector2[] GeneratorSockets = { new Vector2(626, 99), new Vector2(1170, 626), new Vector2(626, 1134), new Vector2(85, 626) };
        private static readonly Vector2[] ExtractorSockets = { new Vector2(626, 100), new Vector2(1173, 627), new Vector2(626, 1117), new Vector2(83, 628) };
        /// <summary>
        /// Connection sprite names, indexed by normalized rotation 0..3.
        /// </summary>
        private static readonly string[] MinerConnections = { "MinerOutputNorth", "MinerOutputEast", "MinerOutputSouth", "MinerOutputWest" };
        private static readonly string[] GeneratorConnections = { "GeneratorInputSouth", "GeneratorInputWest", "GeneratorInputNorth", "GeneratorInputEast" };
        private static readonly string[] ExtractorConnections = { "ExtractorOutputNorth", "ExtractorOutputEast", "ExtractorOutputSouth", "ExtractorOutputWest" };
        /// <summary>
        /// Cached after the first successful load and never reloaded; it stays null while the asset
        /// is missing, so every call retries the load.
        /// </summary>
        private static GeometryManifest geometryManifest;

        /// <summary>
        /// Pipes and belts fill their whole cell; every other item gets BuildingScale.
        /// </summary>
        public static float Scale(Item kind) => kind != Item.Pipe && !Catalog.IsBelt(kind) ? BuildingScale : 1f;

        public static bool RotatesBody(Item item) => item == Item.Inserter || Catalog.IsBelt(item) || item == Item.UndergroundPipe;

        /// <summary>
        /// Returns the manifest entry whose kind equals item.ToString(), found by linear scan, or
        /// null when the asset or the entry is absent.
        /// </summary>
        private static SocketGeometry GeometryFor(Item item)
        {
            if (geometryManifest == null)
            {
                var manifest = Resources.Load<TextAsset>("BuildingArtGeometry");
                if (!manifest) return null;
                geometryManifest = JsonUtility.FromJson<GeometryManifest>(manifest.text);
            }
            foreach (var building in geometryManifest.buildings)
                if (building.kind == item.ToString()) return building;
            return null;
        }

        // Pixel aspect is identical in X and Y ((pixel - centre) * size / 1254),
        // so a square building keeps its painted isometric form.
        private static Vector2 SocketWorld(Machine machine, Vector2 normalizedPixel)
        {
            // Example: for a 2x2 machine, normalized (0, 0), the top-left of the art, gives Center
            // + (-0.5, 0.5) * 2 * 0.98 = Center + (-0.98, 0.98); (0.5, 0.5) gives Center.
            return machine.Center + Vector2.Scale(new Vector2(normalizedPixel.x - .5f, .5f - normalizedPixel.y),
                machine.Size) * BuildingScale;
        }

        private static Vector2 SocketAttachment(Machine machine, Vector2 normalizedPixel, int side)
        {
            Vector2Int direction = Catalog.Direction(side);
            // The join end moves a tenth of the footprint against the side's direction, which is
            // 0.2 units for a 2x2 machine, so the pipe end tucks under the painted socket.
            return SocketWorld(machine, normalizedPixel) - Vector2.Scale(direction, machine.Size) * .1f;
        }

        // A pipe's four opening sides in rotation-0 art/cell orientation: its
        // painted side sockets (the isometric boxes are busbars, not openings).
        public static Vector2 ConduitSocket(Machine machine, int side)
        {
            // A plain pipe opens at the midpoint of each cell edge, half a unit from its centre.
            if (machine.Kind == Item.Pipe) return machine.Center + (Vector2)Catalog.Direction(side) * .5f;
            SocketGeometry geometry = GeometryFor(machine.Kind);
            // Without conduit geometry, joins fall back to the machine centre.
            if (geometry?.conduit == null) return machine.Center;
            if (machine.Kind != Item.UndergroundPipe)
                return SocketAttachment(machine, geometry.conduit[side], side);
            // Each half of an underground pipe uses its painted south socket;
            // exit halves connect 180 degrees away from entries.
            Vector2 local = geometry.conduit[2];
            Vector2 offset = new Vector2(local.x - .5f, .5f - local.y);
            int turns = (machine.Rotation + (machine.UndergroundExit ? 2 : 0)) % 4;
            // Each turn rotates the offset a quarter clockwise, from (x, y) to (y, -x), so (0,
            // -0.4) becomes (-0.4, 0) after one turn; an exit half with rotation 1 makes three
            // turns.
            for (int turn = 0; turn < turns; turn++) offset = new Vector2(offset.y, -offset.x);
            return machine.Center + Vector2.Scale(offset, machine.Size) * BuildingScale
                - Vector2.Scale(Catalog.Direction(side), machine.Size) * .1f;
        }

        // Render-asset identity lives here, not in gameplay item definitions.
        // Some buildings own a rotation-specific set of four painted connection
        // sprites; decorative/support cells remain atlas-backed.
        public static bool TryGetConnectionSprite(Item item, int rotation, out string resource)
        {
            string[] sprites = item switch { Item.Miner => MinerConnections, Item.Generator => GeneratorConnections, Item.Extractor => ExtractorConnections, _ => null };
            // Negative rotations wrap as well: -1 gives ((-1 % 4) + 4) % 4 = 3.
            int normalized = ((rotation % 4) + 4) % 4;
            string connected = sprites?[normalized];
            // Miner, Generator and Extractor take one of their four named sprites; all other items
            // fall through to the table below, where only Refinery and LaunchDepot append the
            // rotation.
            if (connected != null) { resource = connected; return true; }

            resource = item switch
            {
                Item.Smelter => "BuildingSmelter",
                Item.Assembler => "BuildingAssembler",
                Item.Inserter => "BuildingInserter",
                Item.Splitter => "BuildingSplitter",
                Item.Chest => "BuildingChest",
                Item.Hub => "BuildingDepot",
                Item.Belt => "BuildingBelt",
                Item.Underground => "BuildingUndergroundBelt",
                Item.UndergroundPipe => "BuildingUndergroundPipe",
                Item.Pipe => "BuildingPipe0",
                Item.Tank => "BuildingTank0",
                Item.Refinery => $"BuildingRefinery{normalized}",
                Item.LaunchDepot => $"BuildingLaunchDepot{normalized}",
                _ => null
            };
            // False for items with no painted sprite, which leaves resource null.
            return resource != null;
        }

        public static Machine Neighbor(Factory factory, Vector2Int cell, Machine preview)
        {
            // Cells inside the preview's footprint rectangle resolve to the preview, hiding
            // whatever the factory holds there.
            if (preview != null && cell.x >= preview.Position.x && cell.y >= preview.Position.y &&
                cell.x < preview.Position.x + preview.Size.x && cell.y < preview.Position.y + preview.Size.y)
                return preview;
            return factory.At(cell);
        }

        public static bool ConnectedConduitSide(Machine conduit, Machine neighbor, Vector2Int cell, Vector2Int direction)
        {
            // A join needs a distinct neighbour and a conduit side that is open at this cell
            // toward it.
            if (neighbor == null || neighbor == conduit || !FluidSystem.OpenSide(conduit, cell, direction)) return false;
            // Besides a surface connection, a machine joins only through its own port facing this cell.
            if (!FluidSystem.SurfaceConnection(conduit, neighbor, cell, direction) &&
                !(FluidSystem.HasInput(neighbor) && neighbor.Port(false) == cell && neighbor.Facing == direction) &&
                !(FluidSystem.HasOutput(neighbor) && neighbor.Port(true) == cell && neighbor.Facing == -direction))
                return false;
            return true;
        }

        public static int ConduitMask(Factory factory, Machine conduit, Machine preview = null)
        {
            // A side's bit is set when any cell of the conduit connects on that side, so a pipe
            // joined on sides 0 and 2 yields 5.
            int mask = 0;
            foreach (var cell in conduit.Cells)
                for (int side = 0; side < 4; side++)
                {
                    var direction = Catalog.Direction(side);
                    if (ConnectedConduitSide(conduit, Neighbor(factory, cell + direction, preview), cell, direction))
                        mask |= 1 << side;
                }
            return mask;
        }

        public static string BuildingResource(Factory factory, Machine machine, Machine preview = null)
        {
            if (machine.Kind == Item.Pipe || machine.Kind == Item.Tank)
                return (machine.Kind == Item.Pipe ? "BuildingPipe" : "BuildingTank") + ConduitMask(factory, machine, preview);
            // The return value is ignored; fixedConnection is null for items with no sprite.
            TryGetConnectionSprite(machine.Kind, machine.Rotation, out string fixedConnection);
            return fixedConnection;
        }

        // Expose the oriented painted port without changing simulation geometry.
        public static bool TryGetFluidSocket(Machine machine, bool output, out Vector2 position)
        {
            Vector2[] fixedSockets = machine.Kind == Item.Generator && !output
                ? GeneratorSockets : machine.Kind == Item.Extractor && output ? ExtractorSockets : null;
            position = default;
            // Outputs use the machine's rotation and inputs the opposite side, so rotation 1 gives
            // output side 1 and input side 3.
            int side = (((machine.Rotation + (output ? 0 : 2)) % 4) + 4) % 4;
            // The fixed tables hold raw pixels, which are divided by 1254 to match the normalized
            // manifest values.
            if (fixedSockets != null) { position = SocketAttachment(machine, fixedSockets[side] / 1254f, side); return true; }
            var geometry = GeometryFor(machine.Kind);
            Vector2[] entries = output ? geometry?.output : geometry?.input;
            // Manifest sockets count only when all four sides are given.
            if (entries == null || entries.Length != 4) return false;
            position = SocketAttachment(machine, entries[side], side);
            return true;
        }

        public static bool TryGet(Item item, out string atlas, out int cell)
        {
            // Buildings are drawn from their own sprites, so they report success with no atlas.
            if (Catalog.IsBuilding(item)) { atlas = null; cell = 0; return true; }
            // Only Ore has an atlas cell; every other item gets -1 and fails.
            atlas = "FactorySupport"; cell = item == Item.Ore ? 4 : -1;
            return cell >= 0;
        }

        public static Rect Uv(int cell, int columns = 3, int rows = 2)
        {
            // Cells count left to right, top row first; cell 4 of a 3x2 grid gives x 1/3, y 1 - (1
            // + 1) / 2 = 0, and a size of 1/3 by 1/2.
            return new Rect((cell % columns) / (float)columns, 1 - (cell / columns + 1) / (float)rows, 1f / columns, 1f / rows);
        }

        /// <summary>
        /// Status comes from matching the state string exactly, except for the Generating prefix.
        /// </summary>
        public static bool Working(Machine m) => m.State == "Working" || m.State.StartsWith("Generating") || m.State == "Extracting" || m.State == "Transporting";
        /// <summary>
        /// Matches lowercase "blocked" anywhere in the state, or one of these exact strings; every
        /// comparison is case-sensitive.
        /// </summary>
        public static bool Warning(Machine m) => m.State.Contains("blocked") || m.State == "Blocked" || m.State == "No power" || m.State == "Low power" || m.State == "No fuel" || m.State == "No ore in reach";
    }
}
