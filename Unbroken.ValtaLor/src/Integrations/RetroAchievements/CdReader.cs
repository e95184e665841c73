/*
 * Finds and reads game data on CD images given either as a bare .bin or as a .cue sheet that names
 * one or more bin files. OpenTrack picks the path by extension: a cue sheet is scanned byte by
 * byte into CdTrack records until the wanted track is reached, and a bare bin is treated as a
 * single track. Both paths then probe the bin at sector 16 to learn the sector stride, the header
 * size and the track's first sector number, and fall back to the cue mode or the file length when
 * the probe finds nothing. A CdTrack returned this way maps sector numbers to byte offsets for
 * ReadSector, and FindFileSector, ReadFile and FindPlaystationExecutable build on that to walk ISO
 * 9660 directories and read files. ChdMetadata is a separate plain data holder with no logic of
 * its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Unbroken.ValtaLor.Integrations.RetroAchievements {
  /// <summary>
  /// Provides access to data in CD tracks.
  /// </summary>
  public static class CdReader {
    /// <summary>
    /// Track selectors are negative so they can never equal a real 1-based track number parsed from
    /// a cue sheet.
    /// </summary>
    public const int FirstDataCdTrack = -1;
    public const int LastCdTrack = -2;
    public const int LargestCdTrack = -3;
    public const int FirstOfSecondSessionCdTrack = -4;

    /// <summary>
    /// Compares two byte buffers.
    /// </summary>
    /// <param name="first">First buffer.</param>
    /// <param name="second">Second buffer.</param>
    /// <param name="positions">Number of positions in the buffers to compare.</param>
    /// <returns>
    /// <c>true</c> if all positions are equal, <c>false</c> if any are different.
    /// </returns>
    public static bool AreEqual(byte[] first, byte[] second, int positions) {
      // The same reference, including both being null, counts as equal before any length checks.
      if (first == second) {
        return true;
      }

      if (first == null || second == null) {
        return false;
      }

      // A buffer shorter than the compared span gives false instead of an index exception, e.g. a
      // 10-byte buffer compared over 12 positions.
      if (first.Length < positions || second.Length < positions) {
        return false;
      }

      for (var i = 0; i < positions; i++) {
        if (first[i] != second[i]) {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Probes the track's bin file with a 32-byte read at sector 16 past the pregap, where an ISO
    /// 9660 volume descriptor sits. It tries a 2352-byte stride first, then 2336, checking for the
    /// 12-byte CD sync pattern, and finally 2048 by looking for "CD001". It returns null only when
    /// there is no file name; otherwise it returns the same track, with SectorSize left at 0 if no
    /// layout matched.
    /// </summary>
    private static CdTrack DetermineSectorSize(string cueFilePath, CdTrack track) {
      var filename = track?.FileName;

      if (string.IsNullOrWhiteSpace(filename)) {
        return null;
      }

      const int preSectors = 16;
      var modePattern = new byte[]
        { 0x00, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0x00 };

      long sectorOffset = preSectors + track.PreGapSectors;

      // Resetting to 0 lets OpenBinFile and OpenBinTrack tell "probe failed" apart from a size the
      // cue sheet supplied.
      track.SectorSize = 0;
      track.SectorHeaderSize = 0;
      track.RawDataSize = 2048;

      // Relative bin names in a cue sheet are resolved against the cue's folder by briefly
      // switching the process-wide working directory and then restoring it. The absolute path is
      // stored so later reads don't depend on the working directory.
      if (cueFilePath != null && !Path.IsPathRooted(filename)) {
        var currentFolder = Directory.GetCurrentDirectory();

        Directory.SetCurrentDirectory(Path.GetDirectoryName(cueFilePath));

        filename = Path.GetFullPath(filename);
        track.FileName = filename;

        Directory.SetCurrentDirectory(currentFolder);
      }

      using (var binFile = File.OpenRead(filename)) {
        var buffer = new byte[32];

        binFile.Seek(sectorOffset * 2352 + track.FileTrackOffset, SeekOrigin.Begin);

        // A file too short to hold sector 16 returns the track with SectorSize 0.
        if (binFile.Read(buffer, 0, 32) < 32) {
          return track;
        }

        if (AreEqual(buffer, modePattern, 12)) {
          track.SectorSize = 2352;
          // "CD001" at byte 25 means a 24-byte header (sync, address, mode and subheader) precedes
          // the descriptor type byte at 24; otherwise the 16-byte header is assumed.
          track.SectorHeaderSize = System.Text.Encoding.UTF8.GetString(buffer, 25, 5) == "CD001" ? 24 : 16;

          // Header address bytes are BCD, so 0x16 reads as 16.
          var minute = ((buffer[12] >> 4) * 10) + (buffer[12] & 0x0F);
          var second = ((buffer[13] >> 4) * 10) + (buffer[13] & 0x0F);
          var frame = ((buffer[14] >> 4) * 10) + (buffer[14] & 0x0F);
          // Subtracting 150 turns the MSF address into a sector number, since MSF 00:02:00 is
          // sector 0. For example, 00:02:16 gives (0*60+2)*75+16-150 = 16, and with no pregap
          // FirstSector becomes 16-16 = 0.
          var frameIndex = (minute * 60 + second) * 75 + frame - 150;
          track.FirstSector = frameIndex - (int)sectorOffset;

          return track;
        }

        binFile.Seek(sectorOffset * 2336 + track.FileTrackOffset, SeekOrigin.Begin);
        if (binFile.Read(buffer, 0, 32) <= 0) {
          return track;
        }

        if (AreEqual(buffer, modePattern, 12)) {
          track.SectorSize = 2336;
          track.SectorHeaderSize = System.Text.Encoding.UTF8.GetString(buffer, 25, 5) == "CD001" ? 24 : 16;

          var minute = ((buffer[12] >> 4) * 10) + (buffer[12] & 0x0F);
          var second = ((buffer[13] >> 4) * 10) + (buffer[13] & 0x0F);
          var frame = ((buffer[14] >> 4) * 10) + (buffer[14] & 0x0F);
          var frameIndex = (((minute * 60) + second) * 75) + frame - 150;
          track.FirstSector = frameIndex - (int)sectorOffset;

          return track;
        }

        binFile.Seek(sectorOffset * 2048 + track.FileTrackOffset, SeekOrigin.Begin);
        if (binFile.Read(buffer, 0, 32) <= 0) {
          return track;
        }

        // A cooked 2048-byte image has no sync or header, so the descriptor type byte is at 0 and
        // "CD001" starts at byte 1.
        if (System.Text.Encoding.UTF8.GetString(buffer, 1, 5) == "CD001") {
          track.SectorSize = 2048;
          track.SectorHeaderSize = 0;
        }
      }
      return track;
    }

    /// <summary>
    /// When the probe could not tell the layout, the cue mode string, built in OpenCueTrack as
    /// "MODEn/" plus the size digits, chooses the stride and header size. An unknown mode gives
    /// null.
    /// </summary>
    private static CdTrack OpenBinFile(string cueFilePath, CdTrack track) {
      var readTrack = DetermineSectorSize(cueFilePath, track);
      if (readTrack == null)
        return null;

      if (readTrack.SectorSize == 0) {
        if (readTrack?.Mode == "MODE2/2352") {
          readTrack.SectorSize = 2352;
          readTrack.SectorHeaderSize = 24;
        }
        else if (readTrack?.Mode == "MODE1/2048") {
          readTrack.SectorSize = 2048;
          readTrack.SectorHeaderSize = 0;
        }
        else if (readTrack?.Mode == "MODE2/2336") {
          readTrack.SectorSize = 2336;
          readTrack.SectorHeaderSize = 8;
        }
        else if (readTrack?.Mode == "MODE1/2352") {
          readTrack.SectorSize = 2352;
          readTrack.SectorHeaderSize = 16;
        }
        else if (readTrack?.Mode == "AUDIO") {
          readTrack.SectorSize = 2352;
          readTrack.SectorHeaderSize = 0;
          // Audio sectors have no header, so the whole 2352-byte frame is returned as data.
          readTrack.RawDataSize = 2352; // override read length from 2048 to 2352
        }
      }

      if (readTrack.SectorSize == 0)
        return null;

      return readTrack;
    }

    private static CdTrack OpenBinTrack(string filePath, int track) {
      // A bare bin holds only track 1, which is also its first data, last and largest track; it has
      // no second session.
      if (track > 1 || track == FirstOfSecondSessionCdTrack)
        return null;

      // Passing no cue path makes DetermineSectorSize use filePath exactly as given.
      var readTrack = new CdTrack { FileName = filePath, TrackNumber = track };
      readTrack = DetermineSectorSize(null, readTrack);

      // Without a recognisable sector 16, the stride is guessed from the file length, tried in the
      // order 2352, 2048, 2336. A zero-length file divides by all three and gets 2352.
      if (readTrack.SectorSize == 0) {
        var binFileInfo = new FileInfo(filePath);
        if (binFileInfo.Length % 2352 == 0) {
          readTrack.SectorSize = 2352;
          readTrack.SectorHeaderSize = 24;
          return readTrack;
        }

        if (binFileInfo.Length % 2048 == 0) {
          readTrack.SectorSize = 2048;
          readTrack.SectorHeaderSize = 0;
          return readTrack;
        }

        if (binFileInfo.Length % 2336 == 0) {
          readTrack.SectorSize = 2336;
          readTrack.SectorHeaderSize = 8;
          return readTrack;
        }

        return null;
      }

      return readTrack;
    }

    /// <summary>
    /// Scans the cue sheet one byte at a time, filling currentTrack and pushing the previous one
    /// onto tracks whenever a new FILE or TRACK starts. It stops at the INDEX 01 of the wanted
    /// track. If nothing matches, as with LastCdTrack or a number absent from the sheet, it runs to
    /// the end and the last track parsed is opened. A malformed number anywhere gives null.
    /// </summary>
    private static CdTrack OpenCueTrack(string filePath, int track) {
      var content = File.ReadAllBytes(filePath);
      var length = content.Length;

      var tracks = new List<CdTrack>();
      var currentTrack = new CdTrack();
      var requiredSession = 1;

      for (var i = 0; i < length; ++i) {
        if (content[i] == ' ')
          continue;

        // At least six bytes must remain, because the keyword tests below read up to six bytes.
        if (length - i < 6)
          break;

        if (System.Text.Encoding.UTF8.GetString(content, i, 5) == "FILE ") {
          if (currentTrack.TrackNumber != 0) {
            tracks.Add(currentTrack);
            currentTrack = new CdTrack();
          }

          i += 5;
          var filename = new System.Text.StringBuilder();
          // After the name, the file type word on the same line is not a keyword, so the catch-all
          // branch skips it to the end of the line.
          if (content[i] == '\"') {
            ++i;
            while (i < length && content[i] != '\"' && content[i] != '\n' && content[i] != '\r')
              filename.Append((char)content[i++]);
          }
          else {
            while (i < length && content[i] != ' ' && content[i] != '\n' && content[i] != '\r')
              filename.Append((char)content[i++]);
          }

          currentTrack.FileName = filename.ToString();
        }
        else if (System.Text.Encoding.UTF8.GetString(content, i, 6) == "TRACK ") {
          // A track without a FILE line of its own lies in the file named before it.
          if (currentTrack.TrackNumber != 0) {
            tracks.Add(currentTrack);
            currentTrack = new CdTrack { FileName = currentTrack.FileName };
          }

          i += 6;
          var trackNumber = new System.Text.StringBuilder();
          while (i < length && content[i] != ' ' && content[i] != '\n' && content[i] != '\r')
            trackNumber.Append((char)content[i++]);

          if (!int.TryParse(trackNumber.ToString(), out var num))
            return null;

          // Skips the single space between the track number and its type.
          ++i;
          currentTrack.TrackNumber = num;

          if (System.Text.Encoding.UTF8.GetString(content, i, 4) == "MODE") {
            currentTrack.IsData = true;
            // Only the first six bytes, such as "MODE1/", are taken here, and the size digits are
            // appended below, so "MODE1/2352" yields Mode "MODE1/2352" and SectorSize 2352.
            currentTrack.Mode = System.Text.Encoding.UTF8.GetString(content, i, 6);
            i += 6;

            trackNumber.Clear();
            while (i < length && content[i] != ' ' && content[i] != '\n' && content[i] != '\r')
              trackNumber.Append((char)content[i++]);

            if (!uint.TryParse(trackNumber.ToString(), out var sectorSize))
              return null;

            currentTrack.Mode += trackNumber.ToString();
            currentTrack.SectorSize = sectorSize;
          }
          else {
            currentTrack.Mode = "AUDIO";
            currentTrack.SectorSize = 2352;
          }
        }
        else if (System.Text.Encoding.UTF8.GetString(content, i, 6) == "INDEX ") {
          i += 6;
          var indexDigits = new System.Text.StringBuilder();
          while (i < length && content[i] != ' ' && content[i] != '\n' && content[i] != '\r')
            indexDigits.Append((char)content[i++]);

          if (!int.TryParse(indexDigits.ToString(), out var indexNumber))
            return null;

          i++;

          // Times are fixed two-digit mm:ss:ff fields, so the offsets step over each colon.
          if (!int.TryParse(System.Text.Encoding.UTF8.GetString(content, i, 2), out var m))
            return null;
          i += 3; // mm:
          if (!int.TryParse(System.Text.Encoding.UTF8.GetString(content, i, 2), out var s))
            return null;
          i += 3; // ss:
          if (!int.TryParse(System.Text.Encoding.UTF8.GetString(content, i, 2), out var f))
            return null;
          i += 2; // ff.

          var position = ((m * 60) + s) * 75 + f;
          // The first INDEX seen for a track, usually 00, sets its start, and INDEX 01 later sets
          // the pregap. For example, INDEX 00 03:10:00 gives 14250 and INDEX 01 03:12:00 gives
          // 14400, so PreGapSectors is 150.
          if (!currentTrack.FirstSector.HasValue) {
            currentTrack.FirstSector = position;

            if (tracks.Any()) {
              // block merging with previous track if filename's the same
              var prevTrack = tracks[tracks.Count - 1];
              if (prevTrack.FileName == currentTrack.FileName) {
                // Cue times are relative to each bin file, so sector counts and byte offsets only
                // carry over when two tracks share a file. With the previous track at 0, this one
                // at 14250 and stride 2352, FileTrackOffset becomes 33,516,000.
                prevTrack.SectorCount = !prevTrack.FirstSector.HasValue ? 0 : currentTrack.FirstSector.Value - prevTrack.FirstSector.Value;

                currentTrack.FileTrackOffset = prevTrack.FileTrackOffset + prevTrack.SectorCount * prevTrack.SectorSize;
              }
            }
          }

          if (indexNumber != 1)
            continue;

          currentTrack.PreGapSectors = position - currentTrack.FirstSector.Value;

          // Matching happens only at INDEX 01, so the pregap is known before the scan stops.
          if (currentTrack.TrackNumber == track || (track == FirstDataCdTrack && currentTrack.IsData)) {
            break;
          }

          // Stops at the first track whose INDEX 01 comes after a "REM SESSION 2" line.
          if (track == FirstOfSecondSessionCdTrack && requiredSession == 2) {
            break;
          }
        }
        else if (System.Text.Encoding.UTF8.GetString(content, i, 4) == "REM ") {
          i += 4;

          // skip whitespace
          while (i < content.Length && content[i] == ' ') {
            i++;
          }

          // Other REM comments are left to the catch-all branch on later iterations, which skips
          // them to the end of the line.
          if (System.Text.Encoding.UTF8.GetString(content, i, 8) != "SESSION ") {
            continue;
          }

          i += 8;

          var digits = new System.Text.StringBuilder();
          while (i < length && content[i] != ' ' && content[i] != '\n' && content[i] != '\r') {
            digits.Append((char)content[i++]);
          }

          if (!int.TryParse(digits.ToString(), out requiredSession)) {
            return null;
          }
        }
        else {
          // Unknown lines are skipped up to the newline, and the loop's increment steps past it.
          while (i < length && content[i] != '\n') {
            ++i;
          }
        }
      }

      // The cue path is passed so relative bin names resolve against its folder. A sheet with no
      // FILE line leaves FileName null, which gives null.
      return OpenBinFile(filePath, currentTrack);
    }

    /// <summary>
    /// Open game track data as a <see cref="CdTrack" />
    /// </summary>
    /// <param name="filePath">Path to (.bin|.cue) file</param>
    /// <param name="track">1-based track number (or one of
    /// <see cref="FirstDataCdTrack" />, <see cref="LastCdTrack" />, <see cref="LargestCdTrack" />, <see cref="FirstOfSecondSessionCdTrack" />
    /// </param>
    public static CdTrack OpenTrack(string filePath, int track) {
      // The extension test ignores case, and every non-cue path is read as a bare bin.
      if (filePath.EndsWith(".cue", StringComparison.InvariantCultureIgnoreCase)) {
        return OpenCueTrack(filePath, track);
      }

      return OpenBinTrack(filePath, track);
    }

    /// <summary>
    /// Describes one track's place in a bin file. FileTrackOffset is the byte where the track
    /// starts, SectorSize is the stride between sectors, and SectorHeaderSize is the number of
    /// bytes skipped at the start of each sector. RawDataSize is how many bytes each sector
    /// contributes to a read, and FirstSector is the sector number that maps to FileTrackOffset.
    /// </summary>
    public class CdTrack {
      public string FileName { get; set; }

      public long FileTrackOffset { get; set; }

      public int? FirstSector { get; set; }

      public bool IsData { get; set; }

      public string Mode { get; set; }

      public int PreGapSectors { get; set; }

      public int RawDataSize { get; set; }

      public int SectorCount { get; set; }

      public int SectorHeaderSize { get; set; }

      public uint SectorSize { get; set; }

      public int TrackNumber { get; set; }

      /// <summary>
      /// Gets the readable sector that contains the file with the given name.
      /// Populates <paramref name="fileSize"/> with the file's size in bytes.
      /// </summary>
      public int FindFileSector(string filename, out int fileSize) {
        // Returns a sector number on the disc, or -1, and walks ISO 9660 directory records. A path
        // with backslashes is resolved one directory at a time by recursion.
        fileSize = 0;

        if (filename == null) {
          return -1;
        }

        int directorySector;
        var directorySectorCount = 0;
        var name = filename;
        byte[] buffer;
        int offset;

        if (filename.Contains('\\')) {
          // find the containing directory first
          var directoryName = filename.Substring(0, filename.LastIndexOf('\\'));
          name = filename.Substring(filename.LastIndexOf('\\') + 1);
          // The directory's own data length is not read on this path, so directorySectorCount
          // stays 0 and only the directory's first sector is searched.
          directorySector = FindFileSector(directoryName, out fileSize);
        }
        else {
          // find file in root directory, using the primary volume descriptor
          buffer = ReadSector(FirstSector.GetValueOrDefault() + PreGapSectors + 16, 256);
          if (buffer == null || buffer.Length < 168) {
            return -1;
          }

          directorySector = buffer[158] | (buffer[159] << 8) | (buffer[160] << 16);

          var logicalBlockSize = buffer[128] | (buffer[129] << 8);
          if (logicalBlockSize == 0) {
            directorySectorCount = 1;
          }
          else {
            // The directory length in bytes divided by the block size gives its sector count, e.g.
            // 4096 / 2048 = 2.
            directorySectorCount = buffer[166] | (buffer[167] << 8);
            directorySectorCount /= logicalBlockSize;
          }
        }

        buffer = ReadSector(directorySector, 2048);
        offset = 0;
        while (buffer != null) {
          // the next entry cannot cross sector boundaries. if a record does not fit into the remainder of the
          // sector, it's padded with 0x00 until the next sector.
          if (offset + 33 + name.Length >= buffer.Length) {
            if (directorySectorCount <= 1) {
              break;
            }

            --directorySectorCount;
            ++directorySector;
            buffer = ReadSector(directorySector, 2048);
            offset = 0;
          }
          else {
            // A record matches when the name length is equal or a ';' version suffix follows the
            // name. For example, "SYSTEM.CNF;1" is 12 bytes long but has ';' right after the
            // 10-byte "SYSTEM.CNF".
            if (buffer[offset + 32] == name.Length || buffer[offset + 33 + name.Length] == ';') {
              if (System.Text.Encoding.UTF8.GetString(buffer, offset + 33, name.Length) == name) {
                // The extent sector is at record bytes 2 to 4 and the file size at bytes 10 to 13,
                // both little-endian.
                directorySector = buffer[offset + 2] | (buffer[offset + 3] << 8) | (buffer[offset + 4] << 16);
                fileSize = buffer[offset + 10] | (buffer[offset + 11] << 8) | (buffer[offset + 12] << 16) | (buffer[offset + 13] << 24);
                return directorySector;
              }
            }

            // A zero record length means the rest of the sector is padding.
            if (buffer[offset] == 0) {
              offset = buffer.Length;
              continue;
            }

            offset += buffer[offset];
          }
        }

        return -1;
      }

      public int FindPlaystationExecutable(string bootKey, string prefix, out string executableName, out int fileSize) {
        executableName = string.Empty;
        fileSize = 0;

        // Reads the boot configuration from the root directory and looks for a line that begins
        // with bootKey. After the key it skips spaces and '=', strips prefix and one backslash,
        // and takes the name up to a space or ';'. For example, with key "BOOT" and prefix
        // "cdrom:", "BOOT = cdrom:\MAIN.EXE;1" gives "MAIN.EXE".
        var fileSector = FindFileSector("SYSTEM.CNF", out var _);
        if (fileSector < 0) {
          return -1;
        }

        var buffer = ReadSector(fileSector, 2047);
        try {
          for (var offset = 0; offset < buffer.Length; ++offset) {
            if (System.Text.Encoding.UTF8.GetString(buffer, offset, bootKey.Length) != bootKey) {
              // A line that doesn't start with the key is skipped to its newline, and the loop
              // increment moves past it, so the key is only matched at line starts.
              while (offset < buffer.Length && buffer[offset] != '\n') {
                ++offset;
              }

              continue;
            }

            offset += bootKey.Length;

            while (offset < buffer.Length && (buffer[offset] == ' ' || buffer[offset] == '='))
              ++offset;

            if (offset >= buffer.Length) {
              return -1;
            }

            if (System.Text.Encoding.UTF8.GetString(buffer, offset, prefix.Length) == prefix) {
              offset += prefix.Length;
            }

            if (buffer[offset] == '\\') {
              ++offset;
            }

            var start = offset;

            while (buffer[offset] != ' ' && buffer[offset] != ';')
              ++offset;

            executableName = System.Text.Encoding.UTF8.GetString(buffer, start, offset - start);
            fileSector = FindFileSector(executableName, out fileSize);

            return fileSector;
          }
        }
        catch {
          return -1;
        }

        return -1;
      }

      /// <summary>
      /// Reads size bytes sector by sector, clamped between 2048 and 64 MiB, so at least one full
      /// sector comes back. For size 5000, the reads are 2048, 2048 and then 904 bytes, which
      /// returns exactly 5000.
      /// </summary>
      public byte[] ReadFile(int sector, int size) {
        const int sectorSize = 2048;
        var buffer = ReadSector(sector, sectorSize);
        if (buffer == null || buffer.Length < sectorSize) {
          return null;
        }

        if (size > 64 * 1024 * 1024) {
          size = 64 * 1024 * 1024;
        }

        if (size < sectorSize) {
          size = sectorSize;
        }

        var data = new List<byte>();
        while (buffer != null && buffer.Length > 0) {
          data.AddRange(buffer);

          if (size <= buffer.Length) {
            break;
          }

          ++sector;
          size -= sectorSize;
          if (size > sectorSize) {
            buffer = ReadSector(sector, sectorSize);
          }
          else {
            buffer = ReadSector(sector, size);
          }
        }

        return data.ToArray();
      }

      /// <summary>
      /// Reads the track's first data sector after its pregap, or returns null if the track's start
      /// is unknown.
      /// </summary>
      public byte[] ReadFirstTrackSector(int readLength) {
        if (!FirstSector.HasValue) {
          return null;
        }

        return ReadSector(FirstSector.Value + PreGapSectors, readLength);
      }

      /// <summary>
      /// Sectors before FirstSector are rejected because the offset below would fall before the
      /// track. int times uint is computed as long in C#. With FirstSector 0, sector 16, stride
      /// 2352 and header 24, the read starts at byte 37656.
      /// </summary>
      public byte[] ReadSector(int sector, int readLength) {
        if (string.IsNullOrWhiteSpace(FileName) || sector < FirstSector.GetValueOrDefault() || RawDataSize <= 0)
          return null;

        var buffer = new List<byte>();

        var fileOffset = ((sector - FirstSector.GetValueOrDefault()) * SectorSize) + SectorHeaderSize + FileTrackOffset;
        using (var binfile = File.OpenRead(FileName)) {
          var sectorBuffer = new byte[RawDataSize];
          // Each full chunk is RawDataSize bytes, and the read then moves ahead by the whole
          // SectorSize, so headers and any bytes past RawDataSize in each sector are left out.
          while (readLength > RawDataSize) {
            binfile.Seek(fileOffset, SeekOrigin.Begin);
            var bytesRead = binfile.Read(sectorBuffer, 0, RawDataSize);
            // A short read at the end of the file returns what was collected so far.
            if (bytesRead < RawDataSize) {
              Array.Resize(ref sectorBuffer, bytesRead);
              buffer.AddRange(sectorBuffer);
              return buffer.ToArray();
            }

            fileOffset += SectorSize;
            readLength -= bytesRead;

            buffer.AddRange(sectorBuffer);
          }

          binfile.Seek(fileOffset, SeekOrigin.Begin);
          var bytesRemaining = binfile.Read(sectorBuffer, 0, readLength);
          // The last chunk is trimmed to the bytes actually read, so a request smaller than one
          // sector returns only that many bytes.
          if (bytesRemaining < RawDataSize) {
            Array.Resize(ref sectorBuffer, bytesRemaining);
          }
          buffer.AddRange(sectorBuffer);
        }
        return buffer.ToArray();
      }
    }

    /// <summary>
    /// Plain set of settable properties; nothing in this class computes or checks their values.
    /// </summary>
    public class ChdMetadata {
      public int FrameOffset { get; set; }

      public int Frames { get; set; }

      public int Pad { get; set; }

      public string PgSub { get; set; }

      public string PgType { get; set; }

      public int PreGap { get; set; }

      public int PostGap { get; set; }

      public int SectorOffset { get; set; }

      public string Subtype { get; set; }

      public int Track { get; set; }

      public string Type { get; set; }
    }
  }
}
