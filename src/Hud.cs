/*
 * Keeps a CPU list of overlay vertices for each frame and draws it with a single call. Begin
 * empties the list, switches depth testing off, and loads the projection and texture unit into the
 * shader. Quad and Text add six vertices per rectangle through Rect. End uploads the whole list,
 * draws it and switches depth testing back on. Anything added outside a Begin–End pair is either
 * cleared by the next Begin or drawn late.
 */
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;

namespace Dungeon;

// 2D overlay in framebuffer pixels (origin top-left, y down): quads and text queued between
// Begin and End, drawn in order with one shader over the font atlas.
public sealed class Hud
{
    private const string VS = @"#version 330 core
layout(location=0) in vec2 aPos;
layout(location=1) in vec2 aUV;
layout(location=2) in vec4 aColor;
uniform mat4 uProj;
out vec2 vUV; out vec4 vColor;
void main(){
    vUV = aUV; vColor = aColor;
    gl_Position = vec4(aPos, 0.0, 1.0) * uProj;
}";

    private const string FS = @"#version 330 core
in vec2 vUV; in vec4 vColor;
uniform sampler2D uTex;
out vec4 frag;
void main(){ frag = texture(uTex, vUV) * vColor; }";

    private readonly Font _font;
    private readonly Shader _shader;
    private readonly int _vao, _vbo;
    /// <summary>
    /// One rectangle adds 48 floats, and End divides the total by 8 to get the vertex count.
    /// </summary>
    private readonly List<float> _verts = new();   // x, y, u, v, r, g, b, a

    public Hud(Font font)
    {
        _font = font;
        _shader = new Shader(VS, FS);
        _vao = GL.GenVertexArray();
        _vbo = GL.GenBuffer();
        GL.BindVertexArray(_vao);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _vbo);
        // Offsets of 0, 8 and 16 bytes inside a 32-byte stride match the order in which Rect
        // writes position, uv and colour.
        GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 8 * sizeof(float), 0);
        GL.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, 8 * sizeof(float), 2 * sizeof(float));
        GL.VertexAttribPointer(2, 4, VertexAttribPointerType.Float, false, 8 * sizeof(float), 4 * sizeof(float));
        GL.EnableVertexAttribArray(0);
        GL.EnableVertexAttribArray(1);
        GL.EnableVertexAttribArray(2);
    }

    public void Begin(int w, int h)
    {
        _verts.Clear();
        GL.Disable(EnableCap.DepthTest);
        _shader.Use();
        // Example: in a 1280x720 frame the pixel point (640, 360) maps to clip (0, 0), and (0, 0)
        // maps to the top-left corner.
        _shader.Set("uProj", Matrix4.CreateOrthographicOffCenter(0, w, h, 0, -1, 1));
        _shader.Set("uTex", 0);
    }

    private void Rect(float x, float y, float w, float h, float u0, float v0, float u1, float v1, Vector4 c)
    {
        void V(float px, float py, float u, float v) => _verts.AddRange(new[] { px, py, u, v, c.X, c.Y, c.Z, c.W });
        V(x, y, u0, v0); V(x + w, y, u1, v0); V(x + w, y + h, u1, v1);
        V(x, y, u0, v0); V(x + w, y + h, u1, v1); V(x, y + h, u0, v1);
    }

    public void Quad(float x, float y, float w, float h, Vector4 color)
    {
        // All six vertices sample the same atlas point, so the quad shows that texel multiplied by
        // color.
        _font.SolidUV(out float u, out float v);
        Rect(x, y, w, h, u, v, u, v, color);
    }

    public void Text(string s, float x, float y, float scale, Vector4 color)
    {
        // Text is monospaced: character i is a size-by-size square at x + i * size, with no
        // kerning or line breaks.
        float size = Font.Cell * scale;
        for (int i = 0; i < s.Length; i++)
        {
            _font.CellUV(s[i], out float u0, out float v0, out float u1, out float v1);
            Rect(x + i * size, y, size, size, u0, v0, u1, v1, color);
        }
    }

    public float TextWidth(string s, float scale) => Font.Cell * scale * s.Length;

    /// <summary>
    /// The string starts half its TextWidth to the left of cx.
    /// </summary>
    public void TextCentered(string s, float cx, float y, float scale, Vector4 color) => Text(s, cx - TextWidth(s, scale) / 2f, y, scale, color);

    public void End()
    {
        var data = _verts.ToArray();
        _font.Atlas.Bind(TextureUnit.Texture0);
        GL.BindVertexArray(_vao);
        // BufferData acts on the ArrayBuffer binding, which the VAO does not store, so the buffer
        // is bound again before the upload.
        GL.BindBuffer(BufferTarget.ArrayBuffer, _vbo);
        GL.BufferData(BufferTarget.ArrayBuffer, data.Length * sizeof(float), data, BufferUsageHint.DynamicDraw);
        GL.DrawArrays(PrimitiveType.Triangles, 0, data.Length / 8);
        GL.Enable(EnableCap.DepthTest);
    }
}
