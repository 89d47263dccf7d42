/*
 * Draws the factory's world overlays: machine status lights, progress bars, moving belt items,
 * mining areas, tunnel links, selection and placement outlines, and fluid and output port markers.
 * When an expedition is visible, it draws the mine's overlays instead. Draw is the single entry
 * point and calls the private helpers for each kind of mark. Each helper adds its shapes between
 * Begin and End on both this view and the companion WorldIconView, so every exit from Draw has to
 * close both.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Linq;
namespace FactoryPrototype
{
    /// <summary>
    /// The icon view is added in Awake so item and fluid symbols can be drawn in the same pass as
    /// the geometry.
    /// </summary>
    public sealed class WorldIndicators : GeometryView
    {
        WorldIconView icons;
        protected override int Order => 4;
        protected override void Awake()
        { base.Awake(); icons = gameObject.AddComponent<WorldIconView>(); }
        public void Draw(GameSession session, Camera camera, Item placing, Vector2Int cursor, int rotation, Machine selected, Vector2Int? resource = null, bool showOutputs = true, Machine hovered = null, Machine preview = null, string placementError = null, FluidSection discard = null, Vector2Int? rock = null)
        {
            Begin();
            icons.Begin();
            // In an expedition, Draw draws only mine overlays and a corner highlight on a
            // selectable rock, then closes both views and returns before any factory overlay.
            if (session.VisibleExpedition != null) { Mine(session.VisibleExpedition, camera); if (rock.HasValue && session.VisibleExpedition.Selectable(rock.Value)) Corners(rock.Value, Vector2.one); End(); icons.End(); return; }
            foreach (var m in session.Factory.Machines)
            {
                Transport(m, (float)session.Factory.Elapsed);
                // Only painted machines get a status light, except belts, tunnel ends and
                // splitters.
                if (PaintedArt.TryGet(m.Kind, out _, out _) && !(Catalog.IsBelt(m.Kind) || m.Kind == Item.Underground || m.Kind == Item.UndergroundPipe || m.Kind == Item.Splitter))
                {
                    // The light sits near the top-left of the footprint. Warning wins over
                    // working: amber, else cyan, else steel.
                    var light = (Vector2)m.Position + new Vector2(0.22f, m.Size.y - 0.2f); Disc(light, 0.12f, WorldView.Dark); Disc(light, 0.075f, PaintedArt.Warning(m) ? WorldView.Amber : PaintedArt.Working(m) ? WorldView.Cyan : WorldView.Steel);
                    // A short dark stroke inside the amber light marks the warning state.
                    if (PaintedArt.Warning(m)) Line(light + Vector2.up * 0.04f, light - Vector2.up * 0.02f, 0.025f, WorldView.Dark);
                    // The fill is the inset width times Progress/Seconds, clamped to 0..1. For a
                    // 3-wide machine at 1 of 4 seconds, the bar spans 2.6 and the fill spans 0.65.
                    if (m.Recipe != null && m.Progress > 0) { Rect(m.Position.x + 0.2f, m.Position.y + 0.1f, m.Size.x - 0.4f, 0.07f, WorldView.Dark); Rect(m.Position.x + 0.2f, m.Position.y + 0.1f, (m.Size.x - 0.4f) * Mathf.Clamp01(m.Progress / m.Recipe.Seconds), 0.07f, WorldView.Cyan); }
                }
                if (showOutputs) OutputInfo(m);
            }
            // For the fluid section picked for discard, refineries outline only the ports whose fluid
            // is buffered, while other machines outline their whole inset footprint.
            if (discard != null) foreach (var machine in discard.Machines)
            {
                var color = new Color(0.2f, 0.7f, 1f);
                if (machine.Kind == Item.Refinery)
                {
                    // false checks the input fluid, true checks the product, each at its matching
                    // Port.
                    foreach (var output in new[] { false, true })
                    {
                        var kind = output ? machine.Product : machine.Fluid;
                        if (discard.Buffers.Contains(kind)) Outline(machine.Port(output) + Vector2.one * 0.22f, Vector2.one * 0.56f, color, 0.045f);
                    }
                }
                else Outline(machine.Position + Vector2.one * 0.06f, machine.Size - Vector2.one * 0.12f, color, 0.035f);
            }
            if (selected?.Kind == Item.Miner) MiningArea(session.Factory, selected);
            // With no preview, a throwaway Machine with id -1 at the cursor stands in, so the
            // mining area shows before placement.
            if (placing == Item.Miner) MiningArea(session.Factory, preview ?? new Machine(session.Config, -1, placing, cursor, rotation));
            if (hovered != null) { Corners(hovered.Position, hovered.Size); Tunnel(hovered, session.Factory.Underground.Partner(hovered)); }
            if (selected != null) Outline(selected.Position - new Vector2(0.04f, 0.04f), selected.Size + Vector2.one * 0.08f, WorldView.Cyan, 0.045f);
            if (resource.HasValue) Outline(resource.Value, Vector2.one, WorldView.Cyan, 0.045f);
            if (placing != Item.None)
            {
                var size = session.Config.Size(placing, rotation);
                var color = placementError == null ? WorldView.Cyan : WorldView.Amber;
                Outline(cursor, size, color, 0.065f);
                // The preview is only built when the caller passed none, so the outputs and tunnel
                // link below always have a machine to read.
                preview = preview ?? session.Factory.Underground.Preview(placing, cursor, rotation);
                OutputInfo(preview);
                if (UndergroundConnections.IsEndpoint(placing))
                {
                    // The preview joins the machine list so an existing tunnel end can pair with
                    // it before it is placed.
                    Tunnel(preview, session.Factory.Underground.Partner(preview, session.Factory.Machines.Concat(new[] { preview })));
                    // lateral is the surface direction turned a quarter turn counterclockwise,
                    // giving the crossbar behind the centre.
                    Vector2 direction = UndergroundConnections.SurfaceDirection(preview), lateral = new Vector2(-direction.y, direction.x);
                    // The crossbar is gold for a conveyor tunnel and blue for a pipe tunnel,
                    // matching the colours Tunnel uses.
                    Line(preview.Center - direction * 0.25f - lateral * 0.32f, preview.Center - direction * 0.25f + lateral * 0.32f, 0.22f, placing == Item.Underground ? new Color(1f, .78f, .08f) : new Color(.2f, .7f, 1f));
                    Line(preview.Center, preview.Center + direction * 0.48f, 0.1f, color);
                }
            }
            End(); icons.End();
        }
        void Transport(Machine machine, float time)
        {
            // Only belts draw chevrons and carried items.
            if (!Catalog.IsBelt(machine.Kind)) return;
            // l is d turned clockwise, so the two strokes meet at p as a chevron pointing along
            // the belt.
            Vector2 d = machine.Facing, l = new Vector2(d.y, -d.x);
            // Three chevrons per cell are spaced a third apart and scroll at 0.65 cycles per
            // second, wrapping within ±0.4 of the cell centre. At time 1 with i = 0, the phase is
            // 0.65, giving +0.12 along d.
            foreach (var c in machine.Cells) for (int i = 0; i < 3; i++)
                { var p = (Vector2)c + Vector2.one * .5f + d * ((i / 3f + time * .65f) % 1 - .5f) * .8f; Line(p - d * .08f - l * .13f, p, .035f, WorldView.Ochre); Line(p - d * .08f + l * .13f, p, .035f, WorldView.Ochre); }
            int n = 0; foreach (var kv in machine.Output.OrderedItems)
            {
                // At most two items are shown.
                if (n == 2) break;
                // The second item is capped at half progress so it stays behind the first.
                // Progress 0..1 maps to −0.325..+0.325 along the belt from its centre.
                var progress = Mathf.Min(Mathf.Clamp01(kv.Item2 * machine.Config.Logistics.Transport.TilesPerSecond), 1 - n * .5f); var p = machine.Center + d * (progress - .5f) * .65f;
                Panel(p.x - .115f, p.y - .1f, .23f, .2f, WorldView.ItemColor(kv.Item1)); ++n;
            }
        }
        void MiningArea(Factory factory, Machine miner)
        {
            var footprint = new RectInt(miner.Position, miner.Size);
            // Tiles under the miner itself are skipped. A tile is blue when Iron holds a positive
            // amount there, and grey otherwise.
            foreach (var c in factory.MiningArea(miner).allPositionsWithin) if (!footprint.Contains(c))
                {
                    bool minable = factory.Iron.TryGetValue(c, out int amount) && amount > 0;
                    Rect(c.x + 0.025f, c.y + 0.025f, .95f, .95f, minable ? new Color(.12f, .6f, 1, .17f) : new Color(.55f, .55f, .55f, .17f));
                    Outline((Vector2)c + Vector2.one * .02f, Vector2.one * .96f, minable ? new Color(.2f, .7f, 1, .45f) : new Color(.65f, .65f, .65f, .45f), .025f);
                }
            OutputInfo(miner);
        }
        void Tunnel(Machine endpoint, Machine partner)
        {
            if (partner == null) return;
            // Dashes 0.24 long, one every 0.42, run from 0.35 out to 0.25 short of the partner. At
            // distance 3, six dashes start at 0.35 through 2.45.
            var start = endpoint.Center; var delta = partner.Center - start; float distance = delta.magnitude; Vector2 direction = delta / distance;
            Color color = endpoint.Kind == Item.Underground ? new Color(1, .78f, .08f) : new Color(.2f, .7f, 1);
            for (float d = .35f; d < distance - .25f; d += .42f) Line(start + direction * d, start + direction * Mathf.Min(d + .24f, distance - .25f), .055f, color);
        }
        void Corners(Vector2 position, Vector2 size)
        {
            var color = new Color(1, .78f, .08f); float length = .3f, thickness = .06f;
            foreach (var c in new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one })
            {
                // sign points each bracket inward from its corner, so the far corners draw toward
                // the left and down.
                Vector2 p = position + Vector2.Scale(size, c), sign = new Vector2(c.x == 0 ? 1 : -1, c.y == 0 ? 1 : -1);
                Line(p, p + new Vector2(sign.x * length, 0), thickness, color); Line(p, p + new Vector2(0, sign.y * length), thickness, color);
            }
        }
        /// <summary>
        /// The dark backing square is 1.1 times the icon size.
        /// </summary>
        void Symbol(Vector2 center, float size, Item item) { Rect(center.x - size * .55f, center.y - size * .55f, size * 1.1f, size * 1.1f, WorldView.Dark); icons.Draw(center, size, item); }
        void FluidSymbol(Vector2 center, float size, Liquid liquid)
        { Rect(center.x - size * .55f, center.y - size * .55f, size * 1.1f, size * 1.1f, WorldView.Dark); icons.Draw(center, size, Item.None, liquid); }
        void OutputInfo(Machine m)
        {
            // Refineries output fuel and extractors output oil. Refinery input is oil, while
            // generators and launch depots show their own fluid kind.
            if (m.Kind == Item.Extractor || m.Kind == Item.Refinery) Port(m, true, m.Kind == Item.Refinery ? Liquid.Fuel : Liquid.Oil);
            if (m.Kind == Item.Refinery || m.Kind == Item.Generator || m.Kind == Item.LaunchDepot) Port(m, false, m.Kind == Item.Refinery ? Liquid.Oil : m.Fluid.Kind);
            if (m.Kind == Item.Miner)
            {
                // Port(true) is moved to the tile centre and then half a tile back against Facing,
                // so the arrow starts at the edge it leaves through.
                var port = m.Port(true) + Vector2.one * .5f - (Vector2)m.Facing * .5f;
                var side = new Vector2(-m.Facing.y, m.Facing.x);
                Symbol(port + side * .42f, .6f, Item.Ore);
                Arrow(port, m.Facing, .23f, WorldView.Cyan);
            }
            else if (Catalog.IsBelt(m.Kind) || m.Kind == Item.Splitter)
            {
                // One arrow sits on the leading edge of every belt or splitter cell.
                foreach (var c in m.Cells) Arrow((Vector2)c + Vector2.one * .5f + (Vector2)m.Facing * .5f, m.Facing, .23f, WorldView.Cyan);
            }
            else if (m.HasSolidOutput)
            {
                // The recipe product comes first, a launch depot shows salvage, and
                // otherwise the first output item is used.
                var item = m.Recipe != null ? m.RecipeItem : m.Kind == Item.LaunchDepot ? Item.Salvage : m.Output.First;
                // A machine with nothing to show draws no marker, except a chest, which
                // shows its own icon.
                if (item == Item.None && m.Kind != Item.Chest) return;
                if (item == Item.None) item = Item.Chest;
                Symbol(m.Center, .7f, item); Outline(m.Center - Vector2.one * .43f, Vector2.one * .86f, WorldView.Steel, .045f);
            }
        }
        void Port(Machine m, bool output, Liquid liquid)
        {
            // The marker is half a tile behind the port cell's centre for an output and half a
            // tile ahead for an input. side is forward turned counterclockwise.
            Vector2 forward = m.Facing, outside = (Vector2)m.Port(output) + Vector2.one * .5f - forward * (output ? .5f : -.5f), side = new Vector2(-forward.y, forward.x);
            // The outline is amber for a fuel output, magenta for other outputs, and cyan for
            // inputs. Output arrows are longer and always cyan.
            Color color = output ? liquid == Liquid.Fuel ? WorldView.Amber : WorldView.Magenta : WorldView.Cyan;
            Outline(outside - Vector2.one * .17f, Vector2.one * .34f, color, .04f); Arrow(outside, forward, output ? .23f : .16f, output ? WorldView.Cyan : color);
            // Liquid.None shows both oil and fuel, one on each side.
            if (liquid == Liquid.None) { FluidSymbol(outside + side * .48f, .5f, Liquid.Oil); FluidSymbol(outside - side * .48f, .5f, Liquid.Fuel); }
            else FluidSymbol(outside + side * .48f, .55f, liquid);
        }

        void Mine(Expedition e, Camera camera)
        {
            // Only tiles inside the camera view are visited, and the map's Boundary margin on each
            // edge is excluded.
            Vector3 min = camera.ViewportToWorldPoint(Vector3.zero), max = camera.ViewportToWorldPoint(Vector3.one);
            for (int x = Mathf.Max(e.Config.World.Map.Boundary, Mathf.FloorToInt(min.x)); x < Mathf.Min(e.Width - e.Config.World.Map.Boundary, Mathf.CeilToInt(max.x)); x++) for (int y = Mathf.Max(e.Config.World.Map.Boundary, Mathf.FloorToInt(min.y)); y < Mathf.Min(e.Height - e.Config.World.Map.Boundary, Mathf.CeilToInt(max.y)); y++)
            {
                if (!e.Seen[x, y] || e.Tiles[x, y] == Terrain.Empty) continue;
                var origin = new Vector2(x, y); var center = origin + Vector2.one * .5f;
                if (e.Tiles[x, y] == Terrain.IronFind || e.Tiles[x, y] == Terrain.OilFind)
                {
                    // Oil discoveries pass 8 as Disc's last argument and iron discoveries pass 4.
                    var color = e.Tiles[x, y] == Terrain.OilFind ? WorldView.Magenta : WorldView.Cyan; Outline(origin + Vector2.one * .27f, Vector2.one * .46f, color, .05f); Disc(center, .12f, color, e.Tiles[x, y] == Terrain.OilFind ? 8 : 4);
                }
                // damage is the fraction of durability lost. One crack shows above zero, and a
                // third stroke appears past half, so 30 of 100 left gives 0.7 and all three
                // strokes.
                float damage = 1 - e.Durability[x, y] / e.InitialDurability(center); if (damage > 0) { Line(origin + new Vector2(.15f, .85f), center, .04f, WorldView.Dark); Line(center, origin + new Vector2(.82f, .22f), .04f, WorldView.Dark); if (damage > .5f) Line(center, origin + new Vector2(.2f, .13f), .05f, WorldView.Dark); }
            }
            // t goes from 0 to 1 as HitFlash runs down from 0.15, pushing seven amber rays
            // outward. Adding Hits rotates the ray fan on each hit.
            if (e.HitFlash > 0) { var impact = (Vector2)e.LastHit + Vector2.one * .5f; float t = 1 - e.HitFlash / .15f; for (int i = 0; i < 7; i++) { float angle = i * 2.399f + e.Hits; var d = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)); Line(impact + d * (.12f + t * .35f), impact + d * (.24f + t * .4f), .035f, WorldView.Amber); } }
            // Carried items get a tether from the expedition position. Item colour follows the
            // kind of node the item came from.
            foreach (var item in e.Items) { if (item.Carried) Line(e.Position, item.Position, .025f, new Color(.22f, .85f, .88f, .55f)); var color = item.Kind == Terrain.Salvage ? WorldView.Ochre : item.Kind == Terrain.OilFind ? WorldView.Magenta : WorldView.Cyan; Outline(item.Position - Vector2.one * .18f, Vector2.one * .36f, color, .045f); }
        }

    }
}
