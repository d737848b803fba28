/*
 * Keeps a lock-guarded list of per-process audio sessions on active render devices.
 * RefreshSessions scans the devices, subscribes once per device to new-session notifications, adds
 * sessions not seen before and prunes expired ones, but raises no events itself. OnSessionCreated
 * and OnSessionEnded update the list from notification callbacks and raise SessionAdded and
 * SessionRemoved. Subscribed devices and their managers are kept until Dispose, which releases
 * sessions, managers, devices and the enumerator.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace AudioMixer.Audio.Sessions;

public class SessionService : ISessionService
{
    private readonly List<AudioSessionModel> _sessions = new();
    private readonly object _lock = new();
    private readonly MMDeviceEnumerator _enumerator;
    private readonly List<MMDevice> _trackedDevices = new();
    private readonly List<AudioSessionManager> _trackedManagers = new();
    private bool _disposed;

    public event EventHandler<AudioSessionModel>? SessionAdded;
    public event EventHandler<AudioSessionModel>? SessionRemoved;

    public IReadOnlyList<AudioSessionModel> Sessions
    {
        get
        {
            // Returns a copy, so callers can enumerate it while the underlying list changes.
            lock (_lock)
                return _sessions.ToList().AsReadOnly();
        }
    }

    public SessionService()
    {
        _enumerator = new MMDeviceEnumerator();
    }

    public void RefreshSessions(string? deviceId = null)
    {
        lock (_lock)
        {
            // Ids already held are compared case-insensitively so a known session is not wrapped a
            // second time.
            var existingIds = new HashSet<string>(_sessions.Select(s => s.SessionId), StringComparer.OrdinalIgnoreCase);
            MMDeviceCollection devices;
            try
            {
                devices = _enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            }
            catch (Exception)
            {
                // If enumeration fails, the refresh is abandoned and no stale sessions are pruned
                // on that call.
                return;
            }

            foreach (var device in devices)
            {
                try
                {
                    // With a deviceId only that endpoint is scanned; the others still reach the
                    // finally block and are disposed.
                    if (!string.IsNullOrEmpty(deviceId) && device.ID != deviceId)
                        continue;

                    // Subscribes once per device id; the first object seen for a device is kept,
                    // and its manager is stored for Dispose.
                    if (!_trackedDevices.Any(d => d.ID == device.ID))
                    {
                        _trackedDevices.Add(device);
                        var mgr = device.AudioSessionManager;
                        _trackedManagers.Add(mgr);
                        mgr.OnSessionCreated += OnSessionCreated;
                    }

                    var sessions = device.AudioSessionManager.Sessions;
                    for (int i = 0; i < sessions.Count; i++)
                    {
                        var ctrl = sessions[i];
                        // Sessions with process id 0 and expired sessions are skipped.
                        if (ctrl.GetProcessID == 0 || ctrl.State == AudioSessionState.AudioSessionStateExpired)
                            continue;

                        string sid = ctrl.GetSessionIdentifier;
                        if (existingIds.Contains(sid)) continue;

                        AudioSessionModel model;
                        try
                        {
                            // A session whose model cannot be built is skipped instead of aborting
                            // the scan.
                            model = new AudioSessionModel(ctrl);
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                        model.SessionEnded += OnSessionEnded;
                        _sessions.Add(model);
                        // Adding the id stops the same session being added again if it shows up on
                        // another device in this pass.
                        existingIds.Add(sid);
                    }
                }
                catch (Exception)
                {
                    // A failure on one device skips only that device.
                    continue;
                }
                finally
                {
                    // A device already tracked comes back as a new object from each enumeration.
                    if (!_trackedDevices.Contains(device))
                        device.Dispose();
                }
            }

            // Expired sessions, including models already disposed, which report Expired, are
            // unhooked, removed and disposed after the scan.
            var stale = _sessions.Where(s => s.State == AudioSessionState.AudioSessionStateExpired).ToList();
            foreach (var s in stale)
            {
                s.SessionEnded -= OnSessionEnded;
                _sessions.Remove(s);
                try
                { s.Dispose(); }
                catch { }
            }
        }
    }

    private void OnSessionCreated(object sender, IAudioSessionControl newSession)
    {
        try
        {
            // This runs on a notification callback; the model is built outside the lock, and the
            // first check only avoids building a model for an id already held.
            var ctrl = new AudioSessionControl(newSession);
            if (ctrl.GetProcessID == 0) return;

            string sid = ctrl.GetSessionIdentifier;
            lock (_lock)
            {
                if (_sessions.Any(s => s.SessionId == sid)) return;
            }

            AudioSessionModel model;
            try
            {
                model = new AudioSessionModel(ctrl);
            }
            catch (Exception)
            {
                return;
            }
            model.SessionEnded += OnSessionEnded;

            lock (_lock)
            {
                // RefreshSessions may have added the session while the lock was released.
                if (_sessions.Any(s => s.SessionId == sid))
                {
                    model.Dispose();
                    return;
                }
                _sessions.Add(model);
            }

            // Handler exceptions are swallowed so they cannot escape into the notification
            // callback.
            try
            { SessionAdded?.Invoke(this, model); }
            catch (Exception)
            { }
        }
        catch (Exception)
        {
            return;
        }
    }

    /// <summary>
    /// The model is removed under the lock, then SessionRemoved is raised before disposal, so
    /// handlers still see a live model; removing a model no longer in the list does nothing.
    /// </summary>
    private void OnSessionEnded(object? sender, EventArgs e)
    {
        try
        {
            if (sender is not AudioSessionModel model) return;
            lock (_lock)
            {
                model.SessionEnded -= OnSessionEnded;
                _sessions.Remove(model);
            }
            try
            { SessionRemoved?.Invoke(this, model); }
            catch (Exception)
            { }
            try
            { model.Dispose(); }
            catch { }
        }
        catch (Exception)
        {
            return;
        }
    }

    public void Dispose()
    {
        // Sessions are unhooked before they are disposed so that a late end notification does not
        // re-enter OnSessionEnded; managers, devices and the enumerator are released after them.
        if (!_disposed)
        {
            lock (_lock)
            {
                foreach (var s in _sessions)
                {
                    s.SessionEnded -= OnSessionEnded;
                    s.Dispose();
                }
                _sessions.Clear();
            }
            foreach (var mgr in _trackedManagers)
            {
                try
                { mgr.Dispose(); }
                catch { }
            }
            foreach (var dev in _trackedDevices)
            {
                try
                { dev.Dispose(); }
                catch { }
            }
            _trackedManagers.Clear();
            _trackedDevices.Clear();
            _enumerator.Dispose();
            _disposed = true;
        }
    }
}
