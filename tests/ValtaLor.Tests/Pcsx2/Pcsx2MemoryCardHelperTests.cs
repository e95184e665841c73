/*
 * Checks the PCSX2 memory-card helper on raw card images built byte by byte and on folder cards,
 * which are plain directories. Every test gets a fresh temporary directory: NewCard writes a
 * minimal formatted card into it, NewSave writes a save folder with an icon.sys and a data file,
 * and the helper's import, list, extract, delete, validate, repair and copy methods run against
 * those files. Several cases compare free-cluster counts before and after a change to check that
 * the helper gives back what it allocated.
 */
using System.Text;
using Unbroken.ValtaLor.Windows.Pcsx2;

namespace ValtaLor.Tests.Pcsx2;

public sealed class Pcsx2MemoryCardHelperTests : IDisposable
{
    // A small card in the raw .ps2 layout: 512-byte pages with 16 spare bytes, 2 pages a cluster,
    // 128 clusters, allocatable clusters from 8, indirect FAT at cluster 2, FAT at cluster 3, root at 8.
    private const int RawCluster = 2 * 528;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test writes into its own directory, and
    /// Dispose removes that directory with all of its contents.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("pcsx2-").FullName;

    public void Dispose() => Directory.Delete(dir, recursive: true);

    /// <summary>
    /// Writes bytes at a logical offset inside a cluster and skips the spare bytes at each page
    /// boundary: offset 600 lands in page 1 at byte 88, which is raw index cluster * 1056 + 528 +
    /// 88.
    /// </summary>
    private static void Put(byte[] card, int cluster, int offset, byte[] bytes)
    {
        for (int i = 0; i < bytes.Length; i++)
        {
            int o = offset + i;
            card[cluster * RawCluster + o / 512 * 528 + o % 512] = bytes[i];
        }
    }

    private static void PutInt(byte[] card, int cluster, int offset, uint value) => Put(card, cluster, offset, BitConverter.GetBytes(value));

    /// <summary>
    /// Builds a 128-cluster image in which only the superblock in cluster 0, the indirect FAT, the
    /// FAT and the root directory are written; all other bytes stay zero.
    /// </summary>
    private string NewCard(Action<byte[]>? change = null)
    {
        var card = new byte[128 * RawCluster];
        // The format string at offset 0 is what ValidateHeader looks for, and the noMagic case
        // breaks its first byte.
        Put(card, 0, 0, Encoding.ASCII.GetBytes("Sony PS2 Memory Card Format 1.2.0.0"));
        Put(card, 0, 40, [0, 2, 2, 0, 16, 0]);
        // The card and layout numbers described in the comment above the class: 128 clusters,
        // allocation from cluster 8, and the indirect FAT at cluster 2. The 100 matches the number
        // of FAT entries written below.
        PutInt(card, 0, 48, 128);
        PutInt(card, 0, 52, 8);
        PutInt(card, 0, 56, 100);
        PutInt(card, 0, 80, 2);
        // The indirect FAT's first entry points to cluster 3, where the FAT itself is written.
        PutInt(card, 2, 0, 3);
        // Entry 0 stands for cluster 8, the root, and is marked with the same value the repair
        // test writes into entry 50 to make a cluster count as taken; the other 99 entries get the
        // value the helper counts as free.
        for (int i = 0; i < 100; i++) PutInt(card, 3, i * 4, i == 0 ? 0xFFFFFFFF : 0x7FFFFFFF);
        // The root holds only the "." and ".." entries, one per 512-byte page, each with the same
        // mode word, a count of 2 at offset 4 and its name at offset 64.
        foreach (var (index, name) in new[] { (0, "."), (1, "..") })
        {
            PutInt(card, 8, index * 512, 0x8427);
            PutInt(card, 8, index * 512 + 4, 2);
            Put(card, 8, index * 512 + 64, Encoding.ASCII.GetBytes(name));
        }

        // The hook runs after the layout is complete, so a test can damage exactly one field
        // before the file is written.
        change?.Invoke(card);
        // A GUID name keeps several cards in the same test directory apart.
        var path = Path.Combine(dir, Guid.NewGuid() + ".ps2");
        File.WriteAllBytes(path, card);
        return path;
    }

    // A standard icon.sys: "PS2D", the line break's byte offset at 0x06, the title at 0xC0.
    private string NewSave(string title, int lineBreak, int dataLength = 1500)
    {
        // The icon.sys is 964 bytes, and that size shows up in the listing's TotalBytes.
        var save = Directory.CreateDirectory(Path.Combine(dir, Guid.NewGuid().ToString())).FullName;
        var icon = new byte[964];
        Encoding.ASCII.GetBytes("PS2D").CopyTo(icon, 0);
        // The line-break offset is stored as a ushort at 0x06; the listing splits the title there
        // and inserts a space, as in the first test.
        BitConverter.GetBytes((ushort)lineBreak).CopyTo(icon, 6);
        Encoding.ASCII.GetBytes(title).CopyTo(icon, 0xC0);
        File.WriteAllBytes(Path.Combine(save, "icon.sys"), icon);
        // The data bytes follow a varying pattern (i * 7, cut to a byte), so an extract that
        // shifts or repeats clusters will not compare equal.
        File.WriteAllBytes(Path.Combine(save, "SAVE.DAT"), Enumerable.Range(0, dataLength).Select(i => (byte)(i * 7)).ToArray());
        return save;
    }

    /// <summary>
    /// Compares only the top-level files: first the sorted name lists, then each file byte for
    /// byte.
    /// </summary>
    private static void AssertSameFiles(string expected, string actual)
    {
        var names = Directory.GetFiles(expected).Select(Path.GetFileName).Order().ToList();
        Assert.Equal(names, Directory.GetFiles(actual).Select(Path.GetFileName).Order().ToList());
        foreach (var name in names)
            Assert.Equal(File.ReadAllBytes(Path.Combine(expected, name!)), File.ReadAllBytes(Path.Combine(actual, name!)));
    }

    [Fact]
    public void Lists_the_saves_on_a_card_and_a_folder_card_with_their_icon_sys_titles()
    {
        var card = NewCard();
        // A line break at byte 4 turns "GAMEData 1" into the listed title "GAME Data 1".
        Assert.True(Pcsx2MemoryCardHelper.ImportSave(card, "BASLUS-20001", NewSave("GAMEData 1", 4), out var error), error);
        var save = Assert.Single(Pcsx2MemoryCardHelper.ListSaves(card));
        // TotalBytes adds the file sizes: 964 + 1500 = 2464.
        Assert.Equal(("BASLUS-20001", "GAME Data 1", true, 964 + 1500L), (save.DirectoryName, save.Title, save.HasIconSys, save.TotalBytes));

        // A folder card is a directory whose name ends in .ps2, handled by the Folder variants of
        // the helper methods.
        var folderCard = Directory.CreateDirectory(Path.Combine(dir, "Folder.ps2")).FullName;
        Assert.True(Pcsx2MemoryCardHelper.ImportFolderSave(folderCard, "BASLUS-20002", NewSave("Other", 0), out error), error);
        var folderSave = Assert.Single(Pcsx2MemoryCardHelper.ListFolderSaves(folderCard));
        Assert.Equal(("BASLUS-20002", "Other"), (folderSave.DirectoryName, folderSave.Title));
    }

    [Fact]
    public void Extracting_an_imported_save_gives_identical_files()
    {
        var card = NewCard();
        // 5000 bytes fill five 1024-byte clusters, so the extract has to follow a chain of several
        // clusters.
        var source = NewSave("Game", 0, dataLength: 5000);
        Assert.True(Pcsx2MemoryCardHelper.ImportSave(card, "BASLUS-20001", source, out var error), error);
        var extracted = Path.Combine(dir, "out");
        Assert.True(Pcsx2MemoryCardHelper.ExtractSave(card, "BASLUS-20001", extracted, out error), error);
        AssertSameFiles(source, extracted);

        var folderCard = Directory.CreateDirectory(Path.Combine(dir, "Folder.ps2")).FullName;
        Assert.True(Pcsx2MemoryCardHelper.ImportFolderSave(folderCard, "BASLUS-20001", source, out error), error);
        Assert.True(Pcsx2MemoryCardHelper.ExtractFolderSave(folderCard, "BASLUS-20001", Path.Combine(dir, "out2"), out error), error);
        AssertSameFiles(source, Path.Combine(dir, "out2"));
        // Asking for a name the card does not hold fails with a fixed message instead of writing
        // anything.
        Assert.False(Pcsx2MemoryCardHelper.ExtractSave(card, "MISSING", extracted, out error));
        Assert.Equal("Save directory not found.", error);
    }

    [Fact]
    public void Deleting_a_save_removes_it_and_frees_its_clusters()
    {
        var card = NewCard();
        Assert.True(Pcsx2MemoryCardHelper.ImportSave(card, "BASLUS-20001", NewSave("Game", 0), out var error), error);
        // The free count is taken only when exactly one save is listed; otherwise -1 makes the
        // comparison after the delete fail.
        var free = Pcsx2MemoryCardHelper.ListSaves(card, out var before) is { Count: 1 } ? before.FreeClusterCount : -1;
        Assert.True(Pcsx2MemoryCardHelper.DeleteSave(card, "BASLUS-20001", out error), error);
        Assert.Empty(Pcsx2MemoryCardHelper.ListSaves(card, out var after));
        Assert.Equal(free + 5, after.FreeClusterCount); // its folder (two clusters), icon.sys and two data clusters
        // Deleting the same name again fails, because the entry no longer exists.
        Assert.False(Pcsx2MemoryCardHelper.DeleteSave(card, "BASLUS-20001", out error));

        var folderCard = Directory.CreateDirectory(Path.Combine(dir, "Folder.ps2")).FullName;
        Assert.True(Pcsx2MemoryCardHelper.ImportFolderSave(folderCard, "BASLUS-20001", NewSave("Game", 0), out error), error);
        Assert.True(Pcsx2MemoryCardHelper.DeleteFolderSave(folderCard, "BASLUS-20001", out error), error);
        Assert.Empty(Pcsx2MemoryCardHelper.ListFolderSaves(folderCard));
    }

    [Fact]
    public void Validates_a_formatted_card_and_refuses_a_broken_one()
    {
        var card = NewCard();
        Assert.True(Pcsx2MemoryCardHelper.ValidateHeader(card, out var error), error);
        Assert.True(Pcsx2MemoryCardHelper.ValidateFilesystem(card, out error), error);

        var noMagic = NewCard(c => c[0] = (byte)'X');
        Assert.False(Pcsx2MemoryCardHelper.ValidateHeader(noMagic, out error));
        Assert.False(Pcsx2MemoryCardHelper.ValidateFilesystem(noMagic, out _));
        // Overwrites the ".." name in the root's second page with "x"; the header still validates,
        // so only the filesystem check can catch the damage.
        var noDotDot = NewCard(c => Put(c, 8, 512 + 64, [(byte)'x', 0]));
        Assert.True(Pcsx2MemoryCardHelper.ValidateHeader(noDotDot, out _));
        Assert.False(Pcsx2MemoryCardHelper.ValidateFilesystem(noDotDot, out error));
        Assert.Equal("Root '..' entry is invalid.", error);
    }

    [Fact]
    public void Repair_frees_only_the_clusters_no_entry_reaches()
    {
        // Marks FAT entry 50 as taken even though no directory entry leads to it, which makes one
        // stray cluster.
        var card = NewCard(c => PutInt(c, 3, 50 * 4, 0xFFFFFFFF));
        Assert.True(Pcsx2MemoryCardHelper.ImportSave(card, "BASLUS-20001", NewSave("Game", 0), out var error), error);
        Assert.True(Pcsx2MemoryCardHelper.RepairFilesystem(card, out var freed, out error), error);
        // Exactly the stray cluster is freed; the clusters of the save imported afterwards are
        // reachable and stay in use.
        Assert.Equal(1, freed);
        // A second repair finds nothing left to free, and the save is still listed.
        Assert.True(Pcsx2MemoryCardHelper.RepairFilesystem(card, out freed, out _));
        Assert.Equal(0, freed);
        Assert.Single(Pcsx2MemoryCardHelper.ListSaves(card));
    }

    [Fact]
    public void Copies_a_whole_card_and_a_whole_folder_card()
    {
        var card = NewCard();
        Assert.True(Pcsx2MemoryCardHelper.ImportSave(card, "BASLUS-20001", NewSave("Game", 0), out var error), error);
        var copy = Path.Combine(dir, "Copy.ps2");
        Assert.True(Pcsx2MemoryCardHelper.CopyFullCard(card, copy, out error), error);
        Assert.Equal("Game", Assert.Single(Pcsx2MemoryCardHelper.ListSaves(copy)).Title);

        var folderCard = Directory.CreateDirectory(Path.Combine(dir, "Folder.ps2")).FullName;
        Assert.True(Pcsx2MemoryCardHelper.ImportFolderSave(folderCard, "BASLUS-20001", NewSave("Game", 0), out error), error);
        // A folder card is copied as a whole directory tree to a new path, which is then listed as
        // a card of its own.
        Assert.True(Pcsx2MemoryCardHelper.CopyFolderCard(folderCard, Path.Combine(dir, "CopyFolder"), out error), error);
        Assert.Equal("Game", Assert.Single(Pcsx2MemoryCardHelper.ListFolderSaves(Path.Combine(dir, "CopyFolder"))).Title);
    }

    [Fact]
    public void An_import_that_fails_keeps_the_save_it_was_to_replace_and_one_that_succeeds_replaces_it()
    {
        var card = NewCard();
        Assert.True(Pcsx2MemoryCardHelper.ImportSave(card, "BASLUS-20001", NewSave("Old", 0), out var error), error);
        var noIcon = NewSave("New", 0);
        // Without an icon.sys the source is refused before anything is written.
        File.Delete(Path.Combine(noIcon, "icon.sys"));
        Assert.False(Pcsx2MemoryCardHelper.ImportSave(card, "BASLUS-20001", noIcon, out error));
        Assert.Equal("Source folder is missing icon.sys.", error);
        // The failed import leaves the old save in place under the same name.
        Assert.Equal("Old", Assert.Single(Pcsx2MemoryCardHelper.ListSaves(card)).Title);

        // The free count is taken while "Old" is on the card, for comparison after the
        // replacement.
        Pcsx2MemoryCardHelper.ListSaves(card, out var d1);
        Assert.True(Pcsx2MemoryCardHelper.ImportSave(card, "BASLUS-20001", NewSave("New", 0), out error), error);
        Assert.Equal("New", Assert.Single(Pcsx2MemoryCardHelper.ListSaves(card, out var d2)).Title);
        // Replacing a save of the same size leaves the free count unchanged, so the old save's
        // clusters were released and not left behind.
        Assert.Equal(d1.FreeClusterCount, d2.FreeClusterCount);
    }
}
