using System;
using AudioMixer.Audio.Capture;
using AudioMixer.Audio.Sessions;
using AudioMixer.Settings;

namespace AudioMixer.Audio.Ducking;

/// <summary>
/// Subscribes to microphone RMS events and automatically lowers the volume of
/// configured "background" apps (games, music players, etc.) while the user is
/// speaking so their voice stands out - the same concept as Discord / OBS ducking.
/// </summary>
public class DuckingEngine : IDisposable
{
    private readonly IMicrophoneCapture _micCapture;
    private readonly ISessionService _sessionService;
    private DuckingSettings _settings;

    private AttackReleaseEnvelope _envelope;
    private DuckingState _state = DuckingState.Idle;

    // Counts consecutive callbacks above threshold (used to confirm speech before attacking)
    private int _attackFrameCounter;

    // Timestamp when the current release phase started
    private DateTime _releaseStartTime = DateTime.MinValue;

    private bool _disposed;

    // ----------------------------------------------------------------
    // Public API
    // ----------------------------------------------------------------

    /// <summary>Whether the ducking engine is active (hooked to mic events).</summary>
    public bool IsEnabled
    {
        get => _settings.IsEnabled;
        set
        {
            // Disabling while ducked must put the saved volumes back first, or the targets stay
            // lowered once RMS events stop being handled; while Idle the current volumes are kept.
            bool was = _settings.IsEnabled;
            _settings.IsEnabled = value;
            if (was && !value && _state != DuckingState.Idle)
            {
                RestoreOriginalVolumes();
                TransitionTo(DuckingState.Idle);
            }
        }
    }

    public DuckingState State => _state;

    public event EventHandler<DuckingState>? StateChanged;

    // ----------------------------------------------------------------
    // Constructor / update
    // ----------------------------------------------------------------

    public DuckingEngine(
        IMicrophoneCapture micCapture,
        ISessionService sessionService,
        DuckingSettings settings)
    {
        _micCapture = micCapture;
        _sessionService = sessionService;
        _settings = settings;
        // The third argument is passed to the envelope alongside the attack and release times;
        // UpdateSettings passes the same value.
        _envelope = new AttackReleaseEnvelope(settings.AttackMs, settings.ReleaseMs, 100f);

        _micCapture.RmsUpdated += OnMicRmsUpdated;
    }

    public void UpdateSettings(DuckingSettings settings)
    {
        _settings = settings;
        _envelope.UpdateTimings(settings.AttackMs, settings.ReleaseMs, 100f);
        if (!settings.IsEnabled && _state != DuckingState.Idle)
        {
            RestoreOriginalVolumes();
            TransitionTo(DuckingState.Idle);
        }
    }

    // ----------------------------------------------------------------
    // RMS event handler - called from the background mic thread
    // ----------------------------------------------------------------

    private void OnMicRmsUpdated(object? sender, float rms)
    {
        // Runs on the mic thread, so every state change and volume write below also happens off
        // the UI thread.
        if (!_settings.IsEnabled) return;

        bool speaking = rms >= _settings.Threshold;

        switch (_state)
        {
            // ---- Waiting for speech ----
            case DuckingState.Idle:
                if (speaking)
                {
                    _attackFrameCounter++;
                    // Speech must persist for AttackFrameCount consecutive callbacks before
                    // ducking starts; a single loud frame resets to zero on the next quiet one.
                    if (_attackFrameCounter >= _settings.AttackFrameCount)
                    {
                        // Volumes are snapshotted before the first fade step, because
                        // ApplyVolumeToTargets scales OriginalVolume rather than the current
                        // volume.
                        SaveOriginalVolumes();
                        TransitionTo(DuckingState.Attacking);
                        _attackFrameCounter = 0;
                    }
                }
                else
                {
                    _attackFrameCounter = 0;
                }
                break;

            // ---- Fading down ----
            case DuckingState.Attacking:
            {
                float target = _settings.ReductionFactor;
                float env = _envelope.Update(target);
                ApplyVolumeToTargets(env);

                // The envelope approaches its target but may not land on it exactly, so a 0.005
                // tolerance ends the attack.
                if (Math.Abs(env - target) < 0.005f)
                    TransitionTo(DuckingState.Ducked);

                // Speech stopped during attack - go to hold/release
                if (!speaking)
                {
                    // Hold is timed by wall clock, not by callback count, so its length does not
                    // depend on how often RMS events arrive.
                    _releaseStartTime = DateTime.UtcNow;
                    TransitionTo(DuckingState.Releasing);
                }
                break;
            }

            // ---- Fully ducked - hold ----
            case DuckingState.Ducked:
                if (!speaking)
                {
                    _releaseStartTime = DateTime.UtcNow;
                    TransitionTo(DuckingState.Releasing);
                }
                break;

            // ---- Fading back up (hold timer running) ----
            case DuckingState.Releasing:
                // Returning to Attacking does not save volumes again, so the fade resumes from the
                // original snapshot taken when leaving Idle.
                if (speaking)
                {
                    // New speech detected - return to attack
                    TransitionTo(DuckingState.Attacking);
                    break;
                }

                // Wait for hold period to expire
                var elapsed = (DateTime.UtcNow - _releaseStartTime).TotalMilliseconds;
                if (elapsed < _settings.HoldMs)
                    break;

                // Ramp back up
                float up = _envelope.Update(1f);
                ApplyVolumeToTargets(up);

                // Restoring exact originals at 0.995 removes the last half-percent of error left
                // by the envelope.
                if (up >= 0.995f)
                {
                    RestoreOriginalVolumes();
                    TransitionTo(DuckingState.Idle);
                    // Pins the envelope at full volume so the next attack starts from 1 rather
                    // than a leftover value.
                    _envelope.Reset(1f);
                }
                break;
        }
    }

    // ----------------------------------------------------------------
    // Volume control helpers
    // ----------------------------------------------------------------

    private void SaveOriginalVolumes()
    {
        try
        {
            foreach (var session in _sessionService.Sessions)
            {
                try
                {
                    if (session.IsDuckTarget)
                        session.OriginalVolume = session.Volume;
                }
                catch { /* per-session COM failure */ }
            }
        }
        catch { /* Sessions iteration failed (e.g., audio device removed) */ }
    }

    /// <summary>
    /// The envelope value is a multiplier on each target's saved volume; for example, an original
    /// of 0.8 with an envelope of 0.3 gives 0.24, clamped to 0–1.
    /// </summary>
    private void ApplyVolumeToTargets(float envelopeValue)
    {
        try
        {
            foreach (var session in _sessionService.Sessions)
            {
                try
                {
                    if (!session.IsDuckTarget) continue;

                    float newVol = session.OriginalVolume * envelopeValue;
                    session.Volume = Math.Clamp(newVol, 0.0f, 1.0f);
                }
                catch { /* per-session COM failure */ }
            }
        }
        catch { /* Sessions iteration failed */ }
    }

    public void RestoreOriginalVolumes()
    {
        try
        {
            foreach (var session in _sessionService.Sessions)
            {
                try
                {
                    if (session.IsDuckTarget)
                        session.Volume = session.OriginalVolume;
                }
                catch { /* per-session COM failure */ }
            }
        }
        catch { /* Sessions iteration failed */ }
    }

    private void TransitionTo(DuckingState newState)
    {
        // Repeated transitions to the same state raise no StateChanged event.
        if (_state == newState) return;
        _state = newState;
        // Raised on the mic thread when called from OnMicRmsUpdated, so UI subscribers must
        // marshal to their own thread.
        StateChanged?.Invoke(this, newState);
    }

    // ----------------------------------------------------------------
    // Dispose
    // ----------------------------------------------------------------

    public void Dispose()
    {
        if (_disposed) return;
        // Unsubscribing comes before the restore, so no later RMS event lowers the volumes again.
        _micCapture.RmsUpdated -= OnMicRmsUpdated;
        // Restore volumes before releasing COM references
        if (_state != DuckingState.Idle)
            RestoreOriginalVolumes();
        TransitionTo(DuckingState.Idle);
        _disposed = true;
    }
}
