/*
 * Exception type signalling that a destination could not be reached when a run starts.
 */
namespace Fenrezo.VaultGuard.Core.Destinations;

/// <summary>
/// Thrown when a destination cannot be reached at the start of a run (network, permissions, etc.).
/// Other destinations of the same job are still backed up.
/// </summary>
public sealed class DestinationUnavailableException : Exception
{
    public DestinationUnavailableException(string message) : base(message) { }
}
