/*
 * Small value types for positions and amounts: tile and chunk coordinates with value equality, a
 * double-precision vector, and an item count. GridPos finds its chunk through
 * SimConstants.FloorDiv, and ChunkPos maps back to the chunk's lowest corner tile. Both compare by
 * X and Y and hash the pair, so they serve as dictionary keys, as in the forklift path search.
 */
using System;

namespace CircuitTycoon.Sim
{
    /// <summary>A tile coordinate; North is +Y.</summary>
    public readonly struct GridPos : IEquatable<GridPos>
    {
        public readonly int X;
        public readonly int Y;

        public GridPos(int x, int y) { X = x; Y = y; }

        /// <summary>The 12×12 plot this tile lies in.</summary>
        public ChunkPos Chunk => new ChunkPos(SimConstants.FloorDiv(X, SimConstants.ChunkSize), SimConstants.FloorDiv(Y, SimConstants.ChunkSize));

        /// <summary>
        /// Adding an offset steps to a neighbouring tile, as the path search does with direction
        /// offsets.
        /// </summary>
        public static GridPos operator +(GridPos a, GridPos b) => new GridPos(a.X + b.X, a.Y + b.Y);
        public static GridPos operator -(GridPos a, GridPos b) => new GridPos(a.X - b.X, a.Y - b.Y);
        /// <summary>
        /// Compares field by field; both Equals overloads delegate here, so all equality checks
        /// agree.
        /// </summary>
        public static bool operator ==(GridPos a, GridPos b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(GridPos a, GridPos b) => !(a == b);

        public bool Equals(GridPos other) => this == other;
        public override bool Equals(object obj) => obj is GridPos p && this == p;
        /// <summary>
        /// Hashes the same pair that == compares, so equal positions always hash alike.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X}, {Y})";
    }

    /// <summary>A plot coordinate: one chunk of ChunkSize × ChunkSize tiles.</summary>
    public readonly struct ChunkPos : IEquatable<ChunkPos>
    {
        /// <summary>
        /// Chunk indices, not tiles. Example: with 12-tile chunks, chunk (-1,1) has MinTile
        /// (-12,12).
        /// </summary>
        public readonly int X;
        public readonly int Y;

        public ChunkPos(int x, int y) { X = x; Y = y; }

        /// <summary>The chunk's lowest-X, lowest-Y tile.</summary>
        public GridPos MinTile => new GridPos(X * SimConstants.ChunkSize, Y * SimConstants.ChunkSize);

        public static bool operator ==(ChunkPos a, ChunkPos b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(ChunkPos a, ChunkPos b) => !(a == b);

        public bool Equals(ChunkPos other) => this == other;
        public override bool Equals(object obj) => obj is ChunkPos p && this == p;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X}, {Y})";
    }

    /// <summary>A point in tile space, for the land outline.</summary>
    public readonly struct Vec2
    {
        public readonly double X;
        public readonly double Y;

        public Vec2(double x, double y) { X = x; Y = y; }

        /// <summary>
        /// Euclidean length; (3,4) gives 5.
        /// </summary>
        public double Length => Math.Sqrt(X * X + Y * Y);

        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.X + b.X, a.Y + b.Y);
        public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.X - b.X, a.Y - b.Y);
        /// <summary>
        /// Scales both components by k; unlike the grid types, Vec2 has no equality operators.
        /// </summary>
        public static Vec2 operator *(Vec2 a, double k) => new Vec2(a.X * k, a.Y * k);

        public override string ToString() => $"({X}, {Y})";
    }

    /// <summary>A count of one item.</summary>
    public readonly struct ItemAmount
    {
        public readonly string Item;
        /// <summary>
        /// Nothing checks the count's sign or size.
        /// </summary>
        public readonly int Count;

        public ItemAmount(string item, int count) { Item = item; Count = count; }

        public override string ToString() => $"{Count} x {Item}";
    }
}
