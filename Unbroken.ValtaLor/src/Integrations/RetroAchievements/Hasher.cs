/*
 * Turns a game file into a lowercase hex MD5 identifier chosen by a numeric RetroAchievements
 * console ID. HashFile parses the ID and checks the path. For non-arcade IDs up to MaxConsoleId it
 * loads the first entry of a .zip into memory, then switches on the ID to a per-console routine.
 * Cartridge-style routines drop an optional header from a byte buffer and finish in HashBuffer.
 * Disc routines open tracks through CdReader, find a boot file and hash header bytes joined with
 * file bytes. HashFileWithRaHasher is a separate path that runs an external rahasher.exe. Each
 * routine reports through its bool return and an out string that holds the hash or an error
 * message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;

namespace Unbroken.ValtaLor.Integrations.RetroAchievements
{
    /// <summary>
    /// Holds no mutable fields of its own. Two methods temporarily change the process-wide current
    /// directory while resolving .m3u entries: HashPlaylist and HashFileWithRaHasher.
    /// </summary>
    public static class Hasher
    {
        public const int Version = 6;

        /// <summary>
        /// 64 × 1024 × 1024 = 67,108,864 bytes. This caps zip entry reads, ReadFile, the input to
        /// HashBuffer and the BOOT.BIN size accepted by HashPcEngineCdRom.
        /// </summary>
        internal const int MaxBufferSize = 64 * 1024 * 1024;

        /// <summary>
        /// HashFile preloads .zip content only for IDs at or below this value. IDs from 78 to 90
        /// have no enum member, so they reach the default case and hash successfully only when a
        /// zip buffer was loaded.
        /// </summary>
        private const Int32 MaxConsoleId = 90;

        /// <summary>
        /// Byte-backed so that each member can be cast to Byte and compared directly with the byte
        /// that HashFile parses from the console ID string.
        /// </summary>
        private enum ConsoleIds : Byte
        {
            RC_CONSOLE_MEGA_DRIVE = 1,
            RC_CONSOLE_NINTENDO_64 = 2,
            RC_CONSOLE_SUPER_NINTENDO = 3,
            RC_CONSOLE_GAMEBOY = 4,
            RC_CONSOLE_GAMEBOY_ADVANCE = 5,
            RC_CONSOLE_GAMEBOY_COLOR = 6,
            RC_CONSOLE_NINTENDO = 7,
            RC_CONSOLE_PC_ENGINE = 8,
            RC_CONSOLE_SEGA_CD = 9,
            RC_CONSOLE_SEGA_32X = 10,
            RC_CONSOLE_MASTER_SYSTEM = 11,
            RC_CONSOLE_PLAYSTATION = 12,
            RC_CONSOLE_ATARI_LYNX = 13,
            RC_CONSOLE_NEOGEO_POCKET = 14,
            RC_CONSOLE_GAME_GEAR = 15,
            RC_CONSOLE_GAMECUBE = 16,
            RC_CONSOLE_ATARI_JAGUAR = 17,
            RC_CONSOLE_NINTENDO_DS = 18,
            RC_CONSOLE_WII = 19,
            RC_CONSOLE_WII_U = 20,
            RC_CONSOLE_PLAYSTATION_2 = 21,
            RC_CONSOLE_XBOX = 22,
            RC_CONSOLE_MAGNAVOX_ODYSSEY2 = 23,
            RC_CONSOLE_POKEMON_MINI = 24,
            RC_CONSOLE_ATARI_2600 = 25,
            RC_CONSOLE_MS_DOS = 26,
            RC_CONSOLE_ARCADE = 27,
            RC_CONSOLE_VIRTUAL_BOY = 28,
            RC_CONSOLE_MSX = 29,
            RC_CONSOLE_COMMODORE_64 = 30,
            RC_CONSOLE_ZX81 = 31,
            RC_CONSOLE_ORIC = 32,
            RC_CONSOLE_SG1000 = 33,
            RC_CONSOLE_VIC20 = 34,
            RC_CONSOLE_AMIGA = 35,
            RC_CONSOLE_ATARI_ST = 36,
            RC_CONSOLE_AMSTRAD_PC = 37,
            RC_CONSOLE_APPLE_II = 38,
            RC_CONSOLE_SATURN = 39,
            RC_CONSOLE_DREAMCAST = 40,
            RC_CONSOLE_PSP = 41,
            RC_CONSOLE_CDI = 42,
            RC_CONSOLE_3DO = 43,
            RC_CONSOLE_COLECOVISION = 44,
            RC_CONSOLE_INTELLIVISION = 45,
            RC_CONSOLE_VECTREX = 46,
            RC_CONSOLE_PC8800 = 47,
            RC_CONSOLE_PC9800 = 48,
            RC_CONSOLE_PCFX = 49,
            RC_CONSOLE_ATARI_5200 = 50,
            RC_CONSOLE_ATARI_7800 = 51,
            RC_CONSOLE_X68K = 52,
            RC_CONSOLE_WONDERSWAN = 53,
            RC_CONSOLE_CASSETTEVISION = 54,
            RC_CONSOLE_SUPER_CASSETTEVISION = 55,
            RC_CONSOLE_NEO_GEO_CD = 56,
            RC_CONSOLE_FAIRCHILD_CHANNEL_F = 57,
            RC_CONSOLE_FM_TOWNS = 58,
            RC_CONSOLE_ZX_SPECTRUM = 59,
            RC_CONSOLE_GAME_AND_WATCH = 60,
            RC_CONSOLE_NOKIA_NGAGE = 61,
            RC_CONSOLE_NINTENDO_3DS = 62,
            RC_CONSOLE_SUPERVISION = 63,
            RC_CONSOLE_SHARPX1 = 64,
            RC_CONSOLE_TIC80 = 65,
            RC_CONSOLE_THOMSONTO8 = 66,
            RC_CONSOLE_PC6000 = 67,
            RC_CONSOLE_PICO = 68,
            RC_CONSOLE_MEGADUCK = 69,
            RC_CONSOLE_ZEEBO = 70,
            RC_CONSOLE_ARDUBOY = 71,
            RC_CONSOLE_WASM4 = 72,
            RC_CONSOLE_ARCADIA_2001 = 73,
            RC_CONSOLE_INTERTON_VC_4000 = 74,
            RC_CONSOLE_ELEKTOR_TV_GAMES_COMPUTER = 75,
            RC_CONSOLE_PC_ENGINE_CD = 76,
            RC_CONSOLE_ATARI_JAGUAR_CD = 77,
        };

        /// <summary>
        /// Swaps each adjacent byte pair in place over the first min(length, buffer.Length) bytes.
        /// For example, 37 80 40 12 becomes 80 37 12 40. Callers pass even lengths because the code
        /// writes to i + 1.
        /// </summary>
        private static void ByteSwap16(byte[] buffer, Int32 length)
        {
            for (int i = 0; i < buffer.Length && i < length; i += 2)
            {
                var a = buffer[i];
                buffer[i] = buffer[i + 1];
                buffer[i + 1] = a;
            }
        }

        /// <summary>
        /// Reverses each 4-byte group in place. For example, 40 12 37 80 becomes 80 37 12 40.
        /// Callers pass lengths that are multiples of 4, or the whole buffer.
        /// </summary>
        private static void ByteSwap32(byte[] buffer, Int32 length)
        {
            for (int i = 0; i < buffer.Length && i < length; i += 4)
            {
                var a = buffer[i];
                var b = buffer[i + 1];
                var c = buffer[i + 2];
                var d = buffer[i + 3];
                buffer[i] = d;
                buffer[i + 1] = c;
                buffer[i + 2] = b;
                buffer[i + 3] = a;
            }
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte, so a 16-byte MD5 becomes 32 characters. For
        /// example, {0x0A, 0xFF} gives "0aff".
        /// </summary>
        private static string HashToHexString(byte[] hash)
        {
            var sb = new StringBuilder(hash.Length * 2);

            foreach (var b in hash)
            {
                sb.Append(b.ToString("x2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reads a 132-byte header from sector 0 of track 1 and checks a 7-byte signature. It then
        /// walks directory blocks for an entry of type 0x02 named "LaunchMe". The result is the MD5
        /// of the 132 header bytes followed by that file's bytes, read sector by sector.
        /// </summary>
        private static bool Hash3doRom(string filename, out String output)
        {
            var track = CdReader.OpenTrack(filename, 1);

            if (track == null)
            {
                output = "Failed to open track!";
                return false;
            }

            var buffer = track.ReadSector(0, 132);

            if (buffer == null)
            {
                output = "Failed to read requested sector!";
                return false;
            }

            var expected = new byte[] { 0x01, 0x5A, 0x5A, 0x5A, 0x5A, 0x5A, 0x01 };

            if (!CdReader.AreEqual(buffer, expected, 7))
            {
                output = "Not a 3DO ROM";
                return false;
            }

            // The 132 header bytes come first in the hashed data, ahead of the executable's bytes.
            var hashBytes = new List<byte>(132);
            hashBytes.AddRange(buffer); //Hash start of disc

            // 24-bit big-endian block size. For example, bytes 00 08 00 give 2048.
            var blockSize = (buffer[77] << 16) + (buffer[78] << 8) + buffer[79];

            // The block number at bytes 101..103 is multiplied by the block size to get a byte
            // offset. With blockSize 2048 and bytes 00 00 05, length is 10240 and the start sector
            // (offset) is 5.
            var length = (buffer[101] << 16) + (buffer[102] << 8) + buffer[103];
            length = length * blockSize;
            // Sectors are 0x800 (2048) bytes, so a byte offset divided by 0x800 gives a sector
            // number.
            var offset = length / 0x800;

            var filesize = 0;

            while (true)
            {
                buffer = track.ReadSector(offset, 2048);

                if (buffer == null)
                {
                    output = "Failed to read requested sector!";
                    return false;
                }

                // Bytes 18..19 give the first entry's position inside this block, and bytes 13..15
                // give the end of the entries. Entries are scanned from index up to end.
                var index = (buffer[18] << 8) + buffer[19];
                var end = (buffer[13] << 16) + (buffer[14] << 8) + buffer[15];

                while (index < end)
                {
                    // Matches only an entry whose byte +3 is 0x02 and whose 8 bytes at +32 read
                    // "LaunchMe". From that entry it takes the file's block size, start block and
                    // byte size.
                    if ((buffer[index + 3] == 0x02) && (System.Text.Encoding.UTF8.GetString(buffer, index + 32, 8) == "LaunchMe"))
                    {
                        blockSize = (buffer[index + 13] << 16) + (buffer[index + 14] << 8) + buffer[index + 15];
                        length = (buffer[index + 69] << 16) + (buffer[index + 70] << 8) + buffer[index + 71];
                        length = length * blockSize;
                        filesize = (buffer[index + 17] << 16) + (buffer[index + 18] << 8) + buffer[index + 19];
                        break;
                    }

                    // Each entry is 72 bytes plus 4 bytes for every count stored at +67. For
                    // example, a count of 2 advances 80 bytes.
                    index += 72 + (buffer[index + 67] * 4);
                }

                // A nonzero filesize means the entry was found, so the block walk ends.
                if (filesize != 0)
                    break;

                index = (buffer[2] << 8) + buffer[3]; //Next block offset
                if (index == 0xFFFF) //No more blocks
                    break;

                // The next-block number becomes a byte offset that is added to the directory start
                // still held in length. This works only because length has not yet been replaced
                // by a file's position.
                index *= blockSize;
                offset = (length + index) / 0x800;
            }

            if (filesize == 0)
            {
                output = "Couldn't find LaunchMe";
                return false;
            }

            // length now holds the LaunchMe file's start in bytes, taken from the matched entry,
            // so offset is its first sector.
            offset = length / 0x800;

            // Full 2048-byte sectors are appended while more than 0x800 bytes remain, and the
            // remainder is read after the loop. For example, filesize 5000 gives two full sectors
            // (4096 bytes) and then a 904-byte read.
            while (filesize > 0x800)
            {
                buffer = track.ReadSector(offset, 2048);

                if (buffer == null)
                {
                    output = "Failed to read requested sector!";
                    return false;
                }

                hashBytes.AddRange(buffer);
                ++offset;
                filesize -= 0x800;
            }

            if (filesize > 0)
            {
                buffer = track.ReadSector(offset, filesize);

                if (buffer == null)
                {
                    output = "Failed to read requested sector!";
                    return false;
                }

                hashBytes.AddRange(buffer);
            }

            var md5 = MD5.Create();
            var hash = md5.ComputeHash(hashBytes.ToArray());
            output = HashToHexString(hash);
            return true;
        }

        /// <summary>
        /// A buffer whose bytes 1..9 read "ATARI7800" has its first 128 bytes dropped before
        /// hashing. A buffer shorter than 10 bytes makes GetString throw, and HashFile's catch
        /// turns that into a false result with the message.
        /// </summary>
        private static bool HashAtari7800Rom(byte[] buffer, out String output)
        {
            if (System.Text.Encoding.UTF8.GetString(buffer, 1, 9) == "ATARI7800")
            {
                var withoutHeader = new byte[buffer.Length - 128];
                Array.Copy(buffer, 128, withoutHeader, 0, withoutHeader.Length);
                buffer = withoutHeader;
            }

            return HashBuffer(buffer, out output);
        }

        /// <summary>
        /// Reads the first 2352-byte sector of the track given by
        /// CdReader.FirstOfSecondSessionCdTrack and looks for a 32-byte header marker in either
        /// byte order. It then collects filesize bytes that start 4 bytes after the size field,
        /// continuing across later sectors.
        /// </summary>
        private static bool HashAtariJaguarCdRom(string filePath, out String output)
        {
            var track = CdReader.OpenTrack(filePath, CdReader.FirstOfSecondSessionCdTrack);

            if (track == null)
            {
                output = "Failed to open track!";
                return false;
            }

            var buffer = track.ReadSector(0, 2352);

            if (buffer == null)
            {
                output = "Failed to read requested sector!";
                return false;
            }

            var is_big_endian = false;
            var offset = 0;
            var blockNumber = 0;
            var filesize = 0;

            // Scans start positions 64..2307, so the last 32-byte window ends at 2339, inside the
            // 2352-byte sector.
            for (var index = 64; index < 2308; index++)
            {
                // This marker is the plain marker tested below with every byte pair swapped.
                // Finding it sets is_big_endian, so each sector is later pair-swapped with
                // ByteSwap16.
                if (System.Text.Encoding.UTF8.GetString(buffer, index, 32) == "TARA IPARPVODED TA AEHDAREA RT I")
                {
                    is_big_endian = true;
                    offset = index + 36;
                    // In swapped order the size bytes also come pair-swapped. The bytes 34 12 78
                    // 56 at offset therefore give 0x12345678, the same value that 12 34 56 78 give
                    // through the plain-order formula below.
                    filesize = (buffer[offset] << 16) | (buffer[offset + 1] << 24) | buffer[offset + 2] | (buffer[offset + 3] << 8);
                    break;
                }
                else
                {
                    if (System.Text.Encoding.UTF8.GetString(buffer, index, 32) == "ATARI APPROVED DATA HEADER ATRI ")
                    {
                        is_big_endian = false;
                        offset = index + 36;
                        filesize = (buffer[offset] << 24) | (buffer[offset + 1] << 16) | (buffer[offset + 2] << 8) | buffer[offset + 3];
                        break;
                    }
                }
            }

            // A zero size means neither marker was found, or the marker carried a zero size. Both
            // cases are rejected.
            if (filesize == 0)
            {
                output = "Not a Jaguar CD";
                return false;
            }

            // Moves past the 4-byte size field, so hashing starts 40 bytes after the marker.
            offset += 4;

            var hashBytes = new List<byte>();

            do
            {
                // The first sector is also swapped here, on the loop's first pass, after the
                // marker search has read it in its raw order.
                if (is_big_endian)
                    ByteSwap16(buffer, buffer.Length);

                var num_bytes = buffer.Length - offset;

                // When the rest of this sector holds at least the remaining size, the last bytes
                // are copied and filesize is zeroed. This lets the later "Not enough data" check
                // pass.
                if (num_bytes >= filesize)
                {
                    for (var i = 0; (i + offset) < buffer.Length && (i + offset) < filesize; ++i)
                    {
                        hashBytes.Add(buffer[offset + i]);
                    }

                    filesize = 0;
                    break;
                }

                for (var i = 0; (i + offset) < buffer.Length && (i + offset) < filesize; ++i)
                {
                    hashBytes.Add(buffer[offset + i]);
                }

                // Subtracts what this sector contributed after offset. Later sectors are read from
                // their start, which is why offset is reset to 0.
                filesize -= num_bytes;
                offset = 0;

                ++blockNumber;

                // The next sector is read from the track; a null read ends the loop. If bytes are
                // still owed at that point, the method fails.
                buffer = track.ReadSector(blockNumber, 2352);
            } while (buffer != null);

            if (filesize > 0)
            {
                output = "Not enough data";
                return false;
            }

            var md5 = MD5.Create();
            var hash = md5.ComputeHash(hashBytes.ToArray());
            output = HashToHexString(hash);
            return true;
        }

        /// <summary>
        /// A buffer that starts with "LYNX" followed by a 0x00 byte has its first 64 bytes dropped
        /// before hashing.
        /// </summary>
        private static bool HashAtariLynxRom(byte[] buffer, out String output)
        {
            if (System.Text.Encoding.UTF8.GetString(buffer, 0, 4) == "LYNX" && buffer[4] == 0x00)
            {
                var withoutHeader = new byte[buffer.Length - 64];
                Array.Copy(buffer, 64, withoutHeader, 0, withoutHeader.Length);
                buffer = withoutHeader;
            }

            return HashBuffer(buffer, out output);
        }

        /// <summary>
        /// The final step for the byte-buffer routines. Any exception, such as one from a null
        /// buffer, becomes a false result with the exception's message.
        /// </summary>
        private static bool HashBuffer(byte[] buffer, out String output)
        {
            try
            {
                if (buffer.Length > MaxBufferSize)
                {
                    // Inputs longer than MaxBufferSize are truncated first. Two inputs that differ
                    // only beyond 64 MiB therefore produce the same hash.
                    Array.Resize(ref buffer, MaxBufferSize); //Limit the buffer size to 64 MB since we don't need any more than that
                }

                var md5 = MD5.Create();
                var hash = md5.ComputeHash(buffer);
                output = HashToHexString(hash);
                return true;
            }
            catch (Exception ex)
            {
                output = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Hashes the 256-byte disc header followed by the boot executable named inside it. The
        /// header is looked up on track 3, then on the first data track. The executable is read
        /// from whichever track the probe read below shows holds it.
        /// </summary>
        private static bool HashDreamcastRom(string filePath, out String output)
        {
            var track = CdReader.OpenTrack(filePath, 3);

            if (track == null)
            {
                output = "Failed to open track!";
                return false;
            }

            var buffer = track.ReadFirstTrackSector(256);

            if (buffer == null)
            {
                output = "Failed to read requested sector!";
                return false;
            }

            // The header is tried on track 3 first, then on the first data track. Both must
            // start with "SEGA SEGAKATANA ".
            if (System.Text.Encoding.UTF8.GetString(buffer, 0, 16) != "SEGA SEGAKATANA ")
            {
                track = CdReader.OpenTrack(filePath, CdReader.FirstDataCdTrack);

                if (track == null)
                {
                    output = "Failed to open track!";
                    return false;
                }

                buffer = track.ReadFirstTrackSector(256);

                if (buffer == null)
                {
                    output = "Failed to read requested sector!";
                    return false;
                }

                if (System.Text.Encoding.UTF8.GetString(buffer, 0, 16) != "SEGA SEGAKATANA ")
                {
                    output = "Not a Sega Dreamcast rom!";
                    return false;
                }
            }

            // The 256 header bytes that passed the signature check are hashed first.
            var hashBytes = new List<byte>();
            hashBytes.AddRange(buffer); //Hash start of disc

            var index = 0;

            // The boot file name sits at bytes 96..111 and ends at the first space. For example,
            // "1ST_READ.BIN" padded with spaces gives index 12.
            for (; index < 16; ++index)
            {
                if (index + 96 >= buffer.Length || buffer[96 + index] == 0x20)
                {
                    break;
                }
            }

            // A space at byte 96 leaves index at 0, which means there is no name.
            if (index == 0)
            {
                output = "No boot executable found!";
                return false;
            }

            var file = System.Text.Encoding.UTF8.GetString(buffer, 96, index) ?? "";

            int lba, size;
            // FindFileSector returns the file's sector and sets size to its length in bytes. The
            // same lba is used even if the last track is opened below.
            lba = track.FindFileSector(file, out size);

            // A one-sector read at the file's sector checks whether the file lies on this track.
            // If it does not, the last track is opened before the executable is read.
            var probe = track.ReadSector(lba, 1); //Test to verify we have the correct track opened

            if (probe == null)
            {
                track = CdReader.OpenTrack(filePath, CdReader.LastCdTrack);

                if(track == null)
                {
                    output = "Failed to open last CD track!";
                    return false;
                }
            }

            // Reads size bytes starting at lba from the track chosen above.
            var executable = track.ReadFile(lba, size);

            if (executable == null)
            {
                output = "Failed to read executable!";
                return false;
            }

            hashBytes.AddRange(executable);

            var md5 = MD5.Create();
            var hash = md5.ComputeHash(hashBytes.ToArray());
            output = HashToHexString(hash);
            return true;
        }

        /// <summary>
        /// The public entry point. It parses the console ID and checks that the file exists. It may
        /// preload a .zip entry, then sends the file to the routine for that console. Any exception
        /// thrown during loading or hashing becomes a false result with the exception's message.
        /// </summary>
        public static bool HashFile(string consoleIdString, string filePath, out String output)
        {
            // Non-numeric text, or a value outside 0..255 such as "300", fails here.
            if (!Byte.TryParse(consoleIdString, out var consoleId))
            {
                output = "Console ID invalid!";
                return false;
            }

            if (String.IsNullOrWhiteSpace(filePath))
            {
                output = "Filepath was empty!";
                return false;
            }

            if (!File.Exists(filePath))
            {
                output = "File doesn't exist!";
                return false;
            }

            try
            {
                byte[] buffer = null;

                // Arcade is excluded because its hash comes from the file name, not the content.
                // IDs above MaxConsoleId never load zip content.
                if (consoleId != (Byte)ConsoleIds.RC_CONSOLE_ARCADE && consoleId <= MaxConsoleId)
                {
                    // Only a lowercase ".zip" suffix matches this check, unlike the
                    // case-insensitive .m3u checks below.
                    if (filePath.EndsWith(".zip"))
                    {
                        using (var archive = new ZipArchive(File.OpenRead(filePath)))
                        {
                            // Only the first entry in the archive is hashed; any other entries are
                            // ignored.
                            var entry = archive.Entries.FirstOrDefault();

                            if (entry == null)
                            {
                                output = "ZIP archive was empty!";
                                return false;
                            }

                            using (var stream = entry.Open())
                            {
                                buffer = new byte[MaxBufferSize];

                                var count = 0;
                                int read;

                                // Reads repeatedly because Stream.Read may return fewer bytes than
                                // requested. The loop stops at end of entry or at 64 MiB, so a
                                // larger entry is cut at MaxBufferSize.
                                while (count < buffer.Length && (read = stream.Read(buffer, count, buffer.Length - count)) > 0)
                                {
                                    count += read;
                                }

                                // The buffer is trimmed to the bytes actually read, so the zero
                                // padding of the 64 MiB buffer is not hashed.
                                if (count < MaxBufferSize)
                                {
                                    Array.Resize(ref buffer, count);
                                }
                            }
                        }
                    }
                }

                // Buffer-based cases use the zip buffer when one was loaded and read the file
                // otherwise. Cases that take filePath open the disc image themselves and ignore
                // any zip buffer.
                switch (consoleId)
                {
                    case (Byte)ConsoleIds.RC_CONSOLE_ARCADIA_2001:
                    case (Byte)ConsoleIds.RC_CONSOLE_ATARI_2600:
                    case (Byte)ConsoleIds.RC_CONSOLE_ATARI_JAGUAR:
                    case (Byte)ConsoleIds.RC_CONSOLE_COLECOVISION:
                    case (Byte)ConsoleIds.RC_CONSOLE_ELEKTOR_TV_GAMES_COMPUTER:
                    case (Byte)ConsoleIds.RC_CONSOLE_FAIRCHILD_CHANNEL_F:
                    case (Byte)ConsoleIds.RC_CONSOLE_GAMEBOY:
                    case (Byte)ConsoleIds.RC_CONSOLE_GAMEBOY_ADVANCE:
                    case (Byte)ConsoleIds.RC_CONSOLE_GAMEBOY_COLOR:
                    case (Byte)ConsoleIds.RC_CONSOLE_GAME_GEAR:
                    case (Byte)ConsoleIds.RC_CONSOLE_INTELLIVISION:
                    case (Byte)ConsoleIds.RC_CONSOLE_INTERTON_VC_4000:
                    case (Byte)ConsoleIds.RC_CONSOLE_MAGNAVOX_ODYSSEY2:
                    case (Byte)ConsoleIds.RC_CONSOLE_MASTER_SYSTEM:
                    case (Byte)ConsoleIds.RC_CONSOLE_MEGADUCK:
                    case (Byte)ConsoleIds.RC_CONSOLE_NEOGEO_POCKET:
                    case (Byte)ConsoleIds.RC_CONSOLE_ORIC:
                    case (Byte)ConsoleIds.RC_CONSOLE_POKEMON_MINI:
                    case (Byte)ConsoleIds.RC_CONSOLE_SEGA_32X:
                    case (Byte)ConsoleIds.RC_CONSOLE_SG1000:
                    case (Byte)ConsoleIds.RC_CONSOLE_SUPERVISION:
                    case (Byte)ConsoleIds.RC_CONSOLE_TIC80:
                    case (Byte)ConsoleIds.RC_CONSOLE_VECTREX:
                    case (Byte)ConsoleIds.RC_CONSOLE_VIRTUAL_BOY:
                    case (Byte)ConsoleIds.RC_CONSOLE_WASM4:
                    case (Byte)ConsoleIds.RC_CONSOLE_WONDERSWAN:
                        // These consoles hash the full content unchanged, subject only to the 64
                        // MiB cap.
                        return HashBuffer(buffer ?? ReadFile(filePath), out output);

                    case (Byte)ConsoleIds.RC_CONSOLE_ARDUBOY:
                        // Line endings are normalized before hashing, so CR LF and LF versions of
                        // the same text give one hash.
                        return HashTextFile(buffer ?? ReadFile(filePath), out output);

                    //Atari 7800
                    case (Byte)ConsoleIds.RC_CONSOLE_ATARI_7800:
                        return HashAtari7800Rom(buffer ?? ReadFile(filePath), out output);

                    //Atari Lynx
                    case (Byte)ConsoleIds.RC_CONSOLE_ATARI_LYNX:
                        return HashAtariLynxRom(buffer ?? ReadFile(filePath), out output);

                    //NES
                    case (Byte)ConsoleIds.RC_CONSOLE_NINTENDO:
                        return HashNesRom(buffer ?? ReadFile(filePath), out output);

                    //PC Engine
                    case (Byte)ConsoleIds.RC_CONSOLE_PC_ENGINE:
                        return HashPcEngineRom(buffer ?? ReadFile(filePath), out output);

                    //SNES
                    case (Byte)ConsoleIds.RC_CONSOLE_SUPER_NINTENDO:
                        return HashSnesRom(buffer ?? ReadFile(filePath), out output);

                    case (Byte)ConsoleIds.RC_CONSOLE_MEGA_DRIVE:
                    case (Byte)ConsoleIds.RC_CONSOLE_MSX:
                    case (Byte)ConsoleIds.RC_CONSOLE_COMMODORE_64:
                    case (Byte)ConsoleIds.RC_CONSOLE_AMSTRAD_PC:
                    case (Byte)ConsoleIds.RC_CONSOLE_APPLE_II:
                    case (Byte)ConsoleIds.RC_CONSOLE_PC8800:
                        // A playlist is resolved to its first listed file, and that file re-enters
                        // HashFile with the same console ID.
                        if (filePath.EndsWith(".m3u", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return HashPlaylist(consoleIdString, filePath, out output);
                        }
                        return HashBuffer(buffer ?? ReadFile(filePath), out output);

                    case (Byte)ConsoleIds.RC_CONSOLE_ARCADE:
                        // Hashes the UTF-8 bytes of the file name without its extension. For
                        // example, ".../game.zip" is hashed as the 4 bytes "game".
                        return HashBuffer(Encoding.UTF8.GetBytes(Path.GetFileNameWithoutExtension(filePath)), out output);

                    case (Byte)ConsoleIds.RC_CONSOLE_3DO:
                        if (filePath.EndsWith(".m3u", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return HashPlaylist(consoleIdString, filePath, out output);
                        }
                        return Hash3doRom(filePath, out output);

                    //Jaguar CD
                    case (Byte)ConsoleIds.RC_CONSOLE_ATARI_JAGUAR_CD:
                        return HashAtariJaguarCdRom(filePath, out output);

                    //Dreamcast
                    case (Byte)ConsoleIds.RC_CONSOLE_DREAMCAST:
                        if (filePath.EndsWith(".m3u", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return HashPlaylist(consoleIdString, filePath, out output);
                        }
                        return HashDreamcastRom(filePath, out output);

                    //Neo Geo CD
                    case (Byte)ConsoleIds.RC_CONSOLE_NEO_GEO_CD:
                        return HashNeoGeoCdRom(filePath, out output);

                    //Nintendo 64
                    case (Byte)ConsoleIds.RC_CONSOLE_NINTENDO_64:
                        return HashN64Rom(buffer ?? ReadFile(filePath), out output);

                    //NDS
                    case (Byte)ConsoleIds.RC_CONSOLE_NINTENDO_DS:
                        return HashNdsRom(filePath, out output);

                    // A .cue goes to the CD routine; any other file is hashed as raw content.
                    case (Byte)ConsoleIds.RC_CONSOLE_PC_ENGINE_CD:
                        if (filePath.EndsWith(".m3u", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return HashPlaylist(consoleIdString, filePath, out output);
                        }
                        if (filePath.EndsWith(".cue", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return HashPcEngineCdRom(filePath, out output);
                        }
                        return HashBuffer(buffer ?? ReadFile(filePath), out output);

                    case (Byte)ConsoleIds.RC_CONSOLE_PCFX:
                        if (filePath.EndsWith(".m3u", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return HashPlaylist(consoleIdString, filePath, out output);
                        }
                        return HashPcFxCd(filePath, out output);
                    case (Byte)ConsoleIds.RC_CONSOLE_PSP:
                        return HashPsp(filePath, out output);

                    case (Byte)ConsoleIds.RC_CONSOLE_PLAYSTATION:
                        return HashPlaystation(filePath, out output);

                    case (Byte)ConsoleIds.RC_CONSOLE_PLAYSTATION_2:
                        return HashPlaystationTwo(filePath, out output);

                    // Reached by IDs with no case, including enum members such as
                    // RC_CONSOLE_GAMECUBE. These succeed only if zip content was loaded above.
                    default: //No additional processing required
                        if (buffer != null)
                        {
                            return HashBuffer(buffer, out output);
                        }

                        output = "Invalid Console ID!";
                        return false;
                }
            }
            catch (Exception ex)
            {
                output = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Asks an external rahasher.exe under valtalorRootPath\ThirdParty\RetroAchievements for
        /// the hash. A .7z is first unpacked through RetroAchievements.ExtractionAction, and a .m3u
        /// is replaced by its first line. The tool's standard output, with newlines removed and
        /// trimmed, becomes the result.
        /// </summary>
        public static bool HashFileWithRaHasher(string valtalorRootPath, Int32 consoleId, string filePath, out String output)
        {
            string directoryToDelete = null;
            // Only an exact lowercase ".7z" extension matches here, while the .m3u check below
            // lowercases the extension first.
            if (Path.GetExtension(filePath) == ".7z")
            {
                // The callback returns the extraction directory. If no callback is set, the
                // null-conditional call yields null and the method fails.
                directoryToDelete = RetroAchievements.ExtractionAction?.Invoke(filePath);
                if (String.IsNullOrWhiteSpace(directoryToDelete))
                {
                    output = "Could not extract 7z to generate a hash value";
                    return false;
                }

                // Get the md5 from the extracted rom's cue file, fall back to a bin if there's no cue
                filePath = Directory.GetFiles(directoryToDelete, "*.cue").FirstOrDefault();
                if (String.IsNullOrWhiteSpace(filePath))
                {
                    filePath = Directory.GetFiles(directoryToDelete, "*.gdi").FirstOrDefault();
                    if (String.IsNullOrWhiteSpace(filePath))
                    {
                        // Falls back in turn from .cue to .gdi, to the first .bin in sorted path
                        // order, and then to any file. For example, "Track 01.bin" is chosen
                        // before "Track 02.bin".
                        filePath = Directory.GetFiles(directoryToDelete, "*.bin").OrderBy(f => f).FirstOrDefault();
                        if (String.IsNullOrWhiteSpace(filePath))
                        {
                            filePath = Directory.GetFiles(directoryToDelete, "*.*").FirstOrDefault();

                            // Only reached when the extraction directory holds no files. The
                            // directory is removed before failing.
                            if (filePath == null)
                            {
                                if (!String.IsNullOrWhiteSpace(directoryToDelete))
                                {
                                    Directory.Delete(directoryToDelete, true);
                                }
                                output = "Could not find file to hash in archive";
                                return false;
                            }
                        }
                    }
                }
            }
            else if (Path.GetExtension(filePath).ToLower() == ".m3u")
            {
                // We can't feed a m3u file directly to ra hasher, so pass the first actual file/relative path in it instead
                foreach (var line in File.ReadLines(filePath))
                {
                    string path = null;
                    try
                    {
                        // Resolves a relative line against the playlist's folder by switching the
                        // process current directory. Afterwards it sets the directory to
                        // NamingHelper.RootFolder rather than to the value it had before.
                        Directory.SetCurrentDirectory(Path.GetDirectoryName(filePath));
                        path = Path.GetFullPath(line);
                        Directory.SetCurrentDirectory(NamingHelper.RootFolder);
                    }
                    catch (Exception)
                    {
                        // If switching directories or resolving the path throws, the raw line is
                        // used as the path.
                        path = line;
                    }

                    // Returns on the first line, so only the first entry is hashed. An empty
                    // playlist falls through and the .m3u path itself is passed to the tool.
                    return HashFileWithRaHasher(valtalorRootPath, consoleId, path, out output);
                }
            }

            // ArgumentList passes each value as a single argument, so a file path containing
            // spaces reaches the tool intact.
            var info = new ProcessStartInfo(Path.Combine(valtalorRootPath, "ThirdParty", "RetroAchievements", "rahasher.exe"))
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            info.ArgumentList.Add(consoleId.ToString());
            info.ArgumentList.Add(filePath);
            var p = new Process { StartInfo = info, EnableRaisingEvents = true };
            p.Start();
            // Waits at most 1000 ms. On a timeout the process is killed and output is null, which
            // makes the method return false.
            if (p.WaitForExit(1000))
            {
                output = p.StandardOutput.ReadToEnd().Replace(Environment.NewLine, "").Trim();
            }
            else
            {
                output = null;
                p.Kill();
            }

            // Deletes the extracted folder in both the finished and the timed-out cases.
            if (!String.IsNullOrWhiteSpace(directoryToDelete))
            {
                Directory.Delete(directoryToDelete, true);
            }
            // Any nonblank standard output counts as success, whatever text it holds.
            return !String.IsNullOrWhiteSpace(output);
        }

        /// <summary>
        /// Reads up to 1024 bytes of IPL.TXT from track 1 and treats each line as naming a file.
        /// For every line whose first dot begins ".PRG", it appends that file's bytes. The MD5 of
        /// all appended bytes is the result.
        /// </summary>
        private static bool HashNeoGeoCdRom(string filePath, out String output)
        {
            var track = CdReader.OpenTrack(filePath, 1);

            if (track == null)
            {
                output = "Failed to read track!";
                return false;
            }

            int lba, file_size;
            lba = track.FindFileSector("IPL.TXT", out file_size);

            var buffer = track.ReadSector(lba, 1024); //IPL contains filenames

            if (buffer == null)
            {
                output = "Failed to read file sector!";
                return false;
            }

            // The last byte is forced to 0 so the scan below always meets a terminator inside the
            // buffer.
            buffer[buffer.Length - 1] = 0;

            var hashBytes = new List<byte>();

            var idx = 0;

            do
            {
                var startIndex = idx;

                // Finds the first '.' on the current line. A buffer with no further dot ends the
                // scan.
                while (idx < buffer.Length && buffer[idx] != '.')
                {
                    ++idx;
                }

                if (idx == buffer.Length)
                    break;

                // Takes the name from the line start through ".PRG". For example, a line starting
                // "A.PRG," yields "A.PRG". Lines with other extensions add nothing.
                if (System.Text.Encoding.UTF8.GetString(buffer,idx, 4) == ".PRG")
                {
                    idx += 4;

                    var filename = System.Text.Encoding.UTF8.GetString(buffer, startIndex, idx - startIndex);

                    lba = track.FindFileSector(filename, out file_size);
                    var data = track.ReadFile(lba, file_size);

                    // A file that cannot be read is skipped. If no .PRG file is read at all, the
                    // MD5 of empty input is returned as success.
                    if (data != null)
                        hashBytes.AddRange(data);
                }

                // Skips to the end of the line. The loop condition then stops at a 0 byte or at
                // 0x1A.
                while (idx < buffer.Length && buffer[idx] != '\n')
                {
                    ++idx;
                }

                if (idx == buffer.Length)
                    break;

                ++idx;
            } while (idx < buffer.Length && buffer[idx] != 0 && buffer[idx] != 0x1A);

            var md5 = MD5.Create();
            var hash = md5.ComputeHash(hashBytes.ToArray());
            output = HashToHexString(hash);
            return true;
        }

        /// <summary>
        /// A buffer that starts with "NES" followed by 0x1A has its first 16 bytes dropped before
        /// hashing.
        /// </summary>
        private static bool HashNesRom(byte[] buffer, out String output)
        {
            if (System.Text.Encoding.UTF8.GetString(buffer, 0, 3) == "NES" && buffer[3] == 0x1A)
            {
                var withoutHeader = new byte[buffer.Length - 16];
                Array.Copy(buffer, 16, withoutHeader, 0, withoutHeader.Length);
                buffer = withoutHeader;
            }

            return HashBuffer(buffer, out output);
        }

        /// <summary>
        /// The first byte picks the byte order: 0x80 keeps the data as it is, 0x37 swaps byte pairs
        /// and 0x40 reverses each 4-byte group. Any other first byte is rejected, and an empty
        /// buffer throws into HashFile's catch. After the reorder, all bytes are hashed.
        /// </summary>
        private static bool HashN64Rom(byte[] buffer, out String output)
        {
            if (buffer == null)
            {
                output = "Failed to read file!";
                return false;
            }

            var byteswapped = false;
            var littleEndian = false;

            if (buffer[0] == 0x37)
            {
                byteswapped = true; //Byte swapped
            }
            else if (buffer[0] == 0x40)
            {
                littleEndian = true; //Little endian
            }
            else if (buffer[0] != 0x80)
            {
                output = "File isn't a N64 rom!";
                return false;
            }

            var length = buffer.Length;
            var hashBytes = new List<byte>();
            var index = 0;

            // Works in 64 KiB chunks. For example, 150,000 bytes give two full chunks (131,072
            // bytes) and an 18,928-byte remainder handled below.
            while (length >= 65536) //Bytseswap and hash in 64k chunks
            {
                var n64Buffer = new byte[65536];

                Array.Copy(buffer, index, n64Buffer, 0, 65536);

                if (byteswapped)
                {
                    ByteSwap16(n64Buffer, 65536);
                }
                else if (littleEndian)
                {
                    ByteSwap32(n64Buffer, 65536);
                }

                hashBytes.AddRange(n64Buffer);
                length -= 65536;
                index += 65536;
            }

            if (length > 0) //Add remaining
            {
                var n64Buffer = new byte[length];

                Array.Copy(buffer, index, n64Buffer, 0, length);

                if (byteswapped)
                {
                    ByteSwap16(n64Buffer, length);
                }
                else if (littleEndian)
                {
                    ByteSwap32(n64Buffer, length);
                }

                hashBytes.AddRange(n64Buffer);
            }

            var md5 = MD5.Create();
            var hash = md5.ComputeHash(hashBytes.ToArray());
            output = HashToHexString(hash);
            return true;
        }

        /// <summary>
        /// Reads the 512-byte header, shifted 512 bytes into the file when the pattern below
        /// matches. It hashes the first 352 header bytes, then size9 bytes at romOffset, size7
        /// bytes at file7_offset and 0xA00 bytes at iconOffset.
        /// </summary>
        private static bool HashNdsRom(string filepath, out String output)
        {
            using (var fs = File.OpenRead(filepath))
            {
                var buffer = new byte[512];

                fs.Read(buffer, 0, 512);

                var offset = 0;

                //for homebrew roms that don't have headers
                if (buffer[0] == 0x2E && buffer[1] == 0x00 && buffer[2] == 0x00 && buffer[3] == 0xEA && buffer[176] == 0x44 && buffer[177] == 0x46 && buffer[178] == 0x96 && buffer[179] == 0x00)
                {
                    offset = 512;

                    fs.Seek(offset, SeekOrigin.Begin); //Re-read
                    fs.Read(buffer, 0, 512);
                }

                // Each field is a 32-bit little-endian value read from the header. For example,
                // bytes 00 40 00 00 at 32 give romOffset 0x4000.
                var romOffset = (buffer[0 + 32]) | (buffer[1 + 32] << 8) | (buffer[2 + 32] << 16) | (buffer[3 + 32] << 24);
                var size9 = (buffer[0 + 44]) | (buffer[1 + 44] << 8) | (buffer[2 + 44] << 16) | (buffer[3 + 44] << 24);
                var file7_offset = (buffer[0 + 48]) | (buffer[1 + 48] << 8) | (buffer[2 + 48] << 16) | (buffer[3 + 48] << 24);
                var size7 = (buffer[0 + 60]) | (buffer[1 + 60] << 8) | (buffer[2 + 60] << 16) | (buffer[3 + 60] << 24);
                var iconOffset = (buffer[0 + 104]) | (buffer[1 + 104] << 8) | (buffer[2 + 104] << 16) | (buffer[3 + 104] << 24);

                // Rejects headers whose two sizes total more than 16 MiB (16,777,216 bytes).
                if ((size9 + size7) > (16 * 1024 * 1024))
                {
                    output = "Not a NDS rom!";
                    return false;
                }

                // Shrinks to 352 bytes, so only that part of the header is hashed.
                Array.Resize(ref buffer, 352);

                var hashBytes = new List<byte>();
                hashBytes.AddRange(buffer);

                buffer = new byte[size9];

                fs.Seek(romOffset + offset, SeekOrigin.Begin);

                fs.Read(buffer, 0, size9);

                hashBytes.AddRange(buffer);

                buffer = new byte[size7];

                fs.Seek(file7_offset + offset, SeekOrigin.Begin);
                fs.Read(buffer, 0, size7);

                hashBytes.AddRange(buffer);

                buffer = new byte[0x0A00];

                fs.Seek(iconOffset + offset, SeekOrigin.Begin);
                int amount = fs.Read(buffer, 0, 0x0A00);

                // A short read near the end of the file leaves the rest of the 0x0A00 (2560) bytes
                // zeroed, so the block always adds 2560 bytes.
                if (amount < 0x0A00)
                {
                    for (int i = amount; i < 0x0A00; ++i)
                        buffer[i] = 0;
                }

                hashBytes.AddRange(buffer);

                var md5 = MD5.Create();
                var hash = md5.ComputeHash(hashBytes.ToArray());
                output = HashToHexString(hash);
                return true;
            }
        }

        private static bool HashPcEngineRom(byte[] buffer, out String output)
        {
            // Rounds the length down to a multiple of 128 KiB. A remainder of exactly 512 means a
            // header is dropped. For example, 262,656 bytes = 2 × 131,072 + 512.
            var size = ((UInt32)buffer.Length / (128 * 1024)) * (128 * 1024);

            if ((buffer.Length - size) == 512)
            {
                var withoutHeader = new byte[buffer.Length - 512];
                Array.Copy(buffer, 512, withoutHeader, 0, withoutHeader.Length);
                buffer = withoutHeader;
            }

            return HashBuffer(buffer, out output);
        }

        /// <summary>
        /// Looks for "PC-FX:Hu_CD-ROM" in the first sector of the largest track, then of track 2.
        /// On a match it hashes 128 bytes of program info plus the sectors they point to. Otherwise
        /// it passes the image to HashPcEngineCdRom.
        /// </summary>
        private static bool HashPcFxCd(string filePath, out String output)
        {
            //Data track
            var track = CdReader.OpenTrack(filePath, CdReader.LargestCdTrack);

            if (track == null)
            {
                output = "Failed to find data track!";
                return false;
            }

            var buffer = track.ReadFirstTrackSector(32);

            if (System.Text.Encoding.UTF8.GetString(buffer, 0, 15) != "PC-FX:Hu_CD-ROM")
            {
                track = CdReader.OpenTrack(filePath, 2);

                if (track == null)
                {
                    output = "Failed to find data track!";
                    return false;
                }

                buffer = track.ReadFirstTrackSector(32);
            }

            if (System.Text.Encoding.UTF8.GetString(buffer, 0, 15) == "PC-FX:Hu_CD-ROM")
            {
                // Reads the sector after the track start plus pregap. A missing FirstSector counts
                // as 0.
                buffer = track.ReadSector((track.FirstSector ?? 0) + track.PreGapSectors + 1, 128); //PRG info

                var hashBytes = new List<byte>();
                hashBytes.AddRange(buffer);

                // Both values are 24-bit little-endian. The start is relative to the track, which
                // is why the track start and pregap are added to lba below.
                var lba = (buffer[34] << 16) + (buffer[33] << 8) + buffer[32];
                var file_size = (buffer[38] << 16) + (buffer[37] << 8) + buffer[36];

                lba += (track.FirstSector ?? 0) + track.PreGapSectors;

                // Counts down in 2048-byte sectors, so file_size here is a sector count. For
                // example, 3 reads three sectors.
                while (file_size > 0)
                {
                    buffer = track.ReadSector(lba, 2048);
                    hashBytes.AddRange(buffer);
                    ++lba;
                    file_size--;
                }

                var md5 = MD5.Create();
                var hash = md5.ComputeHash(hashBytes.ToArray());
                output = HashToHexString(hash);
                return true;
            }

            //Fallback to HuCD
            return HashPcEngineCdRom(filePath, out output);
        }

        /// <summary>
        /// Reads 128 bytes (header and IPL) from the sector after the first data track's start and
        /// pregap. A "PC Engine CD-ROM SYSTEM" marker selects the sector-count format; any other
        /// data makes it read BOOT.BIN through the file system.
        /// </summary>
        private static bool HashPcEngineCdRom(string filePath, out String output)
        {
            var track = CdReader.OpenTrack(filePath, CdReader.FirstDataCdTrack);

            if (track == null)
            {
                output = "Failed to find data track!";
                return false;
            }

            if (!track.FirstSector.HasValue)
            {
                output = "Not a PC Engine CD rom!";
                return false;
            }

            var data = track.ReadSector(track.FirstSector.Value + track.PreGapSectors + 1, 128); //Header + IPL

            if (data == null || data.Length != 128)
            {
                output = "Not a PC Engine CD rom!";
                return false;
            }

            var hashBytes = new List<byte>();

            int lba, file_size;

            // In this format, 22 bytes (106..127) are hashed. They are followed by data[3] sectors
            // starting at the 24-bit big-endian sector in bytes 0..2, which is relative to the
            // track start.
            if (System.Text.Encoding.UTF8.GetString(data, 32, 23) == "PC Engine CD-ROM SYSTEM")
            {
                for (int i = 106; i < 128; ++i)
                    hashBytes.Add(data[i]);

                lba = (data[0] << 16) + (data[1] << 8) + data[2];
                lba += track.FirstSector.Value + track.PreGapSectors;
                file_size = data[3];

                while (file_size > 0)
                {
                    data = track.ReadSector(lba, 0x0800);

                    if (data == null)
                    {
                        output = "Failed to read sector!";
                        return false;
                    }

                    hashBytes.AddRange(data);
                    ++lba;
                    --file_size;
                }
            }
            else
            {
                // A return of -1 means BOOT.BIN is absent. Sizes of MaxBufferSize or more are also
                // rejected.
                lba = track.FindFileSector("BOOT.BIN", out file_size);

                if (lba == -1 || file_size >= MaxBufferSize)
                {
                    output = "Not a PC Engine CD rom!";
                    return false;
                }

                // Full sectors first, then the rest. For example, 3000 bytes read one 2048-byte
                // sector and then a 952-byte remainder.
                while (file_size >= 0x0800)
                {
                    data = track.ReadSector(lba, 0x0800);

                    hashBytes.AddRange(data);
                    ++lba;
                    file_size -= 0x0800;
                }

                if (file_size > 0)
                {
                    data = track.ReadSector(lba, file_size);
                    hashBytes.AddRange(data);
                }
            }

            var md5 = MD5.Create();
            var hash = md5.ComputeHash(hashBytes.ToArray());
            output = HashToHexString(hash);
            return true;
        }

        /// <summary>
        /// Uses only the first line of the playlist. A relative path is resolved against the
        /// playlist's folder by switching the process current directory and then restoring the
        /// earlier one. The result is handed back to HashFile, so a first entry that is itself a
        /// .m3u recurses again.
        /// </summary>
        private static bool HashPlaylist(string consoleId, string filePath, out String output)
        {
            var firstPath = File.ReadLines(filePath).FirstOrDefault();

            if (String.IsNullOrWhiteSpace(firstPath))
            {
                output = "No elements in M3U!";
                return false;
            }

            if (!Path.IsPathRooted(firstPath))
            {
                //Path is relative to m3u
                var cwd = Directory.GetCurrentDirectory();
                Directory.SetCurrentDirectory(Path.GetDirectoryName(filePath));
                firstPath = Path.GetFullPath(firstPath);
                Directory.SetCurrentDirectory(cwd);
            }

            if (!File.Exists(firstPath))
            {
                output = "File in M3U doesn't exist!";
                return false;
            }

            return HashFile(consoleId, firstPath, out output);
        }

        /// <summary>
        /// Finds the executable through FindPlaystationExecutable with "BOOT" and "cdrom:", falling
        /// back to PSX.EXE. The hashed data is the UTF-8 bytes of the path it reported, followed by
        /// the executable's bytes.
        /// </summary>
        private static bool HashPlaystation(string filePath, out String output)
        {
            var track = CdReader.OpenTrack(filePath, 1);

            if (track == null)
            {
                output = "Could not open track";
                return false;
            }

            int lba, file_size;
            string path;

            lba = track.FindPlaystationExecutable("BOOT", "cdrom:", out path, out file_size);

            if (lba < 0)
            {
                //look for PSX.EXE
                lba = track.FindFileSector("PSX.EXE", out file_size);
            }

            if (lba < 0)
            {
                output = "Could not locate primary executable";
                return false;
            }

            // The first 32 bytes are read to check for a "PS-X EXE" header.
            var buffer = track.ReadSector(lba, 32);

            if (buffer == null || buffer.Length < 32)
            {
                output = "Could not read primary executable";
                return false;
            }

            if (System.Text.Encoding.UTF8.GetString(buffer, 0, 8) == "PS-X EXE")
            {
                // For that header, the size is the 32-bit little-endian value at bytes 28..31 plus
                // 0x800. For example, 00 10 00 00 gives 4096 + 2048 = 6144.
                file_size = (buffer[31] << 24) + (buffer[30] << 16) + (buffer[29] << 8) + buffer[28] + 0x800;
            }

            var exeBuffer = new List<byte>();
            exeBuffer.AddRange(Encoding.UTF8.GetBytes(path));

            buffer = track.ReadFile(lba, file_size);
            exeBuffer.AddRange(buffer);

            var md5 = MD5.Create();
            var hash = md5.ComputeHash(exeBuffer.ToArray());
            output = HashToHexString(hash);
            return true;
        }

        /// <summary>
        /// Works like HashPlaystation but with "BOOT2" and "cdrom0:", and without a PSX.EXE
        /// fallback. The hashed data is the path bytes followed by the executable bytes.
        /// </summary>
        private static bool HashPlaystationTwo(string filePath, out String output)
        {
            var track = CdReader.OpenTrack(filePath, 1);

            if (track == null)
            {
                output = "Could not open track";
                return false;
            }

            int lba, file_size;
            string path;

            lba = track.FindPlaystationExecutable("BOOT2", "cdrom0:", out path, out file_size);

            if (lba < 0)
            {
                output = "Could not locate primary executable";
                return false;
            }

            // A read of file_size bytes at lba must return at least that many bytes before the
            // file is read again below for hashing.
            var buffer = track.ReadSector(lba, file_size);

            if (buffer == null || buffer.Length < file_size)
            {
                output = "Could not read primary executable";
                return false;
            }

            var exeBuffer = new List<byte>();
            exeBuffer.AddRange(Encoding.UTF8.GetBytes(path));

            buffer = track.ReadFile(lba, file_size);
            exeBuffer.AddRange(buffer);

            var md5 = MD5.Create();
            var hash = md5.ComputeHash(exeBuffer.ToArray());
            output = HashToHexString(hash);
            return true;
        }

        /// <summary>
        /// Hashes the bytes of PSP_GAME\PARAM.SFO followed by the bytes of
        /// PSP_GAME\SYSDIR\EBOOT.BIN. The method fails if either file cannot be found on track 1.
        /// </summary>
        private static bool HashPsp(string filePath, out String output)
        {
            var track = CdReader.OpenTrack(filePath, 1);

            if (track == null)
            {
                output = "Could not open track";
                return false;
            }

            int lba, file_size;

            lba = track.FindFileSector("PSP_GAME\\PARAM.SFO", out file_size);

            if (lba < 0)
            {
                output = "Not a PSP game disc";
                return false;
            }

            var buffer = track.ReadFile(lba, file_size);
            var hashBytes = new List<byte>();
            hashBytes.AddRange(buffer);

            lba = track.FindFileSector("PSP_GAME\\SYSDIR\\EBOOT.BIN", out file_size);

            if (lba < 0)
            {
                output = "Could not find the primary executable";
                return false;
            }

            buffer = track.ReadFile(lba, file_size);
            hashBytes.AddRange(buffer);

            var md5 = MD5.Create();
            var hash = md5.ComputeHash(hashBytes.ToArray());
            output = HashToHexString(hash);
            return true;
        }

        private static bool HashSnesRom(byte[] buffer, out String output)
        {
            // Uses the same 512-byte header rule as HashPcEngineRom. For example, 1,049,088 bytes
            // = 8 × 131,072 + 512, so 512 bytes are dropped.
            var size = ((UInt32)buffer.Length / (128 * 1024)) * (128 * 1024);

            if ((buffer.Length - size) == 512)
            {
                var withoutHeader = new byte[buffer.Length - 512];
                Array.Copy(buffer, 512, withoutHeader, 0, withoutHeader.Length);
                buffer = withoutHeader;
            }

            return HashBuffer(buffer, out output);
        }

        /// <summary>
        /// Maps each byte to a char 0..255 and encodes back with Latin1, so every byte other than a
        /// line break hashes unchanged.
        /// </summary>
        private static bool HashTextFile(byte[] buffer, out String output)
        {
            var text = new StringBuilder();

            for (int i = 0; i < buffer.Length; ++i)
            {
                // Each byte becomes one char and is hashed back as that one byte. CR LF, and CR
                // or LF alone, each become "\n", so "a\r\nb" hashes as "a\nb".
                var c = (char)buffer[i];

                if (c == '\r' && i + 1 < buffer.Length && buffer[i + 1] == '\n')
                {
                    continue;
                }

                if (c == '\n' || c == '\r')
                {
                    text.Append("\n");
                }
                else
                {
                    text.Append(c);
                }
            }

            var md5 = MD5.Create();
            var hash = md5.ComputeHash(Encoding.Latin1.GetBytes(text.ToString()));
            output = HashToHexString(hash);
            return true;
        }

        /// <summary>
        /// Allocates 64 MiB and makes one Read call, then trims the buffer to the count that call
        /// returned. Content beyond MaxBufferSize is not read.
        /// </summary>
        private static byte[] ReadFile(string filePath)
        {
            var buffer = new byte[MaxBufferSize];

            using (var stream = File.OpenRead(filePath))
            {
                var count = stream.Read(buffer, 0, MaxBufferSize);

                if (count < MaxBufferSize)
                {
                    Array.Resize(ref buffer, count);
                }
            }

            return buffer;
        }
    }
}
