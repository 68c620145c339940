/*
 * Holds one dungeon floor as a W×H grid of Tile values, either generated from a depth and a Random
 * or rebuilt from a flat byte array. Generation fills the grid with walls, places non-overlapping
 * rooms, links consecutive room centres with L-shaped corridors plus a few random extras, and
 * marks the centre farthest from Start as the exit. FlatTiles and the byte constructor share the
 * row-major layout y*W+x, so a saved grid round-trips. At returns Wall for out-of-range
 * coordinates, which IsWall and IsWalkable rely on.
 */
using System;
using System.Collections.Generic;

namespace Dungeon;

// Stored as a byte per cell in saves (Level.FlatTiles).
public enum Tile : byte { Wall, Floor, Exit }

public sealed class Level
{
    public readonly int W, H;
    private readonly Tile[,] _t;
    public (int x, int y) Start;
    public (int x, int y) ExitPos;
    /// <summary>
    /// Room centres in placement order. The list stays empty for a level rebuilt from saved tiles.
    /// </summary>
    public readonly List<(int x, int y)> Rooms = new();

    /// <summary>
    /// flatTiles needs at least w*h bytes, or indexing throws. Rooms is not restored.
    /// </summary>
    public Level(int w, int h, byte[] flatTiles, int sx, int sy, int ex, int ey)
    {
        W = w; H = h;
        _t = new Tile[w, h];
        for (int x = 0; x < w; x++)
            for (int y = 0; y < h; y++)
                _t[x, y] = (Tile)flatTiles[y * w + x];
        Start = (sx, sy);
        ExitPos = (ex, ey);
    }

    public byte[] FlatTiles()
    {
        byte[] flat = new byte[W * H];
        for (int x = 0; x < W; x++)
            for (int y = 0; y < H; y++)
                flat[y * W + x] = (byte)_t[x, y];
        return flat;
    }

    public Level(int w, int h, int depth, Random rnd)
    {
        W = w; H = h;
        _t = new Tile[w, h];
        for (int x = 0; x < w; x++)
            for (int y = 0; y < h; y++)
                _t[x, y] = Tile.Wall;

        // Depth 3 gives 9 rooms, capped at 12 from depth 6 on. Only 60 placements are tried, so
        // fewer rooms may fit.
        int roomCount = Math.Min(6 + depth, 12);
        int attempts = 60;
        var rooms = new List<(int x, int y, int w, int h)>();

        while (attempts-- > 0 && rooms.Count < roomCount)
        {
            int rw = rnd.Next(4, 9);
            int rh = rnd.Next(4, 8);
            // The range keeps a wall border on every side. Next throws unless w is at least 10 and
            // h at least 9.
            int rx = rnd.Next(1, w - rw - 1);
            int ry = rnd.Next(1, h - rh - 1);
            bool overlap = false;
            foreach (var r in rooms)
            {
                // Each existing room is grown by one cell on every side, so rooms never touch and
                // at least one wall separates them.
                if (rx - 1 < r.x + r.w && rx + rw + 1 > r.x && ry - 1 < r.y + r.h && ry + rh + 1 > r.y)
                { overlap = true; break; }
            }
            if (overlap) continue;
            rooms.Add((rx, ry, rw, rh));
            for (int x = rx; x < rx + rw; x++)
                for (int y = ry; y < ry + rh; y++)
                    _t[x, y] = Tile.Floor;
            Rooms.Add((rx + rw / 2, ry + rh / 2));
        }

        // connect rooms with corridors (L-shaped)
        for (int i = 1; i < Rooms.Count; i++)
        {
            var a = Rooms[i - 1];
            var b = Rooms[i];
            if (rnd.Next(2) == 0)
            {
                CarveH(a.x, b.x, a.y);
                CarveV(a.y, b.y, b.x);
            }
            else
            {
                CarveV(a.y, b.y, a.x);
                CarveH(a.x, b.x, b.y);
            }
        }
        // a few extra loops
        for (int i = 0; i < depth / 2 + 1 && Rooms.Count > 2; i++)
        {
            var a = Rooms[rnd.Next(Rooms.Count)];
            var b = Rooms[rnd.Next(Rooms.Count)];
            CarveH(a.x, b.x, a.y);
            CarveV(a.y, b.y, b.x);
        }

        // With no rooms, the map centre becomes Start and is then turned into the exit.
        Start = Rooms.Count > 0 ? Rooms[0] : (w / 2, h / 2);
        // exit in the farthest room from start
        var far = Start;
        double best = -1;
        foreach (var r in Rooms)
        {
            // Manhattan distance. Ties keep the earlier room, and with one room the exit lands on
            // Start.
            double d = Math.Abs(r.x - Start.x) + Math.Abs(r.y - Start.y);
            if (d > best) { best = d; far = r; }
        }
        ExitPos = far;
        _t[far.x, far.y] = Tile.Exit;
    }

    private void CarveH(int x0, int x1, int y)
    {
        // Endpoints may come in either order, and both ends are carved. Exit tiles are left
        // unchanged.
        if (x0 > x1) (x0, x1) = (x1, x0);
        for (int x = x0; x <= x1; x++)
            if (_t[x, y] == Tile.Wall) _t[x, y] = Tile.Floor;
    }

    private void CarveV(int y0, int y1, int x)
    {
        if (y0 > y1) (y0, y1) = (y1, y0);
        for (int y = y0; y <= y1; y++)
            if (_t[x, y] == Tile.Wall) _t[x, y] = Tile.Floor;
    }

    public Tile At(int x, int y)
    {
        // The uint cast turns negative coordinates into huge values, so a single comparison per
        // axis rejects both sides.
        if ((uint)x >= W || (uint)y >= H) return Tile.Wall;
        return _t[x, y];
    }

    public bool IsWall(int x, int y) => At(x, y) == Tile.Wall;
    public bool IsWalkable(int x, int y) => At(x, y) != Tile.Wall;

    public List<(int x, int y)> FloorCells()
    {
        var cells = new List<(int x, int y)>();
        for (int x = 0; x < W; x++)
            for (int y = 0; y < H; y++)
                if (_t[x, y] == Tile.Floor) cells.Add((x, y));
        return cells;
    }
}
