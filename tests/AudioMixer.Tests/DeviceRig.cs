using NAudio.Wave;

namespace AudioMixer.Tests;

/// <summary>
/// A folder with WAV files and a devices file that COREAUDIO_DEVICES points at, for the Core Audio
/// stand-in; tests that use one belong to the "Devices" collection, since the variable is global.
/// </summary>
internal sealed class DeviceRig
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("coreaudio-").FullName;

    public DeviceRig Wav(string name, float[] samples, int sampleRate, int channels = 1)
    {
        using var writer = new WaveFileWriter(Path.Combine(Folder, name), WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels));
        writer.WriteSamples(samples, 0, samples.Length);
        return this;
    }

    /// <summary>Writes the devices file, with ' for " in the JSON, and points the stand-in at it.</summary>
    public DeviceRig Devices(string json)
    {
        var path = Path.Combine(Folder, "devices.json");
        File.WriteAllText(path, json.Replace('\'', '"'));
        Environment.SetEnvironmentVariable("COREAUDIO_DEVICES", path);
        return this;
    }

    public float[] ReadOut(string name, out WaveFormat format)
    {
        using var reader = new WaveFileReader(Path.Combine(Folder, name));
        format = reader.WaveFormat;
        return Signals.Read(reader, (int)(reader.Length / 4));
    }

    public static float[] Burst(float frequency, int sampleRate, double seconds, double totalSeconds, float amplitude = 0.5f) =>
        Signals.Sine(frequency, sampleRate, (int)(sampleRate * seconds), amplitude)
            .Concat(new float[(int)(sampleRate * (totalSeconds - seconds))]).ToArray();

    public static bool Until(Func<bool> condition, double seconds = 3) =>
        SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(seconds));
}

[CollectionDefinition("Devices", DisableParallelization = true)]
public class DevicesCollection
{
}
