/*
 * Wraps one Core Audio session control, exposing its volume, mute, peak meter and state, and fills
 * in process name, path and display name from the owning process. Each accessor catches errors
 * and, after Dispose, returns neutral values (0, false, Expired) without touching the session. A
 * nested handler registered with the session raises SessionEnded when the session expires or
 * disconnects, while volume, name and grouping notifications are ignored.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using System.Diagnostics;

namespace AudioMixer.Audio.Sessions;

public class AudioSessionModel : IDisposable
{
    private readonly AudioSessionControl _sessionControl;
    private readonly SessionEventClient _eventClient;
    private bool _disposed;

    public string SessionId { get; }
    public int ProcessId { get; }
    public string ProcessName { get; }
    public string DisplayName { get; }
    public string ExecutablePath { get; }

    public float Volume
    {
        get
        {
            try
            { return _disposed ? 0 : _sessionControl.SimpleAudioVolume.Volume; }
            catch
            { return 0; }
        }
        set
        {
            try
            {
                // Writes are clamped to the session's 0..1 scalar range, so 1.5 becomes 1.0.
                if (!_disposed)
                    _sessionControl.SimpleAudioVolume.Volume = Math.Clamp(value, 0f, 1f);
            }
            catch { }
        }
    }

    public bool IsMuted
    {
        get
        {
            try
            { return !_disposed && _sessionControl.SimpleAudioVolume.Mute; }
            catch
            { return false; }
        }
        set
        {
            try
            {
                if (!_disposed)
                    _sessionControl.SimpleAudioVolume.Mute = value;
            }
            catch { }
        }
    }

    /// <summary>
    /// The peak meter reading for the session, or 0 when disposed or on error.
    /// </summary>
    public float PeakValue
    {
        get
        {
            try
            { return _disposed ? 0 : _sessionControl.AudioMeterInformation.MasterPeakValue; }
            catch
            { return 0; }
        }
    }

    public AudioSessionState State
    {
        get
        {
            // Disposed or failing sessions report Expired, which SessionService treats as stale
            // and removes on its next refresh.
            try
            { return _disposed ? AudioSessionState.AudioSessionStateExpired : _sessionControl.State; }
            catch
            { return AudioSessionState.AudioSessionStateExpired; }
        }
    }

    /// <summary>
    /// IsDuckTarget and OriginalVolume are plain state for callers; OriginalVolume is taken from
    /// the session when the model is built.
    /// </summary>
    public bool IsDuckTarget { get; set; } = true;
    public float OriginalVolume { get; set; }

    public event EventHandler? SessionEnded;

    public AudioSessionModel(AudioSessionControl sessionControl)
    {
        _sessionControl = sessionControl;
        // These reads sit outside the try block, so a failure here propagates out of the
        // constructor; SessionService catches that and skips the session.
        SessionId = sessionControl.GetSessionIdentifier;
        ProcessId = (int)sessionControl.GetProcessID;
        OriginalVolume = sessionControl.SimpleAudioVolume.Volume;

        try
        {
            // If the process lookup or MainModule access throws, the catch uses fallback names,
            // and ExecutablePath may stay null.
            using var process = Process.GetProcessById(ProcessId);
            ProcessName = process.ProcessName;
            ExecutablePath = process.MainModule?.FileName!;
            // The display name comes from the session's own name, then the main window title, then
            // the process name; a session with an empty name and no window shows its process name.
            DisplayName = !string.IsNullOrWhiteSpace(sessionControl.DisplayName)
                ? sessionControl.DisplayName
                : !string.IsNullOrWhiteSpace(process.MainWindowTitle)
                    ? process.MainWindowTitle
                    : ProcessName;
        }
        catch
        {
            ProcessName = "Unknown";
            DisplayName = sessionControl.DisplayName ?? "Unknown";
        }

        // Registration happens after all properties are set, so a notification that arrives early
        // finds a fully built model.
        _eventClient = new SessionEventClient(this);
        sessionControl.RegisterEventClient(_eventClient);
    }

    internal void RaiseSessionEnded()
    {
        SessionEnded?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        // Once disposed, every accessor returns its neutral value instead of touching the session.
        if (!_disposed)
        {
            _sessionControl.Dispose();
            _disposed = true;
        }
    }

    /// <summary>
    /// Produces text such as "Browser (PID:1234)".
    /// </summary>
    public override string ToString() => $"{DisplayName} (PID:{ProcessId})";

    private sealed class SessionEventClient : IAudioSessionEventsHandler
    {
        private readonly AudioSessionModel _model;

        public SessionEventClient(AudioSessionModel model) => _model = model;

        public void OnVolumeChanged(float volume, bool isMuted) { }
        public void OnDisplayNameChanged(string displayName) { }
        public void OnIconPathChanged(string iconPath) { }
        public void OnChannelVolumeChanged(uint channelCount, nint newVolumes, uint channelIndex) { }
        public void OnGroupingParamChanged(ref Guid groupingId) { }
        public void OnStateChanged(AudioSessionState state)
        {
            // Only expiry ends the session; changes between active and inactive are ignored.
            if (state == AudioSessionState.AudioSessionStateExpired)
                _model.RaiseSessionEnded();
        }
        public void OnSessionDisconnected(AudioSessionDisconnectReason disconnectReason)
        {
            // Every disconnect reason is treated as the session ending.
            _model.RaiseSessionEnded();
        }
    }
}
