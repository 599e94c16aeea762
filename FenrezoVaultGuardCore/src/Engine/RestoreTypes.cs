/*
 * Data types for restore. RestorePoint wraps one parsed archive name with its chain and display
 * text, RestoreOptions carries the inputs a restore needs, and RestoreResult collects what the
 * restore did.
 */
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Util;

namespace Fenrezo.VaultGuard.Core.Engine;

/// <summary>
/// A restorable set of archives: the full backup plus the incrementals that build on top of it.
/// If <see cref="Complete"/> is false, the series is missing one or more files and cannot be
/// restored as far as its most recent point (but may still be restorable up to an earlier one).
/// </summary>
public sealed class RestorePoint
{
    public required BackupFileInfo Info { get; init; }
    /// <summary>File names of the chain, oldest first (the full backup first, then incrementals in order).</summary>
    public List<string> Chain { get; init; } = new();
    public long Size { get; init; }
    public bool Complete { get; init; }
    /// <summary>
    /// Timestamp, FileName and ChainId are read straight from Info, so they always agree with the
    /// parsed name.
    /// </summary>
    public DateTime Timestamp => Info.Timestamp;
    /// <summary>
    /// Incrementals show their sequence, so sequence 3 reads "Incremental #3". Full backups show
    /// "Full" whatever their sequence.
    /// </summary>
    public string Type => Info.IsFull ? "Full" : $"Incremental #{Info.Sequence}";
    public string SizeText => Format.Bytes(Size);
    public string FileName => Info.FileName;
    public string ChainId => Info.ChainId;
    public string StatusText => Complete ? "OK" : "Incomplete set (missing earlier file)";
}

/// <summary>Restore an X-VaultBackup archive (full or incremental) to a target folder.</summary>
public sealed class RestoreOptions
{
    /// <summary>
    /// Both properties are required, so an options object cannot be created without a target folder
    /// and a password.
    /// </summary>
    public required string TargetFolder { get; init; }
    public required string Password { get; init; }
    /// <summary>Optional glob (e.g. "*.docx" or "Documents/*"); null/empty = everything.</summary>
    public string? Filter { get; init; }
    /// <summary>Overwrite existing files (default true); false = skip files that already exist.</summary>
    public bool Overwrite { get; init; } = true;
}

/// <summary>
/// Holds plain settable values with no checks. Counts start at zero and Manifest at null until they
/// are set.
/// </summary>
public sealed class RestoreResult
{
    public int FilesRestored { get; set; }
    public long Bytes { get; set; }
    /// <summary>Manifest of the last <b>restored archive</b> (its chain, sequence and whether it is full) – for the log.</summary>
    public BackupManifest? Manifest { get; set; }
    /// <summary>
    /// Archive entries that were removed from the target on purpose because a later incremental
    /// deletes them (restoring the old ones would resurrect files the user deleted).
    /// Normally 0 for a complete chain.
    /// </summary>
    public int FilesRemoved { get; set; }
}
