/*
 * Loads and saves the configuration file that the console writes and the service reads.
 */
using System.Text.Json;
using Fenrezo.VaultGuard.Core.Models;

namespace Fenrezo.VaultGuard.Core.Storage;

public static class ConfigStore
{
    /// <summary>The stored configuration, or a new one when none has been saved yet.</summary>
    public static AppConfig Load()
    {
        var text = AtomicFile.ReadAllText(AppPaths.ConfigFile);
        return text is null ? new AppConfig() : JsonSerializer.Deserialize<AppConfig>(text, JsonOptions.Indented) ?? new AppConfig();
    }

    public static void Save(AppConfig config) =>
        AtomicFile.WriteAllText(AppPaths.ConfigFile, JsonSerializer.Serialize(config, JsonOptions.Indented));

    /// <summary>Last write time of the file; DateTime.MinValue when there is no file yet.</summary>
    public static DateTime LastWriteUtc => File.Exists(AppPaths.ConfigFile) ? File.GetLastWriteTimeUtc(AppPaths.ConfigFile) : DateTime.MinValue;
}
