/*
 * Groups connected pipes, tanks and underground pipes into fluid networks and moves liquid between
 * them and the machines at their ports. Rebuild maps every occupied cell to its machine,
 * flood-fills conduits that meet on open sides and records each member's network. It then spreads
 * the pooled fluid across each network, and it must run after the layout changes, since Tick and
 * the port lookups read that membership. Each Tick first pushes output straight into aligned
 * machines, then, per network, pulls from producers, shares among consumers and spreads the
 * remainder by capacity.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace FactoryPrototype {
/// <summary>
/// Collects every buffer tied to one network, including those of attached machines, so they can be
/// drained together.
/// </summary>
public sealed class FluidSection {
	public readonly HashSet<Machine> Machines = new();
	public readonly HashSet<FluidBuffer> Buffers = new();
	public bool HasContents => Buffers.Any(b => b.Amount > 0.0001f);
	/// <summary>
	/// Returns the total removed, summed before the buffers are emptied.
	/// </summary>
	public float Empty() { var discarded = Buffers.Sum(b => b.Amount); foreach (var b in Buffers) b.Empty(); return discarded; }
}
public sealed partial class FluidSystem {
	private static readonly Vector2Int[] Directions = { Vector2Int.up, Vector2Int.right, Vector2Int.down, Vector2Int.left };
	private readonly Factory factory;
	public int Revision { get; private set; }
	private readonly List<List<Machine>> networks = new();
	private readonly Dictionary<Machine, List<Machine>> membership = new();
	public FluidSystem(Factory factory) => this.factory = factory;
	public static bool HasInput(Machine m) => m.Kind is Item.Generator or Item.Refinery or Item.LaunchDepot;
	public static bool HasOutput(Machine m) => m.Kind is Item.Extractor or Item.Refinery;
	/// <summary>
	/// Pipes open on every side, underground pipes only toward their surface direction, and tanks
	/// only at the middle cell of each face; a 3×3 tank at (0,0) connects rightward only from
	/// (2,1), and non-conduits never open.
	/// </summary>
	public static bool OpenSide(Machine segment, Vector2Int cell, Vector2Int direction) {
		if (!Catalog.IsConduit(segment.Kind)) return false;
		if (segment.Kind == Item.UndergroundPipe) return direction == UndergroundConnections.SurfaceDirection(segment);
		if (segment.Kind != Item.Tank) return true;
		var port = segment.Position + new Vector2Int(direction.x > 0 ? segment.Size.x - 1 : direction.x < 0 ? 0 : (segment.Size.x - 1) / 2, direction.y > 0 ? segment.Size.y - 1 : direction.y < 0 ? 0 : (segment.Size.y - 1) / 2);
		return cell == port;
	}
	/// <summary>
	/// Both machines must open toward each other across the shared edge.
	/// </summary>
	public static bool SurfaceConnection(Machine a, Machine b, Vector2Int cell, Vector2Int direction) => OpenSide(a, cell, direction) && OpenSide(b, cell + direction, -direction);
	/// <summary>
	/// Dictionary.Add throws if two machines claim the same cell.
	/// </summary>
	private static Dictionary<Vector2Int, Machine> Cells(IEnumerable<Machine> machines) { var result = new Dictionary<Vector2Int, Machine>(); foreach (var m in machines) foreach (var c in m.Cells) result.Add(c, m); return result; }
	private IEnumerable<Machine> Neighbors(Machine m, IList<Machine> nodes, Dictionary<Vector2Int, Machine> cells) {
		var seen = new HashSet<Machine>();
		foreach (var cell in m.Cells) foreach (var d in Directions) if (cells.TryGetValue(cell + d, out var n) && n != m && SurfaceConnection(m, n, cell, d) && seen.Add(n)) yield return n;
		// An underground pipe also links to its partner, which need not touch it.
		if (m.Kind == Item.UndergroundPipe) { var p = factory.Underground.Partner(m, nodes); if (p != null && seen.Add(p)) yield return p; }
	}
	private IEnumerable<List<Machine>> Groups(IList<Machine> nodes, Dictionary<Vector2Int, Machine> cells) {
		var visited = new HashSet<Machine>();
		// Only conduits start groups, and Neighbors reaches only conduits because OpenSide rejects
		// everything else, so each group is one connected component of conduits.
		foreach (var start in nodes.Where(m => Catalog.IsConduit(m.Kind))) if (visited.Add(start)) {
			var group = new List<Machine>(); var queue = new Queue<Machine>(); queue.Enqueue(start);
			while (queue.Count > 0) { var m = queue.Dequeue(); group.Add(m); foreach (var n in Neighbors(m, nodes, cells)) if (visited.Add(n)) queue.Enqueue(n); }
			yield return group;
		}
	}
	/// <summary>
	/// An output port needs the segment open along -Facing and an input port along +Facing;
	/// otherwise the result is null.
	/// </summary>
	private static Machine PortSegment(Machine machine, bool output, Dictionary<Vector2Int, Machine> cells) => cells.TryGetValue(machine.Port(output), out var p) && OpenSide(p, machine.Port(output), machine.Facing * (output ? -1 : 1)) ? p : null;
	/// <summary>
	/// Judges a layout change without making it: existing leaves and candidate arrives (either may
	/// be null). Refuses when a conduit group would then hold oil and processed fuel together,
	/// counting its own buffers and those at the ports attached to it. A candidate with existing's
	/// Id holds existing's contents.
	/// </summary>
	public bool CanChange(Machine existing, Machine candidate) {
		var nodes = factory.Machines.Where(m => m != existing).ToList(); if (candidate != null) nodes.Add(candidate);
		var cells = Cells(nodes);
		Machine Holder(Machine m) => existing != null && m == candidate && candidate.Id == existing.Id ? existing : m;
		foreach (var group in Groups(nodes, cells)) {
			var buffers = group.Select(m => Holder(m).Fluid).ToList();
			foreach (var m in nodes) { if (HasInput(m) && group.Contains(PortSegment(m, false, cells))) buffers.Add(Holder(m).Fluid); if (HasOutput(m) && group.Contains(PortSegment(m, true, cells))) buffers.Add(m.Kind == Item.Refinery ? Holder(m).Product : Holder(m).Fluid); }
			if (buffers.Any(b => b.Amount > 0.0001f && b.Kind == Liquid.Oil) && buffers.Any(b => b.Amount > 0.0001f && b.Kind == Liquid.Fuel)) return false;
		}
		return true;
	}
	public bool CanConnect(Machine candidate) => CanChange(null, candidate);
	public bool CanRotate(Machine rotating, Machine candidate) => CanChange(rotating, candidate);
	public void Rebuild() {
		// Revision rises on every rebuild, so callers can tell that the network lists were
		// replaced.
		Revision++; networks.Clear(); membership.Clear();
		var cells = Cells(factory.Machines);
		foreach (var group in Groups(factory.Machines, cells)) { networks.Add(group); foreach (var m in group) membership[m] = group; Equalize(group); }
	}
	/// <summary>
	/// Returns the live list shared with membership, or a fresh empty list for a machine in no
	/// network.
	/// </summary>
	public List<Machine> Network(Machine m) => membership.TryGetValue(m, out var g) ? g : new List<Machine>();
	public FluidSection DiscardSection(Machine pipe) {
		var section = new FluidSection(); var group = Network(pipe); foreach (var m in group) { section.Machines.Add(m); section.Buffers.Add(m.Fluid); }
		// Input machines add their Fluid buffer, and output machines add Product for a refinery
		// and Fluid otherwise; matching is by list reference, so a pipe outside every network
		// matches no machine.
		foreach (var m in factory.Machines) { if (HasInput(m) && AtPort(m, false) == group) { section.Machines.Add(m); section.Buffers.Add(m.Fluid); } if (HasOutput(m) && AtPort(m, true) == group) { section.Machines.Add(m); section.Buffers.Add(m.Kind == Item.Refinery ? m.Product : m.Fluid); } }
		return section;
	}
	public float EmptyNetwork(Machine pipe) => DiscardSection(pipe).Empty();
	/// <summary>
	/// Spreads the total in proportion to capacity, under the liquid of the first member holding
	/// more than 0.0001; capacities 10 and 30 holding 8 and 0 end with 2 and 6.
	/// </summary>
	private static void Equalize(List<Machine> group) { var amount = group.Sum(m => m.Fluid.Amount); var cap = group.Sum(m => m.Fluid.Capacity); var liquid = group.FirstOrDefault(m => m.Fluid.Amount > 0.0001f)?.Fluid.Kind ?? Liquid.None; foreach (var m in group) { m.Fluid.Empty(); m.Fluid.Add(liquid, amount * m.Fluid.Capacity / cap); } }
	/// <summary>
	/// Returns the network of the open conduit at the port, or null when none sits there.
	/// </summary>
	private List<Machine> AtPort(Machine m, bool output) { var p = factory.At(m.Port(output)); return p != null && OpenSide(p, m.Port(output), m.Facing * (output ? -1 : 1)) && membership.TryGetValue(p, out var net) ? net : null; }
	/// <summary>
	/// The target must take input and face the same way, and its input port must equal the source's
	/// output port stepped back by one Facing.
	/// </summary>
	public static bool DirectConnection(Machine source, Machine target) => HasInput(target) && target.Facing == source.Facing && target.Port(false) == source.Port(true) - source.Facing;
	private void TransferDirect() {
		foreach (var machine in factory.Machines.Where(HasOutput)) {
			var target = factory.At(machine.Port(true)); if (target == null || !DirectConnection(machine, target)) continue;
			var buffer = machine.Kind == Item.Refinery ? machine.Product : machine.Fluid;
			// Refineries accept only oil, and the source gives up exactly the amount that Add
			// reports.
			if (target.Kind != Item.Refinery || buffer.Kind == Liquid.Oil) buffer.Take(target.Fluid.Add(buffer.Kind, buffer.Amount));
		}
	}
	public void Tick(float dt) {
		// Direct transfers run before network flow, so aligned machines are fed first.
		TransferDirect();
		foreach (var group in networks) {
			var amount = group.Sum(m => m.Fluid.Amount); var cap = group.Sum(m => m.Fluid.Capacity);
			var liquid = group.FirstOrDefault(m => m.Fluid.Amount > 0.0001f)?.Fluid.Kind ?? Liquid.None;
			// A producer fills the network only with its current liquid, or with any liquid while
			// it is empty, and only up to total capacity; the first producer to fill an empty
			// network sets its liquid.
			foreach (var m in factory.Machines.Where(HasOutput)) if (AtPort(m, true) == group) { var b = m.Kind == Item.Refinery ? m.Product : m.Fluid; if (b.Amount <= 0) continue; if (liquid != Liquid.None && liquid != b.Kind) continue; if (amount >= cap) continue; liquid = b.Kind; amount += b.Take(cap - amount); }
			// Skips receivers when the network holds nothing, when a refinery would get something
			// other than oil, or when the buffer already holds another liquid.
			var receivers = new List<(FluidBuffer b,float room)>(); foreach (var m in factory.Machines.Where(HasInput)) if (AtPort(m, false) == group) { var b = m.Fluid; if (liquid == Liquid.None || (m.Kind == Item.Refinery && liquid != Liquid.Oil) || (b.Amount > .0001f && b.Kind != liquid)) continue; receivers.Add((b, b.Capacity - b.Amount)); }
			// Receivers share in proportion to free room: 6 units with rooms 4 and 8 give a share
			// of 0.5, so 2 and 4, and the share is capped at 1 when supply exceeds demand.
			var demand = receivers.Sum(r => r.room); var share = demand > 0 ? Mathf.Min(1, amount / demand) : 0;
			foreach (var r in receivers) amount -= r.b.Add(liquid, r.room * share);
			// What is left is spread back across the segments by capacity, as in Equalize, with
			// the amount clamped at zero.
			foreach (var m in group) { m.Fluid.Empty(); m.Fluid.Add(liquid, Mathf.Max(0, amount) * m.Fluid.Capacity / cap); }
		}
	}
}
}
