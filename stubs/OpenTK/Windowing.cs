// Stands in for OpenTK 4's OpenTK.Windowing (Common, GraphicsLibraryFramework and Desktop): a
// GameWindow with an OpenGL 3.3 core context, its frame loop and input, over Debian's libglfw.so.3.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.GraphicsLibraryFramework;

namespace OpenTK.Windowing.Common
{
    /// <summary>
    /// Only two states exist here, while OpenTK's enum also has Minimized and Maximized.
    /// </summary>
    public enum WindowState { Normal, Fullscreen }
    public enum InputAction { Release, Press }

    public readonly struct FrameEventArgs
    {
        public FrameEventArgs(double elapsed) { Time = elapsed; }
        public double Time { get; }
    }

    public readonly struct ResizeEventArgs { }

    public readonly struct KeyboardKeyEventArgs
    {
        public KeyboardKeyEventArgs(Keys key) { Key = key; }
        public Keys Key { get; }
    }

    public readonly struct TextInputEventArgs
    {
        public TextInputEventArgs(int unicode) { Unicode = unicode; }
        public int Unicode { get; }
        public string AsString => char.ConvertFromUtf32(Unicode);
    }

    public readonly struct MouseButtonEventArgs
    {
        public MouseButtonEventArgs(MouseButton button) { Button = button; }
        public MouseButton Button { get; }
    }
}

namespace OpenTK.Windowing.GraphicsLibraryFramework
{
    // GLFW's key codes.
    public enum Keys
    {
        Space = 32, A = 65, C = 67, D = 68, E = 69, F = 70, M = 77, Q = 81, S = 83, W = 87,
        Escape = 256, Enter = 257, Tab = 258, Backspace = 259,
        Right = 262, Left = 263, Down = 264, Up = 265, F11 = 300,
    }

    public enum MouseButton { Left = 0 }

    internal static unsafe class Glfw
    {
        private const string Lib = "libglfw.so.3";

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void KeyCallback(IntPtr w, int key, int scancode, int action, int mods);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void CharCallback(IntPtr w, uint codepoint);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void MouseButtonCallback(IntPtr w, int button, int action, int mods);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void SizeCallback(IntPtr w, int width, int height);

        [StructLayout(LayoutKind.Sequential)]
        public struct VideoMode { public int Width, Height, RedBits, GreenBits, BlueBits, RefreshRate; }

        [DllImport(Lib)] public static extern int glfwInit();
        [DllImport(Lib)] public static extern void glfwWindowHint(int hint, int value);
        [DllImport(Lib)] public static extern IntPtr glfwCreateWindow(int w, int h, [MarshalAs(UnmanagedType.LPUTF8Str)] string title, IntPtr monitor, IntPtr share);
        [DllImport(Lib)] public static extern void glfwDestroyWindow(IntPtr w);
        [DllImport(Lib)] public static extern void glfwMakeContextCurrent(IntPtr w);
        [DllImport(Lib)] public static extern void glfwSwapBuffers(IntPtr w);
        [DllImport(Lib)] public static extern void glfwPollEvents();
        [DllImport(Lib)] public static extern int glfwWindowShouldClose(IntPtr w);
        [DllImport(Lib)] public static extern void glfwSetWindowShouldClose(IntPtr w, int value);
        [DllImport(Lib)] public static extern void glfwGetFramebufferSize(IntPtr w, out int width, out int height);
        [DllImport(Lib)] public static extern void glfwGetWindowSize(IntPtr w, out int width, out int height);
        [DllImport(Lib)] public static extern void glfwGetWindowPos(IntPtr w, out int x, out int y);
        [DllImport(Lib)] public static extern void glfwGetCursorPos(IntPtr w, out double x, out double y);
        [DllImport(Lib)] public static extern void glfwSetCursorPos(IntPtr w, double x, double y);
        [DllImport(Lib)] public static extern IntPtr glfwGetPrimaryMonitor();
        [DllImport(Lib)] public static extern VideoMode* glfwGetVideoMode(IntPtr monitor);
        [DllImport(Lib)] public static extern IntPtr glfwGetWindowMonitor(IntPtr w);
        [DllImport(Lib)] public static extern void glfwSetWindowMonitor(IntPtr w, IntPtr monitor, int x, int y, int width, int height, int refresh);
        [DllImport(Lib)] public static extern IntPtr glfwSetKeyCallback(IntPtr w, KeyCallback cb);
        [DllImport(Lib)] public static extern IntPtr glfwSetCharCallback(IntPtr w, CharCallback cb);
        [DllImport(Lib)] public static extern IntPtr glfwSetMouseButtonCallback(IntPtr w, MouseButtonCallback cb);
        [DllImport(Lib)] public static extern IntPtr glfwSetFramebufferSizeCallback(IntPtr w, SizeCallback cb);
    }
}

namespace OpenTK.Windowing.Desktop
{
    public sealed class GameWindowSettings
    {
        public double UpdateFrequency { get; set; }     // frames a second; 0 runs unpaced
    }

    public sealed class NativeWindowSettings
    {
        public Vector2i ClientSize { get; set; } = new(640, 360);
        public string Title { get; set; } = "OpenTK Window";
    }

    public class GameWindow : IDisposable
    {
        private IntPtr _window;
        private readonly double _frequency;
        // Kept in fields so the collector leaves the delegates GLFW calls back into.
        private readonly Glfw.KeyCallback _onKey;
        private readonly Glfw.CharCallback _onChar;
        private readonly Glfw.MouseButtonCallback _onMouse;
        private readonly Glfw.SizeCallback _onSize;
        private int _winX, _winY, _winW, _winH;   // windowed place, restored on leaving full screen

        public GameWindow(GameWindowSettings gameWindowSettings, NativeWindowSettings nativeWindowSettings)
        {
            _frequency = gameWindowSettings.UpdateFrequency;
            if (Glfw.glfwInit() == 0) throw new InvalidOperationException("GLFW could not start (no display?)");
            // OpenTK's defaults: OpenGL 3.3, core profile, forward compatible.
            Glfw.glfwWindowHint(0x22002, 3);        // GLFW_CONTEXT_VERSION_MAJOR
            Glfw.glfwWindowHint(0x22003, 3);        // GLFW_CONTEXT_VERSION_MINOR
            Glfw.glfwWindowHint(0x22008, 0x32001);  // GLFW_OPENGL_PROFILE = GLFW_OPENGL_CORE_PROFILE
            Glfw.glfwWindowHint(0x22006, 1);        // GLFW_OPENGL_FORWARD_COMPAT
            var size = nativeWindowSettings.ClientSize;
            _window = Glfw.glfwCreateWindow(size.X, size.Y, nativeWindowSettings.Title, IntPtr.Zero, IntPtr.Zero);
            if (_window == IntPtr.Zero) throw new InvalidOperationException("GLFW could not open an OpenGL 3.3 window");
            Glfw.glfwMakeContextCurrent(_window);

            _onKey = (w, key, scancode, action, mods) =>
            {
                // Key repeats reach OnKeyDown as well as presses, as in OpenTK. These arguments
                // carry only the key, though, with no IsRepeat, scan code or modifiers to tell a
                // repeat from a press.
                if (action != (int)InputAction.Release)
                    OnKeyDown(new KeyboardKeyEventArgs((Keys)key));
            };
            _onChar = (w, cp) => OnTextInput(new TextInputEventArgs((int)cp));
            _onMouse = (w, button, action, mods) =>
            {
                if (action == (int)InputAction.Press)
                    OnMouseDown(new MouseButtonEventArgs((MouseButton)button));
            };
            // OnResize here fires on framebuffer-size changes, and its arguments hold no size, so
            // handlers must read FramebufferSize. OpenTK raises OnResize from the window-size
            // callback, with the new size in ResizeEventArgs.
            _onSize = (w, width, height) => OnResize(new ResizeEventArgs());
            Glfw.glfwSetKeyCallback(_window, _onKey);
            Glfw.glfwSetCharCallback(_window, _onChar);
            Glfw.glfwSetMouseButtonCallback(_window, _onMouse);
            Glfw.glfwSetFramebufferSizeCallback(_window, _onSize);
        }

        public Vector2i FramebufferSize { get { Glfw.glfwGetFramebufferSize(_window, out int w, out int h); return new(w, h); } }
        public Vector2i ClientSize { get { Glfw.glfwGetWindowSize(_window, out int w, out int h); return new(w, h); } }

        public Vector2 MousePosition
        {
            get { Glfw.glfwGetCursorPos(_window, out double x, out double y); return new((float)x, (float)y); }
            set => Glfw.glfwSetCursorPos(_window, value.X, value.Y);
        }

        public unsafe WindowState WindowState
        {
            get => Glfw.glfwGetWindowMonitor(_window) != IntPtr.Zero ? WindowState.Fullscreen : WindowState.Normal;
            set
            {
                if (value == WindowState) return;
                if (value == WindowState.Fullscreen)
                {
                    Glfw.glfwGetWindowPos(_window, out _winX, out _winY);
                    Glfw.glfwGetWindowSize(_window, out _winW, out _winH);
                    IntPtr monitor = Glfw.glfwGetPrimaryMonitor();
                    Glfw.VideoMode* mode = Glfw.glfwGetVideoMode(monitor);
                    Glfw.glfwSetWindowMonitor(_window, monitor, 0, 0, mode->Width, mode->Height, mode->RefreshRate);
                }
                else Glfw.glfwSetWindowMonitor(_window, IntPtr.Zero, _winX, _winY, _winW, _winH, 0);
            }
        }

        public void Run()
        {
            OnLoad();
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (Glfw.glfwWindowShouldClose(_window) == 0)
            {
                Glfw.glfwPollEvents();
                double now = clock.Elapsed.TotalSeconds;
                var args = new FrameEventArgs(now - last);
                last = now;
                OnUpdateFrame(args);
                OnRenderFrame(args);
                if (_frequency > 0)
                {
                    double wait = 1.0 / _frequency - (clock.Elapsed.TotalSeconds - now);
                    if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                }
            }
            OnUnload();
        }

        public void Close() => Glfw.glfwSetWindowShouldClose(_window, 1);
        public void SwapBuffers() => Glfw.glfwSwapBuffers(_window);

        protected virtual void OnLoad() { }
        protected virtual void OnUnload() { }
        protected virtual void OnResize(ResizeEventArgs e) { }
        protected virtual void OnUpdateFrame(FrameEventArgs args) { }
        protected virtual void OnRenderFrame(FrameEventArgs args) { }
        protected virtual void OnKeyDown(KeyboardKeyEventArgs e) { }
        protected virtual void OnTextInput(TextInputEventArgs e) { }
        protected virtual void OnMouseDown(MouseButtonEventArgs e) { }

        public void Dispose()
        {
            if (_window == IntPtr.Zero) return;
            Glfw.glfwDestroyWindow(_window);
            _window = IntPtr.Zero;
        }
    }
}
