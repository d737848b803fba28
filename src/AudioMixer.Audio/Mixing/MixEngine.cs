/*
 * Builds and runs a live mix of loopback audio and a microphone into a WASAPI output device. Start
 * hooks capture events into two float buffers, passes the mic through EQ, echo, reverb and pitch
 * stages and the loopback through EQ, matches the mic's channels and sample rate to the loopback,
 * and feeds both into DirectMixWaveProvider, whose lambdas read the gain fields on each read. Gain
 * properties therefore change the running mix through their backing fields. StopInternal unhooks
 * events, stops capture and output and drops the whole graph, so every Start rebuilds it.
 */
using AudioMixer.Audio.Capture;
using AudioMixer.Audio.DSP;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace AudioMixer.Audio.Mixing;

public sealed class MixEngine : IMixEngine
{
    private readonly LoopbackCaptureService _loopback;
    private readonly IMicrophoneCapture _micCapture;

    private BufferedWaveProvider? _loopbackBuffer;
    private BufferedWaveProvider? _micBuffer;
    private VolumeSampleProvider? _loopbackVol;
    private VolumeSampleProvider? _micVol;
    private VolumeSampleProvider? _masterVol;
    private WasapiOut? _output;
    private MMDevice? _outputDevice;
    private MMDeviceEnumerator? _enumerator;

    /// <summary>
    /// The DSP stages are exposed for adjustment while mixing and are null after Stop or a failed
    /// Start.
    /// </summary>
    public EqualizerWaveProvider? MicEq { get; private set; }
    public EqualizerWaveProvider? LoopbackEq { get; private set; }
    public EchoWaveProvider? MicEcho { get; private set; }
    public ReverbWaveProvider? MicReverb { get; private set; }
    public PitchShiftWaveProvider? MicPitch { get; private set; }

    private DirectMixWaveProvider? _directMix;
    private bool _disposed;
    private bool _monitorSuppressed;
    public bool IsMixing { get; private set; }

    /// <summary>
    /// Gain state read by the mix lambdas; it is kept while not mixing, so values set earlier carry
    /// into the next Start.
    /// </summary>
    private float _masterGainValue = 1.0f;
    private float _loopbackInputGain = 1.0f;
    private float _loopbackDuckLevel = 1.0f;
    private float _micGainValue = 1.0f;
    private bool _micEnabled = true;

    public float MasterGain
    {
        get => _masterGainValue;
        set
        {
            // Clamped to 0..5, so a value of 7 is stored as 5.
            _masterGainValue = Math.Clamp(value, 0f, 5f);
            if (_masterVol != null)
                _masterVol.Volume = _masterGainValue;
        }
    }

    public float LoopbackInputGain
    {
        get => _loopbackInputGain;
        set
        {
            _loopbackInputGain = Math.Clamp(value, 0f, 5f);
            ApplyLoopbackVolume();
        }
    }

    public float LoopbackGain
    {
        get => _loopbackDuckLevel;
        set
        {
            // The duck level is clamped to 0..1 and multiplied by LoopbackInputGain, so an input
            // gain of 2.0 with a duck level of 0.25 gives an effective loopback volume of 0.5.
            _loopbackDuckLevel = Math.Clamp(value, 0f, 1f);
            ApplyLoopbackVolume();
        }
    }

    /// <summary>
    /// true iken mix çıkışındaki loopback sesi susturulur.
    /// Master volume ve mic etkilenmez.
    /// </summary>
    public bool MonitorLoopbackSuppressed
    {
        get => _monitorSuppressed;
        set
        {
            _monitorSuppressed = value;
            ApplyLoopbackVolume();
        }
    }

    private void ApplyLoopbackVolume()
    {
        if (_loopbackVol == null)
            return;
        // Suppression overrides both loopback gains; the mic and master levels are untouched.
        if (_monitorSuppressed)
        {
            _loopbackVol.Volume = 0f;
            return;
        }
        _loopbackVol.Volume = Math.Clamp(_loopbackInputGain * _loopbackDuckLevel, 0f, 10f);
    }

    public float MicGain
    {
        get => _micGainValue;
        set
        {
            _micGainValue = Math.Clamp(value, 0f, 5f);
            if (_micVol != null && _micEnabled)
                _micVol.Volume = _micGainValue;
        }
    }

    public bool MicEnabled
    {
        get => _micEnabled;
        set
        {
            // Besides zeroing the mic volume, OnMicData stops filling the mic buffer while
            // disabled, so mic audio is not queued up during that time.
            _micEnabled = value;
            // BufferedWaveProvider'a OnMicData'da skip uyguluyoruz, düşük maliyet
            if (_micVol != null)
                _micVol.Volume = value ? _micGainValue : 0f;
        }
    }

    public event EventHandler<string>? ErrorOccurred;

    public MixEngine(LoopbackCaptureService loopback, IMicrophoneCapture micCapture)
    {
        _loopback = loopback;
        _micCapture = micCapture;
    }

    public void Start(string? loopbackDeviceId, string? outputDeviceId)
    {
        // Restarting tears down the existing graph first.
        if (IsMixing)
            Stop();

        try
        {
            // Guard: loopback kaynağı ve çıkış aynı cihaz olamaz — aksi halde feedback.
            if (!string.IsNullOrEmpty(loopbackDeviceId) && !string.IsNullOrEmpty(outputDeviceId) && loopbackDeviceId == outputDeviceId)
            {
                // Returns without throwing and IsMixing stays false; nothing has been created yet,
                // so there is nothing to clean up.
                ErrorOccurred?.Invoke(this,
                    "⚠ Loopback kaynağı ve Mix çıkışı aynı cihaz olamaz!\n" +
                    "Ses Cihazları sekmesinden Çıkış cihazını (hoparlör/kulaklık) seçin,\n" +
                    "VB-Cable'ı sadece Sanal Çıkış olarak bırakın.");
                return;
            }

            // Çıkış cihazı
            _enumerator = new MMDeviceEnumerator();
            _outputDevice = string.IsNullOrEmpty(outputDeviceId)
                ? _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                : _enumerator.GetDevice(outputDeviceId);
            // Shared mode, no event sync and 100 ms latency.
            _output = new WasapiOut(_outputDevice, AudioClientShareMode.Shared, false, 100);

            // Loopback
            _loopback.DataReady += OnLoopbackData;
            _loopback.Start(loopbackDeviceId);

            // LoopbackCaptureService.Start swallows its own errors, so failure is detected here
            // and turned into an exception for the catch below.
            if (!_loopback.IsCapturing || _loopback.WaveFormat == null)
                throw new InvalidOperationException("Loopback cihaz başlatılamadı.");

            var outFmt = _loopback.WaveFormat;
            // This float format, taken from the loopback capture's rate and channels, becomes the
            // format of the whole mix and of the output device.
            var floatFormat = WaveFormat.CreateIeeeFloatWaveFormat(outFmt.SampleRate, outFmt.Channels);
            // With DiscardOnBufferOverflow set, incoming data is dropped instead of throwing once
            // more than two seconds are waiting to be read.
            _loopbackBuffer = new BufferedWaveProvider(floatFormat) { BufferDuration = TimeSpan.FromSeconds(2), DiscardOnBufferOverflow = true };

            // Mikrofon
            var micFormat = _micCapture.CaptureFormat ?? WaveFormat.CreateIeeeFloatWaveFormat(floatFormat.SampleRate, 1);
            // NAudio'da capture float buffer olsa bile BitsPerSample alanı 16 kalabiliyor.
            // BufferedWaveProvider.AddSamples BitsPerSample üzerinden byte formatını yorumladığı için
            // burada WaveFormat'ı her zaman IeeeFloat formatına sabitlemek gerekiyor.
            micFormat = WaveFormat.CreateIeeeFloatWaveFormat(micFormat.SampleRate, micFormat.Channels);
            _micBuffer = new BufferedWaveProvider(micFormat) { BufferDuration = TimeSpan.FromSeconds(2), DiscardOnBufferOverflow = true };
            _micCapture.RawDataAvailable += OnMicData;

            // DSP Pipeline tam bağlantı
            MicEq = new EqualizerWaveProvider(_micBuffer);
            MicEcho = new EchoWaveProvider(MicEq);
            MicReverb = new ReverbWaveProvider(MicEcho);
            MicPitch = new PitchShiftWaveProvider(MicReverb);
            // Only EQ is applied to the loopback; the mic is converted to the loopback's channel
            // layout and rate before mixing, because DirectMixWaveProvider adds samples index by
            // index and takes its format from the loopback side.
            LoopbackEq = new EqualizerWaveProvider(_loopbackBuffer);

            // Per-sample karıştırma: loopback + mic, sonra gain/master.
            _directMix = new DirectMixWaveProvider(
                loopback: LoopbackEq,
                mic: ResampleIfNeeded(MicPitch.ToSampleProvider(), micFormat, floatFormat).ToWaveProvider(),
                getLoopVol: () => _monitorSuppressed ? 0f : Math.Clamp(_loopbackInputGain * _loopbackDuckLevel, 0f, 10f),
                getMicVol: () => _micEnabled ? _micGainValue : 0f,
                getMasterVol: () => _masterGainValue
            );

            // DirectMix → Output
            _output.Init(_directMix);
            // IsMixing is set only after playback starts, so any failure above leaves it false.
            _output.Play();
            IsMixing = true;
        }
        catch (Exception ex)
        {
            // The partial graph is torn down; IsMixing is already false here, either from the
            // start or through Stop at the top.
            ErrorOccurred?.Invoke(this, "Mix başlatılamadı: " + ex.Message);
            StopInternal();
        }
    }

    public void Stop()
    {
        StopInternal();
        IsMixing = false;
    }

    private void StopInternal()
    {
        // Handlers are removed first so capture callbacks stop writing into buffers that are about
        // to be dropped.
        _loopback.DataReady -= OnLoopbackData;
        _micCapture.RawDataAvailable -= OnMicData;

        _loopback.Stop();

        try
        {
            // Each disposal is guarded separately so one failure does not skip the rest of the
            // teardown.
            _output?.Stop();
        }
        catch { }
        try
        {
            _output?.Dispose();
        }
        catch { }
        _output = null;

        try
        {
            _outputDevice?.Dispose();
        }
        catch
        { }
        try
        {
            _enumerator?.Dispose();
        }
        catch
        { }
        _outputDevice = null;
        _enumerator = null;

        // With these set to null, any late callback reaches a null-conditional AddSamples and does
        // nothing.
        _loopbackBuffer = null;
        _micBuffer = null;
        _loopbackVol = null;
        _micVol = null;
        _masterVol = null;
        _directMix = null;

        MicEq = null;
        LoopbackEq = null;
        MicEcho = null;
        MicReverb = null;
        MicPitch = null;
    }

    private void OnLoopbackData(object? sender, WaveInEventArgs e)
    {
        try
        {
            // Errors are swallowed so that nothing thrown here escapes into the capture's event
            // callback.
            _loopbackBuffer?.AddSamples(e.Buffer, 0, e.BytesRecorded);
        }
        catch
        { }
    }

    private void OnMicData(object? sender, WaveInEventArgs e)
    {
        // Mic data is dropped at the source while the mic is disabled.
        if (!_micEnabled) return;
        try
        {
            _micBuffer?.AddSamples(e.Buffer, 0, e.BytesRecorded);
        }
        catch
        { }
    }

    /// <summary>
    /// Only mono-to-stereo is converted for channels; other layouts pass unchanged. Channel
    /// conversion runs before resampling, so a 48 kHz mono mic feeding a 44.1 kHz stereo mix
    /// becomes stereo first and is then resampled to 44100 Hz.
    /// </summary>
    private static ISampleProvider ResampleIfNeeded(ISampleProvider source, WaveFormat src, WaveFormat dst)
    {
        ISampleProvider result = source;

        // Channel count mismatch: mono → stereo upsample (aksi halde mikrofon tek kanal sol'da duyulur)
        if (src.Channels == 1 && dst.Channels == 2)
            result = new MonoToStereoSampleProvider(result);

        if (src.SampleRate != dst.SampleRate)
            result = new WdlResamplingSampleProvider(result, dst.SampleRate);

        return result;
    }

    public void Dispose()
    {
        // Stops only once; later calls do nothing.
        if (!_disposed)
        {
            Stop();
            _disposed = true;
        }
    }
}
