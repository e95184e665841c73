/*
 * Tests Hasher.HashFile and CdReader against small files built in a temporary folder. Each hash is
 * compared with an MD5 that the test works out from the bytes it wrote. HashFile takes a console
 * ID string and a path and returns whether it hashed. Its out value holds either the lowercase hex
 * hash or an error message. The cases cover a cartridge header that is dropped, zip entries, text
 * with CRLF line ends, a name-only hash, bad IDs and missing files, a hand-built ISO 9660 image,
 * and cue sheets read through CdReader.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Unbroken.ValtaLor.Integrations.RetroAchievements;

namespace ValtaLor.Tests.Core;

[Collection("Core")]
public sealed class HasherTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temporary folder.
    /// Dispose deletes that folder and everything in it.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("valtalor-hash-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Lowercase hex, the form that HashFile's outputs are compared with.
    /// </summary>
    private static string Md5(byte[] bytes) => Convert.ToHexStringLower(MD5.HashData(bytes));

    [Fact]
    public void CartridgeHashesDropTheNesHeaderAndReadTheFirstZipEntry()
    {
        // The 4096 bytes are i*7 cut to a byte, so the body repeats every 256 bytes and is not all
        // zeros.
        var body = Enumerable.Range(0, 4096).Select(i => (byte)(i * 7)).ToArray();
        var nes = Path.Combine(folder, "game.nes");
        // The file starts with a 16-byte header: the bytes N, E, S and 0x1A, then 12 zeros. The
        // expected hash covers the body alone, so those 16 bytes must be skipped.
        File.WriteAllBytes(nes, new byte[] { (byte)'N', (byte)'E', (byte)'S', 0x1A }.Concat(new byte[12]).Concat(body).ToArray());

        Assert.True(Hasher.HashFile("7", nes, out var nesHash));
        Assert.Equal(Md5(body), nesHash);

        var zip = Path.Combine(folder, "game.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var entry = archive.CreateEntry("game.gb").Open())
        {
            entry.Write(body);
        }

        // The hash is of the entry's content, the same body, not of the archive file.
        Assert.True(Hasher.HashFile("4", zip, out var zipHash));
        Assert.Equal(Md5(body), zipHash);

        // An entry larger than one decompressed chunk is read whole.
        var large = new byte[1 << 20];
        // Seed 7 makes the 1 MiB of data the same on every run.
        new Random(7).NextBytes(large);
        var largeZip = Path.Combine(folder, "large.zip");
        using (var archive = ZipFile.Open(largeZip, ZipArchiveMode.Create))
        using (var entry = archive.CreateEntry("large.gb").Open())
        {
            entry.Write(large);
        }

        Assert.True(Hasher.HashFile("4", largeZip, out var largeHash));
        Assert.Equal(Md5(large), largeHash);

        // Arduboy text hashes with CRLF as LF and each byte as it is.
        var arduboy = Path.Combine(folder, "game.hex");
        File.WriteAllBytes(arduboy, [(byte)':', 0x0D, 0x0A, 0xE9]);
        Assert.True(Hasher.HashFile("71", arduboy, out var textHash));
        // Four bytes go in and three are hashed: the 0x0D of the CRLF pair is dropped.
        Assert.Equal(Md5([(byte)':', 0x0A, 0xE9]), textHash);

        // Arcade games hash their name.
        Assert.True(Hasher.HashFile("27", Path.Combine(folder, "game.nes"), out var arcadeHash));
        // Only the file name, without folder or extension, is hashed, so game.nes gives the MD5 of
        // the four bytes of game.
        Assert.Equal(Md5(Encoding.UTF8.GetBytes("game")), arcadeHash);
    }

    [Fact]
    public void BadInputIsReportedNotThrown()
    {
        // a.nes does not exist, yet the message is about the ID, so a non-numeric ID is rejected
        // before the file is looked at.
        Assert.False(Hasher.HashFile("x", Path.Combine(folder, "a.nes"), out var output));
        Assert.Equal("Console ID invalid!", output);
        Assert.False(Hasher.HashFile("7", Path.Combine(folder, "missing.nes"), out output));
        Assert.Equal("File doesn't exist!", output);

        var file = Path.Combine(folder, "a.bin");
        File.WriteAllBytes(file, new byte[10]);
        // A numeric ID with no handler gives a different message from the non-numeric one above.
        Assert.False(Hasher.HashFile("200", file, out output));
        Assert.Equal("Invalid Console ID!", output);
        // A disc image with no file system: the PlayStation handler can't find its executable.
        Assert.False(Hasher.HashFile("12", file, out _));
    }

    /// <summary>
    /// A PlayStation disc as a 2048-byte-sector ISO 9660 image: SYSTEM.CNF names the executable,
    /// whose PS-X EXE header gives its size.
    /// </summary>
    [Fact]
    public void PlayStationDiscHashesTheBootPathAndExecutableFoundThroughCdReader()
    {
        const int sector = 2048;
        var image = new byte[24 * sector];
        // The primary volume descriptor sits at sector 16: type 1, the CD001 identifier, and a
        // block size of 2048 at offset 128. The root directory record starts at offset 156; its
        // extent sector, 18, is at 158 and its length, one sector, is at 166.
        var pvd = image.AsSpan(16 * sector);
        pvd[0] = 1;
        Encoding.ASCII.GetBytes("CD001").CopyTo(pvd[1..]);
        BitConverter.GetBytes((ushort)sector).CopyTo(pvd[128..]);
        BitConverter.GetBytes(18).CopyTo(pvd[158..]);
        BitConverter.GetBytes(sector).CopyTo(pvd[166..]);

        var offset = 18 * sector;
        // Appends one directory record at offset. Its length is 33 plus the name length, rounded
        // up to even, so both the 12-character SYSTEM.CNF;1 and the 13-character SLUS_000.01;1
        // give 46. The extent sector is at offset 2, the size at 10, the name length at 32 and the
        // name at 33.
        void Record(string name, int lba, int size)
        {
            var record = image.AsSpan(offset);
            record[0] = (byte)(34 + name.Length - (name.Length % 2 == 0 ? 0 : 1));
            BitConverter.GetBytes(lba).CopyTo(record[2..]);
            BitConverter.GetBytes(size).CopyTo(record[10..]);
            record[32] = (byte)name.Length;
            Encoding.ASCII.GetBytes(name).CopyTo(record[33..]);
            offset += record[0];
        }

        // SYSTEM.CNF goes in sector 19, and its BOOT line names the executable with a ;1 suffix.
        var config = Encoding.ASCII.GetBytes("BOOT = cdrom:\\SLUS_000.01;1\r\nTCB = 4\r\n");
        Record("SYSTEM.CNF;1", 19, config.Length);
        Record("SLUS_000.01;1", 20, 2 * sector);
        config.CopyTo(image, 19 * sector);
        var executable = image.AsSpan(20 * sector, 2 * sector);
        // The executable spans sectors 20 and 21. It holds the PS-X EXE marker, a size of 2048 at
        // offset 28, and one non-zero byte so the content is not all zeros.
        Encoding.ASCII.GetBytes("PS-X EXE").CopyTo(executable);
        BitConverter.GetBytes(sector).CopyTo(executable[28..]);
        executable[100] = 42;

        var iso = Path.Combine(folder, "game.iso");
        File.WriteAllBytes(iso, image);

        var track = CdReader.OpenTrack(iso, 1);
        Assert.Equal(2048u, track.SectorSize);
        // Returns the executable's starting sector, 20, and gives its name without the ;1 suffix.
        Assert.Equal(20, track.FindPlaystationExecutable("BOOT", "cdrom:", out var name, out _));
        Assert.Equal("SLUS_000.01", name);
        // A plain ISO has only one track, so track 2 gives null, while FirstDataCdTrack still
        // finds the 2048-byte data track.
        Assert.Null(CdReader.OpenTrack(iso, 2));
        Assert.Equal(2048u, CdReader.OpenTrack(iso, CdReader.FirstDataCdTrack).SectorSize);

        Assert.True(Hasher.HashFile("12", iso, out var hash));
        // The expected hash is the MD5 of the name's bytes followed by all 4096 bytes of sectors
        // 20 and 21.
        Assert.Equal(Md5(Encoding.UTF8.GetBytes("SLUS_000.01").Concat(executable.ToArray()).ToArray()), hash);
    }

    /// <summary>
    /// A cue sheet with LF line ends: a FILE line right after an INDEX line still starts the next
    /// track's file, and a third track in one bin starts after both tracks before it.
    /// </summary>
    [Fact]
    public void CueSheetsGiveEachTrackItsFileAndOffset()
    {
        // Rooted bin paths: a relative one would make the reader change the process's directory.
        var (data, audio) = (Path.Combine(folder, "data.bin"), Path.Combine(folder, "audio.bin"));
        File.WriteAllText(data, "data");
        File.WriteAllText(audio, "audio");
        var files = Path.Combine(folder, "files.cue");
        File.WriteAllText(files, $"FILE \"{data}\" BINARY\n  TRACK 01 MODE1/2352\n    INDEX 01 00:00:00\nFILE \"{audio}\" BINARY\n  TRACK 02 AUDIO\n    INDEX 01 00:00:00\n");
        var oneBin = Path.Combine(folder, "onebin.cue");
        File.WriteAllText(oneBin, $"FILE \"{data}\" BINARY\n  TRACK 01 MODE1/2352\n    INDEX 01 00:00:00\n  TRACK 02 AUDIO\n    INDEX 01 00:01:00\n  TRACK 03 AUDIO\n    INDEX 01 00:02:00\n");

        // In files.cue the second FILE line follows track 1's INDEX line, and track 2 must take
        // audio.bin.
        Assert.Equal(audio, CdReader.OpenTrack(files, 2).FileName);
        // In onebin.cue, track 3's INDEX 01 is at 00:02:00. That is two seconds of 75 sectors
        // each, so track 3 starts 150 sectors of 2352 bytes into data.bin.
        Assert.Equal(150 * 2352, CdReader.OpenTrack(oneBin, 3).FileTrackOffset);
    }
}
