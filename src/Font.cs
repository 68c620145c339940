/*
 * Builds a 128×48 glyph atlas texture from the _glyphs pixel patterns and gives renderers UV
 * rectangles into it. The constructor paints every pattern whose character falls in the 96 cells
 * from space upward, fills the block cell, and uploads the Pixmap as a texture. CellUV maps a
 * character to its cell and falls back to the blank space cell for anything outside the range.
 * SolidUV returns a point inside the block, so filled rectangles can be drawn with the same
 * texture as text. Characters without a pattern, such as lower-case letters, leave their cell
 * unpainted.
 */
using System.Collections.Generic;

namespace Dungeon;

// Pixel font: 16 columns x 6 rows atlas, each glyph in an 8x8 cell.
// Cells follow ASCII order starting at space; the last cell holds a solid block.
public sealed class Font
{
    /// <summary>
    /// Cells are square, Cell pixels per side, and every pixel coordinate below is a cell index
    /// times Cell.
    /// </summary>
    public const int Cell = 8;
    public const int Cols = 16;
    public const int Rows = 6;
    public const int AtlasW = 128;   // Cols * Cell
    public const int AtlasH = 48;    // Rows * Cell
    /// <summary>
    /// Built once in the constructor. CellUV and SolidUV assume its Cols×Rows layout.
    /// </summary>
    public readonly GlTexture Atlas;

    public Font()
    {
        Pixmap pm = new Pixmap(AtlasW, AtlasH);
        foreach (var kv in _glyphs)
        {
            char c = kv.Key;
            // Index is the character code minus 32. For example, 'A' (65) gives 33, which is
            // column 1, row 2, with pixel origin (8, 16).
            int idx = c - 32;
            // Patterns keyed outside the 96 cells are skipped without error.
            if (idx < 0 || idx >= 96) continue;
            int col = (idx % Cols) * Cell;
            int row = (idx / Cols) * Cell;
            string[] p = kv.Value;
            // Both loops stop at the pattern's own size, so short rows or fewer than 8 rows leave
            // the rest unpainted instead of throwing. Any character other than '.' or space sets a
            // white pixel.
            for (int y = 0; y < Cell && y < p.Length; y++)
                for (int x = 0; x < Cell && x < p[y].Length; x++)
                    if (p[y][x] != '.' && p[y][x] != ' ')
                        pm.Set(col + x, row + y, 255, 255, 255, 255);
        }
        // solid block in the last atlas cell
        int sidx = 95; // one past the last printable glyph
        // Index 95 is column 15, row 5, with pixel origin (120, 40), the bottom-right cell.
        int sc = (sidx % Cols) * Cell;
        int sr = (sidx / Cols) * Cell;
        pm.FillRect(sc, sr, Cell, Cell, 255, 255, 255, 255);
        // Font must be constructed after a graphics context exists if ToTexture uploads
        // immediately; the atlas is shared by every draw that calls CellUV or SolidUV.
        Atlas = pm.ToTexture(true, false);
    }

    // UV rect of a glyph inside the atlas (uv space: 0..1, v=0 top).
    public void CellUV(char c, out float u0, out float v0, out float u1, out float v1)
    {
        int idx = c - 32;
        // Out-of-range characters map to index 0, the space cell, which is blank.
        if (idx < 0 || idx >= 96) idx = 0;
        int col = idx % Cols;
        int row = idx / Cols;
        // tiny inset so neighbouring glyphs do not bleed at non-integer scales
        u0 = (col * Cell + 0.05f) / AtlasW;
        v0 = (row * Cell + 0.05f) / AtlasH;
        u1 = ((col + 1) * Cell - 0.05f) / AtlasW;
        v1 = ((row + 1) * Cell - 0.05f) / AtlasH;
    }

    public void SolidUV(out float u, out float v)
    {
        // Must match the sidx used in the constructor, or the UV would point at a glyph instead of
        // the block.
        int sidx = 95;
        int col = sidx % Cols;
        int row = sidx / Cols;
        // (124/128, 44/48) ≈ (0.969, 0.917). Every neighbour of this texel is filled, so filtering
        // samples only the block.
        u = (col * Cell + 4f) / AtlasW;   // center of the block cell
        v = (row * Cell + 4f) / AtlasH;
    }

    // Each glyph: 8 strings of length 8, '.' = empty, anything else = filled.
    private static readonly Dictionary<char, string[]> _glyphs = new()
    {
        [' '] = new[] { "........", "........", "........", "........", "........", "........", "........", "........" },

        ['A'] = new[] { ".XXX....", "X...X...", "X...X...", "XXXXX...", "X...X...", "X...X...", "X...X...", "........" },
        ['B'] = new[] { "XXXX....", "X...X...", "X...X...", "XXXX....", "X...X...", "X...X...", "XXXX....", "........" },
        ['C'] = new[] { ".XXXX...", "X....X..", "X.......", "X.......", "X.......", "X....X..", ".XXXX...", "........" },
        ['D'] = new[] { "XXXX....", "X...X...", "X....X..", "X....X..", "X....X..", "X...X...", "XXXX....", "........" },
        ['E'] = new[] { "XXXXX...", "X.......", "X.......", "XXXX....", "X.......", "X.......", "XXXXX...", "........" },
        ['F'] = new[] { "XXXXX...", "X.......", "X.......", "XXXX....", "X.......", "X.......", "X.......", "........" },
        ['G'] = new[] { ".XXXX...", "X....X..", "X.......", "X..XX...", "X....X..", "X....X..", ".XXXX...", "........" },
        ['H'] = new[] { "X...X...", "X...X...", "X...X...", "XXXXX...", "X...X...", "X...X...", "X...X...", "........" },
        ['I'] = new[] { "XXXXX...", "..X.....", "..X.....", "..X.....", "..X.....", "..X.....", "XXXXX...", "........" },
        ['J'] = new[] { "..XXXX..", "....X...", "....X...", "....X...", "X...X...", "X...X...", ".XXX....", "........" },
        ['K'] = new[] { "X...X...", "X..X....", "X.X.....", "XX......", "X.X.....", "X..X....", "X...X...", "........" },
        ['L'] = new[] { "X.......", "X.......", "X.......", "X.......", "X.......", "X.......", "XXXXX...", "........" },
        ['M'] = new[] { "X...X...", "XX.XX...", "X.X.X...", "X.X.X...", "X...X...", "X...X...", "X...X...", "........" },
        ['N'] = new[] { "X...X...", "XX..X...", "X.X.X...", "X..XX...", "X...X...", "X...X...", "X...X...", "........" },
        ['O'] = new[] { ".XXX....", "X...X...", "X...X...", "X...X...", "X...X...", "X...X...", ".XXX....", "........" },
        ['P'] = new[] { "XXXX....", "X...X...", "X...X...", "XXXX....", "X.......", "X.......", "X.......", "........" },
        ['Q'] = new[] { ".XXX....", "X...X...", "X...X...", "X...X...", "X.X.X...", "X..X....", ".XX.X...", "........" },
        ['R'] = new[] { "XXXX....", "X...X...", "X...X...", "XXXX....", "X.X.....", "X..X....", "X...X...", "........" },
        ['S'] = new[] { ".XXXX...", "X.......", "X.......", ".XXX....", "....X...", "....X...", "XXXX....", "........" },
        ['T'] = new[] { "XXXXX...", "..X.....", "..X.....", "..X.....", "..X.....", "..X.....", "..X.....", "........" },
        ['U'] = new[] { "X...X...", "X...X...", "X...X...", "X...X...", "X...X...", "X...X...", ".XXX....", "........" },
        ['V'] = new[] { "X...X...", "X...X...", "X...X...", "X...X...", ".X.X....", ".X.X....", "..X.....", "........" },
        ['W'] = new[] { "X...X...", "X...X...", "X...X...", "X.X.X...", "X.X.X...", "XX.XX...", "X...X...", "........" },
        ['X'] = new[] { "X...X...", "X...X...", ".X.X....", "..X.....", ".X.X....", "X...X...", "X...X...", "........" },
        ['Y'] = new[] { "X...X...", "X...X...", ".X.X....", "..X.....", "..X.....", "..X.....", "..X.....", "........" },
        ['Z'] = new[] { "XXXXX...", "....X...", "...X....", "..X.....", ".X......", "X.......", "XXXXX...", "........" },

        ['0'] = new[] { ".XXX....", "X...X...", "X..XX...", "X.X.X...", "XX..X...", "X...X...", ".XXX....", "........" },
        ['1'] = new[] { "..X.....", ".XX.....", "..X.....", "..X.....", "..X.....", "..X.....", ".XXX....", "........" },
        ['2'] = new[] { ".XXX....", "X...X...", "....X...", "...X....", "..X.....", ".X......", "XXXXX...", "........" },
        ['3'] = new[] { "XXXX....", "....X...", "....X...", ".XXX....", "....X...", "....X...", "XXXX....", "........" },
        ['4'] = new[] { "...X....", "..XX....", ".X.X....", "X..X....", "XXXXX...", "...X....", "...X....", "........" },
        ['5'] = new[] { "XXXXX...", "X.......", "XXXX....", "....X...", "....X...", "X...X...", ".XXX....", "........" },
        ['6'] = new[] { ".XXX....", "X.......", "X.......", "XXXX....", "X...X...", "X...X...", ".XXX....", "........" },
        ['7'] = new[] { "XXXXX...", "....X...", "...X....", "..X.....", ".X......", ".X......", ".X......", "........" },
        ['8'] = new[] { ".XXX....", "X...X...", "X...X...", ".XXX....", "X...X...", "X...X...", ".XXX....", "........" },
        ['9'] = new[] { ".XXX....", "X...X...", "X...X...", ".XXXX...", "....X...", "....X...", ".XXX....", "........" },

        ['.'] = new[] { "........", "........", "........", "........", "........", ".XX.....", ".XX.....", "........" },
        [','] = new[] { "........", "........", "........", "........", "........", ".XX.....", ".XX.....", ".X......" },
        [':'] = new[] { "........", ".XX.....", ".XX.....", "........", ".XX.....", ".XX.....", "........", "........" },
        ['!'] = new[] { "..X.....", "..X.....", "..X.....", "..X.....", "..X.....", "........", "..X.....", "........" },
        ['?'] = new[] { ".XXX....", "X...X...", "....X...", "...X....", "..X.....", "........", "..X.....", "........" },
        ['/'] = new[] { "....X...", "...X....", "...X....", "..X.....", ".X......", ".X......", "X.......", "........" },
        ['-'] = new[] { "........", "........", "........", "XXXXX...", "........", "........", "........", "........" },
        ['+'] = new[] { "........", "..X.....", "..X.....", "XXXXX...", "..X.....", "..X.....", "........", "........" },
        ['%'] = new[] { "XX..X...", "XX.X....", "..X.....", ".X......", "X.XX....", "X.XX....", "........", "........" },
        ['('] = new[] { "..X.....", ".X......", "X.......", "X.......", "X.......", ".X......", "..X.....", "........" },
        [')'] = new[] { ".X......", "..X.....", "...X....", "...X....", "...X....", "..X.....", ".X......", "........" },
        ['>'] = new[] { "X.......", ".X......", "..X.....", "...X....", "..X.....", ".X......", "X.......", "........" },
        ['<'] = new[] { "...X....", "..X.....", ".X......", "X.......", ".X......", "..X.....", "...X....", "........" },
        ['\''] = new[] { ".X......", ".X......", ".X......", "........", "........", "........", "........", "........" },
    };
}
