// Stand-in for Windows Core Audio: capture from a device of the devices file.
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

/// <summary>
/// Delivers a capture device's file from its start, 10 ms a buffer as 32-bit float at the file's
/// rate and channels, then silence.
/// </summary>
public class WasapiCapture : IDisposable
{
    private readonly MMDevice _device;
    private Pacer? _pacer;

    public WaveFormat WaveFormat { get; }

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public WasapiCapture(MMDevice captureDevice)
    {
        _device = captureDevice;
        WaveFormat = captureDevice.Endpoint.Format;
    }

    private protected Endpoint Endpoint => _device.Endpoint;

    /// <summary>The frame of the device's timeline that the first buffer starts at.</summary>
    private protected virtual long FirstFrame => 0;

    /// <summary>Fills the buffer with the frames from a frame of the device's timeline on.</summary>
    private protected virtual void Fill(long frame, float[] samples) => Endpoint.ReadFile(frame, samples);

    public void StartRecording()
    {
        if (_pacer is not null) return;
        long frame = FirstFrame;
        _pacer = new Pacer(WaveFormat.SampleRate, frames =>
        {
            var samples = new float[frames * WaveFormat.Channels];
            Fill(frame, samples);
            frame += frames;
            var bytes = new byte[samples.Length * 4];
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            DataAvailable?.Invoke(this, new WaveInEventArgs(bytes, bytes.Length));
        }, error => RecordingStopped?.Invoke(this, new StoppedEventArgs(error)));
    }

    public void StopRecording()
    {
        _pacer?.Stop();
        _pacer = null;
    }

    public void Dispose() => StopRecording();
}
