/*
 * Name, size and optional modification time of one file at a destination.
 */
namespace Fenrezo.VaultGuard.Core.Destinations;

public sealed record RemoteFile(string Name, long Size, DateTime? ModifiedUtc);
