namespace Fenrezo.VaultGuard.Core.Sources;

/// <summary>One file collected for the archive, with its path inside the archive.</summary>
public sealed record ArchiveItem(string EntryName, string ReadPath, long Size, DateTime LastWriteUtc, bool Tracked);
