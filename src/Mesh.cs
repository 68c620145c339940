/*
 * Builds fixed triangle meshes on the CPU as interleaved floats and uploads each one once. Quad
 * turns four corners and one normal into two triangles with fixed uvs. Cube joins six such faces,
 * and the tile and billboard factories each wrap a single face. The private constructor owns the
 * resulting vertex array and buffer until Dispose, and Draw binds the array and draws every vertex
 * as triangles.
 */
using OpenTK.Graphics.OpenGL4;

namespace Dungeon;

// Triangles with position (location 0), normal (1) and uv (2), as WorldVS reads them.
public sealed class Mesh
{
    private readonly int _vao, _vbo, _count;

    private Mesh(float[] v)
    {
        // Eight floats per vertex: a cube's 288 floats give 36 vertices.
        _count = v.Length / 8;
        _vao = GL.GenVertexArray();
        _vbo = GL.GenBuffer();
        GL.BindVertexArray(_vao);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _vbo);
        // StaticDraw: the data is written here once and never updated.
        GL.BufferData(BufferTarget.ArrayBuffer, v.Length * sizeof(float), v, BufferUsageHint.StaticDraw);
        GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 8 * sizeof(float), 0);
        GL.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, 8 * sizeof(float), 3 * sizeof(float));
        GL.VertexAttribPointer(2, 2, VertexAttribPointerType.Float, false, 8 * sizeof(float), 6 * sizeof(float));
        GL.EnableVertexAttribArray(0);
        GL.EnableVertexAttribArray(1);
        GL.EnableVertexAttribArray(2);
    }

    public void Draw()
    {
        GL.BindVertexArray(_vao);
        GL.DrawArrays(PrimitiveType.Triangles, 0, _count);
    }

    public void Dispose()
    {
        GL.DeleteBuffer(_vbo);
        GL.DeleteVertexArray(_vao);
    }

    // Two triangles over the corners a, b, c, d (counter-clockwise), uvs (0,1) (1,1) (1,0) (0,0).
    private static float[] Quad(float[] a, float[] b, float[] c, float[] d, float nx, float ny, float nz)
    {
        // Corners a and c belong to both triangles, so one quad costs six vertices instead of
        // four.
        float[][] p = { a, b, c, a, c, d };
        float[][] uv = { new[] { 0f, 1f }, new[] { 1f, 1f }, new[] { 1f, 0f }, new[] { 0f, 1f }, new[] { 1f, 0f }, new[] { 0f, 0f } };
        var v = new float[48];
        for (int i = 0; i < 6; i++)
        {
            v[i * 8] = p[i][0]; v[i * 8 + 1] = p[i][1]; v[i * 8 + 2] = p[i][2];
            v[i * 8 + 3] = nx; v[i * 8 + 4] = ny; v[i * 8 + 5] = nz;
            v[i * 8 + 6] = uv[i][0]; v[i * 8 + 7] = uv[i][1];
        }
        return v;
    }

    private static float[] P(float x, float y, float z) => new[] { x, y, z };

    // The unit cube 0..1; each side face has v = 0 at its top.
    public static Mesh Cube()
    {
        var faces = new[]
        {
            Quad(P(0, 0, 1), P(1, 0, 1), P(1, 1, 1), P(0, 1, 1), 0, 0, 1),    // +z
            Quad(P(1, 0, 0), P(0, 0, 0), P(0, 1, 0), P(1, 1, 0), 0, 0, -1),   // -z
            Quad(P(1, 0, 1), P(1, 0, 0), P(1, 1, 0), P(1, 1, 1), 1, 0, 0),    // +x
            Quad(P(0, 0, 0), P(0, 0, 1), P(0, 1, 1), P(0, 1, 0), -1, 0, 0),   // -x
            Quad(P(0, 1, 1), P(1, 1, 1), P(1, 1, 0), P(0, 1, 0), 0, 1, 0),    // +y
            Quad(P(0, 0, 0), P(1, 0, 0), P(1, 0, 1), P(0, 0, 1), 0, -1, 0),   // -y
        };
        // Each face is 48 floats, copied back to back in the listed face order.
        var v = new float[faces.Length * 48];
        for (int i = 0; i < faces.Length; i++) faces[i].CopyTo(v, i * 48);
        return new Mesh(v);
    }

    public static Mesh FloorTile() => new(Quad(P(0, 0, 1), P(1, 0, 1), P(1, 0, 0), P(0, 0, 0), 0, 1, 0));
    /// <summary>
    /// Lies in the same y = 0 plane as FloorTile, but with its corners in the opposite order and a
    /// downward normal, so it faces down.
    /// </summary>
    public static Mesh CeilTile() => new(Quad(P(0, 0, 0), P(1, 0, 0), P(1, 0, 1), P(0, 0, 1), 0, -1, 0));
    /// <summary>
    /// Centred on x = 0 with its base at y = 0 and a height of 1. The bottom corners get v = 1,
    /// which is the last row of a Pixmap-built image.
    /// </summary>
    public static Mesh Billboard() => new(Quad(P(-0.5f, 0, 0), P(0.5f, 0, 0), P(0.5f, 1, 0), P(-0.5f, 1, 0), 0, 0, 1));
}
