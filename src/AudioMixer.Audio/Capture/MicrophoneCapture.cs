/*
 * Captures audio from a WASAPI endpoint, either a chosen device or the default communications
 * microphone, and turns each buffer into a smoothed RMS level with a two-second peak hold. Start
 * calls Stop first, so restarting releases the previous capture, device and enumerator. Stop also
 * resets the level state. Each buffer raises RmsUpdated and then forwards the raw data through
 * RawDataAvailable. Errors while starting or while handling a buffer are swallowed, which leaves
 * IsCapturing false or skips that buffer.
 */
using System;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using AudioMixer.Audio.Metering;

namespace AudioMixer.Audio.Capture;

public class MicrophoneCapture : IMicrophoneCapture
{
    /// <summary>
    /// How long a new peak is held before the peak reading drops back to the current level.
    /// </summary>
    private static readonly TimeSpan PeakHoldDuration = TimeSpan.FromSeconds(2);

    private WasapiCapture? _capture;
    private MMDevice? _captureDevice;
    private MMDeviceEnumerator? _captureEnumerator;
    private float _currentRms;
    private float _peakHold;
    private DateTime _peakHoldTime = DateTime.MinValue;
    private bool _disposed;

    public string? DeviceId { get; private set; }
    public bool IsCapturing { get; private set; }
    public float CurrentRms => _currentRms;
    public float PeakHold => _peakHold;
    public WaveFormat? CaptureFormat { get; private set; }

    public event EventHandler<float>? RmsUpdated;
    public event EventHandler<WaveInEventArgs>? RawDataAvailable;

    public void Start(string? deviceId = null)
    {
        // Tearing down first lets Start be called again to switch devices without leaving the old
        // capture running.
        Stop();
        DeviceId = deviceId;

        try
        {
            _captureEnumerator?.Dispose();
            _captureEnumerator = new MMDeviceEnumerator();

            if (!string.IsNullOrEmpty(deviceId))
            {
                _captureDevice = _captureEnumerator.GetDevice(deviceId);
                _capture = new WasapiCapture(_captureDevice);
            }
            else
            {
                // With no id, the default capture endpoint for the communications role is used
                // rather than the console default.
                _captureDevice = _captureEnumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
                _capture = new WasapiCapture(_captureDevice);
            }

            // Handlers are attached before StartRecording so that no early buffer arrives without
            // a handler.
            _capture.DataAvailable += OnDataAvailable;
            _capture.RecordingStopped += OnRecordingStopped;
            _capture.StartRecording();

            CaptureFormat = _capture.WaveFormat;
            IsCapturing = true;
        }
        catch (Exception)
        {
            // Errors are not rethrown, so callers see a failure only as IsCapturing being false. A
            // partly created capture is released by the next Stop or Dispose.
            IsCapturing = false;
            CaptureFormat = null;
        }
    }

    public void Stop()
    {
        if (_capture is not null)
        {
            // StopRecording errors are ignored so that unsubscribing and disposal still happen.
            try { _capture.StopRecording(); } catch { }
            _capture.DataAvailable -= OnDataAvailable;
            _capture.RecordingStopped -= OnRecordingStopped;
            _capture.Dispose();
            _capture = null;
        }

        // The device and enumerator are released only after the capture that uses them.
        try { _captureDevice?.Dispose(); } catch { }
        try { _captureEnumerator?.Dispose(); } catch { }

        _captureDevice = null;
        _captureEnumerator = null;
        IsCapturing = false;
        CaptureFormat = null;
        // Clearing these means a restart begins its smoothing and peak hold from zero.
        _currentRms = 0;
        _peakHold = 0;
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        try
        {
            // Ignores empty buffers and any buffer that arrives after Stop has cleared the
            // capture.
            if (e.BytesRecorded <= 0 || _capture is null) return;

            // The bit depth of the capture format picks the calculator. Any depth other than 32
            // bits goes to the 16-bit path.
            float rms = _capture.WaveFormat.BitsPerSample == 32
                ? RmsCalculator.Calculate(e.Buffer, e.BytesRecorded)
                : RmsCalculator.Calculate16Bit(e.Buffer, e.BytesRecorded);

            // The level keeps 85% of its previous value. From 0, a steady input of 0.4 gives 0.06,
            // then 0.111, and approaches 0.4 over later buffers.
            _currentRms = 0.85f * _currentRms + 0.15f * rms;

            // A new high restarts the hold timer. Otherwise the peak stays for two seconds, then
            // follows the current level on every later buffer until a new high is reached.
            if (_currentRms > _peakHold)
            {
                _peakHold = _currentRms;
                _peakHoldTime = DateTime.UtcNow;
            }
            else if (DateTime.UtcNow - _peakHoldTime > PeakHoldDuration)
            {
                _peakHold = _currentRms;
            }

            // Both events fire on whichever thread raised DataAvailable, the level first and then
            // the raw buffer.
            RmsUpdated?.Invoke(this, _currentRms);
            RawDataAvailable?.Invoke(this, e);
        }
        catch (Exception)
        {
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        try
        {
            // Only the flag is cleared here. The capture object remains until Stop or Dispose
            // releases it.
            IsCapturing = false;
            _ = e.Exception;
        }
        catch (Exception) { }
    }

    public void Dispose()
    {
        // Calls after the first do nothing.
        if (!_disposed)
        {
            Stop();
            _disposed = true;
        }
    }
}
