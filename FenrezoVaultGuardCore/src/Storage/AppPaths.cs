/*
 * Names every folder and file the product keeps under the machine-wide data folder
 * (CommonApplicationData/Fenrezo/VaultGuard), shared by the service and the console, and creates
 * them on demand.
 */
namespace Fenrezo.VaultGuard.Core.Storage;

/// <summary>Locations of configuration, state, history, logs, licence and staging data.</summary>
public static class AppPaths
{
    public static string DataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "Fenrezo", "VaultGuard");

    public static string ConfigFile => Path.Combine(DataDir, "config.json");
    public static string StateDir => Path.Combine(DataDir, "State");
    public static string HistoryDir => Path.Combine(DataDir, "History");
    public static string LogDir => Path.Combine(DataDir, "Logs");
    public static string LicenseDir => Path.Combine(DataDir, "License");
    public static string LicenseFile => Path.Combine(LicenseDir, "license.key");

    /// <summary>Where runs stage dumps and archives when no staging folder is configured.</summary>
    public static string DefaultStagingDir => Path.Combine(DataDir, "Staging");

    /// <summary>
    /// Creates the data folders; the licence folder only when asked, because only activation and
    /// the service need it.
    /// </summary>
    public static void EnsureCreated(bool createLicenses)
    {
        foreach (var dir in new[] { DataDir, StateDir, HistoryDir, LogDir, DefaultStagingDir })
            Directory.CreateDirectory(dir);
        if (createLicenses) Directory.CreateDirectory(LicenseDir);
    }
}
