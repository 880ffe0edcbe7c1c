using System;
using Godot;

namespace MisaDex.Gameplay.Audio;

/// <summary>
/// The tuning sounds, synthesised as 16-bit mono PCM: a two-second loop per voice (a soft drone
/// for the background, a short phrase for each melody), a plucked harp note per signal level and a
/// closing chord.
/// </summary>
internal static class VdeTuningSoundBank
{
    private const int MixRate = 22050;
    // A minor pentatonic from A3; each melody voice takes a phrase from a higher step.
    private static readonly float[] Scale = [220f, 261.63f, 293.66f, 329.63f, 392f, 440f, 523.25f, 587.33f, 659.26f];

    public static AudioStreamWav Loop(VdeTuningVoice voice)
    {
        var samples = new float[MixRate * 2];
        var step = (int)voice;
        for (var i = 0; i < samples.Length; i++)
        {
            var t = i / (float)MixRate;
            if (voice == VdeTuningVoice.Background)
            {
                // Two detuned low partials beat slowly (whole cycles in 2 s, so the loop is seamless).
                samples[i] = 0.25f * MathF.Sin(MathF.Tau * 55f * t) + 0.2f * MathF.Sin(MathF.Tau * 55.5f * t);
                continue;
            }
            // Four notes of half a second each, with a soft attack and decay.
            var note = Scale[(step + (i / (MixRate / 2)) * 2) % Scale.Length];
            var local = t % 0.5f;
            samples[i] = 0.3f * MathF.Sin(MathF.Tau * note * t) * MathF.Min(1f, local * 40f) * MathF.Exp(-3f * local);
        }
        var stream = Wav(samples);
        stream.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
        stream.LoopEnd = samples.Length;
        return stream;
    }

    public static AudioStreamWav Harp(int level)
    {
        if (level is < 1 or > 5) throw new ArgumentOutOfRangeException(nameof(level));
        return Tone(1.2f, [Scale[level + 2]], 4f);
    }

    public static AudioStreamWav Success() => Tone(2.5f, [Scale[0], Scale[3], Scale[5], Scale[6]], 1.5f);

    private static AudioStreamWav Tone(float seconds, float[] notes, float decay)
    {
        var samples = new float[(int)(MixRate * seconds)];
        for (var i = 0; i < samples.Length; i++)
        {
            var t = i / (float)MixRate;
            var sum = 0f;
            foreach (var note in notes) sum += MathF.Sin(MathF.Tau * note * t) + 0.3f * MathF.Sin(MathF.Tau * 2f * note * t);
            samples[i] = 0.5f * sum / notes.Length * MathF.Min(1f, t * 200f) * MathF.Exp(-decay * t);
        }
        return Wav(samples);
    }

    private static AudioStreamWav Wav(float[] samples)
    {
        var data = new byte[samples.Length * 2];
        for (var i = 0; i < samples.Length; i++)
            BitConverter.TryWriteBytes(data.AsSpan(i * 2), (short)(Math.Clamp(samples[i], -1f, 1f) * short.MaxValue));
        return new AudioStreamWav { Format = AudioStreamWav.FormatEnum.Format16Bits, MixRate = MixRate, Stereo = false, Data = data };
    }
}
