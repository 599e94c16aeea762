/*
 * Turns a database source definition into dump files in a working folder by dispatching on its
 * type to one of four routines. SQL Server is backed up over a query connection with BACKUP
 * DATABASE: the server writes the .bak, and the file is then moved into the folder. MySQL,
 * PostgreSQL and MongoDB are dumped by starting their command-line tools, which write their
 * results straight to files. Passwords come from SecretProtector and reach the tools through a
 * temporary option file or an environment variable, never as arguments. Each routine returns the
 * paths it created, and a failed database throws, which ends this source (SourceCollector logs
 * it and goes on with the others), not the run.
 */
using System.Text;
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Util;
using Microsoft.Data.SqlClient;

namespace Fenrezo.VaultGuard.Core.Sources;

/// <summary>
/// Produces a consistent dump of a database source. Native dumps (backup/mysqldump/pg_dump/mongodump) are far more reliable for
/// databases than scripting tables over a query connection; all of them write directly to a file in the output folder,
/// so even multi-GB databases never have to fit in memory.
/// </summary>
public static class DatabaseDumper
{
    /// <summary>Dumps the source into <paramref name="outDir"/> and returns the files created.</summary>
    public static async Task<List<string>> DumpAsync(SourceDefinition s, string outDir, Action<string> log, CancellationToken ct)
    {
        // Created first because every routine writes into outDir, including the MySQL and MongoDB
        // credential files, before any dump starts.
        Directory.CreateDirectory(outDir);
        return s.Type switch
        {
            SourceType.SqlServer => await SqlServerAsync(s, outDir, log, ct),
            SourceType.MySql => await MySqlAsync(s, outDir, log, ct),
            SourceType.PostgreSql => await PostgresAsync(s, outDir, log, ct),
            SourceType.MongoDb => await MongoAsync(s, outDir, log, ct),
            _ => throw new NotSupportedException(s.Type.ToString()),
        };
    }
    /// <summary>
    /// Local time in yyyyMMdd-HHmmss form; since it is a property, every use reads the clock again.
    /// </summary>
    static string Stamp => DateTime.Now.ToString("yyyyMMdd-HHmmss");

    /// <summary>
    /// Splits on commas or semicolons, trims each part and drops empty ones, so "a; b,,c" gives a,
    /// b and c.
    /// </summary>
    static List<string> SplitDbs(string dbs) =>
        dbs.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// Empty, blank or a lone "*" means every database; each routine then either lists the
    /// databases itself or asks its tool for all of them.
    /// </summary>
    static bool AllDbs(string dbs) => string.IsNullOrWhiteSpace(dbs) || dbs.Trim() == "*";

    /// <summary>
    /// Shared by dumping and TestAsync. A non-zero port is appended after a comma, so server db1
    /// with port 1433 becomes "db1,1433"; with integrated security the user name and password are
    /// left empty. The connection starts in master, so listing databases and running BACKUP do not
    /// depend on any user database. The server's certificate is validated, so the server needs a
    /// certificate this machine trusts.
    /// </summary>
    public static SqlConnectionStringBuilder SqlConnectionString(SourceDefinition s) => new()
    {
        DataSource = s.Port > 0 ? $"{s.Server},{s.Port}" : s.Server,
        InitialCatalog = "master",
        IntegratedSecurity = s.IntegratedSecurity,
        UserID = s.IntegratedSecurity ? "" : s.Username,
        Password = s.IntegratedSecurity ? "" : SecretProtector.Unprotect(s.ProtectedPassword),
        TrustServerCertificate = false,
        ConnectTimeout = 30,
        ApplicationName = "Fenrezo VaultGuard"
    };

    /// <summary>
    /// Backs up each database with a server-side BACKUP, checks that this process can see the
    /// written file, then moves it into outDir. All commands share one connection, which the
    /// finally block disposes whether the run succeeds or throws.
    /// </summary>
    static async Task<List<string>> SqlServerAsync(SourceDefinition s, string outDir, Action<string> log, CancellationToken ct)
    {
        var files = new List<string>();
        var con = new SqlConnection(SqlConnectionString(s).ConnectionString);
        try
        {
            await con.OpenAsync(ct);
            var dbs = new List<string>();
            // Lists online user databases: ids 1 to 4 are the system databases, state 0 is ONLINE,
            // and a non-null source_database_id marks a snapshot, which cannot be backed up.
            if (AllDbs(s.Databases))
            {
                using var cmd = new SqlCommand("SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 AND source_database_id IS NULL ORDER BY name", con);
                using var r = await cmd.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct)) dbs.Add(r.GetString(0));
            }
            else dbs = SplitDbs(s.Databases);

            // The BACKUP command runs inside SQL Server.  SQL Server itself writes the file, either here
            // (local server) or to the share behind a UNC path (remote server).
            string backupDir = s.ServerBackupFolder;
            if (string.IsNullOrWhiteSpace(backupDir))
            {
                // Reads the instance's default backup folder; a null result means no folder is
                // known, and the run stops before any backup.
                using var cmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('InstanceDefaultBackupPath') AS nvarchar(4000))", con);
                backupDir = await cmd.ExecuteScalarAsync(ct) as string
                    ?? throw new InvalidOperationException("Cannot determine SQL Server backup folder; set 'Server backup folder'.");
            }

            foreach (var db in dbs)
            {
                ct.ThrowIfCancellationRequested();
                var file = "VaultGuard_" + PathUtil.Sanitize(db, 60) + "_" + Stamp + ".bak";
                // This is the path as the SQL Server machine sees it, but this process also checks
                // and moves it, so both must resolve it to the same place.
                var serverPath = Path.Combine(backupDir, file);

                log("SQL Server: backing up database [" + db + "]...");
                // BACKUP cannot take the database name as a parameter, so the name is put into
                // dynamic SQL through QUOTENAME, while the target path stays a parameter of
                // sp_executesql. COPY_ONLY leaves the server's backup sequence untouched, INIT
                // overwrites backup sets already in the file, and CHECKSUM has the server verify
                // pages while writing.
                using (var cmd = new SqlCommand(
                    "DECLARE @sql nvarchar(max) = N'BACKUP DATABASE ' + QUOTENAME(@db) + N' TO DISK = @p " +
                    "WITH COPY_ONLY, INIT, CHECKSUM, STATS = 10'; EXEC sp_executesql @sql, N'@p nvarchar(4000)', @p = @path;", con))
                {
                    // Zero removes the command timeout, since large backups can run for hours;
                    // cancellation still comes through ct.
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@db", db);
                    cmd.Parameters.AddWithValue("@path", serverPath);
                    await cmd.ExecuteNonQueryAsync(ct);
                }

                // Catches a file written to a folder only the server can see, such as a local path
                // on a remote SQL Server.
                if (!File.Exists(serverPath))
                    throw new FileNotFoundException("Backup was written by SQL Server to '" + serverPath +
                        "' but VaultGuard cannot read it. For a remote SQL Server set 'Server backup folder' to a UNC share both can access.");

                // Move it next to the other dumps.
                var dest = Path.Combine(outDir, PathUtil.Sanitize(db, 60) + "_" + Stamp + ".bak");
                // Overwrites any file of the same name in outDir and removes the .bak from the
                // server folder.
                File.Move(serverPath, dest, true);
                files.Add(dest);
                log($"SQL Server: [{db}] done ({Format.Bytes(new FileInfo(dest).Length)}).");
            }
            return files;
        }
        finally { await con.DisposeAsync(); }
    }

    /// <summary>
    /// Runs mysqldump once for all databases or once per listed database, each writing one .sql
    /// file through --result-file.
    /// </summary>
    static async Task<List<string>> MySqlAsync(SourceDefinition s, string outDir, Action<string> log, CancellationToken ct)
    {
        var tool = string.IsNullOrWhiteSpace(s.ToolPath) ? "mysqldump.exe" : s.ToolPath;
        // Credentials go through a temp option file instead of the command line (visible to any process).
        var cnf = Path.Combine(outDir, $"{Guid.NewGuid():N}.cnf");
        // The user and password are quoted and escaped with EscapeOptionValue, so a quote or backslash inside
        // them stays part of the value.
        await File.WriteAllTextAsync(cnf, $"[client]\nuser=\"{EscapeOptionValue(s.Username)}\"\npassword=\"{EscapeOptionValue(SecretProtector.Unprotect(s.ProtectedPassword))}\"\n", ct);
        try
        {
            // A single null entry stands for the whole server and adds --all-databases instead of
            // --databases with a name.
            var dbs = AllDbs(s.Databases) ? new List<string?> { null } : SplitDbs(s.Databases).Cast<string?>().ToList();
            var files = new List<string>();
            foreach (var db in dbs)
            {
                var file = Path.Combine(outDir, $"mysql_{(db == null ? "all-databases" : PathUtil.Sanitize(db, 60))}_{Stamp}.sql");
                // --single-transaction dumps transactional tables from one consistent snapshot
                // without locking them. Routines, triggers and events are included, --hex-blob
                // writes binary columns as hex literals, and the port defaults to 3306.
                var args = new List<string> { "--defaults-extra-file=" + cnf, "--host=" + s.Server, "--port=" + (s.Port > 0 ? s.Port : 3306),
                    "--single-transaction", "--routines", "--triggers", "--events", "--hex-blob", "--default-character-set=utf8mb4", "--result-file=" + file };
                if (db == null) args.Add("--all-databases"); else { args.Add("--databases"); args.Add(db); }
                log("MySQL: dumping " + (db ?? "all databases") + "...");
                var r = await ProcessRunner.RunAsync(tool, args, ct: ct, timeout: TimeSpan.FromHours(12));
                // A non-zero exit throws with the tool output, so databases later in the list are
                // not dumped.
                if (r.ExitCode != 0) throw new InvalidOperationException($"mysqldump failed ({r.ExitCode}): {r.CombinedOutput}");
                files.Add(file);
            }
            return files;
        }
        finally
        {
            // The credential file is deleted whether the dump succeeded or threw; a failed delete
            // is ignored so it cannot replace the dump's own result or exception.
            try { File.Delete(cnf); } catch { }
        }
    }

    /// <summary>
    /// With no database list, pg_dumpall writes roles and all databases into one plain SQL file;
    /// otherwise pg_dump writes each listed database in custom format (-Fc), which pg_restore can
    /// restore. Both get the password through the PGPASSWORD environment variable, and the port
    /// defaults to 5432.
    /// </summary>
    static async Task<List<string>> PostgresAsync(SourceDefinition s, string outDir, Action<string> log, CancellationToken ct)
    {
        var tool = string.IsNullOrWhiteSpace(s.ToolPath) ? "pg_dump.exe" : s.ToolPath;
        var env = new Dictionary<string, string> { ["PGPASSWORD"] = SecretProtector.Unprotect(s.ProtectedPassword) };
        var common = new List<string> { "-h", s.Server, "-p", (s.Port > 0 ? s.Port : 5432).ToString(), "-U", s.Username };
        var files = new List<string>();
        if (AllDbs(s.Databases))
        {
            // Cluster wide roles + all databases: plain SQL, restorable with psql -f.
            var dumpall = Path.Combine(Path.GetDirectoryName(tool) ?? "", "pg_dumpall.exe");
            // pg_dumpall is looked for beside the configured tool, so a ToolPath of
            // tools\pg_dump.exe gives tools\pg_dumpall.exe, while a bare tool name leaves
            // pg_dumpall.exe to be found by name.
            if (string.IsNullOrEmpty(Path.GetDirectoryName(tool))) dumpall = "pg_dumpall.exe";
            var file = Path.Combine(outDir, "postgres_all-databases_" + Stamp + ".sql");
            log("PostgreSQL: dumping all databases (pg_dumpall)...");
            var r = await ProcessRunner.RunAsync(dumpall, [.. common, "-f", file], env, ct, TimeSpan.FromHours(12));
            if (r.ExitCode != 0) throw new InvalidOperationException($"pg_dumpall failed ({r.ExitCode}): {r.CombinedOutput}");
            files.Add(file);
        }
        else
        {
            foreach (var db in SplitDbs(s.Databases))
            {
                var file = Path.Combine(outDir, $"postgres_{PathUtil.Sanitize(db, 60)}_{Stamp}.dump");
                log("PostgreSQL: dumping " + db + "...");
                var r = await ProcessRunner.RunAsync(tool, [.. common, "-Fc", "-f", file, db], env, ct, TimeSpan.FromHours(12));
                if (r.ExitCode != 0) throw new InvalidOperationException($"pg_dump failed ({r.ExitCode}): {r.CombinedOutput}");
                files.Add(file);
            }
        }
        return files;
    }

    /// <summary>
    /// Runs mongodump once for the whole server or once per listed database, each into a single
    /// gzip-compressed archive file; the port defaults to 27017.
    /// </summary>
    static async Task<List<string>> MongoAsync(SourceDefinition s, string outDir, Action<string> log, CancellationToken ct)
    {
        var tool = string.IsNullOrWhiteSpace(s.ToolPath) ? "mongodump.exe" : s.ToolPath;
        var files = new List<string>();
        // Password via temp config instead of the command line.
        var cfg = Path.Combine(outDir, $"{Guid.NewGuid():N}.yaml");
        var pwd = SecretProtector.Unprotect(s.ProtectedPassword);
        // Inside the double-quoted YAML string, backslashes and double quotes are escaped with a
        // backslash, and the file is written without a byte-order mark.
        await File.WriteAllTextAsync(cfg, "password: \"" + pwd.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"\n", new UTF8Encoding(false), ct);
        try
        {
            var dbs = AllDbs(s.Databases) ? new List<string?> { null } : SplitDbs(s.Databases).Cast<string?>().ToList();
            foreach (var db in dbs)
            {
                var file = Path.Combine(outDir, $"mongo_{(db == null ? "all" : PathUtil.Sanitize(db, 60))}_{Stamp}.archive.gz");
                var args = new List<string> { "--host=" + s.Server, "--port=" + (s.Port > 0 ? s.Port : 27017), "--archive=" + file, "--gzip" };
                // Without a user name, the config file is still written but not passed, and
                // mongodump connects without credentials; with one, the login is checked against
                // the admin database.
                if (!string.IsNullOrEmpty(s.Username))
                {
                    args.Add("--username=" + s.Username); args.Add("--config=" + cfg); args.Add("--authenticationDatabase=admin");
                }
                if (db != null) args.Add("--db=" + db);
                log("MongoDB: dumping " + (db ?? "all databases") + "...");
                var r = await ProcessRunner.RunAsync(tool, args, ct: ct, timeout: TimeSpan.FromHours(12));
                if (r.ExitCode != 0) throw new InvalidOperationException($"mongodump failed ({r.ExitCode}): {r.CombinedOutput}");
                files.Add(file);
            }
            return files;
        }
        finally
        {
            // Deleted in every outcome, with a failed delete swallowed, as with the MySQL option
            // file.
            try { File.Delete(cfg); } catch { }
        }
    }

    /// <summary>Quick connectivity / tool test.</summary>
    public static async Task<string> TestAsync(SourceDefinition s, CancellationToken ct)
    {
        // SQL Server is tested by opening a real connection with the same settings a dump uses;
        // the other types only run their dump tool with --version, so neither server nor
        // credentials are checked for them.
        switch (s.Type)
        {
            case SourceType.SqlServer:
                await using (var con = new SqlConnection(SqlConnectionString(s).ConnectionString))
                {
                    await con.OpenAsync(ct);
                    return $"Connected to SQL Server {con.ServerVersion}.";
                }
            case SourceType.MySql:
            case SourceType.PostgreSql:
            case SourceType.MongoDb:
            {
                var tool = string.IsNullOrWhiteSpace(s.ToolPath)
                    ? s.Type == SourceType.MySql ? "mysqldump.exe" : s.Type == SourceType.PostgreSql ? "pg_dump.exe" : "mongodump.exe"
                    : s.ToolPath;
                var r = await ProcessRunner.RunAsync(tool, ["--version"], ct: ct, timeout: TimeSpan.FromSeconds(30));
                // A tool that starts but exits with an error reports its combined output as the
                // exception text.
                if (r.ExitCode != 0) throw new InvalidOperationException(r.CombinedOutput);
                return "Dump tool found: " + r.StdOut.Trim();
            }
            default: return "Nothing to test.";
        }
    }

    /// <summary>
    /// Escapes a value for a double-quoted entry in the MySQL option file by doubling each
    /// backslash and putting a backslash before each quote, so a"b\c is written as a\"b\\c.
    /// </summary>
    internal static string EscapeOptionValue(string v) => v.Replace("\\", "\\\\").Replace("\"", "\\\"");
}
