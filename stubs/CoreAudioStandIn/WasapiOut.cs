// Stand-in for Windows Core Audio: playback to a render device of the devices file.
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

/// <summary>
/// Reads 10 ms from its provider every 10 ms and writes it to the device's "out" WAV file in the
/// provider's format; without one, what it reads is dropped.
/// </summary>
public class WasapiOut : IDisposable
{
    private readonly MMDevice _device;
    private IWaveProvider? _provider;
    private Pacer? _pacer;

    public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency)
    {
        _device = device;
    }

    public void Init(IWaveProvider waveProvider)
    {
        _provider = waveProvider;
    }

    public void Play()
    {
        if (_provider is null) throw new InvalidOperationException("Must call Init first");
        if (_pacer is not null) return;
        var provider = _provider;
        var path = _device.Endpoint.OutPath;
        var writer = path is null ? null : new WaveFileWriter(path, provider.WaveFormat);
        _pacer = new Pacer(provider.WaveFormat.SampleRate, frames =>
        {
            var buffer = new byte[frames * provider.WaveFormat.BlockAlign];
            int read = provider.Read(buffer, 0, buffer.Length);
            writer?.Write(buffer, 0, read);
        }, _ => writer?.Dispose());
    }

    public void Stop()
    {
        _pacer?.Stop();
        _pacer = null;
    }

    public void Dispose() => Stop();
}
