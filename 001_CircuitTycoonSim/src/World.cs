/*
 * Maps each occupied tile to the entity standing on it, so a multi-tile building answers At for
 * every tile of its footprint. Occupy and Vacate keep this map in step as entities are placed and
 * removed.
 */
using System;
using System.Collections.Generic;
using CircuitTycoon.Sim.Logistics;

namespace CircuitTycoon.Sim
{
    /// <summary>The occupancy grid.</summary>
    public sealed class World
    {
        /// <summary>The entity that owns this tile, if any.</summary>
        public Entity At(GridPos p) => _tiles.TryGetValue(p, out var e) ? e : null;

        /// <summary>
        /// Returns null both for an empty tile and for an entity of another type.
        /// </summary>
        public T At<T>(GridPos p) where T : Entity => At(p) as T;

        public bool IsFree(GridPos p) => !_tiles.ContainsKey(p);

        internal void Occupy(Entity e)
        {
            foreach (var tile in e.Tiles())
            {
                // Tiles earlier in the footprint stay claimed when this throws, so check IsFree
                // first.
                if (_tiles.ContainsKey(tile))
                    throw new InvalidOperationException(
                        $"Tile {tile} is already occupied.");
                _tiles[tile] = e;
            }
        }

        internal void Vacate(Entity e)
        {
            // Only tiles still mapped to e are cleared, leaving any other entity's tile untouched.
            foreach (var tile in e.Tiles())
                if (_tiles.TryGetValue(tile, out var at) && at == e)
                    _tiles.Remove(tile);
        }

        readonly Dictionary<GridPos, Entity> _tiles = new();
    }
}
