/*
 * Tests of the two Pro extras that report on a run (jobs 7 and 12), called directly because the
 * Free edition keeps them behind the engine's gate: RansomwareDetector.Analyze on inventories that
 * FileSystemCollector makes from a real folder, and Notifier against the loopback SMTP server of
 * tests/servers/smtp.sh, whose Mailbox handler stores each accepted message in a maildir.
 */
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Fenrezo.VaultGuard.Core.Engine;
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Sources;
using Xunit;

namespace VaultGuard.Tests;

public sealed class RansomwareAndEmailTests : IDisposable
{
    private const string SmtpHost = "127.0.0.1";
    private const int SmtpPort = 2525;
    private const string Maildir = "/tmp/vg-mailbox/new";

    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vg-rw-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string F(string name) => Path.Combine(_dir, name);

    private List<ArchiveItem> Collect() => FileSystemCollector.Collect(_dir, "src", true, [], true, _ => { }, default);

    /// <summary>
    /// 60 text files of ~4 KB are inventoried, damaged one way, and collected again; each kind of
    /// damage must give exactly its own reason, and damage below every threshold none.
    /// </summary>
    [Theory]
    [InlineData("quiet", null)]
    [InlineData("small", null)]
    [InlineData("mass", "% of files were modified or deleted")]
    [InlineData("extensions", "known ransomware extensions")]
    [InlineData("notes", "ransom notes")]
    [InlineData("entropy", "random-looking")]
    public void Analyze_GivesTheReasonOfEachKindOfDamage(string damage, string? reason)
    {
        for (int i = 0; i < 60; i++)
            File.WriteAllText(F($"doc{i}.txt"), string.Concat(Enumerable.Repeat($"Invoice {i}: 12 items, total 340.50 EUR.\n", 100)));
        var previous = Collect().ToDictionary(i => i.EntryName, i => new FileStamp(i.Size, i.LastWriteUtc.Ticks));
        var s = new RansomwareGuardSettings { MaxChangedPercent = 40, MinFilesForCheck = 50 };
        switch (damage)
        {
            case "quiet": // 23 of 60 edited stays under 40 %; one note and two odd extensions are under their counts
                for (int i = 0; i < 23; i++) File.AppendAllText(F($"doc{i}.txt"), "Paid in full.\n");
                foreach (var n in new[] { "HOW_TO_DECRYPT.txt", "a.locked", "b.locked" }) File.WriteAllText(F(n), "x");
                break;
            case "small": s.MinFilesForCheck = 61; goto case "mass";
            case "mass": for (int i = 0; i < 30; i++) File.Delete(F($"doc{i}.txt")); break;
            case "extensions": for (int i = 0; i < 3; i++) File.Move(F($"doc{i}.txt"), F($"doc{i}.txt.locked")); break;
            case "notes": foreach (var n in new[] { "HOW_TO_DECRYPT.txt", "README_restore_files.html" }) File.WriteAllText(F(n), "pay"); break;
            case "entropy": for (int i = 0; i < 5; i++) File.WriteAllBytes(F($"doc{i}.txt"), RandomNumberGenerator.GetBytes(8192)); break;
        }

        var r = RansomwareDetector.Analyze(previous, Collect(), s, default);

        if (reason is null) Assert.Empty(r.Reasons);
        else Assert.Contains(reason, Assert.Single(r.Reasons));
        if (damage == "quiet") Assert.Equal((23, 1, 2, 23, 0), (r.Modified, r.RansomNotes, r.SuspiciousExtensions, r.EntropySampled, r.HighEntropy));
        if (damage == "small") Assert.Equal(30, r.Deleted);
    }

    /// <summary>
    /// A failed run is reported under the failure setting, a suspicious one whatever the settings
    /// say; a cancelled run and disabled e-mail send nothing. The report carries the run's warning
    /// and error lines but not its info lines, to every address of a ';' list.
    /// </summary>
    [Theory]
    [InlineData(RunStatus.Failed, true, true, true)]
    [InlineData(RunStatus.Suspicious, true, false, true)]
    [InlineData(RunStatus.Cancelled, true, true, false)]
    [InlineData(RunStatus.Failed, false, true, false)]
    public async Task NotifyRunAsync_ReportsOnlyTheRunsItShould(RunStatus status, bool enabled, bool notify, bool delivered)
    {
        var job = "job-" + Guid.NewGuid().ToString("N");
        var run = new RunRecord { JobName = job, Status = status, StartUtc = DateTime.UtcNow };
        var log = new RunLog(run);
        log.Info("info-line"); log.Warn("warn-line"); log.Error("error-line");
        var mail = new EmailSettings
        {
            Enabled = enabled, NotifyOnSuccess = notify, NotifyOnWarning = notify, NotifyOnFailure = notify,
            SmtpHost = SmtpHost, SmtpPort = SmtpPort, UseSsl = false,
            From = "vaultguard@test.local", To = "ops@test.local; boss@test.local"
        };

        await Notifier.NotifyRunAsync(mail, run);

        var text = TakeMail(job);
        if (!delivered) { Assert.Null(text); return; }
        Assert.NotNull(text);
        Assert.Contains($"Status:    {status}", text);
        Assert.Contains("[WARN] warn-line", text);
        Assert.Contains("[ERROR] error-line", text);
        Assert.DoesNotContain("info-line", text);
        Assert.Contains("boss@test.local", text); // the server's X-RcptTo header lists both recipients
    }

    /// <summary>The console's test e-mail must surface a connection failure, not swallow it.</summary>
    [Fact]
    public async Task SendAsync_ThrowsWhenServerIsUnreachable()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int closedPort = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var mail = new EmailSettings { SmtpHost = SmtpHost, SmtpPort = closedPort, UseSsl = false, From = "a@test.local", To = "b@test.local" };
        await Assert.ThrowsAsync<SmtpException>(() => Notifier.SendAsync(mail, "test", "test"));
    }

    /// <summary>
    /// Returns (and deletes) the delivered mail that mentions the job, with a base64 body decoded:
    /// the report is UTF-8, which .NET sends base64-encoded.
    /// </summary>
    private static string? TakeMail(string job)
    {
        if (!Directory.Exists(Maildir)) return null;
        foreach (var path in Directory.GetFiles(Maildir))
        {
            var raw = File.ReadAllText(path).Replace("\r\n", "\n");
            int split = raw.IndexOf("\n\n", StringComparison.Ordinal);
            var head = raw[..split];
            var text = head.Contains("Content-Transfer-Encoding: base64", StringComparison.OrdinalIgnoreCase)
                ? head + "\n" + Encoding.UTF8.GetString(Convert.FromBase64String(string.Concat(raw[split..].Where(c => !char.IsWhiteSpace(c)))))
                : raw;
            if (!text.Contains(job)) continue;
            File.Delete(path);
            return text;
        }
        return null;
    }
}
