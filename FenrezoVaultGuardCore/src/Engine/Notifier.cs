/*
 * Builds a plain-text e-mail report after a backup run, deciding from the run status and the mail
 * settings whether to send it at all. NotifyRunAsync composes the subject and body and passes them
 * to SendAsync, which opens a new SMTP connection for each message.
 */
using System.Net;
using System.Net.Mail;
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Storage;
using Fenrezo.VaultGuard.Core.Util;

namespace Fenrezo.VaultGuard.Core.Engine;

/// <summary>E-mail notifications.</summary>
public static class Notifier
{
    public static async Task NotifyRunAsync(EmailSettings settings, RunRecord run)
    {
        if (!settings.Enabled) return;
        // Suspicious runs always send and cancelled runs never do, whatever the settings say. Any
        // status not listed here uses the failure setting.
        var send = run.Status switch
        {
            RunStatus.Success => settings.NotifyOnSuccess,
            RunStatus.Warning => settings.NotifyOnWarning,
            RunStatus.Suspicious => true,
            RunStatus.Cancelled => false,
            _ => settings.NotifyOnFailure
        };
        if (!send) return;

        var subject = run.Status == RunStatus.Suspicious
            ? $"[VaultGuard] RANSOMWARE ALERT – {run.JobName} on {Environment.MachineName}"
            : $"[VaultGuard] {run.Status}: {run.JobName} on {Environment.MachineName}";
        var body = new System.Text.StringBuilder();
        body.AppendLine($"Job:       {run.JobName}");
        body.AppendLine($"Computer:  {Environment.MachineName}");
        body.AppendLine($"Status:    {run.Status}");
        body.AppendLine($"Started:   {run.StartUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}");
        body.AppendLine($"Duration:  {run.Duration}");
        body.AppendLine($"Type:      {run.BackupType}");
        body.AppendLine($"Files:     {run.FilesIncluded:N0} included, {run.FilesSkipped:N0} skipped, archive {Format.Bytes(run.ArchiveBytes)}");
        body.AppendLine($"Message:   {run.Message}");
        body.AppendLine();
        foreach (var d in run.Destinations) body.AppendLine($"  • {d.Name}: {d.Status} {d.Message}");
        body.AppendLine();
        body.AppendLine("Log (warnings and errors):");
        // Only log lines tagged as warnings or errors are included, capped at the first 60 to keep
        // the message bounded.
        foreach (var line in run.Log.Where(x => x.Contains("[WARN]") || x.Contains("[ERROR]")).Take(60))
            body.AppendLine(line);
        body.AppendLine();
        body.AppendLine("--");
        body.AppendLine($"Fenrezo VaultGuard {AppInfo.Version} – Fenrezo Systems");

        // A failed send is only written to the file log, so errors from sending never leave this
        // method.
        try { await SendAsync(settings, subject, body.ToString()); }
        catch (Exception ex) { FileLog.Write($"E-mail notification failed: {ex.Message}"); }
    }

    /// <summary>Send an e-mail; throws on error so callers can show it.</summary>
    public static async Task SendAsync(EmailSettings settings, string subject, string body)
    {
        // Timeout is in milliseconds, so a send gives up after 60 seconds.
        using var client = new SmtpClient(settings.SmtpHost, settings.SmtpPort)
        {
            EnableSsl = settings.UseSsl,
            Timeout = 60000
        };
        // Credentials are set only when a username is configured, and the stored password is
        // unprotected just before use.
        if (!string.IsNullOrWhiteSpace(settings.Username))
            client.Credentials = new NetworkCredential(settings.Username, SecretProtector.Unprotect(settings.ProtectedPassword));
        // MailMessage takes comma-separated recipients, so semicolon-separated lists are converted
        // first.
        using var msg = new MailMessage(settings.From, settings.To.Replace(';', ','))
        {
            Subject = subject,
            Body = body
        };
        await client.SendMailAsync(msg);
    }
}
