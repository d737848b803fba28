using NAudio.Wave;

namespace AudioMixer.Tests;

/// <summary>
/// Generated float signals and the reading of providers into sample arrays.
/// </summary>
internal static class Signals
{
    public static float[] Sine(float frequency, int sampleRate, int count, float amplitude = 0.5f) =>
        Enumerable.Range(0, count).Select(i => amplitude * MathF.Sin(2 * MathF.PI * frequency * i / sampleRate)).ToArray();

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

    /// <summary>Sign changes per second of one channel of interleaved samples.</summary>
    public static double CrossingRate(float[] samples, int sampleRate, int channels = 1, int channel = 0)
    {
        var ch = samples.Where((_, i) => i % channels == channel).ToArray();
        int crossings = 0;
        for (int i = 1; i < ch.Length; i++)
            if ((ch[i - 1] < 0) != (ch[i] < 0)) crossings++;
        return crossings / 2.0 * sampleRate / ch.Length;
    }

    public static float Rms(IEnumerable<float> samples) => MathF.Sqrt(samples.Select(s => s * s).DefaultIfEmpty().Average());
}
