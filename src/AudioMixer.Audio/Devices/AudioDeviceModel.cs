namespace AudioMixer.Audio.Devices;

/// <summary>
/// Lightweight model representing an audio endpoint device.
/// </summary>
public class AudioDeviceModel
{
    public string Id { get; init; } = string.Empty;
    public string FriendlyName { get; init; } = string.Empty;
    public DeviceType Type { get; init; }
    public bool IsDefault { get; set; }

    /// <summary>
    /// Lets list controls display the device by its friendly name without a template.
    /// </summary>
    public override string ToString() => FriendlyName;
}
