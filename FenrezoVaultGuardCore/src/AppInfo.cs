/*
 * Product facts shown in the console, the e-mail reports and the service log: the version of the
 * core assembly and the copyright line.
 */
namespace Fenrezo.VaultGuard.Core;

/// <summary>Version and copyright of the product.</summary>
public static class AppInfo
{
    /// <summary>Major.minor.build of the core assembly, which every part of the product ships with.</summary>
    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    public static string Copyright => "© Fenrezo Systems. All rights reserved.";
}
