/*
 * Applies a Schroeder-style reverb in place to interleaved float audio. For each sample, four
 * parallel comb filters with a low-pass in their feedback path are read and averaged, then passed
 * through two all-pass stages in series. The result is crossfaded with the dry input by WetLevel.
 * Every stage has its own circular buffer per channel, laid out flat as stage × channels + channel
 * and sized once in the constructor. RoomSize, Damping and WetLevel are read once per Read call,
 * so a change takes effect from the next block.
 */
using System;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace AudioMixer.Audio.DSP;

/// <summary>
/// Schroeder reverb: 4 parallel comb filters + 2 series all-pass filters.
/// No external dependencies - built entirely from delay lines.
/// </summary>
public sealed class ReverbWaveProvider : IWaveProvider
{
    // Classic Schroeder comb lengths tuned for ~44100 Hz
    private static readonly int[] CombDelays44k   = [1116, 1188, 1277, 1356];
    /// <summary>
    /// Stage lengths are given for 44.1 kHz and scaled to the actual rate in BuildBuffers.
    /// </summary>
    private static readonly int[] AllPassDelays44k = [556, 441];

    // Stereo spread in samples (right channel gets extra delay for width)
    private const int StereoSpread = 23;

    private readonly IWaveProvider _source;
    private float _roomSize = 0.5f;
    private float _damping  = 0.5f;
    private float _wetLevel = 0.25f;

    // ---- delay line storage ----
    private float[][] _combBuf   = []; // [comb*channels + ch][sample]
    private int[]     _combWrite = []; // write pointer per comb*ch
    private float[]   _combFilt  = []; // damped accumulator per comb*ch

    private float[][] _apBuf   = [];   // [ap*channels + ch][sample]
    private int[]     _apWrite = [];

    private int _numCombs;
    private int _numAp;
    /// <summary>
    /// The channel and stage counts are fixed at construction and define the flat index layout.
    /// </summary>
    private int _channels;

    public bool IsEnabled { get; set; }
    public WaveFormat WaveFormat => _source.WaveFormat;

    public float RoomSize
    {
        get => _roomSize;
        set => _roomSize = Math.Clamp(value, 0f, 1f);
    }

    public float Damping
    {
        get => _damping;
        set => _damping = Math.Clamp(value, 0f, 1f);
    }

    public float WetLevel
    {
        get => _wetLevel;
        set => _wetLevel = Math.Clamp(value, 0f, 1f);
    }

    public ReverbWaveProvider(IWaveProvider source)
    {
        _source   = source;
        _channels = source.WaveFormat.Channels;
        _numCombs = CombDelays44k.Length;
        _numAp    = AllPassDelays44k.Length;
        BuildBuffers(source.WaveFormat.SampleRate);
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        if (!IsEnabled || read == 0) return read;

        var span = MemoryMarshal.Cast<byte, float>(buffer.AsSpan(offset, read));
        int ch   = _channels;

        // Maps RoomSize 0–1 to comb feedback of 0.15–0.98, so the loop gain stays below one even at
        // DC, which the damping low-pass passes in full.
        float feedback = 0.15f + 0.83f * _roomSize;
        // Damping 0–1 becomes a low-pass coefficient of 0–0.4. With RoomSize 0.5 and Damping 0.5,
        // the loop uses feedback 0.565 and coefficient 0.2.
        float damp     = 0.4f  * _damping;
        float wet      = _wetLevel;
        float dry      = 1f - wet;

        for (int i = 0; i < span.Length; i++)
        {
            int c     = i % ch;
            float inp = span[i];
            float wetSum = 0f;

            // ---- parallel comb filters ----
            for (int comb = 0; comb < _numCombs; comb++)
            {
                int idx  = comb * ch + c;
                int wp   = _combWrite[idx];
                float[] b = _combBuf[idx];
                float delayed = b[wp];

                // damped feedback (low-pass in feedback path)
                _combFilt[idx] = delayed * (1f - damp) + _combFilt[idx] * damp;
                // The filtered value, not the raw delay output, is what gets fed back. With damp
                // 0.2 it moves 80% of the way to each new delayed sample, so high frequencies fade
                // faster on every pass.
                b[wp] = inp + _combFilt[idx] * feedback;
                _combWrite[idx] = (wp + 1) % b.Length;
                // The comb's output is the value read before the write, that is, the input from
                // one full buffer length earlier plus its decayed repeats.
                wetSum += delayed;
            }

            // average comb outputs
            wetSum *= (1f / _numCombs);

            // ---- series all-pass filters ----
            for (int ap = 0; ap < _numAp; ap++)
            {
                int idx  = ap * ch + c;
                int wp   = _apWrite[idx];
                float[] b = _apBuf[idx];
                float buf = b[wp];
                float apInp = wetSum;
                // All-pass step with coefficient 0.5: the stored value is the input plus half the
                // old value, and the stage output is the old value minus the input.
                b[wp]   = apInp + buf * 0.5f;
                _apWrite[idx] = (wp + 1) % b.Length;
                wetSum = buf - apInp;
            }

            // dry is 1 − wet, so WetLevel 0.25 mixes 75% input with 25% reverb before clamping to
            // −1..1.
            span[i] = Math.Clamp(inp * dry + wetSum * wet, -1f, 1f);
        }

        return read;
    }

    /// <summary>
    /// Scales each base length by sr / 44100 and truncates. At 48 kHz the first comb gets
    /// (int)(1116 × 1.0884) = 1214 samples, and channel 1 of a multichannel stream gets 23 more
    /// (1237) to separate left from right. Channels above 1 get no spread, and no length falls
    /// below 1.
    /// </summary>
    private void BuildBuffers(int sr)
    {
        float scale    = sr / 44100f;
        int   channels = _channels;

        _combBuf   = new float[_numCombs * channels][];
        _combWrite = new int[_numCombs * channels];
        _combFilt  = new float[_numCombs * channels];

        _apBuf   = new float[_numAp * channels][];
        _apWrite = new int[_numAp * channels];

        for (int comb = 0; comb < _numCombs; comb++)
        {
            for (int ch = 0; ch < channels; ch++)
            {
                int len = (int)(CombDelays44k[comb] * scale);
                if (ch == 1 && channels > 1) len += StereoSpread;
                _combBuf[comb * channels + ch] = new float[Math.Max(1, len)];
            }
        }

        for (int ap = 0; ap < _numAp; ap++)
        {
            for (int ch = 0; ch < channels; ch++)
            {
                int len = (int)(AllPassDelays44k[ap] * scale);
                if (ch == 1 && channels > 1) len += StereoSpread;
                _apBuf[ap * channels + ch] = new float[Math.Max(1, len)];
            }
        }
    }
}
