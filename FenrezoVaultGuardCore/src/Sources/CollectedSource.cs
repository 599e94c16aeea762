/*
 * Holds the result of collecting or dumping one source: its definition, archive prefix, original
 * path and collected items.
 */
using Fenrezo.VaultGuard.Core.Models;

namespace Fenrezo.VaultGuard.Core.Sources;

/// <summary>The outcome of collecting/dumping a single data source.</summary>
public sealed class CollectedSource
{
    public required SourceDefinition Definition { get; init; }
    public required string Prefix { get; init; }
    public string OriginalPath { get; init; } = "";
    public List<ArchiveItem> Items { get; } = [];
}
