/*
 * Pulls an eight-byte title ID from a WAD file as uppercase hex, returning null for a blank or
 * missing path, a too-short file or any exception. Big-endian header sizes, rounded up to 64-byte
 * boundaries, locate the ID.
 */
namespace Unbroken.ValtaLor.Windows.Dolphin;

public static class WadReader
{
    public static string? GetTitleIdFromWad(string wadFilePath)
    {
        if (string.IsNullOrWhiteSpace(wadFilePath) || !File.Exists(wadFilePath))
        {
            return null;
        }

        try
        {
            using var fs = new FileStream(wadFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var br = new BinaryReader(fs);

            fs.Seek(8, SeekOrigin.Begin);
            int certificateChainSize = ReadBigEndianInt32(br);
            int dataSize = ReadBigEndianInt32(br);

            // Offset past the 64-byte start, certificate chain and data, each padded to 64 bytes:
            // chain 2560 and data 520 give 3200, plus 476 is 3676.
            long titleBlockOffset = AlignTo64(AlignTo64(64 + certificateChainSize) + dataSize) + 476;
            if (fs.Length < titleBlockOffset + 8)
            {
                return null;
            }

            fs.Seek(titleBlockOffset, SeekOrigin.Begin);
            var titleIdBytes = br.ReadBytes(8);
            return BitConverter.ToString(titleIdBytes).Replace("-", string.Empty);
        }
        catch
        {
            return null;
        }
    }

    private static int ReadBigEndianInt32(BinaryReader br)
    {
        var bytes = br.ReadBytes(4);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes);
        }

        return BitConverter.ToInt32(bytes, 0);
    }

    private static long AlignTo64(long value)
    {
        if (value % 64 == 0)
        {
            return value;
        }

        // Rounds up to the next multiple of 64, so 3144 becomes 3200.
        return value + (64 - value % 64);
    }
}
