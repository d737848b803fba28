// Stand-in for Windows Core Audio: the wrapper of one application's session.
using NAudio.CoreAudioApi.Interfaces;

namespace NAudio.CoreAudioApi;

/// <summary>
/// Reads and sets one session; the volume and mute are shared by every wrapper of the session.
/// </summary>
public class AudioSessionControl : IDisposable
{
    private readonly Session _session;
    private readonly List<IAudioSessionEventsHandler> _eventClients = new();

    public AudioSessionControl(IAudioSessionControl audioSessionControl)
    {
        _session = (Session)audioSessionControl;
    }

    public string GetSessionIdentifier => _session.Id;

    public uint GetProcessID => _session.ProcessId;

    public string DisplayName => _session.DisplayName;

    public AudioSessionState State =>
        _session.IsExpired ? AudioSessionState.AudioSessionStateExpired
        : _session.IsActive ? AudioSessionState.AudioSessionStateActive
        : AudioSessionState.AudioSessionStateInactive;

    public SimpleAudioVolume SimpleAudioVolume => new(_session);

    public AudioMeterInformation AudioMeterInformation => new(_session);

    public void RegisterEventClient(IAudioSessionEventsHandler eventClient)
    {
        _eventClients.Add(eventClient);
        _session.AddHandler(eventClient);
    }

    public void Dispose()
    {
        foreach (var client in _eventClients)
            _session.RemoveHandler(client);
        _eventClients.Clear();
    }
}

/// <summary>A session's volume, 0 to 1, and mute.</summary>
public class SimpleAudioVolume
{
    private readonly Session _session;

    internal SimpleAudioVolume(Session session) => _session = session;

    public float Volume
    {
        get => _session.Volume;
        set => _session.Volume = value;
    }

    public bool Mute
    {
        get => _session.Mute;
        set => _session.Mute = value;
    }
}

/// <summary>A session's level meter.</summary>
public class AudioMeterInformation
{
    private readonly Session _session;

    internal AudioMeterInformation(Session session) => _session = session;

    public float MasterPeakValue => _session.Peak;
}
