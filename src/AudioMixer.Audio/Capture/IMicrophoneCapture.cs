/*
 * Contract for microphone capture that exposes live level and held-peak readings, raw sample
 * buffers and the active capture format.
 */
using System;
using NAudio.Wave;

namespace AudioMixer.Audio.Capture;

public interface IMicrophoneCapture : IDisposable
{
    string? DeviceId { get; }
    bool IsCapturing { get; }
    float CurrentRms { get; }
    float PeakHold { get; }
    void Start(string? deviceId = null);
    void Stop();
    event EventHandler<float> RmsUpdated;
    event EventHandler<WaveInEventArgs> RawDataAvailable;
    WaveFormat? CaptureFormat { get; }
}
