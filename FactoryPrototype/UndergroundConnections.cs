/*
 * Pairs underground belt and pipe endpoints by searching along an endpoint's facing axis for the
 * nearest endpoint of the same kind and rotation within the configured gap. A preview gets the
 * opposite role to the nearest endpoint behind it. Partner accepts a match only when the two
 * endpoints have opposite roles and each is the other's nearest match.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FactoryPrototype
{
    /// Underground-pair endpoint roles, lookup, and preview.
    public sealed class UndergroundConnections
    {
        readonly Factory factory;

        public UndergroundConnections(Factory factory) => this.factory = factory;

        public static bool IsEndpoint(Item kind) =>
            kind == Item.Underground || kind == Item.UndergroundPipe;

        /// <summary>
        /// Checks offsets from 1 to MaxGap + 1 cells along the facing times direction and returns
        /// the first match found. With a MaxGap of 4, up to 5 cells are checked.
        /// </summary>
        Machine Nearest(Machine end, int direction, IEnumerable<Machine> machines)
        {
            var matches = machines
                .Where(m => m != end && m.Kind == end.Kind && m.Rotation == end.Rotation)
                .ToList();
            for (var gap = 1; gap <= factory.Config.Logistics.Underground.MaxGap + 1; gap++) {
                var position = end.Position + end.Facing * (direction * gap);
                if (matches.FirstOrDefault(m => m.Position == position) is { } match)
                    return match;
            }
            return null;
        }

        /// A detached machine used for placement; an endpoint becomes an exit when
        /// the nearest matching endpoint behind it is an entrance, unless overridden.
        public Machine Preview(Item kind, Vector2Int position, int rotation,
                               bool? roleOverride = null)
        {
            // An id of -1 marks the preview as detached from the placed machines.
            var preview = new Machine(factory.Config, -1, kind, position, rotation);
            if (IsEndpoint(kind))
                preview.UndergroundExit =
                    roleOverride ?? Nearest(preview, -1, factory.Machines) is { } behind &&
                    !behind.UndergroundExit;
            return preview;
        }

        /// Unambiguous opposite endpoint of the placed machines.
        public Machine Partner(Machine end, IEnumerable<Machine> machines = null)
        {
            if (end == null || !IsEndpoint(end.Kind)) return null;
            machines ??= factory.Machines;
            // An entrance searches forward and an exit searches backward.
            var direction = end.UndergroundExit ? -1 : 1;
            if (Nearest(end, direction, machines) is not { } partner ||
                partner.UndergroundExit == end.UndergroundExit ||
                Nearest(partner, -direction, machines) != end) return null;
            return partner;
        }

        /// <summary>
        /// An exit surfaces in front of itself and an entrance surfaces behind itself.
        /// </summary>
        public static Vector2Int SurfaceDirection(Machine end) =>
            end.Facing * (end.UndergroundExit ? 1 : -1);
    }
}
