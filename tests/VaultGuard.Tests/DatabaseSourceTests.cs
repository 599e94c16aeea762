/*
 * Database and command sources, driven through SourceCollector and DatabaseDumper as the engine
 * calls them (they are Pro, so the engine itself refuses them in the Free edition). MySQL runs
 * against Debian's MariaDB (tests/servers/mariadb.sh), PostgreSQL against the preinstalled
 * PostgreSQL 15 (tests/servers/postgres.sh), MongoDB through the mongodump stand-in in stubs/.
 */
using System.IO.Compression;
using Fenrezo.VaultGuard.Core.Engine;
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Sources;
using Fenrezo.VaultGuard.Core.Util;
using Xunit;

namespace VaultGuard.Tests;

public sealed class DatabaseSourceTests : IDisposable
{
    // Set up by the server scripts: both hold database vgtest, table items, with this row.
    const int MySqlPort = 33306, PgPort = 55432;
    const string User = "vg", Password = "vgpass", Row = "vaultguard-row";
    const string PgBin = "/usr/lib/postgresql/15/bin/";

    readonly string _tmp = Path.Combine(Path.GetTempPath(), "vg-db-" + Guid.NewGuid().ToString("N"));

    public DatabaseSourceTests()
    {
        // The stand-in reads its "server" from this folder: databases vgtest and other.
        foreach (var (db, doc) in new[] { ("vgtest", Row), ("other", "other-doc") })
        {
            Directory.CreateDirectory(Path.Combine(_tmp, "mongo", db));
            File.WriteAllText(Path.Combine(_tmp, "mongo", db, "items.json"), $"{{\"_id\": 1, \"name\": \"{doc}\"}}\n");
        }
        Environment.SetEnvironmentVariable("MONGODUMP_STANDIN_DATA", Path.Combine(_tmp, "mongo"));
        // pg_dumpall is looked for beside ToolPath as pg_dumpall.exe, so the tools are linked under those names.
        Directory.CreateDirectory(Path.Combine(_tmp, "pg"));
        File.CreateSymbolicLink(Path.Combine(_tmp, "pg", "pg_dump.exe"), PgBin + "pg_dump");
        File.CreateSymbolicLink(Path.Combine(_tmp, "pg", "pg_dumpall.exe"), PgBin + "pg_dumpall");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("MONGODUMP_STANDIN_DATA", null);
        try { Directory.Delete(_tmp, true); } catch { }
    }

    static string MongoStandIn()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "stubs", "mongodump"))) return Path.Combine(d.FullName, "stubs", "mongodump");
        throw new FileNotFoundException("stubs/mongodump");
    }

    SourceDefinition Db(SourceType type, string dbs = "vgtest", string password = Password) => new()
    {
        Type = type, Name = type + " source", Server = "127.0.0.1", Databases = dbs, Username = User,
        ProtectedPassword = SecretProtector.Protect(password),
        Port = type switch { SourceType.MySql => MySqlPort, SourceType.PostgreSql => PgPort, _ => 0 },
        ToolPath = type switch
        {
            SourceType.MySql => "/usr/bin/mysqldump",
            SourceType.PostgreSql => Path.Combine(_tmp, "pg", "pg_dump.exe"),
            _ => MongoStandIn()
        },
    };

    async Task<(List<CollectedSource> Sources, RunRecord Run)> Collect(params SourceDefinition[] sources)
    {
        var run = new RunRecord { JobName = "db-test" };
        var job = new BackupJob { Name = "db-test", Sources = [.. sources] };
        var result = await SourceCollector.CollectAsync(job, Path.Combine(_tmp, "staging"), null, new RunLog(run), CancellationToken.None);
        return (result, run);
    }

    /// <summary>The dump's text: custom-format PostgreSQL dumps through pg_restore, gzip archives gunzipped.</summary>
    static async Task<string> DumpText(string file)
    {
        if (file.EndsWith(".dump"))
            return (await ProcessRunner.RunAsync(PgBin + "pg_restore", ["-f", "-", file])).StdOut;
        if (file.EndsWith(".gz"))
        {
            using var gz = new GZipStream(File.OpenRead(file), CompressionMode.Decompress);
            return await new StreamReader(gz).ReadToEndAsync();
        }
        return await File.ReadAllTextAsync(file);
    }

    // The marker is something only a whole-server dump holds: another database, or the roles.
    [Theory]
    [InlineData(SourceType.MySql, "vgtest", "`mysql`")]
    [InlineData(SourceType.MySql, "*", "`mysql`")]
    [InlineData(SourceType.PostgreSql, "vgtest", "CREATE ROLE vg")]
    [InlineData(SourceType.PostgreSql, "*", "CREATE ROLE vg")]
    [InlineData(SourceType.MongoDb, "vgtest", "other-doc")]
    [InlineData(SourceType.MongoDb, "*", "other-doc")]
    public async Task Dump_HoldsTheRow_AndOnlyAllDatabasesHoldsTheRest(SourceType type, string dbs, string serverWide)
    {
        var (sources, run) = await Collect(Db(type, dbs));

        Assert.DoesNotContain(run.Log, l => l.Contains("[ERROR]"));
        var item = Assert.Single(Assert.Single(sources).Items);
        Assert.False(item.Tracked);
        Assert.StartsWith(sources[0].Prefix + "/", item.EntryName);
        var text = await DumpText(item.ReadPath);
        Assert.Contains(Row, text);
        if (dbs == "*") Assert.Contains(serverWide, text); else Assert.DoesNotContain(serverWide, text);
        // The credential file (MySQL .cnf, MongoDB .yaml) is gone once the dump is done.
        Assert.Equal([item.ReadPath], Directory.GetFiles(Path.GetDirectoryName(item.ReadPath)!));
    }

    [Theory]
    [InlineData(SourceType.MySql, "Access denied")]
    [InlineData(SourceType.PostgreSql, "password authentication failed")]
    public async Task Dump_WrongPassword_ThrowsWithToolOutput_AndRemovesThePasswordFile(SourceType type, string message)
    {
        var dir = Path.Combine(_tmp, "out");
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => DatabaseDumper.DumpAsync(Db(type, password: "wrong"), dir, _ => { }, CancellationToken.None));
        Assert.Contains(message, ex.Message);
        // The tool may leave its half-written result (the run drops it with the source), never the password file.
        Assert.DoesNotContain(Directory.GetFiles(dir), f => f.EndsWith(".cnf"));
    }

    [Theory]
    [InlineData(SourceType.MySql, "mysqldump")]
    [InlineData(SourceType.PostgreSql, "pg_dump (PostgreSQL) 15")]
    [InlineData(SourceType.MongoDb, "mongodump version")]
    public async Task TestAsync_ReportsTheTool_AndFailsWhenItIsMissing(SourceType type, string version)
    {
        var s = Db(type);
        Assert.Contains(version, await DatabaseDumper.TestAsync(s, CancellationToken.None));

        s.ToolPath = Path.Combine(_tmp, "missing", "tool");
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => DatabaseDumper.TestAsync(s, CancellationToken.None));
        Assert.Contains(s.ToolPath, ex.Message);
    }

    [Fact]
    public async Task CommandSource_OutputCollectedUntracked_AndAFailureDropsOnlyThatSource()
    {
        var outDir = Path.Combine(_tmp, "cmd-out");
        var file = Path.Combine(_tmp, "files", "a.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "file");
        var (sources, run) = await Collect(
            new SourceDefinition { Type = SourceType.Command, Name = "export", Command = $"mkdir -p '{outDir}/sub' && echo exported > '{outDir}/sub/x.txt'", OutputPath = outDir },
            new SourceDefinition { Type = SourceType.Command, Name = "broken", Command = "echo boom >&2; exit 3", OutputPath = outDir },
            new SourceDefinition { Type = SourceType.FileSystem, Name = "files", Path = file });

        Assert.Equal(["export", "files"], sources.Select(s => s.Prefix));
        var cmd = Assert.Single(sources[0].Items);
        Assert.Equal(("export/sub/x.txt", false), (cmd.EntryName, cmd.Tracked));
        Assert.Equal("exported\n", File.ReadAllText(cmd.ReadPath));
        Assert.True(Assert.Single(sources[1].Items).Tracked);
        var error = Assert.Single(run.Log, l => l.Contains("[ERROR]"));
        Assert.Contains("'broken'", error);
        Assert.Contains("exited with 3", error);
        Assert.Contains("boom", error);
    }
}
