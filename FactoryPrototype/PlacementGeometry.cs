/*
 * Converts a footprint's center point into its bottom-left grid cell, rounding to the nearest
 * cell.
 */
using UnityEngine;

namespace FactoryPrototype
{
    public static class PlacementGeometry
    {
        public static Vector2Int Origin(Vector2 center, Vector2Int rotatedSize) =>
            Vector2Int.FloorToInt(center - (Vector2)rotatedSize / 2 + Vector2.one * 0.5f);
    }
}
