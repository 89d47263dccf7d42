/*
 * Rebuilds one mesh of tube quads on each Draw call, joining fluid machines to conduits and
 * conduits to each other. Each join is a cubic curve between two painted sockets, cut into quads
 * whose UVs sample either the horizontal or the vertical half of a join atlas. The vertex, UV,
 * colour and index lists are reused across calls: Draw clears them first and copies them into the
 * mesh at the end. Joins that touch the placement preview are tinted.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FactoryPrototype
{
    public sealed class PipeConnectionView : MonoBehaviour
    {
        /// <summary>
        /// Scratch buffers, kept so that redraws reuse their storage.
        /// </summary>
        private readonly List<Vector3> vertices = new();
        private readonly List<Vector2> uv = new();
        private readonly List<Color> colors = new();
        private readonly List<int> triangles = new();
        private Mesh mesh;
        private Material material;

        public int ConnectionCount { get; private set; }

        private void Awake()
        {
            // 32-bit indices let a single mesh hold more than 65535 vertices.
            mesh = new Mesh { name = "PipeConnectionView", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            material = new Material(Shader.Find("Sprites/Default")) { mainTexture = Resources.Load<Texture2D>("PipeJoinAtlas") };
            var renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.sortingOrder = 3;
        }

        private void OnDestroy()
        {
            // This component creates the mesh and material at runtime, so it destroys them itself.
            if (mesh) Destroy(mesh);
            if (material) Destroy(material);
        }

        public void Draw(GameSession session, Machine preview = null)
        {
            vertices.Clear(); uv.Clear(); colors.Clear(); triangles.Clear(); ConnectionCount = 0;
            // While an expedition is visible, the mesh is cleared and nothing is drawn.
            if (session.VisibleExpedition == null)
            {
                foreach (var machine in session.Factory.Machines) DrawMachine(session.Factory, machine, preview);
                // Drawn after the factory's machines; Neighbor lookups let the preview's footprint
                // replace factory cells.
                if (preview != null) DrawMachine(session.Factory, preview, preview);
            }
            mesh.Clear();
            mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetColors(colors); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
        }

        private void DrawMachine(Factory factory, Machine machine, Machine preview)
        {
            if (Catalog.IsConduit(machine.Kind)) DrawConduit(factory, machine, preview);
            foreach (bool output in new[] { false, true })
            {
                if ((output ? !FluidSystem.HasOutput(machine) : !FluidSystem.HasInput(machine)) ||
                    !PaintedArt.TryGetFluidSocket(machine, output, out var painted)) continue;
                var port = machine.Port(output);
                var neighbor = PaintedArt.Neighbor(factory, port, preview);
                // A machine's oriented output must face this conduit, otherwise a
                // perpendicular reverse machine would join the opposite side.
                if (neighbor == null || !FluidSystem.OpenSide(neighbor, port, machine.Facing * (output ? -1 : 1))) continue;
                // Input joins enter the conduit on the machine's rotation side, and output joins
                // on the opposite side.
                int entrySide = (machine.Rotation + (output ? 2 : 0)) % 4;
                var end = PaintedArt.ConduitSocket(neighbor, entrySide);
                // The last flag makes joins on odd sides horizontal.
                Join(end, painted, machine == preview || neighbor == preview, entrySide % 2 == 1);
            }
            // Preserve the immutable marker-only simulation route as visuals, too.
            if (!FluidSystem.HasOutput(machine)) return;
            var downstream = PaintedArt.Neighbor(factory, machine.Port(true), preview);
            if (downstream == null || !FluidSystem.DirectConnection(machine, downstream)) return;
            // Machines linked directly, with no conduit between them, are joined socket to socket;
            // a side with no painted socket falls back to its port edge, and nothing is drawn when
            // neither side has one.
            bool fromPainted = PaintedArt.TryGetFluidSocket(machine, true, out var from);
            bool toPainted = PaintedArt.TryGetFluidSocket(downstream, false, out var to);
            if (!fromPainted && !toPainted) return;
            if (!fromPainted) from = PortEdge(machine, true);
            if (!toPainted) to = PortEdge(downstream, false);
            Join(from, to, machine == preview || downstream == preview, machine.Rotation % 2 == 1);
        }

        // Join each conduit once to every surface neighbour; pipe-to-pipe
        // contacts are left to the pipe sprites themselves.
        private void DrawConduit(Factory factory, Machine conduit, Machine preview)
        {
            // Several cells of one conduit can touch the same machine, and the set keeps one join
            // per neighbour.
            var joined = new HashSet<Machine>();
            foreach (var cell in conduit.Cells)
                for (int side = 0; side < 4; side++)
                {
                    var direction = Catalog.Direction(side);
                    var other = PaintedArt.Neighbor(factory, cell + direction, preview);
                    // A join is drawn only toward the neighbouring cell with larger x, or equal x
                    // and larger y, so two conduits sharing an edge are joined once.
                    if (other == null || other == conduit || !FluidSystem.SurfaceConnection(conduit, other, cell, direction) ||
                        (conduit.Kind == Item.Pipe && other.Kind == Item.Pipe) || cell.x > (cell + direction).x ||
                        (cell.x == (cell + direction).x && cell.y > (cell + direction).y) || !joined.Add(other)) continue;
                    Join(PaintedArt.ConduitSocket(conduit, side), PaintedArt.ConduitSocket(other, (side + 2) % 4),
                    conduit == preview || other == preview, side % 2 == 1);
                }
        }

        /// <summary>
        /// Takes the port cell centre and shifts it half a cell along Facing: port (3, 4) with
        /// Facing (1, 0) gives output edge (3, 4.5) and input edge (4, 4.5).
        /// </summary>
        private static Vector2 PortEdge(Machine machine, bool output)
            => (Vector2)machine.Port(output) + Vector2.one * .5f - (Vector2)machine.Facing * (output ? .5f : -.5f);

        // Permit only a continuous rounded elbow: no pause at cell centres.
        private void Join(Vector2 from, Vector2 to, bool preview, bool horizontal)
        {
            // Coincident endpoints draw nothing and are not counted.
            if ((to - from).sqrMagnitude < .000001f) return;
            ConnectionCount++;
            const int samples = 16;
            Vector2 delta = to - from;
            Vector2 axis = horizontal ? Vector2.right : Vector2.up;
            float component = Vector2.Dot(delta, axis);
            // Control points sit half the axis distance out from each end; a horizontal join from
            // (0, 0) to (2, 1) gives points (0, 0), (1, 0), (1, 1), (2, 1), an S bend that leaves
            // and enters along X.
            Vector2 control = axis * (component * .5f);
            Vector2 Point(float t)
                => (1 - t) * (1 - t) * (1 - t) * from + 3 * (1 - t) * (1 - t) * t * (from + control) +
                   3 * (1 - t) * t * t * (to - control) + t * t * t * to;
            Vector2 Side(float t)
            {
                // This is the derivative of the cubic; it falls back to the axis where it
                // vanishes, and is flipped to point forward along the axis.
                Vector2 tangent = 3 * (1 - t) * (1 - t) * control + 6 * (1 - t) * t * (delta - 2 * control) +
                                  3 * t * t * control;
                if (tangent.sqrMagnitude < .000001f) tangent = axis;
                if (Vector2.Dot(tangent, axis) < 0) tangent = -tangent;
                // Keep the painted nipple on the same screen side through the turn.
                return horizontal
                    ? new Vector2(-tangent.y, tangent.x).normalized
                    : new Vector2(tangent.y, -tangent.x).normalized;
            }

            // Ends offset by no more than 0.002 across the axis draw as one straight quad instead
            // of 16.
            bool elbow = Mathf.Abs(horizontal ? delta.y : delta.x) > .002f;
            int segments = elbow ? samples : 1;
            for (int i = 0; i < segments; i++)
            {
                float t0 = i / (float)segments;
                float t1 = (i + 1) / (float)segments;
                TubeQuad(Point(t0), Point(t1), Side(t0), Side(t1), t0, t1, preview, horizontal, elbow);
            }
        }

        private void TubeQuad(Vector2 from, Vector2 to, Vector2 fromSide, Vector2 toSide, float start, float end,
                              bool preview, bool horizontal, bool curved)
        {
            // Curved joins are 0.3 wide, matching PipeDiameter, while straight joins span a full
            // unit.
            float half = curved ? PaintedArt.PipeDiameter * .5f : .5f;
            const float textureRadius = .35f;
            // Keep the offset texture columns 1-2 away from frame bleed.
            const float textureCenter = 1f / 512;
            // V runs along the tube from the start to the end parameter, inset by 1/512 at both
            // ends.
            float v0 = Mathf.Lerp(textureCenter, 1 - textureCenter, start);
            float v1 = Mathf.Lerp(textureCenter, 1 - textureCenter, end);
            float u0 = curved ? textureRadius : textureCenter;
            float u1 = curved ? textureRadius : textureCenter;
            int first = vertices.Count;
            vertices.Add(from + fromSide * half); vertices.Add(to + toSide * half);
            vertices.Add(to - toSide * half); vertices.Add(from - fromSide * half);
            // Horizontal joins sample the left half of the atlas and vertical joins the right
            // half, with the across-tube coordinate giving the width.
            if (horizontal) { uv.Add(new Vector2(v0 / 2, 1 - u0)); uv.Add(new Vector2(v1 / 2, 1 - u1)); uv.Add(new Vector2(v1 / 2, u1)); uv.Add(new Vector2(v0 / 2, u0)); }
            else { uv.Add(new Vector2(1 - u0 / 2, v0)); uv.Add(new Vector2(1 - u1 / 2, v1)); uv.Add(new Vector2(.5f + u1 / 2, v1)); uv.Add(new Vector2(.5f + u0 / 2, v0)); }
            // Preview joins are translucent cyan; colours are converted to linear space.
            Color color = preview ? new Color(.4f, 1, 1, .55f) : Color.white;
            for (int i = 0; i < 4; i++) colors.Add(color.linear);
            // Two triangles per quad, sharing the first and third vertices.
            triangles.Add(first);triangles.Add(first + 2);triangles.Add(first + 1);
            triangles.Add(first);triangles.Add(first + 3);triangles.Add(first + 2);
        }
    }
}
