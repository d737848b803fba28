using NAudio.Wave;
using System;
using System.Runtime.InteropServices;

namespace AudioMixer.Audio.Mixing;

/// <summary>
/// İki ses kaynağını (Loopback + Mikrofon) tek bir WaveProvider'da
/// per-sample birleştirir. Her kaynağın volümü ayrı ayrı uygulanır.
/// Böylece ikisi de aynı seviyede duyulur, birinin sesini kesmez.
/// </summary>
internal sealed class DirectMixWaveProvider : IWaveProvider
{
    /// <summary>
    /// Sums loopback and microphone sample by sample with separate gains, so neither source drowns
    /// out the other.
    /// </summary>
    private readonly Func<float> _getLoopVol;
    private readonly Func<float> _getMicVol;
    private readonly Func<float> _getMasterVol;
    private readonly IWaveProvider _loopback;
    private readonly IWaveProvider _mic;

    private byte[] _loopTemp = Array.Empty<byte>();
    private byte[] _micTemp = Array.Empty<byte>();

    public WaveFormat WaveFormat { get; }

    public DirectMixWaveProvider(
        IWaveProvider loopback,
        IWaveProvider mic,
        Func<float> getLoopVol,
        Func<float> getMicVol,
        Func<float> getMasterVol)
    {
        _loopback   = loopback;
        _mic        = mic;
        _getLoopVol = getLoopVol;
        _getMicVol  = getMicVol;
        _getMasterVol = getMasterVol;
        // Output format is taken from the loopback source; both inputs are assumed to be 32-bit
        // float with the same layout.
        WaveFormat  = loopback.WaveFormat;
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        // Temp buffer'ları gerektiğinde büyüt
        if (_loopTemp.Length < count) _loopTemp = new byte[count];
        if (_micTemp.Length  < count) _micTemp  = new byte[count];

        // A short read from either source leaves the rest of its samples treated as silence below.
        int loopBytes = _loopback.Read(_loopTemp, 0, count);
        int micBytes  = _mic.Read(_micTemp, 0, count);

        // IEEE Float: 4 bytes per sample
        // Span<float> oluştur — zero-copy cast
        Span<float> outSpan  = MemoryMarshal.Cast<byte, float>(buffer.AsSpan(offset, count));
        Span<float> loopSpan = MemoryMarshal.Cast<byte, float>(_loopTemp.AsSpan(0, count));
        Span<float> micSpan  = MemoryMarshal.Cast<byte, float>(_micTemp.AsSpan(0, count));

        // Volüm değerlerini döngü dışında bir kez oku
        float loopVol   = _getLoopVol();
        float micVol    = _getMicVol();
        float masterVol = _getMasterVol();

        // Trailing bytes that do not form a whole 4-byte float are ignored.
        int loopSamples = loopBytes / 4;
        int micSamples  = micBytes / 4;
        int totalSamples = count / 4;

        for (int i = 0; i < totalSamples; i++)
        {
            float l = i < loopSamples ? loopSpan[i] * loopVol : 0f;
            float m = i < micSamples  ? micSpan[i]  * micVol  : 0f;
            // No clipping is applied; for example 0.8 loop + 0.6 mic at master 1 gives 1.4.
            outSpan[i] = (l + m) * masterVol;
        }

        // Always reports the full count, so the output never sees end of stream.
        return count;
    }
}
