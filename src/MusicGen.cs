using System;

namespace Dungeon;

// Each floor's music: a melody over a bass line in a minor key, four bars that loop. Key, tempo and
// notes come from the depth, so a floor always gets the same track.
public static class MusicGen
{
    private static readonly int[] Minor = { 0, 2, 3, 5, 7, 8, 10 };   // natural minor, in semitones

    private static double Pitch(double root, int degree) => root * Math.Pow(2, (Minor[degree % 7] + 12 * (degree / 7)) / 12.0);

    // Every tone decays to silence inside its own slot, so the loop joins without a click.
    private static void Add(float[] mix, float[] tone, int at, float gain)
    {
        for (int i = 0; i < tone.Length && at + i < mix.Length; i++) mix[at + i] += tone[i] * gain;
    }

    public static short[] Generate(int depth)
    {
        var rng = new Random(depth * 7919 + 17);
        double root = 110 * Math.Pow(2, rng.Next(7) / 12.0);          // A2 up to D#3
        double beat = 60.0 / rng.Next(70, 105);                      // seconds a beat
        const int bars = 4;
        // i, then two chords from the key, back to i so the loop ends where it starts
        int[] chords = { 0, rng.Next(2) == 0 ? 5 : 3, rng.Next(2) == 0 ? 6 : 4, 0 };
        var mix = new float[Audio.N(beat * bars * 4)];

        int degree = 7;                                              // the melody starts on the tonic
        for (int b = 0; b < bars * 4; b++)
        {
            int at = Audio.N(beat * b);
            int chord = chords[b / 4];
            // bass: the chord's root on the beat, its fifth on the off-beats
            int bassDeg = b % 2 == 0 ? chord : chord + 4;
            Add(mix, Audio.Tone(Pitch(root / 2, bassDeg), beat, "tri", 0.01, 1.6), at, 0.55f);

            bool last = b == bars * 4 - 1;
            if (last) degree = 7;
            if (!last && rng.Next(100) < 30)
            {
                // two eighth notes
                for (int h = 0; h < 2; h++)
                {
                    degree = Math.Clamp(degree + rng.Next(-2, 3), 3, 12);
                    Add(mix, Audio.Tone(Pitch(root, degree), beat / 2, "square", 0.005, 2.0), at + Audio.N(beat / 2 * h), 0.16f);
                }
            }
            else
            {
                if (b > 0 && !last) degree = Math.Clamp(chord + 7 + 2 * rng.Next(-1, 2), 3, 12);   // a chord tone
                Add(mix, Audio.Tone(Pitch(root, degree), beat, "square", 0.005, 1.5), at, 0.18f);
            }
        }
        return Audio.Finish(mix, 0.8f);
    }
}
