// Stands in for OpenTK 4's OpenTK.Audio.OpenAL: the ALC and AL calls that Audio makes, bound to
// OpenAL Soft's libopenal.so.1. Each enum holds only the members used, at OpenAL's values.
using System;
using System.Runtime.InteropServices;

namespace OpenTK.Audio.OpenAL
{
    public readonly struct ALDevice
    {
        public static readonly ALDevice Null = new(IntPtr.Zero);
        public readonly IntPtr Handle;
        public ALDevice(IntPtr handle) { Handle = handle; }
        public override bool Equals(object? obj) => obj is ALDevice d && Handle == d.Handle;
        public override int GetHashCode() => Handle.GetHashCode();
        public static bool operator ==(ALDevice a, ALDevice b) => a.Handle == b.Handle;
        public static bool operator !=(ALDevice a, ALDevice b) => a.Handle != b.Handle;
    }

    public readonly struct ALContext
    {
        public static readonly ALContext Null = new(IntPtr.Zero);
        public readonly IntPtr Handle;
        public ALContext(IntPtr handle) { Handle = handle; }
        public override bool Equals(object? obj) => obj is ALContext c && Handle == c.Handle;
        public override int GetHashCode() => Handle.GetHashCode();
        public static bool operator ==(ALContext a, ALContext b) => a.Handle == b.Handle;
        public static bool operator !=(ALContext a, ALContext b) => a.Handle != b.Handle;
    }

    public enum ALFormat { Mono16 = 0x1101 }
    public enum ALSourcei { Buffer = 0x1009 }
    public enum ALSourcef { Pitch = 0x1003, Gain = 0x100A }
    public enum ALSourceb { Looping = 0x1007 }
    public enum ALGetSourcei { SourceState = 0x1010 }
    public enum ALSourceState { Playing = 0x1012 }

    public static class ALC
    {
        private const string Lib = "libopenal.so.1";

        [DllImport(Lib)] private static extern IntPtr alcOpenDevice(string? name);
        [DllImport(Lib)] private static extern IntPtr alcCreateContext(IntPtr device, int[]? attrs);
        [DllImport(Lib)] private static extern byte alcMakeContextCurrent(IntPtr context);
        [DllImport(Lib)] private static extern void alcDestroyContext(IntPtr context);
        [DllImport(Lib)] private static extern byte alcCloseDevice(IntPtr device);

        public static ALDevice OpenDevice(string? devicename) => new(alcOpenDevice(devicename));
        public static ALContext CreateContext(ALDevice device, int[]? attributeList) => new(alcCreateContext(device.Handle, attributeList));
        public static bool MakeContextCurrent(ALContext context) => alcMakeContextCurrent(context.Handle) != 0;
        public static void DestroyContext(ALContext context) => alcDestroyContext(context.Handle);
        public static bool CloseDevice(ALDevice device) => alcCloseDevice(device.Handle) != 0;
    }

    public static class AL
    {
        private const string Lib = "libopenal.so.1";

        [DllImport(Lib)] private static extern void alGenSources(int n, out int id);
        [DllImport(Lib)] private static extern void alGenBuffers(int n, out int id);
        [DllImport(Lib)] private static extern void alDeleteBuffers(int n, ref int id);
        [DllImport(Lib)] private static extern void alBufferData(int buffer, int format, short[] data, int size, int freq);
        [DllImport(Lib)] private static extern void alSourcei(int source, int param, int value);
        [DllImport(Lib)] private static extern void alSourcef(int source, int param, float value);
        [DllImport(Lib)] private static extern void alGetSourcei(int source, int param, out int value);
        [DllImport(Lib)] private static extern void alSourcePlay(int source);
        [DllImport(Lib)] private static extern void alSourcePause(int source);
        [DllImport(Lib)] private static extern void alSourceStop(int source);

        public static int GenSource() { alGenSources(1, out int id); return id; }
        public static int GenBuffer() { alGenBuffers(1, out int id); return id; }
        public static void DeleteBuffer(int buffer) => alDeleteBuffers(1, ref buffer);
        public static void BufferData(int bid, ALFormat format, short[] buffer, int freq) => alBufferData(bid, (int)format, buffer, buffer.Length * sizeof(short), freq);
        public static void Source(int sid, ALSourcei param, int value) => alSourcei(sid, (int)param, value);
        public static void Source(int sid, ALSourcef param, float value) => alSourcef(sid, (int)param, value);
        public static void Source(int sid, ALSourceb param, bool value) => alSourcei(sid, (int)param, value ? 1 : 0);
        public static void GetSource(int sid, ALGetSourcei param, out int value) => alGetSourcei(sid, (int)param, out value);
        public static void SourcePlay(int sid) => alSourcePlay(sid);
        public static void SourcePause(int sid) => alSourcePause(sid);
        public static void SourceStop(int sid) => alSourceStop(sid);
    }
}
