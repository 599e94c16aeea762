/*
 * Keeps one cached configuration and reloads it under a lock only when the file's last-write time
 * differs from the time of the last successful load. Callers that want fresh settings call
 * ReloadIfChanged, while Current just returns the cached object without checking the file.
 */
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Storage;

namespace Fenrezo.VaultGuard.Service;

/// <summary>Loads and caches the configuration, reloading when the configuration file changes.</summary>
public sealed class ConfigProvider
{
    private readonly ILogger<ConfigProvider> _logger;
    private readonly object _gate = new();
    private AppConfig _current = new();
    /// <summary>
    /// Starting at MinValue makes the first ReloadIfChanged load the file unless
    /// ConfigStore.LastWriteUtc also reports MinValue.
    /// </summary>
    private DateTime _loadedStamp = DateTime.MinValue;

    public ConfigProvider(ILogger<ConfigProvider> logger) => _logger = logger;

    public AppConfig Current { get { lock (_gate) return _current; } }

    public AppConfig ReloadIfChanged()
    {
        lock (_gate)
        {
            var stamp = ConfigStore.LastWriteUtc;
            if (stamp != _loadedStamp)
            {
                try
                {
                    _current = ConfigStore.Load();
                    // The stamp is stored only after a successful load, so a failed load is
                    // retried on every later call while the previous configuration stays in use.
                    _loadedStamp = stamp;
                    _logger.LogInformation("Configuration loaded: {Count} job(s).", _current.Jobs.Count);
                    FileLog.Write($"Configuration loaded: {_current.Jobs.Count} job(s).");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Configuration could not be loaded; keeping previous configuration.");
                    FileLog.Write("Configuration load failed: " + ex.Message);
                }
            }
            return _current;
        }
    }
}
