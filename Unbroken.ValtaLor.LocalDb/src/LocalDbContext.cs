/*
 * Provides the read-only SQLite EF Core context over the metadata database, along with the static
 * factory that owns its path, its pooled contexts, first-time creation and the swap to a new file.
 * Initialize records the path once, after restoring a .bak file if the live file is gone.
 * CreateReadOnlyContext lazily builds a pooled factory for that path. PromoteStagedDatabase swaps
 * files under the same lock and drops that factory and the SQLite connection pool both before and
 * after the swap. ReadOnlyPoolLock serializes initialization, promotion and factory creation.
 * Contexts built here use a precompiled model and no tracking.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Threading;
using Unbroken.ValtaLor.LocalDb.CompiledModels;
using Unbroken.ValtaLor.LocalDb.DbModels;

namespace Unbroken.ValtaLor.LocalDb
{
    public class LocalDbContext : DbContext
    {
        public DbSet<DbEmulator> Emulators { get; set; } = null!;
        public DbSet<DbEmulatorPlatform> EmulatorPlatforms { get; set; } = null!;
        public DbSet<DbGame> Games { get; set; } = null!;
        public DbSet<DbAlternateName> GameAlternateNames { get; set; } = null!;
        public DbSet<DbGameImage> GameImages { get; set; } = null!;
        public DbSet<DbPlatform> Platforms { get; set; } = null!;
        public DbSet<DbPlatformAlternateName> PlatformAlternateNames { get; set; } = null!;

        /// <summary>
        /// A context made this way has no options, so OnConfiguring falls back to the path recorded
        /// by Initialize.
        /// </summary>
        internal LocalDbContext() { }

        public LocalDbContext(DbContextOptions<LocalDbContext> options)
            : base(options) { }

        /// <summary>
        /// Opens the file read-only without connection pooling and runs SQLite's quick_check. That
        /// check returns the single row "ok" when it finds nothing wrong; otherwise the first other
        /// row is thrown as InvalidOperationException. Cancellation is checked before opening and
        /// between rows.
        /// </summary>
        public static void ValidateMetadataDatabase(string dbFilePath, CancellationToken cancellationToken)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(dbFilePath);

            if (!File.Exists(dbFilePath))
            {
                throw new FileNotFoundException(
                    string.Format(CultureInfo.CurrentCulture, "Metadata database not found at path {0}.", dbFilePath),
                    dbFilePath);
            }

            cancellationToken.ThrowIfCancellationRequested();

            var builder = new DbContextOptionsBuilder<LocalDbContext>();
            LocalDbContextFactory.ConfigureReadOnlyOptions(builder, dbFilePath, pooling: false);

            using var context = new LocalDbContext(builder.Options);
            cancellationToken.ThrowIfCancellationRequested();

            foreach (var result in context.Database.SqlQueryRaw<string>("PRAGMA quick_check;"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        string.Format(CultureInfo.CurrentCulture, "SQLite quick_check reported '{0}'.", result));
                }
            }
        }

        protected override void OnConfiguring(DbContextOptionsBuilder builder)
        {
            // Options given through the constructor, as by the pooled factory, validation or the
            // design-time factory, are kept untouched. Only the parameterless constructor reaches
            // the fallback, which throws if Initialize has not run.
            if (builder.IsConfigured)
                return;

            LocalDbContextFactory.ConfigureReadOnlyOptions(builder);
        }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            base.OnModelCreating(builder);
            // Read contexts pass the precompiled model through UseModel, so EF Core does not run
            // this method for them. It builds the model only where no model is supplied, as in the
            // design-time factory.
            builder.ApplyConfigurationsFromAssembly(typeof(LocalDbContext).Assembly);
        }
    }

    /// <summary>
    /// Used by EF Core tooling. It works on an in-memory SQLite database, so it needs no file and
    /// no call to Initialize.
    /// </summary>
    public sealed class LocalDbContextDesignTimeFactory : IDesignTimeDbContextFactory<LocalDbContext>
    {
        public LocalDbContext CreateDbContext(string[] args)
        {
            var builder = new DbContextOptionsBuilder<LocalDbContext>();
            builder.UseSqlite("Data Source=:memory:");
            builder.UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking);

            return new LocalDbContext(builder.Options);
        }
    }

    public static class LocalDbContextFactory
    {
        /// <summary>
        /// With the 200 ms sleep between failed attempts, promotion waits at most four times, about
        /// 800 ms, before the last IOException escapes.
        /// </summary>
        private const int MaxPromotionAttempts = 5;

        /// <summary>
        /// Written only under ReadOnlyPoolLock and read through DatabaseFilePath with a volatile
        /// read.
        /// </summary>
        private static string? dbFilePath;

        /// <summary>
        /// Calling it again with the same path, compared ignoring case, does nothing. A different
        /// path throws, so the path stays fixed for the process.
        /// </summary>
        public static void Initialize(string dbFilePath)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(dbFilePath);

            lock (ReadOnlyPoolLock)
            {
                // The backup restore runs on every call, including repeated calls with the same
                // path.
                MetadataFilePromotion.RestoreBackupIfLiveMissing(dbFilePath, MetadataFilePromotion.GetBackupPath(dbFilePath));

                if (LocalDbContextFactory.dbFilePath is null)
                {
                    LocalDbContextFactory.dbFilePath = dbFilePath;
                    return;
                }

                if (string.Equals(LocalDbContextFactory.dbFilePath, dbFilePath, StringComparison.OrdinalIgnoreCase))
                    return;

                throw new InvalidOperationException(
                    "LocalDbContextFactory has already been initialized with a different database path.");
            }
        }

        /// <summary>
        /// Creates the database from the embedded schema and seed (ValtaLor.Metadata.sql) when no
        /// file is at the path; an existing file is left as it is. Call it after Initialize, which
        /// restores a backup first.
        /// </summary>
        public static void CreateDatabaseIfMissing(string dbFilePath)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(dbFilePath);
            if (File.Exists(dbFilePath))
                return;

            // Built beside the target and moved in whole, so a failed build never leaves a file
            // that a later start would take as the database.
            var buildPath = dbFilePath + ".new";
            // GetFullPath gives a bare file name such as "ValtaLor.Metadata.db" a real directory.
            // Otherwise GetDirectoryName would return an empty string and CreateDirectory would
            // throw.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dbFilePath))!);
            // Deleting a missing file does not throw. This clears a leftover build file from an
            // earlier failed run so the script starts on an empty database.
            File.Delete(buildPath);
            using (var reader = new StreamReader(typeof(LocalDbContext).Assembly.GetManifestResourceStream("ValtaLor.Metadata.sql")!))
            using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = buildPath, Pooling = false }.ToString()))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                // The whole embedded script is sent as one command text, and all of its statements
                // run in one ExecuteNonQuery call.
                command.CommandText = reader.ReadToEnd();
                command.ExecuteNonQuery();
            }

            // The move does not overwrite, so it throws IOException if a file appeared at the
            // target while the build ran.
            File.Move(buildPath, dbFilePath);
        }

        /// <summary>
        /// Moves the staged file to the fixed name ValtaLor.Metadata.db.staged in the folder, then
        /// promotes it over ValtaLor.Metadata.db and keeps the old file as .bak. The live path
        /// comes from metadataFolder, not from the path given to Initialize. Any IOException,
        /// including the FileNotFoundException for a missing staging file, is retried up to five
        /// attempts. Only the last failure propagates.
        /// </summary>
        public static void PromoteStagedDatabase(
            string stagedDbPath,
            string metadataFolder,
            CancellationToken cancellationToken)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(stagedDbPath);
            ArgumentException.ThrowIfNullOrWhiteSpace(metadataFolder);

            var livePath = Path.Combine(metadataFolder, "ValtaLor.Metadata.db");
            var promoteStagingPath = Path.Combine(metadataFolder, "ValtaLor.Metadata.db.staged");
            var backupPath = MetadataFilePromotion.GetBackupPath(livePath);

            for (var attempt = 0; attempt < MaxPromotionAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    lock (ReadOnlyPoolLock)
                    {
                        // Drops the pooled factory and clears idle pooled connections so none
                        // keeps the live file open while it is replaced.
                        ResetReadOnlyPoolsCore(livePath);

                        try
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            MetadataFilePromotion.RestoreBackupIfLiveMissing(livePath, backupPath);

                            // If an earlier interrupted attempt already moved the staged file, the
                            // leftover .staged file is promoted instead.
                            if (File.Exists(stagedDbPath))
                            {
                                File.Move(stagedDbPath, promoteStagingPath, overwrite: true);
                            }
                            else if (!File.Exists(promoteStagingPath))
                            {
                                throw new FileNotFoundException(
                                    "Metadata database staging file is missing.",
                                    stagedDbPath);
                            }

                            MetadataFilePromotion.PromoteStagedFileWithBackup(promoteStagingPath, livePath, backupPath);
                        }
                        finally
                        {
                            // Runs even when the swap fails. Connections that returned to the pool
                            // during the swap are cleared, and the next CreateReadOnlyContext
                            // builds a fresh factory.
                            ResetReadOnlyPoolsCore(livePath);
                        }
                    }
                    // A successful promotion has normally consumed this file already; the delete
                    // only catches leftovers, and its errors are ignored.
                    TryDeleteFile(promoteStagingPath);
                    break;
                }
                catch (IOException) when (attempt < MaxPromotionAttempts - 1)
                {
                    Thread.Sleep(200);
                }
            }

            // Reached only after a successful attempt, because the last failed attempt rethrows.
            // The file named Metadata.db in the folder is then deleted on a best-effort basis.
            var legacyMetadataDbPath = Path.Combine(metadataFolder, "Metadata.db");
            TryDeleteFile(legacyMetadataDbPath);
        }

        /// <summary>
        /// Guards the two factory fields below and serializes Initialize, promotion and context
        /// creation.
        /// </summary>
        private static readonly Lock ReadOnlyPoolLock = new Lock();
        private static PooledDbContextFactory<LocalDbContext>? readOnlyContextFactory;
        /// <summary>
        /// Holds the path the current factory was built for, so a change of path can be detected.
        /// </summary>
        private static string? readOnlyContextFactoryPath;

        /// <summary>
        /// The most contexts the pooled factory keeps for reuse; more can still be created.
        /// </summary>
        private const int ReadOnlyContextPoolSize = 32;

        internal static string? DatabaseFilePath => Volatile.Read(ref dbFilePath);

        /// <summary>
        /// Reuses the pooled factory while its path matches the current one, ignoring case. After a
        /// reset or on the first call it builds a new factory. It throws if Initialize has not run.
        /// </summary>
        internal static LocalDbContext CreateReadOnlyContext()
        {
            var currentPath = DatabaseFilePath;
            if (string.IsNullOrWhiteSpace(currentPath))
            {
                throw new InvalidOperationException(
                    "LocalDbContextFactory.Initialize must be called before creating a LocalDb read context.");
            }

            lock (ReadOnlyPoolLock)
            {
                if (readOnlyContextFactory is not null
                    && string.Equals(readOnlyContextFactoryPath, currentPath, StringComparison.OrdinalIgnoreCase))
                {
                    return readOnlyContextFactory.CreateDbContext();
                }

                var optionsBuilder = new DbContextOptionsBuilder<LocalDbContext>();
                ConfigureReadOnlyOptions(optionsBuilder, currentPath, pooling: true);

                readOnlyContextFactory = new PooledDbContextFactory<LocalDbContext>(
                    optionsBuilder.Options,
                    ReadOnlyContextPoolSize);
                readOnlyContextFactoryPath = currentPath;
                return readOnlyContextFactory.CreateDbContext();
            }
        }

        /// <summary>
        /// These settings must stay identical to BuildReadOnlyConnectionString. SQLite keys its
        /// connection pools by connection string, and ResetReadOnlyPoolsCore clears only the pool
        /// that matches that string.
        /// </summary>
        internal static void ConfigureReadOnlyOptions(DbContextOptionsBuilder optionsBuilder, string dbFilePath, bool pooling)
        {
            var connectionStringBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = dbFilePath,
                Mode = SqliteOpenMode.ReadOnly,
                Cache = SqliteCacheMode.Shared,
                Pooling = pooling
            };

            optionsBuilder.UseSqlite(connectionStringBuilder.ToString());
            optionsBuilder.UseModel(LocalDbContextModel.Instance);
            optionsBuilder.UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking);
        }

        /// <summary>
        /// Fallback used by OnConfiguring when a context has no explicit options.
        /// </summary>
        internal static void ConfigureReadOnlyOptions(DbContextOptionsBuilder optionsBuilder)
        {
            var currentPath = DatabaseFilePath;
            if (string.IsNullOrWhiteSpace(currentPath))
            {
                throw new InvalidOperationException(
                    "LocalDbContextFactory.Initialize must be called before using LocalDbContext without explicit options.");
            }

            ConfigureReadOnlyOptions(optionsBuilder, currentPath, pooling: true);
        }

        /// <summary>
        /// Both callers hold ReadOnlyPoolLock. The connection is never opened; it only names which
        /// pool ClearPool should clear.
        /// </summary>
        private static void ResetReadOnlyPoolsCore(string dbFilePath)
        {
            readOnlyContextFactory = null;
            readOnlyContextFactoryPath = null;

            using var connection = new SqliteConnection(BuildReadOnlyConnectionString(dbFilePath, pooling: true));
            SqliteConnection.ClearPool(connection);
        }

        /// <summary>
        /// Best effort: any exception from the delete is swallowed.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            if (!File.Exists(path))
                return;

            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }

        private static string BuildReadOnlyConnectionString(string dbFilePath, bool pooling)
        {
            var connectionStringBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = dbFilePath,
                Mode = SqliteOpenMode.ReadOnly,
                Cache = SqliteCacheMode.Shared,
                Pooling = pooling
            };

            return connectionStringBuilder.ToString();
        }
    }
}
