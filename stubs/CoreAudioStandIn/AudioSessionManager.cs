// Stand-in for Windows Core Audio: the sessions of one render device.
using NAudio.CoreAudioApi.Interfaces;

namespace NAudio.CoreAudioApi;

/// <summary>Lists a device's active sessions and announces those that start later.</summary>
public class AudioSessionManager
{
    private readonly Endpoint _endpoint;

    public delegate void SessionCreatedDelegate(object sender, IAudioSessionControl newSession);

    public event SessionCreatedDelegate? OnSessionCreated;

    internal AudioSessionManager(Endpoint endpoint)
    {
        _endpoint = endpoint;
        _endpoint.SessionCreated += RaiseSessionCreated;
    }

    /// <summary>A snapshot of the sessions active now.</summary>
    public SessionCollection Sessions =>
        new(_endpoint.ActiveSessions.Select(s => new AudioSessionControl(s)).ToList());

    private void RaiseSessionCreated(Session session) => OnSessionCreated?.Invoke(this, session);

    public void Dispose()
    {
        _endpoint.SessionCreated -= RaiseSessionCreated;
    }
}

/// <summary>The sessions that one read of Sessions found.</summary>
public class SessionCollection
{
    private readonly IReadOnlyList<AudioSessionControl> _sessions;

    internal SessionCollection(IReadOnlyList<AudioSessionControl> sessions) => _sessions = sessions;

    public int Count => _sessions.Count;

    public AudioSessionControl this[int index] => _sessions[index];
}
