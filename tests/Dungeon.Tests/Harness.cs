using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Dungeon;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;
using OpenTK.Windowing.GraphicsLibraryFramework;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dungeon.Tests;

// Drives the real Game in an (Xvfb) window, as GameWindow.Run would, through reflection.
internal static class Harness
{
    private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    // The save goes to a scratch application-data folder, never the player's.
    [ModuleInitializer]
    internal static void KeepRealSaveAway()
    {
        string dir = Path.Combine(Path.GetTempPath(), "torchlight-tests-" + Environment.ProcessId);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        Environment.SetEnvironmentVariable("HOME", dir);
    }

    // As Program does: a 1280x720 window titled "Torchlight Depths"; then the window's OnLoad.
    public static Game Start()
    {
        var nws = new NativeWindowSettings { ClientSize = new Vector2i(1280, 720), Title = "Torchlight Depths" };
        var g = new Game(new GameWindowSettings { UpdateFrequency = 60 }, nws);
        Call(g, "OnLoad");
        return g;
    }

    public static void Stop(Game g)
    {
        Call(g, "OnUnload");
        g.Dispose();
    }

    public static object? Call(object g, string name, params object[] args) => g.GetType().GetMethod(name, All)!.Invoke(g, args);
    public static T Get<T>(object g, string field) => (T)g.GetType().GetField(field, All)!.GetValue(g)!;
    public static void Set(object g, string field, object value) => g.GetType().GetField(field, All)!.SetValue(g, value);

    public static void Key(Game g, Keys k) => Call(g, "OnKeyDown", new KeyboardKeyEventArgs(k));
    public static void Type(Game g, string s) { foreach (char c in s) Call(g, "OnTextInput", new TextInputEventArgs(c)); }

    // A few frames, long enough for any glide to finish.
    public static void Frames(Game g, int n = 20)
    {
        for (int i = 0; i < n; i++)
        {
            Call(g, "OnUpdateFrame", new FrameEventArgs(1 / 60.0));
            Call(g, "OnRenderFrame", new FrameEventArgs(1 / 60.0));
        }
    }

    // From the title menu to a fresh hero at depth 1.
    public static Game NewRun()
    {
        SaveSystem.Delete();
        var g = Start();
        Key(g, Keys.Enter);        // NEW GAME (no save, so it is the first entry)
        Key(g, Keys.Enter);        // BEGIN
        return g;
    }

    public static int Px(Game g) => Get<int>(g, "_px");
    public static int Py(Game g) => Get<int>(g, "_py");
    public static Level Level(Game g) => Get<Level>(g, "_level");
    public static readonly int[] DX = { 0, 1, 0, -1 }, DY = { -1, 0, 1, 0 };

    // Turns the hero, without a glide, to face an open cell; returns that cell.
    public static (int x, int y) FaceOpen(Game g)
    {
        for (int d = 0; d < 4; d++)
        {
            int x = Px(g) + DX[d], y = Py(g) + DY[d];
            if (Level(g).At(x, y) == Tile.Floor) { Set(g, "_dir", d); return (x, y); }
        }
        throw new InvalidOperationException("hero is walled in");
    }
}
