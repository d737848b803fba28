/*
 * Adds a feedback echo to interleaved float audio as it is pulled through Read. Each channel has
 * its own circular delay line of _delaySamples entries. For every sample, Read takes the oldest
 * entry, writes back the input plus that entry scaled by Feedback, and outputs a Mix-weighted
 * blend. Changing DelayMs reallocates the lines under _lock, which Read also holds, so Read never
 * walks half-built arrays.
 */
using System;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace AudioMixer.Audio.DSP;

/// <summary>
/// Real-time echo effect (delay line with feedback).
/// </summary>
public sealed class EchoWaveProvider : IWaveProvider
{
    private readonly IWaveProvider _source;
    private readonly object _lock = new();

    private float _delayMs = 250f;
    private float _feedback = 0.35f;
    private float _mix = 0.30f;

    // Per-channel circular delay lines
    private float[][] _delayBuffers = [];
    private int[] _writePositions = [];
    /// <summary>
    /// Shared length of every channel's line; RebuildBuffer never sets it below 1.
    /// </summary>
    private int _delaySamples = 1;

    public bool IsEnabled { get; set; }
    public WaveFormat WaveFormat => _source.WaveFormat;

    public float DelayMs
    {
        get => _delayMs;
        set
        {
            lock (_lock)
            {
                // Rebuilding allocates zeroed lines and resets write positions, so any echo tail
                // still sounding is lost on each change. At 48 kHz, 250 ms gives 48000 × 250 /
                // 1000 = 12000 samples per channel.
                _delayMs = Math.Clamp(value, 20f, 800f);
                RebuildBuffer();
            }
        }
    }

    public float Feedback
    {
        get => _feedback;
        // Capped at 0.88 so each pass round the line makes the repeat quieter.
        set => _feedback = Math.Clamp(value, 0f, 0.88f);
    }

    public float Mix
    {
        get => _mix;
        set => _mix = Math.Clamp(value, 0f, 1.0f);
    }

    public EchoWaveProvider(IWaveProvider source)
    {
        _source = source;
        lock (_lock) { RebuildBuffer(); }
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        // The bytes are read as 32-bit floats whatever the declared encoding.
        int read = _source.Read(buffer, offset, count);
        if (!IsEnabled || read == 0) return read;

        var span = MemoryMarshal.Cast<byte, float>(buffer.AsSpan(offset, read));
        int channels = WaveFormat.Channels;

        lock (_lock)
        {
            for (int i = 0; i < span.Length; i++)
            {
                // Sample i belongs to channel i % channels, which assumes each block starts at the
                // first channel of a frame.
                int ch       = i % channels;
                float dry    = span[i];
                int wp       = _writePositions[ch];
                float delayed = _delayBuffers[ch][wp];

                // feed back into the circular buffer
                _delayBuffers[ch][wp] = Math.Clamp(dry + delayed * _feedback, -1f, 1f);
                _writePositions[ch]   = (wp + 1) % _delaySamples;

                // With Mix 0.3, dry 0.5 and delayed 0.2, the output is 0.5 × 0.7 + 0.2 × 0.3 =
                // 0.41.
                span[i] = Math.Clamp(dry * (1f - _mix) + delayed * _mix, -1f, 1f);
            }
        }

        return read;
    }

    private void RebuildBuffer()
    {
        int sr       = WaveFormat.SampleRate;
        int channels = WaveFormat.Channels;
        int samples  = Math.Max(1, (int)(sr * _delayMs / 1000f));
        _delaySamples = samples;

        _delayBuffers  = new float[channels][];
        _writePositions = new int[channels];
        for (int c = 0; c < channels; c++)
            _delayBuffers[c] = new float[samples];
    }
}
