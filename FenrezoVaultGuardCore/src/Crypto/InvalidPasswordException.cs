/*
 * Exception type signalling that an encrypted archive cannot be opened with the given password.
 * Kept separate from InvalidDataException (damage) so the UI can ask for another password.
 */
namespace Fenrezo.VaultGuard.Core.Crypto;

/// <summary>
/// Thrown when an encrypted archive is opened without a password or with a wrong one.
/// A damaged archive raises <see cref="InvalidDataException"/> instead.
/// </summary>
public sealed class InvalidPasswordException : Exception
{
    /// <summary>Creates the exception with the default "wrong password" message.</summary>
    public InvalidPasswordException()
        : this("Wrong password: the archive could not be unlocked with the given password.") { }

    /// <summary>Creates the exception with a specific message.</summary>
    public InvalidPasswordException(string message) : base(message) { }
}
