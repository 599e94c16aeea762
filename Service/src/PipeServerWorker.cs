/*
 * Serves one JSON request per pipe connection from administrators or SYSTEM and answers with one
 * JSON line. ExecuteAsync keeps creating pipe instances and hands each connected one to
 * HandleAsync on its own task, so a slow client doesn't hold up the next connection. HandleAsync
 * reads one line, and Process maps the command to a job runner call, a configuration reload or a
 * state change. Every reply also carries the service version and a snapshot of the running jobs.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Fenrezo.VaultGuard.Core.Ipc;
using Fenrezo.VaultGuard.Core.Storage;

namespace Fenrezo.VaultGuard.Service;

/// <summary>Named-pipe control endpoint.</summary>
public sealed class PipeServerWorker : BackgroundService
{
    private readonly ConfigProvider _config;
    private readonly JobRunner _runner;
    private readonly ILogger<PipeServerWorker> _logger;
    /// <summary>
    /// Falls back to "1.0" when the assembly has no version.
    /// </summary>
    private static readonly string Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0";

    public PipeServerWorker(ConfigProvider config, JobRunner runner, ILogger<PipeServerWorker> logger)
    {
        _config = config;
        _runner = runner;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    // Pipe ACL: administrators and SYSTEM may connect.
                    var sec = new PipeSecurity();
                    sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
                    sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
                    server = NamedPipeServerStreamAcl.Create("Fenrezo.VaultGuard.Control", PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous, 0, 0, sec);
                }
                // Pipe ACLs exist only on Windows; elsewhere the pipe is a Unix socket whose file
                // rights guard it.
                else server = new NamedPipeServerStream("Fenrezo.VaultGuard.Control", PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

                await server.WaitForConnectionAsync(stoppingToken);
                var handoff = server;
                // Clearing the local hands ownership to HandleAsync, so the finally below doesn't
                // dispose a connected pipe.
                server = null;
                _ = Task.Run(() => HandleAsync(handoff, stoppingToken), stoppingToken);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Pipe server error");
                // The pause keeps a repeating creation error from spinning the loop, and
                // ContinueWith swallows the cancellation so that shutdown ends the delay without
                // throwing.
                await Task.Delay(1000, stoppingToken).ContinueWith(_ => { });
            }
            finally
            {
                server?.Dispose();
            }
        }
    }

    private async Task HandleAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        // The pipe is disposed when the handler returns; the reader and writer leave it open, so
        // this single disposal closes it.
        await using var _ = pipe;
        try
        {
            var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
            using var reader = new StreamReader(pipe, encoding, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, encoding, leaveOpen: true) { AutoFlush = true };
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A client that connects but sends no complete line within 10 seconds is dropped
            // through the cancelled read.
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            var json = await reader.ReadLineAsync(timeout.Token);
            if (json is null) return;
            // A JSON null body becomes an empty request, so Process still runs and a reply is
            // still sent.
            var req = System.Text.Json.JsonSerializer.Deserialize<PipeRequest>(json, JsonOptions.Compact) ?? new PipeRequest();
            var resp = Process(req);
            resp.Version = Version;
            resp.Running = _runner.Snapshot();
            await writer.WriteLineAsync(System.Text.Json.JsonSerializer.Serialize(resp, JsonOptions.Compact));
        }
        catch (Exception ex)
        {
            // Malformed JSON, timeouts and disconnected clients end here at debug level, and such
            // a client gets no reply.
            _logger.LogDebug(ex, "Pipe client error");
        }
    }

    private PipeResponse Process(PipeRequest req)
    {
        switch (req.Command)
        {
            case "ping":
            case "status":
                return new PipeResponse { Ok = true };
            case "run":
            {
                // Reloads first so that a job saved just before the request can be found.
                var config = _config.ReloadIfChanged();
                var job = config.Jobs.FirstOrDefault(j => j.Id == req.JobId);
                if (job is null) return new PipeResponse { Error = "Job not found. Save the configuration first." };
                if (!_runner.TryStart(job, "Manual"))
                    return new PipeResponse { Error = "The job is already running." };
                FileLog.Write($"[{job.Name}] manual run requested from console.");
                return new PipeResponse { Ok = true };
            }
            case "cancel":
            {
                // Fails both when no id is given and when the job isn't running.
                if (req.JobId is { } id && _runner.Cancel(id)) return new PipeResponse { Ok = true };
                return new PipeResponse { Error = "Job is not running." };
            }
            case "ack":
            {
                // Acknowledging a ransomware alert unfreezes retention.
                if (req.JobId is not { } id) return new PipeResponse { Error = "Job id missing." };
                // Clears the freeze flag, reason and time in the job's stored state, without
                // checking that the job exists or is frozen.
                StateStore.Update(id, s => { s.RetentionFrozen = false; s.FrozenReason = null; s.FrozenAtUtc = null; });
                FileLog.Write($"Ransomware alert for job {id} acknowledged by administrator; retention resumed.");
                return new PipeResponse { Ok = true };
            }
            default:
                return new PipeResponse { Error = $"Unknown command '{req.Command}'." };
        }
    }
}
