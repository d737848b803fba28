// Stand-in for Windows Core Audio: loopback capture of a render device of the devices file.
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

/// <summary>
/// Delivers what a render device plays from now on: the sum of its active sessions, each times its
/// current volume, muted ones silent.
/// </summary>
public class WasapiLoopbackCapture : WasapiCapture
{
    public WasapiLoopbackCapture(MMDevice captureDevice) : base(captureDevice)
    {
    }

    private protected override long FirstFrame => Endpoint.FrameNow;

    private protected override void Fill(long frame, float[] samples) => Endpoint.Mix(frame, samples);
}
