/*
 * Saves, damages and resets the settings file that SettingsService keeps under the temporary
 * config folder TestEnvironment sets, checking the values and defaults that come back.
 */
using AudioMixer.Settings;

namespace AudioMixer.Tests;

public class SettingsServiceTests
{
    /// <summary>
    /// Where the service is expected to keep its file, given the XDG_CONFIG_HOME set at module
    /// load.
    /// </summary>
    private static readonly string SettingsPath =
        Path.Combine(TestEnvironment.ConfigHome, "AudioMixer", "settings.json");

    [Fact]
    public async Task SavedSettingsLoadBack()
    {
        var service = new SettingsService();
        service.Current.Ducking.ReductionFactor = 0.35f;
        service.Current.SessionVolumes["music"] = 0.4f;
        await service.SaveAsync();

        // A fresh instance, so the check goes through LoadAsync and the saved file.
        var loaded = new SettingsService();
        await loaded.LoadAsync();

        Assert.Equal(0.35f, loaded.Current.Ducking.ReductionFactor);
        Assert.Equal(0.4f, loaded.Current.SessionVolumes["music"]);
    }

    [Theory]
    [InlineData("null")]
    [InlineData("{ \"MicGain\": ")]
    public async Task NullOrBrokenFileLoadsDefaults(string content)
    {
        // The folder may not exist yet if no save has run in this process.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        var service = new SettingsService();
        // A non-default MicGain shows that loading a null or broken file replaces current values
        // with defaults rather than keeping them.
        service.Current.MicGain = 3f;
        await File.WriteAllTextAsync(SettingsPath, content);

        await service.LoadAsync();

        Assert.Equal(1.0f, service.Current.MicGain);
        Assert.Equal(0.2f, service.Current.Ducking.ReductionFactor);
    }

    [Fact]
    public void ResetGivesDefaults()
    {
        var service = new SettingsService();
        service.Current.Ducking.Threshold = 0.5f;
        service.Current.DuckTargets["game"] = false;

        service.Reset();

        Assert.Equal(0.02f, service.Current.Ducking.Threshold);
        Assert.Empty(service.Current.DuckTargets);
    }
}
