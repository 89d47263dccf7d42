/*
 * Rebuilds every sprite mesh from scratch on each Draw call: all batches are cleared, quads for
 * whatever is on screen are appended, and each batch's lists are then uploaded to its mesh. Each
 * Batch pairs one texture with its own mesh, material and child object, so each sprite sheet is
 * drawn as one mesh. Quad is the only code that writes geometry. Draw shows one of two scenes: the
 * factory with deposits, wells, machines and a placement preview, or the explored expedition
 * terrain with the ship and explorer. Building textures are loaded on first use and kept until
 * this component is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FactoryPrototype
{
    /// <summary>
    /// Draws terrain, resources and machine art as batched meshes, one mesh per texture.
    /// </summary>
    public sealed class SpriteView : MonoBehaviour
    {
        /// <summary>
        /// Fixed batches made in Awake; building batches are added later through buildingBatches.
        /// </summary>
        private Batch resources, oilField, expedition, salvage, iron, oil, bedrock;
        /// <summary>
        /// Kept across frames so the explorer still faces its last direction while it stands nearly
        /// still.
        /// </summary>
        private bool facesLeft;

        /// <summary>
        /// Sorting order sets layering: deposits and oil field at 1, the default 2 for expedition
        /// terrain and buildings, and the expedition sheet at 3 above them.
        /// </summary>
        private void Awake()
        {
            resources = Create("FactorySupport", 1);
            expedition = Create("ExpeditionSprites", 3);
            salvage = Create("ExpeditionSalvage");
            iron = Create("ExpeditionIronDiscovery");
            oil = Create("ExpeditionOilDiscovery");
            bedrock = Create("ExpeditionBedrock");
            oilField = Create("FactoryOilField", 1);
        }

        /// <summary>
        /// Every batch is added to batches, so Draw clears and uploads it and OnDestroy frees its
        /// mesh and material; the UInt32 index format allows meshes above 65535 vertices.
        /// </summary>
        private Batch Create(string resource, int order = 2)
        {
            var texture = Resources.Load<Texture2D>(resource);
            var batch = new Batch
            {
                Object = new GameObject(resource + " batch"),
                Mesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 },
                Material = new Material(Shader.Find("Sprites/Default")),
            };
            batch.Object.transform.SetParent(transform);
            batch.Material.mainTexture = texture;
            batch.Object.AddComponent<MeshFilter>().sharedMesh = batch.Mesh;
            var renderer = batch.Object.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = batch.Material;
            renderer.sortingOrder = order;
            batches.Add(batch);
            return batch;
        }

        private void OnDestroy()
        {
            foreach (var batch in batches)
            {
                Destroy(batch.Mesh);
                Destroy(batch.Material);
            }
        }

        /// <summary>
        /// Geometry for one texture, collected in lists during a frame and copied to Mesh by Draw.
        /// </summary>
        private sealed class Batch
        {
            public GameObject Object;
            public Mesh Mesh;
            public Material Material;
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<Vector2> Uv = new List<Vector2>();
            public readonly List<Color> Colors = new List<Color>();
            public readonly List<int> Triangles = new List<int>();

            public void Clear()
            {
                Vertices.Clear();
                Uv.Clear();
                Colors.Clear();
                Triangles.Clear();
            }

            /// <summary>
            /// Mesh.Clear runs first so that last frame's triangles, which may index more vertices
            /// than this frame has, are dropped before the new vertices are set.
            /// </summary>
            public void Draw()
            {
                Mesh.Clear();
                Mesh.SetVertices(Vertices);
                Mesh.SetUVs(0, Uv);
                Mesh.SetColors(Colors);
                Mesh.SetTriangles(Triangles, 0);
                Mesh.RecalculateBounds();
            }
        }

        /// <summary>
        /// Adds one quad to b; cell indexes a sheet of columns by rows counted from the top-left,
        /// so cell 4 in a 3-by-2 sheet gives x = 1/3, y = 0 and a 1/3-by-1/2 UV rectangle.
        /// </summary>
        private static void Quad(Batch b, Vector2 center, Vector2 size, int cell, int columns, int rows,
                                 Color color, int rotation = 0, bool flip = false, bool fullTexture = false)
        {
            int first = b.Vertices.Count;
            var offsets = new[] { new Vector2(-.5f, -.5f), new Vector2(.5f, -.5f), new Vector2(.5f, .5f), new Vector2(-.5f, .5f) };
            float x = (cell % columns) / (float)columns, y = 1 - (cell / columns + 1) / (float)rows;
            // For a single-image texture the UVs are inset by half a texel on each side unless
            // fullTexture is set.
            if (columns == 1 && rows == 1 && !fullTexture)
            {
                x = .5f / b.Material.mainTexture.width;
                y = .5f / b.Material.mainTexture.height;
            }
            float width = columns == 1 ? 1 - 2 * x : 1f / columns, height = rows == 1 ? 1 - 2 * y : 1f / rows;
            var uvs = new[] { new Vector2(x, y), new Vector2(x + width, y), new Vector2(x + width, y + height), new Vector2(x, y + height) };
            for (int i = 0; i < 4; i++)
            {
                var offset = Vector2.Scale(offsets[i], size);
                // Each turn maps (x, y) to (y, -x), a 90-degree clockwise rotation of the corner
                // offset.
                for (int turn = 0; turn < rotation; turn++) offset = new Vector2(offset.y, -offset.x);
                b.Vertices.Add(center + offset);
                // Flipping swaps the UVs of corners 0 and 1 and of 2 and 3, mirroring the image
                // horizontally.
                int coordinate = !flip ? i : i == 0 ? 1 : i == 1 ? 0 : i == 2 ? 3 : 2;
                b.Uv.Add(uvs[coordinate]);
                b.Colors.Add(color.linear);
            }
            // Corners run bottom-left, bottom-right, top-right, top-left, so these two triangles
            // are wound clockwise.
            b.Triangles.Add(first);
            b.Triangles.Add(first + 2);
            b.Triangles.Add(first + 1);
            b.Triangles.Add(first);
            b.Triangles.Add(first + 3);
            b.Triangles.Add(first + 2);
        }

        public void Draw(GameSession session, Camera camera, Item placing, Vector2Int cursor, int rotation, Machine placementPreview = null)
        {
            // Every batch is emptied, and every batch is uploaded at the end, so sprites from the
            // scene not shown this frame leave no stale geometry.
            foreach (var b in batches) b.Clear();
            var explored = session.VisibleExpedition;
            if (explored == null)
            {
                // A preview Machine is only built while an item is being placed; a caller-supplied
                // placementPreview takes priority.
                var candidate = placing == Item.None ? null :
                    placementPreview ?? session.Factory.Underground.Preview(placing, cursor, rotation);
                string problem = candidate == null ? null : session.Cursor.Count > 0 ?
                    session.Cursor.PlacementError(cursor, rotation, candidate.UndergroundExit) :
                    session.Factory.PlacementError(placing, cursor, rotation, null, candidate.UndergroundExit);
                // Only a valid placement is passed to DrawBuilding, letting existing buildings
                // take it into account.
                var preview = problem == null ? candidate : null;
                // Viewport corners at depth 10 give the visible world rectangle used for culling.
                Vector3 low = camera.ViewportToWorldPoint(new Vector3(0, 0, 10)), high = camera.ViewportToWorldPoint(new Vector3(1, 1, 10));
                foreach (var deposit in session.Factory.Iron)
                {
                    var p = deposit.Key;
                    // Positions are lower-left tile corners, so the low bound gets a one-tile
                    // margin; empty deposits are skipped.
                    if (deposit.Value <= 0 || p.x < low.x - 1 || p.x > high.x || p.y < low.y - 1 || p.y > high.y) continue;
                    // Abs handles negative coordinates; for (2, 3), 127 % 7 = 1, so variation is
                    // 1/7 and the size is about 0.886.
                    float variation = Mathf.Abs((p.x * 17 + p.y * 31) % 7) / 7f;
                    Quad(resources, p + Vector2.one * .5f, Vector2.one * (.86f + variation * .18f), 4, 3, 2,
                         Color.Lerp(new Color(.59f, .67f, .72f), Color.white, variation), Mathf.Abs(p.x + p.y) % 4);
                }
                var size = (Vector2)session.Config.Size(Item.Extractor);
                foreach (var well in session.Factory.Wells) Quad(oilField, well.Position + size * .5f, size, 0, 1, 1, Color.white);

                foreach (var b in session.Factory.Machines)
                {
                    // Machines without painted art or fully outside the view are skipped.
                    if (!PaintedArt.TryGet(b.Kind, out _, out _) || b.Position.x > high.x || b.Position.y > high.y ||
                        b.Position.x + b.Size.x < low.x || b.Position.y + b.Size.y < low.y) continue;
                    Color tint = PaintedArt.Warning(b) ? new Color(.88f, .72f, .66f) :
                        PaintedArt.Working(b) ? Color.white : new Color(.8f, .85f, .88f);
                    // Belts and pipes ignore the status tint.
                    if (b.Kind == Item.Pipe || Catalog.IsBelt(b.Kind)) tint = Color.white;
                    // The lander sprite sits in the factory unless a trip is using it, and it
                    // stays through the launch countdown.
                    if (b.Kind == Item.LaunchDepot && (!b.TripInUse || session.Travel == TravelPhase.Pressed))
                        Quad(expedition, b.Center, new Vector2(4.2f, 3.2f), 1, 2, 2, Color.white);
                    DrawBuilding(b, session.Factory, preview, tint);
                }

                if (placing != Item.None && PaintedArt.TryGet(placing, out _, out _))
                {
                    var previewTint = problem == null ? new Color(.4f, 1f, 1f, .55f) : new Color(1f, .35f, .25f, .55f);
                    // The candidate is also its own preview argument, with translucent cyan for a
                    // valid spot and red otherwise.
                    DrawBuilding(candidate, session.Factory, candidate, previewTint);
                }
            }
            else
            {
                Vector3 low = camera.ViewportToWorldPoint(new Vector3(0, 0, 10)), high = camera.ViewportToWorldPoint(new Vector3(1, 1, 10));
                // Tile loops are clamped both to the visible rectangle and to the explored grid
                // bounds.
                for (int x = Mathf.Max(0, Mathf.FloorToInt(low.x)); x < Mathf.Min(explored.Width, Mathf.CeilToInt(high.x)); x++)
                    for (int y = Mathf.Max(0, Mathf.FloorToInt(low.y)); y < Mathf.Min(explored.Height, Mathf.CeilToInt(high.y)); y++)
                    {
                        if (!explored.Seen[x, y] || explored.Tiles[x, y] == Terrain.Empty) continue;
                        var tile = explored.Tiles[x, y];
                        var color = tile == Terrain.Boundary ? new Color(.75f, .78f, .81f) : new Color(.66f, .68f, .71f);
                        if (tile == Terrain.Salvage) color = new Color(.86f, .9f, .94f);
                        if (explored.HitFlash > 0 && explored.LastHit == new Vector2Int(x, y)) color = new Color(1f, .7f, .4f);
                        // Terrain without its own texture uses cell 2 of the 2-by-2 expedition
                        // sheet.
                        var terrainBatch = tile == Terrain.Boundary ? bedrock : tile == Terrain.OilFind ? oil : tile == Terrain.IronFind ? iron : tile == Terrain.Salvage ? salvage : expedition;
                        Quad(terrainBatch, new Vector2(x + .5f, y + .5f), Vector2.one, ReferenceEquals(terrainBatch, expedition) ? 2 : 0,
                             ReferenceEquals(terrainBatch, expedition) ? 2 : 1, ReferenceEquals(terrainBatch, expedition) ? 2 : 1, color,
                             tile == Terrain.Boundary ? 0 : (x * 3 + y) % 4);
                    }
                if (!session.Travelling)
                {
                    Quad(expedition, explored.Ship + Vector2.up * .3f, new Vector2(4.2f, 3.2f), 1, 2, 2, Color.white);
                }
                // Facing only changes when horizontal speed exceeds 0.1.
                if (Mathf.Abs(explored.Velocity.x) > .1f) facesLeft = explored.Velocity.x < 0;
                // The explorer bobs 0.035 units on a sine of elapsed time.
                var bob = Vector2.up * (Mathf.Sin((float)session.Factory.Elapsed * 4) * .035f);
                if (!session.Travelling) Quad(expedition, explored.Position + bob, new Vector2(1.5f, 1.5f), 0, 2, 2, Color.white, 0, facesLeft);
            }
            foreach (var b in batches) b.Draw();
        }

        private void DrawBuilding(Machine machine, Factory factory, Machine preview, Color tint)
        {
            string resource = PaintedArt.BuildingResource(factory, machine, preview);
            if (resource == null) return;
            // Building textures are loaded once per resource name and cached.
            if (!buildingBatches.TryGetValue(resource, out var batch))
            {
                batch = Create(resource);
                buildingBatches.Add(resource, batch);
            }
            // Wrapping twice turns negative rotations into 0–3, so -1 becomes 3.
            int rotation = PaintedArt.RotatesBody(machine.Kind) ? ((machine.Rotation % 4) + 4) % 4 : 0;
            // Underground exits are drawn turned 180 degrees from entrances.
            if (UndergroundConnections.IsEndpoint(machine.Kind) && machine.UndergroundExit) rotation = (rotation + 2) % 4;
            Quad(batch, machine.Center, (Vector2)machine.Config.Size(machine.Kind) * PaintedArt.Scale(machine.Kind), 0, 1, 1,
                 tint, rotation, fullTexture: Catalog.IsBelt(machine.Kind));
        }

        private readonly List<Batch> batches = new List<Batch>();
        private readonly Dictionary<string, Batch> buildingBatches = new Dictionary<string, Batch>();
    }
}
