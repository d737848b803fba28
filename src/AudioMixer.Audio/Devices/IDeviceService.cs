/*
 * Contract for listing output, input and virtual cable audio devices, finding the defaults, and
 * signaling when the device set changes.
 */
using System;
using System.Collections.Generic;

namespace AudioMixer.Audio.Devices;

public interface IDeviceService
{
    IReadOnlyList<AudioDeviceModel> GetOutputDevices();
    IReadOnlyList<AudioDeviceModel> GetInputDevices();
    AudioDeviceModel? GetDefaultOutputDevice();
    AudioDeviceModel? GetDefaultInputDevice();
    IReadOnlyList<AudioDeviceModel> GetVirtualCableDevices();
    event EventHandler DevicesChanged;
}
