using NAudio.Wave;

namespace AudioMixer.Tests;

/// <summary>
/// Generated float signals and the reading of providers into sample arrays.
/// </summary>
internal static class Signals
{
    /// <summary>A tone of the given number of frames, interleaved over the channels.</summary>
    public static float[] Sine(float frequency, int sampleRate, int frames, float amplitude = 0.5f, int channels = 1) =>
        Enumerable.Range(0, frames * channels).Select(i => amplitude * MathF.Sin(2 * MathF.PI * frequency * (i / channels) / sampleRate)).ToArray();

    public static IWaveProvider Provider(float[] samples, int sampleRate, int channels = 1)
    {
        var bytes = new byte[samples.Length * 4];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        return new RawSourceWaveStream(bytes, 0, bytes.Length, WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels));
    }

    public static float[] Read(IWaveProvider provider, int count)
    {
        var bytes = new byte[count * 4];
        int total = 0, read;
        while (total < bytes.Length && (read = provider.Read(bytes, total, Math.Min(4096, bytes.Length - total))) > 0)
            total += read;
        var samples = new float[total / 4];
        Buffer.BlockCopy(bytes, 0, samples, 0, total);
        return samples;
    }

    /// <summary>
    /// A channel's frequency from the median spacing of its zero crossings, so that gaps of silence
    /// in the stream do not count; a sign change across a step under 0.01 is no crossing.
    /// </summary>
    public static double CrossingRate(float[] samples, int sampleRate, int channels = 1, int channel = 0)
    {
        var ch = samples.Where((_, i) => i % channels == channel).ToArray();
        var crossings = Enumerable.Range(1, Math.Max(0, ch.Length - 1))
            .Where(i => (ch[i - 1] < 0) != (ch[i] < 0) && Math.Abs(ch[i] - ch[i - 1]) > 0.01f).ToArray();
        var spacings = crossings.Zip(crossings.Skip(1), (a, b) => b - a).Order().ToArray();
        return spacings.Length == 0 ? 0 : sampleRate / (2.0 * spacings[spacings.Length / 2]);
    }

    public static float Rms(IEnumerable<float> samples) => MathF.Sqrt(samples.Select(s => s * s).DefaultIfEmpty().Average());

    /// <summary>
    /// Median over 20 ms blocks of a channel's amplitude at a frequency, so that a gap in the
    /// stream spoils one block and not the whole measure.
    /// </summary>
    public static double Amplitude(float[] samples, double frequency, int sampleRate, int channels = 1, int channel = 0)
    {
        var ch = samples.Where((_, i) => i % channels == channel).ToArray();
        int block = sampleRate / 50;
        var amplitudes = new List<double>();
        for (int start = 0; start + block <= ch.Length; start += block)
        {
            double re = 0, im = 0;
            for (int i = 0; i < block; i++)
            {
                re += ch[start + i] * Math.Cos(2 * Math.PI * frequency * i / sampleRate);
                im += ch[start + i] * Math.Sin(2 * Math.PI * frequency * i / sampleRate);
            }
            amplitudes.Add(2 * Math.Sqrt(re * re + im * im) / block);
        }
        amplitudes.Sort();
        return amplitudes.Count == 0 ? 0 : amplitudes[amplitudes.Count / 2];
    }
}
