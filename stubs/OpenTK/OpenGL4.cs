// Stands in for OpenTK 4's OpenTK.Graphics.OpenGL4: the GL calls Torchlight Depths makes, bound to
// Mesa's libGL.so.1. Each enum holds only the members used, at OpenGL's values.
using System;
using System.Runtime.InteropServices;
using OpenTK.Mathematics;

namespace OpenTK.Graphics.OpenGL4
{
    public enum EnableCap { DepthTest = 0x0B71, Blend = 0x0BE2 }
    public enum BlendingFactor { SrcAlpha = 0x0302, OneMinusSrcAlpha = 0x0303 }
    [Flags] public enum ClearBufferMask { DepthBufferBit = 0x0100, ColorBufferBit = 0x4000 }
    public enum PixelStoreParameter { UnpackAlignment = 0x0CF5, PackAlignment = 0x0D05 }
    public enum PixelFormat { Rgba = 0x1908 }
    public enum PixelInternalFormat { Rgba = 0x1908 }
    public enum PixelType { UnsignedByte = 0x1401 }
    public enum TextureUnit { Texture0 = 0x84C0, Texture1 = 0x84C1 }
    public enum TextureTarget { Texture2D = 0x0DE1 }
    public enum GenerateMipmapTarget { Texture2D = 0x0DE1 }
    public enum TextureParameterName { TextureMagFilter = 0x2800, TextureMinFilter = 0x2801, TextureWrapS = 0x2802, TextureWrapT = 0x2803 }
    public enum TextureMagFilter { Nearest = 0x2600, Linear = 0x2601 }
    public enum TextureMinFilter { LinearMipmapLinear = 0x2703 }
    public enum TextureWrapMode { Repeat = 0x2901 }
    public enum ShaderType { FragmentShader = 0x8B30, VertexShader = 0x8B31 }
    public enum ShaderParameter { CompileStatus = 0x8B81 }
    public enum GetProgramParameterName { LinkStatus = 0x8B82 }
    public enum BufferTarget { ArrayBuffer = 0x8892 }
    public enum BufferUsageHint { StaticDraw = 0x88E4, DynamicDraw = 0x88E8 }
    public enum VertexAttribPointerType { Float = 0x1406 }
    public enum PrimitiveType { Triangles = 0x0004 }

    public static unsafe class GL
    {
        /// <summary>
        /// Each call binds straight to a symbol exported by libGL.so.1. OpenTK instead loads its
        /// entry points through the window's context (GLFW's proc-address lookup). Here, a function
        /// the library does not export throws EntryPointNotFoundException when it is first called.
        /// </summary>
        private const string Lib = "libGL.so.1";

        [DllImport(Lib)] private static extern void glClearColor(float r, float g, float b, float a);
        [DllImport(Lib)] private static extern void glEnable(int cap);
        [DllImport(Lib)] private static extern void glDisable(int cap);
        [DllImport(Lib)] private static extern void glBlendFunc(int s, int d);
        [DllImport(Lib)] private static extern void glViewport(int x, int y, int w, int h);
        [DllImport(Lib)] private static extern void glClear(int mask);
        [DllImport(Lib)] private static extern void glPixelStorei(int p, int v);
        [DllImport(Lib)] private static extern void glReadPixels(int x, int y, int w, int h, int f, int t, byte* px);
        [DllImport(Lib)] private static extern void glGenTextures(int n, int* ids);
        [DllImport(Lib)] private static extern void glDeleteTextures(int n, int* ids);
        [DllImport(Lib)] private static extern void glBindTexture(int target, int id);
        [DllImport(Lib)] private static extern void glActiveTexture(int unit);
        [DllImport(Lib)] private static extern void glTexImage2D(int target, int level, int ifmt, int w, int h, int border, int f, int t, byte* px);
        [DllImport(Lib)] private static extern void glTexParameteri(int target, int name, int v);
        [DllImport(Lib)] private static extern void glGenerateMipmap(int target);
        [DllImport(Lib)] private static extern int glCreateShader(int type);
        [DllImport(Lib)] private static extern void glShaderSource(int s, int count, IntPtr* src, int* len);
        [DllImport(Lib)] private static extern void glCompileShader(int s);
        [DllImport(Lib)] private static extern void glGetShaderiv(int s, int p, int* v);
        [DllImport(Lib)] private static extern void glGetShaderInfoLog(int s, int max, int* len, byte* log);
        [DllImport(Lib)] private static extern void glDeleteShader(int s);
        [DllImport(Lib)] private static extern int glCreateProgram();
        [DllImport(Lib)] private static extern void glAttachShader(int p, int s);
        [DllImport(Lib)] private static extern void glLinkProgram(int p);
        [DllImport(Lib)] private static extern void glGetProgramiv(int p, int n, int* v);
        [DllImport(Lib)] private static extern void glGetProgramInfoLog(int p, int max, int* len, byte* log);
        [DllImport(Lib)] private static extern void glDeleteProgram(int p);
        [DllImport(Lib)] private static extern void glUseProgram(int p);
        [DllImport(Lib)] private static extern int glGetUniformLocation(int p, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
        [DllImport(Lib)] private static extern void glUniformMatrix4fv(int loc, int count, byte transpose, float* v);
        [DllImport(Lib)] private static extern void glUniform3f(int loc, float x, float y, float z);
        [DllImport(Lib)] private static extern void glUniform1f(int loc, float v);
        [DllImport(Lib)] private static extern void glUniform1i(int loc, int v);
        [DllImport(Lib)] private static extern void glGenVertexArrays(int n, int* ids);
        [DllImport(Lib)] private static extern void glDeleteVertexArrays(int n, int* ids);
        [DllImport(Lib)] private static extern void glBindVertexArray(int id);
        [DllImport(Lib)] private static extern void glGenBuffers(int n, int* ids);
        [DllImport(Lib)] private static extern void glDeleteBuffers(int n, int* ids);
        [DllImport(Lib)] private static extern void glBindBuffer(int target, int id);
        [DllImport(Lib)] private static extern void glBufferData(int target, IntPtr size, float* data, int usage);
        [DllImport(Lib)] private static extern void glVertexAttribPointer(int index, int size, int type, byte norm, int stride, IntPtr offset);
        [DllImport(Lib)] private static extern void glEnableVertexAttribArray(int index);
        [DllImport(Lib)] private static extern void glDrawArrays(int mode, int first, int count);

        public static void ClearColor(float r, float g, float b, float a) => glClearColor(r, g, b, a);
        public static void Enable(EnableCap cap) => glEnable((int)cap);
        public static void Disable(EnableCap cap) => glDisable((int)cap);
        public static void BlendFunc(BlendingFactor s, BlendingFactor d) => glBlendFunc((int)s, (int)d);
        public static void Viewport(int x, int y, int width, int height) => glViewport(x, y, width, height);
        public static void Clear(ClearBufferMask mask) => glClear((int)mask);
        public static void PixelStore(PixelStoreParameter pname, int param) => glPixelStorei((int)pname, param);

        public static void ReadPixels(int x, int y, int width, int height, PixelFormat format, PixelType type, byte[] pixels)
        {
            fixed (byte* p = pixels) glReadPixels(x, y, width, height, (int)format, (int)type, p);
        }

        public static int GenTexture() { int id; glGenTextures(1, &id); return id; }
        public static void DeleteTexture(int texture) => glDeleteTextures(1, &texture);
        public static void BindTexture(TextureTarget target, int texture) => glBindTexture((int)target, texture);
        public static void ActiveTexture(TextureUnit texture) => glActiveTexture((int)texture);

        public static void TexImage2D(TextureTarget target, int level, PixelInternalFormat internalformat, int width, int height,
                                      int border, PixelFormat format, PixelType type, byte[] pixels)
        {
            fixed (byte* p = pixels) glTexImage2D((int)target, level, (int)internalformat, width, height, border, (int)format, (int)type, p);
        }

        public static void TexParameter(TextureTarget target, TextureParameterName pname, int param) => glTexParameteri((int)target, (int)pname, param);
        public static void GenerateMipmap(GenerateMipmapTarget target) => glGenerateMipmap((int)target);

        public static int CreateShader(ShaderType type) => glCreateShader((int)type);

        public static void ShaderSource(int shader, string source)
        {
            IntPtr s = Marshal.StringToCoTaskMemUTF8(source);
            try { glShaderSource(shader, 1, &s, null); }
            finally { Marshal.FreeCoTaskMem(s); }
        }

        public static void CompileShader(int shader) => glCompileShader(shader);
        public static void GetShader(int shader, ShaderParameter pname, out int @params) { int v; glGetShaderiv(shader, (int)pname, &v); @params = v; }

        public static string GetShaderInfoLog(int shader)
        {
            // A log longer than this 4096-byte buffer is cut short here. OpenTK first asks GL for
            // the log's length and returns the whole log.
            var buf = new byte[4096]; int len;
            fixed (byte* p = buf) glGetShaderInfoLog(shader, buf.Length, &len, p);
            return System.Text.Encoding.UTF8.GetString(buf, 0, len);
        }

        public static void DeleteShader(int shader) => glDeleteShader(shader);
        public static int CreateProgram() => glCreateProgram();
        public static void AttachShader(int program, int shader) => glAttachShader(program, shader);
        public static void LinkProgram(int program) => glLinkProgram(program);
        public static void GetProgram(int program, GetProgramParameterName pname, out int @params) { int v; glGetProgramiv(program, (int)pname, &v); @params = v; }

        public static string GetProgramInfoLog(int program)
        {
            // The program log has the same 4096-byte cap as the shader log. OpenTK sizes its
            // buffer from the log length that the program reports.
            var buf = new byte[4096]; int len;
            fixed (byte* p = buf) glGetProgramInfoLog(program, buf.Length, &len, p);
            return System.Text.Encoding.UTF8.GetString(buf, 0, len);
        }

        public static void DeleteProgram(int program) => glDeleteProgram(program);
        public static void UseProgram(int program) => glUseProgram(program);
        public static int GetUniformLocation(int program, string name) => glGetUniformLocation(program, name);

        public static void UniformMatrix4(int location, bool transpose, ref Matrix4 matrix)
        {
            fixed (Matrix4* m = &matrix) glUniformMatrix4fv(location, 1, (byte)(transpose ? 1 : 0), (float*)m);
        }

        public static void Uniform3(int location, Vector3 vector) => glUniform3f(location, vector.X, vector.Y, vector.Z);
        public static void Uniform1(int location, float v0) => glUniform1f(location, v0);
        public static void Uniform1(int location, int v0) => glUniform1i(location, v0);

        public static int GenVertexArray() { int id; glGenVertexArrays(1, &id); return id; }
        public static void DeleteVertexArray(int array) => glDeleteVertexArrays(1, &array);
        public static void BindVertexArray(int array) => glBindVertexArray(array);
        public static int GenBuffer() { int id; glGenBuffers(1, &id); return id; }
        public static void DeleteBuffer(int buffer) => glDeleteBuffers(1, &buffer);
        public static void BindBuffer(BufferTarget target, int buffer) => glBindBuffer((int)target, buffer);

        public static void BufferData(BufferTarget target, int size, float[] data, BufferUsageHint usage)
        {
            fixed (float* p = data) glBufferData((int)target, (IntPtr)size, p, (int)usage);
        }

        public static void VertexAttribPointer(int index, int size, VertexAttribPointerType type, bool normalized, int stride, int offset)
            => glVertexAttribPointer(index, size, (int)type, (byte)(normalized ? 1 : 0), stride, (IntPtr)offset);

        public static void EnableVertexAttribArray(int index) => glEnableVertexAttribArray(index);
        public static void DrawArrays(PrimitiveType mode, int first, int count) => glDrawArrays((int)mode, first, count);
    }
}
