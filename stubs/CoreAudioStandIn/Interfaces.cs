// Stand-in for Windows Core Audio: the session and notification interfaces.
namespace NAudio.CoreAudioApi.Interfaces;

/// <summary>The raw session that OnSessionCreated hands over; wrap it in an AudioSessionControl.</summary>
public interface IAudioSessionControl
{
}

/// <summary>Receives a session's state changes once registered with RegisterEventClient.</summary>
public interface IAudioSessionEventsHandler
{
    void OnStateChanged(AudioSessionState state);
}

/// <summary>Kept by the enumerator; the device list is fixed while the process runs.</summary>
public interface IMMNotificationClient
{
}

/// <summary>Whether a session plays, waits or has ended for good.</summary>
public enum AudioSessionState
{
    AudioSessionStateInactive,
    AudioSessionStateActive,
    AudioSessionStateExpired
}

/// <summary>Why a session was disconnected.</summary>
public enum AudioSessionDisconnectReason
{
    DisconnectReasonDeviceRemoval,
    DisconnectReasonServerShutdown,
    DisconnectReasonFormatChanged,
    DisconnectReasonSessionLogoff,
    DisconnectReasonSessionDisconnected,
    DisconnectReasonExclusiveModeOverride
}
