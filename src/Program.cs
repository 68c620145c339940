/*
 * Opens a 1280x720 window, turns on capture if asked, and runs the game loop until the window
 * closes.
 */
using System;
using OpenTK.Mathematics;
using OpenTK.Windowing.Desktop;

namespace Dungeon;

public static class Program
{
    public static void Main()
    {
        var nws = new NativeWindowSettings { ClientSize = new Vector2i(1280, 720), Title = "Torchlight Depths" };
        using var game = new Game(new GameWindowSettings { UpdateFrequency = 60 }, nws);
        string? dir = Environment.GetEnvironmentVariable("CAPTURE_DIR");
        // Capture is turned on only when CAPTURE_DIR is set and not empty.
        if (!string.IsNullOrEmpty(dir)) game.EnableCapture(dir);
        game.Run();
    }
}
