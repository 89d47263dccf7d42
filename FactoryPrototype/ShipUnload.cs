/*
 * Tries points at the unload distance from the ship along each of the four axes. It accepts the
 * first one that lies inside the spawn clearing, after the clearing is clipped to the map minus
 * its boundary margin. That point must also be within pickup reach of some spot where the player's
 * body center can stand.
 */
using UnityEngine;

namespace FactoryPrototype
{
    /// Pure helper for finding an unload position beside the ship inside the spawn clearing.
    public static class ShipUnload
    {
        public static bool TryPosition(
            ExpeditionWorldSettings world, ExpeditionPlayerSettings player, out Vector2 position)
        {
            position = default;
            // A position is offered only when the unload distance exceeds deposit reach; otherwise
            // nothing is returned.
            if (player.ShipInteraction.UnloadDistance <= player.ShipInteraction.DepositReach)
                return false;
            // The max edges are exclusive, so the center bounds are inset by the body radius, and
            // the tiny epsilon keeps the center maximum strictly below the edge.
            float
                minX = Mathf.Max(world.Spawn.Clearing.Origin.X, world.Map.Boundary),
                minY = Mathf.Max(world.Spawn.Clearing.Origin.Y, world.Map.Boundary),
                maxX = Mathf.Min(world.Spawn.Clearing.Origin.X + world.Spawn.Clearing.Size.Width,
                                 world.Map.Width - world.Map.Boundary),
                maxY = Mathf.Min(world.Spawn.Clearing.Origin.Y + world.Spawn.Clearing.Size.Height,
                                 world.Map.Height - world.Map.Boundary),
                minCenterX = minX + player.Flight.BodyRadius,
                maxCenterX = maxX - player.Flight.BodyRadius - 0.0001f,
                minCenterY = minY + player.Flight.BodyRadius,
                maxCenterY = maxY - player.Flight.BodyRadius - 0.0001f;
            // A clearing narrower than the body's diameter leaves no valid center, so nothing is
            // returned.
            if (minCenterX > maxCenterX || minCenterY > maxCenterY)
                return false;
            var ship = new Vector2(world.Spawn.Ship.X, world.Spawn.Ship.Y);
            // Order is fixed as right, left, up, down, and the first candidate that passes both
            // checks wins.
            foreach (var direction in new[] { Vector2.right, Vector2.left, Vector2.up, Vector2.down }) {
                var candidate = ship + direction * player.ShipInteraction.UnloadDistance;
                if (candidate.x < minX || candidate.x >= maxX ||
                    candidate.y < minY || candidate.y >= maxY)
                    continue;
                var inside = new Vector2(
                    Mathf.Clamp(candidate.x, minCenterX, maxCenterX),
                    Mathf.Clamp(candidate.y, minCenterY, maxCenterY));
                // A candidate near the area's edge is kept only if the closest allowed body center
                // is within pickup reach. For example, with a radius of 0.5, a candidate at minX +
                // 0.1 clamps to minX + 0.5, a distance of 0.4.
                if (Vector2.Distance(candidate, inside) >= player.Pickup.Reach)
                    continue;
                position = candidate;
                return true;
            }
            return false;
        }
    }
}
