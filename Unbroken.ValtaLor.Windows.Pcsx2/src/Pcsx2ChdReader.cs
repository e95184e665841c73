/*
 * Gives random-access reads over the decompressed contents of a version-5 CHD image file.
 * TryCreate checks the 124-byte header and builds an instance, and the constructor expands the
 * hunk map into fixed-size entries before any read. Read splits a byte range into hunks, and
 * GetHunk serves each from a small cache or decodes it through ReadHunk. ReadHunk follows
 * self-references and then dispatches on the map entry type to plain, zlib, LZMA or CD-sector
 * decoding. Every read goes through the one shared FileStream by setting its Position, so calls
 * overlap only through that stream.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;

namespace Unbroken.ValtaLor.Windows.Pcsx2;

internal sealed class Pcsx2ChdReader : IDisposable
{
    private const uint ChdCodecNone = 0;
    private const uint ChdCodecZlib = 0x7A6C6962; // zlib
    private const uint ChdCodecLzma = 0x6C7A6D61; // lzma
    private const uint ChdCodecCdZlib = 0x63647A6C; // cdzl
    private const uint ChdCodecCdLzma = 0x63646C7A; // cdlz
    private const uint ChdCodecCdFlac = 0x6364666C; // cdfl
    private const int ChdV5HeaderSize = 124;
    /// <summary>
    /// 2352 bytes of sector data plus 96 trailing bytes per frame, so 2448; CD hunks must be a
    /// whole multiple of this.
    /// </summary>
    private const int CdFrameSize = CdMaxSectorData + 96;
    private const int CdMaxSectorData = 2352;
    /// <summary>
    /// Map entry type codes: 0 to 3 select one of the four header compressor slots, and 9 to 13 are
    /// short forms that ReadMap rewrites to 5 or 6 before any hunk is read.
    /// </summary>
    private const int CompressionType0 = 0;
    private const int CompressionType3 = 3;
    private const int CompressionNone = 4;
    private const int CompressionSelf = 5;
    private const int CompressionRleSmall = 7;
    private const int CompressionRleLarge = 8;
    private const int CompressionSelf0 = 9;
    private const int CompressionSelf1 = 10;
    private const int CompressionParentSelf = 11;
    private const int CompressionParent0 = 12;
    private const int CompressionParent1 = 13;

    private readonly FileStream stream;
    /// <summary>
    /// Four codec identifiers from the header; index 0 also decides whether the map is compressed.
    /// </summary>
    private readonly uint[] compressors;
    private readonly int hunkBytes;
    private readonly int hunkCount;
    private readonly int unitBytes;
    private readonly bool compressed;
    /// <summary>
    /// Uncompressed files keep 4 bytes per hunk; compressed files keep 12: type byte, 24-bit
    /// length, 48-bit offset or target, 16-bit crc.
    /// </summary>
    private readonly byte[] rawMap;
    /// <summary>
    /// Decoded hunks keyed by hunk index; GetHunk clears it wholesale once it passes 64 entries.
    /// </summary>
    private readonly ConcurrentDictionary<int, byte[]> hunkCache = new();

    private Pcsx2ChdReader(FileStream stream, uint[] compressors, long logicalBytes, long mapOffset, int hunkBytes, int unitBytes)
    {
        this.stream = stream;
        this.compressors = compressors;
        this.Length = logicalBytes;
        this.hunkBytes = hunkBytes;
        this.unitBytes = unitBytes;
        // Ceiling division, so a partial last hunk still counts: 1,000,000 bytes with 19584-byte
        // hunks gives 52 hunks.
        hunkCount = checked((int)((logicalBytes + hunkBytes - 1) / hunkBytes));
        compressed = compressors[0] != ChdCodecNone;
        // ReadMap depends on hunkCount and compressed, so both must be set before this call.
        rawMap = ReadMap(mapOffset);
    }

    public long Length { get; }

    public int Read(long offset, byte[] buffer, int index, int count)
    {
        // Bad arguments or a start at or past Length return 0 rather than throwing.
        if (offset < 0 || offset >= Length || buffer is null || index < 0 || count <= 0 || index >= buffer.Length)
            return 0;

        // Clamp to the buffer space after index and then to the bytes left in the image, so the
        // loop never overruns either.
        count = Math.Min(count, buffer.Length - index);
        count = checked((int)Math.Min(count, Length - offset));
        var copied = 0;
        while (copied < count)
        {
            // With 19584-byte hunks, offset 20000 lands in hunk 1 at byte 416; later passes start
            // at byte 0 of the next hunk.
            var hunkIndex = checked((int)(offset / hunkBytes));
            var hunkOffset = checked((int)(offset % hunkBytes));
            var hunk = GetHunk(hunkIndex);
            // A hunk that cannot be decoded ends the read early, so callers can get fewer bytes
            // than asked.
            if (hunk is null || hunk.Length <= hunkOffset)
                break;

            var toCopy = Math.Min(hunk.Length - hunkOffset, count - copied);
            Buffer.BlockCopy(hunk, hunkOffset, buffer, index + copied, toCopy);
            copied += toCopy;
            offset += toCopy;
        }

        return copied;
    }

    /// <summary>
    /// Returns null instead of throwing for any unreadable, non-CHD or malformed file, and disposes
    /// the stream on each failure path.
    /// </summary>
    public static Pcsx2ChdReader TryCreate(string path)
    {
        FileStream? stream = null;
        try
        {
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var header = new byte[ChdV5HeaderSize];
            if (stream.Read(header, 0, header.Length) != header.Length)
            {
                stream.Dispose();
                return null;
            }

            // Requires the magic text, a stated header length of 124 and version 5.
            if (!IsChdHeader(header) || ReadUInt32BigEndian(header, 8) != ChdV5HeaderSize ||
                ReadUInt32BigEndian(header, 12) != 5)
            {
                stream.Dispose();
                return null;
            }

            var compressors = new[]
            {
                ReadUInt32BigEndian(header, 16),
                ReadUInt32BigEndian(header, 20),
                ReadUInt32BigEndian(header, 24),
                ReadUInt32BigEndian(header, 28)
            };
            // Header fields are big-endian: logical size at 32, map offset at 40, hunk size at 56,
            // unit size at 60; checked casts turn values that do not fit into exceptions caught
            // below.
            var logicalBytes = checked((long)ReadUInt64BigEndian(header, 32));
            var mapOffset = checked((long)ReadUInt64BigEndian(header, 40));
            var hunkBytes = checked((int)ReadUInt32BigEndian(header, 56));
            var unitBytes = checked((int)ReadUInt32BigEndian(header, 60));
            // The 128 MiB cap bounds the per-hunk buffers allocated later.
            if (logicalBytes <= 0 || mapOffset <= 0 || hunkBytes <= 0 || unitBytes <= 0 || hunkBytes > 128 * 1024 * 1024)
            {
                stream.Dispose();
                return null;
            }

            try
            {
                // The constructor reads and decodes the whole map, so a corrupt map fails here and
                // the stream is released.
                return new Pcsx2ChdReader(stream, compressors, logicalBytes, mapOffset, hunkBytes, unitBytes);
            }
            catch
            {
                stream.Dispose();
                return null;
            }
        }
        catch
        {
            stream?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Builds rawMap: uncompressed files copy the 4-byte entries straight from disk, while
    /// compressed files decode a Huffman-coded map into 12-byte entries with absolute offsets.
    /// </summary>
    private byte[] ReadMap(long mapOffset)
    {
        var mapEntryBytes = compressed ? CompressionParent0 : 4;
        var map = new byte[checked(hunkCount * mapEntryBytes)];
        if (!compressed)
        {
            ReadExact(mapOffset, map, 0, map.Length);
            return map;
        }

        // The 16-byte map header gives the compressed map size, the file offset of the first
        // compressed hunk, and the bit widths for lengths, self references and parent references.
        var mapHeader = new byte[16];
        ReadExact(mapOffset, mapHeader, 0, mapHeader.Length);
        var mapBytes = checked((int)ReadUInt32BigEndian(mapHeader, 0));
        var firstOffset = checked((long)ReadUInt48BigEndian(mapHeader, 4));
        var lengthBits = mapHeader[12];
        var selfBits = mapHeader[13];
        var parentBits = mapHeader[14];
        if (mapBytes <= 0 || mapOffset + 16 + mapBytes > stream.Length)
            throw new InvalidDataException();

        var compressedMap = new byte[mapBytes];
        ReadExact(mapOffset + 16, compressedMap, 0, compressedMap.Length);
        // One bit stream serves the Huffman table, all type symbols and then all per-hunk fields,
        // so the two loops below must run in this order.
        var bits = new ChdBitStream(compressedMap);
        var huffman = new ChdHuffmanDecoder(16, 8);
        huffman.ImportTreeRle(bits);
        var repeated = 0;
        byte last = 0;
        // First pass stores only the type byte of each entry, expanding run-length symbols into
        // repeats of the previous type.
        for (var hunk = 0; hunk < hunkCount; hunk++)
        {
            var entry = hunk * CompressionParent0 + 0;
            if (repeated > 0)
            {
                map[entry] = last;
                repeated--;
                continue;
            }

            var symbol = checked((byte)huffman.DecodeOne(bits));
            if (symbol == CompressionRleSmall)
            {
                map[entry] = last;
                repeated = 2 + checked((int)huffman.DecodeOne(bits));
            }
            else if (symbol == CompressionRleLarge)
            {
                map[entry] = last;
                // A large run reads two 4-bit-style symbols as high and low parts: values 1 and 2
                // give 2 + 16 + 16 + 2 = 36 more hunks.
                repeated = 2 + 16 + (checked((int)huffman.DecodeOne(bits)) << 4) + checked((int)huffman.DecodeOne(bits));
            }
            else
            {
                map[entry] = last = symbol;
            }
        }

        // Second pass fills length, offset and crc; only types 0 to 4 advance offset, so their
        // data blocks lie back to back from firstOffset.
        var offset = firstOffset;
        var lastSelf = 0u;
        var lastParent = 0UL;
        for (var hunk = 0; hunk < hunkCount; hunk++)
        {
            var entry = hunk * CompressionParent0;
            var start = offset;
            var length = 0;
            ushort crc = 0;
            switch (map[entry])
            {
                case CompressionType0:
                case 1:
                case 2:
                case CompressionType3:
                    length = checked((int)bits.Read(lengthBits));
                    offset += length;
                    crc = checked((ushort)bits.Read(16));
                    break;

                case CompressionNone:
                    length = hunkBytes;
                    offset += length;
                    crc = checked((ushort)bits.Read(16));
                    break;

                case CompressionSelf:
                    // A self entry stores a hunk index, not a file offset; lastSelf lets later
                    // Self0 and Self1 entries reuse or step from it.
                    start = bits.Read(selfBits);
                    lastSelf = checked((uint)start);
                    break;

                case 6:
                    // Type 6 stores an offset in units, remembered in lastParent for the parent
                    // short forms below.
                    start = bits.Read(parentBits);
                    lastParent = checked((ulong)start);
                    break;

                case CompressionSelf1:
                    lastSelf++;
                    map[entry] = CompressionSelf;
                    start = lastSelf;
                    break;

                case CompressionSelf0:
                    map[entry] = CompressionSelf;
                    start = lastSelf;
                    break;

                case CompressionParentSelf:
                    map[entry] = 6;
                    // Derived from the hunk's own position in units: hunk 10 with 19584-byte hunks
                    // and 2448-byte units gives 80.
                    start = checked((long)((ulong)hunk * (ulong)hunkBytes / (ulong)unitBytes));
                    lastParent = checked((ulong)start);
                    break;

                case CompressionParent1:
                    // Steps one hunk further in units, 19584 / 2448 = 8 in the example above.
                    lastParent += checked((ulong)(hunkBytes / unitBytes));
                    map[entry] = 6;
                    start = checked((long)lastParent);
                    break;

                case CompressionParent0:
                    map[entry] = 6;
                    start = checked((long)lastParent);
                    break;
            }

            // Self and parent entries keep length and crc at zero; crc goes at byte 10, which is
            // the value of CompressionSelf1.
            WriteUInt24BigEndian(map, entry + 1, length);
            WriteUInt48BigEndian(map, entry + 4, start);
            WriteUInt16BigEndian(map, entry + CompressionSelf1, crc);
        }

        return map;
    }

    /// <summary>
    /// Returns null for an index out of range or a hunk that fails to decode; only successful hunks
    /// are cached.
    /// </summary>
    private byte[]? GetHunk(int hunkIndex)
    {
        if (hunkIndex < 0 || hunkIndex >= hunkCount)
            return null;

        if (hunkCache.TryGetValue(hunkIndex, out var cached))
            return cached;

        var hunk = ReadHunk(hunkIndex);
        if (hunk is null)
            return null;
        // The whole cache is dropped rather than evicting one entry, which caps memory at about 65
        // hunks.
        if (hunkCache.Count > 64)
            hunkCache.Clear();
        hunkCache[hunkIndex] = hunk;
        return hunk;
    }

    private byte[]? ReadHunk(int hunkIndex)
    {
        if (!compressed)
        {
            var mapEntry = hunkIndex * 4;
            // The stored value counts hunks, so it is scaled by hunkBytes to get a byte offset;
            // zero means the hunk is all zeros.
            var offset = ReadUInt32BigEndian(rawMap, mapEntry) * hunkBytes;
            if (offset == 0)
                return new byte[hunkBytes];
            return ReadUncompressedHunk(offset, hunkBytes);
        }

        var entry = hunkIndex * CompressionParent0;
        var type = rawMap[entry];
        // Each self reference must point to an earlier hunk, so the chain always shrinks and ends;
        // a cached target is returned at once.
        while (type == CompressionSelf)
        {
            var target = checked((long)ReadUInt48BigEndian(rawMap, entry + 4));
            if (target < 0 || target >= hunkIndex)
                return null;
            hunkIndex = (int)target;
            if (hunkCache.TryGetValue(hunkIndex, out var cached))
                return cached;
            entry = hunkIndex * CompressionParent0;
            type = rawMap[entry];
        }

        var length = ReadUInt24BigEndian(rawMap, entry + 1);
        var block = checked((long)ReadUInt48BigEndian(rawMap, entry + 4));
        // Types 0 to 3 index compressors directly; a codec this method does not handle yields
        // null.
        if (type is >= CompressionType0 and <= CompressionType3)
        {
            var codec = compressors[type];
            if (codec == ChdCodecZlib)
                return ReadZlibHunk(block, length);
            if (codec == ChdCodecLzma)
                return ReadLzmaHunk(block, length, hunkBytes);
            if (codec == ChdCodecCdZlib)
                return ReadCdHunk(block, length, false);
            if (codec == ChdCodecCdLzma)
                return ReadCdHunk(block, length, true);
            return null;
        }
        if (type == CompressionNone)
            return ReadUncompressedHunk(block, length);
        // Parent entries and any other type give null, which Read treats as the end of available
        // data.
        return null;
    }

    private byte[]? ReadUncompressedHunk(long offset, int length)
    {
        if (offset < 0 || length <= 0 || offset + length > stream.Length)
            return null;

        // The buffer is always a full hunk, so a shorter stored length leaves the tail zero and a
        // longer one is cut to hunkBytes.
        var hunk = new byte[hunkBytes];
        var toRead = Math.Min(length, hunk.Length);
        ReadExact(offset, hunk, 0, toRead);
        return hunk;
    }

    private byte[]? ReadZlibHunk(long offset, int length)
    {
        if (offset < 0 || length <= 0 || offset + length > stream.Length)
            return null;

        var compressedBytes = new byte[length];
        ReadExact(offset, compressedBytes, 0, compressedBytes.Length);
        var hunk = new byte[hunkBytes];
        // Tries zlib-wrapped data first and falls back to raw deflate on the same bytes.
        if (TryDecompressZlib(compressedBytes, hunk))
            return hunk;
        return TryDecompressDeflate(compressedBytes, hunk) ? hunk : null;
    }

    private byte[]? ReadLzmaHunk(long offset, int length, int outputLength)
    {
        if (offset < 0 || length <= 0 || offset + length > stream.Length || outputLength <= 0)
            return null;

        var compressedBytes = new byte[length];
        ReadExact(offset, compressedBytes, 0, compressedBytes.Length);
        var output = new byte[outputLength];
        return TryDecompressLzma(compressedBytes, output) ? output : null;
    }

    private byte[]? ReadCdHunk(long offset, int length, bool useLzma)
    {
        // CD decoding needs whole frames, so a hunk size not divisible by 2448 is rejected.
        if (offset < 0 || length <= 0 || offset + length > stream.Length || hunkBytes % CdFrameSize != 0)
            return null;

        var compressedBytes = new byte[length];
        ReadExact(offset, compressedBytes, 0, compressedBytes.Length);
        return DecodeCdHunk(compressedBytes, useLzma);
    }

    private byte[]? DecodeCdHunk(byte[] compressedBytes, bool useLzma)
    {
        // A hunk of 19584 bytes holds 8 frames, so 1 flag byte plus a 2-byte length gives a 3-byte
        // header; hunks of 65536 or more use a 3-byte length.
        var sectorCount = hunkBytes / CdFrameSize;
        var eccBytes = (sectorCount + 7) / 8;
        var compressedLengthBytes = hunkBytes < 65536 ? 2 : 3;
        var headerBytes = eccBytes + compressedLengthBytes;
        if (compressedBytes.Length < headerBytes)
            return null;

        // The length after the flag bytes is big-endian and counts only the compressed sector data
        // that follows the header.
        var compressedLength = (compressedBytes[eccBytes] << 8) | compressedBytes[eccBytes + 1];
        if (compressedLengthBytes > 2)
            compressedLength = (compressedLength << 8) | compressedBytes[eccBytes + 2];
        if (compressedLength <= 0 || headerBytes + compressedLength > compressedBytes.Length)
            return null;

        var compressedSectorData = new byte[compressedLength];
        Buffer.BlockCopy(compressedBytes, headerBytes, compressedSectorData, 0, compressedLength);
        // Only 2352 bytes per sector are decompressed, packed with no gaps.
        var frames = new byte[sectorCount * CdMaxSectorData];
        var decompressed = useLzma
            ? TryDecompressLzma(compressedSectorData, frames)
            : TryDecompressZlib(compressedSectorData, frames) || TryDecompressDeflate(compressedSectorData, frames);
        if (!decompressed)
            return null;

        var hunk = new byte[hunkBytes];
        // Each sector is spread into a 2448-byte frame slot, so the last 96 bytes of every frame
        // stay zero.
        for (var sector = 0; sector < sectorCount; sector++)
            Buffer.BlockCopy(frames, sector * CdMaxSectorData, hunk, sector * CdFrameSize, CdMaxSectorData);

        return hunk;
    }

    private static bool TryDecompressZlib(byte[] compressedBytes, byte[] hunk)
    {
        try
        {
            using var input = new MemoryStream(compressedBytes);
            using var inflater = new ZLibStream(input, CompressionMode.Decompress);
            return ReadCompressedStream(inflater, hunk);
        }
        catch
        {
            return false;
        }
    }

    private static bool TryDecompressDeflate(byte[] compressedBytes, byte[] hunk)
    {
        try
        {
            using var input = new MemoryStream(compressedBytes);
            using var inflater = new DeflateStream(input, CompressionMode.Decompress);
            return ReadCompressedStream(inflater, hunk);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Success means the output buffer was filled exactly; the MemoryStream cannot grow, so excess
    /// output throws and returns false.
    /// </summary>
    private static bool TryDecompressLzma(byte[] compressedBytes, byte[] output)
    {
        try
        {
            var properties = CreateLzmaProperties(output.Length);
            using var input = new MemoryStream(compressedBytes);
            using var outputStream = new MemoryStream(output, true);
            var decoder = new ChdLzmaDecoder();
            decoder.SetDecoderProperties(properties);
            decoder.Code(input, outputStream, compressedBytes.Length, output.Length);
            return outputStream.Position == output.Length;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds five property bytes: a fixed first byte followed by the dictionary size in
    /// little-endian order.
    /// </summary>
    private static byte[] CreateLzmaProperties(int outputLength)
    {
        var dictionarySize = ComputeAlignedLzmaDictionarySize(unchecked((uint)outputLength));
        return new byte[]
        {
            93,
            unchecked((byte)dictionarySize),
            unchecked((byte)(dictionarySize >> 8)),
            unchecked((byte)(dictionarySize >> 16)),
            unchecked((byte)(dictionarySize >> 24))
        };
    }

    /// <summary>
    /// Picks the smallest value of the form 2 or 3 shifted left, starting at 4096, that is at least
    /// the input: 19584 steps through 4096, 6144, 8192, 12288, 16384 to 24576.
    /// </summary>
    private static uint ComputeAlignedLzmaDictionarySize(uint value)
    {
        var wanted = Math.Max(value, 4096u);
        uint result = 0;
        // Values at or above 2^31 would make the shift loop run out of range, so they map to
        // uint.MaxValue.
        if (wanted >= 2147483648u)
        {
            result = uint.MaxValue;
        }
        else
        {
            for (var level = 22u; result < wanted; level++)
                result = (2u + (level & 1u)) << unchecked((int)(level >> 1));
        }
        return result;
    }

    /// <summary>
    /// Loops because a decompression stream may return fewer bytes per call; true only when the
    /// buffer is completely filled.
    /// </summary>
    private static bool ReadCompressedStream(Stream stream, byte[] hunk)
    {
        var offset = 0;
        while (offset < hunk.Length)
        {
            var read = stream.Read(hunk, offset, hunk.Length - offset);
            if (read <= 0)
                break;
            offset += read;
        }

        return offset == hunk.Length;
    }

    /// <summary>
    /// Moves the shared stream position, and throws if the file ends before count bytes arrive.
    /// </summary>
    private void ReadExact(long offset, byte[] buffer, int index, int count)
    {
        stream.Position = offset;
        var read = 0;
        while (read < count)
        {
            var chunk = stream.Read(buffer, index + read, count - read);
            if (chunk <= 0)
                throw new EndOfStreamException();
            read += chunk;
        }
    }

    private static bool IsChdHeader(byte[] header) => Encoding.ASCII.GetString(header, 0, 8) == "MComprHD";
    private static ushort ReadUInt16BigEndian(byte[] data, int index) => (ushort)((data[index] << 8) | data[index + 1]);
    private static int ReadUInt24BigEndian(byte[] data, int index) => (data[index] << 16) | (data[index + 1] << 8) | data[index + 2];
    private static uint ReadUInt32BigEndian(byte[] data, int index) => ((uint)data[index] << 24) | ((uint)data[index + 1] << 16) | ((uint)data[index + 2] << 8) | data[index + 3];
    private static ulong ReadUInt48BigEndian(byte[] data, int index) => ((ulong)data[index] << 40) | ((ulong)data[index + 1] << 32) | ((ulong)data[index + 2] << 24) | ((ulong)data[index + 3] << 16) | ((ulong)data[index + 4] << 8) | data[index + 5];
    private static ulong ReadUInt64BigEndian(byte[] data, int index) => ((ulong)data[index] << 56) | ((ulong)data[index + 1] << 48) | ((ulong)data[index + 2] << 40) | ((ulong)data[index + 3] << 32) | ((ulong)data[index + 4] << 24) | ((ulong)data[index + 5] << 16) | ((ulong)data[index + 6] << 8) | data[index + 7];
    private static void WriteUInt16BigEndian(byte[] data, int index, ushort value) { data[index] = unchecked((byte)(value >> 8)); data[index + 1] = unchecked((byte)value); }
    private static void WriteUInt24BigEndian(byte[] data, int index, int value) { data[index] = unchecked((byte)(value >> 16)); data[index + 1] = unchecked((byte)(value >> 8)); data[index + 2] = unchecked((byte)value); }
    private static void WriteUInt48BigEndian(byte[] data, int index, long value) { data[index] = unchecked((byte)(value >> 40)); data[index + 1] = unchecked((byte)(value >> 32)); data[index + 2] = unchecked((byte)(value >> 24)); data[index + 3] = unchecked((byte)(value >> 16)); data[index + 4] = unchecked((byte)(value >> 8)); data[index + 5] = unchecked((byte)value); }

    public void Dispose() => stream.Dispose();

    /// <summary>
    /// Reads bits most-significant first; buffer holds pending bits aligned to its top and bits
    /// counts how many are valid.
    /// </summary>
    private sealed class ChdBitStream
    {
        private readonly byte[] data;
        private uint buffer;
        private int bits;
        private int offset;

        public ChdBitStream(byte[] data) => this.data = data;
        /// <summary>
        /// Reads past the end are padded with zero bits but still advance offset, so this is true
        /// once more bytes were used than exist.
        /// </summary>
        public bool Overflow => offset - bits / 8 > data.Length;

        public uint Read(int bitCount)
        {
            var value = Peek(bitCount);
            Remove(bitCount);
            return value;
        }

        public uint Peek(int bitCount)
        {
            if (bitCount == 0)
                return 0;
            // Refills a byte at a time only when the request exceeds the held bits, stopping once
            // more than 24 bits are held.
            if (bitCount > bits)
            {
                while (bits <= 24)
                {
                    if (offset < data.Length)
                        buffer |= (uint)data[offset] << (24 - bits);
                    offset++;
                    bits += 8;
                }
            }
            return buffer >> (32 - bitCount);
        }

        public void Remove(int bitCount)
        {
            buffer <<= bitCount;
            bits -= bitCount;
        }
    }

    /// <summary>
    /// Decodes canonical Huffman codes through a flat table of 2^maxBits entries, each packing
    /// symbol &lt;&lt; 5 with code length.
    /// </summary>
    private sealed class ChdHuffmanDecoder
    {
        private readonly int numCodes;
        private readonly int maxBits;
        private readonly Node[] nodes;
        private readonly int[] lookup;

        public ChdHuffmanDecoder(int numCodes, int maxBits)
        {
            this.numCodes = numCodes;
            this.maxBits = maxBits;
            nodes = new Node[numCodes];
            lookup = new int[1 << maxBits];
        }

        /// <summary>
        /// Each field is escapeBits wide: a value other than 1 is a code length, 1 then 1 is a
        /// length of 1, and 1 then L then n sets n + 3 symbols to length L.
        /// </summary>
        public void ImportTreeRle(ChdBitStream bitStream)
        {
            var escapeBits = maxBits >= 16 ? 5 : maxBits >= 8 ? 4 : 3;
            for (var node = 0; node < numCodes;)
            {
                var bits = checked((int)bitStream.Read(escapeBits));
                if (bits != 1)
                {
                    nodes[node++].BitCount = bits;
                    continue;
                }

                bits = checked((int)bitStream.Read(escapeBits));
                if (bits == 1)
                {
                    nodes[node++].BitCount = bits;
                    continue;
                }

                var repeat = checked((int)bitStream.Read(escapeBits)) + 3;
                if (repeat + node > numCodes)
                    throw new InvalidDataException();
                for (; repeat-- > 0; node++)
                    nodes[node].BitCount = bits;
            }

            AssignCanonicalCodes();
            BuildLookupTable();
            if (bitStream.Overflow)
                throw new InvalidDataException();
        }

        /// <summary>
        /// Peeks a full maxBits window, then removes only the code's own length; table slots no
        /// code covers hold zero, giving symbol 0 with no bits consumed.
        /// </summary>
        public uint DecodeOne(ChdBitStream bitStream)
        {
            var bits = checked((int)bitStream.Peek(maxBits));
            var lookupValue = lookup[bits];
            bitStream.Remove(lookupValue & 31);
            return unchecked((uint)lookupValue >> 5);
        }

        /// <summary>
        /// Assigns codes from the longest length down, checking that each length's codes pair up
        /// evenly into the next shorter length.
        /// </summary>
        private void AssignCanonicalCodes()
        {
            var count = new uint[33];
            for (var i = 0; i < numCodes; i++)
            {
                var bits = nodes[i].BitCount;
                if (bits > maxBits)
                    throw new InvalidDataException();
                count[bits]++;
            }

            uint start = 0;
            // For lengths 1, 2, 2: length 2 starts at 0 and passes 1 up; length 1 starts at 1,
            // giving codes 1, 00 and 01.
            for (var codeLength = 32; codeLength > 0; codeLength--)
            {
                var next = (start + count[codeLength]) >> 1;
                if (codeLength != 1 && next << 1 != start + count[codeLength])
                    throw new InvalidDataException();
                count[codeLength] = start;
                start = next;
            }

            for (var i = 0; i < numCodes; i++)
            {
                var bits = nodes[i].BitCount;
                if (bits > 0)
                    nodes[i].Bits = count[bits]++;
            }
        }

        /// <summary>
        /// A code of length b fills 2^(maxBits - b) consecutive slots: symbol 3 with code 01 and
        /// maxBits 8 fills slots 64 to 127 with (3 &lt;&lt; 5) | 2 = 98.
        /// </summary>
        private void BuildLookupTable()
        {
            for (var i = 0; i < numCodes; i++)
            {
                var bits = nodes[i].BitCount;
                if (bits <= 0)
                    continue;

                var value = (i << 5) | (bits & 31);
                var shift = maxBits - bits;
                var start = checked((int)nodes[i].Bits) << shift;
                var end = checked((((int)nodes[i].Bits + 1) << shift) - 1);
                if (start < 0 || end >= lookup.Length || end < start)
                    throw new InvalidDataException();
                for (var index = start; index <= end; index++)
                    lookup[index] = value;
            }
        }

        private struct Node
        {
            public int BitCount { get; set; }
            public uint Bits { get; set; }
        }
    }
}
