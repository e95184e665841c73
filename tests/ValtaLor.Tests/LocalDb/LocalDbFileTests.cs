/*
 * Covers the metadata file's lifecycle: the shared database opening and passing validation, and
 * missing or damaged files being refused. It also covers promotion, which swaps a downloaded
 * staged file in as the live ValtaLor.Metadata.db and keeps the previous file as a backup.
 * Promotion and backup tests run in a temp folder owned by each test instance and never touch the
 * shared database.
 */
using Unbroken.ValtaLor.LocalDb;

namespace ValtaLor.Tests.LocalDb;

public class LocalDbFileTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("valtalor-metadata-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private string NewDatabase(string name)
    {
        var file = Path.Combine(folder, name);
        // This builds a real database, so promotion has a live file whose bytes can be compared
        // with the backup afterwards.
        LocalDbContextFactory.CreateDatabaseIfMissing(file);
        return file;
    }

    [Fact]
    public async Task OpensTheShippedDatabaseAndValidatesIt()
    {
        var file = TestDb.Open();

        LocalDbContext.ValidateMetadataDatabase(file, CancellationToken.None);
        Assert.Contains("Dolphin", (await GamesDb.GetEmulatorsAsync()).Select(e => e.Name));
        // The factory holds one path per process. The same path in different case is accepted,
        // while a different path throws.
        LocalDbContextFactory.Initialize(file.ToUpperInvariant());
        Assert.Throws<InvalidOperationException>(() => LocalDbContextFactory.Initialize(Path.Combine(folder, "other.db")));
    }

    [Fact]
    public void ValidationRejectsMissingAndDamagedFiles()
    {
        var damaged = Path.Combine(folder, "damaged.db");
        // The text is long enough to fill a 16-byte file header, so it is refused for its content
        // rather than for being too short.
        File.WriteAllText(damaged, "not a database, just text long enough to fill a header of sixteen bytes");

        Assert.Throws<FileNotFoundException>(() => LocalDbContext.ValidateMetadataDatabase(Path.Combine(folder, "missing.db"), CancellationToken.None));
        // ThrowsAny is used because only the fact that a damaged file fails is fixed, not the
        // exception type.
        Assert.ThrowsAny<Exception>(() => LocalDbContext.ValidateMetadataDatabase(damaged, CancellationToken.None));
    }

    [Fact]
    public void PromotionSwapsInTheStagedFileAndKeepsTheOldOneAsBackup()
    {
        var live = NewDatabase("ValtaLor.Metadata.db");
        var staged = Path.Combine(folder, "download.db");
        File.WriteAllText(staged, "new");
        // A leftover Metadata.db of the older name is deleted by promotion.
        File.WriteAllText(Path.Combine(folder, "Metadata.db"), "legacy");
        var oldBytes = File.ReadAllBytes(live);

        LocalDbContextFactory.PromoteStagedDatabase(staged, folder, CancellationToken.None);

        Assert.Equal("new", File.ReadAllText(live));
        // The bytes of the old live database are kept as live + ".bak".
        Assert.Equal(oldBytes, File.ReadAllBytes(live + ".bak"));
        Assert.False(File.Exists(staged));
        Assert.False(File.Exists(Path.Combine(folder, "Metadata.db")));
        // Promotion leaves no intermediate .staged file behind.
        Assert.False(File.Exists(Path.Combine(folder, "ValtaLor.Metadata.db.staged")));
    }

    [Fact]
    public void BackupIsRestoredOnlyWhenTheLiveFileIsMissing()
    {
        var live = Path.Combine(folder, "ValtaLor.Metadata.db");
        var backup = MetadataFilePromotion.GetBackupPath(live);
        File.WriteAllText(backup, "backup");

        // The live file is missing, so the backup is moved into its place and no longer exists as
        // a backup.
        MetadataFilePromotion.RestoreBackupIfLiveMissing(live, backup);
        Assert.Equal("backup", File.ReadAllText(live));
        Assert.False(File.Exists(backup));

        File.WriteAllText(backup, "older");
        // The live file now exists, so a new backup is not restored and the live content stays
        // "backup".
        MetadataFilePromotion.RestoreBackupIfLiveMissing(live, backup);
        Assert.Equal("backup", File.ReadAllText(live));
    }

    [Fact]
    public void PromotionRestoresTheBackupOfAnInterruptedSwapFirst()
    {
        var live = Path.Combine(folder, "ValtaLor.Metadata.db");
        // A .bak with no live file models a swap cut off after the live file was moved away.
        // Promotion first restores "previous" as live, then backs that up again before moving
        // "new" in.
        File.WriteAllText(live + ".bak", "previous");
        var staged = Path.Combine(folder, "download.db");
        File.WriteAllText(staged, "new");

        LocalDbContextFactory.PromoteStagedDatabase(staged, folder, CancellationToken.None);

        Assert.Equal("new", File.ReadAllText(live));
        Assert.Equal("previous", File.ReadAllText(live + ".bak"));
    }

    [Fact]
    public void PromotionWithoutAStagedFileFails()
    {
        // Promotion needs the staged file to exist.
        Assert.Throws<FileNotFoundException>(() =>
            LocalDbContextFactory.PromoteStagedDatabase(Path.Combine(folder, "none.db"), folder, CancellationToken.None));
    }
}
