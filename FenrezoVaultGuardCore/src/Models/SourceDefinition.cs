/*
 * Describes one thing to back up. It is either a file-system path with exclusion patterns, a
 * database connection with its dump settings, or an external command with its output location.
 * Type decides which group of fields matters, and Summary builds the label shown for it without
 * being serialized.
 */
using System.Text.Json.Serialization;

namespace Fenrezo.VaultGuard.Core.Models;

public class SourceDefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public SourceType Type { get; set; }
    public string Name { get; set; } = "Source";

    // --- FileSystem ---
    public string Path { get; set; } = "";
    /// <summary>
    /// Applies to the file-system group only; the database and command fields are ignored for that
    /// kind.
    /// </summary>
    public bool IncludeSubfolders { get; set; } = true;
    /// <summary>
    /// Default patterns skip temporary files and common system files and folders; users can edit
    /// the list per source.
    /// </summary>
    public List<string> Exclusions { get; set; } = ["*.tmp", "~$*", "Thumbs.db", "desktop.ini", "$RECYCLE.BIN", "System Volume Information"];

    // --- Database ---
    public string Server { get; set; } = "localhost";                 // host (or host\instance for SQL Server)
    /// <summary>
    /// A value of 0 is also left out of Summary.
    /// </summary>
    public int Port { get; set; }                                      // 0 = engine default
    public string Databases { get; set; } = "*";                       // comma/semicolon separated, or * = all user databases
    public bool IntegratedSecurity { get; set; }                       // SQL Server only
    public string Username { get; set; } = "";
    public string ProtectedPassword { get; set; } = "";                // DPAPI (LocalMachine) protected, Base64
    public string ToolPath { get; set; } = "";                         // optional path to the engine's dump tool
    public string ServerBackupFolder { get; set; } = "";               // SQL Server: optional server-side, vault-guard writable path to hand to BACKUP DATABASE ... TO DISK

    // --- Command ---
    public string Command { get; set; } = "";                         // executable path with {db} {host} {port} {user} {pass} {out} {name} placeholders
    public string OutputPath { get; set; } = "";                       // where the command writes its dump (file or folder); defaults to the source name

    [JsonIgnore]
    public string Summary => Type == SourceType.FileSystem
        ? $"{Name}  —  Files: {Path}"
        : Type == SourceType.Command
            ? $"{Name}  —  Command: {Command}"
            : $"{Name}  —  {Type}: {Server}{(Port > 0 ? ":" + Port : "")} [{Databases}]";

    public override string ToString() => Summary;
}
