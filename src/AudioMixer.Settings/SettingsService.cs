/*
 * Loads and saves AppSettings as indented JSON in an AudioMixer folder under the user's
 * application-data directory, and exposes the live instance through Current. Callers change
 * Current in place and then call SaveAsync to persist it. LoadAsync and Reset replace Current with
 * a new object, so references taken earlier go stale.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace AudioMixer.Settings
{
    public interface ISettingsService
    {
        AppSettings Current { get; }
        Task LoadAsync();
        Task SaveAsync();
        void Reset();
    }

    public class SettingsService : ISettingsService
    {
        private static readonly string SettingsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AudioMixer");

        private static readonly string SettingsPath = Path.Combine(SettingsDir, "settings.json");

        /// <summary>
        /// Case-insensitive matching lets files whose property names differ only in casing still
        /// load.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Starts as defaults, so Current is usable before LoadAsync runs.
        /// </summary>
        public AppSettings Current { get; private set; } = new();

        public async Task LoadAsync()
        {
            try
            {
                if (!File.Exists(SettingsPath))
                {
                    Current = new AppSettings();
                    return;
                }

                await using var stream = File.OpenRead(SettingsPath);
                // A file containing just the JSON literal null deserializes to null, which the
                // next line turns into defaults.
                var loaded = await JsonSerializer.DeserializeAsync<AppSettings>(stream, JsonOptions);
                Current = loaded ?? new AppSettings();
            }
            catch
            {
                // Any failure, such as an unreadable file or malformed JSON, silently falls back
                // to defaults.
                Current = new AppSettings();
            }
        }

        public async Task SaveAsync()
        {
            // The folder may not exist on first save; this call does nothing if it already does.
            Directory.CreateDirectory(SettingsDir);
            // File.Create truncates an existing file, so the whole file is rewritten.
            await using var stream = File.Create(SettingsPath);
            await JsonSerializer.SerializeAsync(stream, Current, JsonOptions);
        }

        public void Reset()
        {
            // Only replaces the in-memory object; the file on disk keeps its values until
            // SaveAsync runs.
            Current = new AppSettings();
        }
    }
}
