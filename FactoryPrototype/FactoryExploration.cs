/*
 * Keeps a per-tile visibility map in 32×32 chunks, where a tile stays open through a permanent
 * reveal bit or a count of buildings covering it. Reveal and AddBuilding show tiles at once, while
 * RemoveBuilding only lowers counts and queues tiles that lost all support. Advance then works
 * through that queue and a time-ordered set of fade timers. It hides unsupported tiles one ring at
 * a time, from the visible edge inward, with at most 64 checks per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FactoryPrototype {
public sealed class FactoryExploration {
	/// <summary>
	/// ChunkSize must stay 32: rows are stored as 32-bit masks and coordinates are split with
	/// &gt;&gt; 5 and &amp; 31.
	/// </summary>
	public const int ChunkSize = 32, ChecksPerFrame = 64;
	private sealed class Chunk {
		/// <summary>
		/// One uint per row, with bit x set for column x; Permanent marks tiles opened by Reveal,
		/// which never fade.
		/// </summary>
		public readonly uint[] Visible = new uint[ChunkSize], Permanent = new uint[ChunkSize];
		/// <summary>
		/// Per-tile count of covering buildings, indexed by Index; Support and Permanent together
		/// decide whether a visible tile may fade.
		/// </summary>
		public readonly int[] Support = new int[1024];
		/// <summary>
		/// Number of set Visible bits, so IntersectsVisible can skip chunks with nothing shown.
		/// </summary>
		public int VisibleCount;
	}
	private readonly Dictionary<Vector2Int, Chunk> chunks = new();
	/// <summary>
	/// pending holds tiles awaiting a boundary check; queued mirrors it so a tile is enqueued at
	/// most once until it is dequeued.
	/// </summary>
	private readonly Queue<Vector2Int> pending = new();
	private readonly HashSet<Vector2Int> queued = new();
	/// <summary>
	/// Fade timers are bucketed by due time, and First() yields the earliest bucket; a cancelled
	/// entry is never removed here, only ignored when due no longer holds the same time.
	/// </summary>
	private readonly SortedDictionary<double, Queue<Vector2Int>> timers = new();
	private readonly Dictionary<Vector2Int, double> due = new();
	private double elapsed;
	private static readonly Vector2Int[] Neighbors = { Vector2Int.up, Vector2Int.right, Vector2Int.down, Vector2Int.left };
	public int Revision { get; private set; }
	public event Action<Vector2Int, bool> VisibilityChanged;
	public int ChunkCount => chunks.Count;
	public int LastChecks { get; private set; }
	/// <summary>
	/// The arithmetic shift floors negatives, so cell -1 lands in chunk -1, and &amp; 31 gives it
	/// local column 31.
	/// </summary>
	private static int ChunkCoordinate(int cell) => cell >> 5;
	private static Vector2Int Key(Vector2Int cell) => new(ChunkCoordinate(cell.x), ChunkCoordinate(cell.y));
	private static int Index(Vector2Int cell) => (cell.y & 31) * ChunkSize + (cell.x & 31);
	public bool Contains(Vector2Int cell) => chunks.TryGetValue(Key(cell), out var chunk) && (chunk.Visible[cell.y & 31] & (1u << (cell.x & 31))) != 0;
	/// <summary>
	/// An empty rectangle has no positions and so counts as contained.
	/// </summary>
	public bool Contains(RectInt bounds) { foreach (var c in bounds.allPositionsWithin) if (!Contains(c)) return false; return true; }
	public bool IntersectsVisible(RectInt bounds) {
		if (bounds.width <= 0 || bounds.height <= 0) return false;
		for (var cy = ChunkCoordinate(bounds.yMin); cy <= ChunkCoordinate(bounds.yMax - 1); cy++)
			for (var cx = ChunkCoordinate(bounds.xMin); cx <= ChunkCoordinate(bounds.xMax - 1); cx++)
				if (chunks.TryGetValue(new Vector2Int(cx, cy), out var chunk) && chunk.VisibleCount != 0) {
					var localMinimum = Mathf.Max(0, bounds.xMin - cx * ChunkSize);
					var localMaximum = Mathf.Min(ChunkSize, bounds.xMax - cx * ChunkSize);
					// Keeps only this chunk's columns inside the bounds: xMin 40 and xMax 45 in
					// chunk 1 give bits 8 through 12, and a localMaximum of 32 shifts by zero and
					// keeps every bit up to the top.
					var mask = (~0u << localMinimum) & (~0u >> (ChunkSize - localMaximum));
					for (var y = Mathf.Max(0, bounds.yMin - cy * ChunkSize); y < Mathf.Min(ChunkSize, bounds.yMax - cy * ChunkSize); y++)
						if ((chunk.Visible[y] & mask) != 0) return true;
				}
		return false;
	}
	/// <summary>
	/// Yields every tile within radius of the nearest footprint tile; for a 2×2 footprint with
	/// radius 1, the diagonal corners (dx=dy=1, 2 &gt; 1) drop out, and radius 0 yields only the
	/// footprint.
	/// </summary>
	private static IEnumerable<Vector2Int> Area(RectInt footprint, int radius) {
		for (var y = footprint.yMin - radius; y < footprint.yMax + radius; y++)
			for (var x = footprint.xMin - radius; x < footprint.xMax + radius; x++) {
				var dx = Mathf.Max(new[] { footprint.xMin - x, x - footprint.xMax + 1, 0 });
				var dy = Mathf.Max(new[] { footprint.yMin - y, y - footprint.yMax + 1, 0 });
				if (dx * dx + dy * dy <= radius * radius) yield return new Vector2Int(x, y);
			}
	}
	/// <summary>
	/// Creates missing chunks, so even RemoveBuilding over unexplored ground allocates them.
	/// </summary>
	private Chunk Get(Vector2Int cell) { var key = Key(cell); if (!chunks.TryGetValue(key, out var chunk)) chunks.Add(key, chunk = new Chunk()); return chunk; }
	/// <summary>
	/// Revision and the event change only when the bit actually turns on.
	/// </summary>
	private void Show(Chunk chunk, Vector2Int cell) { var bit = 1u << (cell.x & 31); var row = cell.y & 31; if ((chunk.Visible[row] & bit) != 0) return; chunk.Visible[row] |= bit; chunk.VisibleCount++; Revision++; VisibilityChanged?.Invoke(cell, true); }
	public void Reveal(RectInt footprint, int radius) => Add(footprint, radius, 0);
	public void AddBuilding(RectInt footprint, int radius) => Add(footprint, radius, 1);
	public void RemoveBuilding(RectInt footprint, int radius) {
		foreach (var cell in Area(footprint, radius)) {
			// Support never drops below zero, so extra removals leave the count at zero.
			var chunk = Get(cell); var i = Index(cell); if (chunk.Support[i] > 0) chunk.Support[i]--;
			// Only tiles that lost all support are queued; Advance checks later whether they sit
			// on the edge.
			if (!Supported(chunk, cell)) Queue(cell);
		}
	}
	/// <summary>
	/// Removing the due entry cancels any pending fade for the tile, and its stale timer is skipped
	/// when it fires.
	/// </summary>
	private void Add(RectInt footprint, int radius, int supportDelta) { foreach (var cell in Area(footprint, radius)) { var chunk = Get(cell); if (supportDelta == 0) chunk.Permanent[cell.y & 31] |= 1u << (cell.x & 31); else chunk.Support[Index(cell)]++; due.Remove(cell); Show(chunk, cell); } }
	private static bool Supported(Chunk chunk, Vector2Int cell) => chunk.Support[Index(cell)] > 0 || (chunk.Permanent[cell.y & 31] & (1u << (cell.x & 31))) != 0;
	private bool Unsupported(Vector2Int cell) => chunks.TryGetValue(Key(cell), out var chunk) && Contains(cell) && !Supported(chunk, cell);
	/// <summary>
	/// A tile counts as boundary when any of its four neighbours is hidden, so interior tiles wait
	/// until the fade reaches them.
	/// </summary>
	private bool Boundary(Vector2Int cell) { foreach (var n in Neighbors) if (!Contains(cell + n)) return true; return false; }
	private void Queue(Vector2Int cell) { if (queued.Add(cell)) pending.Enqueue(cell); }
	/// <summary>
	/// Expired timers are handled before pending checks, and every dequeued item counts toward the
	/// cap whether or not it acts; unfinished work carries over to the next call.
	/// </summary>
	public void Advance(float seconds, float secondsPerTile) {
		elapsed += Math.Max(0f, seconds); LastChecks = 0;
		while (LastChecks < ChecksPerFrame) {
			if (timers.Count > 0 && timers.First().Key <= elapsed) {
				var item = timers.First(); var cell = item.Value.Dequeue(); if (item.Value.Count == 0) timers.Remove(item.Key); LastChecks++;
				// Skips stale timers for tiles that were resupported or rescheduled for another
				// time.
				if (!due.TryGetValue(cell, out var time) || time != item.Key) continue;
				due.Remove(cell);
				// Both conditions are checked again, because support or neighbours may have
				// changed since the timer was scheduled.
				if (Unsupported(cell) && Boundary(cell)) {
					var chunk = chunks[Key(cell)]; chunk.Visible[cell.y & 31] &= ~(1u << (cell.x & 31)); chunk.VisibleCount--; Revision++; VisibilityChanged?.Invoke(cell, false);
					// Hiding a tile can turn its neighbours into boundary tiles, which spreads the
					// fade inward by one tile per secondsPerTile.
					foreach (var n in Neighbors) Queue(cell + n);
				}
			} else if (pending.Count > 0) {
				var cell = pending.Dequeue(); queued.Remove(cell); LastChecks++;
				// A tile that already has a timer is not scheduled twice; tiles that fail the test
				// are dropped and come back only if queued again.
				if (!due.ContainsKey(cell) && Unsupported(cell) && Boundary(cell)) {
					// With elapsed 10 and secondsPerTile 0.5 the tile is due at 10.5, and tiles
					// scheduled in the same step share one bucket.
					var time = elapsed + secondsPerTile; due.Add(cell, time);
					if (!timers.TryGetValue(time, out var bucket)) timers.Add(time, bucket = new Queue<Vector2Int>());
					bucket.Enqueue(cell);
				}
			} else break;
		}
	}
}
}
