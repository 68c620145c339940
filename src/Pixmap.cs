/*
 * Holds an RGBA image as a byte array that code paints pixel by pixel, then turns it into an
 * OpenGL texture. GlTexture owns the texture id, chooses the filters, sets repeat wrapping, and
 * binds the texture to a chosen unit.
 */
using OpenTK.Graphics.OpenGL4;

namespace Dungeon;

// CPU-side RGBA image; art is painted into it by code and then uploaded as a texture.
public sealed class Pixmap
{
    public readonly int W, H;
    /// <summary>
    /// A new image is all zero, which means transparent black wherever nothing is painted.
    /// </summary>
    private readonly byte[] _px;      // row-major RGBA, row 0 at the top

    public Pixmap(int w, int h) { W = w; H = h; _px = new byte[w * h * 4]; }

    public void Set(int x, int y, int r, int g, int b, int a)
    {
        // The uint cast turns negative coordinates into huge values, so one test rejects both
        // negative and too-large positions. Writes outside the image are dropped.
        if ((uint)x >= W || (uint)y >= H) return;
        int i = (y * W + x) * 4;
        _px[i] = (byte)r; _px[i + 1] = (byte)g; _px[i + 2] = (byte)b; _px[i + 3] = (byte)a;
    }

    public void FillRect(int x, int y, int w, int h, int r, int g, int b, int a)
    {
        // Clipping comes from Set, so a rectangle that hangs off the edge draws only its visible
        // part. A w or h of zero or less draws nothing.
        for (int yy = y; yy < y + h; yy++)
            for (int xx = x; xx < x + w; xx++)
                Set(xx, yy, r, g, b, a);
    }

    // Row 0 goes up first, so it lands at v = 0.
    public GlTexture ToTexture(bool nearest, bool mipmaps) => new GlTexture(W, H, _px, nearest, mipmaps);
}

public sealed class GlTexture
{
    private readonly int _id;

    public GlTexture(int w, int h, byte[] rgba, bool nearest, bool mipmaps)
    {
        _id = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, _id);
        GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, w, h, 0, PixelFormat.Rgba, PixelType.UnsignedByte, rgba);
        int mag = nearest ? (int)TextureMagFilter.Nearest : (int)TextureMagFilter.Linear;
        // With mipmaps, minification is trilinear; without them it uses the same nearest or linear
        // filter as magnification.
        int min = mipmaps ? (int)TextureMinFilter.LinearMipmapLinear : mag;
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, min);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, mag);
        // Repeat wrapping lets surface textures tile across neighbouring faces.
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.Repeat);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.Repeat);
        if (mipmaps) GL.GenerateMipmap(GenerateMipmapTarget.Texture2D);
    }

    public void Bind(TextureUnit unit)
    {
        GL.ActiveTexture(unit);
        GL.BindTexture(TextureTarget.Texture2D, _id);
    }

    public void Dispose() => GL.DeleteTexture(_id);
}
