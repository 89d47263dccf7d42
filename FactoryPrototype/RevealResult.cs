/*
 * Describes one revealed deposit, either oil wells or ore tiles, and finds a tile where it can
 * still be worked.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FactoryPrototype {
public sealed class RevealResult {
	public readonly int Id; public readonly bool Oil; public readonly Vector2Int Location; public readonly RectInt Bounds;
	public readonly IReadOnlyList<OilWell> Wells; public readonly IReadOnlyList<Vector2Int> OreCells;
	public RevealResult(int id, bool oil, Vector2Int location, RectInt bounds, List<OilWell> wells, List<Vector2Int> ore) { Id = id; Oil = oil; Location = location; Bounds = bounds; Wells = wells.AsReadOnly(); OreCells = ore.AsReadOnly(); }
	/// <summary>
	/// Centre of the location tile.
	/// </summary>
	public Vector2 Anchor => (Vector2)Location + Vector2.one * .5f;
	public Vector2Int? ResourceLocation(Factory factory) {
		// Picks the first unoccupied well tile, lowest y first and then lowest x; if every tile is
		// built on, falls back to the first well's position.
		if (Oil) { foreach (var well in Wells) foreach (var cell in well.Cells.OrderBy(p => p.y).ThenBy(p => p.x)) if (factory.At(cell) == null) return cell; return Wells.Count > 0 ? Wells[0].Position : null; }
		// For ore, returns the first listed cell with iron left, or null when every cell is
		// exhausted or absent.
		foreach (var cell in OreCells) if (factory.Iron.TryGetValue(cell, out var amount) && amount > 0) return cell;
		return null;
	}
}
}
