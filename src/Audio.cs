/*
 * Synthesizes each sound effect and an ambient drone as 16-bit mono PCM at 44.1 kHz, then plays
 * them through OpenAL. The constructor opens the default device, creates a pool of 24 sources,
 * builds one buffer per Sound through Build and Buf, and starts the looping ambient source. _ok
 * becomes true only if all of that succeeds. Play, SetMusic and Dispose return early while it is
 * false, and ToggleMusic then only flips its flag. Play takes an idle pooled source or falls back
 * to round-robin. Music has its own lazily created source, which SetMusic reloads and ToggleMusic
 * pauses or resumes.
 */
using System;
using System.Collections.Generic;
using OpenTK.Audio.OpenAL;

namespace Dungeon;

/// <summary>
/// Build gives each member its own buffer, and Play ignores any value that has no buffer.
/// </summary>
public enum Sound { Step, Bump, Swing, Hit, Kill, Hurt, Gold, Potion, Power, Descend, Death }

// PCM buffers are generated procedurally at startup, so no asset files are needed.
public sealed class Audio : IDisposable
{
    /// <summary>
    /// Sample rate in Hz, shared by every buffer upload and by N. For example, N(0.10) gives 4410
    /// samples.
    /// </summary>
    private const int SR = 44100;
    /// <summary>
    /// Set only after the constructor has created the device, context, pool, buffers and ambient
    /// loop without throwing.
    /// </summary>
    private bool _ok;
    private ALDevice _device;
    private ALContext _context;
    private readonly Dictionary<Sound, int> _buffers = new();
    private int[] _sources;          // simple round-robin pool for sound effects
    /// <summary>
    /// Pool slot to take over when every source is playing. It wraps modulo the pool length.
    /// </summary>
    private int _next;
    private int _ambientSource = -1; // dedicated loop
    private int _musicSource = -1;   // dedicated streaming music source
    private int _musicBuffer = -1;
    private bool _musicOn = true;
    /// <summary>
    /// Fixed seed, so the noise baked into the buffers and the pitch-jitter sequence repeat on each
    /// run. Synthesis and Play share this generator.
    /// </summary>
    private readonly Random _rng = new(777);

    public bool MusicOn => _musicOn;

    /// <summary>
    /// Any failure leaves the object inert instead of throwing. A null device name asks OpenAL for
    /// its default device.
    /// </summary>
    public Audio()
    {
        try
        {
            _device = ALC.OpenDevice(null);
            // These early returns leave _ok false, just like the catch.
            if (_device == ALDevice.Null) return;
            _context = ALC.CreateContext(_device, (int[])null);
            if (_context == ALContext.Null) return;
            // The context must be current before any source or buffer is generated, so the pool
            // and Build come after this call.
            ALC.MakeContextCurrent(_context);
            _sources = new int[24];
            for (int i = 0; i < _sources.Length; i++) _sources[i] = AL.GenSource();
            // Build and StartAmbient both draw from _rng, so their order decides which random
            // values each buffer gets.
            Build();
            StartAmbient();
            _ok = true;
        }
        catch { _ok = false; }
    }

    private void Build()
    {
        _buffers[Sound.Step] = Buf(Step());
        _buffers[Sound.Bump] = Buf(Bump());
        _buffers[Sound.Swing] = Buf(Swing());
        _buffers[Sound.Hit] = Buf(Hit());
        _buffers[Sound.Kill] = Buf(Kill());
        _buffers[Sound.Hurt] = Buf(Hurt());
        _buffers[Sound.Gold] = Buf(Gold());
        _buffers[Sound.Potion] = Buf(Potion());
        _buffers[Sound.Power] = Buf(Power());
        _buffers[Sound.Descend] = Buf(Descend());
        _buffers[Sound.Death] = Buf(Death());
    }

    /// <summary>
    /// Uploads one mono 16-bit clip at SR and returns the OpenAL buffer name, which the caller must
    /// keep.
    /// </summary>
    private int Buf(short[] pcm) { int b = AL.GenBuffer(); AL.BufferData(b, ALFormat.Mono16, pcm, SR); return b; }

    /// <summary>
    /// pitchJitter scales a uniform offset around 1, so a jitter of 0.1 gives a pitch between 0.9
    /// and 1.1.
    /// </summary>
    public void Play(Sound s, float gain = 1f, float pitchJitter = 0f)
    {
        if (!_ok) return;
        if (!_buffers.TryGetValue(s, out int buf)) return;
        // find an idle pooled source, else reuse round-robin
        int src = -1;
        // Takes the first source that is not in the Playing state, so stopped, paused or
        // never-used sources are reused first.
        for (int i = 0; i < _sources.Length; i++)
        {
            AL.GetSource(_sources[i], ALGetSourcei.SourceState, out int state);
            if (state != (int)ALSourceState.Playing) { src = _sources[i]; break; }
        }
        // When all 24 sources are busy, the round-robin slot is taken, which cuts off whatever it
        // was playing.
        if (src == -1) { src = _sources[_next]; _next = (_next + 1) % _sources.Length; }
        float pitch = 1f + ((float)_rng.NextDouble() * 2f - 1f) * pitchJitter;
        AL.Source(src, ALSourcei.Buffer, buf);
        AL.Source(src, ALSourcef.Gain, gain);
        // A jitter of 1 or more can produce a pitch of zero or below, so such values fall back to
        // normal pitch.
        AL.Source(src, ALSourcef.Pitch, pitch <= 0f ? 1f : pitch);
        AL.SourcePlay(src);
    }

    // Streams the computed music buffer (looping) on a dedicated source.
    public void SetMusic(short[] pcm)
    {
        // Null or empty PCM is ignored, and any current music keeps playing.
        if (!_ok || pcm == null || pcm.Length == 0) return;
        try
        {
            if (_musicSource == -1) _musicSource = AL.GenSource();
            // The source is stopped and detached from its buffer before the old buffer is deleted,
            // because a buffer still attached to a source cannot be deleted.
            AL.SourceStop(_musicSource);
            AL.Source(_musicSource, ALSourcei.Buffer, 0);
            if (_musicBuffer != -1) AL.DeleteBuffer(_musicBuffer);
            _musicBuffer = AL.GenBuffer();
            AL.BufferData(_musicBuffer, ALFormat.Mono16, pcm, SR);
            AL.Source(_musicSource, ALSourcei.Buffer, _musicBuffer);
            AL.Source(_musicSource, ALSourceb.Looping, true);
            AL.Source(_musicSource, ALSourcef.Gain, 0.5f);
            // With music toggled off, the new track is loaded but left stopped until ToggleMusic
            // starts it.
            if (_musicOn) AL.SourcePlay(_musicSource);
        }
        catch { }
    }

    /// <summary>
    /// Flips the flag even when audio failed or no music is set, so the choice carries over to a
    /// later SetMusic. Returns the new state.
    /// </summary>
    public bool ToggleMusic()
    {
        _musicOn = !_musicOn;
        if (_ok && _musicSource != -1)
        {
            try
            {
                // Pause keeps the play position, so turning music back on resumes where it
                // stopped.
                if (_musicOn) AL.SourcePlay(_musicSource);
                else AL.SourcePause(_musicSource);
            }
            catch { }
        }
        return _musicOn;
    }

    /// <summary>
    /// Runs inside the constructor's try, so an exception here also leaves _ok false. Gain 0.35
    /// sits below effects played at the default gain of 1.
    /// </summary>
    private void StartAmbient()
    {
        int buf = Buf(Ambient());
        _ambientSource = AL.GenSource();
        AL.Source(_ambientSource, ALSourcei.Buffer, buf);
        AL.Source(_ambientSource, ALSourceb.Looping, true);
        AL.Source(_ambientSource, ALSourcef.Gain, 0.35f);
        AL.SourcePlay(_ambientSource);
    }

    // ---- synthesis helpers ----

    internal static short[] Finish(float[] f, float gain = 0.9f)
    {
        short[] o = new short[f.Length];
        for (int i = 0; i < f.Length; i++)
        {
            // tanh soft-clips, so loud sums saturate smoothly instead of wrapping. For example,
            // input 1 with gain 0.9 gives tanh(0.9)·0.95 ≈ 0.68, which is about 22297.
            float v = (float)Math.Tanh(f[i] * gain) * 0.95f;
            // tanh output already lies within ±0.95, so the clamp only guards the range.
            o[i] = (short)(Math.Clamp(v, -1f, 1f) * 32767);
        }
        return o;
    }

    /// <summary>
    /// Truncates toward zero, so N(0.006) = 264 samples.
    /// </summary>
    internal static int N(double seconds) => (int)(seconds * SR);

    // attack/decay envelope
    private static float Env(int i, int len, double attack, double decayPow)
    {
        // t is progress through the clip from 0 to 1, while attack is in seconds. Gain ramps
        // linearly to 1 over the attack, then is multiplied by (1-t)^decayPow. For example,
        // halfway through with decayPow 2, d = 0.25.
        double t = (double)i / len;
        // An attack of zero or less means full level from the first sample.
        double a = attack <= 0 ? 1 : Math.Min(1, (i / (double)SR) / attack);
        double d = Math.Pow(1 - t, decayPow);
        return (float)(a * d);
    }

    /// <summary>
    /// Uniform in [-1, 1), drawn from the shared seeded generator.
    /// </summary>
    private float Rand() => (float)_rng.NextDouble() * 2f - 1f;

    // filtered noise tick (footstep)
    private short[] Step()
    {
        int len = N(0.10);
        float[] f = new float[len];
        float lp = 0;
        for (int i = 0; i < len; i++)
        {
            float n = Rand();
            // One-pole low-pass: lp moves 15% of the way toward each new noise sample, which dulls
            // the hiss.
            lp += (n - lp) * 0.15f;
            double t = i / (double)SR;
            float low = (float)Math.Sin(2 * Math.PI * 95 * t);
            f[i] = (lp * 0.7f + low * 0.5f) * Env(i, len, 0.002, 2.2);
        }
        return Finish(f, 0.8f);
    }

    private short[] Bump()
    {
        int len = N(0.16);
        float[] f = new float[len];
        float lp = 0;
        for (int i = 0; i < len; i++)
        {
            float n = Rand();
            // The 0.08 factor smooths the noise more than Step does, and the 62 Hz sine carries
            // more weight.
            lp += (n - lp) * 0.08f;
            double t = i / (double)SR;
            float low = (float)Math.Sin(2 * Math.PI * 62 * t);
            f[i] = (lp * 0.5f + low * 0.7f) * Env(i, len, 0.002, 2.6);
        }
        return Finish(f, 0.9f);
    }

    private short[] Swing()
    {
        int len = N(0.20);
        float[] f = new float[len];
        float lp = 0;
        float hp = 0;
        for (int i = 0; i < len; i++)
        {
            float n = Rand();
            // lp tracks the noise slowly, so n - lp leaves mainly the fast-changing part.
            lp += (n - lp) * 0.5f;
            hp = n - lp;                    // crude high-pass via difference
            // Unlike the other synths, t here runs from 0 to 1 over the clip, so the sine arc
            // starts and ends at zero without Env.
            double t = (double)i / len;
            float arc = (float)Math.Sin(Math.PI * t);
            f[i] = hp * arc * 0.9f;
        }
        return Finish(f, 0.7f);
    }

    private short[] Hit()
    {
        int len = N(0.14);
        float[] f = new float[len];
        for (int i = 0; i < len; i++)
        {
            double t = i / (double)SR;
            // Sweeps linearly from 200 Hz down to 80 Hz over the clip.
            double freq = 200 - 120 * ((double)i / len);
            float sq = Math.Sin(2 * Math.PI * freq * t) > 0 ? 1f : -1f;
            // Only the first 264 samples get raw noise, which adds a click at the onset.
            float crunch = i < N(0.006) ? Rand() : 0f;
            f[i] = (sq * 0.6f + crunch * 0.8f) * Env(i, len, 0.001, 2.0);
        }
        return Finish(f, 1.1f);
    }

    private short[] Kill()
    {
        int len = N(0.35);
        float[] f = new float[len];
        float noise = 0;
        for (int i = 0; i < len; i++)
        {
            double t = i / (double)SR;
            double freq = 320 - 240 * ((double)i / len);
            // asin(sin) scaled by 2/π folds the sine into a triangle wave in [-1, 1], the same
            // shape as Tone's "tri".
            float tri = (float)(Math.Asin(Math.Sin(2 * Math.PI * freq * t)) * (2 / Math.PI));
            float n = Rand();
            noise += (n - noise) * 0.2f;
            f[i] = (tri * 0.6f + noise * 0.4f) * Env(i, len, 0.002, 1.6);
        }
        return Finish(f, 0.9f);
    }

    private short[] Hurt()
    {
        int len = N(0.28);
        float[] f = new float[len];
        for (int i = 0; i < len; i++)
        {
            double t = i / (double)SR;
            float sq = Math.Sin(2 * Math.PI * 150 * t) > 0 ? 1f : -1f;
            float crunch = Rand() * 0.3f;
            f[i] = (sq + crunch) * Env(i, len, 0.001, 1.8);
        }
        return Finish(f, 1.0f);
    }

    private short[] Gold()
    {
        // Two sine blips are joined by Concat, and Finish clips the combined clip once.
        float[] a = Tone(1200, 0.06, "sine", 0.001, 2);
        float[] b = Tone(1850, 0.09, "sine", 0.001, 2);
        return Finish(Concat(a, b), 0.8f);
    }

    private short[] Potion()
    {
        int len = N(0.28);
        float[] f = new float[len];
        for (int i = 0; i < len; i++)
        {
            double t = i / (double)SR;
            // Rising sweep from 420 to 1040 Hz, plus a slightly detuned second harmonic at 0.3
            // level.
            double freq = 420 + 620 * ((double)i / len);
            float n = (float)Math.Sin(2 * Math.PI * freq * t);
            float h = (float)Math.Sin(2 * Math.PI * freq * 2.01 * t) * 0.3f;
            f[i] = (n + h) * Env(i, len, 0.004, 1.4);
        }
        return Finish(f, 0.7f);
    }

    private short[] Power()
    {
        // Three triangle tones are played back to back, and Finish runs once over the joined clip.
        float[] a = Tone(523, 0.08, "tri", 0.002, 2.2);
        float[] b = Tone(659, 0.08, "tri", 0.002, 2.2);
        float[] c = Tone(784, 0.14, "tri", 0.002, 2);
        return Finish(Concat(Concat(a, b), c), 0.8f);
    }

    private short[] Descend()
    {
        int len = N(0.8);
        float[] f = new float[len];
        for (int i = 0; i < len; i++)
        {
            double t = i / (double)SR;
            double freq = 240 - 170 * ((double)i / len);
            float n = (float)Math.Sin(2 * Math.PI * freq * t);
            // This layer fades as (1-progress)^4, so it is mostly gone by the middle of the clip.
            float rumble = (float)Math.Sin(2 * Math.PI * 523 * t) * (float)Math.Pow(1 - (double)i / len, 4) * 0.4f;
            f[i] = (n * 0.8f + rumble) * Env(i, len, 0.01, 1.3);
        }
        return Finish(f, 0.8f);
    }

    private short[] Death()
    {
        // Three falling triangle tones, with the last one held longest at 0.55 s.
        float[] a = Tone(440, 0.28, "tri", 0.004, 1.6);
        float[] b = Tone(349, 0.28, "tri", 0.004, 1.6);
        float[] c = Tone(261, 0.55, "tri", 0.004, 1.2);
        return Finish(Concat(Concat(a, b), c), 0.85f);
    }

    // soft looping ambient drone
    private short[] Ambient()
    {
        // 132300 samples before the cross-fade trims the tail.
        int len = N(3.0);
        float[] f = new float[len];
        float lp = 0;
        for (int i = 0; i < len; i++)
        {
            double t = i / (double)SR;
            float n = Rand();
            lp += (n - lp) * 0.004f;                            // low-pass noise
            float hum = (float)Math.Sin(2 * Math.PI * 48 * t) * 0.25f;
            // A slow 0.13 Hz swell, with a period of about 7.7 s, so it does not repeat within the
            // 2.7 s loop.
            float mod = (float)(0.6 + 0.4 * Math.Sin(2 * Math.PI * 0.13 * t));
            f[i] = (lp * 3.5f + hum) * mod;
        }
        // seamless loop via cross-fade; the blended-in tail is cut off, so the loop wraps from
        // the sample just before it to the head that now starts with it
        int x = N(0.3);
        for (int i = 0; i < x; i++)
        {
            float k = i / (float)x;
            f[i] = f[i] * k + f[len - x + i] * (1 - k);
        }
        return Finish(f[..(len - x)], 0.6f);
    }

    /// <summary>
    /// Returns unclipped floats. "square" and "tri" pick those shapes, and any other string gives a
    /// sine. Callers pass the result through Concat and Finish for 16-bit conversion.
    /// </summary>
    internal static float[] Tone(double freq, double dur, string wave, double attack, double decayPow)
    {
        int len = N(dur);
        float[] f = new float[len];
        for (int i = 0; i < len; i++)
        {
            double t = i / (double)SR;
            double ph = 2 * Math.PI * freq * t;
            float s = wave switch
            {
                "square" => Math.Sin(ph) > 0 ? 1f : -1f,
                "tri" => (float)(Math.Asin(Math.Sin(ph)) * (2 / Math.PI)),
                _ => (float)Math.Sin(ph),
            };
            f[i] = s * Env(i, len, attack, decayPow);
        }
        return f;
    }

    /// <summary>
    /// Returns a new array holding a followed by b, and leaves both inputs unchanged.
    /// </summary>
    private static float[] Concat(float[] a, float[] b)
    {
        float[] c = new float[a.Length + b.Length];
        Array.Copy(a, c, a.Length);
        Array.Copy(b, 0, c, a.Length, b.Length);
        return c;
    }

    /// <summary>
    /// Does nothing if initialization failed and swallows OpenAL errors. The context is made
    /// non-current before it is destroyed.
    /// </summary>
    public void Dispose()
    {
        if (!_ok) return;
        try
        {
            if (_musicSource != -1) AL.SourceStop(_musicSource);
            if (_musicBuffer != -1) AL.DeleteBuffer(_musicBuffer);
            ALC.MakeContextCurrent(ALContext.Null);
            ALC.DestroyContext(_context);
            ALC.CloseDevice(_device);
        }
        catch { }
    }
}
