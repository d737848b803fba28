// Stand-in for Windows Core Audio: the devices and sessions read from the file named by COREAUDIO_DEVICES.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

/// <summary>
/// One process-wide set of endpoints per devices file; its clock starts when the file is first
/// loaded and times the sessions' starts and ends.
/// </summary>
internal sealed class DeviceSystem
{
    private static readonly ConcurrentDictionary<string, Lazy<DeviceSystem>> Systems = new();
    private static readonly DeviceSystem Empty = new([]);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly List<Timer> _timers = new();

    public IReadOnlyList<Endpoint> Endpoints { get; }

    private DeviceSystem(IReadOnlyList<Endpoint> endpoints)
    {
        Endpoints = endpoints;
        foreach (var endpoint in endpoints)
            endpoint.Owner = this;
        foreach (var session in endpoints.SelectMany(e => e.Sessions))
        {
            if (session.StartMs is { } start)
                _timers.Add(new Timer(_ => session.Endpoint.RaiseSessionCreated(session), null, start, Timeout.Infinite));
            if (session.EndMs is { } end)
                _timers.Add(new Timer(_ => session.Expire(), null, end, Timeout.Infinite));
        }
    }

    public double ElapsedMs => _clock.Elapsed.TotalMilliseconds;

    /// <summary>The devices of the file that COREAUDIO_DEVICES names now; none without one.</summary>
    public static DeviceSystem Current
    {
        get
        {
            var path = Environment.GetEnvironmentVariable("COREAUDIO_DEVICES");
            // With no variable or no such file, an empty device set is returned, unlike Windows,
            // which lists the machine's real endpoints.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return Empty;
            return Systems.GetOrAdd(Path.GetFullPath(path), p => new Lazy<DeviceSystem>(() => Load(p))).Value;
        }
    }

    public Endpoint Find(string id) =>
        Endpoints.FirstOrDefault(e => e.Id == id) ?? throw NotFound();

    public static COMException NotFound() => new("Element not found.", unchecked((int)0x80070490));

    private static DeviceSystem Load(string path)
    {
        var folder = Path.GetDirectoryName(path)!;
        var file = JsonSerializer.Deserialize<DevicesFile>(File.ReadAllText(path), JsonOptions)
            ?? throw new InvalidDataException($"{path} holds no devices");
        return new DeviceSystem(file.Devices.Select(d => new Endpoint(d, folder)).ToList());
    }

    public static float[] ReadSamples(string path, out WaveFormat format)
    {
        using var reader = new WaveFileReader(path);
        format = WaveFormat.CreateIeeeFloatWaveFormat(reader.WaveFormat.SampleRate, reader.WaveFormat.Channels);
        var provider = reader.ToSampleProvider();
        var samples = new List<float>();
        var chunk = new float[4096];
        int read;
        while ((read = provider.Read(chunk, 0, chunk.Length)) > 0)
            samples.AddRange(chunk.Take(read));
        return samples.ToArray();
    }

    internal sealed record DevicesFile(List<DeviceEntry> Devices);

    internal sealed record DeviceEntry(
        string Id, string Name, DataFlow Flow, bool Default, string? File, string? Out,
        DeviceState State = DeviceState.Active, List<SessionEntry>? Sessions = null);

    internal sealed record SessionEntry(
        string Id, uint Pid, string? Name, string? File, int? StartMs, int? EndMs, float Volume = 1f);
}

/// <summary>
/// A device of the file: a capture device plays its file; a render device plays the sum of its
/// sessions and writes what is played to it into its "out" file.
/// </summary>
internal sealed class Endpoint
{
    private readonly float[] _samples = [];

    public DeviceSystem Owner { get; set; } = null!;
    public string Id { get; }
    public string Name { get; }
    public DataFlow Flow { get; }
    public DeviceState State { get; }
    public bool IsDefault { get; }
    public string? OutPath { get; }
    public WaveFormat Format { get; }
    public IReadOnlyList<Session> Sessions { get; }

    public event Action<Session>? SessionCreated;

    public Endpoint(DeviceSystem.DeviceEntry entry, string folder)
    {
        Id = entry.Id;
        Name = entry.Name;
        Flow = entry.Flow;
        State = entry.State;
        IsDefault = entry.Default;
        OutPath = entry.Out is null ? null : Path.Combine(folder, entry.Out);
        Sessions = (entry.Sessions ?? []).Select(s => new Session(this, s, folder)).ToList();

        WaveFormat? format = null;
        if (entry.File is not null)
            _samples = DeviceSystem.ReadSamples(Path.Combine(folder, entry.File), out format);
        foreach (var session in Sessions.Where(s => s.FileFormat is not null))
        {
            if (format is not null && !format.Equals(session.FileFormat))
                throw new InvalidDataException($"The sessions of {Id} play files of different formats");
            format = session.FileFormat;
        }
        Format = format ?? WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    }

    /// <summary>The frame of the device's timeline that plays now.</summary>
    public long FrameNow => (long)(Owner.ElapsedMs * Format.SampleRate / 1000);

    public IEnumerable<Session> ActiveSessions => Sessions.Where(s => s.IsActive);

    public void RaiseSessionCreated(Session session) => SessionCreated?.Invoke(session);

    /// <summary>Copies frames of the device's own file from a frame on, silence past its end.</summary>
    public void ReadFile(long frame, float[] buffer)
    {
        long start = frame * Format.Channels;
        for (int i = 0; i < buffer.Length; i++)
            buffer[i] = start + i < _samples.Length ? _samples[start + i] : 0f;
    }

    /// <summary>Sums the active, unmuted sessions times their volumes, on the device's clock.</summary>
    public void Mix(long frame, float[] buffer)
    {
        Array.Clear(buffer);
        int channels = Format.Channels;
        foreach (var session in Sessions)
        {
            float volume = session.Mute ? 0f : session.Volume;
            for (int i = 0; i < buffer.Length; i++)
                buffer[i] += session.SampleAt(frame + i / channels, i % channels) * volume;
        }
    }
}

/// <summary>One application's stream on a render device, looping its file while active.</summary>
internal sealed class Session : IAudioSessionControl
{
    private readonly float[] _samples = [];
    private readonly List<IAudioSessionEventsHandler> _handlers = new();

    public Endpoint Endpoint { get; }
    public string Id { get; }
    public uint ProcessId { get; }
    public string DisplayName { get; }
    public int? StartMs { get; }
    public int? EndMs { get; }
    public WaveFormat? FileFormat { get; }
    public float Volume { get; set; }
    public bool Mute { get; set; }

    public Session(Endpoint endpoint, DeviceSystem.SessionEntry entry, string folder)
    {
        Endpoint = endpoint;
        Id = entry.Id;
        ProcessId = entry.Pid;
        DisplayName = entry.Name ?? string.Empty;
        StartMs = entry.StartMs;
        EndMs = entry.EndMs;
        Volume = entry.Volume;
        if (entry.File is not null)
        {
            _samples = DeviceSystem.ReadSamples(Path.Combine(folder, entry.File), out var format);
            FileFormat = format;
        }
    }

    public bool IsActive => IsActiveAt(Endpoint.Owner.ElapsedMs);

    public bool IsExpired => EndMs is { } end && Endpoint.Owner.ElapsedMs >= end;

    private bool IsActiveAt(double ms) => ms >= (StartMs ?? 0) && !(EndMs is { } end && ms >= end);

    /// <summary>The session's sample at a frame of the device's clock, 0 while not active.</summary>
    public float SampleAt(long frame, int channel)
    {
        int rate = Endpoint.Format.SampleRate, channels = Endpoint.Format.Channels;
        if (_samples.Length == 0 || !IsActiveAt(frame * 1000.0 / rate)) return 0f;
        long startFrame = (long)(StartMs ?? 0) * rate / 1000;
        long frames = _samples.Length / channels;
        return _samples[(frame - startFrame) % frames * channels + channel];
    }

    /// <summary>Peak of the last 10 ms played, times the volume; 0 when muted.</summary>
    public float Peak
    {
        get
        {
            if (Mute) return 0f;
            long now = Endpoint.FrameNow;
            float peak = 0f;
            for (long f = Math.Max(0, now - Endpoint.Format.SampleRate / 100); f < now; f++)
                for (int c = 0; c < Endpoint.Format.Channels; c++)
                    peak = Math.Max(peak, Math.Abs(SampleAt(f, c)));
            return peak * Volume;
        }
    }

    public void AddHandler(IAudioSessionEventsHandler handler)
    {
        lock (_handlers) _handlers.Add(handler);
    }

    public void RemoveHandler(IAudioSessionEventsHandler handler)
    {
        lock (_handlers) _handlers.Remove(handler);
    }

    public void Expire()
    {
        IAudioSessionEventsHandler[] handlers;
        lock (_handlers) handlers = _handlers.ToArray();
        foreach (var handler in handlers)
            handler.OnStateChanged(AudioSessionState.AudioSessionStateExpired);
    }
}
