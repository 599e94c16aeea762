/*
 * The enumerations the configuration, state and history files share. They are stored in JSON as
 * their names (see JsonOptions), so reordering them never changes what a stored file means.
 */
namespace Fenrezo.VaultGuard.Core.Models;

/// <summary>What a source backs up; everything but FileSystem is a Pro source.</summary>
public enum SourceType { FileSystem, SqlServer, MySql, PostgreSql, MongoDb, Command }

/// <summary>Where a job stores its archives.</summary>
public enum DestinationType { LocalFolder, NetworkShare, S3Compatible, Sftp }

/// <summary>S3 Object Lock retention mode.</summary>
public enum ObjectLockMode { Compliance, Governance }

/// <summary>Incremental chains with periodic full backups, or a full backup every run.</summary>
public enum BackupMode { Incremental, Full }

/// <summary>Compression level of archive entries.</summary>
public enum ArchiveCompression { Normal, Fast, Maximum, None }

/// <summary>Outcome of one run.</summary>
public enum RunStatus { Success, Warning, PartiallySucceeded, Failed, Cancelled, Interrupted, Suspicious }
