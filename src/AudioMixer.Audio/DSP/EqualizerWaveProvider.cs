/*
 * Runs each interleaved float sample through five biquad filters in series, with a separate set
 * per channel so channel states never mix. Each gain change replaces that band's filters for all
 * channels with new BiQuadFilter instances under _lock. Read holds the same lock for the whole
 * block, so a band swap never lands mid-block. The static frequency and label arrays are indexed
 * by band number.
 */
using System;
using System.Runtime.InteropServices;
using NAudio.Dsp;
using NAudio.Wave;

namespace AudioMixer.Audio.DSP;

/// <summary>
/// Real-time 5-band parametric equalizer applied to the mic signal.
/// Band 0 = Low Shelf (150 Hz), Band 4 = High Shelf (12 kHz),
/// Bands 1-3 = Peaking EQ (Q 1.5).
/// </summary>
public sealed class EqualizerWaveProvider : IWaveProvider
{
    /// <summary>
    /// Sizes _gains, the filter grid and the static arrays; MicMonitorService also sizes its stored
    /// gains from it.
    /// </summary>
    public const int BandCount = 5;

    public static readonly float[] DefaultFrequencies = [150f, 500f, 1500f, 5000f, 12000f];
    public static readonly string[] BandLabels  = ["Bass", "Low Mid", "Mid", "High Mid", "Treble"];
    public static readonly string[] FreqLabels  = ["150 Hz", "500 Hz", "1.5 kHz", "5 kHz", "12 kHz"];

    private readonly IWaveProvider _source;
    private readonly BiQuadFilter[,] _filters; // [channel, band]
    private readonly float[] _gains;
    private readonly object _lock = new();

    public bool IsEnabled { get; set; }
    public WaveFormat WaveFormat => _source.WaveFormat;

    public EqualizerWaveProvider(IWaveProvider source)
    {
        _source  = source;
        _gains   = new float[BandCount];
        // The grid is filled before any Read by RebuildAllFilters, which reads WaveFormat and so
        // needs _source assigned first.
        _filters = new BiQuadFilter[source.WaveFormat.Channels, BandCount];
        RebuildAllFilters();
    }

    public void SetBandGain(int band, float gainDb)
    {
        // Out-of-range band numbers are silently ignored.
        if (band < 0 || band >= BandCount) return;
        lock (_lock)
        {
            _gains[band] = gainDb;
            RebuildBand(band);
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            Array.Clear(_gains);
            // New filters start with empty state, so Reset also drops any ringing held in the old
            // ones.
            RebuildAllFilters();
        }
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        // When disabled the filters are not run, so their state does not advance.
        if (!IsEnabled || read == 0) return read;

        var span     = MemoryMarshal.Cast<byte, float>(buffer.AsSpan(offset, read));
        int channels = WaveFormat.Channels;

        lock (_lock)
        {
            for (int i = 0; i < span.Length; i++)
            {
                int ch   = i % channels;
                float v  = span[i];
                for (int b = 0; b < BandCount; b++)
                    v = _filters[ch, b].Transform(v);
                span[i] = v;
            }
        }

        return read;
    }

    private void RebuildAllFilters()
    {
        for (int b = 0; b < BandCount; b++)
            RebuildBand(b);
    }

    /// <summary>
    /// Bands 0 and 4 become shelves with a 0.9 shelf parameter and the rest become peaking filters
    /// with Q 1.5, each at the band's fixed frequency; at 0 dB each filter leaves the signal flat.
    /// Replacing the objects discards their history.
    /// </summary>
    private void RebuildBand(int band)
    {
        int sr      = WaveFormat.SampleRate;
        float freq  = DefaultFrequencies[band];
        float gain  = _gains[band];
        int channels = WaveFormat.Channels;

        for (int c = 0; c < channels; c++)
        {
            _filters[c, band] = band switch
            {
                0 => BiQuadFilter.LowShelf(sr, freq, 0.9f, gain),
                4 => BiQuadFilter.HighShelf(sr, freq, 0.9f, gain),
                _ => BiQuadFilter.PeakingEQ(sr, freq, 1.5f, gain)
            };
        }
    }
}
