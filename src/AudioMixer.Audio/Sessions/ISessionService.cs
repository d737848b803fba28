/*
 * Contract exposing current audio sessions, optionally scoped to a device, with events when
 * sessions appear or disappear.
 */
using System;
using System.Collections.Generic;

namespace AudioMixer.Audio.Sessions;

public interface ISessionService
{
    IReadOnlyList<AudioSessionModel> Sessions { get; }
    void RefreshSessions(string? deviceId = null);
    event EventHandler<AudioSessionModel> SessionAdded;
    event EventHandler<AudioSessionModel> SessionRemoved;
}
