/*
 * Paints every texture in code from seeded Random instances, so the same depth yields the same
 * surfaces. Walls, floors and ceilings each build a 128x128 height field and colour array from
 * tileable noise (Fbm), cell patterns (Voronoi) or a brick layout. Bake then turns each pair into
 * an albedo texture and a normal map. Every surface pattern wraps at the image edge, so the
 * textures repeat without seams under the Repeat wrap mode. Sprites are read from string grids
 * through the shared palette into nearest-filtered textures.
 */
using System;
using System.Collections.Generic;

namespace Dungeon;

// All surface and sprite art, painted by code at start-up.
// Surfaces come from a height field (albedo + tangent-space normal map); sprites from character grids.
public static class Textures
{
    /// <summary>
    /// Every surface array is indexed y * N + x, with three floats per pixel in the albedo arrays.
    /// </summary>
    private const int N = 128;   // surface texture size

    // Stone colour per depth (wraps after the table; later floors get a seeded tint shift).
    private static readonly (int r, int g, int b)[] _stone =
    {
        (150, 128, 102),   // sandstone
        (102, 114, 138),   // blue slate
        (152, 84, 62),     // red brick
        (98, 122, 86),     // mossy
        (178, 168, 142),   // limestone
        (112, 90, 126),    // violet
        (168, 130, 66),    // ochre
        (82, 82, 92),      // basalt
    };

    /// <summary>
    /// Depth 1 and depth 9 both pick the first entry. Past the table, each channel is scaled by up
    /// to ±12.5 % instead of ±3 %, so floors that reuse a colour drift apart.
    /// </summary>
    private static (float r, float g, float b) Palette(int depth, Random rng)
    {
        // A depth of zero or less is treated as depth 1.
        var c = _stone[(Math.Max(depth, 1) - 1) % _stone.Length];
        float s = depth > _stone.Length ? 0.25f : 0.06f;
        return (c.r * (1 + s * (float)(rng.NextDouble() - 0.5)),
                c.g * (1 + s * (float)(rng.NextDouble() - 0.5)),
                c.b * (1 + s * (float)(rng.NextDouble() - 0.5)));
    }

    public static (GlTexture Albedo, GlTexture Normal) StoneWall(int depth)
    {
        // The seed depends only on depth, and each surface kind uses its own multiplier and
        // offset. Every later draw from rng shapes the pattern, so adding or reordering a draw
        // changes all the values after it.
        var rng = new Random(depth * 7919 + 1);
        var col = Palette(depth, rng);
        // The course count is always even, so alternate rows still line up with the offset across
        // the vertical wrap.
        int courses = new[] { 4, 6, 8, 10 }[rng.Next(4)];
        // Bricks per course are courses divided by a value from 1.6 to 3.0, rounded, with a
        // minimum of 1. Example: 8 courses and a divisor of 2 give 4 bricks, each 32 px wide, in
        // rows 16 px tall.
        int per = Math.Max(1, (int)Math.Round(courses / (1.6 + rng.NextDouble() * 1.4)));
        float ch = (float)N / courses, bw = (float)N / per;
        // mortar is the joint width in pixels (1.5 to 3.5), and bevel is the distance over which a
        // brick's edge rounds up (2 to 5).
        float mortar = 1.5f + (float)rng.NextDouble() * 2f, bevel = 2f + (float)rng.NextDouble() * 3f;
        var tint = new float[courses * per];
        var lift = new float[courses * per];
        // Each brick gets its own brightness and height scale, indexed row * per + brick.
        for (int i = 0; i < tint.Length; i++) { tint[i] = 0.75f + 0.45f * (float)rng.NextDouble(); lift[i] = 0.8f + 0.2f * (float)rng.NextDouble(); }
        var fine = Fbm(rng, 16, 3);
        var blot = Fbm(rng, 4, 3);
        var h = new float[N * N];
        var alb = new float[N * N * 3];
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                // Pixels are sampled at their centres. With ch = 16, pixel row 20 falls in course
                // 1.
                int row = (int)((y + 0.5f) / ch);
                float ox = x + 0.5f + (row % 2) * 0.5f * bw;   // offset every other course
                // Offset bricks that run past the right edge wrap back to brick 0 through % per,
                // which continues across the tile seam.
                int b = (int)(ox / bw) % per;
                float lx = ox % bw, ly = (y + 0.5f) % ch;
                // d is the distance to the nearest brick edge minus half the joint width; a
                // negative d means mortar. Example: with bw = 32, ch = 16, mortar 2 and the pixel
                // 10 px in and 3 px down inside its brick, d = min(10, 22, 3, 13) - 1 = 2.
                float d = Math.Min(Math.Min(lx, bw - lx), Math.Min(ly, ch - ly)) - mortar * 0.5f;
                int i = y * N + x, k = row * per + b;
                float f = fine[i], e = Smooth(d / bevel);
                // Mortar stays below 0.1 and bricks start at 0.3, so the step at each joint
                // produces the strongest normals in the map.
                h[i] = d < 0 ? 0.1f * f : 0.3f + 0.5f * e * lift[k] + 0.25f * f;
                // Mortar is a dull, nearly fixed fraction of the stone colour. Bricks use their
                // own tint, darken toward the bevel, and pick up fine and blotchy noise.
                float m = d < 0 ? 0.45f * (0.8f + 0.4f * f) : tint[k] * (0.72f + 0.28f * e) * (0.75f + 0.35f * f + 0.2f * blot[i]);
                Put(alb, i, col, m);
            }
        // A bump of 3 scales the height slopes before they become normals; a larger value makes
        // the relief look steeper.
        return Bake(h, alb, 3f);
    }

    public static (GlTexture Albedo, GlTexture Normal) Floor(int depth)
    {
        var rng = new Random(depth * 6133 + 2);
        var c0 = Palette(depth, rng);
        var col = (c0.r * 0.85f, c0.g * 0.85f, c0.b * 0.85f);
        // Three to five flagstones per side, with one Voronoi cell per grid square.
        int grid = rng.Next(3, 6);
        float mortar = 1.5f + (float)rng.NextDouble() * 1.5f, bevel = 3f + (float)rng.NextDouble() * 3f;
        // cell holds each pixel's flagstone id, and edge holds its distance to the nearest
        // flagstone boundary.
        var (cell, edge) = Voronoi(rng, grid);
        var tint = new float[grid * grid];
        for (int i = 0; i < tint.Length; i++) tint[i] = 0.7f + 0.5f * (float)rng.NextDouble();
        var fine = Fbm(rng, 16, 3);
        var blot = Fbm(rng, 4, 3);
        var h = new float[N * N];
        var alb = new float[N * N * 3];
        for (int i = 0; i < N * N; i++)
        {
            // Blotch noise moves the edge distance by up to ±2 px so the joints wobble, then the
            // mortar width is subtracted; below zero is joint.
            float d = edge[i] + (blot[i] - 0.5f) * 4f - mortar, f = fine[i], e = Smooth(d / bevel);
            h[i] = d < 0 ? 0.1f * f : 0.3f + 0.45f * e + 0.3f * f;
            // tint is indexed by cell id, which runs from 0 to grid * grid - 1.
            float m = d < 0 ? 0.35f * (0.8f + 0.4f * f) : tint[cell[i]] * (0.7f + 0.3f * e) * (0.7f + 0.4f * f + 0.2f * blot[i]);
            Put(alb, i, col, m);
        }
        return Bake(h, alb, 2.5f);
    }

    public static (GlTexture Albedo, GlTexture Normal) Ceiling(int depth)
    {
        var rng = new Random(depth * 4999 + 3);
        var c0 = Palette(depth, rng);
        var col = (c0.r * 0.7f, c0.g * 0.7f, c0.b * 0.72f);
        // Three or four cells per side; their boundaries become the cracks.
        var (cell, edge) = Voronoi(rng, rng.Next(3, 5));
        var rough = Fbm(rng, rng.Next(3, 6), 5);
        var warp = Fbm(rng, 8, 3);
        var fine = Fbm(rng, 32, 2);
        var h = new float[N * N];
        var alb = new float[N * N * 3];
        for (int i = 0; i < N * N; i++)
        {
            // Warp noise bends the crack lines by up to ±8 px. crack is 0 on a cell boundary and
            // reaches 1 about 2.5 px away, so cracks come out low and dark.
            float crack = Smooth((edge[i] + (warp[i] - 0.5f) * 16f) / 2.5f);
            // Squaring the noise flattens low values and keeps the peaks: 0.5 becomes 0.4, while
            // 1.0 becomes 1.6.
            float r = rough[i] * rough[i] * 1.6f;
            h[i] = 0.8f * r + 0.15f * fine[i] + 0.2f * crack;
            // cell % 3 gives each cell one of three brightness levels: 0.85, 0.95 or 1.05.
            float m = (0.45f + 0.8f * r) * (0.8f + 0.35f * fine[i]) * (0.5f + 0.5f * crack) * (0.85f + 0.1f * (cell[i] % 3));
            Put(alb, i, col, m);
        }
        return Bake(h, alb, 4f);
    }

    public static GlTexture FlatNormal()
    {
        var pm = new Pixmap(4, 4);
        // Under Bake's encoding, 128, 128, 255 decodes to roughly (0, 0, 1), a normal pointing
        // straight out of the surface.
        pm.FillRect(0, 0, 4, 4, 128, 128, 255, 255);
        return pm.ToTexture(true, false);
    }

    // Dark stairwell with a glowing gold rim and a cyan arrow pointing down the steps.
    public static GlTexture Exit()
    {
        // Fixed at 64x64, and the constant seed gives the same noise on every call.
        const int S = 64;
        var pm = new Pixmap(S, S);
        var rng = new Random(99);
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                // d is the distance to the nearest image border. Values 0–5 are stone; 6–8 are the
                // rim, where g runs from 3 down to 1, so the rim is brightest next to the stone; 9
                // and beyond is the stairwell.
                int d = Math.Min(Math.Min(x, S - 1 - x), Math.Min(y, S - 1 - y));
                int n = rng.Next(16);
                if (d < 6) pm.Set(x, y, 90 + n, 84 + n, 78 + n, 255);              // stone lip
                else if (d < 9) { int g = 9 - d; pm.Set(x, y, 150 + 35 * g, 105 + 30 * g, 20 + 10 * g, 255); }  // glowing rim
                else
                {
                    // Steps are 7 px tall, counted from y = 9. Example: pixel row 30 is step 3,
                    // row 0 inside it, so it gets the bright nosing.
                    int step = (y - 9) / 7, sy = (y - 9) % 7;                        // steps descend toward the bottom edge
                    // Each lower step is 11 darker, with a floor of 0. Step 3 has v = 47 before
                    // the nosing is added.
                    int v = Math.Max(0, 80 - step * 11);
                    if (sy == 0) v += 25;                                            // lit nosing of each step
                    else if (sy == 6) v /= 3;
                    // Blue gets all of v while red and green get three quarters, which gives the
                    // well a cool tint plus a little noise.
                    pm.Set(x, y, v * 3 / 4 + n / 4, v * 3 / 4 + n / 4, v + n / 4, 255);
                }
            }
        // The grid is 16 wide and 14 tall and covers x 16 to 47 and y 18 to 45, centred across the
        // 64 px width. Characters missing from _pal, such as '.', are skipped.
        string[] arrow =
        {
            "....kkkkkkkk....",
            "....kcccccck....",
            "....kcwwwcck....",
            "....kcwwwcck....",
            "....kcwwwcck....",
            "....kcwwwcck....",
            "kkkkkcwwwcckkkkk",
            ".kcccccwwccccck.",
            "..kcccccwcccck..",
            "...kcccccccck...",
            "....kcccccck....",
            ".....kcccck.....",
            "......kcck......",
            ".......kk.......",
        };
        // drawn at 2x, pointing to the bottom of the tile
        for (int y = 0; y < arrow.Length; y++)
            for (int x = 0; x < 16; x++)
                if (_pal.TryGetValue(arrow[y][x], out var c))
                    pm.FillRect(16 + x * 2, 18 + y * 2, 2, 2, c.r, c.g, c.b, 255);
        // Linear filtering with mipmaps, unlike the nearest-filtered sprites.
        return pm.ToTexture(false, true);
    }

    /// <summary>
    /// Smoothstep: clamps t to 0..1 and eases both ends. For example, 0.25 gives 0.156 and 0.5
    /// gives 0.5.
    /// </summary>
    private static float Smooth(float t) { t = Math.Clamp(t, 0f, 1f); return t * t * (3 - 2 * t); }

    /// <summary>
    /// Scales one colour by brightness m into the three floats for pixel i. Results above 255 are
    /// clamped later by B.
    /// </summary>
    private static void Put(float[] alb, int i, (float r, float g, float b) c, float m)
    {
        alb[i * 3] = c.r * m; alb[i * 3 + 1] = c.g * m; alb[i * 3 + 2] = c.b * m;
    }

    // Tileable value noise, octaves starting at cells x cells, result 0..1.
    private static float[] Fbm(Random rng, int cells, int octaves)
    {
        var o = new float[N * N];
        float amp = 1, sum = 0;
        // Each octave doubles the lattice and halves the weight; for example 16, 32 and 64 cells
        // at weights 1, 0.5 and 0.25.
        for (int k = 0; k < octaves; k++, cells *= 2, amp *= 0.5f)
        {
            var v = new float[cells * cells];
            for (int i = 0; i < v.Length; i++) v[i] = (float)rng.NextDouble();
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    float fx = (float)x * cells / N, fy = (float)y * cells / N;
                    // Wrapping x1 and y1 back to 0 ties the last lattice cell to the first, which
                    // makes the noise tile. This also holds for cell counts that do not divide N,
                    // because x = N would land exactly on lattice point 0.
                    int x0 = (int)fx, y0 = (int)fy, x1 = (x0 + 1) % cells, y1 = (y0 + 1) % cells;
                    float tx = Smooth(fx - x0), ty = Smooth(fy - y0);
                    float a = v[y0 * cells + x0] + (v[y0 * cells + x1] - v[y0 * cells + x0]) * tx;
                    float b = v[y1 * cells + x0] + (v[y1 * cells + x1] - v[y1 * cells + x0]) * tx;
                    // Bilinear blend of the four surrounding lattice values, using smoothstepped
                    // weights.
                    o[y * N + x] += amp * (a + (b - a) * ty);
                }
            sum += amp;
        }
        // Dividing by the weight sum (1.75 for three octaves) keeps the result in 0..1, because
        // every octave lies in 0..1.
        for (int i = 0; i < o.Length; i++) o[i] /= sum;
        return o;
    }

    // Tileable cells from one jittered point per grid square: nearest cell id and distance to the edge.
    private static (int[] cell, float[] edge) Voronoi(Random rng, int grid)
    {
        // gs is the side of one grid square in pixels.
        float gs = (float)N / grid;
        var px = new float[grid * grid];
        var py = new float[grid * grid];
        for (int i = 0; i < px.Length; i++)
        {
            // Each point stays between 15 % and 85 % of its own square, so every square holds
            // exactly one seed.
            px[i] = (i % grid + 0.15f + 0.7f * (float)rng.NextDouble()) * gs;
            py[i] = (i / grid + 0.15f + 0.7f * (float)rng.NextDouble()) * gs;
        }
        var cell = new int[N * N];
        var edge = new float[N * N];
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                float d1 = 1e9f, d2 = 1e9f;
                int best = 0;
                for (int i = 0; i < px.Length; i++)
                {
                    float dx = Math.Abs(x + 0.5f - px[i]), dy = Math.Abs(y + 0.5f - py[i]);
                    // Distances wrap around the image: a seed 120 px away along one axis counts as
                    // 8 px away across the edge.
                    dx = Math.Min(dx, N - dx); dy = Math.Min(dy, N - dy);
                    float d = MathF.Sqrt(dx * dx + dy * dy);
                    // Tracks the nearest and second-nearest distances; both start far out so the
                    // first seed always replaces them.
                    if (d < d1) { d2 = d1; d1 = d; best = i; }
                    else if (d < d2) d2 = d;
                }
                cell[y * N + x] = best;
                // Half the gap between the two nearest seeds approximates the distance to the
                // boundary between their cells, and it is 0 on that boundary.
                edge[y * N + x] = (d2 - d1) * 0.5f;
            }
        return (cell, edge);
    }

    // Height field + colour -> albedo and tangent-space normal map (+x right, +y down the image, z out).
    private static (GlTexture, GlTexture) Bake(float[] h, float[] alb, float bump)
    {
        var a = new Pixmap(N, N);
        var nm = new Pixmap(N, N);
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                int i = y * N + x;
                a.Set(x, y, B(alb[i * 3]), B(alb[i * 3 + 1]), B(alb[i * 3 + 2]), 255);
                // Slopes are central differences with wrapped neighbours, scaled by bump. Example:
                // heights 0.1 and 0.5 on either side with bump 3 give dx = 0.6.
                float dx = (h[y * N + (x + 1) % N] - h[y * N + (x + N - 1) % N]) * 0.5f * bump;
                float dy = (h[(y + 1) % N * N + x] - h[(y + N - 1) % N * N + x]) * 0.5f * bump;
                float l = MathF.Sqrt(dx * dx + dy * dy + 1);
                // The normal is (-dx, -dy, 1) normalised and mapped from -1..1 to 0..255. Flat
                // ground gives (128, 128, 255), and dx = 0.6 gives a red value of 62.
                nm.Set(x, y, B((-dx / l * 0.5f + 0.5f) * 255), B((-dy / l * 0.5f + 0.5f) * 255), B((1 / l * 0.5f + 0.5f) * 255), 255);
            }
        // Both textures use linear filtering with mipmaps.
        return (a.ToTexture(false, true), nm.ToTexture(false, true));
    }

    /// <summary>
    /// Adds 0.5 and truncates, which rounds non-negative values to the nearest integer, then clamps
    /// to 0..255. For example, 127.5 becomes 128.
    /// </summary>
    private static int B(float v) => (int)Math.Clamp(v + 0.5f, 0f, 255f);

    // ---- sprites ----

    private static readonly Dictionary<char, (int r, int g, int b)> _pal = new()
    {
        ['k'] = (20, 14, 18), ['w'] = (245, 245, 235), ['d'] = (70, 70, 82),
        ['r'] = (225, 40, 40), ['R'] = (130, 18, 30), ['p'] = (240, 140, 160),
        ['o'] = (255, 140, 30), ['y'] = (255, 215, 60), ['Y'] = (200, 135, 20),
        ['g'] = (70, 210, 60), ['G'] = (30, 125, 45), ['l'] = (170, 245, 120),
        ['b'] = (60, 120, 235), ['B'] = (30, 50, 140), ['c'] = (90, 225, 245),
        ['m'] = (185, 80, 230), ['M'] = (95, 35, 135),
        ['n'] = (150, 90, 40), ['N'] = (90, 52, 25), ['t'] = (230, 190, 125), ['T'] = (185, 140, 80),
        ['s'] = (195, 200, 210), ['S'] = (115, 120, 135),
        ['a'] = (150, 128, 110), ['A'] = (95, 78, 68),
        ['e'] = (235, 230, 205), ['E'] = (165, 155, 125),
    };

    // One character per pixel, '.' transparent; the last row is the sprite's base.
    private static GlTexture Sprite(params string[] rows)
    {
        // Width comes from the first row. Longer rows are cut at that width, and shorter rows
        // leave the rest transparent. Characters that are not in _pal, including '.', stay at
        // alpha 0.
        int w = rows[0].Length, h = rows.Length;
        var pm = new Pixmap(w, h);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w && x < rows[y].Length; x++)
                if (_pal.TryGetValue(rows[y][x], out var c)) pm.Set(x, y, c.r, c.g, c.b, 255);
        // Nearest filtering keeps the pixel edges hard when the sprite is scaled up.
        return pm.ToTexture(true, false);
    }

    /// <summary>
    /// The enemy sprites are 24x24. The top seven rows here are empty, which leaves a low rat whose
    /// feet reach the base.
    /// </summary>
    public static GlTexture Rat() => Sprite(
        "........................",
        "........................",
        "........................",
        "........................",
        "........................",
        "........................",
        "........................",
        "....kk..................",
        "...kppk...kkkkkkk.......",
        "...kppkkkkaaaaaaakk.....",
        "..kkaaaaaaaaaaaaaaakk...",
        ".kaaaaaaaaaaaaaaaaaaak..",
        "kaaarwaaaaaaaaaaaaaaak..",
        "kaaarraaaaaaaaaaaaaaaak.",
        "kaaaaaaaaaaaaaaaaaaaaak.",
        "pkaaaaaAaaaaaaaaaaaaaak.",
        "kwkaaaAaaaaaaaaaaaaaaakk",
        ".kAAAAaaaaaaaaaaaaaaAkpk",
        "..kkAAAAaaaaaaaaaaaAAkpk",
        "....kkAAAAAAAAAAAAAAkpk.",
        "....kppkkkkkkkppkkkkpk..",
        "...kpppk.....kppk.kpk...",
        "...kkkk......kkkkkpk....",
        "................kk......");

    /// <summary>
    /// The bottom five rows are empty, so the bat is drawn above the sprite's base instead of on
    /// the ground.
    /// </summary>
    public static GlTexture Bat() => Sprite(
        "........................",
        "........................",
        "........................",
        "........................",
        "..........k..k..........",
        ".........kMkkMk.........",
        "kk.......kMMMMk.......kk",
        "kMk.....kMrMMrMk.....kMk",
        "kMMk....kMMMMMMk....kMMk",
        "kMmMk...kMwMMwMk...kMmMk",
        "kMmmMkkkMMMMMMMMkkkMmmMk",
        "kMmmmMMMMMMMMMMMMMMmmmMk",
        "kMmmmmMMMMMMMMMMMMmmmmMk",
        "kMmmmmmMMMMMMMMMMmmmmmMk",
        "kMmmkmmmMMMMMMMMmmmkmmMk",
        "kMmk.kmmkMMMMMMkmmk.kmMk",
        "kMk...kmkkMMMMkkmk...kMk",
        "kk.....kk.kMMk.kk.....kk",
        "..........kkkk..........",
        "........................",
        "........................",
        "........................",
        "........................",
        "........................");

    /// <summary>
    /// The top six rows are empty, and the body fills down to the last row so the slime rests on
    /// the base.
    /// </summary>
    public static GlTexture Slime() => Sprite(
        "........................",
        "........................",
        "........................",
        "........................",
        "........................",
        "........................",
        "..........kkkk..........",
        "........kkggggkk........",
        "......kkggllggggkk......",
        ".....kgglwwlgggggGk.....",
        "....kgglwwlggggggGGk....",
        "...kgggllggggggggggGk...",
        "...kgggggggggggggggGk...",
        "..kggggkkkggggkkkgggGk..",
        "..kgggkwwkkggkwwkkggGk..",
        ".kggggkwkkkggkwkkkgggGk.",
        ".kggggkkkkkggkkkkkgggGk.",
        ".kgggggkkkggggkkkggggGk.",
        "kgggggggggggggggggggGGGk",
        "kggggggkkkkkkkkkggggGGGk",
        "kGgggggggggggggggggGGGGk",
        "kGGGGggggggggggggGGGGGGk",
        ".kGGGGGGGGGGGGGGGGGGGGk.",
        "..kkkkkkkkkkkkkkkkkkkk..");

    /// <summary>
    /// Uses all 24 rows, from skull to feet, making it the tallest sprite.
    /// </summary>
    public static GlTexture Skeleton() => Sprite(
        "..........kkkk..........",
        "........kkeeeekk........",
        ".......keeeeeeeek.......",
        ".......keeeeeeeek.......",
        ".......kekkeekkek.......",
        ".......kekrEErkek.......",
        ".......keeekkeeek.......",
        "........keeeeeek........",
        "........kekekeek........",
        ".........kkkkkk.........",
        "....kkkkkkkeekkkkkkk....",
        "...keeeEkkeeeekkEeeek...",
        "...kekkkeEkeekEkkkkek...",
        "...kek.keeEeeEeek.kek...",
        "...kek.kEkkeekkEk.kek...",
        "...kek.keeEeeEeek.kek...",
        "..keek..kkkeekkk..keek..",
        "..keek...keeeek...keek..",
        "..kkkk..keekkeek..kkkk..",
        "........kek..kek........",
        "........kek..kek........",
        "........kEk..kEk........",
        ".......keek..keek.......",
        ".......kkkk..kkkk.......");

    /// <summary>
    /// The item sprites are 16x16, smaller than the 24x24 enemies.
    /// </summary>
    public static GlTexture Potion() => Sprite(
        "................",
        "......kkkk......",
        "......knnk......",
        "......kkkk......",
        ".......kwk......",
        ".......kwk......",
        "......kwwwk.....",
        ".....kwrrrrk....",
        "....kwrrrrrrk...",
        "...kwrrrrrrrrk..",
        "...kwrrrrrrrrk..",
        "...krrrrrrrrRk..",
        "...krrrrrrrrRk..",
        "....kRrrrrrRk...",
        ".....kRRRRRk....",
        "......kkkkk.....");

    public static GlTexture Gold() => Sprite(
        "................",
        "................",
        "................",
        "........kkkkkk..",
        ".......kyywyyyk.",
        ".......kYyyyyYk.",
        ".......kkYYYYkk.",
        ".......kyyyyyyk.",
        "..kkkkkkYYYYYYk.",
        ".kyywyykyyyyyyk.",
        ".kYyyyYkYYYYYYk.",
        ".kkYYYkkkkkkkkk.",
        ".kyyyykyywyyyyyk",
        "kkYYkkyyyyyyyyyk",
        "kyyykkYYyyyyyYYk",
        ".kkk..kkkkkkkkk.");

    public static GlTexture Sword() => Sprite(
        "..............kk",
        ".............kwk",
        "............kwsk",
        "...........kwsk.",
        "..........kwsk..",
        ".........kwsk...",
        "........kwsk....",
        ".......kwsk.....",
        "..kk..kwsk......",
        "..kYkkwsk.......",
        "...kYksk........",
        "....kYk.........",
        "...knkYk........",
        "..knk.kYk.......",
        ".knk...kk.......",
        ".kk.............");

    /// <summary>
    /// The 'w' pixels in the left lobe form the highlight, and the 'R' pixels down the right edge
    /// shade that side.
    /// </summary>
    public static GlTexture Heart() => Sprite(
        "................",
        "................",
        "................",
        "..kkkk....kkkk..",
        ".krrwrk..krrrrk.",
        "krrwwrrkkrrrrrrk",
        "krrwrrrrrrrrrrRk",
        "krrrrrrrrrrrrrRk",
        "krrrrrrrrrrrrrRk",
        ".krrrrrrrrrrrRk.",
        "..krrrrrrrrrRk..",
        "...krrrrrrrRk...",
        "....krrrrrRk....",
        ".....krrrRk.....",
        "......krRk......",
        ".......kk.......");

    public static GlTexture Shield() => Sprite(
        "................",
        ".kkkkkkkkkkkkkk.",
        ".kYYYYYYYYYYYYk.",
        ".kYbbbbYYbbbbYk.",
        ".kYbbbbYYbbbbYk.",
        ".kYbbbbYYbbbbYk.",
        ".kYYYYYYYYYYYYk.",
        ".kYbbbbYYbbbBYk.",
        ".kYbbbbYYbbbBYk.",
        "..kYbbbYYbbBYk..",
        "..kYbbbYYbBBYk..",
        "...kYbbYYbBYk...",
        "....kYbYYBYk....",
        ".....kYYYYk.....",
        "......kYYk......",
        ".......kk.......");

    public static GlTexture Oil() => Sprite(
        "................",
        "............k...",
        "...........kyk..",
        "...........kok..",
        "...........kok..",
        "............k...",
        "......kk...kNk..",
        ".....kyyk..kYk..",
        "...kkkkkkkkYk...",
        "..kyyyyyyyyYk...",
        "kkYywyyyyyyYk...",
        "kYkyyyyyyyyYk...",
        "kYkYyyyyyyYYk...",
        ".kkkYYYYYYYk....",
        "....kkYYYkk.....",
        "...kYYYYYYYk....");

    public static GlTexture Ring() => Sprite(
        "................",
        "................",
        "................",
        "......kkkk......",
        ".....krwrrk.....",
        "......kkkk......",
        "....kkYYYYkk....",
        "...kYykkkkyYk...",
        "..kYyk....kyYk..",
        "..kYk......kYk..",
        "..kYk......kYk..",
        "..kYk......kYk..",
        "..kYyk....kyYk..",
        "...kYykkkkyYk...",
        "....kkYYYYkk....",
        "......kkkk......");

    public static GlTexture Gem() => Sprite(
        "................",
        "................",
        "................",
        "................",
        "...kkkkkkkkkk...",
        "..kmpwmmmmpmMk..",
        ".kmpwwmmmmmmMMk.",
        "kkkkkkkkkkkkkkkk",
        "kMmmwmmmmmmmMMMk",
        ".kMmwmmmmmmMMMk.",
        "..kMmwmmmmmMMk..",
        "...kMmmmmmMMk...",
        "....kMmmmmMk....",
        ".....kMmmMk.....",
        "......kMMk......",
        ".......kk.......");

    public static GlTexture Whetstone() => Sprite(
        "................",
        "................",
        "................",
        "................",
        "................",
        "................",
        "..............w.",
        ".............w.w",
        "..............w.",
        "....kkkkkkkkkkk.",
        "...kssswssssssk.",
        "..kssswssssssSk.",
        ".kssssssssssSSk.",
        ".kkkkkkkkkkkSdk.",
        ".kSSSSSSSSSSkdk.",
        ".kkkkkkkkkkkkk..");

    public static GlTexture Bread() => Sprite(
        "................",
        "................",
        "................",
        "................",
        "................",
        "................",
        "................",
        ".....kkkkkk.....",
        "...kkttttttkk...",
        "..kttnttnttntk..",
        ".kttnttnttnttnk.",
        ".ktttttttttttnk.",
        "knttttttttttnnNk",
        "knnttttttttnnnNk",
        "kNnnnnnnnnnnnNNk",
        ".kkkkkkkkkkkkkk.");

    public static GlTexture Regen() => Sprite(
        "................",
        ".......kk.......",
        "......klgk......",
        "..kk..kgGk..kk..",
        ".klgk.kgGk.klgk.",
        ".kggGkkgGkkggGk.",
        "..kgGGkgGkgGGk..",
        "...kkgkGkkgkk...",
        ".kk..kkGkk..kk..",
        "klgkk.kGk..kglk.",
        ".kggGkkGkkGggk..",
        "..kkgGkGkGgkk...",
        "....kkkGkkk.....",
        ".......Gk.......",
        "......kNk.......",
        "......kNNk......");

    /// <summary>
    /// The sand uses 't' and 'c'; most of it is in the top bulb, with a thin trail and a small pile
    /// below.
    /// </summary>
    public static GlTexture Hourglass() => Sprite(
        ".kkkkkkkkkkkkkk.",
        ".knnnnnnnnnnnNk.",
        ".kkkkkkkkkkkkkk.",
        "..kwtttttttttk..",
        "..kwttttttttck..",
        "...kwttttttck...",
        "....kwttttck....",
        ".....kwttck.....",
        "......kttk......",
        ".....kwctck.....",
        "....kwccttck....",
        "...kwccctttck...",
        "..kwcctttttttk..",
        ".kkkkkkkkkkkkkk.",
        ".knnnnnnnnnnnNk.",
        ".kkkkkkkkkkkkkk.");

    public static GlTexture Boots() => Sprite(
        "................",
        "................",
        "....kkkkkk......",
        "....kNnnnk......",
        "....kkkkkk......",
        "....knnnnk......",
        "....knnnnk......",
        "....knnnnk......",
        "....knnnnk......",
        "....knnnnk......",
        "....knnnnnk.....",
        "....knnnnnnkk...",
        "....knnnnnnnnkk.",
        "....knnnnnnnnnnk",
        "....kNNNNNNNNNNk",
        "....kkkkkkkkkkkk");

    /// <summary>
    /// The 'T' rows at the top and bottom form the rolled ends around a flat sheet of 't'.
    /// </summary>
    public static GlTexture Map() => Sprite(
        "................",
        "................",
        ".kkkkkkkkkkkkkk.",
        "ktTTTTTTTTTTTTtk",
        ".kkkkkkkkkkkkkk.",
        ".kttttttttttttk.",
        ".ktntttttttrtrk.",
        ".kttnttttttkrtk.",
        ".ktttnnttttrtrk.",
        ".kttttttntttttk.",
        ".kttttttnntttTk.",
        ".kttnntttntttTk.",
        ".kttnttttttttTk.",
        ".kkkkkkkkkkkkkk.",
        "ktTTTTTTTTTTTTtk",
        ".kkkkkkkkkkkkkk.");

    /// <summary>
    /// The 'o', 'y' and 'r' mix at the top forms the flame on the fuse, above a box drawn in 't'
    /// and 'T'.
    /// </summary>
    public static GlTexture Bomb() => Sprite(
        "................",
        ".......k........",
        "......kyk.......",
        ".....kyok..k....",
        ".....koyok.kk...",
        "....korroyokyk..",
        "...koryyoookok..",
        "...koryyyyrook..",
        "....kroyyyrok...",
        ".....kkrrrkk....",
        "..kkkkkkkkkkkk..",
        ".ktkttttttttttk.",
        "kTtkttrrrtttttk.",
        "kTtkttrRrtttttk.",
        ".kTkTTTrTTTTTTk.",
        "..kkkkkkkkkkkk..");
}
