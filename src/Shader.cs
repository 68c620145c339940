/*
 * Compiles a vertex source and a fragment source, links them into one GL program, and sets its
 * uniforms by name, caching each location after the first lookup. Use must come before Set,
 * because the uniform calls write to whichever program is current.
 */
using System;
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;

namespace Dungeon;

public sealed class Shader
{
    private readonly int _program;
    private readonly Dictionary<string, int> _locations = new();   // Set runs per tile each frame

    public Shader(string vertexSource, string fragmentSource)
    {
        int vs = Compile(ShaderType.VertexShader, vertexSource);
        int fs = Compile(ShaderType.FragmentShader, fragmentSource);
        _program = GL.CreateProgram();
        GL.AttachShader(_program, vs);
        GL.AttachShader(_program, fs);
        GL.LinkProgram(_program);
        // The linked program keeps the compiled code, so the shader objects can be deleted
        // straight away.
        GL.DeleteShader(vs);
        GL.DeleteShader(fs);
        GL.GetProgram(_program, GetProgramParameterName.LinkStatus, out int ok);
        if (ok == 0) throw new InvalidOperationException("shader link failed: " + GL.GetProgramInfoLog(_program));
    }

    private static int Compile(ShaderType type, string source)
    {
        int s = GL.CreateShader(type);
        GL.ShaderSource(s, source);
        GL.CompileShader(s);
        GL.GetShader(s, ShaderParameter.CompileStatus, out int ok);
        // Throws with GL's info log, so a bad source stops construction and carries the compiler
        // message.
        if (ok == 0) throw new InvalidOperationException($"{type} compile failed: " + GL.GetShaderInfoLog(s));
        return s;
    }

    public void Use() => GL.UseProgram(_program);

    private int Loc(string name)
    {
        // A missing or unused uniform returns -1, and that value is cached as well. GL ignores
        // uniform writes to location -1.
        if (!_locations.TryGetValue(name, out int loc)) _locations[name] = loc = GL.GetUniformLocation(_program, name);
        return loc;
    }

    // The shaders multiply row vectors, so the matrix goes up as laid out (transposed for GL).
    public void Set(string name, Matrix4 m) => GL.UniformMatrix4(Loc(name), true, ref m);
    public void Set(string name, Vector3 v) => GL.Uniform3(Loc(name), v);
    public void Set(string name, float v) => GL.Uniform1(Loc(name), v);
    public void Set(string name, int v) => GL.Uniform1(Loc(name), v);

    public void Dispose() => GL.DeleteProgram(_program);
}
