/*
 * Separates playback (render) endpoints from recording (capture) endpoints.
 */
namespace AudioMixer.Audio.Devices;

public enum DeviceType
{
    Render,
    Capture
}
