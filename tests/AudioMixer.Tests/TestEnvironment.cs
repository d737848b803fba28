using System.Runtime.CompilerServices;

namespace AudioMixer.Tests;

/// <summary>
/// Points the settings folder at a temporary one before any test touches SettingsService.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string ConfigHome =
        Path.Combine(Path.GetTempPath(), "audiomixer-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(ConfigHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
    }
}
