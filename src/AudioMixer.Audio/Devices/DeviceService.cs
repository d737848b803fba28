/*
 * Wraps one MMDeviceEnumerator to list active render and capture endpoints as AudioDeviceModel
 * values and to watch for endpoint changes. The constructor registers an inner
 * IMMNotificationClient. Its add, remove, state-change and default-change callbacks all funnel
 * into OnDevicesChanged, which raises DevicesChanged on the WPF dispatcher. Dispose unregisters
 * that callback before disposing the enumerator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

using NAudioDeviceState = NAudio.CoreAudioApi.DeviceState;

namespace AudioMixer.Audio.Devices
{
    /// <summary>
    /// Service for enumerating and monitoring audio output endpoints via NAudio.
    /// </summary>
    public class DeviceService : IDeviceService, IDisposable
    {
        /// <summary>
        /// Kept for the service's lifetime because the notification callback is registered on it
        /// and must be unregistered through it.
        /// </summary>
        private readonly MMDeviceEnumerator _enumerator;
        private readonly DeviceNotificationClient _notificationClient;
        private bool _disposed;

        public event EventHandler? DevicesChanged;

        public DeviceService()
        {
            _enumerator = new MMDeviceEnumerator();
            _notificationClient = new DeviceNotificationClient(OnDevicesChanged);
            _enumerator.RegisterEndpointNotificationCallback(_notificationClient);
        }

        /// <summary>Enumerates all active audio output (render) devices.</summary>
        public IReadOnlyList<AudioDeviceModel> GetOutputDevices()
        {
            var result = new List<AudioDeviceModel>();
            // Only active endpoints are listed. IsDefault stays false here even for the default
            // device; GetDefaultOutputDevice reports that one.
            var devices = _enumerator.EnumerateAudioEndPoints(DataFlow.Render, NAudioDeviceState.Active);
            foreach (var device in devices)
            {
                result.Add(MapDevice(device, DeviceType.Render, isDefault: false));
            }
            return result;
        }

        /// <summary>Enumerates input (capture) devices - used for determining which mic is "ours".</summary>
        public IReadOnlyList<AudioDeviceModel> GetInputDevices()
        {
            var result = new List<AudioDeviceModel>();
            var devices = _enumerator.EnumerateAudioEndPoints(DataFlow.Capture, NAudioDeviceState.Active);
            foreach (var device in devices)
            {
                result.Add(MapDevice(device, DeviceType.Capture, isDefault: false));
            }
            return result;
        }

        /// <summary>
        /// Returns all active output endpoints, with virtual audio cables (VB-Cable, Voicemeeter, etc.) first.
        /// These are the "virtual microphones" that other apps pick from as their input.
        /// </summary>
        public IReadOnlyList<AudioDeviceModel> GetVirtualCableDevices()
        {
            // OrderByDescending on a bool puts true first. Because the sort is stable, enumeration
            // order is kept inside each group.
            return GetOutputDevices()
                // Sort so that virtual cables appear at the top
                .OrderByDescending(d => IsVirtualCable(d))
                .ToList();
        }

        /// <summary>
        /// Returns true if the device looks like a known virtual audio cable.
        /// </summary>
        public static bool IsVirtualCable(AudioDeviceModel device)
        {
            // Matching is a case-insensitive substring search on the friendly name, so any device
            // whose name contains one of these phrases counts, for example a name containing
            // "CABLE Input".
            if (string.IsNullOrEmpty(device.FriendlyName)) return false;
            var name = device.FriendlyName.ToLowerInvariant();
            return name.Contains("vb-audio")
                || name.Contains("cable input")
                || name.Contains("voicemeeter")
                || name.Contains("virtual audio")
                || name.Contains("virtual cable")
                || name.Contains("blackhole")       // macOS
                || name.Contains("soundflower");    // legacy macOS
        }

        /// <summary>Gets the current system default output device (or null).</summary>
        public AudioDeviceModel? GetDefaultOutputDevice()
        {
            try
            {
                // Any exception from the lookup, such as no endpoint of this kind existing, is
                // turned into null.
                var device = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                return MapDevice(device, DeviceType.Render, isDefault: true);
            }
            catch { return null; }
        }

        /// <summary>Gets the current system default input device (or null).</summary>
        public AudioDeviceModel? GetDefaultInputDevice()
        {
            try
            {
                var device = _enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
                return MapDevice(device, DeviceType.Capture, isDefault: true);
            }
            catch { return null; }
        }

        /// <summary>
        /// Copies only the ID and friendly name into the model; the MMDevice itself is not kept.
        /// </summary>
        private static AudioDeviceModel MapDevice(MMDevice device, DeviceType type, bool isDefault = false)
        {
            return new AudioDeviceModel
            {
                Id = device.ID,
                FriendlyName = device.FriendlyName,
                Type = type,
                IsDefault = isDefault
            };
        }

        private void OnDevicesChanged()
        {
            // BeginInvoke queues the event onto the UI dispatcher without blocking the notifying
            // thread. With no WPF Application running, the event is not raised at all.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                DevicesChanged?.Invoke(this, EventArgs.Empty);
            });
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                // Unregistered before disposal so no callback reaches a released enumerator; the
                // flag makes a second Dispose a no-op.
                _enumerator.UnregisterEndpointNotificationCallback(_notificationClient);
                _enumerator.Dispose();
                _disposed = true;
            }
        }

        // ---- Inner notification client ----

        private sealed class DeviceNotificationClient : IMMNotificationClient
        {
            private readonly Action _onChanged;

            public DeviceNotificationClient(Action onChanged)
            {
                _onChanged = onChanged;
            }

            /// <summary>
            /// Each of these callbacks raises its own notification with no coalescing, so a change
            /// reported through several callbacks raises DevicesChanged several times.
            /// </summary>
            public void OnDeviceStateChanged(string deviceId, NAudioDeviceState newState)
            {
                _onChanged();
            }

            public void OnDeviceAdded(string pwstrDeviceId)
            {
                _onChanged();
            }

            public void OnDeviceRemoved(string deviceId)
            {
                _onChanged();
            }

            public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
            {
                _onChanged();
            }

            /// <summary>
            /// Property changes, such as a renamed endpoint, do not raise DevicesChanged.
            /// </summary>
            public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
            {
            }
        }
    }
}
