/*
 * Shifts pitch by pulling audio from the source through NAudio's SmbPitchShiftingSampleProvider
 * and writing the result back as float bytes. When disabled, Read bypasses the shifter and reads
 * the source directly, leaving the shifter's state untouched.
 */
using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace AudioMixer.Audio.DSP;

/// <summary>
/// Real-time pitch shifter using NAudio's SMB Pitch Shifting DSP algorithm.
/// Range: -12 to +12 semitones.
/// </summary>
public sealed class PitchShiftWaveProvider : IWaveProvider
{
    private readonly IWaveProvider _source;
    private readonly SmbPitchShiftingSampleProvider _shifter;
    private float _semitones;

    public bool IsEnabled { get; set; }
    public WaveFormat WaveFormat => _source.WaveFormat;

    public float Semitones
    {
        get => _semitones;
        set
        {
            // Clamped to ±12 and turned into a frequency ratio: +12 gives 2.0, −12 gives 0.5 and
            // +7 about 1.498.
            _semitones = Math.Clamp(value, -12f, 12f);
            _shifter.PitchFactor = (float)Math.Pow(2.0, _semitones / 12.0);
        }
    }

    public PitchShiftWaveProvider(IWaveProvider source)
    {
        _source  = source;
        // FFT size 4096, oversampling 4 and a starting factor of 1.0, which matches Semitones 0
        // until the property is set.
        _shifter = new SmbPitchShiftingSampleProvider(
            source.ToSampleProvider(), 4096, 4L, 1.0f);
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        if (!IsEnabled)
            return _source.Read(buffer, offset, count);

        // Works in whole floats, so any remainder of a count that is not a multiple of four is
        // ignored; a new float array is allocated on each call.
        int floatCount = count / sizeof(float);
        var floats = new float[floatCount];
        int read = _shifter.Read(floats, 0, floatCount);
        if (read > 0)
            Buffer.BlockCopy(floats, 0, buffer, offset, read * sizeof(float));
        return read * sizeof(float);
    }
}
