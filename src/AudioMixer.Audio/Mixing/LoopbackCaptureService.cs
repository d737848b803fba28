/*
 * Captures what a render endpoint is playing through WASAPI loopback and re-raises non-empty data
 * blocks and stop notifications as its own events. Start first stops any previous capture, uses
 * the default multimedia render device when no id is given, and on failure swallows the exception,
 * releases everything and leaves IsCapturing false, so callers must check IsCapturing afterwards.
 * Stop and Dispose unhook the handlers and release capture, device and enumerator, ignoring errors
 * from each.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace AudioMixer.Audio.Mixing;

public sealed class LoopbackCaptureService : IDisposable
{
    private WasapiLoopbackCapture? _capture;
    private MMDevice? _device;
    private MMDeviceEnumerator? _enumerator;
    private bool _disposed;

    public bool IsCapturing { get; private set; }
    public WaveFormat? WaveFormat => _capture?.WaveFormat;

    public event EventHandler<WaveInEventArgs>? DataReady;
    public event EventHandler<StoppedEventArgs>? CaptureStopped;

    /// <summary>
    /// Calling Start again restarts capture, possibly on a different device.
    /// </summary>
    public void Start(string? deviceId = null)
    {
        Stop();

        try
        {
            _enumerator = new MMDeviceEnumerator();
            _device = string.IsNullOrEmpty(deviceId)
                ? _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                : _enumerator.GetDevice(deviceId);

            _capture = new WasapiLoopbackCapture(_device);
            _capture.DataAvailable += OnDataAvailable;
            _capture.RecordingStopped += OnRecordingStopped;
            _capture.StartRecording();
            IsCapturing = true;
        }
        catch (Exception)
        {
            IsCapturing = false;
            Cleanup();
        }
    }

    public void Stop()
    {
        if (_capture != null)
        {
            try
            {
                _capture.StopRecording();
            }
            catch
            { }
            _capture.DataAvailable -= OnDataAvailable;
            _capture.RecordingStopped -= OnRecordingStopped;
        }
        Cleanup();
        IsCapturing = false;
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Zero-byte blocks are dropped, so subscribers only receive blocks that carry data.
        if (e.BytesRecorded > 0)
            DataReady?.Invoke(this, e);
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // Clears IsCapturing when recording ends while this handler is still attached, even
        // without Stop being called.
        IsCapturing = false;
        CaptureStopped?.Invoke(this, e);
    }

    /// <summary>
    /// Each release is wrapped separately so one failure does not skip the others, and the fields
    /// are nulled so a later Stop or Start finds nothing left over.
    /// </summary>
    private void Cleanup()
    {
        try
        {
            _capture?.Dispose();
        }
        catch
        { }

        try
        {
            _device?.Dispose();
        }
        catch
        { }

        try
        {
            _enumerator?.Dispose();
        }
        catch
        { }

        _capture = null;
        _device = null;
        _enumerator = null;
    }

    public void Dispose()
    {
        // Repeat calls do nothing.
        if (!_disposed)
        {
            Stop();
            _disposed = true;
        }
    }
}
