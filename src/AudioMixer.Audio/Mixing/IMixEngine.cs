/*
 * Contract for a mixer that combines a loopback source with an optional microphone. It exposes
 * per-source and master gains, the microphone and loopback effect stages, and an error event.
 */
using System;
using AudioMixer.Audio.DSP;

namespace AudioMixer.Audio.Mixing;

public interface IMixEngine : IDisposable
{
    bool IsMixing { get; }
    float MasterGain { get; set; }
    float LoopbackInputGain { get; set; }
    float LoopbackGain { get; set; }
    float MicGain { get; set; }
    bool MicEnabled { get; set; }
    bool MonitorLoopbackSuppressed { get; set; }
    EqualizerWaveProvider? MicEq { get; }
    EqualizerWaveProvider? LoopbackEq { get; }
    EchoWaveProvider? MicEcho { get; }
    ReverbWaveProvider? MicReverb { get; }
    PitchShiftWaveProvider? MicPitch { get; }
    /// <summary>
    /// The loopback device id is required, while the output device id may be null.
    /// </summary>
    void Start(string loopbackDeviceId, string? outputDeviceId);
    void Stop();
    event EventHandler<string>? ErrorOccurred;
}
