/*
 * Reads and edits PS2 memory card images, and also handles folder cards where each save is a plain
 * directory of files. For an image file, every public operation opens the file and parses the
 * header with TryReadHeader. It then loads the FAT and root directory with ReadRootDirectory,
 * which also decides whether each page carries spare bytes. From there it follows FAT chains to
 * read directories and files. Edits change an in-memory FAT array that WriteFat writes back, while
 * data clusters and directory entries go straight to the stream. In the spare layout every written
 * page gets fresh ECC bytes from ComputePageSpare. Cluster numbers in the FAT and in directory
 * entries are relative to the allocatable offset, while indirect-FAT and FAT cluster numbers are
 * absolute.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Unbroken.ValtaLor.Windows.Pcsx2;

public static class Pcsx2MemoryCardHelper
{
    /// <summary>
    /// Compared ordinally against the first 28 bytes of the file; any other text makes
    /// TryReadHeader reject the card.
    /// </summary>
    private const string Magic = "Sony PS2 Memory Card Format ";
    /// <summary>
    /// FAT entry layout used throughout: the top bit marks a cluster in use and the low 31 bits
    /// (FatClusterMask) hold the next cluster. Any entry with the top bit clear is free, so 0 is
    /// what freeing writes. FatChainEnd also has the top bit set, so masking it gives 0x7FFFFFFF,
    /// which lies past any FAT length and stops every chain walker.
    /// </summary>
    private const uint FatAllocatedBit = 0x80000000;
    private const uint FatChainEnd = 0xFFFFFFFF;
    private const uint FatClusterMask = 0x7FFFFFFF;
    /// <summary>
    /// Size in bytes of one directory entry on the card; cluster and page sizes are divided by it
    /// to find how many entries fit.
    /// </summary>
    private const int DirentLength = 512;
    /// <summary>
    /// ShiftJis decodes icon.sys titles; the two ECC tables are built once in the static
    /// constructor and only read afterwards by ComputeEcc128.
    /// </summary>
    private static readonly Encoding ShiftJis;
    private static readonly byte[] ParityTable;
    private static readonly byte[] ColumnParityMasks;

    static Pcsx2MemoryCardHelper()
    {
        // On .NET Core the Shift-JIS code page exists only after this provider is registered, so
        // this must run before GetEncoding below or that call throws.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        ShiftJis = Encoding.GetEncoding("shift_jis");
        var tables = BuildEccTables();
        ParityTable = tables.ParityTable;
        ColumnParityMasks = tables.ColumnParityMasks;
    }

    /// <summary>
    /// Frees FAT clusters that are flagged as allocated but are not reachable
    /// from any directory entry on the card.
    /// </summary>
    public static bool RepairFilesystem(string cardPath, out int freedClusters, out string? error)
    {
        // Walks every directory reachable from the root breadth-first and marks each FAT chain it
        // touches. It then clears any FAT entry that has the in-use bit but was never marked. The
        // FAT is written back only when something was freed, so a card with nothing to free is
        // opened read-write but left unchanged. A missing file, a bad header or any exception
        // returns false with error text.
        freedClusters = 0;
        error = null;
        if (string.IsNullOrWhiteSpace(cardPath) || !File.Exists(cardPath))
        {
            error = "Memory card not found.";
            return false;
        }

        try
        {
            // FileShare.ReadWrite lets other read and write handles to the same file stay open
            // alongside this one.
            using var stream = new FileStream(cardPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            if (!TryReadHeader(stream, out var header))
            {
                error = "Invalid memory card header.";
                return false;
            }

            // The returned useRawSize is the layout, with or without spare bytes, in which the
            // root was actually found. Every later read and the FAT write reuse it so all I/O
            // stays consistent.
            var (rootEntries, fat, useRawSize, _) = ReadRootDirectory(stream, header, header.SpareSize > 0);
            bool[] reachable = new bool[fat.Length];

            // Mark clusters reachable from root list (optional, but good sanity)
            MarkChain(fat, (uint)header.RootDirCluster, reachable);

            // processed is keyed by first cluster, not by name. Two entries sharing a chain, or a
            // directory that lists itself, are therefore walked once and the loop always ends.
            // Seeding it with the root cluster keeps the root from being read again.
            var queue = new Queue<Dirent>(rootEntries);
            var processed = new HashSet<uint> { (uint)header.RootDirCluster };

            while (queue.Count > 0)
            {
                var entry = queue.Dequeue();
                // "." and ".." point back at the current and parent directory; following them
                // would only revisit chains already handled.
                if (!entry.Exists || entry.Name == "." || entry.Name == "..") continue;
                if (!processed.Add(entry.FirstCluster)) continue;

                MarkChain(fat, entry.FirstCluster, reachable);

                if (entry.IsDirectory)
                {
                    // Children are queued rather than recursed into, so nested directories of any
                    // depth are covered without growing the call stack.
                    var children = ReadDirectory(stream, header, fat, entry.FirstCluster, entry.Length, useRawSize);
                    foreach (var child in children)
                    {
                        queue.Enqueue(child);
                    }
                }
            }

            // reachableFat counts marked clusters whether or not their entry is in use, so it is
            // only a log figure and can exceed allocatedFat. Example: if entry 40 has the top bit
            // set but no chain reaches it, it counts as allocated, is zeroed and adds one to
            // freedClusters.
            int allocatedFat = 0;
            int reachableFat = 0;
            for (int i = 0; i < fat.Length; i++)
            {
                if (reachable[i]) reachableFat++;
                if ((fat[i] & FatAllocatedBit) == 0) continue;
                allocatedFat++;

                if (!reachable[i])
                {
                    fat[i] = 0;
                    freedClusters++;
                }
            }

            Root.Logging?.PublishInfo($"PCSX2 Repair: Total={fat.Length} Allocated={allocatedFat} Reachable={reachableFat} Freed={freedClusters}");

            if (freedClusters > 0)
            {
                WriteFat(stream, header, fat, useRawSize);
                // Flush(true) pushes the data through to the disk, not just out of the FileStream
                // buffer, before success is reported.
                stream.Flush(true);
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }


    /// <summary>
    /// Sets reachable for each cluster along a chain from start. It stops at FatChainEnd, at an
    /// index past the FAT, at a cluster already marked (so loops and shared tails end), or after
    /// marking a cluster whose own entry lacks the in-use bit. Example: start 5 with fat[5] =
    /// 0x80000006 and fat[6] = 0xFFFFFFFF marks 5 and 6; masking gives 0x7FFFFFFF, past the FAT
    /// end, so the loop exits.
    /// </summary>
    private static void MarkChain(uint[] fat, uint start, bool[] reachable)
    {
        uint current = start;
        while (current != FatChainEnd && current < fat.Length)
        {
            if (reachable[current]) break;
            reachable[current] = true;

            uint next = fat[current];
            // If the entry isn't flagged as allocated, it might be a bad cluster or free. Chain ends.
            if ((next & FatAllocatedBit) == 0) break;
            current = next & FatClusterMask;
        }
    }

    /// <summary>
    /// One save as shown to callers, built either from a card image by ListSaves or from a folder
    /// card by ListFolderSaves. Title falls back to the directory name and then to "Save File".
    /// ModifiedUtc is the newest timestamp found among the save's entries or files, or null when
    /// none is known.
    /// </summary>
    public sealed class SaveInfo
    {
        public string DirectoryName { get; init; } = null!;
        public string? Title { get; init; }
        public bool HasIconSys { get; init; }
        public long TotalBytes { get; init; }
        public DateTime? ModifiedUtc { get; init; }
    }

    /// <summary>
    /// Filled by ListSaves for troubleshooting with raw header values, a text dump of the root
    /// entries, the free-cluster count and a short FAT preview. Error is set only when the header
    /// fails to parse, and HeaderValid stays false in that case.
    /// </summary>
    public sealed class CardDiagnostics
    {
        public bool HeaderValid { get; set; }
        public string? Error { get; set; }
        public int RootEntryCount { get; set; }
        public IReadOnlyList<string> RootEntries { get; set; } = Array.Empty<string>();
        public int PageSize { get; set; }
        public int PagesPerCluster { get; set; }
        public int PagesPerEraseBlock { get; set; }
        public int ClusterSize { get; set; }
        public int AllocatableClusterOffset { get; set; }
        public int AllocatableClusterEnd { get; set; }
        public int RootDirFatCluster { get; set; }
        public int GoodBlock1 { get; set; }
        public int GoodBlock2 { get; set; }
        public int FreeClusterCount { get; set; }
        public string? FatState { get; set; }
        public IReadOnlyList<string> Warnings { get; set; } = new List<string>();
    }

    /// <summary>
    /// Convenience overload that discards the diagnostics.
    /// </summary>
    public static IReadOnlyList<SaveInfo> ListSaves(string cardPath)
    {
        return ListSaves(cardPath, out _);
    }

    /// <summary>
    /// Lists the top-level save directories on a card image. A missing path returns an empty list
    /// with HeaderValid false and no Error, and a bad header returns an empty list with Error set.
    /// Unlike RepairFilesystem, I/O exceptions raised while reading are not caught here and reach
    /// the caller.
    /// </summary>
    public static IReadOnlyList<SaveInfo> ListSaves(string cardPath, out CardDiagnostics diagnostics)
    {
        diagnostics = new CardDiagnostics
        {
            HeaderValid = false,
            Error = null,
            RootEntries = Array.Empty<string>(),
            RootEntryCount = 0,
            Warnings = new List<string>()
        };
        if (string.IsNullOrWhiteSpace(cardPath) || !File.Exists(cardPath))
        {
            return Array.Empty<SaveInfo>();
        }

        // Read-only access with FileShare.ReadWrite lets listing proceed while another handle has
        // the card open for writing.
        using var stream = new FileStream(cardPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        if (!TryReadHeader(stream, out var header))
        {
            diagnostics.Error = "Invalid or unsupported memory card header.";
            return Array.Empty<SaveInfo>();
        }

        var (rootEntries, fat, useRawSize, rootEntryCount) = ReadRootDirectory(stream, header, header.SpareSize > 0);
        diagnostics.HeaderValid = true;
        diagnostics.RootEntryCount = (int)rootEntryCount;
        diagnostics.RootEntries = rootEntries.Select(e =>
        {
            // The hex form shows the exact bytes of each name, so characters that do not display
            // still appear in the diagnostic text.
            string hex = Convert.ToHexString(Encoding.ASCII.GetBytes(e.Name ?? string.Empty));
            return $"{e.Name} [Hex:{hex}] (mode:0x{e.Mode:X4}, len:{e.Length}, dir:{e.IsDirectory}, first:{e.FirstCluster})";
        }).ToList();
        diagnostics.PageSize = header.PageSize;
        diagnostics.PagesPerCluster = header.PagesPerCluster;
        diagnostics.PagesPerEraseBlock = header.PagesPerEraseBlock;
        diagnostics.ClusterSize = header.ClusterSize;
        diagnostics.AllocatableClusterOffset = header.AllocatableClusterOffset;
        diagnostics.AllocatableClusterEnd = header.AllocatableClusterEnd;
        diagnostics.RootDirFatCluster = header.RootDirFatCluster;
        diagnostics.GoodBlock1 = header.GoodBlock1;
        diagnostics.GoodBlock2 = header.GoodBlock2;
        // Free means the in-use bit is clear, the same test AllocateCluster uses.
        diagnostics.FreeClusterCount = fat.Count(x => (x & FatAllocatedBit) == 0);
        // The preview is the first ten FAT entries, then " | ", then the ten entries starting at
        // index AllocatableClusterOffset, all in hex.
        string fatPreview = string.Join(",", fat.Take(10).Select(x => x.ToString("X")))
                            + " | AllocOffset(" + header.AllocatableClusterOffset + "): "
                            + string.Join(",", fat.Skip(header.AllocatableClusterOffset).Take(10).Select(x => x.ToString("X")));
        diagnostics.FatState = fatPreview;
        var results = new List<SaveInfo>();
        var processedCluster = new HashSet<uint>();

        // Only existing directories other than "." and ".." count as saves; files sitting in the
        // root are ignored.
        foreach (var entry in rootEntries
                     .Where(e => e.Exists && e.IsDirectory && e.Name != "." && e.Name != ".."))
        {
            // An entry whose chain starts at the end marker or past the FAT, or whose Length (its
            // entry count) is zero, has nothing readable and is skipped. processedCluster then
            // drops any second root entry that points at a chain already listed.
            if (entry.FirstCluster == FatChainEnd || entry.FirstCluster >= fat.Length || entry.Length == 0) continue;
            if (!processedCluster.Add(entry.FirstCluster)) continue;

            // A blank name becomes null so that the title fallback below ends at "Save File".
            string? directoryName = string.IsNullOrWhiteSpace(entry.Name) ? null : entry.Name;
            var dirEntries = ReadDirectory(stream, header, fat, entry.FirstCluster, entry.Length, useRawSize).ToList();
            // Only a file entry named icon.sys, matched case-insensitively, supplies the title and
            // HasIconSys.
            var icon = dirEntries.FirstOrDefault(e => e != null && e.Exists && e.IsFile &&
                                                      string.Equals(e.Name, "icon.sys",
                                                          StringComparison.OrdinalIgnoreCase));
            string? title = null;
            if (icon != null)
            {
                // The whole icon.sys is read through its FAT chain and trimmed to its declared
                // length before parsing.
                title = TryParseIconTitle(ReadFile(stream, header, fat, icon.FirstCluster, icon.Length, useRawSize));
                // A title with any character outside printable ASCII, or containing '?', is
                // dropped here. A title written in full-width Shift-JIS characters therefore falls
                // back to the directory name.
                if (!IsValidName(title))
                {
                    title = null;
                }
            }

            // The size is the sum of the declared file lengths, not of the whole clusters the
            // files use.
            long total = dirEntries
                .Where(d => d != null && d.Exists && d.IsFile)
                .Sum(d => d.Length);
            // DefaultIfEmpty supplies DateTime's default when no entry has a timestamp, so Max
            // never runs on an empty sequence. That default is turned back into null for
            // ModifiedUtc.
            var latest = dirEntries
                .Where(d => d != null && d.Exists && (d.IsFile || d.IsDirectory))
                .Select(d => d.ModifiedUtc)
                .Where(d => d.HasValue)
                .Select(d => d!.Value)
                .DefaultIfEmpty()
                .Max();

            results.Add(new SaveInfo
            {
                DirectoryName = directoryName!,
                Title = !string.IsNullOrWhiteSpace(title) ? title : directoryName ?? "Save File",
                HasIconSys = icon != null,
                TotalBytes = total,
                ModifiedUtc = latest == default ? null : latest
            });
        }

        return results;
    }

    /// <summary>
    /// Handles folder cards, where every immediate subdirectory of cardPath counts as one save. The
    /// title comes from its icon.sys when that parses and passes IsValidName, the size is the sum
    /// of its top-level file sizes, and the time is the latest file write time. Failures reading
    /// one icon or listing one folder's files are swallowed so that save still appears. A failure
    /// enumerating cardPath itself is logged, and whatever was collected is returned.
    /// </summary>
    public static IReadOnlyList<SaveInfo> ListFolderSaves(string cardPath)
    {
        var results = new List<SaveInfo>();
        if (string.IsNullOrWhiteSpace(cardPath) || !Directory.Exists(cardPath))
        {
            return results;
        }

        try
        {
            foreach (var directory in Directory.GetDirectories(cardPath))
            {
                var directoryName = Path.GetFileName(directory);
                var iconPath = Path.Combine(directory, "icon.sys");
                var title = (string?)null;
                var hasIcon = false;
                if (File.Exists(iconPath))
                {
                    hasIcon = true;
                    try
                    {
                        // A read failure falls into the empty catch and leaves title null, while
                        // hasIcon stays true because the file exists.
                        title = TryParseIconTitle(File.ReadAllBytes(iconPath));
                    }
                    catch
                    {
                    }
                }

                if (!IsValidName(title))
                {
                    title = null;
                }

                long total = 0;
                DateTime? latest = null;
                try
                {
                    foreach (var file in Directory.GetFiles(directory))
                    {
                        var info = new FileInfo(file);
                        total += info.Length;
                        // The first file seeds latest; later files replace it only when they are
                        // newer.
                        if (!latest.HasValue || info.LastWriteTimeUtc > latest.Value)
                        {
                            latest = info.LastWriteTimeUtc;
                        }
                    }
                }
                catch
                {
                }

                results.Add(new SaveInfo
                {
                    DirectoryName = directoryName!,
                    Title = !string.IsNullOrWhiteSpace(title) ? title : directoryName ?? "Save File",
                    HasIconSys = hasIcon,
                    TotalBytes = total,
                    ModifiedUtc = latest
                });
            }
        }
        catch (Exception ex)
        {
            Root.Logging?.PublishError($"PCSX2 ListFolderSaves failed for {cardPath}: {ex.Message}");
        }

        return results;
    }

    /// <summary>
    /// Writes a folder of files into a card image as a new save directory, in a fixed order. The
    /// optional DeleteSave runs first on its own handle, and only then are the root and FAT loaded.
    /// Next the directory cluster is reserved, each file is written to newly allocated clusters,
    /// the save's directory is written and a root slot is chosen. The root entries and the FAT are
    /// written last. The card must have spare bytes per page, and subdirectories of sourceFolder
    /// are not copied. The on-disk FAT changes only in the final WriteFat, so clusters written
    /// before an early return stay free there.
    /// </summary>
    public static bool ImportSave(string cardPath, string directoryName, string sourceFolder, out string? error,
        bool deleteExisting = true)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(cardPath) || !File.Exists(cardPath))
        {
            error = "Memory card not found.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(directoryName))
        {
            error = "Directory name is required.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(sourceFolder) || !Directory.Exists(sourceFolder))
        {
            error = "Source folder not found.";
            return false;
        }

        Root.Logging?.PublishInfo($"PCSX2 ImportSave start. Card={cardPath} Dir={directoryName} Source={sourceFolder}");

        try
        {
            using var stream =
                new FileStream(cardPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, bufferSize: 0);
            if (!TryReadHeader(stream, out var header))
            {
                error = "Invalid memory card.";
                return false;
            }

            // Images without spare bytes per page are refused before anything is written.
            if (header.SpareSize <= 0)
            {
                error = "Memory card is missing spare/ECC data and cannot be restored in physical PS2 format.";
                return false;
            }

            var files = Directory.GetFiles(sourceFolder);
            if (files.Length == 0)
            {
                error = "Source folder contains no files: " + sourceFolder;
                return false;
            }

            // icon.sys must be among the files; DeleteSave likewise deletes only directories that
            // contain it, so a save imported here can later be deleted.
            bool hasIconSys = files.Any(f =>
                Path.GetFileName(f).Equals("icon.sys", StringComparison.OrdinalIgnoreCase));
            if (!hasIconSys)
            {
                error = "Source folder is missing icon.sys.";
                return false;
            }

            if (deleteExisting)
            {
                try
                {
                    // The result and error are ignored, so a card without such a directory is not
                    // a failure for an import. The root and FAT are read only after this call and
                    // so reflect the clusters it freed. The deleted entry keeps its name, which
                    // lets the slot search below find and reuse it.
                    _ = DeleteSave(cardPath, directoryName, out _);
                }
                catch
                {
                }
            }

            var (rootEntries, fat, useRawSize, _) =
                ReadRootDirectory(stream, header, header.SpareSize > 0);
            // The directory's first cluster is reserved before any file data, so file allocations
            // cannot take it. AllocateCluster marks it in use as a chain end at once.
            int firstCluster = AllocateCluster(fat);
            if (firstCluster < 0)
            {
                error = "No free space on memory card.";
                return false;
            }

            var dirEntries = new List<Dirent>();

            var now = DateTime.UtcNow;
            // The mode sets the exists and directory bits that Dirent tests. The Length of "." is
            // the directory's own entry count, meaning the files plus "." and "..". Example: three
            // files give Length 5, which matches the dirEntries.Count written to the root entry
            // below.
            dirEntries.Add(new Dirent
            {
                Mode = 0x8427,
                Length = (uint)(files.Length + 2),
                FirstCluster = (uint)firstCluster,
                Name = ".",
                CreatedUtc = now,
                ModifiedUtc = now
            });
            dirEntries.Add(new Dirent
            {
                Mode = 0x8427,
                Length = 0,
                FirstCluster = 0,
                Name = "..",
                CreatedUtc = now,
                ModifiedUtc = now
            });

            foreach (var file in files)
            {
                var data = File.ReadAllBytes(file);
                var info = new FileInfo(file);
                // Each file gets its own chain of newly allocated clusters, and the data is
                // zero-padded to a whole cluster.
                var clusters = WriteFileData(stream, header, fat, data, useRawSize);
                // Null means the FAT ran out of free entries. An empty source file needs no
                // clusters and returns an empty list, which is reported the same way.
                if (clusters == null || clusters.Count == 0)
                {
                    error = "Unable to allocate clusters for " + Path.GetFileName(file) + ".";
                    return false;
                }

                // The mode sets the exists and file bits; the timestamps come from the source
                // file.
                dirEntries.Add(new Dirent
                {
                    Mode = 0x8417,
                    Length = (uint)data.Length,
                    FirstCluster = (uint)clusters[0],
                    Name = Path.GetFileName(file),
                    CreatedUtc = info.CreationTimeUtc,
                    ModifiedUtc = info.LastWriteTimeUtc
                });
            }

            // The first cluster was reserved above. WriteDirectory allocates more clusters only
            // when the entries exceed one cluster, and it links them in the FAT.
            WriteDirectory(stream, header, fat, firstCluster, dirEntries, useRawSize);

            // A case-insensitive name match wins first, so a re-import reuses the slot of the
            // entry DeleteSave just marked as not existing. Otherwise the first slot without the
            // exists bit, or with mode 0, is taken.
            int slotIndex = rootEntries.FindIndex(e =>
                string.Equals(e.Name, directoryName, StringComparison.OrdinalIgnoreCase));
            if (slotIndex < 0)
            {
                slotIndex = rootEntries.FindIndex(e => !e.Exists || e.Mode == 0);
                if (slotIndex < 0)
                {
                    // The root is full, so one more cluster is allocated and linked after the
                    // current last root cluster. That cluster is zero-filled on disk, and its
                    // slots are appended to rootEntries as empty entries. The new slot is then the
                    // first one in that cluster. Example: 2 entries per cluster and 4 existing
                    // root entries give slotIndex 4.
                    int extraCluster = AllocateCluster(fat);
                    if (extraCluster < 0)
                    {
                        error = "Root directory is full and no free space to extend.";
                        return false;
                    }

                    // EnumerateChain yields the root chain in order; Last is the cluster whose FAT
                    // entry currently ends the chain.
                    int lastCluster = EnumerateChain(fat, (uint)header.RootDirCluster).Last();
                    fat[lastCluster] = (uint)extraCluster | FatAllocatedBit;
                    fat[extraCluster] = FatChainEnd;
                    var blank = new byte[useRawSize
                        ? header.RawClusterSize
                        : header.ClusterSize];
                    WriteAllocCluster(stream, header, extraCluster, blank, useRawSize);
                    int direntsPerCluster = header.ClusterSize / DirentLength;
                    for (int i = 0; i < direntsPerCluster; i++)
                    {
                        rootEntries.Add(new Dirent { Mode = 0x0000, Name = string.Empty });
                    }

                    slotIndex = rootEntries.Count - direntsPerCluster;
                }
            }

            // The root's first entry (".") holds the root's entry count, so it grows to cover the
            // chosen slot. Example: Length 10 with slotIndex 12 gives 13, while a reused slot
            // below 10 leaves the count at 10.
            uint newRootCount = (uint)Math.Max(rootEntries[0].Length, slotIndex + 1);
            var root0 = rootEntries[0];
            var rootEntry = new Dirent
            {
                Mode = root0.Mode,
                Length = newRootCount,
                FirstCluster = root0.FirstCluster,
                Name = root0.Name,
                CreatedUtc = root0.CreatedUtc,
                ModifiedUtc = DateTime.UtcNow
            };

            // For a directory entry, Length is its number of entries (here dirEntries.Count), not
            // a byte size.
            var saveEntry = new Dirent
            {
                Mode = 0x8427,
                Length = (uint)dirEntries.Count,
                FirstCluster = (uint)firstCluster,
                Name = directoryName,
                CreatedUtc = now,
                ModifiedUtc = now
            };

            // GetDirentOffset follows the root chain to the cluster and page holding each entry.
            // In the spare layout WriteDirent rewrites that whole page with new ECC.
            WriteDirent(stream, header, GetDirentOffset(header, fat, header.RootDirCluster, 0, useRawSize), rootEntry,
                useRawSize);
            WriteDirent(stream, header, GetDirentOffset(header, fat, header.RootDirCluster, slotIndex, useRawSize), saveEntry, useRawSize);
            // The FAT goes last, after every data and directory cluster it points to has been
            // written.
            WriteFat(stream, header, fat, useRawSize);
            stream.Flush(true);
            Root.Logging?.PublishInfo("PCSX2 ImportSave complete. Card=" + cardPath + " Dir=" + directoryName);
            return true;
        }
        catch (Exception ex)
        {
            Root.Logging?.PublishError(
                $"PCSX2 ImportSave failed. Card={cardPath} Dir={directoryName} Source={sourceFolder} Error={ex.Message}");
            error = "Failed to import save into memory card.";
            return false;
        }
    }

    /// <summary>
    /// Imports into a folder card. An existing target directory is deleted and recreated, so no
    /// files from an earlier copy survive, and only the top-level files of sourceFolder are copied.
    /// </summary>
    public static bool ImportFolderSave(string cardPath, string directoryName, string sourceFolder, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(cardPath) || !Directory.Exists(cardPath))
        {
            error = "Memory card folder not found.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(directoryName))
        {
            error = "Directory name is required.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(sourceFolder) || !Directory.Exists(sourceFolder))
        {
            error = "Source folder not found.";
            return false;
        }

        string destinationDir = Path.Combine(cardPath, directoryName);

        try
        {
            if (Directory.Exists(destinationDir))
            {
                Directory.Delete(destinationDir, recursive: true);
            }

            Directory.CreateDirectory(destinationDir);
            var files = Directory.GetFiles(sourceFolder);
            foreach (var file in files)
            {
                string destFile = Path.Combine(destinationDir, Path.GetFileName(file));
                File.Copy(file, destFile, overwrite: true);
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Removes a save directory and all its contents from a folder card; a missing directory is
    /// reported as an error rather than ignored.
    /// </summary>
    public static bool DeleteFolderSave(string cardPath, string directoryName, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(cardPath) || !Directory.Exists(cardPath))
        {
            error = "Memory card folder not found.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(directoryName))
        {
            error = "Directory name is required.";
            return false;
        }

        string destinationDir = Path.Combine(cardPath, directoryName);
        if (!Directory.Exists(destinationDir))
        {
            error = "Save directory not found.";
            return false;
        }

        try
        {
            Directory.Delete(destinationDir, recursive: true);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Copies the top-level files of a folder-card save into destinationPath, creating that folder
    /// if needed and overwriting files of the same name.
    /// </summary>
    public static bool ExtractFolderSave(string cardPath, string directoryName, string destinationPath, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(cardPath) || !Directory.Exists(cardPath))
        {
            error = "Memory card folder not found.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(directoryName))
        {
            error = "Directory name is required.";
            return false;
        }

        string sourceDir = Path.Combine(cardPath, directoryName);
        if (!Directory.Exists(sourceDir))
        {
            error = "Save directory not found.";
            return false;
        }

        try
        {
            Directory.CreateDirectory(destinationPath);
            var files = Directory.GetFiles(sourceDir);
            foreach (var file in files)
            {
                string destFile = Path.Combine(destinationPath, Path.GetFileName(file));
                File.Copy(file, destFile, overwrite: true);
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Passes only if the header parses, the root's first two entries are existing directories
    /// named "." and "..", and ListSaves completes without throwing. No separate existence check is
    /// made, so a missing or unreadable file surfaces as the exception's message through the outer
    /// catch.
    /// </summary>
    public static bool ValidateFilesystem(string cardPath, out string? error)
    {
        error = null;
        try
        {
            using var stream = new FileStream(cardPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (!TryReadHeader(stream, out var header))
            {
                error = "Invalid or unsupported memory card header.";
                return false;
            }

            var (entries, _, _, rootCount) =
                ReadRootDirectory(stream, header, header.SpareSize > 0);
            if (entries.Count < 2 || rootCount < 2)
            {
                error = "Root directory entries missing or invalid.";
                return false;
            }

            var root0 = entries[0];
            var root1 = entries[1];
            if (!string.Equals(root0.Name, ".", StringComparison.Ordinal) || !root0.IsDirectory || !root0.Exists)
            {
                error = "Root '.' entry is invalid.";
                return false;
            }

            if (!string.Equals(root1.Name, "..", StringComparison.Ordinal) || !root1.IsDirectory || !root1.Exists)
            {
                error = "Root '..' entry is invalid.";
                return false;
            }

            try
            {
                _ = ListSaves(cardPath);
            }
            catch (Exception ex)
            {
                error = "Failed to enumerate saves: " + ex.Message;
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Only opens the file and parses the header; the FAT and directories are not read.
    /// </summary>
    public static bool ValidateHeader(string cardPath, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(cardPath) || !File.Exists(cardPath))
        {
            error = "Memory card not found.";
            return false;
        }

        try
        {
            using var stream = new FileStream(cardPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (!TryReadHeader(stream, out _))
            {
                error = "Invalid or unsupported memory card header.";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Frees the FAT chains of every existing file in the named directory and of the directory
    /// itself, writes the FAT, then clears the exists bit of the directory's root entry. A
    /// directory without an icon.sys file is refused. Nested subdirectories are not walked. I/O
    /// exceptions are not caught here; ImportSave wraps its call in a try.
    /// </summary>
    public static bool
        DeleteSave(string cardPath, string directoryName,
            out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(cardPath) || !File.Exists(cardPath))
        {
            error = "Memory card not found.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(directoryName))
        {
            error = "Directory name is required.";
            return false;
        }

        using var stream =
            new FileStream(cardPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        if (!TryReadHeader(stream, out var header))
        {
            error = "Invalid memory card.";
            return false;
        }

        var (entries, fat, useRawSize, _) =
            ReadRootDirectory(stream, header, header.SpareSize > 0);
        var dir = entries.FirstOrDefault(e =>
            e is { Exists: true, IsDirectory: true } && string.Equals(e.Name, directoryName, StringComparison.OrdinalIgnoreCase));
        if (dir == null)
        {
            error = "Save directory not found.";
            return false;
        }

        // dir.Length is the directory's entry count, which bounds how many entries are parsed from
        // its chain.
        var dirEntries = ReadDirectory(stream, header, fat, dir.FirstCluster, dir.Length, useRawSize).ToList();
        if (!dirEntries.Any(e => e is { Exists: true, IsFile: true } &&
                                 string.Equals(e.Name, "icon.sys", StringComparison.OrdinalIgnoreCase)))
        {
            error = "Target is not a save (icon.sys missing).";
            return false;
        }

        foreach (var file in dirEntries.Where(e => e is { Exists: true, IsFile: true }))
        {
            FreeChain(fat, file.FirstCluster);
        }

        // FreeChain zeroes every entry of the chain, including the final end marker, so all these
        // clusters read as free.
        FreeChain(fat, dir.FirstCluster);
        WriteFat(stream, header, fat, useRawSize);

        // IndexOf compares Dirent objects by reference, so this is the directory's position in the
        // root list; GetDirentOffset turns it into a byte offset.
        int index = entries.IndexOf(dir);
        long offset = GetDirentOffset(header, fat, header.RootDirCluster, index, useRawSize);
        // Only the top bit of the mode is cleared. Exists turns false while the name, length and
        // first cluster stay in the slot. The timestamps are null, so WriteDirent leaves those
        // bytes zero.
        var deleted = new Dirent
        {
            Mode = (ushort)(dir.Mode & ~0x8000),
            Length = dir.Length,
            FirstCluster = dir.FirstCluster,
            Name = dir.Name
        };
        WriteDirent(stream, header, offset, deleted, useRawSize);
        stream.Flush(true);
        return true;
    }

    /// <summary>
    /// Copies every existing file of the named directory to destinationPath, each trimmed to its
    /// declared length. FileShare.Read makes the open fail if another handle already has the file
    /// open for writing.
    /// </summary>
    public static bool
        ExtractSave(string cardPath, string directoryName, string destinationPath,
            out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(cardPath) || !File.Exists(cardPath))
        {
            error = "Memory card not found.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(directoryName))
        {
            error = "Directory name is required.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            error = "Destination path is required.";
            return false;
        }

        using var stream = new FileStream(cardPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (!TryReadHeader(stream, out var header))
        {
            error = "Invalid memory card.";
            return false;
        }

        var (entries, fat, useRawSize, _) =
            ReadRootDirectory(stream, header, header.SpareSize > 0);
        var dir = entries.FirstOrDefault(e =>
            e is { Exists: true, IsDirectory: true } && string.Equals(e.Name, directoryName, StringComparison.OrdinalIgnoreCase));
        if (dir == null)
        {
            error = "Save directory not found.";
            return false;
        }

        var dirEntries = ReadDirectory(stream, header, fat, dir.FirstCluster, dir.Length, useRawSize).ToList();
        Directory.CreateDirectory(destinationPath);
        // Every target must start with this full path plus a trailing separator. The separator
        // keeps a sibling folder such as "saves2" from matching "saves".
        string destinationRoot = Path.GetFullPath(destinationPath);
        string destinationPrefix = Path.EndsInDirectorySeparator(destinationRoot)
            ? destinationRoot
            : destinationRoot + Path.DirectorySeparatorChar;
        foreach (var file in dirEntries.Where(e => e is { Exists: true, IsFile: true }))
        {
            string targetPath = Path.GetFullPath(Path.Combine(destinationRoot, file.Name));
            // A name that resolves outside the destination, for example one containing "..", is
            // skipped rather than failing the extraction.
            if (!targetPath.StartsWith(destinationPrefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var data = ReadFile(stream, header, fat, file.FirstCluster, file.Length, useRawSize);
            File.WriteAllBytes(targetPath, data);
        }

        return true;
    }

    #region Header / FAT / Directory parsing

    /// <summary>
    /// Reads the first 340 bytes and takes the card geometry from fixed offsets: page and cluster
    /// sizes at 40 to 44, counts and FAT and root fields at 48 to 68, and 32 indirect FAT cluster
    /// numbers from offset 80. Whether pages carry spare bytes is not stored there and is inferred
    /// from the file length. A short read or wrong magic returns false; the numbers themselves are
    /// not range-checked.
    /// </summary>
    private static bool TryReadHeader(Stream stream, [NotNullWhen(true)] out MemoryCardHeader? header)
    {
        header = null;
        byte[] buffer = new byte[340];
        stream.Position = 0;
        if (stream.Read(buffer, 0, buffer.Length) != buffer.Length)
        {
            return false;
        }

        string magic = Encoding.ASCII.GetString(buffer, 0, 28);
        if (!magic.Equals(Magic, StringComparison.Ordinal))
        {
            return false;
        }

        ushort pageSize = BitConverter.ToUInt16(buffer, 40);
        ushort pagesPerCluster = BitConverter.ToUInt16(buffer, 42);
        ushort pagesPerEraseBlock = BitConverter.ToUInt16(buffer, 44);
        int clustersPerCard = BitConverter.ToInt32(buffer, 48);
        int allocatableClusterOffset = BitConverter.ToInt32(buffer, 52);
        int allocatableClusterEnd = BitConverter.ToInt32(buffer, 56);
        int rootDirFatCluster = BitConverter.ToInt32(buffer, 60);
        int goodBlock1 = BitConverter.ToInt32(buffer, 64);
        int goodBlock2 = BitConverter.ToInt32(buffer, 68);

        // Each FAT entry takes 4 bytes, so one cluster of FAT data holds clusterSize / 4 entries.
        // Example: 512-byte pages at 2 pages per cluster give 1024-byte clusters and 256 entries.
        int entriesPerCluster = pageSize * pagesPerCluster / 4;
        int clusterSize = pageSize * pagesPerCluster;

        // Robust Spare Detection
        long fileSize = stream.Length;
        // A file that is exactly clusterSize times clustersPerCard bytes is read as plain data
        // with no spare bytes.
        long expectedRawSize = (long)clusterSize * clustersPerCard;
        int rawPageSize = pageSize;
        int sparePerPage = 0;
        int rawClusterSize = clusterSize;

        // When the file is larger, the per-cluster size is estimated from the file length and kept
        // only if it splits evenly into pages. Example: 8192 clusters of 1024 bytes in a file of
        // 8192 × 1056 bytes give 1056 per cluster, 528 per page and 16 spare bytes per page. An
        // estimate that fails these tests leaves SpareSize at 0.
        if (clustersPerCard > 0 && fileSize > expectedRawSize)
        {
            // File is larger than header likely expectation.
            // Estimate RawClusterSize
            int estimatedRawCluster = (int)(fileSize / clustersPerCard);
            if (estimatedRawCluster > clusterSize && estimatedRawCluster % pagesPerCluster == 0)
            {
                rawClusterSize = estimatedRawCluster;
                rawPageSize = rawClusterSize / pagesPerCluster;
                sparePerPage = Math.Max(0, rawPageSize - pageSize);
            }
        }

        // ReadFat and WriteFat walk this list of 32 cluster numbers and stop at the first one that
        // is zero or negative.
        int[] indirect = new int[32];
        for (int i = 0; i < indirect.Length; i++)
        {
            indirect[i] = BitConverter.ToInt32(buffer, 80 + i * 4);
        }

        // RootDirCluster is fixed at allocatable cluster 0, where every reader and writer here
        // starts the root chain. The header's own RootDirFatCluster value is used only for
        // diagnostics.
        header = new MemoryCardHeader
        {
            PageSize = pageSize,
            PagesPerCluster = pagesPerCluster,
            PagesPerEraseBlock = pagesPerEraseBlock,
            ClustersPerCard = clustersPerCard,
            AllocatableClusterOffset = allocatableClusterOffset,
            AllocatableClusterEnd = allocatableClusterEnd,
            EntriesPerCluster = entriesPerCluster,
            ClusterSize = clusterSize,
            SpareSize = sparePerPage,
            RawPageSize = rawPageSize,
            RawClusterSize = rawClusterSize,
            IndirectFatClusters = indirect,
            RootDirCluster = 0,
            RootDirFatCluster = rootDirFatCluster,
            GoodBlock1 = goodBlock1,
            GoodBlock2 = goodBlock2
        };
        return true;
    }


    /// <summary>
    /// Builds the in-memory FAT in two levels. Each indirect cluster lists absolute cluster numbers
    /// of FAT clusters, and each FAT cluster holds EntriesPerCluster 32-bit entries copied in
    /// order. The array has AllocatableClusterEnd slots indexed by allocatable cluster number, and
    /// slots never reached stay 0, which reads as free. Example: 256 entries per cluster and
    /// AllocatableClusterEnd 8000 need 32 FAT clusters, the last one contributing 64 entries.
    /// </summary>
    private static uint[] ReadFat(Stream stream, MemoryCardHeader header, bool useRawClusterSize)
    {
        var fat = new uint[header.AllocatableClusterEnd];
        int entryIndex = 0;
        int entriesPerCluster = header.EntriesPerCluster;
        foreach (var ifcCluster in header.IndirectFatClusters ?? Array.Empty<int>())
        {
            if (ifcCluster <= 0) break;
            var ifcData = ReadClusterRaw(stream, header, ifcCluster, useRawClusterSize);
            for (int i = 0; i < entriesPerCluster && entryIndex < fat.Length; i++)
            {
                int fatCluster = BitConverter.ToInt32(ifcData, i * 4);
                // Zero or negative slots in an indirect cluster are skipped without using up FAT
                // indices, so later FAT clusters fill the array contiguously.
                if (fatCluster <= 0) continue;
                var fatData = ReadClusterRaw(stream, header, fatCluster, useRawClusterSize);
                int count = Math.Min(entriesPerCluster, fat.Length - entryIndex);
                for (int j = 0; j < count; j++)
                {
                    fat[entryIndex++] = BitConverter.ToUInt32(fatData, j * 4);
                }

                if (entryIndex >= fat.Length) break;
            }

            if (entryIndex >= fat.Length) break;
        }

        return fat;
    }

    /// <summary>
    /// Tries both cluster layouts, the preferred one first, and keeps the first whose root list has
    /// any entry with a mode other than 0xFFFF or 0. If neither passes, the same test is repeated
    /// on one cluster read at absolute cluster 0 of the file. Failing that, the preferred layout is
    /// returned unchecked. The returned flag tells each caller which layout to use for all later
    /// I/O.
    /// </summary>
    private static (List<Dirent> entries, uint[] fat, bool rawUsed, uint rootEntryCount) ReadRootDirectory(Stream stream,
        MemoryCardHeader header, bool useRawClusterSizePreferred = false)
    {
        bool[] attempts = useRawClusterSizePreferred
            ? new[] { true, false }
            : new[] { false, true };

        foreach (var raw in attempts.Distinct())
        {
            var fat = ReadFat(stream, header, raw);
            var rootEntryCount = GetRootEntryCount(stream, header, raw);
            var rootEntries = ReadDirectory(stream, header, fat, (uint)header.RootDirCluster, rootEntryCount, raw).ToList();
            if (rootEntries.Any(e => e.Mode != 0xFFFF && e.Mode != 0x0000))
            {
                return (rootEntries, fat, raw, rootEntryCount);
            }
        }

        // This pass reads a single cluster from the very start of the file (absolute, not
        // allocatable-relative) and parses root entries from it alone, while still pairing them
        // with the FAT of that layout.
        foreach (var raw in attempts.Distinct())
        {
            var fat = ReadFat(stream, header, raw);
            var rootEntryCount = GetRootEntryCount(stream, header, raw);
            var clusterOne = ReadClusterRaw(stream, header, 0, raw);
            var rootEntries = ReadDirectoryFromBuffer(clusterOne, rootEntryCount).ToList();
            if (rootEntries.Any(e => e.Mode != 0xFFFF && e.Mode != 0x0000))
            {
                return (rootEntries, fat, raw, rootEntryCount);
            }
        }

        bool useRaw = useRawClusterSizePreferred;
        var fallbackFat = ReadFat(stream, header, useRaw);
        var fallbackRootEntryCount = GetRootEntryCount(stream, header, useRaw);
        var fallback = ReadDirectory(stream, header, fallbackFat, (uint)header.RootDirCluster, fallbackRootEntryCount, useRaw).ToList();
        return (fallback, fallbackFat, useRaw, fallbackRootEntryCount);
    }

    /// <summary>
    /// Works like ReadFat in reverse: it walks the same indirect and FAT cluster numbers, read back
    /// from the card, and overwrites each FAT cluster whole from fatEntries. The unused tail of the
    /// last FAT cluster is written as zeros, and in the spare layout each page gets new ECC.
    /// </summary>
    private static void WriteFat(Stream stream, MemoryCardHeader header, uint[] fatEntries, bool useRawClusterSize)
    {
        int entryIndex = 0;
        int entriesPerCluster = header.EntriesPerCluster;
        foreach (var ifcCluster in header.IndirectFatClusters ?? Array.Empty<int>())
        {
            if (ifcCluster <= 0) break;
            var ifcData = ReadClusterRaw(stream, header, ifcCluster, useRawClusterSize);
            for (int i = 0; i < entriesPerCluster && entryIndex < fatEntries.Length; i++)
            {
                int fatCluster = BitConverter.ToInt32(ifcData, i * 4);
                if (fatCluster <= 0) continue;
                var fatData = new byte[useRawClusterSize
                    ? header.RawClusterSize
                    : header.ClusterSize];
                int count = Math.Min(entriesPerCluster, fatEntries.Length - entryIndex);
                for (int j = 0; j < count; j++)
                {
                    Array.Copy(BitConverter.GetBytes(fatEntries[entryIndex++]), 0, fatData, j * 4, 4);
                }

                WriteClusterRaw(stream, header, fatCluster, fatData, useRawClusterSize);
                if (entryIndex >= fatEntries.Length) break;
            }

            if (entryIndex >= fatEntries.Length) break;
        }
    }

    /// <summary>
    /// The chain is listed eagerly but its clusters are read lazily, so ReadDirectoryFromBuffers
    /// stops pulling clusters once entryCount entries' worth of bytes are buffered.
    /// </summary>
    private static List<Dirent> ReadDirectory(Stream stream, MemoryCardHeader header, uint[] fat, uint firstCluster,
        uint entryCount, bool useRawClusterSize)
    {
        var chain = EnumerateChain(fat, firstCluster).ToList();
        var clusters = chain.Select(c => ReadAllocCluster(stream, header, c, useRawClusterSize));
        return ReadDirectoryFromBuffers(clusters, entryCount);
    }

    /// <summary>
    /// Concatenates chain clusters until at least length bytes are buffered, then trims to length.
    /// Example: length 1500 with 1024-byte clusters reads two clusters (2048 bytes) and keeps 1500.
    /// A chain that is too short returns fewer bytes than length, without error.
    /// </summary>
    private static byte[] ReadFile(Stream stream, MemoryCardHeader header, uint[] fat, uint firstCluster, uint length,
        bool useRawClusterSize)
    {
        var chain = EnumerateChain(fat, firstCluster);
        using var ms = new MemoryStream();
        foreach (var clusterIndex in chain)
        {
            var data = ReadAllocCluster(stream, header, clusterIndex, useRawClusterSize);
            ms.Write(data, 0, data.Length);
            if (ms.Length >= length) break;
        }

        var result = ms.ToArray();
        if (result.Length > length)
        {
            Array.Resize(ref result, (int)length);
        }

        return result;
    }

    /// <summary>
    /// Yields cluster indices along a chain lazily. It stops at FatChainEnd, at an index past the
    /// FAT, or at a cluster seen before, so a looped FAT cannot hang callers. It also stops right
    /// after yielding a cluster whose entry lacks the in-use bit.
    /// </summary>
    private static IEnumerable<int> EnumerateChain(uint[] fat, uint start)
    {
        uint current = start;
        var seen = new HashSet<uint>();
        while (current != FatChainEnd && current < fat.Length && seen.Add(current))
        {
            yield return (int)current;
            uint entry = fat[current];
            if ((entry & FatAllocatedBit) == 0) break;
            current = entry & FatClusterMask;
        }
    }

    /// <summary>
    /// Performs the same walk as EnumerateChain but zeroes each visited entry; the next link is
    /// read before zeroing so the walk can continue.
    /// </summary>
    private static void FreeChain(uint[] fat, uint start)
    {
        uint current = start;
        var seen = new HashSet<uint>();
        while (current != FatChainEnd && current < fat.Length && seen.Add(current))
        {
            uint entry = fat[current];
            fat[current] = 0;
            if ((entry & FatAllocatedBit) == 0) break;
            current = entry & FatClusterMask;
        }
    }

    /// <summary>
    /// Entry layout: mode at byte 0, length at 4, creation time at 8, first cluster at 16,
    /// modification time at 24, and a zero-terminated ASCII name in bytes 64 to 511. A name with no
    /// zero byte uses all 448 bytes.
    /// </summary>
    private static Dirent ParseDirent(byte[] buffer)
    {
        ushort mode = BitConverter.ToUInt16(buffer, 0);
        uint length = BitConverter.ToUInt32(buffer, 4);
        uint firstCluster = BitConverter.ToUInt32(buffer, 16);
        DateTime? created = ParseTod(buffer, 8);
        DateTime? modified = ParseTod(buffer, 24);
        byte[] nameBytes = new byte[448];
        Array.Copy(buffer, 64, nameBytes, 0, nameBytes.Length);
        int zero = Array.IndexOf(nameBytes, (byte)0);
        if (zero < 0) zero = nameBytes.Length;
        string name = Encoding.ASCII.GetString(nameBytes, 0, zero);
        return new Dirent
        {
            Mode = mode,
            Length = length,
            FirstCluster = firstCluster,
            Name = name,
            CreatedUtc = created,
            ModifiedUtc = modified
        };
    }

    /// <summary>
    /// Turns a directory's entry index into a byte offset in the file. It follows the chain one
    /// cluster per ClusterSize/512 entries, then places the entry within that cluster. In the spare
    /// layout each page holds PageSize/512 entries and pages sit RawPageSize apart. Example: with
    /// 512-byte pages, 2 per cluster and 528-byte raw pages, entry 3 skips one cluster and lands on
    /// page 1 of the next, at cluster start + 528.
    /// </summary>
    private static long GetDirentOffset(MemoryCardHeader header, uint[] fat, int startClusterIndex, int entryIndex,
        bool useRawClusterSize)
    {
        int entriesPerUnit = header.ClusterSize / DirentLength;
        // The fallback to 1 keeps the division below from dividing by zero when a cluster is
        // smaller than one entry.
        if (entriesPerUnit == 0)
        {
            entriesPerUnit = 1;
        }

        int unitsToSkip = entryIndex / entriesPerUnit;
        int indexInUnit = entryIndex % entriesPerUnit;
        int clusterIndex = startClusterIndex;
        for (int i = 0; i < unitsToSkip; i++)
        {
            if (clusterIndex < 0 || clusterIndex >= fat.Length)
                throw new InvalidOperationException("Directory entry index out of bounds (end of chain).");
            // Each step masks off the in-use bit to reach the next cluster. A chain end masks to a
            // value past the FAT, so any further step throws instead of producing an offset.
            clusterIndex = (int)(fat[clusterIndex] & FatClusterMask);
        }

        long baseOffset = GetAllocatableOffset(header, clusterIndex, useRawClusterSize);
        if (!useRawClusterSize)
        {
            return baseOffset + indexInUnit * DirentLength;
        }

        int entriesPerPageDirent = header.PageSize / DirentLength;
        // The fallback to 1 keeps the divisions below from dividing by zero when a page is smaller
        // than one entry.
        if (entriesPerPageDirent == 0)
        {
            entriesPerPageDirent = 1;
        }

        int pageOffsetInCluster = indexInUnit / entriesPerPageDirent;
        int entryOffsetInPage = indexInUnit % entriesPerPageDirent;
        long pageDataOffset = pageOffsetInCluster * (long)header.RawPageSize;
        long entryInPageOffset = entryOffsetInPage * DirentLength;
        return baseOffset + pageDataOffset + entryInPageOffset;
    }

    /// <summary>
    /// Serialises one entry in the same layout ParseDirent reads. Without spare bytes, the 512
    /// bytes go straight to offset. With spare bytes, the whole raw page is read, the entry patched
    /// in, the page's spare recomputed and the page written back, so the ECC always matches the
    /// page data.
    /// </summary>
    private static void WriteDirent(Stream stream, MemoryCardHeader header, long offset, Dirent entry,
        bool useRawClusterSize)
    {
        byte[] buffer = new byte[DirentLength];
        Array.Copy(BitConverter.GetBytes(entry.Mode), 0, buffer, 0, 2);
        Array.Copy(BitConverter.GetBytes(entry.Length), 0, buffer, 4, 4);
        Array.Copy(BitConverter.GetBytes(entry.FirstCluster), 0, buffer, 16, 4);
        WriteTod(buffer, 8, entry.CreatedUtc);
        WriteTod(buffer, 24, entry.ModifiedUtc);
        var nameBytes = Encoding.ASCII.GetBytes(entry.Name ?? string.Empty);
        Array.Copy(nameBytes, 0, buffer, 64, Math.Min(nameBytes.Length, 448));

        if (!useRawClusterSize)
        {
            stream.Position = offset;
            stream.Write(buffer, 0, buffer.Length);
            return;
        }

        long pageStart = offset / header.RawPageSize * header.RawPageSize;
        int offsetInPage = (int)(offset % header.RawPageSize);
        var pageData = new byte[header.RawPageSize];
        stream.Position = pageStart;
        stream.Read(pageData, 0, pageData.Length);
        // An entry must lie wholly within the page's data area, because each page's spare bytes
        // follow its data inside the raw page.
        if (offsetInPage + DirentLength > header.PageSize)
        {
            throw new InvalidOperationException("Directory entry crosses page boundary or enters spare area.");
        }

        Array.Copy(buffer, 0, pageData, offsetInPage, buffer.Length);
        var spare = ComputePageSpare(pageData, 0, header.PageSize, header.SpareSize, header.RawPageSize);
        Array.Copy(spare, 0, pageData, header.PageSize, spare.Length);
        stream.Position = pageStart;
        stream.Write(pageData);
    }

    /// <summary>
    /// Allocatable cluster numbers are shifted by AllocatableClusterOffset, whereas ReadClusterRaw
    /// takes absolute numbers.
    /// </summary>
    private static byte[] ReadAllocCluster(Stream stream, MemoryCardHeader header, int allocClusterIndex,
        bool useRawClusterSize)
    {
        long offset = GetAllocatableOffset(header, allocClusterIndex, useRawClusterSize);
        return ReadClusterData(stream, header, offset, useRawClusterSize);
    }

    private static byte[] ReadClusterRaw(Stream stream, MemoryCardHeader header, int clusterIndex,
        bool useRawClusterSize = false)
    {
        int clusterLen = useRawClusterSize ? header.RawClusterSize : header.ClusterSize;
        long offset = (long)clusterIndex * clusterLen;
        return ReadClusterData(stream, header, offset, useRawClusterSize);
    }

    /// <summary>
    /// Always returns ClusterSize bytes of pure data. In the spare layout the raw cluster is read
    /// and each page's data copied out without its spare bytes. Example: pages at raw offsets 0 and
    /// 528 end up at 0 and 512. A read past the end of the file leaves zeros.
    /// </summary>
    private static byte[] ReadClusterData(Stream stream, MemoryCardHeader header, long offset, bool useRawClusterSize)
    {
        var data = new byte[header.ClusterSize];

        if (!useRawClusterSize)
        {
            stream.Position = offset;
            stream.Read(data, 0, data.Length);
            return data;
        }

        var raw = new byte[header.RawClusterSize];
        stream.Position = offset;
        stream.Read(raw, 0, raw.Length);
        int pageSize = header.PageSize;
        int rawPageSize = header.RawPageSize;
        for (int page = 0; page < header.PagesPerCluster; page++)
        {
            Array.Copy(raw, page * rawPageSize, data, page * pageSize, pageSize);
        }

        return data;
    }

    /// <summary>
    /// Entries are cut from the concatenated cluster data in 512-byte steps; the list is shorter
    /// than entryCount when the data runs out.
    /// </summary>
    private static List<Dirent> ReadDirectoryFromBuffers(IEnumerable<byte[]> clusters, uint entryCount)
    {
        var results = new List<Dirent>();
        long totalBytes = entryCount * (long)DirentLength;
        using var memory = new MemoryStream();
        foreach (var cluster in clusters)
        {
            memory.Write(cluster, 0, cluster.Length);
            if (memory.Length >= totalBytes) break;
        }

        memory.Position = 0;
        for (int i = 0; i < entryCount && memory.Position + DirentLength <= memory.Length; i++)
        {
            var entryData = new byte[DirentLength];
            memory.Read(entryData, 0, entryData.Length);
            results.Add(ParseDirent(entryData));
        }

        return results;
    }

    private static List<Dirent> ReadDirectoryFromBuffer(byte[] buffer, uint entryCount)
    {
        return ReadDirectoryFromBuffers(new[] { buffer }, entryCount);
    }

    /// <summary>
    /// Splits data into ClusterSize pieces, allocating, writing and linking one cluster at a time.
    /// The last cluster gets FatChainEnd and a partial cluster is zero-padded. Example: 2500 bytes
    /// with 1024-byte clusters use 3 clusters, the last holding 452 bytes. When space runs out it
    /// returns null, and the clusters allocated so far stay marked in the in-memory FAT.
    /// Zero-length data allocates nothing and returns an empty list.
    /// </summary>
    private static List<int>? WriteFileData(Stream stream, MemoryCardHeader header, uint[] fat, byte[] data, bool useRaw)
    {
        var clusters = new List<int>();
        int clusterSize = header.ClusterSize;
        int clustersNeeded = (int)Math.Ceiling(data.Length / (double)clusterSize);
        int offset = 0;
        int prev = -1;
        for (int i = 0; i < clustersNeeded; i++)
        {
            int cluster = AllocateCluster(fat);
            if (cluster < 0)
            {
                return null;
            }

            clusters.Add(cluster);
            int copyLen = Math.Min(clusterSize, data.Length - offset);
            byte[] buffer = new byte[clusterSize];
            Array.Copy(data, offset, buffer, 0, copyLen);
            WriteAllocCluster(stream, header, cluster, buffer, useRaw);
            offset += copyLen;
            if (prev >= 0)
            {
                fat[prev] = (uint)cluster | FatAllocatedBit;
            }

            prev = cluster;
        }

        if (prev >= 0)
        {
            fat[prev] = FatChainEnd;
        }

        return clusters;
    }

    /// <summary>
    /// Converts an allocatable cluster number to the absolute number WriteClusterRaw expects.
    /// </summary>
    private static void WriteAllocCluster(Stream stream, MemoryCardHeader header, int allocClusterIndex, byte[] data,
        bool useRaw)
    {
        int cluster = header.AllocatableClusterOffset + allocClusterIndex;
        WriteClusterRaw(stream, header, cluster, data, useRaw);
    }

    /// <summary>
    /// Serialises entries the same way WriteDirent does and writes them across a chain starting at
    /// firstCluster, which the caller must already have allocated; further clusters come from
    /// AllocateCluster. Example: 5 entries are 2560 bytes, which need 3 clusters of 1024 bytes with
    /// the last one half-filled. Running out of space throws IOException.
    /// </summary>
    private static void WriteDirectory(Stream stream, MemoryCardHeader header, uint[] fat, int firstCluster,
        IList<Dirent> entries, bool useRaw)
    {
        var raw = new byte[entries.Count * DirentLength];
        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            var buffer = new byte[DirentLength];
            Array.Copy(BitConverter.GetBytes(e.Mode), 0, buffer, 0, 2);
            Array.Copy(BitConverter.GetBytes(e.Length), 0, buffer, 4, 4);
            Array.Copy(BitConverter.GetBytes(e.FirstCluster), 0, buffer, 16, 4);
            WriteTod(buffer, 8, e.CreatedUtc);
            WriteTod(buffer, 24, e.ModifiedUtc);
            var nameBytes = Encoding.ASCII.GetBytes(e.Name ?? string.Empty);
            Array.Copy(nameBytes, 0, buffer, 64, Math.Min(nameBytes.Length, 448));
            Array.Copy(buffer, 0, raw, i * DirentLength, DirentLength);
        }

        int clusterSize = header.ClusterSize;
        int offset = 0;
        int currentCluster = firstCluster;
        int prev = -1;
        while (offset < raw.Length)
        {
            // currentCluster is reset to -1 after every cluster, so each cluster after the first
            // is newly allocated rather than taken from an existing chain.
            if (currentCluster == -1)
            {
                currentCluster = AllocateCluster(fat);
                if (currentCluster < 0)
                {
                    throw new IOException("No free space to expand directory.");
                }
            }

            if (prev != -1)
            {
                fat[prev] = (uint)currentCluster | FatAllocatedBit;
            }

            int copyLen = Math.Min(clusterSize, raw.Length - offset);
            var buffer = new byte[clusterSize];
            Array.Copy(raw, offset, buffer, 0, copyLen);
            WriteAllocCluster(stream, header, currentCluster, buffer, useRaw);
            offset += copyLen;
            prev = currentCluster;
            currentCluster = -1;
        }

        if (prev != -1)
        {
            fat[prev] = FatChainEnd;
        }
    }

    /// <summary>
    /// A first-fit search from index 0. The chosen entry is set to FatChainEnd at once, which marks
    /// it in use so the next call moves on. Returns -1 when every entry has the in-use bit set.
    /// </summary>
    private static int AllocateCluster(uint[] fat)
    {
        for (int i = 0; i < fat.Length; i++)
        {
            if ((fat[i] & FatAllocatedBit) == 0)
            {
                fat[i] = FatChainEnd;
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Writes a cluster at an absolute cluster number. In the spare layout each page's data is
    /// placed at RawPageSize intervals and followed by spare bytes computed from that page alone.
    /// </summary>
    private static void WriteClusterRaw(Stream stream, MemoryCardHeader header, int clusterIndex, byte[] data,
        bool useRawClusterSize = false)
    {
        int clusterLen = useRawClusterSize ? header.RawClusterSize : header.ClusterSize;
        long offset = (long)clusterIndex * clusterLen;
        stream.Position = offset;

        if (!useRawClusterSize)
        {
            stream.Write(data, 0, data.Length);
            return;
        }

        var raw = new byte[header.RawClusterSize];
        int pageSize = header.PageSize;
        int rawPageSize = header.RawPageSize;
        for (int page = 0; page < header.PagesPerCluster; page++)
        {
            Array.Copy(data, page * pageSize, raw, page * rawPageSize, pageSize);
            var spare = ComputePageSpare(data, page * pageSize, pageSize, header.SpareSize, rawPageSize);
            Array.Copy(spare, 0, raw, page * rawPageSize + pageSize, spare.Length);
        }

        stream.Write(raw, 0, raw.Length);
    }

    /// <summary>
    /// The absolute cluster is AllocatableClusterOffset + index, multiplied by the raw or plain
    /// cluster size of the chosen layout. Example: offset 41, index 0 and raw size 1056 give byte
    /// 43296.
    /// </summary>
    private static long GetAllocatableOffset(MemoryCardHeader header, int allocClusterIndex, bool useRawClusterSize)
    {
        int clusterIndex = header.AllocatableClusterOffset + allocClusterIndex;
        int clusterLen = useRawClusterSize ? header.RawClusterSize : header.ClusterSize;
        return (long)clusterIndex * clusterLen;
    }

    /// <summary>
    /// The root's first entry stores the root's entry count in its Length. A count of 0 becomes 1,
    /// and any count below 2 or above 4096 is replaced by the number of entries in one cluster.
    /// Example: 0 becomes 1, which is then replaced by 1024/512 = 2.
    /// </summary>
    private static uint GetRootEntryCount(Stream stream, MemoryCardHeader header, bool useRawClusterSize)
    {
        var rootEntryBytes = ReadAllocCluster(stream, header, header.RootDirCluster, useRawClusterSize).Take(DirentLength)
            .ToArray();
        var rootDirInfo = ParseDirent(rootEntryBytes);
        uint entryCount = rootDirInfo.Length == 0 ? 1u : rootDirInfo.Length;
        if (entryCount < 2 || entryCount > 4096)
        {
            entryCount = (uint)(header.ClusterSize / DirentLength);
        }

        return entryCount;
    }

    /// <summary>
    /// Copies a card image byte for byte, overwriting destinationPath.
    /// </summary>
    public static bool CopyFullCard(string sourceCardPath, string destinationPath, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(sourceCardPath) || !File.Exists(sourceCardPath))
        {
            error = "Memory card not found.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            error = "Destination path is required.";
            return false;
        }

        try
        {
            File.Copy(sourceCardPath, destinationPath, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Copies a folder card recursively, files before subfolders, overwriting files that already
    /// exist.
    /// </summary>
    public static bool CopyFolderCard(string sourceCardPath, string destinationPath, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(sourceCardPath) || !Directory.Exists(sourceCardPath))
        {
            error = "Memory card folder not found.";
            return false;
        }

        try
        {
            CopyDirectory(sourceCardPath, destinationPath);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static void CopyDirectory(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            string dest = Path.Combine(destDir, Path.GetFileName(file));
            File.Copy(file, dest, overwrite: true);
        }

        foreach (var subdir in Directory.GetDirectories(sourceDir))
        {
            string dest = Path.Combine(destDir, Path.GetFileName(subdir));
            CopyDirectory(subdir, dest);
        }
    }
    /// <summary>
    /// Returns null when the data lacks the "PS2D" start, is shorter than 0xC0 + 68 bytes, or fails
    /// to decode.
    /// </summary>
    private static string? TryParseIconTitle(byte[] data)
    {
        // icon.sys starts with "PS2D"; the title's line-break byte offset is at 0x06,
        // the title text is read as 68 bytes starting at 0xC0.
        if (data == null || data.Length < 8 || data[0] != 'P' || data[1] != 'S' || data[2] != '2' || data[3] != 'D')
        {
            return null;
        }

        // Ensure we have enough data for the header
        if (data.Length < 0x0C) return null;

        // splitIndex is a byte offset within the title. When it falls inside the trimmed title,
        // the two halves are decoded separately and joined with a space. Example: 30 title bytes
        // with splitIndex 16 decode bytes 0 to 15 and 16 to 29.
        ushort splitIndex = BitConverter.ToUInt16(data, 0x06);

        byte[] titleBytes = new byte[68];
        if (data.Length < 0xC0 + titleBytes.Length) return null;
        Array.Copy(data, 0xC0, titleBytes, 0, titleBytes.Length);

        // The title ends at the first zero byte, or after all 68 bytes if there is none.
        int zero = Array.IndexOf(titleBytes, (byte)0);
        if (zero < 0) zero = titleBytes.Length;

        byte[] rawTitle = titleBytes.Take(zero).ToArray();

        try
        {
            string text = ShiftJis.GetString(rawTitle);

            if (splitIndex > 0 && splitIndex < rawTitle.Length)
            {
                string line1 = ShiftJis.GetString(rawTitle, 0, splitIndex);
                string line2 = ShiftJis.GetString(rawTitle, splitIndex, rawTitle.Length - splitIndex);
                text = (line1 + " " + line2).Trim();
            }

            return text.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Fills the 8-byte time field that ParseTod reads: byte 0 zero, then second, minute, hour, day
    /// and month, then a two-byte year. The value is shifted forward 9 hours here and back 9 hours
    /// in ParseTod, so a time written and read again comes back unchanged. A null value leaves the
    /// field as it was.
    /// </summary>
    private static void WriteTod(byte[] buffer, int offset, DateTime? value)
    {
        if (value == null)
        {
            return;
        }

        var adjusted = value.Value.AddHours(9);
        buffer[offset + 0] = 0;
        buffer[offset + 1] = (byte)adjusted.Second;
        buffer[offset + 2] = (byte)adjusted.Minute;
        buffer[offset + 3] = (byte)adjusted.Hour;
        buffer[offset + 4] = (byte)adjusted.Day;
        buffer[offset + 5] = (byte)adjusted.Month;
        Array.Copy(BitConverter.GetBytes((ushort)adjusted.Year), 0, buffer, offset + 6, 2);
    }

    /// <summary>
    /// Bad fields give null instead of an exception. Years outside 1970 to 9999, months above 12
    /// and days above 31 return early, and a month or day of 0 becomes 1. Any other impossible
    /// combination, such as an hour of 25 or 30 February, throws in the DateTime constructor and is
    /// caught.
    /// </summary>
    private static DateTime? ParseTod(byte[] buffer, int offset)
    {
        try
        {
            byte sec = buffer[offset + 1];
            byte min = buffer[offset + 2];
            byte hour = buffer[offset + 3];
            byte day = buffer[offset + 4];
            byte month = buffer[offset + 5];
            ushort year = BitConverter.ToUInt16(buffer, offset + 6);

            if (year < 1970 || year > 9999) return null;
            if (month == 0) month = 1;
            else if (month > 12) return null;

            if (day == 0) day = 1;
            else if (day > 31) return null;

            var raw = new DateTime(year, month, day, hour, min, sec, DateTimeKind.Utc);
            return raw.AddHours(-9);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts only non-blank text made entirely of printable ASCII (0x20 to 0x7E) with no '?'.
    /// </summary>
    private static bool IsValidName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        foreach (char c in value)
        {
            if (c < 0x20 || c > 0x7E || c == '?')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// parityTable[v] is 1 when v has an odd number of set bits. columnParityMasks[v] packs, in
    /// bits 0 to 6, the parity of v under each mask in columns; the 0x00 mask always gives 0, so
    /// bit 3 of every mask byte is 0. Example: v = 0x01 has odd parity only under 0x55, 0x33 and
    /// 0x0F, giving mask 0x07.
    /// </summary>
    private static (byte[] ParityTable, byte[] ColumnParityMasks) BuildEccTables()
    {
        var parityTable = new byte[256];
        var columnParityMasks = new byte[256];

        for (int value = 0; value < 256; value++)
        {
            parityTable[value] = (byte)(PopCount((byte)value) & 1);
        }

        int[] columns = { 0x55, 0x33, 0x0F, 0x00, 0xAA, 0xCC, 0xF0 };
        for (int value = 0; value < 256; value++)
        {
            int mask = 0;
            for (int bit = 0; bit < columns.Length; bit++)
            {
                mask |= parityTable[value & columns[bit]] << bit;
            }

            columnParityMasks[value] = (byte)mask;
        }

        return (parityTable, columnParityMasks);
    }

    /// <summary>
    /// Counts set bits by summing bit pairs, then nibbles, then both nibbles. Example: 0xFF becomes
    /// 0xAA, then 0x44, then 8.
    /// </summary>
    private static int PopCount(byte b)
    {
        int value = b;
        value -= (value >> 1) & 0x55;
       value = (value & 0x33) + ((value >> 2) & 0x33);
        return (value + (value >> 4)) & 0x0F;
    }

    /// <summary>
    /// Builds the spare bytes for one page: every byte starts as 0xFF, then three ECC bytes are
    /// added per 128-byte block while they fit. Example: a 512-byte page with 16 spare bytes has 4
    /// blocks, giving 12 ECC bytes while the last 4 stay 0xFF.
    /// </summary>
    private static byte[] ComputePageSpare(byte[] data, int offset, int pageSize, int spareSize, int rawPageSize)
    {
        if (spareSize <= 0)
        {
            return Array.Empty<byte>();
        }

        byte[] spare = Enumerable.Repeat((byte)0xFF, spareSize).ToArray();
        int eccBlocks = pageSize / 128;
        for (int eccBlockIndex = 0, index = 0;
             eccBlockIndex < eccBlocks && index + 2 < spare.Length;
             eccBlockIndex++)
        {
            var ecc = ComputeEcc128(data, offset + eccBlockIndex * 128);
            spare[index++] = ecc[0];
            spare[index++] = ecc[1];
            spare[index++] = ecc[2];
        }

        return spare;
    }

    /// <summary>
    /// Computes three ECC bytes over 128 bytes. The first is 0x77 XORed with each byte's column
    /// mask. The other two come from the positions of bytes with odd parity: one XORs the
    /// complemented index and the other the index itself. Example: a block of all zero bytes
    /// returns 0x77, 0x7F, 0x7F.
    /// </summary>
    private static byte[] ComputeEcc128(byte[] data, int offset)
    {
        int columnParity = 0x77;
        int lineParity = 0x7F;
        int lineParity2 = 0x7F;
        for (int i = 0; i < 128; i++)
        {
            byte value = data[offset + i];
            columnParity ^= ColumnParityMasks[value];
            if (ParityTable[value] != 0)
            {
                // Only the low 7 bits of ~i matter because the result is masked with 0x7F on
                // return; indices below 128 also keep lineParity2 within 7 bits.
                lineParity ^= ~i;
                lineParity2 ^= i;
            }
        }

        return new[] { (byte)columnParity, (byte)(lineParity & 0x7F), (byte)lineParity2 };
    }

    #endregion

    /// <summary>
    /// Holds the geometry parsed by TryReadHeader plus derived values: ClusterSize and
    /// EntriesPerCluster from the page sizes, and RawPageSize, RawClusterSize and SpareSize from
    /// the file length. In the plain layout RawPageSize equals PageSize and SpareSize is 0.
    /// </summary>
    private sealed class MemoryCardHeader
    {
        public int PageSize { get; init; }
        public int PagesPerCluster { get; init; }
        public int PagesPerEraseBlock { get; init; }
        public int ClustersPerCard { get; init; }
        public int AllocatableClusterOffset { get; init; }
        public int AllocatableClusterEnd { get; init; }
        public int EntriesPerCluster { get; init; }
        public int ClusterSize { get; init; }
        public int SpareSize { get; init; }
        public int RawPageSize { get; init; }
        public int RawClusterSize { get; init; }
        public int[] IndirectFatClusters { get; init; } = null!;
        public int RootDirCluster { get; init; }
        public int RootDirFatCluster { get; init; }
        public int GoodBlock1 { get; init; }
        public int GoodBlock2 { get; init; }
    }

    /// <summary>
    /// One directory entry, either parsed from the card or about to be written to it. Mode bit
    /// 0x8000 marks it as existing, and every other flag depends on that bit; 0x0020 marks a
    /// directory and 0x0010 a file. For directories Length is an entry count, for files a byte
    /// count.
    /// </summary>
    private sealed class Dirent
    {
        public ushort Mode { get; init; }
        public uint Length { get; init; }
        public uint FirstCluster { get; init; }
        public string Name { get; init; } = string.Empty;
        public bool Exists => (Mode & 0x8000) == 0x8000;
        public bool IsDirectory => Exists && (Mode & 0x0020) == 0x0020;
        public bool IsFile => Exists && (Mode & 0x0010) == 0x0010;
        /// <summary>
        /// Requires the directory bit with the file bit clear.
        /// </summary>
        public bool IsDirectoryOnly => Exists && (Mode & 0x0030) == 0x0020;
        public DateTime? CreatedUtc { get; init; }
        public DateTime? ModifiedUtc { get; init; }
    }
}
