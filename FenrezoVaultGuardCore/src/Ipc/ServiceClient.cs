/*
 * Sends one JSON request line over a local named pipe to the background service and reads one JSON
 * response line back. SendAsync does a single round trip and throws on connection failure, and
 * TryStatusAsync wraps a "status" request so that any failure becomes null.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Storage;

namespace Fenrezo.VaultGuard.Core.Ipc;

/// <summary>
/// Command selects the service action, and JobId is set only for commands that target one job.
/// </summary>
public sealed class PipeRequest
{
    public string Command { get; set; } = "";
    public Guid? JobId { get; set; }
}

public sealed class PipeResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? Version { get; set; }
    /// <summary>
    /// Running starts as an empty list, so a response that omits it still has a usable list.
    /// </summary>
    public List<JobProgress> Running { get; set; } = new();
}

public static class ServiceClient
{
    /// <summary>Single request/response round trip. Throws on connection failure.</summary>
    public static async Task<PipeResponse> SendAsync(PipeRequest request, int timeoutMs = 3000, CancellationToken ct = default)
    {
        await using var pipe = new NamedPipeClientStream(".", "Fenrezo.VaultGuard.Control", PipeDirection.InOut, PipeOptions.Asynchronous);
        // Throws TimeoutException if no server accepts within timeoutMs.
        await pipe.ConnectAsync(timeoutMs, ct);
        // No byte-order mark is written, so the service's first line begins directly with the
        // JSON.
        var utf8 = new UTF8Encoding(false);
        // leaveOpen keeps the pipe alive until its own disposal, and AutoFlush sends the line at
        // once instead of when the writer is disposed.
        await using var writer = new StreamWriter(pipe, utf8, leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(pipe, utf8, true, -1, leaveOpen: true);
        await writer.WriteLineAsync(JsonSerializer.Serialize(request, JsonOptions.Compact));
        // Null means the pipe closed before a full line arrived.
        var line = await reader.ReadLineAsync(ct);
        if (line is null) return new PipeResponse { Ok = false, Error = "No response from service." };
        // Deserialize returns null for the JSON literal null, which is reported as an invalid
        // response.
        return JsonSerializer.Deserialize<PipeResponse>(line, JsonOptions.Compact)
               ?? new PipeResponse { Ok = false, Error = "Invalid response." };
    }

    /// <summary>The service's status, or null if the service does not answer the pipe.</summary>
    public static async Task<PipeResponse?> TryStatusAsync()
    {
        // Uses a shorter 1.5-second timeout, and swallows every exception, including timeouts and
        // malformed JSON.
        try { return await SendAsync(new PipeRequest { Command = "status" }, 1500); }
        catch { return null; }
    }
}
