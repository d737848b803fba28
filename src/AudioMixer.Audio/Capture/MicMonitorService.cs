/*
 * Plays captured microphone audio through a render device for live monitoring. The capture thread
 * pushes PCM bytes into FeedSamples. On first use that method builds a chain of a
 * BufferedWaveProvider, then the equalizer, echo, reverb and pitch-shift providers, feeding a
 * shared-mode WasapiOut that pulls samples through the chain. Effect settings live in plain fields
 * here and are copied onto each newly built chain, so they survive every teardown and rebuild.
 * _sync serialises FeedSamples, disabling, device switching and disposal, because each of these
 * replaces or nulls the same group of output fields.
 */
using System;
using System.Diagnostics;
using System.Linq;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using AudioMixer.Audio.DSP;

namespace AudioMixer.Audio.Capture;

/// <summary>
/// Plays the microphone signal back through the user's selected output device
/// in real time - the same "Listen to this device" / side-tone technique used
/// by OBS, Discord, and Zoom.
/// </summary>
public sealed class MicMonitorService : IDisposable
{
    /// <summary>
    /// These fields and the four effect providers are created together in StartOutput and cleared
    /// together in StopOutput. A start that fails partway is also cleared by its catch, so outside
    /// StartOutput they either all exist or are all null.
    /// </summary>
    private WasapiOut?          _output;
    private MMDevice?           _device;
    private BufferedWaveProvider? _buffer;
    private readonly object _sync = new();

    // DSP monitors
    private EqualizerWaveProvider? _monitorEq;
    private EchoWaveProvider?      _monitorEcho;
    private ReverbWaveProvider?    _monitorReverb;
    private PitchShiftWaveProvider? _monitorPitch;

    /// <summary>
    /// Keeps the format of the last chain built; StopOutput does not clear it.
    /// </summary>
    private WaveFormat? _format;
    /// <summary>
    /// Null or empty selects the system default multimedia render endpoint when StartOutput runs.
    /// </summary>
    private string? _outputDeviceId;
    private float _gain = 1.0f;
    private bool _enabled;
    private bool _disposed;

    // DSP state
    private readonly float[] _eqGains = new float[EqualizerWaveProvider.BandCount];
    /// <summary>
    /// These fields are the source of truth for effect settings: setters write here first, forward
    /// to a live provider only if one exists, and StartOutput copies them onto every new chain.
    /// </summary>
    private bool  _eqEnabled;
    private float _echoDelayMs  = 250f;
    private float _echoFeedback = 0.35f;
    private float _echoMix      = 0.30f;
    private bool  _echoEnabled;
    private float _reverbRoomSize = 0.5f;
    private float _reverbDamping  = 0.5f;
    private float _reverbWet      = 0.25f;
    private bool  _reverbEnabled;
    private float _pitchSemitones;
    private bool  _pitchEnabled;

    /// <summary>
    /// Clamped to 0–2, so 3.0 is stored as 2.0; it is applied to samples in FeedSamples, not inside
    /// the effect chain.
    /// </summary>
    public float Gain
    {
        get => _gain;
        set => _gain = Math.Clamp(value, 0f, 2f);
    }

    // ---- EQ ----
    public bool EqEnabled
    {
        get => _eqEnabled;
        set { _eqEnabled = value; if (_monitorEq != null) _monitorEq.IsEnabled = value; }
    }

    /// <summary>
    /// Out-of-range bands are ignored. The gain is kept in _eqGains so a later rebuild restores it
    /// even when no chain is running now.
    /// </summary>
    public void SetEqBandGain(int band, float gainDb)
    {
        if (band < 0 || band >= EqualizerWaveProvider.BandCount) return;
        _eqGains[band] = gainDb;
        _monitorEq?.SetBandGain(band, gainDb);
    }

    public void ResetEq()
    {
        Array.Clear(_eqGains);
        _monitorEq?.Reset();
    }

    // ---- Echo ----
    public bool  EchoEnabled
    {
        get => _echoEnabled;
        set { _echoEnabled = value; if (_monitorEcho != null) _monitorEcho.IsEnabled = value; }
    }
    public float EchoDelayMs
    {
        get => _echoDelayMs;
        // The field keeps the value as given while the echo provider clamps its own copy to 20–800
        // ms, so setting 1000 stores 1000 here but the live delay becomes 800 ms; each set also
        // rebuilds the provider's delay lines.
        set { _echoDelayMs = value; if (_monitorEcho != null) _monitorEcho.DelayMs = value; }
    }
    public float EchoFeedback
    {
        get => _echoFeedback;
        set { _echoFeedback = value; if (_monitorEcho != null) _monitorEcho.Feedback = value; }
    }
    public float EchoMix
    {
        get => _echoMix;
        set { _echoMix = value; if (_monitorEcho != null) _monitorEcho.Mix = value; }
    }

    // ---- Reverb ----
    public bool  ReverbEnabled
    {
        get => _reverbEnabled;
        set { _reverbEnabled = value; if (_monitorReverb != null) _monitorReverb.IsEnabled = value; }
    }
    public float ReverbRoomSize
    {
        get => _reverbRoomSize;
        set { _reverbRoomSize = value; if (_monitorReverb != null) _monitorReverb.RoomSize = value; }
    }
    public float ReverbDamping
    {
        get => _reverbDamping;
        set { _reverbDamping = value; if (_monitorReverb != null) _monitorReverb.Damping = value; }
    }
    public float ReverbWet
    {
        get => _reverbWet;
        set { _reverbWet = value; if (_monitorReverb != null) _monitorReverb.WetLevel = value; }
    }

    // ---- Pitch ----
    public bool  PitchEnabled
    {
        get => _pitchEnabled;
        set { _pitchEnabled = value; if (_monitorPitch != null) _monitorPitch.IsEnabled = value; }
    }
    public float PitchSemitones
    {
        get => _pitchSemitones;
        set { _pitchSemitones = value; if (_monitorPitch != null) _monitorPitch.Semitones = value; }
    }

    /// <summary>When true mic audio is echoed to the selected output device.</summary>
    public bool IsEnabled
    {
        get => _enabled;
        set
        {
            // Setting the same value again does nothing. Disabling tears the output down under the
            // lock; enabling starts nothing itself, and the chain is built on the next FeedSamples
            // call.
            if (_enabled == value) return;
            _enabled = value;
            if (!value)
            {
                lock (_sync)
                    StopOutput();
            }
        }
    }

    /// <summary>
    /// Called from the mic capture thread with raw PCM bytes.
    /// Copies the data into the monitor buffer for real-time playback.
    /// </summary>
    public void FeedSamples(WaveFormat format, byte[] buffer, int bytesRecorded)
    {
        // Called on the capture thread, while the properties are set from elsewhere; _sync keeps
        // a stop or a device change from another thread out of the rebuild and the add.
        lock (_sync)
        {
            // Checked inside the lock, so once Dispose or a disable has completed, no later call
            // rebuilds the output.
            if (!_enabled || _disposed || bytesRecorded <= 0) return;

            try
            {
                // Builds the chain on the first call, again after a failed start has left _output
                // null, and whenever _format != format, so a new capture format gets a fresh
                // buffer and fresh effect state.
                if (_output == null || _format != format)
                {
                    StopOutput();
                    _format = format;
                    StartOutput(format);
                }

                // Reached when StartOutput failed; this call's samples are dropped and the next
                // call tries to start again.
                if (_buffer is null)
                {
                    Debug.WriteLine("[MicMonitor] Buffer is null - dropping samples");
                    return;
                }

                // Apply gain before buffering
                if (Math.Abs(_gain - 1.0f) > 0.01f && format.BitsPerSample == 32)
                {
                    // Scaled only for 32-bit data with a gain more than 0.01 from unity; other
                    // cases take the else branch unchanged. Copying first leaves the caller's
                    // capture buffer untouched.
                    byte[] gainBuf = buffer.Take(bytesRecorded).ToArray();
                    ApplyGain(gainBuf, bytesRecorded, _gain);
                    _buffer.AddSamples(gainBuf, 0, bytesRecorded);
                }
                else
                {
                    _buffer.AddSamples(buffer, 0, bytesRecorded);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[MicMonitor] FeedSamples error: {ex.Message}");
            }
        }
    }

    /// <summary>Changes the monitor output device at runtime.</summary>
    public void SetOutputDevice(string? deviceId)
    {
        // A repeated id returns early. When nothing is playing, the new id is only stored and
        // picked up by the next StartOutput.
        if (_outputDeviceId == deviceId) return;
        _outputDeviceId = deviceId;

        // If already playing, restart on the new device
        lock (_sync)
        {
            // _output is only non-null after FeedSamples has set _format and started output, so
            // _format is set here.
            if (_enabled && _output != null)
            {
                StopOutput();
                StartOutput(_format!);
            }
        }
    }

    /// <summary>
    /// Builds the full playback chain for captureFormat on the chosen device and starts it. Any
    /// exception is logged and everything is torn down, leaving _output null so that FeedSamples
    /// retries on its next call. The enumerator is disposed when the method ends, while _device is
    /// held until StopOutput.
    /// </summary>
    private void StartOutput(WaveFormat captureFormat)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            _device = string.IsNullOrEmpty(_outputDeviceId)
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                : enumerator.GetDevice(_outputDeviceId);

            // Holds 300 ms of capture audio. With DiscardOnBufferOverflow, samples that arrive
            // while it is full are dropped instead of raising an exception.
            _buffer = new BufferedWaveProvider(captureFormat)
            {
                BufferDuration      = TimeSpan.FromMilliseconds(300),
                DiscardOnBufferOverflow = true
            };

            // Build DSP chain: Buffer → EQ → Echo → Reverb → Pitch → Output
            _monitorEq     = new EqualizerWaveProvider(_buffer);
            _monitorEcho   = new EchoWaveProvider(_monitorEq);
            _monitorReverb = new ReverbWaveProvider(_monitorEcho);

            // Restore EQ
            for (int i = 0; i < EqualizerWaveProvider.BandCount; i++)
                _monitorEq.SetBandGain(i, _eqGains[i]);
            _monitorEq.IsEnabled   = _eqEnabled;

            // Restore Echo
            _monitorEcho.DelayMs   = _echoDelayMs;
            _monitorEcho.Feedback  = _echoFeedback;
            _monitorEcho.Mix       = _echoMix;
            _monitorEcho.IsEnabled = _echoEnabled;

            // Restore Reverb
            _monitorReverb.RoomSize  = _reverbRoomSize;
            _monitorReverb.Damping   = _reverbDamping;
            _monitorReverb.WetLevel  = _reverbWet;
            _monitorReverb.IsEnabled = _reverbEnabled;

            // Created last so it wraps the reverb and is the provider WasapiOut reads from; each
            // stage pulls from the one before it.
            _monitorPitch = new PitchShiftWaveProvider(_monitorReverb);
            _monitorPitch.Semitones = _pitchSemitones;
            _monitorPitch.IsEnabled = _pitchEnabled;

            // Shared mode with event sync and a 50 ms latency request; Init must come before Play.
            _output = new WasapiOut(_device, AudioClientShareMode.Shared, useEventSync: true, latency: 50);
            _output.Init(_monitorPitch);
            _output.Play();
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[MicMonitor] StartOutput error: {ex.Message}");
            StopOutput();
        }
    }

    /// <summary>
    /// Each call is wrapped separately, so one failing dispose does not skip the others. Every
    /// field is nulled afterwards so the next FeedSamples sees _output == null and rebuilds. All
    /// callers hold _sync.
    /// </summary>
    private void StopOutput()
    {
        try { _output?.Stop(); } catch { }
        try { _output?.Dispose(); } catch { }
        try { _device?.Dispose(); } catch { }
        _output     = null;
        _device     = null;
        _buffer     = null;
        _monitorEq  = null;
        _monitorEcho   = null;
        _monitorReverb = null;
        _monitorPitch  = null;
    }

    /// <summary>
    /// Treats each 4-byte group as a float, multiplies it and clamps to −1..1; trailing bytes that
    /// do not fill a group are left alone. For example, gain 1.5 turns 0.8 into 1.2, which is
    /// clamped to 1.0.
    /// </summary>
    private static void ApplyGain(byte[] buffer, int count, float gain)
    {
        for (int i = 0; i < count - 3; i += 4)
        {
            float s = BitConverter.ToSingle(buffer, i) * gain;
            s = Math.Clamp(s, -1f, 1f);
            var bytes = BitConverter.GetBytes(s);
            buffer[i]     = bytes[0];
            buffer[i + 1] = bytes[1];
            buffer[i + 2] = bytes[2];
            buffer[i + 3] = bytes[3];
        }
    }

    /// <summary>
    /// _disposed is set inside the lock, so a FeedSamples call waiting on _sync sees it and returns
    /// without rebuilding.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            lock (_sync)
            {
                StopOutput();
                _disposed = true;
            }
        }
    }
}
